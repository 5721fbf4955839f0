/*
 * One tile-set entry: U and V, the atlas pixel origin that Draw uses as its source, and the tile's
 * solidity.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Quail2D
{
    public struct cTile
    {
        #region Fields

        public float U, V;
        public int X, Y;
        public eTileSolidity Solidity;

        #endregion
    }
}
