/*
 * A short-lived particle that moves at Speed, slowing sideways and gaining +Y speed unless
 * StraightShot is set, then fades and flags itself for removal. ParticleAnimationIndex and
 * InitialParticleLifeTime must be set before Internal_Initialize, because Initialize reads the
 * animation's first frame to size BoundingBox and rolls the actual lifetime from them. Each update
 * moves it, adjusts Speed and counts ParticleLifeTime down; Draw fades the first frame by the
 * share of lifetime left. The Internal_ collision methods split a frame's move into
 * CollisionStepMovement steps replayed from OldLocation, push out of tiles until a pass finds
 * nothing, then check other collections.
 */
using System;
using Microsoft.Xna.Framework;
using Quail2D;

namespace AstroMan
{
    public struct JumboFloaterBulletParticle : IGameObject<JumboFloaterBulletParticle>
    {
        private const float HorizontalDecayRate = 75f; // in pixels/sec^2.
        private const float VerticalAccelerationRate = 100f; // in pixels/sec^2.

        private cGameObjectCollection<JumboFloaterBulletParticle> ParentCollection;
        public cLayer Layer;
        private Int32 PrevObjectIndex;

        private Vector2 OldLocation;
        public Vector2 CollisionStepMovement;
        public Boolean Destroy;
        public Boolean Teleport;

        public Vector2 Location;
        public BoundingBox2D BoundingBox;
        public BoundingBox2D CollisionBox;

        public static cSpriteSheet ParticleSheet;
        /// <summary>
        /// When true, Speed is never changed, so the particle flies in a straight line.
        /// </summary>
        public Boolean StraightShot;
        /// <summary>
        /// Index into ParticleSheet.SpriteAnimationList; only its first frame is used, for both the
        /// box and drawing.
        /// </summary>
        public Int32 ParticleAnimationIndex;
        public Vector2 Speed;
        /// <summary>
        /// Lifetime before the random roll, and the denominator of the fade alpha.
        /// </summary>
        public Single InitialParticleLifeTime;
        /// <summary>
        /// Counts down to zero from 75% to 100% of InitialParticleLifeTime.
        /// </summary>
        private Single ParticleLifeTime;

        public Int32 Internal_GetPrevObjectIndex() { return this.PrevObjectIndex; }
        public void Internal_SetPrevObjectIndex(Int32 PrevObjectIndex) { this.PrevObjectIndex = PrevObjectIndex; }
        public Boolean Internal_GetDestroy() { return this.Destroy; }
        public Boolean Internal_GetTeleport() { return this.Teleport; }
        public void Internal_GetLocation(out Vector2 Location) { Location = this.Location; }
        public void Internal_GetBoundingBox(out BoundingBox2D BoundingBox) { BoundingBox = this.BoundingBox; }
        public void Internal_GetCollisionBox(out BoundingBox2D CollisionBox) { CollisionBox = this.CollisionBox; }
        public cGameObjectCollectionBase Internal_GetParentCollection() { return this.ParentCollection; }

        /// <summary>
        /// OldLocation copies Location after Initialize, so the first collision rewind stays where
        /// the creator placed the particle.
        /// </summary>
        public void Internal_Initialize(cGameObjectCollection<JumboFloaterBulletParticle> ParentCollection, cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;
            this.PrevObjectIndex = -1;
            // Starts true, so the first update's movement is not swept.
            this.Teleport = true;

            this.Initialize();
            this.OldLocation = this.Location;
        }

        public void Internal_Kill() { }

        public void Internal_PrepareForCollision()
        {
            // Rewinds to the frame's start so the move can be replayed step by step.
            this.Location = this.OldLocation;
        }

        public void Internal_DoCollisionStepMovement()
        {
            this.Location += this.CollisionStepMovement;
        }

