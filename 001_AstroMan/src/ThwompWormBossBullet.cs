/*
 * A boss projectile that spins along a small circle for 2.5 seconds, then locks a straight heading
 * toward the first object in the player collection and flies along it. Internal_Initialize
 * prepares the struct. Each frame, Internal_UpdateWithCollisions runs the private Update and
 * splits that frame's displacement into equal per-step increments. Internal_PrepareForCollision,
 * Internal_DoCollisionStepMovement and Internal_CheckForCollisions use those increments to replay
 * the motion against the tile map and against other object types. Solid tiles and one-way
 * platforms only reposition the bullet. Contact with another object, or leaving the screen in
 * LateUpdate, sets Destroy.
 */
using Microsoft.Xna.Framework;
using Quail2D;

namespace AstroMan
{
    public struct ThwompWormBossBullet : IGameObject<ThwompWormBossBullet>
    {
        #region Fields
        private const float AccelerationRate = 600.0f;
        /// <summary>
        /// Used both as the speed after launch and, divided by 12, as the 50 units per second speed
        /// of the spin phase.
        /// </summary>
        private const float MaxSpeed = 600.0f;

        /// <summary>
        /// Shared by every bullet, and Initialize passes it to Sprite.Init, so it has to be
        /// assigned before any bullet is initialized.
        /// </summary>
        public static cSpriteSheet BulletSheet;
        private cSprite Sprite;
        
        /// <summary>
        /// Unit vector that is set only at the moment the countdown expires, and is used only once
        /// CountdownTime is exactly zero.
        /// </summary>
        private Vector2 Direction;

        // Spin animation
        private float DirectionAngle;

        // Countdown
        private float CountdownTime;

        /// <summary>
        /// Filled in by Internal_Initialize; its tile map and object-type collision settings steer
        /// Internal_CheckForCollisions.
        /// </summary>
        private cGameObjectCollection<ThwompWormBossBullet> ParentCollection;
        public cLayer Layer;
        /// <summary>
        /// Reset to -1 by Internal_Initialize; otherwise it is only stored and returned through the
        /// interface accessors.
        /// </summary>
        private int PrevObjectIndex;

        // Physics and Collision
        private Vector2 OldLocation;
        /// <summary>
        /// One equal slice of the frame's displacement, so adding it Core.NumberOfCollisionSteps
        /// times covers the whole move from OldLocation.
        /// </summary>
        public Vector2 CollisionStepMovement;

        // State
        public bool Destroy;
        /// <summary>
        /// Set on initialization so that the first collision update zeroes the step movement and
        /// does not sweep a path from a stale OldLocation.
        /// </summary>
        public bool Teleport;

        // Game Attributes
        public Vector2 Location;
        public BoundingBox2D BoundingBox;
        /// <summary>
        /// A 20 by 20 box centred on Location and used for tile collision, as opposed to
        /// BoundingBox, which is taken from the sprite.
        /// </summary>
        public BoundingBox2D CollisionBox;
        #endregion

        private void Initialize()
        {
            CollisionBox = new BoundingBox2D(-10, -10, 10, 10);
            Sprite.Init(BulletSheet, 0, 0, 0);
            // Seconds of spinning before the bullet aims; zero later marks the launched state that
            // Update checks with exact equality.
            CountdownTime = 2.5f;
        }

        private void Update()
        {
            // Set the location as per velocity
            if (CountdownTime == 0)
            {
                // Launched flight, where the speed shrinks by 15 percent per difficulty level: a
                // GameDifficulty value of 2 gives 600 × 0.7 = 420 units per second.
                Location += Direction * MaxSpeed * (1.0f - (((int)Main.PlayerStats.GameDifficulty) * 0.15f)) * Core.TimeElapsed;
            }
            // Spin animation
            else
            {
                // Turns one full revolution per second, which keeps DirectionAngle within [0,
                // 360).
                DirectionAngle += 360.0f * Core.TimeElapsed;
                if (DirectionAngle < 0) DirectionAngle += 360.0f;
                else if (DirectionAngle >= 360.0f) DirectionAngle -= 360.0f;
                float DirectionAngleRadians = MathHelper.ToRadians(DirectionAngle);
                // Moving at 50 units per second while the heading turns 2π radians per second
                // traces a circle of radius about 50 / 2π ≈ 8 units, so the 2.5 second countdown
                // makes two and a half loops.
                Location += new Vector2((float)System.Math.Cos(DirectionAngleRadians),
                    (float)System.Math.Sin(DirectionAngleRadians)) * (MaxSpeed / 12.0f) * Core.TimeElapsed;
            }

            // Aim at player
            if(CountdownTime > 0.0f)
            {
                // This runs after the movement above, so on the frame the countdown expires the
                // bullet still spins, and straight flight begins on the next frame.
                CountdownTime -= Core.TimeElapsed;
                if(CountdownTime <= 0.0f)
                {
                    // Clamped to exactly zero because the launch branch above tests CountdownTime
                    // == 0.
                    CountdownTime = 0.0f;
                    // Aims 48 units above the player's Location (Y grows downward, as in the tile
                    // code below), and the direction is fixed from then on.
                    Direction = Vector2.Normalize((Main.PlayerCollection.GameObjectsList[0].Location - new Vector2(0.0f, 48.0f)) - Location);
                }
            }

            // Update sprite
            Sprite.Update();

            // Create bounding box
            Sprite.SetBoundingBox(ref BoundingBox);
        }

