/*
 * A short-lived particle: with a non-zero Direction it travels at a fixed speed and fades out, and
 * with a zero Direction it stays put, stays opaque and grows. Either way it flags Destroy once its
 * life time runs out. The owning collection drives it through the Internal_ methods.
 * Internal_Initialize stores the collection and layer and sizes the bounding box from the sheet.
 * Internal_UpdateWithCollisions runs Update and splits the frame's motion into
 * CollisionStepMovement, and the collision methods rewind to OldLocation, replay that motion step
 * by step and push the box out of solid tiles.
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
	public struct PlayerBulletFlash : IGameObject<PlayerBulletFlash>
	{
		/// <summary>
		/// Units per second; Update scales it by Direction, so a non-unit Direction changes the
		/// speed too.
		/// </summary>
		const float Speed = 200;
		const int ParticleAnimationIndex = (int)eAnimation.PlayerBulletFlashAnimation;

		// Stuff to pass in on creation
		public Vector2 Direction;
		/// <summary>
		/// Total life in seconds; Update and Draw divide by it to get the fraction of life left.
		/// </summary>
		public float InitialParticleLifeTime;

		/// <summary>
		/// Shared by every instance; Initialize and Draw read frame 0 of ParticleAnimationIndex
		/// from it, so it must be loaded before any flash is created.
		/// </summary>
		public static cSpriteSheet ParticleSheet;
		
		private float ParticleLifeTime;
		private float Scale;

		#region IGameObject generated code
		public int Internal_GetPrevObjectIndex() { return this.PrevObjectIndex; }
		public void Internal_SetPrevObjectIndex(int PrevObjectIndex) { this.PrevObjectIndex = PrevObjectIndex; }
		public bool Internal_GetDestroy() { return this.Destroy; }
		public bool Internal_GetTeleport() { return this.Teleport; }
		public void Internal_GetLocation(out Vector2 Location) { Location = this.Location; }
		public void Internal_GetBoundingBox(out BoundingBox2D BoundingBox) { BoundingBox = this.BoundingBox; }
		public void Internal_GetCollisionBox(out BoundingBox2D CollisionBox) { CollisionBox = this.CollisionBox; }
		public cGameObjectCollectionBase Internal_GetParentCollection() { return this.ParentCollection; }

		cGameObjectCollection<PlayerBulletFlash> ParentCollection;
		public cLayer Layer;

		int PrevObjectIndex;

		public void Internal_Initialize(cGameObjectCollection<PlayerBulletFlash> ParentCollection, cLayer Layer)
		{
			this.ParentCollection = ParentCollection;
			this.Layer = Layer;
			// Setting Teleport here makes the first Internal_UpdateWithCollisions zero the move,
			// so nothing is swept from the spawn point.
			PrevObjectIndex = -1;
			Teleport = true;
			this.Initialize();

			this.OldLocation = this.Location;
		}
		public void Internal_Kill()
		{
		}

		Vector2 OldLocation;
		/// <summary>
		/// One of Core.NumberOfCollisionSteps equal slices of this frame's movement; its sign on
		/// each axis picks which box edges the tile scan tests.
		/// </summary>
		public Vector2 CollisionStepMovement;
		public bool Destroy, Teleport;
		public Vector2 Location;
		public BoundingBox2D BoundingBox;
		public BoundingBox2D CollisionBox;
		public void Internal_PrepareForCollision()
		{
			// Rewinds to the frame start so that the steps added by
			// Internal_DoCollisionStepMovement rebuild Update's motion, with tile collisions
			// resolved along the way.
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

					// Room for one full column and one full row, the most the edge lists below can
					// fill: a box over tiles x 2..3 and y 5..7 needs 3 + 2 = 5 slots. The shared
					// buffer only ever grows.
					int TileArraySize = (((EndY - StartY) + 1) + ((EndX - StartX) + 1));

					if (Core.TilesToCheck.Length < TileArraySize)
						Core.TilesToCheck = new Point[TileArraySize];

					int TilesToCheckCount = 0;
					// Only the leading edges are tested. Moving right and down over that box lists
					// column 3 at rows 5..7, then row 7 at column 2 only, because the corner tile
					// is already listed.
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

						// ushort.MaxValue marks an empty cell.
						if (TileMap.Map[X, Y].TileID != ushort.MaxValue)
						{
							eTileSolidity Solidity = TileSet.TileList[TileMap.Map[X, Y].TileID].Solidity;
							if (Solidity == eTileSolidity.Solid)
							{
								// Signed push that clears the tile on each axis: negative when
								// moving right or down, positive otherwise.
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

								// Penetration measured in steps; the axis with the smaller value
								// is the one crossed most recently. Example: with a step of (4,
								// 2), 1 unit deep in X and 3 in Y gives 0.25 against 1.5, so the
								// push goes along X. A zero step rules that axis out.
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

								// A solid neighbour on the side the box comes from covers this
								// tile's face there, so that axis is ruled out and the push goes
								// along the other axis.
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
								// Leaving the scan rebuilds the box from the moved Location and
								// scans again; the 0.1 margin keeps the cleared tile out of the
								// next range.
								break;
							}
							else if (Solidity == eTileSolidity.OneWayTop)
							{
								// A one-way tile stops only downward motion, only in the bottom
								// row, and only if the bottom edge was at or above the tile top
								// before this step.
								if (this.CollisionStepMovement.Y > 0 && Y == EndY
									&& NewBoundingBox.Y2 - this.CollisionStepMovement.Y <= Y * TileHeight)
								{
									// X where the bottom edge met the tile top, found by backing
									// along the step: a step of (2, 4) with the bottom 3 units in
									// gives Location.X − 1.5. The landing counts only if the box
									// overlapped the tile at that X.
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
					NewBoundingBox.Set(ref this.CollisionBox, ref this.Location);
				}
			}
			// Collision against game objects
			if (this.ParentCollection.CollideWithObjectTypes != null)
			{
				foreach (Type OtherObjectType in this.ParentCollection.CollideWithObjectTypes)
				{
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
		}
		public void Internal_UpdateWithCollisions()
		{
			// Taken before Update so that the difference afterwards is exactly this frame's
			// movement.
			this.OldLocation = this.Location;
			this.Update();

			if (this.Teleport)
			{
				this.Teleport = false;
				this.OldLocation = this.Location;
			}

			// Example: a 12-unit move with 4 collision steps gives 3 units per step.
			this.CollisionStepMovement = this.Location != this.OldLocation
				? (this.Location - this.OldLocation) / Core.NumberOfCollisionSteps : Vector2.Zero;
		}
		public void Internal_Draw()
		{
			// Draw's transform holds only the origin offset and scale, so the world position comes
			// from this shared value.
			Display.LocalLocation = this.Location;
			this.Draw();
		}
		/// <summary>
		/// Contacts with other objects have no effect on a flash.
		/// </summary>
		public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
		{
		}
		#endregion

		/// <summary>
		/// Builds the bounding box from frame 0: its corner is minus the sprite origin and it spans
		/// the source rectangle, so an 8×8 frame with origin (4, 4) gives (−4, −4, 4, 4).
		/// CollisionBox is left as the creator set it.
		/// </summary>
		private void Initialize()
		{
			// Calculate the properties
			cSpriteSection ParticleSection = ParticleSheet.SpriteSectionList[
				ParticleSheet.SpriteAnimationList[ParticleAnimationIndex].AnimationFrameList[0].SpriteSectionIndex];

			float OriginX = ParticleSection.Origin.X;
			float OriginY = ParticleSection.Origin.Y;

			float BoundingBoxX1 = -OriginX;
			float BoundingBoxY1 = -OriginY;
			float BoundingBoxX2 = BoundingBoxX1 + ParticleSection.SourceRect.Width;
			float BoundingBoxY2 = BoundingBoxY1 + ParticleSection.SourceRect.Height;

			BoundingBox = new BoundingBox2D(BoundingBoxX1, BoundingBoxY1, BoundingBoxX2, BoundingBoxY2);

			// Set initial scale and life time
			Scale = (this.Direction != Vector2.Zero ? .2f : 0);
			ParticleLifeTime = InitialParticleLifeTime;
		}

		/// <summary>
		/// A spark's scale uses the life left before this frame's decrement: 0.4 at full life, 0.7
		/// at half and 1.0 at none. Destroy is only a flag here.
		/// </summary>
		private void Update()
		{
			// If flame, move in direction
			if (this.Direction != Vector2.Zero)
			{
				this.Location.X += Direction.X * Speed * Core.TimeElapsed;
				this.Location.Y += Direction.Y * Speed * Core.TimeElapsed;
			}
			else
			{
				// Otherwise scale the spark!
				Scale = .4f + .6f * (1 - ParticleLifeTime / InitialParticleLifeTime);
			}

			// Decrement and check against life time
			ParticleLifeTime -= Core.TimeElapsed;

			if (ParticleLifeTime <= 0)
			{
				this.Destroy = true;
			}
		}

		/// <summary>
		/// Shifting by minus the origin puts the frame's origin on Location. Alpha is the fraction
		/// of life left for a moving flash and 1 for a spark.
		/// </summary>
		private void Draw()
		{
			cSpriteSection ParticleSection = ParticleSheet.SpriteSectionList[
				ParticleSheet.SpriteAnimationList[ParticleAnimationIndex].AnimationFrameList[0].SpriteSectionIndex];

			Display.DrawQuad(cTransform.Default.Move(-ParticleSection.Origin).Resize(Scale, Scale), false, false,
				new Color(1, 1, 1, this.Direction != Vector2.Zero ? this.ParticleLifeTime / this.InitialParticleLifeTime : 1), 
				ParticleSheet.SheetTexture, ParticleSection.SourceRect, null);
		}
	}
}
