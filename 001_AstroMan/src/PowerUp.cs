/*
 * A collectible power-up that is either fixed in place or, when TileX and TileY both hold
 * ushort.MaxValue, dropped. A dropped one pops up, falls under gravity while drifting sideways,
 * turns at walls, bounces on floors until it settles, trails smoke and is destroyed far off
 * screen. Touching a Player picks it up once and calls the player's PickupPowerup with the type.
 * For FlashDuration seconds it then shrinks, spins ever faster and homes on a point above player 0
 * while its tint alpha rises, and then it flags Destroy. Update runs through Internal_Update or
 * Internal_UpdateWithCollisions, and the latter feeds the stepped tile-collision pass.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Quail2D;

namespace AstroMan
{
	public struct PowerUp : IGameObject<PowerUp>
	{
		public static cSpriteSheet PowerupSheet;
		public static Effect FlashEffect;

		/// <summary>
		/// Chooses the animation and collision box in Initialize.
		/// </summary>
		public ePowerUp PowerUpType;
		/// <summary>
		/// Both at ushort.MaxValue marks a dropped power-up; any other pair leaves it placed, with
		/// no drop physics, smoke or off-screen removal.
		/// </summary>
		public ushort TileX;
		public ushort TileY;
		/// <summary>
		/// Starting sideways direction of a drop; flips each time the power-up hits a wall.
		/// </summary>
		public bool DroppingLeft;
		cSprite Sprite;

		/// <summary>
		/// Flash-phase homing: Speed grows by 2000 and RotationRate by 720 per second, both
		/// starting from zero.
		/// </summary>
		const float AccelerationRate = 2000, RotationAccelerationRate = 720;
		/// <summary>
		/// Drop phase: an initial upward DropSpeed of 300, gravity of 800 per second capped at 600,
		/// and a sideways speed of 125 that decays by 40 per second and reaches zero after 3.125
		/// seconds.
		/// </summary>
		const float BounceSpeed = 300;
		const float DropAcceleration = 800;
		const float MaxDropSpeed = 600;
		const float InitialHorzSpeed = 125;
		const float HorzFalloff = 40;
		/// <summary>
		/// Seconds from pickup to destruction; it is also the divisor that Update and Draw apply to
		/// FlashTime.
		/// </summary>
		public const float FlashDuration = 0.5f;

		/// <summary>
		/// One smoke particle is due for every 0.04 seconds of elapsed time.
		/// </summary>
		const float TimeBetweenDropParticles = 0.04f;

		/// <summary>
		/// Non-zero only during the pickup flash, where it counts down from FlashDuration; it
		/// switches Update and Draw into flash mode.
		/// </summary>
		float FlashTime;
		/// <summary>
		/// Guards Collide so that a further contact during the flash does not repeat the pickup.
		/// </summary>
		bool PickedUp;
		float Speed;
		float RotationRate;
		bool Dropping;
		float DropSpeed, HorzSpeed;
		/// <summary>
		/// Floor landings so far; each one shortens the next bounce.
		/// </summary>
		int Bounces;
		/// <summary>
		/// Elapsed time not yet spent on smoke particles.
		/// </summary>
		float DropParticleTime;

		private void Initialize()
		{
			this.Sprite.Init(PowerupSheet);

			switch (this.PowerUpType)
			{
				case ePowerUp.Energy:
					this.Sprite.RunAnimation((int)eAnimation.EnergyPowerup);
					break;
				case ePowerUp.Health:
					this.Sprite.RunAnimation((int)eAnimation.HealthPowerup);
					break;
				case ePowerUp.Heart:
					this.Sprite.RunAnimation((int)eAnimation.HeartPowerup);
					break;
				case ePowerUp.Hover:
					this.Sprite.RunAnimation((int)eAnimation.HoverPowerup);
					break;
				case ePowerUp.Spring:
					this.Sprite.RunAnimation((int)eAnimation.SpringPowerup);
					break;
				case ePowerUp.SmallHealth:
					this.Sprite.RunAnimation((int)eAnimation.HealthPowerupSmall);
					break;
				case ePowerUp.SmallEnergy:
					this.Sprite.RunAnimation((int)eAnimation.EnergyPowerupSmall);
					break;
			}

			// Health and Energy share the large box and the small variants a 14×20 box; every
			// other type gets the large box one unit taller at the top.
			if (this.PowerUpType == ePowerUp.Health || this.PowerUpType == ePowerUp.Energy)
				this.CollisionBox = new BoundingBox2D(-24, -14, 24, 24);
			else if (this.PowerUpType == ePowerUp.SmallHealth || this.PowerUpType == ePowerUp.SmallEnergy)
				this.CollisionBox = new BoundingBox2D(-7, -10, 7, 10);
			else
				this.CollisionBox = new BoundingBox2D(-24, -15, 24, 24);

			// Dropped power-ups start rising at 300. If a solid tile row lies 24 units below the
			// centre across the box width, the power-up is lifted so that this point sits on the
			// row's top edge instead of starting inside the floor.
			if (this.TileX == ushort.MaxValue && this.TileY == ushort.MaxValue)
			{
				this.Dropping = true;
				this.DropSpeed = -BounceSpeed;
				this.HorzSpeed = InitialHorzSpeed;

				if (this.Layer.IsTileRowSolidAtAll(this.Location.Y + 24, this.Location.X + this.CollisionBox.X1,
					this.Location.X + this.CollisionBox.X2))
					this.Location.Y = (float)this.Layer.WhatTileRow(this.Location.Y + 24)
						* this.Layer.TileMap.TileSet.TileHeight - 24;
			}
		}

		private void Update()
		{
			// The flash takes priority over drop physics. On the frame FlashTime runs out it is
			// clamped to 0 and Destroy is set, but that frame still finishes the motion below.
			if (this.FlashTime > 0)
			{
				this.FlashTime -= Core.TimeElapsed;
				if (this.FlashTime <= 0)
				{
					this.FlashTime = 0;
					this.Destroy = true;
				}

				this.Speed += AccelerationRate * Core.TimeElapsed;
				// Scale follows 1 − (1 − t/D)²: full size at pickup, 0.75 at t = 0.25 and zero at
				// the end, so the power-up shrinks slowly at first and fast at the end.
				this.Sprite.SpriteTransform.Scale = Vector2.One * (1f - (float)Math.Pow(1 - this.FlashTime / FlashDuration, 2));
				this.Sprite.SpriteTransform.Rotation += this.RotationRate * Core.TimeElapsed;
				this.RotationRate += RotationAccelerationRate * Core.TimeElapsed;

				// Targets 50 units above the first player in the collection. Moving by the smaller
				// of Speed × elapsed and the remaining distance keeps it from overshooting the
				// target.
				Vector2 MoveDir = Main.PlayerCollection.GameObjectsList[0].Location - new Vector2(0, 50) - this.Location;
				this.Location += Vector2.Normalize(MoveDir) * Math.Min(this.Speed * Core.TimeElapsed, MoveDir.Length());
			}
			else if (this.Dropping)
			{
				// Gravity carries DropSpeed from −300 through zero up to the 600 cap; the sideways
				// speed only decays and never goes negative.
				this.DropSpeed = Math.Min(this.DropSpeed + DropAcceleration * Core.TimeElapsed, MaxDropSpeed);
				this.HorzSpeed = Math.Max(this.HorzSpeed - HorzFalloff * Core.TimeElapsed, 0);

				this.Location.X += this.HorzSpeed * (this.DroppingLeft ? -1 : 1) * Core.TimeElapsed;

				// Wall check runs only while drifting. If the leading-edge column is solid over
				// the box's height, the power-up is placed one unit clear of that tile column and
				// turned around, keeping HorzSpeed and flipping only the direction.
				if (this.HorzSpeed > 0)
				{
					if (this.Layer.IsTileColumnSolid(this.Location.X
						+ (this.DroppingLeft ? this.CollisionBox.X1 : this.CollisionBox.X2),
						this.Location.Y + this.CollisionBox.Y1, this.Location.Y + this.CollisionBox.Y2))
					{
						this.Location.X = this.DroppingLeft ?
							(float)(this.Layer.WhatTileColumn(this.Location.X + this.CollisionBox.X1) + 1)
								* this.Layer.TileMap.TileSet.TileWidth - this.CollisionBox.X1 + 1
							: (float)this.Layer.WhatTileColumn(this.Location.X + this.CollisionBox.X2)
								* this.Layer.TileMap.TileSet.TileWidth - this.CollisionBox.X2 - 1;
						this.DroppingLeft = !this.DroppingLeft;
					}
				}

				this.Location.Y += this.DropSpeed * Core.TimeElapsed;

				// When rising, a solid row at the top edge puts the top edge flush under that row
				// and zeroes DropSpeed, so gravity restarts the fall from rest.
				if (this.DropSpeed < 0)
				{
					if (this.Layer.IsTileRowSolid(this.Location.Y + this.CollisionBox.Y1,
						this.Location.X + this.CollisionBox.X1, this.Location.X + this.CollisionBox.X2, false))
					{
						this.DropSpeed = 0;
						this.Location.Y = (float)(this.Layer.WhatTileRow(this.Location.Y + this.CollisionBox.Y1) + 1)
							* this.Layer.TileMap.TileSet.TileHeight - this.CollisionBox.Y1;
					}
				}
				else
				{
					// When falling, the probe 24 units below the centre decides the landing.
					// Landings 0, 1 and 2 relaunch upward at 300/2 = 150, then 100, then 75; the
					// fourth landing ends dropping. Each landing rests the power-up 24.5 units
					// above the row's top.
					if (this.Layer.IsTileRowSolidAtAll(this.Location.Y + 24, this.Location.X + this.CollisionBox.X1,
						this.Location.X + this.CollisionBox.X2))
					{
						if (this.Bounces < 3)
							this.DropSpeed = -BounceSpeed / (this.Bounces + 2);
						else
							this.Dropping = false;

						this.Bounces++;

						this.Location.Y = this.Layer.WhatTileRow(this.Location.Y + 24)
							* this.Layer.TileMap.TileSet.TileHeight - 24.5f;
					}
				}
			}

			// Smoke keeps coming from a dropped power-up for as long as it exists, including while
			// it rests or flashes. The while loop catches up on long frames: an elapsed 0.1 emits
			// two particles and carries 0.02 over.
			if (this.TileX == ushort.MaxValue && this.TileY == ushort.MaxValue)
			{
				this.DropParticleTime += Core.TimeElapsed;
				while (this.DropParticleTime >= TimeBetweenDropParticles)
				{
					GenericParticle Particle = new GenericParticle();
					// Next(2) returns 0 or 1 and so picks one of two animations from
					// SmokeParticleAnimationIndex. Next(-25, 26) gives a sideways speed from −25
					// to 25, and the vertical speed is minus a value from 50 to 74.
					Particle.ParticleAnimationIndex = (int)eAnimation.SmokeParticleAnimationIndex + Core.RandomNumberGenerator.Next(2);
					Particle.Scale = new Vector2(Core.RandomFloatRange(0.5f, 0.25f));
					Particle.InitialParticleLifeTime = Core.RandomFloatRange(0.25f, 0.15f);
					Particle.ParticleLifeTime = Particle.InitialParticleLifeTime * Core.RandomFloatRange(0.5f, 1 - 0.5f);
					Particle.Speed = new Vector2(Core.RandomNumberGenerator.Next(-25, 26), -Core.RandomNumberGenerator.Next(50, 75));
					// Spawns around OldLocation rather than the position Update has just moved to.
					Particle.Location = new Vector2(this.OldLocation.X + Core.RandomFloatRange(-8, 16),
						this.OldLocation.Y + Core.RandomFloatRange(-8, 16));

					Core.GameObjects.AddGameObject(ref Particle, this.Layer);

					this.DropParticleTime -= TimeBetweenDropParticles;
				}
			}

			this.Sprite.Update();
			// Refreshes BoundingBox from the sprite on every update; the off-screen test in
			// LateUpdate reads it.
			this.Sprite.SetBoundingBox(ref this.BoundingBox);
		}

		private void LateUpdate()
		{
			// Only dropped power-ups are removed when off screen; 1000 is the margin passed to
			// Helper.IsOffScreen.
			if (this.TileX == ushort.MaxValue && this.TileY == ushort.MaxValue
				&& Helper.IsOffScreen(this.Layer, ref this.Location, ref this.BoundingBox, 1000))
				this.Destroy = true;
		}

		private void Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
		{
			if (this.PickedUp)
				return;

			// Only contact with a Player counts, checked by comparing the generic type at run
			// time.
			if (typeof(U) == typeof(Player))
			{
				this.PickedUp = true;
				this.FlashTime = FlashDuration;

				// Calls PickupPowerup on the player stored at ObjectIndex in Main.PlayerCollection
				// and passes this collection's UpdateIndex along with the type.
				Main.PlayerCollection.GameObjectsList[ObjectIndex].PickupPowerup(this.PowerUpType, this.ParentCollection.UpdateIndex);
			}
		}

		private void Draw()
		{
			// During the flash, alpha is |sin(t/D·π/2 + π/2)|: 0 at pickup, about 0.71 at half
			// time and 1 at the end. Outside the flash the sprite draws untinted with no custom
			// effect.
			this.Sprite.TintColor = this.FlashTime > 0 ? new Color(1, 1, 1, (float)Math.Abs(Math.Sin((this.FlashTime / FlashDuration) * MathHelper.PiOver2 + MathHelper.PiOver2))) : Color.White;
			this.Sprite.CustomEffect = this.FlashTime > 0 ? Main.FlashEffect : null;

			this.Sprite.Draw();
		}

		#region IGameObject generated code
		public int Internal_GetPrevObjectIndex() { return this.PrevObjectIndex; }
		public void Internal_SetPrevObjectIndex(int PrevObjectIndex) { this.PrevObjectIndex = PrevObjectIndex; }
		public bool Internal_GetDestroy() { return this.Destroy; }
		public bool Internal_GetTeleport() { return this.Teleport; }
		public void Internal_GetLocation(out Vector2 Location) { Location = this.Location; }
		public void Internal_GetBoundingBox(out BoundingBox2D BoundingBox) { BoundingBox = this.BoundingBox; }
		public void Internal_GetCollisionBox(out BoundingBox2D CollisionBox) { CollisionBox = this.CollisionBox; }
		public cGameObjectCollectionBase Internal_GetParentCollection() { return this.ParentCollection; }

		cGameObjectCollection<PowerUp> ParentCollection;
		public cLayer Layer;

		int PrevObjectIndex;

		public void Internal_Initialize(cGameObjectCollection<PowerUp> ParentCollection, cLayer Layer)
		{
			this.ParentCollection = ParentCollection;
			this.Layer = Layer;
			PrevObjectIndex = -1;
			// Teleport makes the first collision update discard any motion from the spawn point.
			Teleport = true;
			this.Initialize();

			// Taken after Initialize because a dropped power-up may have been lifted out of the
			// floor there.
			this.OldLocation = this.Location;
		}
		public void Internal_Kill()
		{
		}

		/// <summary>
		/// Start-of-frame position; the collision pass rewinds to it, and smoke spawns around it.
		/// </summary>
		Vector2 OldLocation;
		
		public Vector2 CollisionStepMovement;
		public bool Destroy, Teleport;
		public Vector2 Location;
		public BoundingBox2D BoundingBox;
		public BoundingBox2D CollisionBox;
		public void Internal_PrepareForCollision()
		{
			// Rewinds so that the collision steps replay this frame's movement from its start.
			this.Location = this.OldLocation;
		}
		public void Internal_DoCollisionStepMovement()
		{
			this.Location += this.CollisionStepMovement;
		}
		public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
		{
			BoundingBox2D NewBoundingBox = new BoundingBox2D(ref this.CollisionBox, ref this.Location);

			// Collision against tile map
			if (this.ParentCollection.CollideWithTileMap && this.Layer.TileMap != null
				&& this.Location != this.OldLocation)
			{
				cTileMap TileMap = this.Layer.TileMap;
				cTileSet TileSet = TileMap.TileSet;

				int TileWidth = TileSet.TileWidth;
				int TileHeight = TileSet.TileHeight;

				// Iterate through here until there's a collision-free answer
				bool Done = false;
				// Each pass maps the world box to the overlapped tile range, clamped to the map,
				// and lists only the leading column and row. A pass that moves nothing ends the
				// loop.
				while (!Done)
				{
					int StartX = (int)NewBoundingBox.X1 / TileWidth;
					int StartY = (int)NewBoundingBox.Y1 / TileHeight;
					int EndX = (int)NewBoundingBox.X2 / TileWidth;
					int EndY = (int)NewBoundingBox.Y2 / TileHeight;

					if (StartX < 0) StartX = 0;
					if (StartY < 0) StartY = 0;
					if (EndX >= TileMap.Width) EndX = TileMap.Width - 1;
					if (EndY >= TileMap.Height) EndY = TileMap.Height - 1;
					if (StartX > EndX || StartY > EndY) break;

					// One full column plus one full row bounds how many tiles the edge lists can
					// hold.
					int TileArraySize = (((EndY - StartY) + 1) + ((EndX - StartX) + 1));

					if (Core.TilesToCheck.Length < TileArraySize)
						Core.TilesToCheck = new Point[TileArraySize];

					int TilesToCheckCount = 0;
					if (this.CollisionStepMovement.X > 0)
					{
						for (int Row = StartY; Row <= EndY; Row++)
							Core.TilesToCheck[TilesToCheckCount++] = new Point(EndX, Row);
					}
					else if (this.CollisionStepMovement.X < 0)
					{
						for (int Row = StartY; Row <= EndY; Row++)
							Core.TilesToCheck[TilesToCheckCount++] = new Point(StartX, Row);
					}

					if (this.CollisionStepMovement.Y > 0)
					{
						for (int Column = (this.CollisionStepMovement.X >= 0 ? StartX : StartX + 1);
							Column <= (this.CollisionStepMovement.X <= 0 ? EndX : EndX - 1); Column++)
							Core.TilesToCheck[TilesToCheckCount++] = new Point(Column, EndY);
					}
					else if (this.CollisionStepMovement.Y < 0)
					{
						for (int Column = (this.CollisionStepMovement.X >= 0 ? StartX : StartX + 1);
							Column <= (this.CollisionStepMovement.X <= 0 ? EndX : EndX - 1); Column++)
							Core.TilesToCheck[TilesToCheckCount++] = new Point(Column, StartY);
					}

					Done = true;
					for (int Index = 0; Index < TilesToCheckCount && Done != false; Index++)
					{
						int X = Core.TilesToCheck[Index].X;
						int Y = Core.TilesToCheck[Index].Y;

						if (TileMap.Map[X, Y].TileID != ushort.MaxValue)
						{
							eTileSolidity Solidity = TileSet.TileList[TileMap.Map[X, Y].TileID].Solidity;
							if (Solidity == eTileSolidity.Solid)
							{
								float ClosestX;
								if (this.CollisionStepMovement.X > 0)
									ClosestX = -(NewBoundingBox.X2 - X * TileWidth);
								else
									ClosestX = ((X + 1) * TileWidth) - NewBoundingBox.X1;

								float ClosestY;
								if (this.CollisionStepMovement.Y > 0)
									ClosestY = -(NewBoundingBox.Y2 - Y * TileHeight);
								else
									ClosestY = ((Y + 1) * TileHeight) - NewBoundingBox.Y1;

								// The smaller steps-to-clear value chooses the push axis, and a
								// solid neighbour behind the tile on one axis forces the push onto
								// the other axis.
								float TimeToCollisionX;
								if (this.CollisionStepMovement.X == 0)
									TimeToCollisionX = float.MaxValue;
								else
									TimeToCollisionX = Math.Abs(ClosestX / CollisionStepMovement.X);

								float TimeToCollisionY;
								if (this.CollisionStepMovement.Y == 0)
									TimeToCollisionY = float.MaxValue;
								else
									TimeToCollisionY = Math.Abs(ClosestY / CollisionStepMovement.Y);

								if (this.CollisionStepMovement.X != 0)
								{
									if (this.CollisionStepMovement.Y > 0)
									{
										if (Y - 1 >= 0 && TileMap.Map[X, Y - 1].TileID != ushort.MaxValue)
										{
											eTileSolidity OtherSolidity = TileSet.TileList[TileMap.Map[X, Y - 1].TileID].Solidity;
											if (OtherSolidity == eTileSolidity.Solid)
												TimeToCollisionY = float.MaxValue;
										}
									}
									else if (this.CollisionStepMovement.Y < 0)
									{
										if (Y + 1 < TileMap.Height && TileMap.Map[X, Y + 1].TileID != ushort.MaxValue)
										{
											eTileSolidity OtherSolidity = TileSet.TileList[TileMap.Map[X, Y + 1].TileID].Solidity;
											if (OtherSolidity == eTileSolidity.Solid)
												TimeToCollisionY = float.MaxValue;
										}
									}
								}
								if (this.CollisionStepMovement.Y != 0)
								{
									if (this.CollisionStepMovement.X > 0)
									{
										if (X - 1 >= 0 && TileMap.Map[X - 1, Y].TileID != ushort.MaxValue)
										{
											eTileSolidity OtherSolidity = TileSet.TileList[TileMap.Map[X - 1, Y].TileID].Solidity;
											if (OtherSolidity == eTileSolidity.Solid)
												TimeToCollisionX = float.MaxValue;
										}
									}
									else if (this.CollisionStepMovement.X < 0)
									{
										if (X + 1 < TileMap.Width && TileMap.Map[X + 1, Y].TileID != ushort.MaxValue)
										{
											eTileSolidity OtherSolidity = TileSet.TileList[TileMap.Map[X + 1, Y].TileID].Solidity;
											if (OtherSolidity == eTileSolidity.Solid)
												TimeToCollisionX = float.MaxValue;
										}
									}
								}

								// Move out of colliding tile, from x or y
								if (TimeToCollisionX < TimeToCollisionY)
									this.Location.X += ClosestX + (CollisionStepMovement.X > 0 ? -.1f : .1f);
								else
									this.Location.Y += ClosestY + (CollisionStepMovement.Y > 0 ? -.1f : .1f);

								// Iterate again since we changed Location (flush positions and update bounding box)
								Done = false;
								// Leaving the scan rebuilds the box and scans again; the 0.1
								// margin keeps the cleared tile out of the next range.
								break;
							}
							else if (Solidity == eTileSolidity.OneWayTop)
							{
								// A one-way tile catches only a downward step whose bottom edge
								// started at or above the tile top, and only if the box overlapped
								// the tile at the crossing X.
								if (this.CollisionStepMovement.Y > 0 && Y == EndY
									&& NewBoundingBox.Y2 - this.CollisionStepMovement.Y <= Y * TileHeight)
								{
									float CollisionX = this.Location.X
										- (this.CollisionStepMovement.X / this.CollisionStepMovement.Y)
										* (NewBoundingBox.Y2 - (Y * TileHeight));

									if (CollisionX + this.CollisionBox.X1 < (X + 1) * TileWidth
										&& CollisionX + this.CollisionBox.X2 > X * TileWidth)
									{
										this.Location.Y = Y * TileHeight - this.CollisionBox.Y2 - .1f;
										Done = false;
										break;
									}
								}
							}
						}
					}
					// Rebuilt after every pass so that the next scan sees the moved box.
					NewBoundingBox.Set(ref this.CollisionBox, ref this.Location);
				}
			}
			// Collision against game objects
			if (this.ParentCollection.CollideWithObjectTypes != null)
			{
				foreach (Type OtherObjectType in this.ParentCollection.CollideWithObjectTypes)
				{
					// Each listed type's collection checks this power-up on the layer, receiving
					// it by reference together with its index.
					Core.GameObjects.GameObjectCollections[OtherObjectType].CollisionCheckOnLayer(ref this,
						ObjectIndex, LayerIndex);
				}
			}
		}

		public void Internal_Update()
		{
			this.Update();
		}
		public void Internal_LateUpdate()
		{
			this.LateUpdate();
		}
		public void Internal_UpdateWithCollisions()
		{
			// OldLocation is set before Update, so the difference afterwards is this frame's
			// movement, and a pending Teleport zeroes it once. Example: 12 units over 4 collision
			// steps gives 3 units per step.
			this.OldLocation = this.Location;
			this.Update();

			if (this.Teleport)
			{
				this.Teleport = false;
				this.OldLocation = this.Location;
			}

			this.CollisionStepMovement = this.Location != this.OldLocation
				? (this.Location - this.OldLocation) / Core.NumberOfCollisionSteps : Vector2.Zero;
		}
		public void Internal_Draw()
		{
			// Draw uses the sprite's own transform, so the world position comes from this shared
			// value.
			Display.LocalLocation = this.Location;
			this.Draw();
		}
		public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
		{
			// Forwards contacts to Collide, where only a Player has any effect.
			this.Collide<U>(ref GameObject, ObjectIndex);
		}
		#endregion
	}
}
