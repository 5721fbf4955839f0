/*
 * Models a lava burst that rises at constant speed, slows into a shrinking fall, and marks itself
 * for destruction once it drops below its start, leaving a trail of particles the whole time.
 * Update drives the motion and particle spawning. Internal_UpdateWithCollisions wraps Update to
 * record the frame's start position and split the displacement into CollisionStepMovement slices.
 * Internal_PrepareForCollision rewinds Location to that start, and
 * Internal_DoCollisionStepMovement and Internal_CheckForCollisions advance it and push it out of
 * solid or one-way tiles. Internal_Initialize runs first, and Location must already be set, since
 * Initialize records it as the burst's origin.
 */
using System;
using Microsoft.Xna.Framework;
using Quail2D;

namespace AstroMan
{
    /// <summary>
    /// Being a struct, it passes itself by ref to CollisionCheckOnLayer, so changes made there land
    /// on this instance and not on a copy.
    /// </summary>
    public struct LavaBurst : IGameObject<LavaBurst>
    {
        /// <summary>
        /// Upward speed per unit of Core.TimeElapsed. It is also the cap on falling speed, so the
        /// burst rises and falls at most this fast.
        /// </summary>
        public const float BurstInitialSpeed = 600;
        /// <summary>
        /// Height risen at full speed before deceleration starts. At 600 this takes 0.4 time units,
        /// and the later deceleration adds another 150 units of rise.
        /// </summary>
        public const float BurstHeight = 240;
        /// <summary>
        /// Amount subtracted from each sprite scale axis per time unit once bursting ends.
        /// </summary>
        public const float BurstStopLength = 0.5f;
        /// <summary>
        /// Interval between trail particles. With TimeElapsed 0.016, one particle spawns and 0.006
        /// carries into the next frame.
        /// </summary>
        public const float TimeBetweenParticles = 0.01f;

        /// <summary>
        /// Shared by every burst; Initialize passes it to each new sprite.
        /// </summary>
        public static cSpriteSheet LavaBurstSheet;

        cSprite Sprite;

        /// <summary>
        /// Y at initialization. Both the rise height and the destroy threshold are measured from
        /// it.
        /// </summary>
        float OriginalY;
        /// <summary>
        /// True while rising. It goes false once the decelerating speed reaches zero, which starts
        /// the falling, shrinking phase.
        /// </summary>
        bool Bursting;
        /// <summary>
        /// Positive values move the burst up, because Update subtracts it from Location.Y.
        /// </summary>
        float BurstSpeed;
        
        /// <summary>
        /// Time accumulated toward the next particle. Any remainder below TimeBetweenParticles
        /// carries over between frames.
        /// </summary>
        float ParticleTime;

        cGameObjectCollection<LavaBurst> ParentCollection;

        public cLayer Layer; //Need to have this public for the cGameObject stuff.
        int PrevObjectIndex;
        /// <summary>
        /// Location at the start of the frame, the point Internal_PrepareForCollision rewinds to.
        /// </summary>
        Vector2 OldLocation;
        /// <summary>
        /// One slice of the frame's displacement; NumberOfCollisionSteps slices together cover the
        /// whole move.
        /// </summary>
        public Vector2 CollisionStepMovement;

        public bool Destroy;
        /// <summary>
        /// Set on initialization so the first frame's move skips the tile sweep.
        /// Internal_UpdateWithCollisions clears it.
        /// </summary>
        public bool Teleport;
        public Vector2 Location;
        public BoundingBox2D BoundingBox;
        /// <summary>
        /// Offsets from Location, not world coordinates; Internal_CheckForCollisions adds Location
        /// to build a world box.
        /// </summary>
        public BoundingBox2D CollisionBox;

        private void Initialize()
        {
            // A 24 by 24 box centred on Location.
            CollisionBox = new BoundingBox2D(-12, -12, 12, 12);
            
            Sprite.Init(LavaBurstSheet);
            Sprite.RunAnimation(0);

            OriginalY = Location.Y;
            Bursting = true;
            BurstSpeed = BurstInitialSpeed;
        }


