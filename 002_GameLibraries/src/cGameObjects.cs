/*
 * Holds one collection per game-object struct type, keyed by that type, and collects the set of
 * types that other collections want to collide with. Update runs the per-frame phases in a fixed
 * order across all collections: logic update, collision preparation, then NumberOfCollisionSteps
 * rounds of movement followed by collision checks, an optional camera update, and finally late
 * update with removal processing. Each phase finishes for every collection before the next phase
 * starts. The abstract base class lets the dictionary hold collections of different generic types
 * and drive their hooks without knowing T.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Quail2D {
    public class cGameObjects {
        /// <summary>
        /// One entry per struct type T. The value is always the cGameObjectCollection&lt;T&gt;
        /// created at registration, so the casts in the accessors below rely on this.
        /// </summary>
        protected Dictionary<Type, cGameObjectCollectionBase> fGameObjectCollections;
        /// <summary>
        /// Used for checking what types of objects should be scanned for collisions between.
        /// </summary>
        protected Dictionary<Type, bool> fCollisionTargetTypes;

        public Dictionary<Type, cGameObjectCollectionBase> GameObjectCollections { get { return fGameObjectCollections; } }
        public Dictionary<Type, bool> CollisionTargetTypes { get { return fCollisionTargetTypes; } }
        /// <summary>
        /// When true, cameras are updated after collision resolution and before LateUpdate, so late
        /// update and drawing see camera positions that follow the resolved movement.
        /// </summary>
        public bool UpdateCamerasAfterCollisions;

        public cGameObjects() {
            fGameObjectCollections = new Dictionary<Type, cGameObjectCollectionBase>();
            fCollisionTargetTypes = new Dictionary<Type, bool>();
        }

        /// <summary>
        /// Returns null and changes nothing if T is already registered. Otherwise every listed type
        /// is added to CollisionTargetTypes once, and that set keeps growing across registrations.
        /// </summary>
        public cGameObjectCollection<T> RegisterGameObjectCollection<T>( int ObjectCapacity, int LayerCapacity, bool CollideWithTileMap, List<Type> CollideWithObjectTypes, bool DrawBeforeTiles ) where T : struct, IGameObject<T> {
            if (!GameObjectCollections.ContainsKey(typeof(T))) {
                cGameObjectCollection<T> NewGameObjectCollection = new cGameObjectCollection<T>(ObjectCapacity, LayerCapacity, CollideWithTileMap, CollideWithObjectTypes, DrawBeforeTiles);
                GameObjectCollections.Add(typeof(T), NewGameObjectCollection);
                if (CollideWithObjectTypes != null) {
                    foreach (Type Type in CollideWithObjectTypes) {
                        if (!CollisionTargetTypes.ContainsKey(Type))
                            CollisionTargetTypes.Add(Type, true);
                    }
                }
                return NewGameObjectCollection;
            } else
                return null;
        }

        /// <summary>
        /// Same as the full overload, with DrawBeforeTiles false.
        /// </summary>
        public cGameObjectCollection<T> RegisterGameObjectCollection<T>( int ObjectCapacity, int LayerCapacity, bool CollideWithTileMap, List<Type> CollideWithObjectTypes ) where T : struct, IGameObject<T> {
            return RegisterGameObjectCollection<T>(ObjectCapacity, LayerCapacity, CollideWithTileMap, CollideWithObjectTypes, false);
        }

        public cGameObjectCollection<T> RegisterGameObjectCollection<T>( int ObjectCapacity, int LayerCapacity, bool CollideWithTileMap ) where T : struct, IGameObject<T> {
            return RegisterGameObjectCollection<T>(ObjectCapacity, LayerCapacity, CollideWithTileMap, null, false);
        }

        /// <summary>
        /// Registers with no tile-map collision, no object collision types and drawing after tiles.
        /// </summary>
        public cGameObjectCollection<T> RegisterGameObjectCollection<T>( int ObjectCapacity, int LayerCapacity ) where T : struct, IGameObject<T> {
            return RegisterGameObjectCollection<T>(ObjectCapacity, LayerCapacity, false, null, false);
        }

        /// <summary>
        /// Returns -1 for an unregistered type. Otherwise it returns the collection's index for the
        /// object, which the Get, Refresh and Access methods take.
        /// </summary>
        public int AddGameObject<T>( ref T GameObject, cLayer Layer ) where T : struct, IGameObject<T> {
            if (!GameObjectCollections.ContainsKey(typeof(T)))
                return -1;
            return ((GameObjectCollections[typeof(T)] as cGameObjectCollection<T>).Add(ref GameObject, Layer));
        }

        /// <summary>
        /// T is a struct, so the caller receives a copy, and edits to it are kept only after
        /// RefreshGameObject writes it back. For an unregistered type it returns a default T and
        /// false. The index is not range-checked here.
        /// </summary>
        public bool GetGameObject<T>( int GameObjectIndex, out T GameObject ) where T : struct, IGameObject<T> {
            if (!GameObjectCollections.ContainsKey(typeof(T))) {
                GameObject = new T();
                return false;
            }
            GameObject = (GameObjectCollections[typeof(T)] as cGameObjectCollection<T>).GameObjectsList[GameObjectIndex];
            return true;
        }

        /// <summary>
        /// Writes a modified copy back into its slot. It does nothing silently if T was never
        /// registered.
        /// </summary>
        public void RefreshGameObject<T>( int GameObjectIndex, ref T GameObject ) where T : struct, IGameObject<T> {
            if (!GameObjectCollections.ContainsKey(typeof(T)))
                return;
            (GameObjectCollections[typeof(T)] as cGameObjectCollection<T>).GameObjectsList[GameObjectIndex] = GameObject;
        }

        public void AccessGameObject<T>( int GameObjectIndex, dAccessGameObject<T> AccessFunction ) where T : struct, IGameObject<T> {
            if (!GameObjectCollections.ContainsKey(typeof(T)))
                return;
            // Passes the stored element by reference, so edits the delegate makes stay in place
            // with no copy-back step.
            AccessFunction(ref (GameObjectCollections[typeof(T)] as cGameObjectCollection<T>).GameObjectsList[GameObjectIndex]);
        }

        /// <summary>
        /// Removes every collection's objects from each layer of the level being unloaded.
        /// </summary>
        public void LevelUnloaded( cLevel Level ) {
            foreach (cLayer Layer in Level.Layers.Items) {
                foreach (cGameObjectCollectionBase Collection in GameObjectCollections.Values) {
                    Collection.RemoveAllOnLayer(Layer);
                }
            }
        }

        public void Update() {
            foreach (cGameObjectCollectionBase Collection in GameObjectCollections.Values) {
                Collection.Update();
            }

            foreach (cGameObjectCollectionBase Collection in GameObjectCollections.Values) {
                Collection.PrepareForCollisions();
            }

            // Movement and checks alternate per step. For example, with NumberOfCollisionSteps = 4
            // each collection moves and is checked four times per frame, and every check in a step
            // sees all collections' movement for that step.
            for (int i = 0; i < Core.NumberOfCollisionSteps; i++) {
                foreach (cGameObjectCollectionBase Collection in GameObjectCollections.Values) {
                    Collection.DoCollisionMovement();
                }
                foreach (cGameObjectCollectionBase Collection in GameObjectCollections.Values) {
                    Collection.CheckForCollisions();
                }
            }

            if (UpdateCamerasAfterCollisions)
                Core.Cameras.Update();

            // Removal requests are applied only here, at the end of the frame and after each
            // collection's LateUpdate, so objects stay in place through all earlier phases.
            foreach (cGameObjectCollectionBase Collection in GameObjectCollections.Values) {
                Collection.LateUpdate();
                Collection.ProcessRemovalRequests();
            }
        }

        /// <summary>
        /// Draws every collection whatever its before-tiles flag. Between them, DrawBeforeTiles and
        /// DrawAfterTiles draw each collection once, split by IsDrawnBeforeTiles. All three run in
        /// the reverse of the dictionary's enumeration order.
        /// </summary>
        public void Draw( cLayer Layer, ref Rect2D Bounds ) {
            foreach (cGameObjectCollectionBase Collection in GameObjectCollections.Values.Reverse()) {
                Collection.Draw(Layer, ref Bounds);
            }
        }

        public void DrawBeforeTiles( cLayer Layer, ref Rect2D Bounds ) {
            foreach (cGameObjectCollectionBase Collection in GameObjectCollections.Values.Reverse()) {
                if (Collection.IsDrawnBeforeTiles())
                    Collection.Draw(Layer, ref Bounds);
            }
        }

        public void DrawAfterTiles( cLayer Layer, ref Rect2D Bounds ) {
            foreach (cGameObjectCollectionBase Collection in GameObjectCollections.Values.Reverse()) {
                if (!Collection.IsDrawnBeforeTiles())
                    Collection.Draw(Layer, ref Bounds);
            }
        }
    }

    public abstract class cGameObjectCollectionBase {
        public abstract bool IsDrawnBeforeTiles();
        public abstract void RemoveAllOnLayer( cLayer Layer );
        public abstract void ProcessRemovalRequests();
        public abstract void Update();
        public abstract void LateUpdate();
        public abstract void Draw( cLayer Layer, ref Rect2D Bounds );
        public abstract void PrepareForCollisions();
        public abstract void DoCollisionMovement();
        public abstract void CheckForCollisions();
        /// <summary>
        /// Generic over the other object's type U, so a caller can pass an object of any registered
        /// struct type by reference, together with its index and a layer index.
        /// </summary>
        public abstract void CollisionCheckOnLayer<U>( ref U GameObject, int ObjectIndex, int LayerIndex ) where U : struct, IGameObject<U>;
    }
}
