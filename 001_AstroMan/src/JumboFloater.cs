/*
 * Drives a large floating enemy that drifts around an anchor point, fires bullets on a random
 * timer, and recoils away from player bullets until enough hits make it spin, shrink and explode.
 * Update reads the current action to choose velocity, moves the object and steps both sprites.
 * Assigning CurrentAction always goes through ChangeCurrentAction, which restarts animations and
 * timers, and the end of the Hit animation switches the action to MovingAway. Collide writes the
 * hit state (flash time, recoil direction, hit points) that Update and Draw read on later frames.
 * The IGameObject members keep the frame's start position so the owning collection can rewind the
 * move and replay it in small steps against the tile map.
 */
using System;
using Quail2D;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace AstroMan
{
	public struct JumboFloater : IGameObject<JumboFloater>
	{
		/// <summary>
		/// Speeds are in units per second because they are scaled by Core.TimeElapsed; in Float
		/// they are also the velocity caps, and recoil uses 1.5 times them (60 and 30).
		/// </summary>
		const float HorizontalFloatSpeed = 40;
		const float VerticalFloatSpeed = 20;
		/// <summary>
		/// MaxDistance bounds the float from Origin on each axis; MoveAwayDistance is how far a
		/// recoil travels horizontally before floating resumes.
		/// </summary>
		const float MaxDistance = 90, MoveAwayDistance = 90;

		/// <summary>
		/// Shared by every instance; it must be assigned before any instance is initialised, since
		/// Initialize binds both sprites to it.
		/// </summary>
		public static cSpriteSheet JumboFloaterSheet;

		private cSprite
			FishSprite,
			TentacleSprite;

		private eJumboFloaterAction fCurrentAction;
		/// <summary>
		/// The setter always runs ChangeCurrentAction, even when the value is unchanged, so setting
		/// Float again restarts its animation and both timers.
		/// </summary>
		private eJumboFloaterAction CurrentAction
		{
			get { return this.fCurrentAction; }
			set { ChangeCurrentAction(value); }
		}
		/// <summary>
		/// Read by Initialize for the first horizontal direction and every frame for sprite
		/// flipping; Collide overwrites it from the hitting bullet's movement.
		/// </summary>
		public bool FacingLeft;

		/// <summary>
		/// Origin is the anchor the float distances are measured from, Velocity is in units per
		/// second, and Direction holds -1 or 1 on each axis.
		/// </summary>
		private Vector2
			Origin,
			Velocity,
			Direction;
		/// <summary>
		/// Both are countdowns in seconds, refilled by ResetDirectionChangeTime and
		/// ResetBulletTime.
		/// </summary>
		private float
			DirectionChangeTime,
			BulletTime;
		private int
			HitPoints;
		/// <summary>
		/// Seconds left of the hit flash; it is doubled on the killing hit and then also paces the
		/// death spin.
		/// </summary>
		private float
			FlashTime;
		/// <summary>
		/// Frames left during which further bullet hits are ignored.
		/// </summary>
		private int
			InvulnerabilityFrameCounter;
		/// <summary>
		/// Once set, Update only plays the spin-and-shrink until FlashTime runs out, and Collide
		/// ignores everything.
		/// </summary>
		private bool
			Die;

		/// <summary>
		/// Runs from Internal_Initialize, so Location must already be set by the spawner; it
		/// becomes the first Origin. The collision box is the right-facing one, and Update mirrors
		/// it each frame. Setting CurrentAction to Float starts the Float animation and randomises
		/// both timers, and the vertical direction is picked at random.
		/// </summary>
		private void Initialize()
		{
			this.CollisionBox = new BoundingBox2D(-43, -92, 65, 76);
			FishSprite.Init(JumboFloaterSheet);
			TentacleSprite.Init(JumboFloaterSheet);
			TentacleSprite.RunAnimation((int)eJumboFloaterAnimation.Tentacle);

			this.CurrentAction = eJumboFloaterAction.Float;
			this.HitPoints = 15;
			this.Origin = this.Location;
			this.Direction = new Vector2(FacingLeft ? -1 : 1, Core.RandomNumberGenerator.NextDouble() > 0.5 ? 1 : -1);
		}

		private void Update()
		{
			// Counts down one per frame and stops at zero.
			this.InvulnerabilityFrameCounter = this.InvulnerabilityFrameCounter > 0 ? this.InvulnerabilityFrameCounter - 1 : 0;

			if (this.FlashTime > 0)
			{
				this.FlashTime -= Core.TimeElapsed;
				// When the flash of a dying object expires it explodes and drops a powerup at the
				// fish sprite's origin offset, and Destroy hands removal to the collection.
				if (this.FlashTime <= 0)
				{
					this.FlashTime = 0;

					if (this.Die)
					{
						Main.EnemyExplode(this.Location + this.FishSprite.SpriteTransform.Origin);
						this.Destroy = true;
						Main.DropPowerup(this.Location + this.FishSprite.SpriteTransform.Origin, true);
					}
				}

				if (this.Die)
				{
					// The spin speeds up as FlashTime falls: at 0.4 seconds left the factor is 0,
					// at 0.2 it is 0.5 (360 per second), at 0 it is 1 (720 per second); scale
					// shrinks by 2.25 per second.
					this.FishSprite.SpriteTransform.Rotation += (1f - this.FlashTime / 0.4f) * 720f * Core.TimeElapsed;
                    this.FishSprite.SpriteTransform.ScaleX -= 2.25f * Core.TimeElapsed;
                    this.FishSprite.SpriteTransform.ScaleY -= 2.25f * Core.TimeElapsed;

                    this.TentacleSprite.SpriteTransform.Rotation += (1f - this.FlashTime / 0.4f) * 720f * Core.TimeElapsed;
                    this.TentacleSprite.SpriteTransform.ScaleX -= 2.25f * Core.TimeElapsed;
                    this.TentacleSprite.SpriteTransform.ScaleY -= 2.25f * Core.TimeElapsed;

					// Returning here skips movement, shooting and sprite animation for the rest of
					// the dying flash.
					return;
				}
			}

			// Hit and MovingAway share one recoil: a fixed velocity along Direction until the
			// object is 90 units horizontally from the Origin set at the hit, then it floats again
			// anchored at that spot. The switch below does nothing for these actions, so this
			// velocity is the one applied.
			if (this.CurrentAction == eJumboFloaterAction.Hit ||
				this.CurrentAction == eJumboFloaterAction.MovingAway)
			{
				if (Math.Abs(this.Location.X - Origin.X) >= MoveAwayDistance)
				{
					this.CurrentAction = eJumboFloaterAction.Float;
					this.Origin = this.Location;
				}
				else
				{
					this.Velocity.X = this.Direction.X * HorizontalFloatSpeed * 1.5f;
					this.Velocity.Y = this.Direction.Y * VerticalFloatSpeed * 1.5f;
				}
			}

			switch (CurrentAction)
			{
				case eJumboFloaterAction.Float:
					DirectionChangeTime -= Core.TimeElapsed;
					// Each axis reverses only when it is moving outward and has reached 90 units
					// past Origin, so an object already past the bound and heading back is not
					// flipped again.
					if ((Direction.X < 0 && Location.X - Origin.X <= -MaxDistance) ||
						(Direction.X > 0 && Location.X - Origin.X >= MaxDistance))
						Direction.X = -Direction.X;
					if ((Direction.Y < 0 && Location.Y - Origin.Y <= -MaxDistance) ||
						(Direction.Y > 0 && Location.Y - Origin.Y >= MaxDistance))
						Direction.Y = -Direction.Y;
					// When the timer expires the vertical direction flips unless the object is
					// already more than 45 units out in its current direction; for example with
					// Direction.Y 1 and an offset of 50 it keeps going down, with an offset of 10
					// it turns up.
					if (DirectionChangeTime <= 0)
					{
						this.ResetDirectionChangeTime();
						if ((Direction.Y < 0 && Location.Y - Origin.Y < -45) ||
							(Direction.Y > 0 && Location.Y - Origin.Y > 45))
						{ }
						else
							Direction.Y = -Direction.Y;
					}

					// Velocity accelerates toward Direction at one cap per second, so from rest it
					// reaches the 40 and 20 caps after one second, then is clamped.
					this.Velocity.X += Direction.X * HorizontalFloatSpeed * Core.TimeElapsed;
					this.Velocity.Y += Direction.Y * VerticalFloatSpeed * Core.TimeElapsed;
					if (Velocity.X < -HorizontalFloatSpeed) Velocity.X = -HorizontalFloatSpeed;
					if (Velocity.X > HorizontalFloatSpeed) Velocity.X = HorizontalFloatSpeed;
					if (Velocity.Y < -VerticalFloatSpeed) Velocity.Y = -VerticalFloatSpeed;
					if (Velocity.Y > VerticalFloatSpeed) Velocity.Y = VerticalFloatSpeed;

					// The shot is skipped when the object is more than the 50 margin off screen,
					// but the timer is refilled either way. When FacingLeft is true the bullet
					// appears 35 units right of Location with MovingLeft false, and the reverse
					// otherwise, always 45 units below.
					if (BulletTime > 0)
					{
						BulletTime -= Core.TimeElapsed;
						if (this.BulletTime <= 0)
						{
							if (!Helper.IsOffScreen(this.Layer, ref this.Location, ref this.BoundingBox, 50))
							{
								JumboFloaterBullet JFB = new JumboFloaterBullet();
								{
									JFB.MovingLeft = !this.FacingLeft;
									JFB.Location = new Vector2(this.Location.X + (this.FacingLeft ? 35 : -35), this.Location.Y + 45);
								}
								Core.GameObjects.AddGameObject<JumboFloaterBullet>(ref JFB, this.Layer);
								Main.SoundEffects.Play(Main.SoundEffects.JumboFloaterFire);
							}
							ResetBulletTime();
						}
					}
					break;
				case eJumboFloaterAction.Hit:
					break;
				case eJumboFloaterAction.MovingAway:
					break;
			}

			this.Location.X += this.Velocity.X * Core.TimeElapsed;
			this.Location.Y += this.Velocity.Y * Core.TimeElapsed;

			FishSprite.HorzFlip = FacingLeft;
			TentacleSprite.HorzFlip = FacingLeft;
			// Mirrors the box about Location: -43..65 facing right becomes -65..43 facing left.
			this.CollisionBox.X1 = FacingLeft ? -65 : -43;
			this.CollisionBox.X2 = FacingLeft ? 43 : 65;

			// Stepping incrementally reports every sequence that ends this frame, so the end of
			// Hit switches to MovingAway at once, which can change the fish animation inside this
			// loop.
			cSpriteUpdateResult UpdateResult = FishSprite.IncrementalUpdateInit();
			do
			{
				FishSprite.IncrementalUpdate(ref UpdateResult);
				if (UpdateResult.AnimationSequenceEnded)
					this.AnimationSequenceEnded(FishSprite.AnimationSequence);
			} while (!UpdateResult.Done);

			TentacleSprite.Update();

			// The drawn bounds are the fish box grown to include the tentacles; the off-screen
			// test before firing uses them.
			FishSprite.SetBoundingBox(ref this.BoundingBox);
			TentacleSprite.ExpandBoundingBox(ref this.BoundingBox);
		}

		private void ResetDirectionChangeTime()
		{
			// Gives 2.5 to 4 seconds until the next vertical reconsideration.
			DirectionChangeTime = 2.5f + (float)Core.RandomNumberGenerator.NextDouble() * 1.5f;
		}

		private void ResetBulletTime()
		{
			// One second plus half a second per difficulty step plus up to two random seconds;
			// with a difficulty value of 2 the delay is 2 to 4 seconds.
			BulletTime = 1f + (int)Main.PlayerStats.GameDifficulty * 0.5f + (float)Core.RandomNumberGenerator.NextDouble() * 2f;
		}

		/// <summary>
		/// Only Float refills the timers; Hit and MovingAway only change the fish animation, with
		/// MovingAway reusing the Float one. The backing field is written last.
		/// </summary>
		private void ChangeCurrentAction(eJumboFloaterAction NewAction)
		{
			switch (NewAction)
			{
				case eJumboFloaterAction.Float:
                    this.FishSprite.RunAnimation((int)eJumboFloaterAnimation.Float);
					this.ResetDirectionChangeTime();
					this.ResetBulletTime();
					break;
				case eJumboFloaterAction.Hit:
					FishSprite.RunAnimation((int)eJumboFloaterAnimation.Hit);
					break;
				case eJumboFloaterAction.MovingAway:
					FishSprite.RunAnimation((int)eJumboFloaterAnimation.Float);
					break;
			}

			fCurrentAction = NewAction;
		}

		/// <summary>
		/// Only the end of the Hit sequence matters; the recoil movement itself is the same in Hit
		/// and MovingAway.
		/// </summary>
		private void AnimationSequenceEnded(int AnimationSequenceIndex)
		{
			if (AnimationSequenceIndex == (int)eJumboFloaterAnimation.Hit)
				this.CurrentAction = eJumboFloaterAction.MovingAway;
		}

        /// <summary>
        /// Only PlayerBullet hits count, and the bullet is read from Main.PlayerBulletCollection by
        /// ObjectIndex. A bullet moving left turns the object left and pushes it left; vertically
        /// it is pushed away from the bullet. Velocity is zeroed and Origin reset so the recoil
        /// starts from here. HitPoints starts at 15, so the fifteenth hit reaches zero and starts
        /// the dying flash at twice the normal length.
        /// </summary>
        private void Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            if (this.Die)
                return;

            if (typeof(U) == typeof(PlayerBullet))
            {
                if (this.InvulnerabilityFrameCounter == 0)
                {
                    this.InvulnerabilityFrameCounter = 2;
                    this.FlashTime = Main.EnemyFlashLength;
                    this.CurrentAction = eJumboFloaterAction.Hit;
                    this.FacingLeft = Main.PlayerBulletCollection.GameObjectsList[ObjectIndex].CollisionStepMovement.X < 0;
                    this.Origin = this.Location;
                    this.Velocity = Vector2.Zero;
                    this.Direction.X = this.FacingLeft ? -1 : 1;
                    this.Direction.Y = Main.PlayerBulletCollection.GameObjectsList[ObjectIndex].Location.Y > this.Location.Y ? -1 : 1;
                    if (--this.HitPoints == 0)
                    {
                        this.Die = true;
                        this.FlashTime *= 2f;
                        Main.SoundEffects.Play(Main.SoundEffects.EnemyDeath);
                    }
                    else
                        Main.SoundEffects.Play(Main.SoundEffects.EnemyHit);
                }
            }
        }

		private void Draw()
		{
			// Alpha pulses during a flash: a normal hit uses |sin(FlashTime/0.2·π)|·0.75, peaking
			// at 0.75 every 0.2 seconds; dying uses |sin(FlashTime/0.4·π/2+π/2)|, which is 0 at
			// 0.4 seconds left and 1 at 0.
			FishSprite.TintColor = this.FlashTime > 0 ? new Color(1f, 1f, 1f, this.Die ? Math.Abs((float)Math.Sin(this.FlashTime / 0.4f * MathHelper.PiOver2 + MathHelper.PiOver2)) : Math.Abs((float)Math.Sin(this.FlashTime / 0.2f * Math.PI)) * 0.75f) : Color.White;

			FishSprite.CustomEffect = this.FlashTime > 0 ? Main.FlashEffect : null;

            FishSprite.Draw();
            // The tentacles copy the fish's tint and effect so both parts flash together.
            TentacleSprite.TintColor = this.FishSprite.TintColor;
            TentacleSprite.CustomEffect = this.FishSprite.CustomEffect;
            TentacleSprite.Draw();
		}

		#region IGameObject Members

		private cGameObjectCollection<JumboFloater> ParentCollection;
		public cLayer Layer;
		private int PrevObjectIndex;
		/// <summary>
		/// Position at the start of the frame; collision rewinds to it and replays the move in
		/// steps.
		/// </summary>
		private Vector2 OldLocation;

		/// <summary>
		/// One collision step's share of the frame's movement.
		/// </summary>
		public Vector2 CollisionStepMovement;

		public bool Destroy;
		/// <summary>
		/// True until the first update, so the spawn position is taken as is and not swept from a
		/// default position.
		/// </summary>
		public bool Teleport;
		public Vector2 Location;

		public BoundingBox2D BoundingBox;
		public BoundingBox2D CollisionBox;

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
		/// Initialize runs before OldLocation is copied, so the spawn Location counts as the start
		/// of the first move.
		/// </summary>
		public void Internal_Initialize(cGameObjectCollection<JumboFloater> ParentCollection, cLayer Layer)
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
		/// Rewinds to the frame's start; each following DoCollisionStepMovement then adds one step
		/// for CheckForCollisions to test.
		/// </summary>
		public void Internal_PrepareForCollision()
		{
			this.Location = OldLocation;
		}

		public void Internal_DoCollisionStepMovement()
		{
			this.Location += this.CollisionStepMovement;
		}

		/// <summary>
		/// Tile collision runs only after a move: it takes the tiles under the box, clamps them to
		/// the map, gathers the leading column and row in the direction of the step, and pushes the
		/// box out of the first blocking tile found, then rescans until a pass finds nothing.
		/// Afterwards the other configured object types test this object, with hits arriving
		/// through Internal_Collide.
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
					// The cast truncates toward zero before dividing, so a coordinate just left of
					// or above the map maps to tile 0 and the clamps below keep indexes in range.
					int BeginTileX = (int)TestCollisionBox.X1 / TileWidth;
					int BeginTileY = (int)TestCollisionBox.Y1 / TileHeight;
					int EndTileX = (int)TestCollisionBox.X2 / TileWidth;
					int EndTileY = (int)TestCollisionBox.Y2 / TileHeight;

					// Bounds checking
					if (BeginTileX < 0) BeginTileX = 0;
					if (BeginTileY < 0) BeginTileY = 0;
					if (EndTileX >= TileMap.Width) EndTileX = TileMap.Width - 1;
					if (EndTileY >= TileMap.Height) EndTileY = TileMap.Height - 1;
					// A box entirely outside the map checks no tiles.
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
					// When X also moves, the row skips the corner tile the column already holds.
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

						// ushort.MaxValue marks an empty cell.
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

								// If the neighbouring cell on the side the box came from
								// vertically is solid, the box cannot have entered through that
								// face, so the Y push is ruled out; the next block does the same
								// for X.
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

								// The extra 0.1 leaves a gap so the corrected box is not found
								// touching the same tile on the rescan.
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

					// Rebuilds the test box from the corrected Location for the next pass.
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
		/// Update runs between recording the start and measuring the move; a teleport makes the new
		/// position the start so no sweep happens. A frame move of (8,-4) with 4 collision steps
		/// gives a step of (2,-1).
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
			// Sets the draw origin so the sprites draw relative to Location.
			Display.LocalLocation = this.Location;
			Draw();
		}

		public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
		{
            this.Collide(ref GameObject, ObjectIndex);
		}

		#endregion
	}
}
