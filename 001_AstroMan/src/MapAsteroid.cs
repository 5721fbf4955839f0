/*
 * Runs one asteroid on the map screen. It circles LayerCenter at OrbitRadius while spinning its
 * sprite, and is destroyed with an explosion and a sound when a MapRocketBullet hits it.
 * SetInitial picks the sprite and collision radius from a size code. Update advances the orbit
 * angle and rebuilds Location through UpdateLocation. The Internal_ methods let the engine replay
 * that movement in slices through tile and object collision checks, using OldLocation as the
 * rewind point and Core.TilesToCheck as a shared scratch buffer. Collide reacts by the other
 * object's type: a rocket contact may show a hint, and a bullet contact destroys the asteroid.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Quail2D;

namespace AstroMan
{
    public struct MapAsteroid : IGameObject<MapAsteroid>
    {
        /// <summary>
        /// Orbit speed in degrees per unit of Core.TimeElapsed, used for orbits up to radius 900;
        /// wider orbits turn at half this, 7.5.
        /// </summary>
        public const float OrbitSpeed = 15f;

        private cGameObjectCollection<MapAsteroid> ParentCollection;
        public cLayer Layer;
        private int PrevObjectIndex;
        /// <summary>
        /// Position at the start of the frame's move; the collision pass rewinds to it.
        /// </summary>
        private Vector2 OldLocation;
        /// <summary>
        /// One slice of the frame's orbit movement; its signs choose which tile edges are tested.
        /// </summary>
        public Vector2 CollisionStepMovement;

        public bool Destroy;
        public bool Teleport;
        public Vector2 Location;
        public BoundingBox2D BoundingBox;
        public BoundingBox2D CollisionBox;

        public static cSpriteSheet MapAsteroidSheet;
        public static cSpriteSheet SmallAsteroidSheet;

        public cSprite Sprite;
        /// <summary>
        /// Orbit centre; UpdateLocation places the asteroid relative to it.
        /// </summary>
        public Vector2 LayerCenter;
        /// <summary>
        /// Largest absolute extent of BoundingBox around Location. For example, a box of (-20, -32,
        /// 24, 30) gives 32.
        /// </summary>
        public float MaxRadius;
        /// <summary>
        /// SetInitial leaves OrbitRadius and OrbitDegrees untouched; with OrbitRadius 0, the
        /// asteroid sits on LayerCenter.
        /// </summary>
        public float OrbitRadius;
        public float OrbitDegrees;
        /// <summary>
        /// Sprite spin added per unit of Core.TimeElapsed.
        /// </summary>
        public float RotationRate;

        public int Internal_GetPrevObjectIndex() { return PrevObjectIndex; }
        public void Internal_SetPrevObjectIndex(int PrevObjectIndex) { this.PrevObjectIndex = PrevObjectIndex; }
        public bool Internal_GetDestroy() { return Destroy; }
        public bool Internal_GetTeleport() { return Teleport; }
        public void Internal_GetLocation(out Vector2 Location) { Location = this.Location; }
        public void Internal_GetBoundingBox(out BoundingBox2D BoundingBox) { BoundingBox = this.BoundingBox; }
        public void Internal_GetCollisionBox(out BoundingBox2D CollisionBox) { CollisionBox = this.CollisionBox; }
        public cGameObjectCollectionBase Internal_GetParentCollection() { return ParentCollection; }

        public void Internal_Initialize(cGameObjectCollection<MapAsteroid> ParentCollection, cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;

            PrevObjectIndex = -1;
            // With Teleport set, the first frame takes the orbit position as it stands instead of
            // sweeping to it from the origin.
            Teleport = true;

            Initialize();

            // Captured after Initialize so the first rewind returns to the starting position.
            OldLocation = Location;
        }

        public void Internal_Kill() { }

        public void Internal_PrepareForCollision()
        {
            // Rewinds to the frame's start so the stepped movement replays the whole orbit move.
            Location = OldLocation;
        }

        public void Internal_DoCollisionStepMovement()
        {
            Location = Location + CollisionStepMovement;
        }

        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            // CollisionBox offset by Location; rebuilt after every push-out.
            BoundingBox2D ActualCollisionBox = new BoundingBox2D(ref CollisionBox, ref Location);

            // Tiles are tested only if the collection asks for it, the layer has a map, and the
            // asteroid moved.
            if (ParentCollection.CollideWithTileMap && Layer.TileMap != null && Location != OldLocation)
            {
                Point[] TilesToCheck = Core.TilesToCheck;

                cTileMap TileMap = Layer.TileMap;
                cTileSet TileSet = TileMap.TileSet;
                int TileWidth = TileSet.TileWidth;
                int TileHeight = TileSet.TileHeight;

                bool Done = false;

                while (!Done)
                {
                    // Covered tile range, clamped to the map; for example, a box from 35 to 65
                    // with 16-pixel tiles spans columns 2 to 4.
                    int X1 = (int)ActualCollisionBox.X1 / TileWidth;
                    int Y1 = (int)ActualCollisionBox.Y1 / TileHeight;
                    int X2 = (int)ActualCollisionBox.X2 / TileWidth;
                    int Y2 = (int)ActualCollisionBox.Y2 / TileHeight;
                    if (X1 < 0) X1 = 0;
                    if (Y1 < 0) Y1 = 0;
                    if (X2 >= TileMap.Width) X2 = TileMap.Width - 1;
                    if (Y2 >= TileMap.Height) Y2 = TileMap.Height - 1;
                    if (X1 > X2 || Y1 > Y2) break;

                    // One full column plus one full row is the most edge tiles a pass can add, so
                    // the shared buffer is grown to that first.
                    int NumberTotal = (Y2 - Y1 + 1) + (X2 - X1 + 1);
                    if (TilesToCheck.Length < NumberTotal)
                    {
                        Core.TilesToCheck = TilesToCheck = new Point[NumberTotal];
                    }

                    int NumberOfTilesToCheck = 0;

                    // Only leading edges are tested: the column on the side of horizontal motion
                    // and the row on the side of vertical motion.
                    if (CollisionStepMovement.X > 0)
                    {
                        for (int Y = Y1; Y <= Y2; Y++)
                        {
                            TilesToCheck[NumberOfTilesToCheck++] = new Point(X2, Y);
                        }
                    }
                    else if (CollisionStepMovement.X < 0)
                    {
                        for (int Y = Y1; Y <= Y2; Y++)
                        {
                            TilesToCheck[NumberOfTilesToCheck++] = new Point(X1, Y);
                        }
                    }

                    if (CollisionStepMovement.Y > 0)
                    {
                        // With horizontal motion as well, the corner tile the column pass already
                        // added is left out.
                        for (int X = CollisionStepMovement.X >= 0 ? X1 : X1 + 1; X <= (CollisionStepMovement.X <= 0 ? X2 : X2 - 1); X++)
                        {
                            TilesToCheck[NumberOfTilesToCheck++] = new Point(X, Y2);
                        }
                    }
                    else if (CollisionStepMovement.Y < 0)
                    {
                        for (int X = CollisionStepMovement.X >= 0 ? X1 : X1 + 1; X <= (CollisionStepMovement.X <= 0 ? X2 : X2 - 1); X++)
                        {
                            TilesToCheck[NumberOfTilesToCheck++] = new Point(X, Y1);
                        }
                    }

                    Done = true;
                    // Stops at the first tile that moves the box, and the outer loop rescans.
                    for (int i = 0; i < NumberOfTilesToCheck && Done != false; i++)
                    {
                        int X = TilesToCheck[i].X;
                        int Y = TilesToCheck[i].Y;

                        // ushort.MaxValue marks an empty cell.
                        if (TileMap.Map[X, Y].TileID != ushort.MaxValue)
                        {
                            eTileSolidity Solidity = TileSet.TileList[TileMap.Map[X, Y].TileID].Solidity;

                            if (Solidity == eTileSolidity.Solid)
                            {
                                //Calculates the distance to move along both axis
                                float X_Move;
                                // Overlap to undo on each axis. For example, moving down with the
                                // box bottom at 50 and a tile row starting at 48 gives Y_Move =
                                // -2.
                                if (CollisionStepMovement.X > 0) X_Move = -(ActualCollisionBox.X2 - X * TileWidth);
                                else X_Move = ((X + 1) * TileWidth) - ActualCollisionBox.X1;
                                float Y_Move;
                                if (CollisionStepMovement.Y > 0) Y_Move = -(ActualCollisionBox.Y2 - Y * TileHeight);
                                else Y_Move = ((Y + 1) * TileHeight) - ActualCollisionBox.Y1;

                                // Steps back needed to clear each axis; an axis without motion
                                // gets float.MaxValue so it is never picked.
                                float X_TimeToCollision = CollisionStepMovement.X == 0 ? float.MaxValue : Math.Abs(X_Move / CollisionStepMovement.X);
                                float Y_TimeToCollision = CollisionStepMovement.Y == 0 ? float.MaxValue : Math.Abs(Y_Move / CollisionStepMovement.Y);

                                // A solid tile on the side the box came from vertically buries the
                                // hit face, so only a horizontal push-out remains.
                                if (CollisionStepMovement.X != 0)
                                {
                                    if (CollisionStepMovement.Y > 0)
                                    {
                                        if (Y - 1 >= 0 && TileMap.Map[X, Y - 1].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity NearSolidity = TileSet.TileList[TileMap.Map[X, Y - 1].TileID].Solidity;
                                            if (NearSolidity == eTileSolidity.Solid) Y_TimeToCollision = float.MaxValue;
                                        }
                                    }
                                    else if (CollisionStepMovement.Y < 0)
                                    {
                                        if (Y + 1 < TileMap.Height && TileMap.Map[X, Y + 1].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity NearSolidity = TileSet.TileList[TileMap.Map[X, Y + 1].TileID].Solidity;
                                            if (NearSolidity == eTileSolidity.Solid) Y_TimeToCollision = float.MaxValue;
                                        }
                                    }
                                }

                                // Likewise, a solid tile on the side the box came from
                                // horizontally rules out the horizontal push-out.
                                if (CollisionStepMovement.Y != 0)
                                {
                                    if (CollisionStepMovement.X > 0)
                                    {
                                        if (X - 1 >= 0 && TileMap.Map[X - 1, Y].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity NearSolidity = TileSet.TileList[TileMap.Map[X - 1, Y].TileID].Solidity;
                                            if (NearSolidity == eTileSolidity.Solid) X_TimeToCollision = float.MaxValue;
                                        }
                                    }
                                    else if (CollisionStepMovement.X < 0)
                                    {
                                        if (X + 1 < TileMap.Width && TileMap.Map[X + 1, Y].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity NearSolidity = TileSet.TileList[TileMap.Map[X + 1, Y].TileID].Solidity;
                                            if (NearSolidity == eTileSolidity.Solid) X_TimeToCollision = float.MaxValue;
                                        }
                                    }
                                }

                                // Pushes out along the axis reached first, with a 0.1 gap, and
                                // ties go to Y; then the box is rebuilt and scanned again.
                                if (X_TimeToCollision < Y_TimeToCollision)
                                {
                                    Location.X += X_Move + (CollisionStepMovement.X > 0 ? -0.1f : 0.1f);
                                }
                                else
                                {
                                    Location.Y += Y_Move + (CollisionStepMovement.Y > 0 ? -0.1f : 0.1f);
                                }

                                Done = false;
                                break;
                            }
                            else if (Solidity == eTileSolidity.OneWayTop)
                            {
                                if (CollisionStepMovement.Y > 0)
                                {
                                    // A one-way tile stops the asteroid only while it moves down,
                                    // the tile is in the bottom row, and the box bottom started
                                    // this step at or above the tile top.
                                    if (Y == Y2 && ActualCollisionBox.Y2 - CollisionStepMovement.Y <= (Y) * TileHeight)
                                    {
                                        // X at the moment the bottom edge crossed the tile top,
                                        // found by backing along the step; a step of (2, 4) with 6
                                        // pixels of overlap gives Location.X - 3.
                                        float PlatformX = Location.X - CollisionStepMovement.X / CollisionStepMovement.Y * (ActualCollisionBox.Y2 - Y * TileHeight);

                                        if (((PlatformX + CollisionBox.X1) < (X + 1) * TileWidth && (PlatformX + CollisionBox.X2) > X * TileWidth))
                                        {
                                            // Leaves the box bottom 0.1 above the platform top.
                                            Location.Y = Y * TileHeight - CollisionBox.Y2 - 0.1f;
                                            Done = false;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    ActualCollisionBox.Set(ref CollisionBox, ref Location);
                }
            }


            if (ParentCollection.CollideWithObjectTypes != null)
            {
                foreach (Type GameObjectType in ParentCollection.CollideWithObjectTypes)
                {
                    // Passes this asteroid by ref to each listed collection, which tests it
                    // against its own objects on this layer and may call back into
                    // Internal_Collide.
                    Core.GameObjects.GameObjectCollections[GameObjectType].CollisionCheckOnLayer(ref this, ObjectIndex, LayerIndex);
                }
            }
        }

        public void Internal_Update() { Update(); }
        public void Internal_LateUpdate() { }

        public void Internal_UpdateWithCollisions()
        {
            OldLocation = Location;
            Update();

            if (Teleport)
            {
                Teleport = false;
                OldLocation = Location;
            }

            // For example, an orbit move of (9, 3) over three collision steps gives a step of (3,
            // 1).
            CollisionStepMovement = Location != OldLocation ? (Location - OldLocation) / Core.NumberOfCollisionSteps : Vector2.Zero;
        }

        public void Internal_Draw()
        {
            // Sprite.Draw gets no position from here, so Display.LocalLocation carries Location to
            // it.
            Display.LocalLocation = Location;
            Draw();
        }

        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            Collide(ref GameObject, ObjectIndex);
        }

        private void Initialize() { }

        /// <summary>
        /// Sets the orbit centre and spin, picks the sprite, and sets a square collision box from a
        /// size code. Sizes outside 0 to 7 leave Radius 0, which gives a zero-size collision box.
        /// </summary>
        public void SetInitial(int Size, ref Vector2 LayerCenter, float RotationRate)
        {
            this.LayerCenter = LayerCenter;
            this.RotationRate = RotationRate;

            // Sizes 4 and up use MapAsteroidSheet with a last argument of 12 - (Size - 4), so 4
            // gives 12 and 7 gives 9. Smaller sizes use SmallAsteroidSheet with 41 + Size, so 0
            // gives 41 and 3 gives 44.
            Sprite.Init(Size >= 4 ? MapAsteroidSheet : SmallAsteroidSheet, 0, 0, Size >= 4 ? 12 - (Size - 4) : 41 + (Size));

            float Radius = 0;

            switch (Size)
            {
                case 0: case 1: case 2: case 3: Radius = 10f; break;
                case 4: case 5: Radius = 15f; break;
                case 6: Radius = 30f; break;
                case 7: Radius = 35f; break;
            }

            CollisionBox = new BoundingBox2D(-Radius, -Radius, Radius, Radius);

            // BoundingBox comes from the sprite, not from Radius, so it and MaxRadius can differ
            // from the collision box.
            Sprite.SetBoundingBox(ref BoundingBox);

            MaxRadius = Math.Max(Math.Max(Math.Abs(BoundingBox.X1), Math.Abs(BoundingBox.X2)), Math.Max(Math.Abs(BoundingBox.Y1), Math.Abs(BoundingBox.Y2)));
        }

        public void UpdateLocation()
        {
            // Polar to Cartesian around LayerCenter; for example, 0 degrees at radius 100 gives
            // LayerCenter + (100, 0).
            float angleInRadians = MathHelper.ToRadians(OrbitDegrees);
            Location = LayerCenter + new Vector2((float)Math.Cos(angleInRadians) * OrbitRadius, (float)Math.Sin(angleInRadians) * OrbitRadius);
        }

        private void Update()
        {
            // The angle is kept below 360 by one subtraction per frame.
            OrbitDegrees += (OrbitRadius > 900 ? 7.5f : OrbitSpeed) * Core.TimeElapsed;
            if (OrbitDegrees >= 360)
                OrbitDegrees -= 360;

            // Location is set outright from the orbit, so the frame's move is the arc segment
            // between the old and new angles.
            UpdateLocation();

            Sprite.SpriteTransform.Rotation += RotationRate * Core.TimeElapsed;

            // The box is read from the sprite again after the rotation changes.
            Sprite.SetBoundingBox(ref BoundingBox);
        }

        private void Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            // Once destroyed, later hits in the same frame are ignored, so the explosion happens
            // only once.
            if (Destroy) { return; }

            // typeof(U) chooses the reaction by the other object's type; types other than these
            // two have no effect.
            if (typeof(U) == typeof(MapRocket))
            {
                // A rocket touching an asteroid shows advice 4 only while the player has no guns.
                if (Main.PlayerStats.Guns == 0)
                {
                    Main.ShowPlayerAdvice(4);
                }
            }

            if (typeof(U) == typeof(MapRocketBullet))
            {
                // A bullet hit destroys the asteroid, spawns the explosion at its Location, and
                // plays its sound.
                Destroy = true;
                Main.EnemyExplode(Location);

                Main.SoundEffects.Play(Main.SoundEffects.AsteroidExplode);
            }
        }

        private void Draw()
        {
            Sprite.Draw();
        }
    }
}
