/*
 * Callback shape that takes a struct game object by reference, so edits reach the caller's
 * storage.
 */
using Microsoft.Xna.Framework;

namespace Quail2D
{
    public delegate void dAccessGameObject<T>(ref T GameObject) where T : struct, IGameObject<T>;
}