        private void LateUpdate()
        {
            // Destroy if off screen
            if (Helper.IsOffScreen(Layer, ref Location, ref BoundingBox, 100))
                Destroy = true;
        }

        /// <summary>
        /// Any object collision reported to the bullet destroys it, whatever the other object's
        /// type.
        /// </summary>
        private void Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            Destroy = true;
        }

        private void Draw()
        {
            Sprite.Draw();
        }

        #region Interface Implementation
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
        public void Internal_Initialize(cGameObjectCollection<ThwompWormBossBullet> ParentCollection, cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;
            PrevObjectIndex = -1;
            Teleport = true;

            // Initialize runs after Teleport is set and before OldLocation is copied, so any
            // Location already assigned becomes the starting point.
            Initialize();

            OldLocation = Location;
        }
        public void Internal_Kill()
        {
        }
        public void Internal_PrepareForCollision()
        {
            // Rewinds to the start of the frame, so that repeated Internal_DoCollisionStepMovement
            // calls can move the bullet forward one increment at a time.
            Location = OldLocation;
        }
        public void Internal_DoCollisionStepMovement()
        {
            Location += CollisionStepMovement;
        }
        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            // Compute the bounding box
            BoundingBox2D Box = new BoundingBox2D(ref CollisionBox, ref Location);

