/*
 * Text alignment options, plus flags reporting whether a sprite update finished and whether its
 * animation sequence ended.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Quail2D
{
    public enum eHorzTextAlign { Left, Center, Right }
    public enum eVertTextAlign { Top, Middle, Bottom }

    public struct cSpriteUpdateResult
    {
        #region Fields

        public bool Done;
        public bool AnimationSequenceEnded;

        #endregion
    }
}
