/*
 * Callback signature that receives the object being updated as an untyped reference.
 */
using Microsoft.Xna.Framework;

namespace Quail2D
{
    public delegate void dOnUpdate(object ObjectBeingUpdated);
}