            // Check if we need to check for collision with the tile map
            if (ParentCollection.CollideWithTileMap && Layer.TileMap != null && Location != OldLocation)
            {
                // Check for collision with the tile map
                cTileMap TileMap = Layer.TileMap;
                // Reached only when the collection enables tile collision, the layer has a tile
                // map, and the bullet actually moved this frame.
                cTileSet TileSet = TileMap.TileSet;
                int TileWidth = TileSet.TileWidth;
                int TileHeight = TileSet.TileHeight;
                // Each pass pushes the box out of at most one tile and then rebuilds the box; the
                // loop ends once a full pass makes no adjustment.
                bool Done = false;
                while (Done == false)
                {
                    // Calculate the tile values of the bounding box
                    int BoundingBoxLeft = (int)Box.X1 / TileWidth;
                    int BoundingBoxTop = (int)Box.Y1 / TileHeight;
                    int BoundingBoxRight = (int)Box.X2 / TileWidth;
                    int BoundingBoxBottom = (int)Box.Y2 / TileHeight;

                    // Make sure it's within bounds
                    if (BoundingBoxLeft < 0) BoundingBoxLeft = 0;
                    if (BoundingBoxTop < 0) BoundingBoxTop = 0;
                    if (BoundingBoxRight >= TileMap.Width) BoundingBoxRight = TileMap.Width - 1;
                    if (BoundingBoxBottom >= TileMap.Height) BoundingBoxBottom = TileMap.Height - 1;
                    // After clamping to the map, an empty range means the box lies entirely
                    // outside the map, so tile checks stop.
                    if (BoundingBoxLeft > BoundingBoxRight || BoundingBoxTop > BoundingBoxBottom) break;

                    // Add the affected tiles into the array for checking
                    int ArrayIndex = 0;
                    // Rows plus columns is enough room for one leading column and one leading row.
                    // Core.TilesToCheck is a shared buffer that grows here and never shrinks.
                    int TilesToCheckCount = (BoundingBoxBottom - BoundingBoxTop + 1) + (BoundingBoxRight - BoundingBoxLeft + 1);
                    if (Core.TilesToCheck.Length < TilesToCheckCount) Core.TilesToCheck = new Point[TilesToCheckCount];
                    // Only the leading edges in the direction of travel are collected: the right
                    // or left column, then the bottom or top row.
                    if (CollisionStepMovement.X > 0)
                    {
                        for (int y = BoundingBoxTop; y <= BoundingBoxBottom; y++)
                        {
                            Core.TilesToCheck[ArrayIndex++] = new Point(BoundingBoxRight, y);
                        }
                    }
                    else if (CollisionStepMovement.X < 0)
                    {
                        for (int y = BoundingBoxTop; y <= BoundingBoxBottom; y++)
                        {
                            Core.TilesToCheck[ArrayIndex++] = new Point(BoundingBoxLeft, y);
                        }
                    }
                    if (CollisionStepMovement.Y > 0)
                    {
                        // When moving diagonally, the row skips the corner column already added
                        // above. For example, a box covering tiles x 3..5 and y 7..8, moving right
                        // and down, gets (5,7), (5,8), (3,8) and (4,8).
                        for (int x = (CollisionStepMovement.X >= 0) ? BoundingBoxLeft : BoundingBoxLeft + 1; x <= ((CollisionStepMovement.X <= 0) ? BoundingBoxRight : BoundingBoxRight - 1); x++)
                        {
                            Core.TilesToCheck[ArrayIndex++] = new Point(x, BoundingBoxBottom);
                        }
                    }
                    else if (CollisionStepMovement.Y < 0)
                    {
                        for (int x = (CollisionStepMovement.X >= 0) ? BoundingBoxLeft : BoundingBoxLeft + 1; x <= ((CollisionStepMovement.X <= 0) ? BoundingBoxRight : BoundingBoxRight - 1); x++)
                        {
                            Core.TilesToCheck[ArrayIndex++] = new Point(x, BoundingBoxTop);
                        }
                    }

                    // Check the tiles
                    Done = true;
                    for (int i = 0; i < ArrayIndex && Done != false; i++)
                    {
                        // Get the tile index
                        int x = Core.TilesToCheck[i].X;
                        int y = Core.TilesToCheck[i].Y;

                        // Collide with solid tiles only, ignore the empty ones
                        if (TileMap.Map[x, y].TileID != ushort.MaxValue)
                        {
                            eTileSolidity TileSolidity = TileSet.TileList[TileMap.Map[x, y].TileID].Solidity;

                            // Collision with a solid tile
                            if (TileSolidity == eTileSolidity.Solid)
                            {
                                // Compute the time/velocity of collision
                                float XDistanceFromBoundary;
                                // Signed push needed to move the box edge out of this tile:
                                // negative when moving right or down, and positive otherwise,
                                // including when that axis is not moving.
                                if (CollisionStepMovement.X > 0) XDistanceFromBoundary = -(Box.X2 - x * TileWidth);
                                else XDistanceFromBoundary = (x + 1) * TileWidth - Box.X1;
                                float YDistanceFromBoundary;
                                if (CollisionStepMovement.Y > 0) YDistanceFromBoundary = -(Box.Y2 - y * TileHeight);
                                else YDistanceFromBoundary = (y + 1) * TileHeight - Box.Y1;

                                // Penetration depth divided by step size on each axis; the smaller
                                // value is resolved. With 16-unit tiles, Box.X2 = 50 at x = 3
                                // gives -2, which over a step of 4 is 0.5. Box.Y2 = 70 at y = 4
                                // gives -6, which over a step of 3 is 2, so X is pushed by -2.1.
                                float XCollisionTime = CollisionStepMovement.X == 0 ? float.MaxValue : System.Math.Abs(XDistanceFromBoundary / CollisionStepMovement.X);
                                float YCollisionTime = CollisionStepMovement.Y == 0 ? float.MaxValue : System.Math.Abs(YDistanceFromBoundary / CollisionStepMovement.Y);


                                // If it's close to the same values, we didn't hit a wall
                                if (CollisionStepMovement.X != 0)
                                {
                                    // If the tile on the side the box came from vertically is also
                                    // solid, this face is interior to a wall, so a vertical push
                                    // is ruled out and the box does not catch on seams between
                                    // stacked tiles.
                                    if (CollisionStepMovement.Y > 0)
                                    {
                                        if ((y - 1) >= 0 && TileMap.Map[x, (y - 1)].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity AdjacentTileSolidity = TileSet.TileList[TileMap.Map[x, (y - 1)].TileID].Solidity;
                                            if(AdjacentTileSolidity == eTileSolidity.Solid)
                                            {
                                                YCollisionTime = float.MaxValue;
                                            }
                                        }
                                    }
                                    else if (CollisionStepMovement.Y < 0)
                                    {
                                        if ((y + 1) < TileMap.Height && TileMap.Map[x, (y + 1)].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity AdjacentTileSolidity = TileSet.TileList[TileMap.Map[x, (y + 1)].TileID].Solidity;
                                            if (AdjacentTileSolidity == eTileSolidity.Solid)
                                            {
                                                YCollisionTime = float.MaxValue;
                                            }
                                        }
                                    }
                                }
                                // The same rule sideways: a solid neighbour on the side the box
                                // came from horizontally forbids a horizontal push.
                                if (CollisionStepMovement.Y != 0)
                                {
                                    if (CollisionStepMovement.X > 0)
                                    {
                                        if ((x - 1) >= 0 && TileMap.Map[(x - 1), y].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity AdjacentTileSolidity = TileSet.TileList[TileMap.Map[(x - 1), y].TileID].Solidity;
                                            if(AdjacentTileSolidity == eTileSolidity.Solid)
                                            {
                                                XCollisionTime = float.MaxValue;
                                            }
                                        }
                                    }
                                    else if (CollisionStepMovement.X < 0)
                                    {
                                        if ((x + 1) < TileMap.Width && TileMap.Map[(x + 1), y].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity AdjacentTileSolidity = TileSet.TileList[TileMap.Map[(x + 1), y].TileID].Solidity;
                                            if (AdjacentTileSolidity == eTileSolidity.Solid)
                                            {
                                                XCollisionTime = float.MaxValue;
                                            }
                                        }
                                    }
                                }
                                
                                // Resolve the collision along the time of intersection
                                if (XCollisionTime < YCollisionTime)
                                {
                                    // Horizontal collision
                                    Location.X += (XDistanceFromBoundary + (CollisionStepMovement.X > 0 ? -0.1f : 0.1f));
                                }
                                else
                                {
                                    // Vertical collision
                                    Location.Y += (YDistanceFromBoundary + (CollisionStepMovement.Y > 0 ? -0.1f : 0.1f));
                                }

                                // Update bounding box and check again
                                Done = false;
                                // The extra 0.1 in the push leaves the box just outside the tile
                                // boundary, so the integer tile division on the next pass does not
                                // count that tile again.
                                break;
                            }
                            // Collision with a platform
                            else if (TileSolidity == eTileSolidity.OneWayTop)
                            {
                                // One-way platforms only block downward motion, and only from
                                // above.
                                if (CollisionStepMovement.Y > 0)
                                {
                                    // The tile must be in the bottom row, and the box bottom must
                                    // have been at or above the tile's top before this step, which
                                    // lets the bullet rise up through the platform.
                                    if (y == BoundingBoxBottom && Box.Y2 - CollisionStepMovement.Y <= y * TileHeight)
                                    {
                                        // Adjust location so we can stand on top of the tile
                                        float XLocationOfLastStep = Location.X - ((CollisionStepMovement.X / CollisionStepMovement.Y) * (Box.Y2 - y * TileHeight));
                                        // Backs X along the step's slope to where the box bottom
                                        // crossed the platform top, and requires horizontal
                                        // overlap with the tile at that point.
                                        if (XLocationOfLastStep + CollisionBox.X1 < (x + 1) * TileWidth && XLocationOfLastStep + CollisionBox.X2 > x * TileWidth)
                                        {
                                            Location.Y = y * TileHeight - CollisionBox.Y2 - 0.1f;
                                            // Setting Done to false ends this scan, and the outer
                                            // loop rebuilds the box and scans again.
                                            Done = false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Compute new Box
                    Box.Set(ref CollisionBox, ref Location);
                }
            }

            // Check for collisions with other objects in the scene
            if (ParentCollection.CollideWithObjectTypes != null)
            {
                foreach (System.Type ObjectName in ParentCollection.CollideWithObjectTypes)
                {
                    // Each listed type's collection checks this bullet, passed by reference,
                    // against its own objects on the same layer.
                    Core.GameObjects.GameObjectCollections[ObjectName].CollisionCheckOnLayer(ref this, ObjectIndex, LayerIndex);
                }
            }
        }
        public void Internal_Update()
        {
            Update();
        }
        public void Internal_LateUpdate()
        {
            LateUpdate();
        }
        public void Internal_UpdateWithCollisions()
        {
            // Saving the pre-move position is what lets Internal_PrepareForCollision rewind to it
            // later.
            OldLocation = Location;
            Update();

            if (Teleport)
            {
                Teleport = false;
                OldLocation = Location;
            }

            // For example, a move of (12, 0) with four collision steps gives (3, 0) per step. When
            // there was no movement the step is zero, and the tile sweep is skipped.
            CollisionStepMovement = Location != OldLocation ? (Location - OldLocation) / Core.NumberOfCollisionSteps : Vector2.Zero;
        }
        public void Internal_Draw()
        {
            // The display location is set before Draw so the sprite renders at the bullet's
            // position.
            Display.LocalLocation = Location;
            Draw();
        }
        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U> { Collide(ref GameObject, ObjectIndex); }
        #endregion
    }
}
