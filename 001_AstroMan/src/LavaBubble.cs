/*
 * A bubble sprite that rises at a fixed rate by lowering Y and sways sideways on a sine wave
 * around its spawn X. Once Y reaches PopY, it fades out and flags itself for removal. Each frame,
 * Internal_UpdateWithCollisions moves it and slices the displacement, the rewind and step methods
 * replay those slices, and Internal_CheckForCollisions resolves tile overlaps before passing the
 * object to other collections. Location must be set before Internal_Initialize, because Initialize
 * captures it as OriginalX and the sway is measured from there.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Quail2D;

namespace AstroMan
{
    public struct LavaBubble : IGameObject<LavaBubble>
    {
		/// <summary>
		/// Index into ParticleSheet.SpriteAnimationList; frame 0 supplies both the bounding box and
		/// the drawn image.
		/// </summary>
		private const int ParticleAnimationIndex = 25;
		/// <summary>
		/// Rise per time unit. FadeRate is the alpha lost per time unit after popping, so a full
		/// fade from 1 lasts 1 / 5 = 0.2.
		/// </summary>
		private const float Speed = 50.0f;
		private const float FadeRate = 5.0f;
		/// <summary>
		/// Read by Initialize as well as Draw, so it must be assigned before any bubble is
		/// initialized.
		/// </summary>
		public static cSpriteSheet ParticleSheet;
		/// <summary>
		/// Scale is the uniform draw scale. PopY is the Y at or above which, numerically at or
		/// below, fading begins.
		/// </summary>
		public float Scale, PopY;
		/// <summary>
		/// BubbleTime is the sine phase and only grows; a starting value near pi / 2 puts the first
		/// frame close to OriginalX + 15.
		/// </summary>
		public float BubbleTime, OriginalX;
		/// <summary>
		/// Opacity falling from 1; on its last frame it may dip below 0 before Destroy takes
		/// effect.
		/// </summary>
		private float Alpha;
		
		#region IGameObject Members
		cGameObjectCollection<LavaBubble> ParentCollection;
		public cLayer Layer;
		int PrevObjectIndex;
		public Vector2 Location;
		Vector2 OldLocation;
		public Vector2 CollisionStepMovement;
		public bool Destroy, Teleport;
		
		public BoundingBox2D BoundingBox, CollisionBox;
		#endregion
		
		private void Initialize()
        {
			// The box is the section's source rectangle placed relative to its origin: origin (8,
			// 8) with a 16 by 24 source gives (-8, -8, 8, 16).
			cSpriteSection Section = ParticleSheet.SpriteSectionList[ParticleSheet.SpriteAnimationList[ParticleAnimationIndex].AnimationFrameList[0].SpriteSectionIndex];
			float OriginX = Section.Origin.X, OriginY = Section.Origin.Y;
			float Left = -OriginX, Top = -OriginY;
			float Right = Left + Section.SourceRect.Width, Bottom = Top + Section.SourceRect.Height;
			BoundingBox = new BoundingBox2D(Left, Top, Right, Bottom);
			
			Alpha = 1;
			OriginalX = Location.X;
		}
		
		private void Update()
        {
			BubbleTime += Core.TimeElapsed;
			// X is recomputed from OriginalX each frame instead of accumulated, so the sway stays
			// within 15 units either side and never drifts.
			Location.X = OriginalX + (float)Math.Sin(BubbleTime) * 15;
			// Y decreases every frame; a PopY at or below the starting Y makes fading begin on the
			// first frame.
			Location.Y -= Speed * Core.TimeElapsed;
			
			if (Location.Y <= PopY)
            {
				// Fading is scaled by elapsed time, so its length does not depend on frame rate.
				Alpha -= FadeRate * Core.TimeElapsed;
				if (Alpha <= 0)
                    Destroy = true;
			}
        }
		
		private void Draw()
        {
			cSpriteSection Section = ParticleSheet.SpriteSectionList[ParticleSheet.SpriteAnimationList[ParticleAnimationIndex].AnimationFrameList[0].SpriteSectionIndex];
			// Float Color overload: full white with Alpha as opacity, scaled by Scale on both
			// axes.
			Display.DrawQuad(cTransform.Default.Move(-Section.Origin).Resize(Scale, Scale), false, false, new Color(1, 1, 1, Alpha), ParticleSheet.SheetTexture, Section.SourceRect, null);
		}
		
		#region IGameObject Members
		
		#region Helper functions
		public int Internal_GetPrevObjectIndex(){ return PrevObjectIndex; }
		public void Internal_SetPrevObjectIndex(int PrevObjectIndex){ this.PrevObjectIndex = PrevObjectIndex; }
		
		public bool Internal_GetDestroy(){ return Destroy; }
		public bool Internal_GetTeleport(){ return Teleport; }
		public void Internal_GetLocation(out Vector2 Location){ Location = this.Location; }
		public void Internal_GetBoundingBox(out BoundingBox2D BoundingBox){ BoundingBox = this.BoundingBox; }
		public void Internal_GetCollisionBox(out BoundingBox2D CollisionBox){ CollisionBox = this.CollisionBox; }
		public cGameObjectCollectionBase Internal_GetParentCollection(){ return ParentCollection; }
		#endregion
		
		public void Internal_Initialize(cGameObjectCollection<LavaBubble> ParentCollection, cLayer Layer)
		{
			#region Set Stuff
			this.ParentCollection = ParentCollection;
			this.Layer = Layer;
			
			PrevObjectIndex = -1;
			
			// Teleport set here keeps the first frame's movement out of the collision sweep.
			Teleport = true;
			#endregion
			
			Initialize();
			// OldLocation copies Location after Initialize, so the first rewind returns to the
			// caller-set spawn point.
			OldLocation = Location;
		}
		
		public void Internal_Kill()
        {
        }
		
		public void Internal_PrepareForCollision()
		{
			// Returning to the frame-start position lets the step calls replay the move in equal
			// slices.
			Location = OldLocation;
		}
		
		public void Internal_DoCollisionStepMovement()
		{
			Location += CollisionStepMovement;
		}
		
		public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
			// World-space collision box, rebuilt after each push.
			BoundingBox2D B = new BoundingBox2D(ref CollisionBox, ref Location);
			
			// Skips all tile work when tile collision is off, there is no map, or the bubble sits
			// at its frame-start position.
			if (ParentCollection.CollideWithTileMap && Layer.TileMap != null && Location != OldLocation)
            {
				cTileMap Map = Layer.TileMap;
				cTileSet TS = Map.TileSet;
				int TileWidth = TS.TileWidth, TileHeight = TS.TileHeight;
				
				bool NoTileCollision = false;
				
				while(!NoTileCollision)
                {
					// Integer division maps box edges to tile indices, e.g. with 32-pixel tiles,
					// Y1 = 40 and Y2 = 100 cover rows 1 to 3.
					int FromTileX = (int)B.X1 / TileWidth, FromTileY = (int)B.Y1 / TileHeight;
					int ToTileX = (int)B.X2 / TileWidth, ToTileY = (int)B.Y2 / TileHeight;
					
					if (FromTileX < 0) FromTileX = 0;
					if (FromTileY < 0) FromTileY = 0;
					if (ToTileX >= Map.Width) ToTileX = Map.Width - 1;
					if (ToTileY >= Map.Height) ToTileY = Map.Height - 1;
					// An empty range after clamping means the box is off the map, so resolution
					// stops.
					if (FromTileX > ToTileX || FromTileY > ToTileY) break;

                    // Enough room for one column and one row; the shared Core.TilesToCheck array
                    // is replaced only when too small.
                    int NumPotentialCollisions = (ToTileY - FromTileY + 1) + (ToTileX - FromTileX + 1);
                    
					if (Core.TilesToCheck.Length < NumPotentialCollisions)
                        Core.TilesToCheck = new Point[NumPotentialCollisions];
					int NumTilesToCheck = 0;
					
					#region Add the leading side tiles first, because when checking tile collisions these are more likely to be the tile we're colliding with.
					if (CollisionStepMovement.X > 0)
                    {
						for(int Y = FromTileY; Y <= ToTileY; Y ++)
							Core.TilesToCheck[NumTilesToCheck ++] = new Point(ToTileX, Y);
					}
					else if (CollisionStepMovement.X < 0)
                    {
						for (int Y = FromTileY; Y <= ToTileY; Y++)
							Core.TilesToCheck[NumTilesToCheck ++] = new Point(FromTileX, Y);
					}
					
					// The row loop drops the column already queued by the horizontal pass, so a
					// diagonal move never checks the corner tile twice.
					if (CollisionStepMovement.Y > 0)
                    {
						for (int X = (CollisionStepMovement.X >= 0 ? FromTileX : FromTileX + 1); X <= (CollisionStepMovement.X <= 0 ? ToTileX : ToTileX - 1); X ++)
							Core.TilesToCheck[NumTilesToCheck ++] = new Point(X, ToTileY);
					}
					else if (CollisionStepMovement.Y < 0)
                    {
						for (int X = (CollisionStepMovement.X >= 0 ? FromTileX : FromTileX + 1); X <= (CollisionStepMovement.X <= 0 ? ToTileX : ToTileX - 1); X ++)
							Core.TilesToCheck[NumTilesToCheck ++] = new Point(X, FromTileY);
					}
					#endregion
					
					NoTileCollision = true;

					for(int i = 0; i < NumTilesToCheck && NoTileCollision != false; i ++)
                    {
						int X = Core.TilesToCheck[i].X, Y = Core.TilesToCheck[i].Y;
					
						// Empty cells hold ushort.MaxValue and are passed over.
						if (Map.Map[X, Y].TileID == ushort.MaxValue) continue;

						eTileSolidity Solidity = TS.TileList[Map.Map[X, Y].TileID].Solidity;
						
						if (Solidity == eTileSolidity.Solid)
						{
							// Each distance would move the box back out of the tile face it is
							// crossing, with the sign opposite to travel.
							float Dist_X;
							if (CollisionStepMovement.X > 0)
								Dist_X = -(B.X2 - X * TileWidth);
							else
								Dist_X = (X + 1) * TileWidth - B.X1;
							
							float Dist_Y;
							if (CollisionStepMovement.Y > 0)
								Dist_Y = -(B.Y2 - Y * TileHeight);
							else
								Dist_Y = (Y + 1) * TileHeight - B.Y1;
							
							// Penetration in units of the step; a zero step component forces
							// float.MaxValue so that axis is never chosen.
							float WhenX = CollisionStepMovement.X == 0 ? float.MaxValue : Math.Abs(Dist_X / CollisionStepMovement.X);
							float WhenY = CollisionStepMovement.Y == 0 ? float.MaxValue : Math.Abs(Dist_Y / CollisionStepMovement.Y);
							
							if (CollisionStepMovement.X != 0)
                            {
								// A solid tile stacked behind this one vertically means the face
								// is a wall, so vertical resolution is disabled.
								if (CollisionStepMovement.Y > 0)
                                {
									if (Y - 1 >= 0 && Map.Map[X, Y - 1].TileID != ushort.MaxValue)
                                    {
                                        eTileSolidity TS1 = TS.TileList[Map.Map[X, Y - 1].TileID].Solidity;

                                        if (TS1 == eTileSolidity.Solid)
                                        {
											WhenY = float.MaxValue;
										}
									}
								}
								else if (CollisionStepMovement.Y < 0)
                                {
									if (Y + 1 < Map.Height && Map.Map[X, Y + 1].TileID != ushort.MaxValue)
                                    {
                                        eTileSolidity TS1 = TS.TileList[Map.Map[X, Y + 1].TileID].Solidity;

                                        if (TS1 == eTileSolidity.Solid)
                                        {
											WhenY = float.MaxValue;
										}
									}
								}
							}
							
							if (CollisionStepMovement.Y != 0)
                            {
								// A solid tile beside this one, behind it horizontally, means a
								// floor or ceiling, so horizontal resolution is disabled.
								if (CollisionStepMovement.X > 0)
                                {
									if (X - 1 >= 0 && Map.Map[X - 1, Y].TileID != ushort.MaxValue)
                                    {
                                        eTileSolidity TS1 = TS.TileList[Map.Map[X - 1, Y].TileID].Solidity;

                                        if (TS1 == eTileSolidity.Solid)
                                        {
											WhenX = float.MaxValue;
										}
									}
								}
								else if (CollisionStepMovement.X < 0)
                                {
									if (X + 1 < Map.Width && Map.Map[X + 1, Y].TileID != ushort.MaxValue)
                                    {
                                        eTileSolidity TS1 = TS.TileList[Map.Map[X + 1, Y].TileID].Solidity;

                                        if (TS1 == eTileSolidity.Solid)
                                        {
											WhenX = float.MaxValue;
										}
									}
								}
							}
							
							// Pushes along the axis with the shallower penetration and adds 0.1 of
							// clearance; ties go to Y.
							if (WhenX < WhenY)
								Location.X += Dist_X + (CollisionStepMovement.X > 0 ? -0.1f : 0.1f);
							else
								Location.Y += Dist_Y + (CollisionStepMovement.Y > 0 ? -0.1f : 0.1f);
								
							// The pass ends after one push and the outer loop recomputes the
							// covered tiles from the moved box.
							NoTileCollision = false;
							break;
						}
						else if (Solidity == eTileSolidity.OneWayTop && CollisionStepMovement.Y > 0
							&& Y == ToTileY && B.Y2 - CollisionStepMovement.Y <= Y * TileHeight)
						{
							// X_Temp is where Location.X was when the bottom edge crossed the tile
							// top, traced back along the slice's slope; the bubble lands only if
							// its box at that X overlaps the tile horizontally.
							float X_Temp = Location.X - CollisionStepMovement.X / CollisionStepMovement.Y * (B.Y2 - Y * TileHeight);

							if (X_Temp + CollisionBox.X1 < (X + 1) * TileWidth && X_Temp + CollisionBox.X2 > X * TileWidth)
							{
								// Lands 0.1 above the tile top; the loop guard then stops the
								// pass.
								Location.Y = Y * TileHeight - CollisionBox.Y2 - 0.1f;
								NoTileCollision = false;
							}
						}
					}
					
					// Update the bounding box with the new location.
					B.Set(ref CollisionBox, ref Location);
				}
			}
			
            // Other collections named by the parent test this bubble on the same layer;
            // Internal_Collide is empty, so it does not react.
            if (ParentCollection.CollideWithObjectTypes != null)
            {
                foreach (Type T in ParentCollection.CollideWithObjectTypes)
                    Core.GameObjects.GameObjectCollections[T].CollisionCheckOnLayer(ref this, ObjectIndex, LayerIndex);
            }
        }
		
		public void Internal_Update()
		{
			Update();
		}
		
		public void Internal_LateUpdate()
		{
		}
		
		public void Internal_UpdateWithCollisions()
		{
			OldLocation = Location;
			
			Update();
			
			// Clears Teleport after its one use and aligns the start with the new position.
			if (Teleport)
			{
				Teleport = false;
				OldLocation = Location;
			}
			
			// Displacement per collision slice, or zero when the bubble did not move.
			CollisionStepMovement = Location != OldLocation
				? (Location - OldLocation) / Core.NumberOfCollisionSteps
				: Vector2.Zero;
		}
		
		public void Internal_Draw()
		{
			// Local drawing position for Draw, whose transform uses only the sprite origin and
			// Scale.
			Display.LocalLocation = Location;
			
			Draw();
		}

        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
        }
		#endregion
    }
}
