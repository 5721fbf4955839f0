namespace AstroMan
{
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Graphics;
	using System;
	using Quail2D;

	/// <summary>
	/// A particle that drifts along Direction, shrinking and fading as ParticleLifeTime runs out,
	/// and sets Destroy when it reaches zero. InitialParticleLifeTime must be set above zero before
	/// the particle is added, because Initialize copies it and Update and Draw divide by it.
	/// </summary>
	public struct HoverParticle : IGameObject<HoverParticle>
	{
		private cGameObjectCollection<HoverParticle> ParentCollection;
		public cLayer Layer;
		private int PrevObjectIndex;
		private Vector2 OldLocation;
		public Vector2 CollisionStepMovement;
		public Boolean Destroy; //all IGameObjects need the "Destroy" field
		public Boolean Teleport; //all IGameObjects need the "Teleport" field
		public Vector2 Location;
		public BoundingBox2D BoundingBox;
		public BoundingBox2D CollisionBox;

		//this object also adds its own special fields
		//a reference to the sheet it uses (notice this is a public static field)
		public static cSpriteSheet ParticleSheet;
		//particle animation index
		private const int ParticleAnimationIndex = 13;
		//other fields
		public Vector2 Direction;
		private const float Speed = 150;
		public float InitialParticleLifeTime;
		private float ParticleLifeTime;
		private float Scale;
		public Boolean Small;

		//all IGameObjects need these functions
		public int Internal_GetPrevObjectIndex() { return PrevObjectIndex; }
		public void Internal_SetPrevObjectIndex(int PrevObjectIndex) { this.PrevObjectIndex = PrevObjectIndex; }
		public Boolean Internal_GetDestroy() { return Destroy; }
		public Boolean Internal_GetTeleport() { return Teleport; }
		public void Internal_GetLocation(out Vector2 Location) { Location = this.Location; }
		public void Internal_GetBoundingBox(out BoundingBox2D BoundingBox) { BoundingBox = this.BoundingBox; }
		public void Internal_GetCollisionBox(out BoundingBox2D CollisionBox) { CollisionBox = this.CollisionBox; }

		//this function returns the object's parent collection
		public cGameObjectCollectionBase Internal_GetParentCollection() { return ParentCollection; }

		//initialization to run when creating a new object
		public void Internal_Initialize(cGameObjectCollection<HoverParticle> ParentCollection, cLayer Layer)
		{
			//set reference to parent
			this.ParentCollection = ParentCollection;

			//set layer reference
			this.Layer = Layer;

			//start with the index set to -1
			this.PrevObjectIndex = -1;

			//always teleport when first created
			this.Teleport = true;

			Initialize();

			// With OldLocation equal to Location, the first collision check sees no movement and
			// skips the tile sweep.
			OldLocation = Location;
		}

		//empty methods you may optionally implement
		public void Internal_Kill() { }

		//you may not implement this method, used for per-pixel collision
		public void Internal_PrepareForCollision() { Location = OldLocation; }

		/// <summary>
		/// Called once per collision step after Internal_PrepareForCollision has moved the object
		/// back to OldLocation. After NumberOfCollisionSteps calls it is back where Update left it,
		/// unless a tile push has moved it.
		/// </summary>
		public void Internal_DoCollisionStepMovement() { Location += CollisionStepMovement; }

		public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
		{
			//reset object's current bounding box
			BoundingBox2D ObjectBox = new BoundingBox2D(ref CollisionBox, ref Location);

			//check against tile map
			if (ParentCollection.CollideWithTileMap) //whether collision should be done
				if (Layer.TileMap != null) //whether collision should be done
					if (Location != OldLocation) //exit out immediately if the object hasn't moved
					{
						//set references to tilemap and tileset
						cTileMap TileMap = Layer.TileMap;
						cTileSet TileSet = TileMap.TileSet;
						int TileWidth = TileSet.TileWidth;
						int TileHeight = TileSet.TileHeight;

						bool TileCollisionDone = false;
						while (!TileCollisionDone)
						{
							// The cast truncates toward zero, so an edge at -5 lands in tile 0
							// just as one at 5 does, and the clamps below keep the range on the
							// map. With 16-wide tiles an edge at 37 is in tile 2.
							int MinTileX = (int)ObjectBox.X1 / TileWidth;
							int MinTileY = (int)ObjectBox.Y1 / TileHeight;
							int MaxTileX = (int)ObjectBox.X2 / TileWidth;
							int MaxTileY = (int)ObjectBox.Y2 / TileHeight;

							if (MinTileX < 0) MinTileX = 0;
							if (MinTileY < 0) MinTileY = 0;
							if (MaxTileX >= TileMap.Width) MaxTileX = TileMap.Width - 1;
							if (MaxTileY >= TileMap.Height) MaxTileY = TileMap.Height - 1;
							// The box lies wholly off the map, so there is nothing to hit.
							if (MinTileX > MaxTileX || MinTileY > MaxTileY) break;

							// Only the leading column and the leading row are checked, so the
							// buffer needs rows plus columns. For example, tiles 2..4 by 1..2 need
							// 3 + 2 = 5 slots. The shared buffer only ever grows.
							int NumberOfTiles = (MaxTileY - MinTileY + 1) + (MaxTileX - MinTileX + 1);
							if (Core.TilesToCheck.Length < NumberOfTiles)
								Core.TilesToCheck = new Point[NumberOfTiles];

							int NumberToCheck = 0;
							if (CollisionStepMovement.X > 0)
							{
								for (int TileY = MinTileY; TileY <= MaxTileY; ++TileY)
									Core.TilesToCheck[NumberToCheck++] = new Point(MaxTileX, TileY);
							}
							else if (CollisionStepMovement.X < 0)
							{
								for (int TileY = MinTileY; TileY <= MaxTileY; ++TileY)
									Core.TilesToCheck[NumberToCheck++] = new Point(MinTileX, TileY);
							}
							if (CollisionStepMovement.Y > 0)
							{
								// When X also moves, the column pass has already added the corner
								// tile, so the row skips it to avoid checking it twice.
								for (int TileX = (CollisionStepMovement.X < 0 ? MinTileX + 1 : MinTileX); TileX <= (CollisionStepMovement.X > 0 ? MaxTileX - 1 : MaxTileX); ++TileX)
									Core.TilesToCheck[NumberToCheck++] = new Point(TileX, MaxTileY);
							}
							else if (CollisionStepMovement.Y < 0)
							{
								for (int TileX = (CollisionStepMovement.X < 0 ? MinTileX + 1 : MinTileX); TileX <= (CollisionStepMovement.X > 0 ? MaxTileX - 1 : MaxTileX); ++TileX)
									Core.TilesToCheck[NumberToCheck++] = new Point(TileX, MinTileY);
							}

							TileCollisionDone = true;

							// A push sets TileCollisionDone to false, which ends this loop so the
							// box is rebuilt before any further tile is tested.
							for (int TileCheckIndex = 0; TileCheckIndex < NumberToCheck && TileCollisionDone != false; ++TileCheckIndex)
							{
								int TileX = Core.TilesToCheck[TileCheckIndex].X;
								int TileY = Core.TilesToCheck[TileCheckIndex].Y;
								//get tile id
								if (TileMap.Map[TileX, TileY].TileID != UInt16.MaxValue)
								{
									//get tile solidity
									eTileSolidity TileSolidity = TileSet.TileList[TileMap.Map[TileX, TileY].TileID].Solidity;
									if (TileSolidity == eTileSolidity.Solid)
									{
										// This is the signed distance that moves the box just
										// clear of the tile on X. For example, moving right with
										// X2 = 35 against tile 2 of width 16 gives -(35 - 32) =
										// -3.
										float PositionX;
										if (CollisionStepMovement.X > 0)
											PositionX = -(ObjectBox.X2 - TileX * TileWidth);
										else
											PositionX = ((TileX + 1) * TileWidth) - ObjectBox.X1;
										float PositionY;
										if (CollisionStepMovement.Y > 0)
											PositionY = -(ObjectBox.Y2 - TileY * TileHeight);
										else
											PositionY = ((TileY + 1) * TileHeight) - ObjectBox.Y1;

										// Each value is how many steps of movement the push
										// undoes, and the axis with the smaller value is the one
										// the box crossed most recently. An axis that does not
										// move gets MaxValue, so it is never chosen.
										float TimeForX = CollisionStepMovement.X == 0 ? float.MaxValue : Math.Abs(PositionX / CollisionStepMovement.X);
										float TimeForY = CollisionStepMovement.Y == 0 ? float.MaxValue : Math.Abs(PositionY / CollisionStepMovement.Y);

										//make sure we actually want to move for that axis
										if (CollisionStepMovement.X != 0)
										{
											//for moving toward the right
											if (CollisionStepMovement.Y > 0)
											{
												// A solid tile on the side the box came from covers
												// this tile's face on that side, so pushing out
												// through that face is ruled out. Here, moving down,
												// a solid tile above blocks the Y push.
												if (TileY - 1 >= 0)
													if (TileMap.Map[TileX, TileY - 1].TileID != UInt16.MaxValue)
													{
														eTileSolidity TempTileSolidity = TileSet.TileList[TileMap.Map[TileX, TileY - 1].TileID].Solidity;
														if (TempTileSolidity == eTileSolidity.Solid)
															TimeForY = float.MaxValue;
													}
											}
											//for moving toward the left
											else if (CollisionStepMovement.Y < 0)
											{
												// Moving up, a solid tile below covers this tile's
												// bottom face.
												if (TileY + 1 < TileMap.Height)
													if (TileMap.Map[TileX, TileY + 1].TileID != UInt16.MaxValue)
													{
														eTileSolidity TempTileSolidity = TileSet.TileList[TileMap.Map[TileX, TileY + 1].TileID].Solidity;
														if (TempTileSolidity == eTileSolidity.Solid)
															TimeForY = float.MaxValue;
													}
											}
										}
										//make sure we actually want to move for that axis
										if (CollisionStepMovement.Y != 0)
										{
											//for moving toward the right
											if (CollisionStepMovement.X > 0)
											{
												// This is the same test on X: a solid tile on the
												// side the box came from rules out the X push.
												if (TileX - 1 >= 0)
													if (TileMap.Map[TileX - 1, TileY].TileID != UInt16.MaxValue)
													{
														eTileSolidity TempTileSolidity = TileSet.TileList[TileMap.Map[TileX - 1, TileY].TileID].Solidity;
														if (TempTileSolidity == eTileSolidity.Solid)
															TimeForX = float.MaxValue;
													}
											}
											//for moving toward the left
											else if (CollisionStepMovement.X < 0)
											{
												if (TileX + 1 < TileMap.Width)
													if (TileMap.Map[TileX + 1, TileY].TileID != UInt16.MaxValue)
													{
														eTileSolidity TempTileSolidity = TileSet.TileList[TileMap.Map[TileX + 1, TileY].TileID].Solidity;
														if (TempTileSolidity == eTileSolidity.Solid)
															TimeForX = float.MaxValue;
													}
											}
										}

										// Ties go to Y. The extra 0.1 leaves a gap so the same
										// tile does not count as overlapping on the next pass.
										if (TimeForX < TimeForY)
											Location.X += (PositionX + (CollisionStepMovement.X > 0 ? -0.1f : 0.1f));
										else
											Location.Y += (PositionY + (CollisionStepMovement.Y > 0 ? -0.1f : 0.1f));

										TileCollisionDone = false;
										// The while loop repeats the sweep with the moved box
										// until a pass makes no push.
										break; //only handle one collision per object
									}
									else if (TileSolidity == eTileSolidity.OneWayTop && CollisionStepMovement.Y > 0)
										if (TileY == MaxTileY && !(ObjectBox.Y2 - CollisionStepMovement.Y > TileY * TileHeight))
										{
											// One-way tiles only stop downward motion, and only
											// when the box's bottom was at or above the tile top
											// before this step. XToCheck backs the X position
											// along the step's slope to where the bottom met the
											// tile top, and the landing counts only if the box
											// overlapped the tile there.
											float XToCheck = Location.X - (CollisionStepMovement.X / CollisionStepMovement.Y) * (ObjectBox.Y2 - TileY * TileHeight);
											if (XToCheck + CollisionBox.X1 < (TileX + 1) * TileWidth && XToCheck + CollisionBox.X2 > TileX * TileWidth)
											{
												// The box rests 0.1 above the tile top, and setting
												// TileCollisionDone to false ends this pass and
												// reruns the sweep.
												Location.Y = TileY * TileHeight - CollisionBox.Y2 - 0.1f;
												TileCollisionDone = false;
											}
										}
								}
							}
							//recalculate bounding box
							ObjectBox.Set(ref CollisionBox, ref Location);
						}
					}

			//check for collision with other objects
			if (ParentCollection.CollideWithObjectTypes != null) //whether collision should be done
				foreach (System.Type GameObjectType in ParentCollection.CollideWithObjectTypes)
					Core.GameObjects.GameObjectCollections[GameObjectType].CollisionCheckOnLayer(ref this, ObjectIndex, LayerIndex);
		}

		//any IGameObject that does not use collision must also implement one or more of these methods
		public void Internal_Update() { Update(); }
		public void Internal_LateUpdate() { }
		public void Internal_UpdateWithCollisions()
		{
			OldLocation = Location;
			Update();
			if (Teleport)
			{
				Teleport = false;
				//reset old position since Internal_CheckForCollisions won't be called, and you will probably want to
				//teleport an object in an update method, so the object's new location has to be preserved
				OldLocation = Location;
			}
			// Movement is split evenly across the collision steps. For example, a move of (8, 0)
			// over 4 steps gives (2, 0) per step. A teleport leaves no movement, so no sweep runs
			// for it.
			CollisionStepMovement = Location != OldLocation ? (Location - OldLocation) / Core.NumberOfCollisionSteps : Vector2.Zero;
		}

		//any drawn IGameObject must implement this method
		public void Internal_Draw()
		{
			Display.LocalLocation = Location;
			Draw();
		}

		//if the IGameObject uses per-pixel collision, it must implement this method
		public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U> { }

		private void Initialize()
		{
			// The bounding box is the first frame of animation ParticleAnimationIndex, placed so
			// its origin sits at Location. For example, origin (8, 8) on a 16x16 frame gives (-8,
			// -8, 8, 8).
			cSpriteSection SpriteSection = ParticleSheet.SpriteSectionList[ParticleSheet.SpriteAnimationList[ParticleAnimationIndex].AnimationFrameList[0].SpriteSectionIndex];
			float OriginX = SpriteSection.Origin.X;
			float OriginY = SpriteSection.Origin.Y;
			float PositionX = -OriginX;
			float PositionY = -OriginY;
			float R = PositionX + SpriteSection.SourceRect.Width;
			float B = PositionY + SpriteSection.SourceRect.Height;
			BoundingBox = new BoundingBox2D(PositionX, PositionY, R, B);

			ParticleLifeTime = InitialParticleLifeTime;
		}

		private void Update()
		{
			// Small particles move 1.5 times as fast.
			Location.X += Direction.X * Speed * (Small ? 1.5f : 1.0f) * Core.TimeElapsed;
			Location.Y += Direction.Y * Speed * (Small ? 1.5f : 1.0f) * Core.TimeElapsed;

			// Small particles stay at scale 0.2, while the others shrink from 1.0 at spawn to 0.4
			// when their time runs out.
			if (Small)
				Scale = 0.2f;
			else
				Scale = 0.4f + 0.6f * (ParticleLifeTime / InitialParticleLifeTime);

			ParticleLifeTime -= Core.TimeElapsed;
			if (ParticleLifeTime <= 0) Destroy = true;
		}

		private void Draw()
		{
			// Opacity falls linearly with the remaining share of lifetime.
			cSpriteSection SpriteSection = ParticleSheet.SpriteSectionList[ParticleSheet.SpriteAnimationList[ParticleAnimationIndex].AnimationFrameList[0].SpriteSectionIndex];

			//draw quad
			Display.DrawQuad(cTransform.Default.Move(-SpriteSection.Origin).Resize(Scale, Scale), false, false,
				new Color(1f, 1f, 1f, ParticleLifeTime / InitialParticleLifeTime), ParticleSheet.SheetTexture,
				SpriteSection.SourceRect, null);
		}
	}
}
