using System;
using System.Collections.Generic;

namespace Quail2D
{
    /// <summary>
    /// Objects are structs in a fixed array. Each layer is a singly linked list through the prev
    /// index, running from the newest object back to the oldest. Free slots form a second list
    /// through the same field, starting at fEmptyObjectIndex. -1 ends a list.
    /// </summary>
    public class cGameObjectCollection<T> : cGameObjectCollectionBase
        where T : struct, IGameObject<T>
    {
        protected T[] fGameObjectsList;

        /// <summary>
        /// Key is the layer and Value is the index of its newest object. (null, -1) marks an unused
        /// entry.
        /// </summary>
        protected KeyValuePair<cLayer, int>[] fLastObjectOnLayer;

        protected int fEmptyObjectIndex;
        protected int fNumberOfObjects;

        protected bool fCollideWithTileMap;
        protected List<Type> fCollideWithObjectTypes;

        protected int fUpdateIndex;

        protected bool fIsDrawnBeforeTiles;

        public T[] GameObjectsList { get { return fGameObjectsList; } }
        public KeyValuePair<cLayer, int>[] LastObjectOnLayer { get { return fLastObjectOnLayer; } }
        public int EmptyObjectIndex { get { return fEmptyObjectIndex; } }
        public int NumberOfObjects { get { return fNumberOfObjects; } }
        public bool CollideWithTileMap { get { return fCollideWithTileMap; } }
        public List<Type> CollideWithObjectTypes { get { return fCollideWithObjectTypes; } }
        public int UpdateIndex { get { return fUpdateIndex; } }

        public cGameObjectCollection(int ObjectCapacity, int LayerCapacity, bool CollideWithTileMap, List<Type> CollideWithObjectTypes)
        {
            // Zero capacity leaves no object array and an empty layer table, so Add always returns
            // -1 and every walk does nothing.
            if (ObjectCapacity == 0)
            {
                fEmptyObjectIndex = -1;
                fLastObjectOnLayer = new KeyValuePair<cLayer, int>[0];
                return;
            }

            fGameObjectsList = new T[ObjectCapacity];
            fLastObjectOnLayer = new KeyValuePair<cLayer, int>[LayerCapacity];

            // The free list starts as 0→1→…→N-1→-1, so the first Add uses slot 0.
            for (int i = 0; i < ObjectCapacity - 1; i++)
                GameObjectsList[i].Internal_SetPrevObjectIndex(i + 1);
            GameObjectsList[ObjectCapacity - 1].Internal_SetPrevObjectIndex(-1);

            for (int i = 0; i < LayerCapacity; i++)
                LastObjectOnLayer[i] = new KeyValuePair<cLayer, int>(null, -1);

            fCollideWithTileMap = CollideWithTileMap;
            fCollideWithObjectTypes = CollideWithObjectTypes;
        }
        public cGameObjectCollection(int ObjectCapacity, int LayerCapacity, bool CollideWithTileMap, List<Type> CollideWithObjectTypes, bool IsDrawnBeforeTiles)
            : this(ObjectCapacity, LayerCapacity, CollideWithTileMap, CollideWithObjectTypes)
        {
            fIsDrawnBeforeTiles = IsDrawnBeforeTiles;
        }

        //Returns the index of the given layer in fLastObjectOnLayer.
        //If Layer is not in fLastObjectOnLayer, it is added.
        //If fLastObjectOnLayer is full (all LayerCapacity layers have at least one game object) and the layer is not already in it, -1 is returned.
        protected int RegisterLayer(cLayer Layer)
        {
            //Find the index of this layer in fLastObjectOnLayer (or an empty element).
            int LayerIndex = -1;
            for (int i = 0; i < LastObjectOnLayer.Length; i++)
            {
                // Returns on a match anywhere, so a layer is never registered twice. Otherwise the
                // last null entry found is reused.
                if (LastObjectOnLayer[i].Key == Layer)
                    return i;
                else if (LastObjectOnLayer[i].Key == null)
                    LayerIndex = i;
            }

            //The layer was not found, so we add it
            if (LayerIndex != -1)
                LastObjectOnLayer[LayerIndex] = new KeyValuePair<cLayer, int>(Layer, -1);

            return LayerIndex;
        }
        //Returns the index of the given layer in fLastObjectOnLayer.
        //If Layer is not in fLastObjectOnLayer, -1 is returned.
        protected int GetLayerIndex(cLayer Layer)
        {
            for (int i = 0; i < LastObjectOnLayer.Length; i++)
                if (LastObjectOnLayer[i].Key == Layer)
                    return i;
            return -1;
        }

        public int Add(ref T NewGameObject, cLayer Layer)
        {
            //Return an error if there is no more space in this collection for another game object
            if (EmptyObjectIndex == -1)
                return -1;

            //Get the index of the layer in this game object collection.
            int LayerIndex = RegisterLayer(Layer);
            // The layer is only registered after the capacity check, so a full collection leaves
            // the table unchanged.
            if (LayerIndex == -1)
                return -1;
            
            //Initialize the new game object
            NewGameObject.Internal_Initialize(this, Layer);

            //Insert into the first empty position at game object capacity
            int Index = EmptyObjectIndex;
            // The free list head must be popped before the slot is overwritten below.
            fEmptyObjectIndex = GameObjectsList[Index].Internal_GetPrevObjectIndex();
            fNumberOfObjects++;

            //Insert onto the specified layer
            NewGameObject.Internal_SetPrevObjectIndex(LastObjectOnLayer[LayerIndex].Value);
            GameObjectsList[Index] = NewGameObject;
            LastObjectOnLayer[LayerIndex] = new KeyValuePair<cLayer, int>(Layer, Index);

            return Index;
        }
        
        //Returns the index of the next element in the linked list on the same layer.
        //Must be called with each element to delete, from last to first (when using linked lists).
        protected int Remove(int LayerIndex, int Index, int NextIndex)
        {
            //Kill the object being removed
            GameObjectsList[Index].Internal_Kill();

            //Point NextIndex's previous object index to our previous object index
            int PrevIndex = GameObjectsList[Index].Internal_GetPrevObjectIndex();
            if (NextIndex != -1)
                GameObjectsList[NextIndex].Internal_SetPrevObjectIndex(PrevIndex);
            //Or, if NextIndex is -1, we were the last element on our layer
            else
                LastObjectOnLayer[LayerIndex] = new KeyValuePair<cLayer, int>(PrevIndex != -1 ? LastObjectOnLayer[LayerIndex].Key : null, PrevIndex);

            //Insert the removed item (pointed to by Index) into position
            //so that it points to the first empty position in this collection
            GameObjectsList[Index].Internal_SetPrevObjectIndex(EmptyObjectIndex);
            fEmptyObjectIndex = Index;
            fNumberOfObjects--;

            //Return the index of the next game object
            return PrevIndex;
        }

        public override bool IsDrawnBeforeTiles()
        {
            return fIsDrawnBeforeTiles;
        }

        public override void RemoveAllOnLayer(cLayer Layer)
        {
            //Find the correct index
            int LayerIndex = GetLayerIndex(Layer);
            if (LayerIndex == -1)
                return;

            //Kill all game objects on this layer
            int NextIndex = -1;
            int Index = LastObjectOnLayer[LayerIndex].Value;
            while (Index >= 0)
                //Remove the current game object, and get the index for the game object after that.
                Index = Remove(LayerIndex, Index, NextIndex);
        }

        public override void ProcessRemovalRequests()
        {
            //Kill all game objects who are marked for destruction
            for (int i = 0; i < LastObjectOnLayer.Length; i++)
            {
                int NextIndex = -1;
                int Index = LastObjectOnLayer[i].Value;
                while (Index >= 0)
                    if (GameObjectsList[Index].Internal_GetDestroy())
                        //Remove the current game object, and get the index for the game object after that.
                        Index = Remove(i, Index, NextIndex);
                    //Just skip to the next index if the current game object isn't removed
                    else
                    {
                        // NextIndex tracks the last kept object so removals relink past it.
                        NextIndex = Index;
                        Index = GameObjectsList[Index].Internal_GetPrevObjectIndex();
                    }
            }
        }

        //Performs updates when there is no collision
        public override void Update()
        {
            // Without any collision role the plain update is used.
            if (!CollideWithTileMap
                && CollideWithObjectTypes == null
                && !Core.GameObjects.CollisionTargetTypes.ContainsKey(typeof(T)))
            {
                //Update all objects with no collision
                for (int i = 0; i < LastObjectOnLayer.Length; i++)
                {
                    // Kept in a field, exposed as UpdateIndex, so the current object's index is
                    // visible during the walk.
                    fUpdateIndex = LastObjectOnLayer[i].Value;
                    while (fUpdateIndex >= 0)
                    {
                        GameObjectsList[fUpdateIndex].Internal_Update();
                        fUpdateIndex = GameObjectsList[fUpdateIndex].Internal_GetPrevObjectIndex();
                    }
                }
            }
            else
            {
                //Update all objects (including collisions) but don't do the step movement (that's done elsewhere)
                for (int i = 0; i < LastObjectOnLayer.Length; i++)
                {
                    fUpdateIndex = LastObjectOnLayer[i].Value;
                    while (fUpdateIndex >= 0)
                    {
                        GameObjectsList[fUpdateIndex].Internal_UpdateWithCollisions();
                        fUpdateIndex = GameObjectsList[fUpdateIndex].Internal_GetPrevObjectIndex();
                    }
                }
            }
        }

        public override void LateUpdate()
        {
            //Update all objects after collisions have been resolved
            for (int i = 0; i < LastObjectOnLayer.Length; i++)
            {
                fUpdateIndex = LastObjectOnLayer[i].Value;
                while (fUpdateIndex >= 0)
                {
                    GameObjectsList[fUpdateIndex].Internal_LateUpdate();
                    fUpdateIndex = GameObjectsList[fUpdateIndex].Internal_GetPrevObjectIndex();
                }
            }
        }

        public override void Draw(cLayer Layer, ref Rect2D Bounds)
        {
            //Draw all game objects on the given layer
            for (int i = 0; i < LastObjectOnLayer.Length; i++)
            {
                // A layer appears at most once in the table, so the search stops at the first
                // match.
                if (LastObjectOnLayer[i].Key == Layer)
                {
                    int Index = LastObjectOnLayer[i].Value;
                    while (Index >= 0)
                    {
                        //Make sure this game object is within the drawing bounds before drawing
                        GameObjectsList[Index].Internal_GetLocation(out Microsoft.Xna.Framework.Vector2 Loc);
                        GameObjectsList[Index].Internal_GetBoundingBox(out BoundingBox2D GOBoundingBox);
                        // The bounding box is made absolute before testing against the layer-space
                        // bounds.
                        GOBoundingBox.Add(ref Loc);
                        if (GOBoundingBox.WithinBounds(ref Bounds))
                            GameObjectsList[Index].Internal_Draw();

                        Index = GameObjectsList[Index].Internal_GetPrevObjectIndex();
                    }
                    return;
                }
            }
        }

        //Performs fixed step collisions when using a cTileMap.
        public override void PrepareForCollisions()
        {
            // The same test as in Update: collections with no collision role skip this step.
            if (!CollideWithTileMap
                && CollideWithObjectTypes == null
                && !Core.GameObjects.CollisionTargetTypes.ContainsKey(typeof(T)))
                return;

            for (int i = 0; i < LastObjectOnLayer.Length; i++)
            {
                int Index = LastObjectOnLayer[i].Value;
                while (Index >= 0)
                {
                    GameObjectsList[Index].Internal_PrepareForCollision();
                    Index = GameObjectsList[Index].Internal_GetPrevObjectIndex();
                }
            }
        }
        public override void DoCollisionMovement()
        {
            if (!CollideWithTileMap
                && CollideWithObjectTypes == null
                && !Core.GameObjects.CollisionTargetTypes.ContainsKey(typeof(T)))
                return;

            for (int i = 0; i < LastObjectOnLayer.Length; i++)
            {
                int Index = LastObjectOnLayer[i].Value;
                while (Index >= 0)
                {
                    GameObjectsList[Index].Internal_DoCollisionStepMovement();
                    Index = GameObjectsList[Index].Internal_GetPrevObjectIndex();
                }
            }
        }
        //Checks all game objects against all new neighbors for collision.
        public override void CheckForCollisions()
        {
            if (!CollideWithTileMap
                && CollideWithObjectTypes == null
                && !Core.GameObjects.CollisionTargetTypes.ContainsKey(typeof(T)))
                return;

            for (int i = 0; i < LastObjectOnLayer.Length; i++)
            {
                fUpdateIndex = LastObjectOnLayer[i].Value;
                while (fUpdateIndex >= 0)
                {
                    // Passes the object's slot and the index of its layer entry in this table.
                    GameObjectsList[fUpdateIndex].Internal_CheckForCollisions(fUpdateIndex, i);
                    fUpdateIndex = GameObjectsList[fUpdateIndex].Internal_GetPrevObjectIndex();
                }
            }
        }
        //Checks the given game object against all new neighbors for collision.
        public override void CollisionCheckOnLayer<U>(ref U GameObject, int ObjectIndex, int LayerIndex)
        {
            //Get collision bounding box
            GameObject.Internal_GetLocation(out Microsoft.Xna.Framework.Vector2 Loc);
            // LayerIndex indexes this collection's layer table, and ObjectIndex is GameObject's
            // slot in its own collection.
            GameObject.Internal_GetCollisionBox(out BoundingBox2D CollisionBox2D);
            CollisionBox2D.Add(ref Loc);

            //Get game object pair bounding box
            int Index = LastObjectOnLayer[LayerIndex].Value;
            cGameObjectCollectionBase ParentCollection = GameObject.Internal_GetParentCollection();
            while (Index >= 0)
            {
                // Skips only the object itself. The same index in another collection is a
                // different object.
                if (this != ParentCollection || ObjectIndex != Index)
                {
                    //Check collision with another game object (or tilemap)
                    GameObjectsList[Index].Internal_GetLocation(out Microsoft.Xna.Framework.Vector2 Loc2);
                    GameObjectsList[Index].Internal_GetCollisionBox(out BoundingBox2D CollisionBox2D2);
                    CollisionBox2D2.Add(ref Loc2);
                    if (CollisionBox2D2.WithinBounds(ref CollisionBox2D))
                    {
                        // Both sides are notified, each receiving the other's index. The array
                        // element is passed by ref so its changes persist.
                        GameObject.Internal_Collide(ref GameObjectsList[Index], Index);
                        GameObjectsList[Index].Internal_Collide(ref GameObject, ObjectIndex);
                    }
                }

                Index = GameObjectsList[Index].Internal_GetPrevObjectIndex();
            }
        }
    }
}
