/*
 * Moves a planet in a circle around the centre of its layer along a drawn orbit ring, spins the
 * planet sprite and two overlays, and spawns a few asteroids around itself when it is created. The
 * engine works with it only through the Internal_ methods. Internal_Initialize stores the parent
 * collection and layer, then runs Initialize to build the sprites, the orbit circle and the
 * asteroids. Each frame Internal_Update or Internal_UpdateWithCollisions advances the orbit, and
 * the collection can rewind the planet with Internal_PrepareForCollision and replay its movement
 * in steps through Internal_DoCollisionStepMovement and Internal_CheckForCollisions. When another
 * object collides with the planet, Collide sets Stopped and records the planet in
 * Main.ActiveMapPlanetIndex, which makes the orbit slow to a halt.
 */
using System;
using System.Linq;
using Quail2D;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace AstroMan
{
    public struct MapPlanet : IGameObject<MapPlanet>
    {
        /// <summary>
        /// Shared by every planet; Initialize picks frames from it by planet type, so it must be
        /// assigned before any planet is added.
        /// </summary>
        public static cSpriteSheet MapPlanetSheet;

        /// <summary>
        /// Change in OrbitMultiplier per unit of Core.TimeElapsed, so going from full speed to a
        /// standstill takes 1 / 0.75, about 1.33 units.
        /// </summary>
        private const float OrbitSpeedChangeRate = 0.75f;

        private cSprite PlanetSprite;
        private cSprite FirstAtmosphereSprite;
        private cSprite SecondAtmosphereSprite;
        private BasicPrimitives OrbitCircle;
        private Vector2 LayerCenter;
        /// <summary>
        /// Set by Collide and cleared at the end of every Update, so it only stays set while a
        /// collision is reported again before the next Update.
        /// </summary>
        private bool Stopped;
        /// <summary>
        /// Scales OrbitSpeed, kept between 0 and 1 by Update.
        /// </summary>
        private float OrbitMultiplier;

        public int PlanetNumber;
        public ePlanetType PlanetType;
        public float OrbitRadius;
        public float OrbitSpeed;
        /// <summary>
        /// Current angle on the orbit in degrees, turned into Location in Update.
        /// </summary>
        public float OrbitDegrees;

        #region Standard Game Object Variables/Methods

        //Top
        private cGameObjectCollection<MapPlanet> ParentCollection;
        public cLayer Layer;
        private int PrevObjectIndex;
        /// <summary>
        /// Location at the start of the frame, used to work out CollisionStepMovement and to rewind
        /// before the collision steps.
        /// </summary>
        private Vector2 OldLocation;
        /// <summary>
        /// Share of the frame's movement applied per collision step; its sign also picks which tile
        /// edges Internal_CheckForCollisions tests.
        /// </summary>
        public Vector2 CollisionStepMovement;
        public bool Destroy;
        /// <summary>
        /// When true, the next Internal_UpdateWithCollisions treats the move as a jump with no
        /// swept movement, then clears the flag.
        /// </summary>
        public bool Teleport;

        //Only AFTER this is there anything relevant to the user

        //User
        public Vector2 Location;
        public BoundingBox2D BoundingBox;
        public BoundingBox2D CollisionBox;

        /// <summary>
        /// Needs Layer and ParentCollection to be set already, which Internal_Initialize does
        /// before calling it.
        /// </summary>
        private void Initialize()
        {
            //User Code

            PlanetSprite.Init(MapPlanetSheet, 0f, 0f, (int)PlanetType * 3);
            // Each planet type takes three consecutive frames of the sheet: for a type value of 2
            // the planet uses frame 6 and the overlay frame 7.
            FirstAtmosphereSprite.Init(MapPlanetSheet, 0f, 0f, (int)PlanetType * 3 + 1);
            SecondAtmosphereSprite.Init(MapPlanetSheet, 0f, 0f, (int)PlanetType * 3 + 1);

            // Spans ±100000 units, much larger than the 100 by 100 collision box below, which is
            // centred on Location.
            BoundingBox = new BoundingBox2D(-100000, -100000, 100000, 100000);
            CollisionBox = new BoundingBox2D(-50, -50, 50, 50);

            // Orbit centre, so the orbit must fit within the layer for the planet to stay on it.
            LayerCenter = new Vector2(Layer.Size.X / 2f, Layer.Size.Y / 2f);

            OrbitMultiplier = 1f;

            //Initialize Orbit Circle
            OrbitCircle = new BasicPrimitives(Display.Device);
            // Larger orbits get more segments to stay smooth: a radius of 250 gives 64 + 2 * 16 =
            // 96 segments.
            OrbitCircle.CreateCircle(OrbitRadius, 64 + (int)(OrbitRadius / 100) * 16);
            // The ring is placed at the layer centre rather than at Location, so it stays fixed
            // while the planet moves along it.
            OrbitCircle.Position = LayerCenter;
            OrbitCircle.Thickness = 2f;
            OrbitCircle.OutlineColour = new Color(0.5f, 0.5f, 0.5f);

            // All asteroids of this planet share this one speed, so their spacing around the
            // planet is kept as they orbit.
            float AsteroidOrbitSpeed = 60f + Core.RandomFloatRange(45f, 45f);

            // Next(3) returns 0 to 2, so there are 3 to 5 asteroids.
            int NumberOfAsteroids = 3 + Core.RandomNumberGenerator.Next(3);

            for (int i = 0; i < NumberOfAsteroids; ++i)
            {
                MapPlanetAsteroid NewAsteroid = new MapPlanetAsteroid();
                // The offset check below compares this value to find asteroids already tagged the
                // same way.
                NewAsteroid.MapPlanetIndex = ParentCollection.EmptyObjectIndex;
                NewAsteroid.OrbitRadius = 60f;
                NewAsteroid.OrbitSpeed = AsteroidOrbitSpeed;
                NewAsteroid.Rotation = Core.RandomNumberGenerator.Next(360);
                NewAsteroid.RotationSpeed = Core.RandomFloatRange(45f, 135f);

                switch (PlanetType)
                {
                    // Only these three types set a frame; for any other type SpriteAnimationIndex
                    // keeps its default value.
                    case ePlanetType.Moon: NewAsteroid.SpriteAnimationIndex = 45 + Core.RandomNumberGenerator.Next(3); break;
                    case ePlanetType.Night: NewAsteroid.SpriteAnimationIndex = 48 + Core.RandomNumberGenerator.Next(4); break;
                    case ePlanetType.Fire: NewAsteroid.SpriteAnimationIndex = 52 + Core.RandomNumberGenerator.Next(4); break;
                }

                // Draws random offsets until one is at least 20 degrees from the offset of every
                // asteroid that has the same MapPlanetIndex.
                bool OrbitOffsetIsAvailable = false;

                while (OrbitOffsetIsAvailable == false)
                {
                    NewAsteroid.OrbitOffset = Core.RandomNumberGenerator.Next(360);

                    OrbitOffsetIsAvailable = true;

                    // Existing asteroids are searched only when the asteroid collection's first
                    // LastObjectOnLayer entry belongs to this layer.
                    if (Main.MapPlanetAsteroidCollection.LastObjectOnLayer[0].Key == Layer)
                    {
                        int ObjectIndex = Main.MapPlanetAsteroidCollection.LastObjectOnLayer[0].Value;

                        // Walks the layer's objects from the last one back through their previous
                        // indexes until the chain ends at -1.
                        while (ObjectIndex >= 0)
                        {
                            if (Main.MapPlanetAsteroidCollection.GameObjectsList[ObjectIndex].MapPlanetIndex == NewAsteroid.MapPlanetIndex)
                            {
                                // For example, offsets 350 and 5 are rejected if AngleDifference
                                // reports the 15 degree gap across zero rather than 345.
                                if (Math.Abs(Helper.AngleDifference(NewAsteroid.OrbitOffset, Main.MapPlanetAsteroidCollection.GameObjectsList[ObjectIndex].OrbitOffset)) < 20)
                                {
                                    OrbitOffsetIsAvailable = false;
                                    break;
                                }
                            }

                            ObjectIndex = Main.MapPlanetAsteroidCollection.GameObjectsList[ObjectIndex].Internal_GetPrevObjectIndex();
                        }
                    }
                }

                Core.GameObjects.AddGameObject(ref NewAsteroid, Layer);
            }
        }

        /// <summary>
        /// Ramps the orbit speed down while stopped and back up otherwise, moves along the circle,
        /// and spins the three sprites.
        /// </summary>
        private void Update()
        {
            if (Stopped)
            {
                // Clamped at 0 so a long stop never turns the orbit backwards.
                OrbitMultiplier = Math.Max(OrbitMultiplier - OrbitSpeedChangeRate * Core.TimeElapsed, 0f);
            }
            else
            {
                OrbitMultiplier = Math.Min(OrbitMultiplier + OrbitSpeedChangeRate * Core.TimeElapsed, 1f);
            }

            OrbitDegrees += OrbitSpeed * OrbitMultiplier * Core.TimeElapsed;

            // Wraps only once per frame: 359 + 3 = 362 becomes 2.
            if (OrbitDegrees >= 360f)
            {
                OrbitDegrees -= 360f;
            }

            float Angle = MathHelper.ToRadians(OrbitDegrees);
            // At 0 degrees the planet sits OrbitRadius to the right of the centre, and at 90
            // degrees OrbitRadius along +Y.
            Location = LayerCenter + new Vector2((float)Math.Cos(Angle) * OrbitRadius, (float)Math.Sin(Angle) * OrbitRadius);

            // The three layers turn at different rates, 60, 45 and 22 per unit of time, so they
            // shift against each other.
            PlanetSprite.SpriteTransform.Rotation += 60f * Core.TimeElapsed;
            FirstAtmosphereSprite.SpriteTransform.Rotation += 45f * Core.TimeElapsed;
            SecondAtmosphereSprite.SpriteTransform.Rotation += 22f * Core.TimeElapsed;

            // Cleared here so the planet only slows while Collide keeps setting it.
            Stopped = false;
        }

        private void Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            // UpdateIndex is the collection's current update index; the map reads
            // Main.ActiveMapPlanetIndex to know which planet is being touched.
            Stopped = true;
            Main.ActiveMapPlanetIndex = ParentCollection.UpdateIndex;
        }

        private void Draw()
        {
            // Drawn back to front: ring, outer overlay, inner overlay, then the planet on top.
            OrbitCircle.RenderLinePrimitive(Display.SpriteBatch);

            SecondAtmosphereSprite.Draw();
            FirstAtmosphereSprite.Draw();
            PlanetSprite.Draw();
        }
        #endregion

        #region Update Pipeline

        public int Internal_GetPrevObjectIndex()
        {
            return PrevObjectIndex;
        }

        public void Internal_SetPrevObjectIndex(int PrevObjectIndex)
        {
            this.PrevObjectIndex = PrevObjectIndex;
        }

        public bool Internal_GetDestroy()
        {
            return Destroy;
        }

        public bool Internal_GetTeleport()
        {
            return Teleport;
        }

        public void Internal_GetLocation(out Vector2 Location)
        {
            Location = this.Location;
        }

        public void Internal_GetBoundingBox(out BoundingBox2D BoundingBox)
        {
            BoundingBox = this.BoundingBox;
        }

        public void Internal_GetCollisionBox(out BoundingBox2D CollisionBox)
        {
            CollisionBox = this.CollisionBox;
        }

        public cGameObjectCollectionBase Internal_GetParentCollection()
        {
            return ParentCollection;
        }

        /// <summary>
        /// ParentCollection and Layer are assigned before Initialize because it reads Layer.Size
        /// and ParentCollection.EmptyObjectIndex.
        /// </summary>
        public void Internal_Initialize(cGameObjectCollection<MapPlanet> ParentCollection, cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;
            PrevObjectIndex = -1;
            // Makes the first Internal_UpdateWithCollisions treat the move from the default
            // position as a jump, not as swept movement.
            Teleport = true;
            Initialize();
            OldLocation = Location;
        }

        public void Internal_Kill()
        {
            //User Code
        }

        public void Internal_PrepareForCollision()
        {
            // Rewinds to the start of the frame, after which each collision step adds
            // CollisionStepMovement again.
            Location = OldLocation;
        }

        public void Internal_DoCollisionStepMovement()
        {
            Location += CollisionStepMovement;
        }

        /// <summary>
        /// Resolves tile overlaps along the leading edges of the box for the current step, then
        /// hands collision with other object types to their collections.
        /// </summary>
        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            BoundingBox2D CollisionAABB = new BoundingBox2D(CollisionBox, Location);

            // Skipped when the planet did not move this frame, since only a moving box can newly
            // enter a tile.
            if (ParentCollection.CollideWithTileMap && Layer.TileMap != null && Location != OldLocation)
            {
                cTileMap TileMap = Layer.TileMap;
                cTileSet TileSet = TileMap.TileSet;
                int TileWidth = TileSet.TileWidth;
                int TileHeight = TileSet.TileHeight;

                bool NoCollision = false;

                // Pushes the box out of one tile per pass and rebuilds the tile range, repeating
                // until a pass finds no overlap.
                while (NoCollision == false)
                {
                    int LeftTile, TopTile, RightTile, BottomTile;
                    LeftTile = (int)CollisionAABB.X1 / TileWidth;
                    TopTile = (int)CollisionAABB.Y1 / TileHeight;
                    RightTile = (int)CollisionAABB.X2 / TileWidth;
                    BottomTile = (int)CollisionAABB.Y2 / TileHeight;

                    if (LeftTile < 0)
                    {
                        LeftTile = 0;
                    }
                    if (TopTile < 0)
                    {
                        TopTile = 0;
                    }
                    if (RightTile >= TileMap.Width)
                    {
                        RightTile = TileMap.Width - 1;
                    }
                    if (BottomTile >= TileMap.Height)
                    {
                        BottomTile = TileMap.Height - 1;
                    }
                    // True when the box lies entirely outside the map, so there is nothing to
                    // test.
                    if (LeftTile > RightTile || TopTile > BottomTile) break;

                    // One column plus one row at most: for rows 2 to 4 and columns 5 to 6 that is
                    // 3 + 2 = 5 tiles.
                    int TilesToCheckMaximum = (BottomTile - TopTile + 1) + (RightTile - LeftTile + 1);
                    // The shared buffer only ever grows.
                    if (Core.TilesToCheck.Length < TilesToCheckMaximum)
                    {
                        Core.TilesToCheck = new Point[TilesToCheckMaximum];
                    }

                    int TilesToCheckCount = 0;

                    //Go through every tile between the extents in the Vertical direction
                    if (CollisionStepMovement.X > 0)
                    {
                        for (int y = TopTile; y <= BottomTile; ++y)
                        {
                            Core.TilesToCheck[TilesToCheckCount++] = new Point(RightTile, y);
                        }
                    }
                    else if (CollisionStepMovement.X < 0)
                    {
                        for (int y = TopTile; y <= BottomTile; ++y)
                        {
                            Core.TilesToCheck[TilesToCheckCount++] = new Point(LeftTile, y);
                        }
                    }

                    //Now go through the extents that we haven't gone through yet in the Horizontal direction
                    if (CollisionStepMovement.Y > 0)
                    {
                        // Skips the corner column already added above: moving right stops at
                        // RightTile - 1, moving left starts at LeftTile + 1.
                        for (int x = CollisionStepMovement.X >= 0 ? LeftTile : LeftTile + 1; x <= (CollisionStepMovement.X <= 0 ? RightTile : RightTile - 1); ++x)
                        {
                            Core.TilesToCheck[TilesToCheckCount++] = new Point(x, BottomTile);
                        }
                    }
                    else if (CollisionStepMovement.Y < 0)
                    {
                        for (int x = CollisionStepMovement.X >= 0 ? LeftTile : LeftTile + 1; x <= (CollisionStepMovement.X <= 0 ? RightTile : RightTile - 1); ++x)
                        {
                            Core.TilesToCheck[TilesToCheckCount++] = new Point(x, TopTile);
                        }
                    }

                    NoCollision = true;

                    for (int i = 0; i < TilesToCheckCount && NoCollision != false; ++i)
                    {
                        int x = Core.TilesToCheck[i].X;
                        int y = Core.TilesToCheck[i].Y;

                        // ushort.MaxValue marks an empty cell.
                        if (TileMap.Map[x, y].TileID != ushort.MaxValue)
                        {
                            eTileSolidity TileSolidity = TileSet.TileList[TileMap.Map[x, y].TileID].Solidity;

                            if (TileSolidity == eTileSolidity.Solid)
                            {
                                float DistanceX;
                                if (CollisionStepMovement.X > 0)
                                {
                                    // Negative distance that moves the right edge back to the
                                    // tile's left side: X2 = 70 with a tile at x = 2 and width 32
                                    // gives -(70 - 64) = -6.
                                    DistanceX = -(CollisionAABB.X2 - x * TileWidth);
                                }
                                else
                                {
                                    DistanceX = (x + 1) * TileWidth - CollisionAABB.X1;
                                }
                                float DistanceY;
                                if (CollisionStepMovement.Y > 0)
                                {
                                    DistanceY = -(CollisionAABB.Y2 - y * TileHeight);
                                }
                                else
                                {
                                    DistanceY = (y + 1) * TileHeight - CollisionAABB.Y1;
                                }

                                // Fraction of one step needed to back out on each axis; the axis
                                // needing the smaller fraction is the one resolved.
                                float XStepBack = CollisionStepMovement.X == 0 ? float.MaxValue : Math.Abs(DistanceX / CollisionStepMovement.X);
                                float YStepBack = CollisionStepMovement.Y == 0 ? float.MaxValue : Math.Abs(DistanceY / CollisionStepMovement.Y);

                                // If the tile behind on the Y axis is also solid, pushing out
                                // along Y would land in it, so only X is allowed.
                                if (CollisionStepMovement.X != 0 && CollisionStepMovement.Y > 0)
                                {
                                    if (y - 1 >= 0)
                                    {
                                        if (TileMap.Map[x, y - 1].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity OtherTileSolidity = TileSet.TileList[TileMap.Map[x, y - 1].TileID].Solidity;
                                            if (OtherTileSolidity == eTileSolidity.Solid)
                                            {
                                                YStepBack = float.MaxValue;
                                            }
                                        }
                                    }
                                }
                                else if (CollisionStepMovement.X != 0 && CollisionStepMovement.Y < 0)
                                {
                                    if (y + 1 < TileMap.Height)
                                    {
                                        if (TileMap.Map[x, y + 1].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity OtherTileSolidity = TileSet.TileList[TileMap.Map[x, y + 1].TileID].Solidity;
                                            if (OtherTileSolidity == eTileSolidity.Solid)
                                            {
                                                YStepBack = float.MaxValue;
                                            }
                                        }
                                    }
                                }
                                if (CollisionStepMovement.Y != 0 && CollisionStepMovement.X > 0)
                                {
                                    if (x - 1 >= 0)
                                    {
                                        if (TileMap.Map[x - 1, y].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity OtherTileSolidity = TileSet.TileList[TileMap.Map[x - 1, y].TileID].Solidity;
                                            if (OtherTileSolidity == eTileSolidity.Solid)
                                            {
                                                XStepBack = float.MaxValue;
                                            }
                                        }
                                    }
                                }
                                else if (CollisionStepMovement.Y != 0 && CollisionStepMovement.X < 0)
                                {
                                    if (x + 1 < TileMap.Width)
                                    {
                                        if (TileMap.Map[x + 1, y].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity OtherTileSolidity = TileSet.TileList[TileMap.Map[x + 1, y].TileID].Solidity;
                                            if (OtherTileSolidity == eTileSolidity.Solid)
                                            {
                                                XStepBack = float.MaxValue;
                                            }
                                        }
                                    }
                                }

                                // The extra 0.1 leaves a small gap so the same edge does not count
                                // as overlapping on the next pass.
                                if (XStepBack < YStepBack)
                                {
                                    Location.X += DistanceX + (CollisionStepMovement.X > 0 ? -0.1f : +0.1f);
                                }
                                else
                                {
                                    Location.Y += DistanceY + (CollisionStepMovement.Y > 0 ? -0.1f : +0.1f);
                                }

                                NoCollision = false;
                                break;
                            }
                            else if (TileSolidity == eTileSolidity.OneWayTop)
                            {
                                // Lands only when moving down, in the bottom row, with the box's
                                // bottom at or above the tile's top before this step.
                                if (CollisionStepMovement.Y > 0 && y == BottomTile && !(CollisionAABB.Y2 - CollisionStepMovement.Y > y * TileHeight))
                                {
                                    // Back-projects the X position at the moment the bottom edge
                                    // crossed the tile top, so a box sliding in from the side is
                                    // not caught.
                                    float HorizontalLocation = Location.X - CollisionStepMovement.X / CollisionStepMovement.Y * (CollisionAABB.Y2 - y * TileHeight);
                                    if (HorizontalLocation + CollisionBox.X1 < (x + 1) * TileWidth && HorizontalLocation + CollisionBox.X2 > x * TileWidth)
                                    {
                                        // Places the bottom edge 0.1 above the tile top.
                                        Location.Y = y * TileHeight - CollisionBox.Y2 - 0.1f;
                                        NoCollision = false;
                                    }
                                }
                            }
                        }
                    }

                    // Rebuilds the box at the corrected Location for the next pass.
                    CollisionAABB.Set(CollisionBox, Location);
                }
            }

            if (ParentCollection.CollideWithObjectTypes != null)
            {
                foreach (Type Type in ParentCollection.CollideWithObjectTypes)
                {
                    // Passes this planet by reference so the other collection can call
                    // Internal_Collide on it.
                    Core.GameObjects.GameObjectCollections[Type].CollisionCheckOnLayer(ref this, ObjectIndex, LayerIndex);
                }
            }
        }

        public void Internal_Update()
        {
            Update();
        }

        public void Internal_LateUpdate()
        {
            //User Code
        }

        /// <summary>
        /// Saves the start position, runs Update, and splits the resulting move into
        /// Core.NumberOfCollisionSteps equal steps: a move of 12 units over 4 steps is 3 per step.
        /// </summary>
        public void Internal_UpdateWithCollisions()
        {
            OldLocation = Location;

            Update();

            // A teleport cancels the swept movement so the jump does not hit tiles on the way.
            if (Teleport)
            {
                Teleport = false;
                OldLocation = Location;
            }

            CollisionStepMovement = Location != OldLocation ? (Location - OldLocation) / Core.NumberOfCollisionSteps : Vector2.Zero;
        }

        public void Internal_Draw()
        {
            // Set before Draw so the sprites, created at offset 0,0, are drawn at the planet's
            // position.
            Display.LocalLocation = Location;

            Draw();
        }

        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            Collide<U>(ref GameObject, ObjectIndex);
        }

        #endregion
    }
}