        /// <summary>
        /// Runs once per frame. It moves the burst along its arc, spawns particles for the elapsed
        /// time, flags destruction after the fall, and refreshes the sprite and BoundingBox.
        /// </summary>
        private void Update()
        {
            // The height test uses the position before this frame's move, so deceleration starts
            // on the frame after the burst passes BurstHeight.
            if (!Bursting || OriginalY - Location.Y >= BurstHeight) //We don't update burst speed until we've reached the end of the burst height.
            {
                // Decelerates at 1200 per time unit. From 600 the speed reaches zero after 0.5
                // time units, during which the burst climbs another 150 units.
                BurstSpeed -= 1200 * Core.TimeElapsed;

                //Cap the burst speed at negative burst speed.
                if (BurstSpeed < -BurstInitialSpeed)
                {
                    BurstSpeed = -BurstInitialSpeed;
                }

                //Once we've stopped rising, start dying.
                if (Bursting && BurstSpeed <= 0)
                {
                    // Bursting only ever goes from true to false, so the animation switch happens
                    // once.
                    Bursting = false;

                    Sprite.RunAnimation(1);
                }
            }

            if (!Bursting)
            {
                // From the apex the burst falls 420 units to removal, taking about 0.95 time
                // units, so each scale axis shrinks by about 0.475 in total.
                float ScaleSubtractAmount = BurstStopLength * Core.TimeElapsed;

                Sprite.SpriteTransform.Scale.X -= ScaleSubtractAmount;
                Sprite.SpriteTransform.Scale.Y -= ScaleSubtractAmount;
            }

            //Update location based on the state we're currently in.
            Location.Y -= BurstSpeed * Core.TimeElapsed;

            ParticleTime += Core.TimeElapsed;

            // Spawns one particle per whole interval elapsed, so a long frame produces several
            // particles rather than one.
            while (ParticleTime >= TimeBetweenParticles)
            {
                GenericParticle NewParticle = new GenericParticle();
                
                NewParticle.ParticleAnimationIndex = 19 + Core.RandomNumberGenerator.Next(3);
                // Lifetime is 0.25 while rising and 0.15 afterwards, plus a random fraction of
                // 0.1.
                NewParticle.InitialParticleLifeTime = (Bursting ? 0.25f : 0.15f) + (float)(Core.RandomNumberGenerator.NextDouble() * 0.1);
                // Y is offset by BurstSpeed times the leftover ParticleTime, which spreads
                // particles spawned in the same frame along the path. The horizontal range widens
                // once bursting ends.
                NewParticle.Location = new Vector2(Location.X + (Bursting ? Core.RandomFloatRange(-5, 10) : Core.RandomFloatRange(-8, 16)), Location.Y - BurstSpeed * ParticleTime + Core.RandomNumberGenerator.Next(-2, 2) / 10.0f);
                NewParticle.Speed = Vector2.Zero;
                Core.GameObjects.AddGameObject(ref NewParticle, Layer);

                ParticleTime -= TimeBetweenParticles;
            }

            // Removal happens only in the falling phase, once the burst is 30 units below where it
            // started.
            if (!Bursting && Location.Y >= OriginalY + 30)
            {
                Destroy = true;
            }

            Sprite.Update();
            // BoundingBox follows the sprite, while CollisionBox stays the fixed box set in
            // Initialize.
            Sprite.SetBoundingBox(ref BoundingBox);
        }


        private void Draw()
        {
            Sprite.Draw();
        }


        //All structs that are IGameObjects, must implement these methods the following way.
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


        public void Internal_Initialize(cGameObjectCollection<LavaBurst> ParentCollection, cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;

            PrevObjectIndex = -1;
            // Makes the first Internal_UpdateWithCollisions discard the initial move, so no sweep
            // runs from a default OldLocation.
            Teleport = true;

            Initialize();

            // Taken after Initialize so it matches the Location the burst was created at.
            OldLocation = Location;
        }


        public void Internal_Kill()
        {
        }


        public void Internal_PrepareForCollision()
        {
            // Rewinds to the frame's starting point so the collision steps can replay the move
            // slice by slice.
            Location = OldLocation;
        }


