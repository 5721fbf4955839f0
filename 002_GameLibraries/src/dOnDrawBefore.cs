/*
 * Callback run before a tile map draws, given a transform and custom data.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Quail2D
{
    public delegate void dOnDrawBefore(cTransform Transform, object Item);
}
