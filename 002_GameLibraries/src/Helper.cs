/*
 * Static helpers for camera-based off-screen culling, for the signed difference between two angles
 * in degrees, and for a test of whether a line segment touches a circle.
 */
using Microsoft.Xna;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Quail2D {
    public static class Helper {
        /// <summary>
        /// Grows the box by BufferSize on every side and moves it by Location. It returns false at
        /// the first camera on the layer's level whose layer-space bounds for this layer overlap
        /// that box. If no camera qualifies, including when there are no cameras, it returns true.
        /// </summary>
        public static bool IsOffScreen( cLayer Layer, ref Vector2 Location, ref BoundingBox2D BoundingBox, int BufferSize ) {
            BoundingBox2D bb = new BoundingBox2D(BoundingBox.X1 + Location.X - BufferSize, BoundingBox.Y1 + Location.Y - BufferSize, BoundingBox.X2 + Location.X + BufferSize, BoundingBox.Y2 + Location.Y + BufferSize);
            for (int i = 0; i < Core.Cameras.NumberOfItems; i++) {
                if (Core.Cameras[i].Level == Layer.LayerCollection.Level &&
                    bb.WithinBounds(ref Core.Cameras[i].LayerSpaceBounds[Layer.ItemIndex])) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Wraps the difference once into the range -180 to 180. For example, 350 to 10 gives -340,
        /// which becomes +20. The result is in range only while the raw difference is within ±540.
        /// </summary>
        public static float AngleDifference( float FirstAngle, float SecondAngle ) {
            float Diff = SecondAngle - FirstAngle;
            if (Diff < -180)
                Diff += 360;
            else if (Diff > 180)
                Diff -= 360;
            return Diff;
        }

        public static bool LineSegmentCircleIntersect( Vector2 LinePointA, Vector2 LinePointB, Vector2 CircleCenter, float CircleRadius ) {
            Vector2 LinePointDiff = LinePointB - LinePointA;
            float SegmentLengthSqd = Vector2.Dot(LinePointDiff, LinePointDiff);
            float Projection = Vector2.Dot(CircleCenter - LinePointA, LinePointDiff);
            // Projection divided by squared length gives the closest point's position along the
            // segment, clamped so that point stays between A and B. For A=(0,0), B=(10,0) and
            // centre (15,3): 150/100=1.5, clamped to 1, so the closest point is (10,0) and the
            // squared distance is 34.
            float ClosestPointFraction = MathHelper.Clamp(Projection / SegmentLengthSqd, 0, 1);
            Vector2 ClosestPoint = LinePointA + ClosestPointFraction * LinePointDiff;
            Vector2 Diff = ClosestPoint - CircleCenter;
            float DistanceSqd = Vector2.Dot(Diff, Diff);
            return DistanceSqd <= CircleRadius * CircleRadius;
        }
    }
}
