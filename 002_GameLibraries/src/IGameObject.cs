/*
 * Contract through which a game-object collection drives struct game objects of type T. It exposes
 * linkage state (previous object index and parent collection), destroy and teleport flags, and
 * location, bounding and collision boxes returned through out parameters. It also defines the
 * steps of an object's life: initialize, kill, update, collision preparation, stepping and checks,
 * late update and draw. Internal_Collide is itself generic, so an object of any other struct type
 * can be passed in by reference.
 */
using Microsoft.Xna.Framework;

namespace Quail2D
{
    public interface IGameObject<T>
        where T : struct, IGameObject<T>
    {
        int Internal_GetPrevObjectIndex();
        void Internal_SetPrevObjectIndex(int PrevObjectIndex);
        cGameObjectCollectionBase Internal_GetParentCollection();
        bool Internal_GetDestroy();
        bool Internal_GetTeleport();
        void Internal_GetLocation(out Vector2 Location);
        void Internal_GetBoundingBox(out BoundingBox2D BoundingBox);
        void Internal_GetCollisionBox(out BoundingBox2D CollisionBox);
        void Internal_Initialize(cGameObjectCollection<T> ParentCollection, cLayer Layer);
        void Internal_Kill();
        void Internal_PrepareForCollision();
        void Internal_DoCollisionStepMovement();
        void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex);
        void Internal_Update();
        void Internal_UpdateWithCollisions();
        void Internal_LateUpdate();
        void Internal_Draw();
        void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>;
    }
}
