/*
 * Collision kinds: passable, fully solid, or solid only when approached from above.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Quail2D
{
    public enum eTileSolidity { None, Solid, OneWayTop }
}
