/*
 * Provides a minimal IGameObject for the engine tests: a fixed box anchored at Location, a Destroy
 * flag the engine reads through Internal_GetDestroy, and a Hits counter raised on each collision
 * callback. Only the hooks for initialization, destroy, location, boxes and collision do anything;
 * the other hooks are empty.
 */
using System;
using Microsoft.Xna.Framework;
using Quail2D;

namespace Tests
{
    // A 10x10 game object; TTag gives each test its own collection type
    public struct cTestObject<TTag> : IGameObject<cTestObject<TTag>>
    {
        public Vector2 Location;
        public bool Destroy;
        public int Hits;
        /// <summary>
        /// Read and written by the engine through the Internal_ accessors; Internal_Initialize
        /// resets it to -1.
        /// </summary>
        int PrevObjectIndex;
        /// <summary>
        /// Set in Internal_Initialize; Internal_CheckForCollisions reads its type list to find
        /// which collections to test against.
        /// </summary>
        cGameObjectCollection<cTestObject<TTag>> ParentCollection;

        public int Internal_GetPrevObjectIndex() { return PrevObjectIndex; }
        public void Internal_SetPrevObjectIndex(int PrevObjectIndex) { this.PrevObjectIndex = PrevObjectIndex; }
        public cGameObjectCollectionBase Internal_GetParentCollection() { return ParentCollection; }
        public bool Internal_GetDestroy() { return Destroy; }
        public bool Internal_GetTeleport() { return false; }
        public void Internal_GetLocation(out Vector2 Location) { Location = this.Location; }
        /// <summary>
        /// The bounding and collision boxes are the same fixed box, so overlap depends only on
        /// Location.
        /// </summary>
        public void Internal_GetBoundingBox(out BoundingBox2D BoundingBox) { BoundingBox = new BoundingBox2D(0, 0, 10, 10); }
        public void Internal_GetCollisionBox(out BoundingBox2D CollisionBox) { CollisionBox = new BoundingBox2D(0, 0, 10, 10); }
        public void Internal_Initialize(cGameObjectCollection<cTestObject<TTag>> ParentCollection, cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            PrevObjectIndex = -1;
        }
        public void Internal_Kill() { }
        public void Internal_PrepareForCollision() { }
        public void Internal_DoCollisionStepMovement() { }
        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            // Only objects whose collection lists types start checks. Each listed collection
            // checks this object against its objects on the same layer, and Internal_Collide
            // counts the result.
            if (ParentCollection.CollideWithObjectTypes != null)
                foreach (Type OtherObjectType in ParentCollection.CollideWithObjectTypes)
                    Core.GameObjects.GameObjectCollections[OtherObjectType].CollisionCheckOnLayer(ref this, ObjectIndex, LayerIndex);
        }
        public void Internal_Update() { }
        public void Internal_UpdateWithCollisions() { }
        public void Internal_LateUpdate() { }
        public void Internal_Draw() { }
        /// <summary>
        /// Counts every collision, whatever the type of the other object.
        /// </summary>
        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U> { Hits++; }
    }
}
