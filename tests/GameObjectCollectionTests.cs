/*
 * Exercises the game object collection registry through a tagged test object type. Each test
 * registers its own collection and builds a throwaway level with object layers. It adds objects
 * through Add, checks the results after Core.GameObjects.Update, and ends with Level.Unload so its
 * objects do not reach later tests. Joining the "Game" xUnit collection keeps these tests from
 * running in parallel with the other game tests that share engine state.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Quail2D;
using Xunit;

namespace Tests
{
    [Collection("Game")]
    public class GameObjectCollectionTests
    {
        /// <summary>
        /// Empty tag types; each makes cTestObject&lt;T&gt; a distinct type with a collection
        /// registered for it alone.
        /// </summary>
        class Capacity { }
        class Hunter { }
        class Prey { }

        /// <summary>
        /// Builds a test object at the location, adds it to the layer and returns the index from
        /// AddGameObject; the tests treat -1 as a refused add.
        /// </summary>
        static int Add<T>(Vector2 Location, cLayer Layer)
        {
            cTestObject<T> GameObject = new cTestObject<T>();
            GameObject.Location = Location;
            return Core.GameObjects.AddGameObject(ref GameObject, Layer);
        }

        [Fact]
        public void CollectionIsBoundByObjectAndLayerCapacityUntilObjectsAreRemoved()
        {
            // The name of the test reads 2 as the object bound and 1 as the layer bound. The
            // second layer is refused while the first holds an object, a second object still fits
            // on the first layer, and a third object is refused.
            cGameObjectCollection<cTestObject<Capacity>> Collection =
                Core.GameObjects.RegisterGameObjectCollection<cTestObject<Capacity>>(2, 1);
            cLevel Level = new cLevel();
            cLayer First = Level.CreateNewObjectLayer(10, 10, false, false);
            cLayer Second = Level.CreateNewObjectLayer(10, 10, false, false);

            int Index = Add<Capacity>(Vector2.Zero, First);
            Assert.Equal(-1, Add<Capacity>(Vector2.Zero, Second));
            Assert.NotEqual(-1, Add<Capacity>(Vector2.Zero, First));
            Assert.Equal(-1, Add<Capacity>(Vector2.Zero, First));

            // Setting Destroy only flags the object. The Update that follows removes it, the count
            // drops to 1, and the next add hands out the freed index again.
            Collection.GameObjectsList[Index].Destroy = true;
            Core.GameObjects.Update();
            Assert.Equal(1, Collection.NumberOfObjects);
            Assert.Equal(Index, Add<Capacity>(Vector2.Zero, First));

            // Unloading empties the collection and frees the layer slot, so the second layer now
            // takes an object; the last Unload clears that one too.
            Level.Unload();
            Assert.Equal(0, Collection.NumberOfObjects);
            Assert.NotEqual(-1, Add<Capacity>(Vector2.Zero, Second));
            Level.Unload();
        }

        [Fact]
        public void RegisteredTypesCollideWhenTheirBoxesOverlapOnTheSameLayer()
        {
            // Only hunters list prey as a type to collide with, yet the asserts expect both
            // objects of an overlapping pair to count the hit.
            cGameObjectCollection<cTestObject<Hunter>> Hunters = Core.GameObjects.RegisterGameObjectCollection<cTestObject<Hunter>>(
                1, 2, false, new List<Type> { typeof(cTestObject<Prey>) });
            cGameObjectCollection<cTestObject<Prey>> Preys = Core.GameObjects.RegisterGameObjectCollection<cTestObject<Prey>>(3, 2);
            cLevel Level = new cLevel();
            cLayer First = Level.CreateNewObjectLayer(10, 10, false, false);
            cLayer Second = Level.CreateNewObjectLayer(10, 10, false, false);

            // With 10x10 boxes anchored at the location, the hunter covers 100..110 on both axes.
            // The prey at (105, 95) overlaps it. The prey at (110, 100) only touches its right
            // edge and must count no hit. The prey on the second layer counts nothing despite the
            // identical location.
            int HunterIndex = Add<Hunter>(new Vector2(100, 100), First);
            int Caught = Add<Prey>(new Vector2(105, 95), First);
            int Apart = Add<Prey>(new Vector2(110, 100), First);
            int Elsewhere = Add<Prey>(new Vector2(100, 100), Second);
            Core.GameObjects.Update();

            // The expected count equals Core.NumberOfCollisionSteps, so the overlapping pair must
            // collide once in every collision step of the Update.
            Assert.Equal(Core.NumberOfCollisionSteps, Hunters.GameObjectsList[HunterIndex].Hits);
            Assert.Equal(Core.NumberOfCollisionSteps, Preys.GameObjectsList[Caught].Hits);
            Assert.Equal(0, Preys.GameObjectsList[Apart].Hits);
            Assert.Equal(0, Preys.GameObjectsList[Elsewhere].Hits);
            Level.Unload();
        }
    }
}
