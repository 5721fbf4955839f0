/*
 * A scripted ship animation: over ten seconds of ActionTime it drifts the ship up and left, slows
 * it, shrinks it while swinging it right and spraying thrust particles, then flashes a spinning
 * star. It plugs into the Quail2D object system through the Internal_ methods.
 * Internal_UpdateWithCollisions runs Update and records the frame's move as CollisionStepMovement.
 * Internal_PrepareForCollision rewinds to OldLocation, and each Internal_DoCollisionStepMovement
 * adds one step, so NumberOfCollisionSteps of them replay the move for Internal_CheckForCollisions
 * to test. Draw only reads ActionTime and the sprites, so all timing lives in Update.
 */
using System;
using Microsoft.Xna.Framework;
using Quail2D;

namespace AstroMan
{
    /// <summary>
    /// A struct, so the collision call hands the engine ref this rather than a copy, letting any
    /// changes land on this instance.
    /// </summary>
    public struct EndingShip : IGameObject<EndingShip>
    {
        /// <summary>
        /// Seconds per thrust particle, giving 100 particles per second of the shrink phase
        /// whatever the frame length.
        /// </summary>
        private const float TimeBetweenThrustParticles = 0.01f;

        private cGameObjectCollection<EndingShip> ParentCollection;
        public cLayer Layer;
        private Int32 PrevObjectIndex;

        /// <summary>
        /// Location at the start of this frame's update; the collision replay starts from here.
        /// </summary>
        private Vector2 OldLocation;
        /// <summary>
        /// One step's share of this frame's move: the total move divided by
        /// Core.NumberOfCollisionSteps, or zero when the ship did not move.
        /// </summary>
        public Vector2 CollisionStepMovement;
        public Boolean Destroy;
        /// <summary>
        /// Starts true, so the first update's movement is not swept for collisions.
        /// </summary>
        public Boolean Teleport;

        public Vector2 Location;
        public BoundingBox2D BoundingBox;
        /// <summary>
        /// Offsets from Location: the one-way snap sets Location.Y to a tile top minus
        /// CollisionBox.Y2, which puts the box's bottom on that top.
        /// </summary>
        public BoundingBox2D CollisionBox;

        public static cSpriteSheet EndingShipSheet;
        public static cSpriteSheet StarSheet;
        private cSprite Sprite;
        private cSprite StarSprite;
        /// <summary>
        /// Time owed toward the next particle; any remainder below TimeBetweenThrustParticles
        /// carries into the next frame.
        /// </summary>
        private Single ThrustParticleTime;
        /// <summary>
        /// Seconds since creation; every phase of Update and Draw is chosen from it.
        /// </summary>
        public Single ActionTime;
        
        public Int32 Internal_GetPrevObjectIndex() { return this.PrevObjectIndex; }
        public void Internal_SetPrevObjectIndex(Int32 PrevObjectIndex) { this.PrevObjectIndex = PrevObjectIndex; }
        public Boolean Internal_GetDestroy() { return this.Destroy; }
        public Boolean Internal_GetTeleport() { return this.Teleport; }
        public void Internal_GetLocation(out Vector2 Location) { Location = this.Location; }
        public void Internal_GetBoundingBox(out BoundingBox2D BoundingBox) { BoundingBox = this.BoundingBox; }
        public void Internal_GetCollisionBox(out BoundingBox2D CollisionBox) { CollisionBox = this.CollisionBox; }
        public cGameObjectCollectionBase Internal_GetParentCollection() { return this.ParentCollection; }

        /// <summary>
        /// OldLocation is copied only after Initialize places the ship, so the first rewind does
        /// not jump back to the default origin.
        /// </summary>
        public void Internal_Initialize(cGameObjectCollection<EndingShip> ParentCollection, cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;
            this.PrevObjectIndex = -1;
            this.Teleport = true;

            this.Initialize();
            this.OldLocation = this.Location;
        }

        public void Internal_Kill() { }

        public void Internal_PrepareForCollision()
        {
            // Rewinding here and applying NumberOfCollisionSteps steps brings Location back to
            // where Update put it, unless a collision pushed it.
            this.Location = this.OldLocation;
        }

        public void Internal_DoCollisionStepMovement()
        {
            this.Location += this.CollisionStepMovement;
        }

