/*
 * Spawns a LavaBurst object at its own position on a repeating timer, only when near enough to the
 * screen, and plays a sound for each burst. Update never changes Location and Internal_Collide
 * does nothing, so the timer is its only behaviour. The rest carries out the engine's game-object
 * contract: Internal_UpdateWithCollisions records the start and computes a step, and the rewind,
 * step and tile-sweep methods would resolve any movement against the layer's tile map.
 */
namespace AstroMan
{
    using Microsoft.Xna.Framework;
    using Quail2D;

    public struct LavaBurstEmitter : IGameObject<LavaBurstEmitter>
    {
        /// <summary>
        /// Base delay between bursts, lengthened by 2 per difficulty level; 1.5 times this is also
        /// the upper bound of the first delay.
        /// </summary>
        private const float TimeBetweenBursts = 6.0f;

        /// <summary>
        /// Time left until the next burst, reduced by Core.TimeElapsed each update.
        /// </summary>
        private float BurstTime;

        #region IGameObject implementation
        /// <summary>
        /// Owning collection; its CollideWithTileMap and CollideWithObjectTypes flags pick the
        /// collision passes.
        /// </summary>
        private cGameObjectCollection<LavaBurstEmitter> ParentCollection;
        public cLayer Layer;
        private int PrevObjectIndex;
        /// <summary>
        /// Frame start position; since Update does not move the emitter, it matches Location after
        /// each update.
        /// </summary>
        private Vector2 OldLocation;
        public Vector2 CollisionStepMovement;
        public bool Destroy;
        /// <summary>
        /// Set in Internal_Initialize and cleared by the first Internal_UpdateWithCollisions.
        /// </summary>
        public bool Teleport;
        public Vector2 Location;
        public BoundingBox2D BoundingBox;
        public BoundingBox2D CollisionBox;

        private void Initialize()
        {
            // A 48 by 48 box centred on Location, used for the on-screen test.
            this.BoundingBox = new BoundingBox2D(-24.0f, -24.0f, 24.0f, 24.0f);
            // Random first delay between 3 and 9, so emitters created together start out of step.
            this.BurstTime = Core.RandomFloatRange(3.0f, TimeBetweenBursts * 1.5f);
        }

        private void Update()
        {
            this.BurstTime -= Core.TimeElapsed;

            if (this.BurstTime <= 0.0f)
            {
                // The timer is reset before the visibility test, so an off-screen emitter skips
                // that burst and waits a full period; difficulty value 1 gives 6 + 2 = 8.
                this.BurstTime = TimeBetweenBursts + (int) Main.PlayerStats.GameDifficulty * 2;

                // A burst is created only when Helper.IsOffScreen returns false for this box, with
                // 480 passed as its last argument.
                if (!Helper.IsOffScreen(this.Layer, ref this.Location, ref this.BoundingBox, 480))
                {
                    // The new burst starts at the emitter's position and is added to the emitter's
                    // layer.
                    LavaBurst newLavaBurst = new LavaBurst();
                    newLavaBurst.Location = this.Location;

                    Core.GameObjects.AddGameObject(ref newLavaBurst, this.Layer);
                    Main.SoundEffects.Play(Main.SoundEffects.EmitLavaBurst);
                }
            }
        }

        #region internal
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
        /// Initialize runs before OldLocation is copied, so the start position is whatever Location
        /// held at this call.
        /// </summary>
        public void Internal_Initialize(cGameObjectCollection<LavaBurstEmitter> ParentCollection, cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;

            this.PrevObjectIndex = -1;
            this.Teleport = true;

            this.Initialize();
            this.OldLocation = this.Location;
        }

        public void Internal_Kill()
        {
        }

        /// <summary>
        /// Rewinds to the frame start; for a stationary emitter this is the same point.
        /// </summary>
        public void Internal_PrepareForCollision()
        {
            this.Location = this.OldLocation;
        }

        public void Internal_DoCollisionStepMovement()
        {
            this.Location += this.CollisionStepMovement;
        }