        public void Internal_DoCollisionStepMovement()
        {
            // Adds one slice. After NumberOfCollisionSteps calls from OldLocation, the burst
            // reaches the position Update produced, unless tile pushes changed it.
            Location += CollisionStepMovement;
        }


        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            #region Check For Collisions Against Other Objects

            // World-space box built from the offset CollisionBox. It is rebuilt at the end of each
            // pass after pushes move Location.
            BoundingBox2D OldBoundingBox = new BoundingBox2D(ref CollisionBox, ref Location);

            // Skipped when the burst has not moved this frame, including the teleport frame, where
            // OldLocation was reset to Location.
            if (ParentCollection.CollideWithTileMap && Layer.TileMap != null && Location != OldLocation)
            {
                cTileMap TileMap = Layer.TileMap;
                cTileSet TileSet = TileMap.TileSet;

                int TileWidth = TileSet.TileWidth;
                int TileHeight = TileSet.TileHeight;

                bool CollisionsResolved = false;

                // Each pass resolves at most one tile, pushes Location and rescans. This repeats
                // until a pass finds no overlap.
                while (!CollisionsResolved)
                {
                    //Get indices of tiles that we're going to check.
                    int LeftIndex = (int)OldBoundingBox.X1 / TileWidth;
                    // Tile range covered by the box. Indices are clamped to the map, and an empty
                    // range ends the sweep.
                    int TopIndex = (int)OldBoundingBox.Y1 / TileHeight;

                    int RightIndex = (int)OldBoundingBox.X2 / TileWidth;
                    int BottomIndex = (int)OldBoundingBox.Y2 / TileHeight;

                    if (LeftIndex < 0) { LeftIndex = 0; }
                    if (TopIndex < 0) { TopIndex = 0; }

                    if (RightIndex >= TileMap.Width) { RightIndex = TileMap.Width - 1; }
                    if (BottomIndex >= TileMap.Height) { BottomIndex = TileMap.Height - 1; }
                    if (LeftIndex > RightIndex || TopIndex > BottomIndex) break;

                    // Room for one full column plus one full row, the most the leading edges can
                    // need. The shared Core.TilesToCheck buffer is grown here but never shrunk.
                    int TilesToCheckSize = BottomIndex - TopIndex + 1 + (RightIndex - LeftIndex + 1);
                    if (Core.TilesToCheck.Length < TilesToCheckSize)
                    {
                        Core.TilesToCheck = new Point[TilesToCheckSize];
                    }

                    int TilesToCheckIndex = 0;

                    //Get the vertical side first.
                    if (CollisionStepMovement.X > 0)
                    {
                        // Adds the leading column: the right edge when moving right, the left edge
                        // when moving left. With zero X movement no column is added.
                        for (int RowIndex = TopIndex; RowIndex <= BottomIndex; RowIndex++)
                        {
                            Core.TilesToCheck[TilesToCheckIndex++] = new Point(RightIndex, RowIndex);
                        }
                    }
                    else if (CollisionStepMovement.X < 0)
                    {
                        for (int RowIndex = TopIndex; RowIndex <= BottomIndex; RowIndex++)
                        {
                            Core.TilesToCheck[TilesToCheckIndex++] = new Point(LeftIndex, RowIndex);
                        }
                    }

                    //Now get the corners inbetween.
                    if (CollisionStepMovement.Y > 0)
                    {
                        // Adds the leading row, skipping the column already added so the corner
                        // tile is not listed twice. For example, moving right and down over
                        // columns 2 to 4, this adds columns 2 and 3 of the bottom row.
                        int ColumnIndex = CollisionStepMovement.X >= 0 ? LeftIndex : LeftIndex + 1;

                        for (; ColumnIndex <= (CollisionStepMovement.X <= 0 ? RightIndex : RightIndex - 1); ColumnIndex++)
                        {
                            Core.TilesToCheck[TilesToCheckIndex++] = new Point(ColumnIndex, BottomIndex);
                        }
                    }
                    else if (CollisionStepMovement.Y < 0)
                    {
                        int ColumnIndex = CollisionStepMovement.X >= 0 ? LeftIndex : LeftIndex + 1;

                        for (; ColumnIndex <= (CollisionStepMovement.X <= 0 ? RightIndex : RightIndex - 1); ColumnIndex++)
                        {
                            Core.TilesToCheck[TilesToCheckIndex++] = new Point(ColumnIndex, TopIndex);
                        }
                    }

                    CollisionsResolved = true;

                    float DistRequiredX;
                    float DistRequiredY;

                    float ClosestStepTimeX;
                    float ClosestStepTimeY;
                    
                    for (int i = 0; i < TilesToCheckIndex && CollisionsResolved != false; i++)
                    {
                        int CheckX = Core.TilesToCheck[i].X;
                        int CheckY = Core.TilesToCheck[i].Y;

                        // ushort.MaxValue marks an empty cell.
                        if (TileMap.Map[CheckX, CheckY].TileID != ushort.MaxValue)
                        {
                            eTileSolidity TileCollisionSolidity = TileSet.TileList[TileMap.Map[CheckX, CheckY].TileID].Solidity;

                            if (TileCollisionSolidity == eTileSolidity.Solid)
                            {
                                if (CollisionStepMovement.X > 0)
                                {
                                    // Signed push that puts the box's leading edge on the tile's
                                    // near edge. For example, with 16-pixel tiles, an X2 of 50
                                    // against tile column 3 (left edge 48) gives -2.
                                    DistRequiredX = -(OldBoundingBox.X2 - CheckX * TileWidth);
                                }
                                else
                                {
                                    DistRequiredX = (CheckX + 1) * TileWidth - OldBoundingBox.X1;
                                }

                                if (CollisionStepMovement.Y > 0)
                                {
                                    DistRequiredY = -(OldBoundingBox.Y2 - CheckY * TileHeight);
                                }
                                else
                                {
                                    DistRequiredY = (CheckY + 1) * TileHeight - OldBoundingBox.Y1;
                                }


                                // How many slices of movement it took to get this deep on each
                                // axis. The axis with fewer slices was entered last, so the push
                                // goes back along it. For example, DistRequiredX -2 with step X 4
                                // gives 0.5 and DistRequiredY -4 with step Y 1 gives 4, so X is
                                // pushed.
                                ClosestStepTimeX = CollisionStepMovement.X == 0 ? float.MaxValue : Math.Abs(DistRequiredX / CollisionStepMovement.X); //The amount of movement steps we have to make to reach this object.
                                ClosestStepTimeY = CollisionStepMovement.Y == 0 ? float.MaxValue : Math.Abs(DistRequiredY / CollisionStepMovement.Y); //The amount of movement steps we have to make to reach this object.

                                // When moving diagonally, a solid neighbour on the side the burst
                                // came from in Y means this tile is part of a wall, so a Y push
                                // would land in that neighbour and Y is ruled out. The next block
                                // does the same for X with the horizontal neighbour.
                                if (CollisionStepMovement.X != 0)
                                {
                                    if (CollisionStepMovement.Y > 0)
                                    {
                                        if (CheckY - 1 >= 0 && TileMap.Map[CheckX, CheckY - 1].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity SecondTileCollisionSolidity = TileSet.TileList[TileMap.Map[CheckX, CheckY - 1].TileID].Solidity;

                                            if (SecondTileCollisionSolidity == eTileSolidity.Solid)
                                            {
                                                ClosestStepTimeY = float.MaxValue;
                                            }
                                        }
                                    }
                                    else if (CollisionStepMovement.Y < 0)
                                    {
                                        if (CheckY + 1 < TileMap.Height && TileMap.Map[CheckX, CheckY + 1].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity SecondTileCollisionSolidity = TileSet.TileList[TileMap.Map[CheckX, CheckY + 1].TileID].Solidity;

                                            if (SecondTileCollisionSolidity == eTileSolidity.Solid)
                                            {
                                                ClosestStepTimeY = float.MaxValue;
                                            }
                                        }
                                    }
                                }

                                if (CollisionStepMovement.Y != 0)
                                {
                                    if (CollisionStepMovement.X > 0)
                                    {
                                        if (CheckX - 1 >= 0 && TileMap.Map[CheckX - 1, CheckY].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity SecondTileCollisionSolidity = TileSet.TileList[TileMap.Map[CheckX - 1, CheckY].TileID].Solidity;

                                            if (SecondTileCollisionSolidity == eTileSolidity.Solid)
                                            {
                                                ClosestStepTimeX = float.MaxValue;
                                            }
                                        }
                                    }
                                    else if (CollisionStepMovement.X < 0)
                                    {
                                        if (CheckX + 1 < TileMap.Width && TileMap.Map[CheckX + 1, CheckY].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity SecondTileCollisionSolidity = TileSet.TileList[TileMap.Map[CheckX + 1, CheckY].TileID].Solidity;

                                            if (SecondTileCollisionSolidity == eTileSolidity.Solid)
                                            {
                                                ClosestStepTimeX = float.MaxValue;
                                            }
                                        }
                                    }
                                }


                                if (ClosestStepTimeX < ClosestStepTimeY)
                                {
                                    // The extra 0.1 leaves the box just outside the tile, so the
                                    // next pass does not hit the same edge again.
                                    Location.X += DistRequiredX + (CollisionStepMovement.X > 0 ? -0.1f : 0.1f);
                                }
                                else
                                {
                                    Location.Y += DistRequiredY + (CollisionStepMovement.Y > 0 ? -0.1f : 0.1f);
                                }

                                CollisionsResolved = false;

                                // Stops scanning after one push; the outer loop rebuilds the box
                                // and tile list from the new Location.
                                break;
                            }
                            else if (TileCollisionSolidity == eTileSolidity.OneWayTop && CollisionStepMovement.Y > 0)
                            {
                                // One-way tiles stop only downward movement, and only for tiles in
                                // the bottom row under the box's bottom edge.
                                if (CheckY == BottomIndex)
                                {
                                    // Applies only if the bottom edge was at or above the tile's
                                    // top one slice earlier, so a burst already inside from below
                                    // or from the side passes through.
                                    if (OldBoundingBox.Y2 - CollisionStepMovement.Y <= CheckY * TileHeight)
                                    {
                                        // Backs along the slice's direction to find Location.X at
                                        // the moment the bottom edge crossed the tile top. The
                                        // next test checks that the box overlapped the tile
                                        // horizontally at that moment.
                                        float XAtOldYEdge = Location.X - CollisionStepMovement.X / CollisionStepMovement.Y * (OldBoundingBox.Y2 - CheckY * TileHeight);

                                        if (XAtOldYEdge + CollisionBox.X1 < (CheckX + 1) * TileWidth && XAtOldYEdge + CollisionBox.X2 > CheckX * TileWidth)
                                        {
                                            // Places the bottom edge 0.1 above the tile top. The
                                            // for loop then stops because CollisionsResolved is
                                            // false, and the outer loop rescans.
                                            Location.Y = CheckY * TileHeight - CollisionBox.Y2 - 0.1f;

                                            CollisionsResolved = false;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    OldBoundingBox.Set(ref CollisionBox, ref Location);
                }
            }

            // Object-versus-object checks run after the tile pushes, so other collections see the
            // corrected Location.
            if (ParentCollection.CollideWithObjectTypes != null)
            {
                foreach (var ObjectCollection in ParentCollection.CollideWithObjectTypes)
                {
                    Quail2D.Core.GameObjects.GameObjectCollections[ObjectCollection].CollisionCheckOnLayer(ref this, ObjectIndex, LayerIndex);
                }
            }

            #endregion
        }


        public void Internal_Update()
        {
            Update();
        }

        public void Internal_LateUpdate()
        {
            return;
        }

        public void Internal_UpdateWithCollisions()
        {
            // Recorded before Update moves the burst, so the difference afterwards is this frame's
            // displacement.
            OldLocation = Location;

            Update();

            //If we've teleported, don't bother doing wacky collision.
            if (Teleport)
            {
                Teleport = false;
                OldLocation = Location;
            }

            // For example, a move of (0, -10) with 5 collision steps gives a slice of (0, -2).
            CollisionStepMovement = Location != OldLocation ? (Location - OldLocation) / Core.NumberOfCollisionSteps : Vector2.Zero;
        }


        public void Internal_Draw()
        {
            Display.LocalLocation = Location;

            Draw();
        }


        /// <summary>Collides this object with the generic object.</summary>
        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {

        }
    }
}