        /// <summary>
        /// Pushes Location out of solid and one-way tiles, repeating until a pass finds nothing,
        /// then offers the ship to each collection in CollideWithObjectTypes.
        /// </summary>
        public void Internal_CheckForCollisions(Int32 ObjectIndex, Int32 LayerIndex)
        {
            BoundingBox2D CurrentCollisionBox = new BoundingBox2D(ref this.CollisionBox, ref this.Location);

            if (this.ParentCollection.CollideWithTileMap == true && this.Layer.TileMap != null && this.Location != this.OldLocation)
            {
                cTileMap TileMap = this.Layer.TileMap;
                cTileSet TileSet = TileMap.TileSet;
                Int32 TileWidth = TileSet.TileWidth;
                Int32 TileHeight = TileSet.TileHeight;
                Boolean CollisionCheckDone = false;

                // A solid push restarts the scan from the moved box, since the push can place it
                // over other tiles.
                while (CollisionCheckDone == false)
                {
                    // The cast truncates before dividing, so X1 = 47.9 with 16-pixel tiles gives
                    // column 2.
                    Int32 CollisionAreaMinX = (Int32)CurrentCollisionBox.X1 / TileWidth, CollisionAreaMinY = (Int32)CurrentCollisionBox.Y1 / TileHeight;
                    Int32 CollisionAreaMaxX = (Int32)CurrentCollisionBox.X2 / TileWidth, CollisionAreaMaxY = (Int32)CurrentCollisionBox.Y2 / TileHeight;

                    if (CollisionAreaMinX < 0) CollisionAreaMinX = 0;
                    if (CollisionAreaMinY < 0) CollisionAreaMinY = 0;
                    if (CollisionAreaMaxX >= TileMap.Width) CollisionAreaMaxX = TileMap.Width - 1;
                    if (CollisionAreaMaxY >= TileMap.Height) CollisionAreaMaxY = TileMap.Height - 1;
                    // A box wholly outside the map leaves an empty range and ends the tile check.
                    if (CollisionAreaMinX > CollisionAreaMaxX || CollisionAreaMinY > CollisionAreaMaxY) break;

                    // A sum, not a product: at most one column plus one row is listed. Columns
                    // 3..5 and rows 7..8 reserve 5 entries.
                    Int32 CollisionArea = (CollisionAreaMaxY - CollisionAreaMinY + 1) + (CollisionAreaMaxX - CollisionAreaMinX + 1);

                    // Core.TilesToCheck is shared and only grows; entries past TilesToCheckIndex
                    // are stale and never read.
                    if (Core.TilesToCheck.Length < CollisionArea)
                    {
                        Core.TilesToCheck = new Point[CollisionArea];
                    }

                    Int32 TilesToCheckIndex = 0;
                    
                    // Only the leading edge is listed: the right column when moving right, the
                    // left column when moving left.
                    if (this.CollisionStepMovement.X > 0)
                    {
                        for (Int32 y = CollisionAreaMinY; y <= CollisionAreaMaxY; y++)
                        {
                            Core.TilesToCheck[TilesToCheckIndex++] = new Point(CollisionAreaMaxX, y);
                        }
                    }
                    else if (this.CollisionStepMovement.X < 0)
                    {
                        for (Int32 y = CollisionAreaMinY; y <= CollisionAreaMaxY; y++)
                        {
                            Core.TilesToCheck[TilesToCheckIndex++] = new Point(CollisionAreaMinX, y);
                        }
                    }

                    if (this.CollisionStepMovement.Y > 0)
                    {
						// The row skips the corner the column already listed. Moving right and
						// down over columns 3..5, rows 7..8: the column gives (5,7),(5,8), the row
						// (3,8),(4,8).
						Int32 CornerOffsetX = this.CollisionStepMovement.X >= 0 ? CollisionAreaMinX : CollisionAreaMinX + 1;
						Int32 CornerOffsetMaxX = this.CollisionStepMovement.X <= 0 ? CollisionAreaMaxX : CollisionAreaMaxX - 1;

						for (Int32 x = CornerOffsetX; x <= CornerOffsetMaxX; x++)
                        {
                            Core.TilesToCheck[TilesToCheckIndex++] = new Point(x, CollisionAreaMaxY);
                        }
                    }
                    else if (this.CollisionStepMovement.Y < 0)
                    {
						Int32 CornerOffsetX = this.CollisionStepMovement.X >= 0 ? CollisionAreaMinX : CollisionAreaMinX + 1;
						Int32 CornerOffsetMaxX = this.CollisionStepMovement.X <= 0 ? CollisionAreaMaxX : CollisionAreaMaxX - 1;

						for (Int32 x = CornerOffsetX; x <= CornerOffsetMaxX; x++)
                        {
                            Core.TilesToCheck[TilesToCheckIndex++] = new Point(x, CollisionAreaMinY);
                        }
                    }

                    CollisionCheckDone = true;

                    // Stops at the first solid hit or one-way snap, since both clear
                    // CollisionCheckDone.
                    for (Int32 i = 0; i < TilesToCheckIndex && CollisionCheckDone == true; i++)
                    {
                        Int32 x = Core.TilesToCheck[i].X, y = Core.TilesToCheck[i].Y;

                        // UInt16.MaxValue marks an empty cell and never indexes TileList.
                        if (TileMap.Map[x, y].TileID != UInt16.MaxValue)
                        {
                            eTileSolidity Solidity = TileSet.TileList[TileMap.Map[x, y].TileID].Solidity;

                            if (Solidity == eTileSolidity.Solid)
                            {
                                Single XOffset;

                                // The offset moves the box edge back to the tile face it came
                                // through. Moving right with X2 = 33 against column 2 of 16-pixel
                                // tiles gives XOffset = -1.
                                if (this.CollisionStepMovement.X > 0)
                                {
                                    XOffset = -(CurrentCollisionBox.X2 - x * TileWidth);
                                }
                                else
                                {
                                    XOffset = (x + 1) * TileWidth - CurrentCollisionBox.X1;
                                }

                                Single YOffset;

                                if (this.CollisionStepMovement.Y > 0)
                                {
                                    YOffset = -(CurrentCollisionBox.Y2 - y * TileHeight);
                                }
                                else
                                {
                                    YOffset = (y + 1) * TileHeight - CurrentCollisionBox.Y1;
                                }

                                // Offsets in units of one step: how much of the step must be
                                // undone on that axis. Step (2, 4) with offsets -1 and -3 gives
                                // 0.5 and 0.75, so X is pushed.
                                Single XCollisionOffsetTime = (this.CollisionStepMovement.X == 0 ? Single.MaxValue : Math.Abs(XOffset / this.CollisionStepMovement.X));
                                Single YCollisionOffsetTime = (this.CollisionStepMovement.Y == 0 ? Single.MaxValue : Math.Abs(YOffset / this.CollisionStepMovement.Y));

                                // A solid tile behind the hit tile vertically makes the face
                                // between them interior; pushing along Y would land in that
                                // neighbour, so Y is ruled out.
                                if (this.CollisionStepMovement.X != 0)
                                {
                                    if (this.CollisionStepMovement.Y > 0)
                                    {
                                        if (y - 1 >= 0 && TileMap.Map[x, y - 1].TileID != UInt16.MaxValue)
                                        {
                                            eTileSolidity NClearSolidity = TileSet.TileList[TileMap.Map[x, y - 1].TileID].Solidity;

                                            if (NClearSolidity == eTileSolidity.Solid)
                                            {
                                                YCollisionOffsetTime = Single.MaxValue;
                                            }
                                        }
                                    }
                                    else if (this.CollisionStepMovement.Y < 0)
                                    {
                                        if (y + 1 < TileMap.Height && TileMap.Map[x, y + 1].TileID != UInt16.MaxValue)
                                        {
                                            eTileSolidity NClearSolidity = TileSet.TileList[TileMap.Map[x, y + 1].TileID].Solidity;

                                            if (NClearSolidity == eTileSolidity.Solid)
                                            {
                                                YCollisionOffsetTime = Single.MaxValue;
                                            }
                                        }
                                    }
                                }

                                // The same rule horizontally: a solid neighbour on the side the
                                // box came from hides this face, so the push goes along Y.
                                if (this.CollisionStepMovement.Y != 0)
                                {
                                    if (this.CollisionStepMovement.X > 0)
                                    {
                                        if (x - 1 >= 0 && TileMap.Map[x - 1, y].TileID != UInt16.MaxValue)
                                        {
                                            eTileSolidity NClearSolidity = TileSet.TileList[TileMap.Map[x - 1, y].TileID].Solidity;

                                            if (NClearSolidity == eTileSolidity.Solid)
                                            {
                                                XCollisionOffsetTime = Single.MaxValue;
                                            }
                                        }
                                    }
                                    else if (this.CollisionStepMovement.X < 0)
                                    {
                                        if (x + 1 < TileMap.Width && TileMap.Map[x + 1, y].TileID != UInt16.MaxValue)
                                        {
                                            eTileSolidity NClearSolidity = TileSet.TileList[TileMap.Map[x + 1, y].TileID].Solidity;

                                            if (NClearSolidity == eTileSolidity.Solid)
                                            {
                                                XCollisionOffsetTime = Single.MaxValue;
                                            }
                                        }
                                    }
                                }

                                // Ties, including both times at Single.MaxValue, push along Y.
                                if (XCollisionOffsetTime < YCollisionOffsetTime)
                                {
                                    // The 0.1 keeps the edge off the boundary; X2 exactly 32 with
                                    // 16-pixel tiles would still map to column 2 and hit the same
                                    // tile.
                                    this.Location.X += XOffset + (this.CollisionStepMovement.X > 0 ? -0.1f : 0.1f);
                                }
                                else
                                {
                                    this.Location.Y += YOffset + (this.CollisionStepMovement.Y > 0 ? -0.1f : 0.1f);
                                }

                                CollisionCheckDone = false;
                                break;
                            }
                            else if (Solidity == eTileSolidity.OneWayTop)
                            {
                                // A one-way top stops only downward motion in the bottom row, and
                                // only if the box's bottom was at or above the tile top before
                                // this step, so the box can rise through it.
                                if (this.CollisionStepMovement.Y > 0 && y == CollisionAreaMaxY && CurrentCollisionBox.Y2 - this.CollisionStepMovement.Y <= y * TileHeight)
                                {
                                    // Backs Location.X along the step to when the bottom edge met
                                    // the tile top: step (3, 6) with Y2 4 pixels past the top
                                    // gives X minus 2.
                                    Single IntersectionX = this.Location.X - this.CollisionStepMovement.X / this.CollisionStepMovement.Y * (CurrentCollisionBox.Y2 - y * TileHeight);

                                    // Snaps only if the box spanned the tile at that moment; no
                                    // break here, the for condition ends the pass instead.
                                    if (IntersectionX + this.CollisionBox.X1 < (x + 1) * TileWidth && IntersectionX + this.CollisionBox.X2 > x * TileWidth)
                                    {
                                        this.Location.Y = (Single)y * TileHeight - this.CollisionBox.Y2 - 0.1f;
                                        CollisionCheckDone = false;
                                    }
                                }
                            }
                        }
                    }

                    // Rebuilds the world box from the corrected Location for the next pass.
                    CurrentCollisionBox.Set(ref this.CollisionBox, ref this.Location);
                }
            }

            if (this.ParentCollection.CollideWithObjectTypes != null)
            {
                for (Int32 i = 0; i < this.ParentCollection.CollideWithObjectTypes.Count; i++)
                {
                    // This type's own Internal_Collide is empty, so it does not react to these
                    // checks.
                    Core.GameObjects.GameObjectCollections[this.ParentCollection.CollideWithObjectTypes[i]].CollisionCheckOnLayer<EndingShip>(ref this, ObjectIndex, LayerIndex);
                }
            }
        }

