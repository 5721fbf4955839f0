/*
 * Simulates one thrust particle that flies at a set speed, bounces outward to one side with a new
 * random speed when it falls past a floor line, fades out over its lifetime, and then flags itself
 * for removal. The spawner fills the public fields before adding it; Initialize sets the bounding
 * box and takes the lifetime from InitialParticleLifeTime when none was given. Draw renders the
 * first frame of one animation of ParticleSheet as a quad twice as tall as wide, with alpha equal
 * to the fraction of life left. The IGameObject members keep the frame's start position so the
 * collection can rewind and replay the move in steps against tiles; collisions from other objects
 * are ignored.
 */
using System;
using Quail2D;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace AstroMan
{
	public struct LevelRocketThrust : IGameObject<LevelRocketThrust>
	{
		/// <summary>
		/// Shared by every particle and read only when drawing, so it must be assigned before the
		/// first draw.
		/// </summary>
		public static cSpriteSheet ParticleSheet;

		/// <summary>
		/// A downward-moving particle that reaches this Y bounces.
		/// </summary>
		public float FloorY;
		/// <summary>
		/// Chooses the sign of the bounce's sideways speed: true sends it toward negative X.
		/// </summary>
		public bool LeftSide;

		/// <summary>
		/// Units per second, applied with Core.TimeElapsed.
		/// </summary>
		public Vector2 Speed;
		/// <summary>
		/// InitialParticleLifeTime is the full life in seconds and the divisor for fading, so it
		/// should be positive; Scale is the quad's width factor and twice it the height.
		/// </summary>
		public float InitialParticleLifeTime, Scale;
		public Color Tint;

		/// <summary>
		/// Seconds left; a nonzero value set by the spawner is kept, zero is replaced by
		/// InitialParticleLifeTime.
		/// </summary>
		public float ParticleLifeTime;
        /// <summary>
        /// Index into ParticleSheet's animation list; only its first frame is drawn.
        /// </summary>
        private const int ParticleAnimationIndex = 13;


		#region IGameObject Members

		private cGameObjectCollection<LevelRocketThrust> ParentCollection;
		public cLayer Layer;
		private int PrevObjectIndex;
		private Vector2 OldLocation;

		public Vector2 CollisionStepMovement;

		public bool Destroy;
		public bool Teleport;
		public Vector2 Location;

		public BoundingBox2D BoundingBox;
		public BoundingBox2D CollisionBox;

		/// <summary>
		/// A fixed 50 by 100 box around Location; CollisionBox is left as the spawner set it.
		/// </summary>
		private void Initialize()
		{
			this.BoundingBox = new BoundingBox2D(-25, -50, 25, 50);

			// Zero counts as not set, so a spawner can start a particle part-way through its life
			// by giving a smaller positive value.
			if (this.ParticleLifeTime == 0)
				this.ParticleLifeTime = this.InitialParticleLifeTime;
		}

		private void Update()
		{
			this.Location.X += this.Speed.X * Core.TimeElapsed;
            this.Location.Y += this.Speed.Y * Core.TimeElapsed;

            // Only a particle moving down that is at or below FloorY bounces. Random.Next excludes
            // its upper bound, so the new vertical speed is -50.0 to -0.1 (upward) and the
            // sideways speed 25.0 to 74.9; since Speed.Y is then negative the bounce does not
            // repeat next frame.
            if (this.Speed.Y > 0 &&
                this.Location.Y >= this.FloorY)
            {
                this.Speed.Y = Core.RandomNumberGenerator.Next(-500, 0) / 10f;
                this.Speed.X = Core.RandomNumberGenerator.Next(250, 750) / 10f * (this.LeftSide ? -1 : 1);
            }

			// Life counts down every frame; once it reaches zero Destroy hands removal to the
			// collection.
			this.ParticleLifeTime -= Core.TimeElapsed;

			if (this.ParticleLifeTime <= 0)
				Destroy = true;
		}

        private void Draw()
        {
            // Looks up the sprite section of frame 0 of the fixed animation for its origin and
            // source rectangle.
            cSpriteSection SpriteSection = ParticleSheet.SpriteSectionList[ParticleSheet.SpriteAnimationList[ParticleAnimationIndex].AnimationFrameList[0].SpriteSectionIndex];
            // The quad is shifted by minus the section origin, then sized Scale by 2·Scale. Tint's
            // channels become 0 to 1 values and its own alpha is replaced by life left over full
            // life, for example 0.3 of 0.6 seconds gives 0.5.
            Display.DrawQuad(cTransform.Default.Move(-SpriteSection.Origin).Resize(this.Scale, this.Scale * 2), false, false, new Color(this.Tint.R / 255f, this.Tint.G / 255f, this.Tint.B / 255f, this.ParticleLifeTime / this.InitialParticleLifeTime), ParticleSheet.SheetTexture, SpriteSection.SourceRect, null);
        }

		#region IGameObject Members

		public int Internal_GetPrevObjectIndex()
		{
			return this.PrevObjectIndex;
		}

		public void Internal_SetPrevObjectIndex(int PrevObjectIndex)
		{
			this.PrevObjectIndex = PrevObjectIndex;
		}

		public bool Internal_GetDestroy()
		{
			return this.Destroy;
		}

		public bool Internal_GetTeleport()
		{
			return this.Teleport;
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
			return this.ParentCollection;
		}

		/// <summary>
		/// Initialize runs before OldLocation is copied, so the spawn Location is the start of the
		/// first move.
		/// </summary>
		public void Internal_Initialize(cGameObjectCollection<LevelRocketThrust> ParentCollection, cLayer Layer)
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
		/// Rewinds to the frame's start so the move can be replayed step by step.
		/// </summary>
		public void Internal_PrepareForCollision()
		{
			this.Location = OldLocation;
		}

		/// <summary>
		/// Adds one step's share of the frame's movement.
		/// </summary>
		public void Internal_DoCollisionStepMovement()
		{
			this.Location += CollisionStepMovement;
		}

		/// <summary>
		/// Tile collision runs only after a move: it gathers the leading column and row of tiles
		/// under the box, pushes the box out of the first solid tile by the axis with the shallower
		/// penetration per step, lands it on one-way tops crossed from above, and rescans until a
		/// pass finds nothing. Other configured object types then test this particle.
		/// </summary>
		public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
		{
            BoundingBox2D TestCollisionBox = new BoundingBox2D(ref this.CollisionBox, ref this.Location);

			// Collide With The Layer's Tile Map
			if (ParentCollection.CollideWithTileMap && Layer.TileMap != null)
			if (this.Location != OldLocation)
			{
				cTileMap TileMap = Layer.TileMap;
				cTileSet TileSet = TileMap.TileSet;
				int TileWidth = TileSet.TileWidth;
				int TileHeight = TileSet.TileHeight;

				bool Done = false;
				while (!Done)
				{
					// Truncating casts and the clamps below keep tile indexes inside the map; a
					// box wholly outside it checks nothing.
					int BeginTileX = (int)TestCollisionBox.X1 / TileWidth;
					int BeginTileY = (int)TestCollisionBox.Y1 / TileHeight;
					int EndTileX = (int)TestCollisionBox.X2 / TileWidth;
					int EndTileY = (int)TestCollisionBox.Y2 / TileHeight;

					// Bounds checking
					if (BeginTileX < 0) BeginTileX = 0;
					if (BeginTileY < 0) BeginTileY = 0;
					if (EndTileX >= TileMap.Width) EndTileX = TileMap.Width - 1;
					if (EndTileY >= TileMap.Height) EndTileY = TileMap.Height - 1;
					if (BeginTileX > EndTileX || BeginTileY > EndTileY) break;

					// Resize the TilesToCheck array if necessary
					int NumberOfTilesToCheck = ((EndTileY - BeginTileY + 1) + (EndTileX - BeginTileX + 1));
					if (Core.TilesToCheck.Length < NumberOfTilesToCheck) Core.TilesToCheck = new Point[NumberOfTilesToCheck];
					int TilesToCheckCount = 0;

					// Grid side in the direction of movement
					if (CollisionStepMovement.X > 0) // Moving right
						for (int TileY = BeginTileY; TileY <= EndTileY; ++TileY)
							Core.TilesToCheck[TilesToCheckCount++] = new Point(EndTileX, TileY);
					else if (CollisionStepMovement.X < 0) // Moving left
						for (int TileY = BeginTileY; TileY <= EndTileY; ++TileY)
							Core.TilesToCheck[TilesToCheckCount++] = new Point(BeginTileX, TileY);
					// The row skips the corner tile already held by the column when X also moves.
					if (CollisionStepMovement.Y > 0) // Moving down
						for (int TileX = ((CollisionStepMovement.X >= 0) ? BeginTileX : BeginTileX + 1); TileX <= ((CollisionStepMovement.X <= 0) ? EndTileX : EndTileX - 1); ++TileX)
							Core.TilesToCheck[TilesToCheckCount++] = new Point(TileX, EndTileY);
					else if (CollisionStepMovement.Y < 0) // Moving up
						for (int TileX = ((CollisionStepMovement.X >= 0) ? BeginTileX : BeginTileX + 1); TileX <= ((CollisionStepMovement.X <= 0) ? EndTileX : EndTileX - 1); ++TileX)
							Core.TilesToCheck[TilesToCheckCount++] = new Point(TileX, BeginTileY);

					Done = true;
					for (int TTC = 0; TTC < TilesToCheckCount && Done != false; ++TTC)
					{
						int TileX, TileY;
						TileX = Core.TilesToCheck[TTC].X;
						TileY = Core.TilesToCheck[TTC].Y;

						if (TileMap.Map[TileX, TileY].TileID != ushort.MaxValue)
						{
							eTileSolidity TileSolidity = TileSet.TileList[TileMap.Map[TileX, TileY].TileID].Solidity;

							if (TileSolidity == eTileSolidity.Solid)
							{
								// Amount of movement into the tile
								float MovementX;
								if (this.CollisionStepMovement.X > 0) // Moving right
									MovementX = -(TestCollisionBox.X2 - TileX * TileWidth);
								else
									MovementX = (TileX + 1) * TileWidth - TestCollisionBox.X1;
								float MovementY;
								if (this.CollisionStepMovement.Y > 0) // Moving down
									MovementY = -(TestCollisionBox.Y2 - TileY * TileHeight);
								else
									MovementY = (TileY + 1) * TileHeight - TestCollisionBox.Y1;
								// Percentage of movement into the tile
								float PercentX = this.CollisionStepMovement.X == 0 ? float.MaxValue : Math.Abs(MovementX / this.CollisionStepMovement.X);
								float PercentY = this.CollisionStepMovement.Y == 0 ? float.MaxValue : Math.Abs(MovementY / this.CollisionStepMovement.Y);

								if (this.CollisionStepMovement.X != 0)
								{
									if (this.CollisionStepMovement.Y > 0)
									{
										if (TileY - 1 >= 0 && TileMap.Map[TileX, TileY - 1].TileID != ushort.MaxValue)
										{
											eTileSolidity TS = TileSet.TileList[TileMap.Map[TileX, TileY - 1].TileID].Solidity;

											if (TS == eTileSolidity.Solid)
												PercentY = float.MaxValue;
										}
									}
									else if (this.CollisionStepMovement.Y < 0)
									{
										if (TileY + 1 < TileMap.Height && TileMap.Map[TileX, TileY + 1].TileID != ushort.MaxValue)
										{
											eTileSolidity TS = TileSet.TileList[TileMap.Map[TileX, TileY + 1].TileID].Solidity;

											if (TS == eTileSolidity.Solid)
												PercentY = float.MaxValue;
										}
									}
								}

								if (this.CollisionStepMovement.Y != 0)
								{
									if (this.CollisionStepMovement.X > 0)
									{
										if (TileX - 1 >= 0 && TileMap.Map[TileX - 1, TileY].TileID != ushort.MaxValue)
										{
											eTileSolidity TS = TileSet.TileList[TileMap.Map[TileX - 1, TileY].TileID].Solidity;

											if (TS == eTileSolidity.Solid)
												PercentX = float.MaxValue;
										}
									}
									else if (this.CollisionStepMovement.X < 0)
									{
										if (TileX + 1 < TileMap.Width && TileMap.Map[TileX + 1, TileY].TileID != ushort.MaxValue)
										{
											eTileSolidity TS = TileSet.TileList[TileMap.Map[TileX + 1, TileY].TileID].Solidity;

											if (TS == eTileSolidity.Solid)
												PercentX = float.MaxValue;
										}
									}
								}

								// The 0.1 margin leaves the box clear of the tile so the rescan
								// does not find it again.
								if (PercentX < PercentY) // Correct X
									this.Location.X += MovementX + (this.CollisionStepMovement.X > 0 ? -0.1f : 0.1f);
								else // Correct Y
									this.Location.Y += MovementY + (this.CollisionStepMovement.Y > 0 ? -0.1f : 0.1f);

								Done = false;
								break;
							}
							else if (TileSolidity == eTileSolidity.OneWayTop &&
								CollisionStepMovement.Y > 0f &&
								TileY == EndTileY &&
								!(TestCollisionBox.Y2 - CollisionStepMovement.Y > TileY * TileHeight))
							{
								float X1 = Location.X - (CollisionStepMovement.X / CollisionStepMovement.Y * (TestCollisionBox.Y2 - TileY * TileHeight));
								if (X1 + CollisionBox.X1 < (TileX + 1) * TileWidth &&
								    X1 + CollisionBox.X2 > TileX * TileWidth)
								{
									Location.Y = TileY * TileHeight - CollisionBox.Y2 - 0.1f;
									Done = false;
								}
							}
						}
					}

					TestCollisionBox.Set(ref CollisionBox, ref Location);
				}
			}

			// Collide With Other Object Types
            if (this.ParentCollection.CollideWithObjectTypes != null)
                foreach (Type T in this.ParentCollection.CollideWithObjectTypes)
                    Core.GameObjects.GameObjectCollections[T].CollisionCheckOnLayer(ref this, ObjectIndex, LayerIndex);
		}

		public void Internal_Update()
		{
			this.Update();
		}

		public void Internal_LateUpdate()
		{

		}

		/// <summary>
		/// Records the start, updates, and on teleport takes the new position as the start; the
		/// movement is then split across Core.NumberOfCollisionSteps.
		/// </summary>
		public void Internal_UpdateWithCollisions()
		{
			OldLocation = Location;
			Update();

			if (Teleport)
			{
				Teleport = false;
				OldLocation = Location;
			}

			CollisionStepMovement = Location != OldLocation ? (Location - OldLocation) / (float)Core.NumberOfCollisionSteps : Vector2.Zero;
		}

		public void Internal_Draw()
		{
			// Sets the draw origin so Draw's quad is placed relative to Location.
			Display.LocalLocation = this.Location;
			Draw();
		}

        /// <summary>
        /// Hits from other objects have no effect on the particle.
        /// </summary>
        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
        }

		#endregion

		#endregion
	}
}
