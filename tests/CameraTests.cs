/*
 * Checks the per-layer bounds and transforms a camera computes for a layer at default scroll, and
 * for one scrolling at half and a quarter speed from an offset position.
 */
using Microsoft.Xna.Framework;
using Quail2D;
using Xunit;

namespace Tests
{
    public class CameraTests
    {
        [Fact]
        public void CameraBoundsFollowEachLayersScrollRateAndPosition()
        {
            cLevel Level = new cLevel();
            Level.CreateNewObjectLayer(4000, 2000, false, false);
            cLayer Background = Level.CreateNewObjectLayer(4000, 2000, false, false);
            Background.LayerScrollRate = new Vector2(0.5f, 0.25f);
            Background.LayerPosition = new Vector2(10, 20);
            cCamera Camera = new cCamera(new Rectangle(100, 50, 640, 360), Level);
            Camera.CameraPosition = new Vector2(200, 400);
            // The constructor computed the bounds at camera position zero; Update recomputes them
            // for (200,400).
            Camera.Update();

            Assert.Equal(new Rect2D(200, 400, 640, 360), Camera.LayerSpaceBounds[0]);
            Assert.Equal(new Rect2D(90, 80, 640, 360), Camera.LayerSpaceBounds[1]);
            Assert.Equal(new Vector2(100, 350), Camera.LayerTransform[0].Origin);
            Assert.Equal(new Vector2(-10, 30), Camera.LayerTransform[1].Origin);
        }
    }
}
