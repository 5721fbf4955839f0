namespace AstroMan
{
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Graphics;
	using System;
	using Quail2D;

	//this is an example of a very simple object
	public struct WallBugBullet : IGameObject<WallBugBullet>
	{
		/// <summary>
		/// A bullet that flies straight along Direction and leaves two trails of
		/// WallBugBulletParticle. It sets Destroy after LifeSpan seconds, when buried in solid
		/// tiles, or on touching any object type it collides with.
		/// </summary>
		private cGameObjectCollection<WallBugBullet> ParentCollection;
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
		private const Single Speed = 250;
		private Single PrimaryParticleCreateTime;
		/// <summary>
		/// One primary particle is emitted every 0.01 s and one secondary every 0.02 s, regardless
		/// of frame rate, so a 1/60 s frame emits one or two primaries.
		/// </summary>
		private const Single TimeBetweenPrimaryParticles = 0.01f;
		private Single SecondaryParticleCreateTime;
		private const Single TimeBetweenSecondaryParticles = 0.02f;
		private Single LifeTime;
		/// <summary>
		/// At Speed 250 the bullet covers about 250 units before its lifetime ends.
		/// </summary>
		private const Single LifeSpan = 1f;

		//all IGameObjects need these functions
		public Int32 Internal_GetPrevObjectIndex() { return PrevObjectIndex; }
		public void Internal_SetPrevObjectIndex(Int32 PrevObjectIndex) { this.PrevObjectIndex = PrevObjectIndex; }
		public Boolean Internal_GetDestroy() { return Destroy; }
		public Boolean Internal_GetTeleport() { return Teleport; }
		public void Internal_GetLocation(out Vector2 Location) { Location = this.Location; }
		public void Internal_GetBoundingBox(out BoundingBox2D BoundingBox) { BoundingBox = this.BoundingBox; }
		public void Internal_GetCollisionBox(out BoundingBox2D CollisionBox) { CollisionBox = this.CollisionBox; }

		//this function returns the object's parent collection
		public cGameObjectCollectionBase Internal_GetParentCollection() { return ParentCollection; }

		//initialization to run when creating a new object
		public void Internal_Initialize(cGameObjectCollection<WallBugBullet> ParentCollection, cLayer Layer)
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

			OldLocation = Location;
		}

		//empty methods you may optionally implement
		public void Internal_Kill() { }

		//you may not implement this method, used for per-pixel collision
		public void Internal_PrepareForCollision() { Location = OldLocation; }

		/// <summary>
		/// This uses the same stepped movement as HoverParticle.
		/// </summary>
		public void Internal_DoCollisionStepMovement() { Location += CollisionStepMovement; }

		public void Internal_CheckForCollisions(Int32 ObjectIndex, Int32 LayerIndex)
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
						Int32 TileWidth = TileSet.TileWidth;
						Int32 TileHeight = TileSet.TileHeight;

						Boolean TileCollisionDone = false;
						while (!TileCollisionDone)
						{
							// The tile sweep works exactly as in HoverParticle. Only the leading
							// column and row are tested, one solid tile is resolved per pass along
							// the axis crossed last, and passes repeat until nothing pushes.
							Int32 MinTileX = (int)ObjectBox.X1 / TileWidth;
							Int32 MinTileY = (int)ObjectBox.Y1 / TileHeight;
							Int32 MaxTileX = (int)ObjectBox.X2 / TileWidth;
							Int32 MaxTileY = (int)ObjectBox.Y2 / TileHeight;

							if (MinTileX < 0) MinTileX = 0;
							if (MinTileY < 0) MinTileY = 0;
							if (MaxTileX >= TileMap.Width) MaxTileX = TileMap.Width - 1;
							if (MaxTileY >= TileMap.Height) MaxTileY = TileMap.Height - 1;
							if (MinTileX > MaxTileX || MinTileY > MaxTileY) break;

							Int32 NumberOfTiles = (MaxTileY - MinTileY + 1) + (MaxTileX - MinTileX + 1);
							if (Core.TilesToCheck.Length < NumberOfTiles)
								Core.TilesToCheck = new Point[NumberOfTiles];
							
							Int32 NumberToCheck = 0;
							if (CollisionStepMovement.X > 0)
							{
								for (Int32 TileY = MinTileY; TileY <= MaxTileY; ++TileY)
									Core.TilesToCheck[NumberToCheck++] = new Point(MaxTileX, TileY);
							}
							else if (CollisionStepMovement.X < 0)
							{
								for (Int32 TileY = MinTileY; TileY <= MaxTileY; ++TileY)
									Core.TilesToCheck[NumberToCheck++] = new Point(MinTileX, TileY);
							}
							if (CollisionStepMovement.Y > 0)
							{
								// When X also moves, the corner tile is already in the list from
								// the column pass.
								for (Int32 TileX = (CollisionStepMovement.X < 0 ? MinTileX + 1 : MinTileX); TileX <= (CollisionStepMovement.X > 0 ? MaxTileX - 1 : MaxTileX); ++TileX)
									Core.TilesToCheck[NumberToCheck++] = new Point(TileX, MaxTileY);
							}
							else if (CollisionStepMovement.Y < 0)
							{
								for (Int32 TileX = (CollisionStepMovement.X < 0 ? MinTileX + 1 : MinTileX); TileX <= (CollisionStepMovement.X > 0 ? MaxTileX - 1 : MaxTileX); ++TileX)
									Core.TilesToCheck[NumberToCheck++] = new Point(TileX, MinTileY);
							}

							TileCollisionDone = true;

							for (Int32 TileCheckIndex = 0; TileCheckIndex < NumberToCheck && TileCollisionDone != false; ++TileCheckIndex)
							{
								Int32 TileX = Core.TilesToCheck[TileCheckIndex].X;
								Int32 TileY = Core.TilesToCheck[TileCheckIndex].Y;
								//get tile id
								if (TileMap.Map[TileX, TileY].TileID != UInt16.MaxValue)
								{
									//get tile solidity
									eTileSolidity TileSolidity = TileSet.TileList[TileMap.Map[TileX, TileY].TileID].Solidity;
									if (TileSolidity == eTileSolidity.Solid)
									{
										Single PositionX;
										if (CollisionStepMovement.X > 0)
											PositionX = -(ObjectBox.X2 - TileX * TileWidth);
										else
											PositionX = ((TileX + 1) * TileWidth) - ObjectBox.X1;
										Single PositionY;
										if (CollisionStepMovement.Y > 0)
											PositionY = -(ObjectBox.Y2 - TileY * TileHeight);
										else
											PositionY = ((TileY + 1) * TileHeight) - ObjectBox.Y1;

										Single TimeForX = CollisionStepMovement.X == 0 ? Single.MaxValue : Math.Abs(PositionX / CollisionStepMovement.X);
										Single TimeForY = CollisionStepMovement.Y == 0 ? Single.MaxValue : Math.Abs(PositionY / CollisionStepMovement.Y);

										//make sure we actually want to move for that axis
										if (CollisionStepMovement.X != 0)
										{
											//for moving toward the right
											if (CollisionStepMovement.Y > 0)
											{
												if (TileY - 1 >= 0)
													if (TileMap.Map[TileX, TileY - 1].TileID != UInt16.MaxValue)
													{
														eTileSolidity TempTileSolidity = TileSet.TileList[TileMap.Map[TileX, TileY - 1].TileID].Solidity;
														if (TempTileSolidity == eTileSolidity.Solid)
															TimeForY = Single.MaxValue;
													}
											}
											//for moving toward the left
											else if (CollisionStepMovement.Y < 0)
											{
												if (TileY + 1 < TileMap.Height)
													if (TileMap.Map[TileX, TileY + 1].TileID != UInt16.MaxValue)
													{
														eTileSolidity TempTileSolidity = TileSet.TileList[TileMap.Map[TileX, TileY + 1].TileID].Solidity;
														if (TempTileSolidity == eTileSolidity.Solid)
															TimeForY = Single.MaxValue;
													}
											}
										}
										//make sure we actually want to move for that axis
										if (CollisionStepMovement.Y != 0)
										{
											//for moving toward the right
											if (CollisionStepMovement.X > 0)
											{
												if (TileX - 1 >= 0)
													if (TileMap.Map[TileX - 1, TileY].TileID != UInt16.MaxValue)
													{
														eTileSolidity TempTileSolidity = TileSet.TileList[TileMap.Map[TileX - 1, TileY].TileID].Solidity;
														if (TempTileSolidity == eTileSolidity.Solid)
															TimeForX = Single.MaxValue;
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
															TimeForX = Single.MaxValue;
													}
											}
										}

										// Ties go to Y, and the 0.1 gap keeps the tile from
										// overlapping again on the next pass.
										if (TimeForX < TimeForY)
											Location.X += (PositionX + (CollisionStepMovement.X > 0 ? -0.1f : 0.1f));
										else
											Location.Y += (PositionY + (CollisionStepMovement.Y > 0 ? -0.1f : 0.1f));

										TileCollisionDone = false;
										break; //only handle one collision per object
									}
									else if (TileSolidity == eTileSolidity.OneWayTop && CollisionStepMovement.Y > 0)
										if (TileY == MaxTileY && !(ObjectBox.Y2 - CollisionStepMovement.Y > TileY * TileHeight))
										{
											// This backs X along the step's slope to where the box
											// bottom met the one-way tile top, and the landing
											// counts only if the box overlapped the tile there.
											Single XToCheck = Location.X - (CollisionStepMovement.X / CollisionStepMovement.Y) * (ObjectBox.Y2 - TileY * TileHeight);
											if (XToCheck + CollisionBox.X1 < (TileX + 1) * TileWidth && XToCheck + CollisionBox.X2 > TileX * TileWidth)
											{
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
				foreach (Type GameObjectType in ParentCollection.CollideWithObjectTypes)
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
			// As in HoverParticle, movement is split over Core.NumberOfCollisionSteps, and a
			// teleport this frame leaves none.
			CollisionStepMovement = Location != OldLocation ? (Location - OldLocation) / Core.NumberOfCollisionSteps : Vector2.Zero;
		}

		//any drawn IGameObject must implement this method
		public void Internal_Draw()
		{
			Display.LocalLocation = Location;
			Draw();
		}

		//if the IGameObject uses per-pixel collision, it must implement this method
		public void Internal_Collide<U>(ref U GameObject, Int32 ObjectIndex) where U : struct, IGameObject<U> { Collide(ref GameObject, ObjectIndex); }

		private void Initialize()
		{
			// The collision box is 10x10, centred on Location.
			CollisionBox = new BoundingBox2D(-5, -5, 5, 5);
			LifeTime = LifeSpan;
		}

		private void Update()
		{
			Location.X += Direction.X * Speed * Core.TimeElapsed;
			Location.Y += Direction.Y * Speed * Core.TimeElapsed;

			//primary particles
			PrimaryParticleCreateTime += Core.TimeElapsed;
			// Elapsed time accumulates, and each loop pass spends one interval and carries the
			// remainder. For example, 0.025 s yields two primaries and leaves 0.005. The test is
			// strict, so exactly one interval waits for the next frame.
			while (PrimaryParticleCreateTime > TimeBetweenPrimaryParticles)
			{
				WallBugBulletParticle NewParticle = default(WallBugBulletParticle);

				NewParticle.Primary = true;

				//life time
				NewParticle.InitialParticleLifeTime = 0.15f + (Single)(Core.RandomNumberGenerator.NextDouble() * 0.15);
				// Primary particles live 0.15 to 0.3 s and start with 75 to 100 percent of that
				// remaining, so ParticleLifeTime / InitialParticleLifeTime begins between 0.75 and
				// 1. They move at 95 to 100 percent of bullet speed. Because Next excludes its
				// upper bound, they spawn -10.0 to 9.9 units from the bullet on each axis.
				NewParticle.ParticleLifeTime = NewParticle.InitialParticleLifeTime * (0.75f + (Single)Core.RandomNumberGenerator.NextDouble() * 0.25f);

				//speed (up to 5% slower than bullet)
				NewParticle.Speed = Direction * (Speed * (0.95f + (Single)Core.RandomNumberGenerator.NextDouble() * 0.05f));

				//size
				NewParticle.Size = 0.65f + (Single)Core.RandomNumberGenerator.NextDouble() * 0.35f;

				//location
				NewParticle.Location = new Vector2(Location.X + (Core.RandomNumberGenerator.Next(-100, 100) / 10f), Location.Y + (Core.RandomNumberGenerator.Next(-100, 100) / 10f));

				//make sure there isn't a 0 speed
				if (NewParticle.Speed.X == 0)
					NewParticle.Speed.X = Core.RandomNumberGenerator.Next(-500, 500) / 10f;
				else if (NewParticle.Speed.Y == 0)
					NewParticle.Speed.Y = Core.RandomNumberGenerator.Next(-500, 500) / 10f;

				//create particle
				Core.GameObjects.AddGameObject(ref NewParticle, Layer);

				PrimaryParticleCreateTime -= TimeBetweenPrimaryParticles;
			}

			//secondary particles
			SecondaryParticleCreateTime += Core.TimeElapsed;
			while (SecondaryParticleCreateTime > TimeBetweenSecondaryParticles)
			{
				WallBugBulletParticle NewParticle = default(WallBugBulletParticle);

				// Secondary particles live longer than primary ones, 0.25 to 0.5 s.
				NewParticle.InitialParticleLifeTime = 0.25f + (Single)(Core.RandomNumberGenerator.NextDouble() * 0.25);
				NewParticle.ParticleLifeTime = NewParticle.InitialParticleLifeTime * (0.75f + (Single)Core.RandomNumberGenerator.NextDouble() * 0.25f);

				// At 50 to 75 percent of bullet speed they fall behind the bullet.
				NewParticle.Speed = Direction * (Speed * (0.5f + (Single)Core.RandomNumberGenerator.NextDouble() * 0.25f));

				NewParticle.Size = 0.7f + (Single)Core.RandomNumberGenerator.NextDouble() * 0.3f;

				// The spread is -20.0 to 19.9 per axis, twice that of primaries. A zero speed
				// component then gets a random value: -25.0 to 24.9 here and -50.0 to 49.9 for
				// primaries. If both components are zero, only X is filled.
				NewParticle.Location = new Vector2(Location.X + (Core.RandomNumberGenerator.Next(-200, 200) / 10f), Location.Y + (Core.RandomNumberGenerator.Next(-200, 200) / 10f));

				//make sure there isn't a 0 speed
				if (NewParticle.Speed.X == 0)
					NewParticle.Speed.X = Core.RandomNumberGenerator.Next(-250, 250) / 10f;
				else if (NewParticle.Speed.Y == 0)
					NewParticle.Speed.Y = Core.RandomNumberGenerator.Next(-250, 250) / 10f;

				//create particle
				Core.GameObjects.AddGameObject(ref NewParticle, Layer);

				SecondaryParticleCreateTime -= TimeBetweenSecondaryParticles;
			}

			//update lifetime
			LifeTime -= Core.TimeElapsed;
			// Lifetime expiry and burial both only set Destroy. Burial is tested on the post-move
			// position inside Update because the tile sweep runs after Update. The last argument
			// passes whether Direction points down.
			if (LifeTime <= 0) Destroy = true;

			//if the bullet's bounding box is completely enveloped by tiles, destroy the bullet
			//(can't use interphase call to CheckForCollisions method because that happens after update)
			if (Layer.AreOverlappedTilesSolid(Location.X + CollisionBox.X1, Location.Y + CollisionBox.Y1, Location.X + CollisionBox.X2, Location.Y + CollisionBox.Y2, Direction.Y > 0))
				Destroy = true;
		}

		/// <summary>
		/// Any contact destroys the bullet. It is only called for types listed in
		/// CollideWithObjectTypes, so the other object's type is not checked.
		/// </summary>
		private void Collide<U>(ref U GameObject, Int32 ObjectIndex) where U : struct, IGameObject<U>
		{
			//I should not be able to hit myself (there shouldn't be self-collision);
			//only called when colliding with something in the CollideWithObjectTypes array, so no type checking need be done
			Destroy = true;
		}

		private void Draw()
		{
			// The bullet is drawn at a fixed 0.75 scale with a pale yellow, partly transparent
			// tint.
			cSpriteSection SpriteSection = ParticleSheet.SpriteSectionList[ParticleSheet.SpriteAnimationList[ParticleAnimationIndex].AnimationFrameList[0].SpriteSectionIndex];

			//draw quad
			Display.DrawQuad(cTransform.Default.Move(-SpriteSection.Origin).Resize(new Vector2(0.75f)), false, false,
				new Color((Byte)255, (Byte)255, (Byte)192, (Byte)176), ParticleSheet.SheetTexture,
				SpriteSection.SourceRect, null);
		}
	}
}