        public void Internal_Update()
        {
            this.Update();
        }

        public void Internal_LateUpdate() { }

        /// <summary>
        /// OldLocation is saved before Update moves the ship; after a teleport it is reset so
        /// nothing is swept.
        /// </summary>
        public void Internal_UpdateWithCollisions()
        {
            this.OldLocation = this.Location;

            this.Update();
            
            if (this.Teleport == true)
            {
                this.Teleport = false;
                this.OldLocation = this.Location;
            }

            // With NumberOfCollisionSteps = 4, a move of (-2, -3.4) becomes steps of (-0.5,
            // -0.85).
            this.CollisionStepMovement = this.Location != this.OldLocation ? (this.Location - this.OldLocation) / Core.NumberOfCollisionSteps : Vector2.Zero;
        }

        public void Internal_Draw() {
            // The sprite draws take no position, so the shared Display.LocalLocation is set first.
            Display.LocalLocation = this.Location;
            this.Draw();
        }

        public void Internal_Collide<U>(ref U GameObject, Int32 ObjectIndex) where U : struct, IGameObject<U> { }

        private void Initialize()
        {
            // The -30 tilt matches the angle Update uses to rotate thrust particle offsets.
            this.Sprite.Init(EndingShipSheet);
            this.Sprite.HorzFlip = true;
            this.Sprite.SpriteTransform.Rotation = -30f;
            this.StarSprite.Init(StarSheet, 0, 0, 37);

            this.Location = new Vector2(1000, 900);
        }