        public void Internal_CheckForCollisions(Int32 ObjectIndex, Int32 LayerIndex)
        {
            BoundingBox2D CurrentCollisionBox = new BoundingBox2D(ref this.CollisionBox, ref this.Location);

            // The tile sweep runs only for a collection with CollideWithTileMap, on a layer with a
            // map, after the particle has moved.
            if (this.ParentCollection.CollideWithTileMap == true && this.Layer.TileMap != null && this.Location != this.OldLocation)
            {
                cTileMap TileMap = this.Layer.TileMap;
                cTileSet TileSet = TileMap.TileSet;
                Int32 TileWidth = TileSet.TileWidth;
                Int32 TileHeight = TileSet.TileHeight;
                Boolean CollisionCheckDone = false;

                // Repeats until a pass over the leading-edge tiles makes no correction.
                while (CollisionCheckDone == false)
                {
                    Int32 CollisionAreaMinX = (Int32)CurrentCollisionBox.X1 / TileWidth, CollisionAreaMinY = (Int32)CurrentCollisionBox.Y1 / TileHeight;
                    Int32 CollisionAreaMaxX = (Int32)CurrentCollisionBox.X2 / TileWidth, CollisionAreaMaxY = (Int32)CurrentCollisionBox.Y2 / TileHeight;

                    if (CollisionAreaMinX < 0) CollisionAreaMinX = 0;
                    if (CollisionAreaMinY < 0) CollisionAreaMinY = 0;
                    if (CollisionAreaMaxX >= TileMap.Width) CollisionAreaMaxX = TileMap.Width - 1;
                    if (CollisionAreaMaxY >= TileMap.Height) CollisionAreaMaxY = TileMap.Height - 1;
                    // Box fully off the map: nothing to test.
                    if (CollisionAreaMinX > CollisionAreaMaxX || CollisionAreaMinY > CollisionAreaMaxY) break;

                    // Columns 0..1 and rows 4..6 reserve 2 + 3 = 5 entries, enough for one leading
                    // column and one leading row.
                    Int32 CollisionArea = (CollisionAreaMaxY - CollisionAreaMinY + 1) + (CollisionAreaMaxX - CollisionAreaMinX + 1);

                    if (Core.TilesToCheck.Length < CollisionArea)
                    {
                        Core.TilesToCheck = new Point[CollisionArea];
                    }

                    Int32 TilesToCheckIndex = 0;
                    
                    // Leading column chosen by horizontal direction; none when the step has no X
                    // part.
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
						// The row drops the corner column already listed, so no tile is tested
						// twice.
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

                    for (Int32 i = 0; i < TilesToCheckIndex && CollisionCheckDone == true; i++)
                    {
                        Int32 x = Core.TilesToCheck[i].X, y = Core.TilesToCheck[i].Y;

                        // Empty cells are skipped before TileList is indexed.
                        if (TileMap.Map[x, y].TileID != UInt16.MaxValue)
                        {
                            eTileSolidity Solidity = TileSet.TileList[TileMap.Map[x, y].TileID].Solidity;

                            if (Solidity == eTileSolidity.Solid)
                            {
                                Single XOffset;

                                if (this.CollisionStepMovement.X > 0)
                                {
                                    // Moving right, the push puts X2 on the tile's left face: X2 =
                                    // 50 against column 3 of 16-pixel tiles gives -2.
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

                                // Fraction of a step to undo per axis: step (1, 5) with offsets
                                // -0.5 and -4 gives 0.5 and 0.8, so X is corrected.
                                Single XCollisionOffsetTime = (this.CollisionStepMovement.X == 0 ? Single.MaxValue : Math.Abs(XOffset / this.CollisionStepMovement.X));
                                Single YCollisionOffsetTime = (this.CollisionStepMovement.Y == 0 ? Single.MaxValue : Math.Abs(YOffset / this.CollisionStepMovement.Y));

                                if (this.CollisionStepMovement.X != 0)
                                {
                                    if (this.CollisionStepMovement.Y > 0)
                                    {
                                        // A solid tile just above the hit while falling buries its
                                        // top face, so vertical correction is disabled.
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

                                if (this.CollisionStepMovement.Y != 0)
                                {
                                    if (this.CollisionStepMovement.X > 0)
                                    {
                                        // A solid tile on the side already crossed hides this
                                        // face, so horizontal correction is disabled.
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

                                if (XCollisionOffsetTime < YCollisionOffsetTime)
                                {
                                    // The 0.1 margin keeps the edge off the tile boundary so the
                                    // next pass does not find the same tile.
                                    this.Location.X += XOffset + (this.CollisionStepMovement.X > 0 ? -0.1f : 0.1f);
                                }
                                else
                                {
                                    this.Location.Y += YOffset + (this.CollisionStepMovement.Y > 0 ? -0.1f : 0.1f);
                                }

                                // Rescan from the corrected position.
                                CollisionCheckDone = false;
                                break;
                            }
                            else if (Solidity == eTileSolidity.OneWayTop)
                            {
                                // One-way tops stop only downward crossings from above, in the
                                // bottom row.
                                if (this.CollisionStepMovement.Y > 0 && y == CollisionAreaMaxY && CurrentCollisionBox.Y2 - this.CollisionStepMovement.Y <= y * TileHeight)
                                {
                                    // X at the moment the bottom edge reached the tile top, found
                                    // by backing up along the step.
                                    Single IntersectionX = this.Location.X - this.CollisionStepMovement.X / this.CollisionStepMovement.Y * (CurrentCollisionBox.Y2 - y * TileHeight);

                                    if (IntersectionX + this.CollisionBox.X1 < (x + 1) * TileWidth && IntersectionX + this.CollisionBox.X2 > x * TileWidth)
                                    {
                                        // Bottom edge set 0.1 above the tile top; clearing
                                        // CollisionCheckDone ends this pass and forces a rescan.
                                        this.Location.Y = (Single)y * TileHeight - this.CollisionBox.Y2 - 0.1f;
                                        CollisionCheckDone = false;
                                    }
                                }
                            }
                        }
                    }

                    CurrentCollisionBox.Set(ref this.CollisionBox, ref this.Location);
                }
            }

            if (this.ParentCollection.CollideWithObjectTypes != null)
            {
                for (Int32 i = 0; i < this.ParentCollection.CollideWithObjectTypes.Count; i++)
                {
                    // Passes this instance by ref to each listed collection; this type's own
                    // Internal_Collide is empty.
                    Core.GameObjects.GameObjectCollections[this.ParentCollection.CollideWithObjectTypes[i]].CollisionCheckOnLayer<JumboFloaterBulletParticle>(ref this, ObjectIndex, LayerIndex);
                }
            }
        }

        public void Internal_Update()
        {
            this.Update();
        }

        public void Internal_LateUpdate() { }

        public void Internal_UpdateWithCollisions()
        {
            // Frame start saved before Update moves the particle.
            this.OldLocation = this.Location;

            this.Update();
            
            if (this.Teleport == true)
            {
                this.Teleport = false;
                this.OldLocation = this.Location;
            }

            // The whole-frame move split evenly across Core.NumberOfCollisionSteps, or zero if it
            // did not move.
            this.CollisionStepMovement = this.Location != this.OldLocation ? (this.Location - this.OldLocation) / Core.NumberOfCollisionSteps : Vector2.Zero;
        }

        public void Internal_Draw() {
            Display.LocalLocation = this.Location;
            this.Draw();
        }

        public void Internal_Collide<U>(ref U GameObject, Int32 ObjectIndex) where U : struct, IGameObject<U> { }

        private void Initialize()
        {
            // Local box from the first frame: origin (8, 4) on a 16x8 source gives (-8, -4) to (8,
            // 4).
            cSpriteSection Frame = ParticleSheet.SpriteSectionList[ParticleSheet.SpriteAnimationList[ParticleAnimationIndex].AnimationFrameList[0].SpriteSectionIndex];
            Single OriginX = Frame.Origin.X, OriginY = Frame.Origin.Y;
            Single MinX = -OriginX, MinY = -OriginY;
            Single MaxX = MinX + Frame.SourceRect.Width, MaxY = MinY + Frame.SourceRect.Height;

            this.BoundingBox = new BoundingBox2D(MinX, MinY, MaxX, MaxY);

            // Scaled by 0.75 plus a quarter of NextDouble, so the lifetime lands between 75% and
            // 100% of InitialParticleLifeTime.
            this.ParticleLifeTime = this.InitialParticleLifeTime * (0.75f + (Single)Core.RandomNumberGenerator.NextDouble() * 0.25f);
        }

        private void Update()
        {
            // Moves with the previous frame's Speed before changing it, so this frame's change
            // shows on the next.
            this.Location += this.Speed * Core.TimeElapsed;

            if (this.StraightShot == false)
            {
                // Shrinks the magnitude of Speed.X without crossing zero: -100 over 0.1 s becomes
                // -92.5, and once zero Math.Sign keeps it zero.
                this.Speed.X = Math.Sign(this.Speed.X) * Math.Max(Math.Abs(this.Speed.X) - HorizontalDecayRate * Core.TimeElapsed, 0.0f);
                // Speed.Y gains 10 per 0.1 s, with no limit.
                this.Speed.Y += VerticalAccelerationRate * Core.TimeElapsed;
            }

            this.ParticleLifeTime -= Core.TimeElapsed;

            // Only sets the flag Internal_GetDestroy reports; nothing is removed here.
            if (this.ParticleLifeTime <= 0)
            {
                this.Destroy = true;
            }
        }

        private void Draw()
        {
            cSpriteSection Frame = ParticleSheet.SpriteSectionList[ParticleSheet.SpriteAnimationList[ParticleAnimationIndex].AnimationFrameList[0].SpriteSectionIndex];

            // The quad is shifted by -Origin so the frame's origin sits at the draw position;
            // alpha is remaining over initial lifetime, starting at 0.75 to 1 and falling to 0.
            Display.DrawQuad(cTransform.Default.Move(-Frame.Origin), false, false, new Microsoft.Xna.Framework.Color(1, 1, 1, this.ParticleLifeTime / this.InitialParticleLifeTime), ParticleSheet.SheetTexture, Frame.SourceRect, null);
        }
    }
}