        /// <summary>
        /// Sweeps the box against the tile map one correction per pass, then hands the emitter by
        /// ref to each listed collection.
        /// </summary>
        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            BoundingBox2D CollisionBox = new BoundingBox2D(ref this.CollisionBox, ref this.Location);

            // Skipped while Location equals OldLocation, which holds for the emitter unless
            // something else moves it.
            if (this.ParentCollection.CollideWithTileMap && (this.Layer.TileMap != null) && (this.Location != this.OldLocation))
            {
                cTileMap TileMap = this.Layer.TileMap;
                cTileSet TileSet = TileMap.TileSet;
                int TileWidth = TileSet.TileWidth;
                int TileHeight = TileSet.TileHeight;

                bool ShouldBeDone = false;
                while (!ShouldBeDone)
                {
                    // Edges become tile indices by truncating division and are then clamped to the
                    // map size.
                    int StartX = (int)(CollisionBox.X1 / TileWidth);
                    int StartY = (int)(CollisionBox.Y1 / TileHeight);
                    int EndX = (int)(CollisionBox.X2 / TileWidth);
                    int EndY = (int)(CollisionBox.Y2 / TileHeight);

                    if (StartX < 0)
                    {
                        StartX = 0;
                    }

                    if (StartY < 0)
                    {
                        StartY = 0;
                    }

                    if (EndX >= TileMap.Width)
                    {
                        EndX = TileMap.Width - 1;
                    }

                    if (EndY >= TileMap.Height)
                    {
                        EndY = TileMap.Height - 1;
                    }
                    // A box entirely outside the map gives an empty range and ends the sweep.
                    if (StartX > EndX || StartY > EndY) break;

                    // The shared Core buffer is sized for one full row plus one full column and
                    // enlarged when too small.
                    int Num = (EndY - StartY + 1) + (EndX - StartX + 1);
                    if (Core.TilesToCheck.Length < Num)
                    {
                        Core.TilesToCheck = new Point[Num];
                    }

                    int NumTilesToCheck = 0;

                    // The leading column is chosen by the sign of the horizontal step.
                    if (this.CollisionStepMovement.X > 0.0f)
                    {
                        for (int Y = StartY; Y <= EndY; Y++)
                        {
                            Core.TilesToCheck[NumTilesToCheck++] = new Point(EndX, Y);
                        }
                    }
                    else if (this.CollisionStepMovement.X < 0.0f)
                    {
                        for (int Y = StartY; Y <= EndY; Y++)
                        {
                            Core.TilesToCheck[NumTilesToCheck++] = new Point(StartX, Y);
                        }
                    }

                    // The leading row is chosen by the sign of the vertical step, trimmed by one
                    // tile at the end the column already covers.
                    if (this.CollisionStepMovement.Y > 0.0f)
                    {
                        int XOffset = this.CollisionStepMovement.X < 0.0f ? 1 : 0;
                        int XMargin = this.CollisionStepMovement.X > 0.0f ? 1 : 0;
                        for (int X = StartX + XOffset; X <= EndX - XMargin; X++)
                        {
                            Core.TilesToCheck[NumTilesToCheck++] = new Point(X, EndY);
                        }
                    }
                    else if (this.CollisionStepMovement.Y < 0.0f)
                    {
                        int XOffset = this.CollisionStepMovement.X < 0.0f ? 1 : 0;
                        int XMargin = this.CollisionStepMovement.X > 0.0f ? 1 : 0;
                        for (int X = StartX + XOffset; X <= EndX - XMargin; X++)
                        {
                            Core.TilesToCheck[NumTilesToCheck++] = new Point(X, StartY);
                        }
                    }

                    ShouldBeDone = true;
                    // Leaves the loop as soon as a correction moves the box.
                    for (int i = 0; (i < NumTilesToCheck) && (ShouldBeDone != false); i++)
                    {
                        int TileX = Core.TilesToCheck[i].X;
                        int TileY = Core.TilesToCheck[i].Y;

                        if (TileMap.Map[TileX, TileY].TileID != ushort.MaxValue)
                        {
                            cTile Tile = TileSet.TileList[TileMap.Map[TileX, TileY].TileID];
                            eTileSolidity Solidity = Tile.Solidity;
                            // For a solid tile, both the horizontal and the vertical push that
                            // would separate the box are computed, each ending exactly on a tile
                            // edge.
                            if (Solidity == eTileSolidity.Solid)
                            {
                                float PositionCorrectionX;
                                float PositionCorrectionY;

                                if (this.CollisionStepMovement.X > 0.0f)
                                {
                                    PositionCorrectionX = -(CollisionBox.X2 - (TileX * TileWidth));
                                }
                                else
                                {
                                    PositionCorrectionX = ((TileX + 1) * TileWidth) - CollisionBox.X1;
                                }

                                if (this.CollisionStepMovement.Y > 0.0f)
                                {
                                    PositionCorrectionY = -(CollisionBox.Y2 - (TileY * TileHeight));
                                }
                                else
                                {
                                    PositionCorrectionY = ((TileY + 1) * TileHeight) - CollisionBox.Y1;
                                }

                                // Dividing by the step gives how many steps each push undoes; a
                                // push of -3 against a step of 6 is 0.5, and the smaller value
                                // picks the axis.
                                float DistanceToTravelInXForFullCorrectionInX = (this.CollisionStepMovement.X == 0.0f) ? float.MaxValue : System.Math.Abs(PositionCorrectionX / CollisionStepMovement.X);
                                float DistanceToTravelInYForFullCorrectionInY = (this.CollisionStepMovement.Y == 0.0f) ? float.MaxValue : System.Math.Abs(PositionCorrectionY / CollisionStepMovement.Y);
                                
                                // A solid tile on the trailing side of the other axis means this
                                // face is internal, so that axis's push is discarded by setting it
                                // to float.MaxValue.
                                if (this.CollisionStepMovement.X != 0.0f)
                                {
                                    if (this.CollisionStepMovement.Y > 0.0f)
                                    {
                                        if (((TileY - 1) >= 0) && (TileMap.Map[TileX, TileY - 1].TileID != ushort.MaxValue))
                                        {
                                            cTile TopTile = TileSet.TileList[TileMap.Map[TileX, TileY - 1].TileID];
                                            eTileSolidity TopTileSolidity = TopTile.Solidity;
                                            if (TopTileSolidity == eTileSolidity.Solid) DistanceToTravelInYForFullCorrectionInY = float.MaxValue;
                                        }
                                    }
                                    else if (this.CollisionStepMovement.Y < 0.0f)
                                    {
                                        if (((TileY + 1) < TileMap.Height) && (TileMap.Map[TileX, TileY + 1].TileID != ushort.MaxValue))
                                        {
                                            cTile BottomTile = TileSet.TileList[TileMap.Map[TileX, TileY + 1].TileID];
                                            eTileSolidity BottomTileSolidity = BottomTile.Solidity;
                                            if (BottomTileSolidity == eTileSolidity.Solid) DistanceToTravelInYForFullCorrectionInY = float.MaxValue;
                                        }
                                    }
                                }

                                if (this.CollisionStepMovement.Y != 0.0f)
                                {
                                    if (this.CollisionStepMovement.X > 0.0f)
                                    {
                                        if (((TileX - 1) >= 0) && (TileMap.Map[TileX - 1, TileY].TileID != ushort.MaxValue))
                                        {
                                            cTile LeftTile = TileSet.TileList[TileMap.Map[TileX - 1, TileY].TileID];
                                            eTileSolidity LeftTileSolidity = LeftTile.Solidity;
                                            if (LeftTileSolidity == eTileSolidity.Solid) DistanceToTravelInXForFullCorrectionInX = float.MaxValue;
                                        }
                                    }
                                    else if (this.CollisionStepMovement.X < 0.0f)
                                    {
                                        if (((TileX + 1) < TileMap.Width) && (TileMap.Map[TileX + 1, TileY].TileID != ushort.MaxValue))
                                        {
                                            cTile RightTile = TileSet.TileList[TileMap.Map[TileX + 1, TileY].TileID];
                                            eTileSolidity RightTileSolidity = RightTile.Solidity;
                                            if (RightTileSolidity == eTileSolidity.Solid) DistanceToTravelInXForFullCorrectionInX = float.MaxValue;
                                        }
                                    }
                                }

                                // Applies the chosen push plus a 0.1 margin against the motion,
                                // then starts another pass.
                                if (DistanceToTravelInXForFullCorrectionInX < DistanceToTravelInYForFullCorrectionInY)
                                {
                                    this.Location.X += PositionCorrectionX + ((this.CollisionStepMovement.X > 0.0f) ? -0.1f : 0.1f);
                                }
                                else
                                {
                                    this.Location.Y += PositionCorrectionY + ((this.CollisionStepMovement.Y > 0.0f) ? -0.1f : 0.1f);
                                }

                                ShouldBeDone = false;
                                break;
                            }
                            else if ((Solidity == eTileSolidity.OneWayTop) &&
                                (this.CollisionStepMovement.Y > 0.0f) &&
                                (TileY == EndY) &&
                                ((CollisionBox.Y2 - this.CollisionStepMovement.Y) <= (TileY * TileHeight)))
                            {
                                // X at the moment the box bottom met the tile top, found by
                                // undoing the overshoot along the step direction.
                                float XOriginalCoors = this.Location.X - ((CollisionStepMovement.X / CollisionStepMovement.Y) * ((CollisionBox.Y2) - (TileY * TileHeight)));

                                // Lands on the platform only when the box overlapped the tile at
                                // that earlier X.
                                if (((XOriginalCoors + this.CollisionBox.X1) < ((TileX + 1) * TileWidth)) &&
                                    ((XOriginalCoors + this.CollisionBox.X2) > (TileX * TileWidth)))
                                {
                                    this.Location.Y = (TileY * TileHeight) - this.CollisionBox.Y2 - 0.1f;
                                    ShouldBeDone = false;
                                }
                            }
                        }
                    }

                    // Refreshes the world box for the next pass.
                    CollisionBox.Set(ref this.CollisionBox, ref this.Location);
                }
            }