        private void Update()
        {
            this.ActionTime += Core.TimeElapsed;

            // 0 to 6.5 s: constant drift up and left at 50 and 85 pixels per second.
            if (this.ActionTime <= 6.5f)
            {
                this.Location.X -= 50f * Core.TimeElapsed;
                this.Location.Y -= 85f * Core.TimeElapsed;
            }
            else if (this.ActionTime <= 7.5f)
            {
                // 6.5 to 7.5 s: that velocity scaled linearly down to zero; at 7.0 s it is 25 and
                // 42.5.
                this.Location.X -= 50f * (1f - (this.ActionTime - 6.5f)) * Core.TimeElapsed;
                this.Location.Y -= 85f * (1f - (this.ActionTime - 6.5f)) * Core.TimeElapsed;
            }
            else if (this.ActionTime <= 9f)
            {
                Single AngleInRadians = MathHelper.ToRadians(-30);
                // t = (ActionTime - 7.5) / 1.5 runs 0 to 1; Progress = 1 - t², so at 8.25 s the
                // ship is drawn at 0.75 scale, reaching 0 at 9 s.
                Single Progress = 1f - (Single)Math.Pow((this.ActionTime - 7.5f) / 1.5f, 2);
                
                // Velocity grows with t, up to 300 right and 40 up per second.
                this.Location.X += 300f * ((this.ActionTime - 7.5f) / 1.5f) * Core.TimeElapsed;
                this.Location.Y -= 40 * ((this.ActionTime - 7.5f) / 1.5f) * Core.TimeElapsed;
                this.Sprite.SpriteTransform.Scale = new Vector2(Progress);

                this.ThrustParticleTime += Core.TimeElapsed;

                // One particle per full 0.01 s owed: a 0.033 s frame spawns 3 and carries 0.003.
                while (this.ThrustParticleTime >= TimeBetweenThrustParticles)
                {
                    Single ParticleLocalAngle = Core.RandomFloatRange(0f, MathHelper.Pi * 2f), ParticleLocalDistance = Core.RandomFloatRange(0, 1);
                    // A random point in an ellipse of half-axes 55 and 88, shrinking with
                    // Progress, then rotated by -30 degrees.
                    Single ParticleLocalX = (Single)Math.Cos(ParticleLocalAngle) * ParticleLocalDistance * 55f * Progress, ParticleLocalY = (Single)Math.Sin(ParticleLocalAngle) * ParticleLocalDistance * 88f * Progress;
                    Single CosTheta = (Single)Math.Cos(AngleInRadians), SinTheta = (Single)Math.Sin(AngleInRadians);
                    Single OffsetX = ParticleLocalX * CosTheta - ParticleLocalY * SinTheta;
                    Single OffsetY = ParticleLocalX * SinTheta + ParticleLocalY * CosTheta;
                    // Spawns behind the ship at (-112, +73) times Progress plus that offset, with
                    // animation 36 or 37 and a scale falling from 1 to 0.25 as Progress drops.
                    GenericParticle TempGenericParticle = new GenericParticle() { ParticleAnimationIndex = 36 + Core.RandomNumberGenerator.Next(2), Scale = new Vector2(0.25f + 0.75f * Progress), InitialParticleLifeTime = Core.RandomFloatRange(0.5f, 0.25f), Location = new Vector2(this.Location.X - 112 * Progress + OffsetX, this.Location.Y + 73f * Progress + OffsetY) };

                    TempGenericParticle.ParticleLifeTime = TempGenericParticle.InitialParticleLifeTime * Core.RandomFloatRange(0.5f, 0.5f);

                    Core.GameObjects.AddGameObject<GenericParticle>(ref TempGenericParticle, this.Layer);
                    this.ThrustParticleTime -= TimeBetweenThrustParticles;
                }
            }
            else if (this.ActionTime < 10)
            {
                // 9 to 10 s: star scale follows sin((ActionTime - 9)π), peaking at 1 at 9.5 s,
                // while spinning 270 per second; after 10 s nothing changes.
                this.StarSprite.SpriteTransform.Scale = new Vector2((Single)Math.Sin((this.ActionTime - 9) * Math.PI));
                this.StarSprite.SpriteTransform.Rotation += 270f * Core.TimeElapsed;
            }

            // Runs in every phase, so BoundingBox tracks the current sprite.
            this.Sprite.Update();
            this.Sprite.SetBoundingBox(ref this.BoundingBox);
        }

        private void Draw()
        {
            // From 7 s the alpha argument climbs from 0 to 1 at 9 s and FlashEffect applies;
            // before that, plain white with no effect.
            this.Sprite.TintColor = this.ActionTime >= 7 ? new Microsoft.Xna.Framework.Color(1, 1, 1, (this.ActionTime - 7f) / 2f) : Microsoft.Xna.Framework.Color.White;
            this.Sprite.CustomEffect = (this.ActionTime >= 7 ? Main.FlashEffect : null);

            // Ship drawn until 9 s, star until 10 s, nothing after.
            if (this.ActionTime <= 9)
            {
                this.Sprite.Draw();
            }
            else if (this.ActionTime < 10)
            {
                this.StarSprite.Draw();
            }
        }
    }
}
