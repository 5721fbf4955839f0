/*
 * A patrolling enemy stored as a struct in a game-object collection, plus PlayerSpriteEcho, a
 * plain snapshot of one sprite state. Internal_Initialize stores the collection and layer and sets
 * defaults. Each frame Internal_UpdateWithCollisions runs Update, which moves the float
 * horizontally, turns it at solid tile columns or after ChangeDirection, and advances a Turn1 →
 * Turn2 → Float animation chain. It then splits the frame's movement into collision steps that
 * Internal_CheckForCollisions replays against the tile map and other object types. Player bullets
 * feed Collide: the first hit flashes, the second starts a spin-and-shrink death that ends in
 * Destroy.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Quail2D;

namespace AstroMan
{
	public struct PlayerSpriteEcho
	{
		public int SpriteAnimationIndex, SpriteAnimationFrame;
		public bool HorzFlip;
		public Vector2 Location;
		public float Alpha;

		public PlayerSpriteEcho(int SpriteAnimationIndex, int SpriteAnimationFrame, bool HorzFlip, Vector2 Location, float Alpha)
		{
			this.SpriteAnimationIndex = SpriteAnimationIndex;
			this.SpriteAnimationFrame = SpriteAnimationFrame;
			this.HorzFlip = HorzFlip;
			this.Location = Location;
			this.Alpha = Alpha;
		}
	}

	public struct MiniFloat : IGameObject<MiniFloat>
	{
		/// <summary>
		/// Shared by every instance and copied into Sprite by Initialize, so it must be assigned
		/// before any Internal_Initialize call.
		/// </summary>
		public static cSpriteSheet MiniFloatSheet;

		/// <summary>
		/// Pixels per second; Update multiplies it by Core.TimeElapsed.
		/// </summary>
		private static float FloatSpeed = 160;

		private cSprite Sprite;

		private eMiniFloatAction fCurrentAction;
		/// <summary>
		/// The setter goes through ChangeCurrentAction, so every assignment replays that action's
		/// side effects. Assigning Turn1 flips MovingLeft and assigning Turn2 flips FacingLeft,
		/// even if the value is unchanged.
		/// </summary>
		public eMiniFloatAction CurrentAction
		{
			get { return fCurrentAction; }
			set { ChangeCurrentAction(value); }
		}

		/// <summary>
		/// MovingLeft flips as soon as a turn starts (Turn1), but FacingLeft flips only at Turn2,
		/// so the sprite keeps its old facing through the first pass of the turn animation.
		/// </summary>
		public bool FacingLeft;
		private bool MovingLeft;
		private bool AlreadyChangedDirection;

		private int HitPoints;

		/// <summary>
		/// FlashTime is the seconds of hit flash left, doubled on death.
		/// InvulnerabilityFrameCounter counts Update calls during which bullets are ignored.
		/// </summary>
		private float FlashTime;
		private int InvulnerabilityFrameCounter;
		private bool Die;

		private cGameObjectCollection<MiniFloat> ParentCollection;
		public cLayer Layer;

		private int PrevObjectIndex;
		/// <summary>
		/// Position at the start of the frame; Internal_PrepareForCollision rewinds to it so the
		/// collision steps can replay the frame's movement.
		/// </summary>
		private Vector2 OldLocation;
		public Vector2 CollisionStepMovement;
		public bool Destroy, Teleport;

		public Vector2 Location;
		public BoundingBox2D BoundingBox, CollisionBox;

		private void Initialize()
		{
			// Offsets relative to Location. Update later mirrors X1 and X2 to match the facing.
			CollisionBox = new BoundingBox2D(-41, -16, 30, 22);

			Sprite.SpriteSheet = MiniFloatSheet;
			Sprite.TintColor = Color.White;
			Sprite.SpriteTransform = cTransform.Default;
			CurrentAction = eMiniFloatAction.Float;

			// Starts travelling the way it already faces, so FacingLeft must be set before
			// Internal_Initialize.
			MovingLeft = FacingLeft;

			HitPoints = 2;
		}

		private void Update()
		{
			// Counts down one per Update and stays at 0.
			InvulnerabilityFrameCounter = InvulnerabilityFrameCounter > 0 ? --InvulnerabilityFrameCounter : 0;

			if (FlashTime > 0)
			{
				FlashTime -= Core.TimeElapsed;
				if (FlashTime <= 0)
				{
					FlashTime = 0;
					// When the death flash runs out, spawn the explosion, mark the float for
					// removal and drop a powerup, all at the sprite origin offset.
					if (Die)
					{
						Main.EnemyExplode(Location + Sprite.SpriteTransform.Origin);
						Destroy = true;
						Main.DropPowerup(Location + Sprite.SpriteTransform.Origin, false);
					}
				}
				if (Die)
				{
					// The spin speeds up as the flash runs out: FlashTime 0.4 gives factor 0, 0.2
					// gives 360 per second, and 0 gives the full 720. The return keeps a dying
					// float from moving or animating.
					Sprite.SpriteTransform.Rotation += 720 * (1 - (FlashTime / 0.4f)) * Core.TimeElapsed;
					Sprite.SpriteTransform.ScaleX -= 2 * Core.TimeElapsed;
					Sprite.SpriteTransform.ScaleY -= 2 * Core.TimeElapsed;
					return;
				}
			}

			float Movement = 0;

			// A direction change requested through ChangeDirection is applied here as Turn1, which
			// reverses MovingLeft before this frame's movement is computed.
			if (AlreadyChangedDirection)
			{
				CurrentAction = eMiniFloatAction.Turn1;

				AlreadyChangedDirection = false;
			}

			Movement += (MovingLeft ? -FloatSpeed : FloatSpeed) * Core.TimeElapsed;
			// Probes the leading edge of the collision box at its next X against a solid column
			// spanning the box's height. On a hit, Turn1 reverses MovingLeft and the step is
			// negated so the float moves away from the wall this frame.
			if (Layer.IsTileColumnSolid(Location.X + (MovingLeft ? CollisionBox.X1 : CollisionBox.X2) + Movement,
				Location.Y + CollisionBox.Y1, Location.Y + CollisionBox.Y2))
			{
				CurrentAction = eMiniFloatAction.Turn1;
				Movement = -Movement;
			}

			Location.X += Movement;

			Sprite.HorzFlip = FacingLeft;

			// Facing right, the box spans -41..30; facing left, it spans -30..41.
			CollisionBox.X1 = FacingLeft ? -30 : -41;
			CollisionBox.X2 = FacingLeft ? 41 : 30;

			// One frame may end several animation sequences, and each end is passed to
			// AnimationSequenceEnded so the turn chain can advance.
			cSpriteUpdateResult SpriteUpdateResult = Sprite.IncrementalUpdateInit();
			do
			{
				Sprite.IncrementalUpdate(ref SpriteUpdateResult);
				if (SpriteUpdateResult.AnimationSequenceEnded)
				{
					AnimationSequenceEnded(Sprite.AnimationSequence);
				}
			} while (!SpriteUpdateResult.Done);

			Sprite.SetBoundingBox(ref BoundingBox);
		}

		private void ChangeCurrentAction(eMiniFloatAction NewAction)
		{
			switch (NewAction)
			{
			case eMiniFloatAction.Float:
				Sprite.RunAnimation(0);
				break;
			case eMiniFloatAction.Turn1:
				// Animation 1 is the turn animation: it plays once for Turn1 and again for Turn2.
				MovingLeft = !MovingLeft;

				Sprite.RunAnimation(1);
				break;
			case eMiniFloatAction.Turn2:
				Sprite.RunAnimation(1, false);

				FacingLeft = !FacingLeft;
				break;
			}

			fCurrentAction = NewAction;
		}

		private void AnimationSequenceEnded(int AnimationSequenceIndex)
		{
			switch (AnimationSequenceIndex)
			{
			// The first end of the turn animation moves Turn1 to Turn2, and the second moves Turn2
			// back to Float.
			case 1:
				if (CurrentAction == eMiniFloatAction.Turn1) CurrentAction = eMiniFloatAction.Turn2;
				else if (CurrentAction == eMiniFloatAction.Turn2) CurrentAction = eMiniFloatAction.Float;
				break;
			}
		}

		public void ChangeDirection()
		{
			// Ignored during a turn, while a change is already pending, or while dying, so
			// repeated contacts cannot flip the float back and forth. Zeroing
			// CollisionStepMovement stops the remaining collision steps from moving it this frame.
			if (CurrentAction != eMiniFloatAction.Float || AlreadyChangedDirection || Die) return;

			CollisionStepMovement = Vector2.Zero;
			AlreadyChangedDirection = true;
		}

		private void Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
		{
			if (Die) return;
			// Only the float heading toward the other one turns. Example: moving left at X=100
			// with the other at X=60 means it is ahead, so it turns.
			if (typeof(U) == typeof(MiniFloat))
			{
				Vector2 OtherLocation;
				GameObject.Internal_GetLocation(out OtherLocation);
				if ((MovingLeft && Location.X > OtherLocation.X) || (!MovingLeft && Location.X < OtherLocation.X))
				{
					ChangeDirection();
				}
			}
			else if (typeof(U) == typeof(PlayerBullet) && InvulnerabilityFrameCounter == 0)
			{
				// Blocks further bullet hits for the rest of this frame and the next: the next
				// Update lowers the counter to 1, and the one after that to 0.
				InvulnerabilityFrameCounter = 2;

				FlashTime = Main.EnemyFlashLength;
				// HitPoints starts at 2, so the second hit kills. The doubled FlashTime becomes
				// the length of the death animation.
				if (--HitPoints == 0)
				{
					Die = true;
					FlashTime *= 2;
					Main.SoundEffects.Play(Main.SoundEffects.EnemyDeath);
				}
				else
					Main.SoundEffects.Play(Main.SoundEffects.EnemyHit);
			}
		}

		private void Draw()
		{
			// Dying alpha is |cos((t/0.4)·π/2)|, fading in from 0 at t=0.4 to 1 at t=0. A hit
			// flash pulses as |sin(t/0.2·π)|·0.75, which is 0.75 at t=0.1 and 0 at t=0.2.
			Sprite.TintColor = FlashTime > 0 ? new Color(1, 1, 1, Die ? Math.Abs((float)Math.Sin((FlashTime / 0.4f) * MathHelper.PiOver2 + MathHelper.PiOver2)) : Math.Abs((float)Math.Sin((FlashTime / 0.2f) * Math.PI)) * 0.75f) : Color.White;
			Sprite.CustomEffect = FlashTime > 0 ? Main.FlashEffect : null;
			
			Sprite.Draw();
		}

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

		public void Internal_Initialize(cGameObjectCollection<MiniFloat> ParentCollection, cLayer Layer)
		{
			this.ParentCollection = ParentCollection;
			this.Layer = Layer;

			PrevObjectIndex = -1;
			// Teleport makes the first Internal_UpdateWithCollisions snap OldLocation to Location,
			// so the spawn frame has no step movement.
			Teleport = true;

			Initialize();

			OldLocation = Location;
		}

		public void Internal_Kill()
		{
		}

		public void Internal_PrepareForCollision()
		{
			Location = OldLocation;
		}

		public void Internal_DoCollisionStepMovement()
		{
			Location += CollisionStepMovement;
		}

		public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
		{
			// World-space collision box: CollisionBox offset by Location.
			BoundingBox2D ColBox = new BoundingBox2D(ref CollisionBox, ref Location);

#region TileCollisions
			// Skipped when the float has not moved since the frame start.
			if (ParentCollection.CollideWithTileMap && Layer.TileMap != null && Location != OldLocation)
			{
				cTileMap TileMap = Layer.TileMap;
				cTileSet TileSet = TileMap.TileSet;
				int TileWidth = TileSet.TileWidth;
				int TileHeight = TileSet.TileHeight;

				bool CollisionStepIterationComplete = false;
				do
				{
					// Tile range under the box, clamped to the map. If the box lies entirely off
					// the map, the range is empty and tile checks stop.
					int X_FirstTile = (int)ColBox.X1 / TileWidth;
					int Y_FirstTile = (int)ColBox.Y1 / TileHeight;
					int X_LastTile = (int)ColBox.X2 / TileWidth;
					int Y_LastTile = (int)ColBox.Y2 / TileHeight;

					if (X_FirstTile < 0) X_FirstTile = 0;
					if (Y_FirstTile < 0) Y_FirstTile = 0;
					if (X_LastTile >= TileMap.Width) X_LastTile = TileMap.Width - 1;
					if (Y_LastTile >= TileMap.Height) Y_LastTile = TileMap.Height - 1;
					if (X_FirstTile > X_LastTile || Y_FirstTile > Y_LastTile) break;

					// Upper bound is rows plus columns, because only the leading column and
					// leading row are queued. The shared Core.TilesToCheck buffer grows but never
					// shrinks.
					int TilesToCheckIndex = (Y_LastTile - Y_FirstTile + 1) + (X_LastTile - X_FirstTile + 1);
					if (Core.TilesToCheck.Length < TilesToCheckIndex)
					{
						Core.TilesToCheck = new Point[TilesToCheckIndex];
					}
					TilesToCheckIndex = 0;

					if (CollisionStepMovement.X > 0) //moving right
					{
						for (int y = Y_FirstTile; y <= Y_LastTile; y++)
						{
							Core.TilesToCheck[TilesToCheckIndex++] = new Point(X_LastTile, y);
						}
					}
					else if (CollisionStepMovement.X < 0) //moving left
					{
						for (int y = Y_FirstTile; y <= Y_LastTile; y++)
						{
							Core.TilesToCheck[TilesToCheckIndex++] = new Point(X_FirstTile, y);
						}
					}
					if (CollisionStepMovement.Y > 0) //moving down
					{
						// The corner tile already queued by the column loop is skipped: moving
						// right excludes X_LastTile, and moving left excludes X_FirstTile.
						for (int x = CollisionStepMovement.X >= 0 ? X_FirstTile : X_FirstTile + 1; 
							x <= (CollisionStepMovement.X <= 0 ? X_LastTile : X_LastTile - 1); x++)
						{
							Core.TilesToCheck[TilesToCheckIndex++] = new Point(x, Y_LastTile);
						}
					}
					else if (CollisionStepMovement.Y < 0) //moving up
					{
						for (int x = CollisionStepMovement.X >= 0 ? X_FirstTile : X_FirstTile + 1;
							x <= (CollisionStepMovement.X <= 0 ? X_LastTile : X_LastTile - 1); x++)
						{
							Core.TilesToCheck[TilesToCheckIndex++] = new Point(x, Y_FirstTile);
						}
					}

					CollisionStepIterationComplete = true;
					// The loop exits after the first push, and the do-while rebuilds the box and
					// rescans.
					for (int i = 0; i < TilesToCheckIndex && CollisionStepIterationComplete != false; i++)
					{
						int X = Core.TilesToCheck[i].X;
						int Y = Core.TilesToCheck[i].Y;
						// ushort.MaxValue marks an empty cell.
						if (TileMap.Map[X, Y].TileID == ushort.MaxValue) continue;

						eTileSolidity TileSolidity = TileSet.TileList[TileMap.Map[X, Y].TileID].Solidity;
						if (TileSolidity == eTileSolidity.Solid)
						{
							// Signed distance that puts the box edge on the tile edge. Example:
							// TileWidth 32, X=5 and ColBox.X2=165 moving right give -(165-160) =
							// -5.
							float IntersectionX;
							if (CollisionStepMovement.X > 0)
								IntersectionX = -(ColBox.X2 - (X * TileWidth));
							else
								IntersectionX = ((X + 1) * TileWidth) - ColBox.X1;

							float IntersectionY;
							if (CollisionStepMovement.Y > 0)
								IntersectionY = -(ColBox.Y2 - (Y * TileHeight));
							else
								IntersectionY = ((Y + 1) * TileHeight) - ColBox.Y1;

							// The share of this step needed to back out along each axis; the
							// smaller one is resolved. Example: step (4,4), IntersectionX -2,
							// IntersectionY -3 gives 0.5 against 0.75, so X is pushed by -2.1.
							float XMovementDivisor = CollisionStepMovement.X == 0 ? float.MaxValue : Math.Abs(IntersectionX / CollisionStepMovement.X);
							float YMovementDivisor = CollisionStepMovement.Y == 0 ? float.MaxValue : Math.Abs(IntersectionY / CollisionStepMovement.Y);

							// If the neighbouring tile on the entry side is also solid, the face
							// is an inner seam, so pushing along that axis is ruled out. This
							// keeps the float from snagging between adjacent solid tiles.
							if (CollisionStepMovement.X != 0)
							{
								if (CollisionStepMovement.Y > 0)
								{
									if ((Y - 1 >= 0) && TileMap.Map[X, Y - 1].TileID != ushort.MaxValue)
									{
										eTileSolidity CheckTopTileSolidity = TileSet.TileList[TileMap.Map[X, Y - 1].TileID].Solidity;
										if (CheckTopTileSolidity == eTileSolidity.Solid)
											YMovementDivisor = float.MaxValue;
									}
								}
								else if (CollisionStepMovement.Y < 0)
								{
									if ((Y + 1 < TileMap.Height) && TileMap.Map[X, Y + 1].TileID != ushort.MaxValue)
									{
										eTileSolidity CheckBotTileSolidity = TileSet.TileList[TileMap.Map[X, Y + 1].TileID].Solidity;
										if (CheckBotTileSolidity == eTileSolidity.Solid)
											YMovementDivisor = float.MaxValue;
									}
								}
							}
							if (CollisionStepMovement.Y != 0)
							{
								if (CollisionStepMovement.X > 0)
								{
									if ((X - 1 >= 0) && TileMap.Map[X - 1, Y].TileID != ushort.MaxValue)
									{
										eTileSolidity CheckLeftTileSolidity = TileSet.TileList[TileMap.Map[X - 1, Y].TileID].Solidity;
										if (CheckLeftTileSolidity == eTileSolidity.Solid)
											XMovementDivisor = float.MaxValue;
									}
								}
								else if (CollisionStepMovement.X < 0)
								{
									if ((X + 1 < TileMap.Width) && TileMap.Map[X + 1, Y].TileID != ushort.MaxValue)
									{
										eTileSolidity CheckRightTileSolidity = TileSet.TileList[TileMap.Map[X + 1, Y].TileID].Solidity;
										if (CheckRightTileSolidity == eTileSolidity.Solid)
											XMovementDivisor = float.MaxValue;
									}
								}
							}

							// The extra 0.1 leaves the box just outside the tile. When both
							// divisors are MaxValue, Y is chosen.
							if (XMovementDivisor < YMovementDivisor)
								Location.X += (IntersectionX + (CollisionStepMovement.X > 0 ? -0.1f : 0.1f));
							else
								Location.Y += (IntersectionY + (CollisionStepMovement.Y > 0 ? -0.1f : 0.1f));

							CollisionStepIterationComplete = false;

							break;
						}
						else if (TileSolidity == eTileSolidity.OneWayTop)
						{
							//if we're moving down AND we're checking the last tile showing in the direction we're moving AND the last edge of our bounding box was not below the top of the platform tile
							if (CollisionStepMovement.Y > 0 && Y == Y_LastTile && !(ColBox.Y2 - CollisionStepMovement.Y > Y * TileHeight))
							{
								//see where our X position was when the column our platform tile is on occupied our bounding box's y range
								float CrossingX = Location.X - (CollisionStepMovement.X / CollisionStepMovement.Y) * 
									(ColBox.Y2 - Y * TileHeight);

								//check if there is overlap on the X axis
								if (CrossingX + CollisionBox.X1 < (X + 1) * TileWidth && (CrossingX + CollisionBox.X2 > X * TileWidth))
								{
									// Puts the bottom edge 0.1 above the platform top.
									Location.Y = (Y * TileHeight) - CollisionBox.Y2 - 0.1f;

									CollisionStepIterationComplete = false;
								}
							}
						}
					}

					// Rebuilds the box from the corrected Location for the next pass.
					ColBox.Set(ref CollisionBox, ref Location);
				} while (CollisionStepIterationComplete == false);
			}
#endregion

			// A null list means no object-type collisions.
			if (ParentCollection.CollideWithObjectTypes != null)
			{
				foreach (Type Type in ParentCollection.CollideWithObjectTypes)
				{
					//we invoke here instead of through cGameObjects to preserve the actual type of this struct so we don't have to go through an interface for Collide
					Core.GameObjects.GameObjectCollections[Type].CollisionCheckOnLayer<MiniFloat>(ref this, ObjectIndex, LayerIndex);
				}
			}
		}

		public void Internal_Update()
		{
			Update();
		}

		public void Internal_LateUpdate()
		{
		}

		/// <summary>
		/// Records the frame start, runs Update, applies any pending teleport, then splits the
		/// movement into steps. Example: moving (8,0) with 4 collision steps gives (2,0) per step.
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

			CollisionStepMovement = (Location != OldLocation ? (Location - OldLocation) / Core.NumberOfCollisionSteps : Vector2.Zero);
		}

		public void Internal_Draw()
		{
			// Sets the shared drawing location to this float before it draws.
			Display.LocalLocation = Location;
			Draw();
		}

		public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
		{
			Collide<U>(ref GameObject, ObjectIndex);
		}
	}
}