            // After the tiles, each collection listed in CollideWithObjectTypes checks this
            // emitter by ref.
            if (this.ParentCollection.CollideWithObjectTypes != null)
            {
                foreach (System.Type ObjectType in this.ParentCollection.CollideWithObjectTypes)
                {
                    Core.GameObjects.GameObjectCollections[ObjectType].CollisionCheckOnLayer(ref this, ObjectIndex,
                        LayerIndex);
                }
            }
        }

        /// <summary>
        /// Runs the timer without recording a start position or computing a step.
        /// </summary>
        public void Internal_Update()
        {
            this.Update();
        }

        public void Internal_LateUpdate()
        {
        }

        /// <summary>
        /// For the emitter the resulting step is zero, which keeps the tile sweep from running.
        /// </summary>
        public void Internal_UpdateWithCollisions()
        {
            this.OldLocation = this.Location;

            this.Update();

            if (this.Teleport)
            {
                this.Teleport = false;
                this.OldLocation = this.Location;
            }

            this.CollisionStepMovement = (this.Location != this.OldLocation) ?
                (this.Location - this.OldLocation) / Core.NumberOfCollisionSteps :
                Vector2.Zero;
        }

        /// <summary>
        /// Only sets the draw origin; nothing is drawn.
        /// </summary>
        public void Internal_Draw()
        {
            Display.LocalLocation = this.Location;
        }

        /// <summary>
        /// Contact with other objects has no effect on the emitter.
        /// </summary>
        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
        }

        #endregion

        #endregion
    }
}
