/*
 * Turns a camera position into a view of each layer of a level, and draws those layers clipped to
 * the camera's screen rectangle. For every layer it keeps the visible area in that layer's space,
 * and a transform that moves that area onto ScreenRect. Both are recomputed when Level is set and
 * on Update. Update does its work once per frame, until cCameras.ResetUpdateStatus clears each
 * camera's flag.
 */
using Microsoft.Xna.Framework;

namespace Quail2D
{
    public class cCamera : SimpleItem
    {
        #region Fields

        // Top-left of the view in the space of a layer that scrolls at rate 1
        public Vector2 CameraPosition;
        public Rectangle ScreenRect;
        // Per layer: the visible area in the layer's space, and the transform from the layer's space to the screen
        public Rect2D[] LayerSpaceBounds = new Rect2D[0];
        public cTransform[] LayerTransform = new cTransform[0];

        private cLevel fLevel;
        internal bool fUpdated;

        #endregion
        #region Properties

        public cLevel Level
        {
            get { return fLevel; }
            set { fLevel = value; CalculateLayerBounds(); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// ScreenRect is set first because the Level setter computes the bounds from it.
        /// </summary>
        public cCamera(Rectangle ScreenRect, cLevel Level)
        {
            this.ScreenRect = ScreenRect;
            this.Level = Level;
        }

        private void CalculateLayerBounds()
        {
            int NumberOfLayers = fLevel == null ? 0 : fLevel.Layers.NumberOfItems;
            // The arrays are reallocated only when the layer count changes; a null level gives
            // empty arrays.
            if (LayerSpaceBounds.Length != NumberOfLayers)
            {
                LayerSpaceBounds = new Rect2D[NumberOfLayers];
                LayerTransform = new cTransform[NumberOfLayers];
            }

            for (int i = 0; i < NumberOfLayers; i++)
            {
                cLayer Layer = fLevel.Layers[i];
                // A layer scrolling at rate 0.5 from position 10 sees camera X 200 as 200*0.5-10 =
                // 90. The transform's origin is that corner minus ScreenRect's corner, so Display
                // maps the corner onto ScreenRect: with ScreenRect.X at 100, the origin is -10,
                // and 90-(-10) = 100.
                float X = CameraPosition.X * Layer.LayerScrollRate.X - Layer.LayerPosition.X;
                float Y = CameraPosition.Y * Layer.LayerScrollRate.Y - Layer.LayerPosition.Y;
                LayerSpaceBounds[i] = new Rect2D(X, Y, ScreenRect.Width, ScreenRect.Height);
                LayerTransform[i] = cTransform.Default.Move(X - ScreenRect.X, Y - ScreenRect.Y);
            }
        }

        public override void Update()
        {
            if (fUpdated)
                return;
            fUpdated = true;

            base.Update();
            CalculateLayerBounds();
        }
        public override void Draw(cTransform Transform)
        {
            if (fLevel == null)
                return;

            Display.ClipRect = ScreenRect;
            DrawBefore(Transform);

            // Layers are drawn from the back (the last one) to the front (layer 0)
            for (int i = fLevel.Layers.NumberOfItems - 1; i >= 0; i--)
                if (fLevel.Layers[i].Visible)
                    fLevel.Layers[i].Draw(this);

            DrawAfter(Transform);
        }

        #endregion
    }

    public class cCameras : EncapsulateSimpleList<cCamera>
    {
        public void ResetUpdateStatus()
        {
            foreach (cCamera Camera in ItemList)
                Camera.fUpdated = false;
        }
    }
}
