/*
 * A bubble projectile drifts sideways at a fixed speed while its downward speed grows to a cap. It
 * drops trail particles at a fixed interval and bursts into nine particles with a pop sound once
 * it touches solid tiles or a Player. The Internal_ methods are built for a per-frame cycle.
 * Internal_UpdateWithCollisions saves OldLocation, runs Update and splits the frame's displacement
 * into CollisionStepMovement. Internal_PrepareForCollision rewinds to OldLocation,
 * Internal_DoCollisionStepMovement advances one step, and Internal_CheckForCollisions pushes the
 * box out of tiles and dispatches object collisions. A hit only sets HitSomething, and the burst
 * and Destroy follow on the next Update.
 */
namespace AstroMan
{
	using System;
	using Quail2D;
	using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
	
	public struct JumboFloaterBullet:IGameObject<JumboFloaterBullet>{
		/// <summary>
		/// Shared by every bullet and read by Sprite.Init in Initialize, so it must be assigned
		/// before the first bullet is added.
		/// </summary>
		public static cSpriteSheet BulletSheet;
		private cSprite Sprite;
		public bool MovingLeft;
		
		/// <summary>
		/// Speeds are in pixels per second and the acceleration in pixels per second squared.
		/// Starting from zero, VerticalSpeed reaches the 500 cap after one second of falling.
		/// </summary>
		const float HorizontalSpeed = 150, MaxVerticalSpeed = 500, VerticalAccelerationRate = 500,
			TimeBetweenParticles = 0.1f;
		
		/// <summary>
		/// Starts at zero for a default struct, so a new bullet begins by moving purely sideways.
		/// </summary>
		private float VerticalSpeed;
		
		/// <summary>
		/// Set either by the tile test at the end of Update or by Collide. It is acted on at the
		/// start of the following Update's hit branch.
		/// </summary>
		private bool HitSomething;
		private float ParticleCreateTime;
		
		#region Required
		private cGameObjectCollection<JumboFloaterBullet> ParentCollection;
		public cLayer Layer;
		
		private int PrevObjectIndex;
		/// <summary>
		/// Position at the start of the frame; collision stepping rewinds to it and then replays
		/// the movement in steps.
		/// </summary>
		private Vector2 OldLocation;
		public Vector2 CollisionStepMovement;
		
		public bool Destroy,Teleport;
		public Vector2 Location;
		public BoundingBox2D BoundingBox,CollisionBox;
		#endregion Required
		
					void Initialize(){
			// A 50x50 box centred on Location.
			CollisionBox=new BoundingBox2D(-25,-25,25,25);
			
			Sprite.Init(BulletSheet);
			Sprite.RunAnimation(3);
		}
					void Update(){
			// VertSpeed is captured before the acceleration below, so this frame's movement and
			// its particles use the same speed.
			float HorzSpeed=(MovingLeft?-1:1)*HorizontalSpeed;
			float VertSpeed=VerticalSpeed;
			
			Location.X+=HorzSpeed*Core.TimeElapsed;
			Location.Y+=VertSpeed*Core.TimeElapsed;
			
			// At 60 fps (TimeElapsed about 0.0167) each frame adds about 8.3 until Math.Min clamps
			// it at 500.
			VerticalSpeed=Math.Min(VerticalSpeed+VerticalAccelerationRate*Core.TimeElapsed,MaxVerticalSpeed);
			
			ParticleCreateTime+=Core.TimeElapsed;
			
			// Emits one particle per full 0.1 s accumulated. A 0.25 s frame emits two and carries
			// 0.05 s over; the comparison is strict, so exactly 0.1 s emits nothing yet.
			while(ParticleCreateTime>TimeBetweenParticles){
				JumboFloaterBulletParticle Particle=default(JumboFloaterBulletParticle);
				Particle.ParticleAnimationIndex=25+Core.RandomNumberGenerator.Next(2);
				Particle.Speed=new Vector2(HorzSpeed,VertSpeed);
				// Lifetime falls from 2 s at rest to 0.5 s at full fall speed. For example,
				// VertSpeed 250 gives 2 - 0.5 * 1.5 = 1.25 s.
				Particle.InitialParticleLifeTime=2f-(VertSpeed/MaxVerticalSpeed)*1.5f;
				
				// Steps the spawn point back along this frame's path by the leftover time, so
				// several particles from one long frame line up along the trajectory.
				// Next(-200,200)/10f then adds jitter of -20 to 19.9 pixels on each axis.
				Particle.Location=new Vector2(
					Location.X-HorzSpeed*ParticleCreateTime+Core.RandomNumberGenerator.Next(-200,200)/10f,
					Location.Y-VertSpeed*ParticleCreateTime+Core.RandomNumberGenerator.Next(-200,200)/10f
				);
				
				Core.GameObjects.AddGameObject(ref Particle,Layer);
				
				ParticleCreateTime-=TimeBetweenParticles;
			}
			
			// The bullet has already moved this frame; the burst is spawned from the new position
			// and Destroy is set for removal.
			if(HitSomething){
				Destroy=true;
				
				for(int i=0;i<9;i++){
					// Nine 40-degree sectors cover the full circle, each with a random 0-39 degree
					// offset. For example, i=2 gives an angle between 80 and 119 degrees.
					float Radians=MathHelper.ToRadians((float)(40*i+Core.RandomNumberGenerator.Next(40)));
					Vector2 Speed=new Vector2((float)Math.Cos(Radians),(float)Math.Sin(Radians));
					
					JumboFloaterBulletParticle Particle=default(JumboFloaterBulletParticle);
					Particle.StraightShot=true;
					Particle.ParticleAnimationIndex=25+Core.RandomNumberGenerator.Next(2);
					// NextDouble()*0.15 gives a lifetime between 0.15 s and 0.3 s.
					Particle.InitialParticleLifeTime=0.15f+(float)(Core.RandomNumberGenerator.NextDouble()*(0.30f/2));
					Particle.Speed=Speed*250f;
					// Each burst particle starts 35 pixels out from the centre and moves outward
					// at 250 pixels per second.
					Particle.Location=Location+Speed*35f;
					
					Core.GameObjects.AddGameObject(ref Particle,Layer);
				}
				
				Main.SoundEffects.Play(Main.SoundEffects.JumboFloaterBubblePop);
			}else{
				// Tests the collision box in world coordinates. A solid result marks the hit, and
				// the burst waits for the next frame.
				if(Layer.AreOverlappedTilesSolid(
					Location.X+CollisionBox.X1,Location.Y+CollisionBox.Y1,
					Location.X+CollisionBox.X2,Location.Y+CollisionBox.Y2,true
				))HitSomething=true;
			}
			
			Sprite.Update();
			// Refreshes BoundingBox from the current sprite frame; LateUpdate's off-screen test
			// depends on it.
			Sprite.SetBoundingBox(ref BoundingBox);
		}
					void LateUpdate(){
			// Removes the bullet once it is more than the 50-pixel margin off screen.
			if(Helper.IsOffScreen(Layer,ref Location,ref BoundingBox,50))Destroy=true;
		}
		
					void Collide<U>(ref U GameObject,int ObjectIndex) where U:struct,IGameObject<U>{
			// Once hit, further contacts in the same frame are ignored.
			if(HitSomething)return;
			
			// Only a Player triggers the pop; every other object type passes through.
			if(typeof(U)==typeof(Player)){
				HitSomething=true;
			}
		}
					void Draw(){
			Sprite.Draw();
		}
		
		#region Required
		public int Internal_GetPrevObjectIndex(){
			return this.PrevObjectIndex;
		}
		public void Internal_SetPrevObjectIndex(int PrevObjectIndex){
			this.PrevObjectIndex=PrevObjectIndex;
		}
		
		public bool Internal_GetDestroy(){
			return Destroy;
		}
		public bool Internal_GetTeleport(){
			return Teleport;
		}
		public void Internal_GetLocation(out Vector2 Location){
			Location=this.Location;
		}
		public void Internal_GetBoundingBox(out BoundingBox2D BoundingBox){
			BoundingBox=this.BoundingBox;
		}
		public void Internal_GetCollisionBox(out BoundingBox2D CollisionBox){
			CollisionBox=this.CollisionBox;
		}
		
		public cGameObjectCollectionBase Internal_GetParentCollection(){
			return ParentCollection;
		}
		
		public void Internal_Initialize(cGameObjectCollection<JumboFloaterBullet> ParentCollection,cLayer Layer){
			this.ParentCollection=ParentCollection;
			this.Layer=Layer;
			
			PrevObjectIndex=-1;
			// Teleport makes the first Internal_UpdateWithCollisions reset OldLocation, so the
			// spawn is not swept as movement from a default position.
			Teleport=true;
			
			Initialize();
			
			// Set after Initialize, so the spawn location counts as the starting point.
			OldLocation=Location;
		}
		public void Internal_Kill(){}
		public void Internal_PrepareForCollision(){
			Location=OldLocation;
		}
		public void Internal_DoCollisionStepMovement(){
			Location+=CollisionStepMovement;
		}
		
		public void Internal_CheckForCollisions(int ObjectIndex,int LayerIndex){
			BoundingBox2D BoundingBox=new BoundingBox2D(ref CollisionBox,ref Location);
			
			// Tile resolution is skipped when the tile collision flag is off, the layer has no
			// map, or the bullet has not moved since OldLocation.
			if(ParentCollection.CollideWithTileMap&&Layer.TileMap!=null&&Location!=OldLocation){
				cTileMap TileMap=Layer.TileMap;
				cTileSet TileSet=TileMap.TileSet;
				int TileWidth=TileSet.TileWidth,TileHeight=TileSet.TileHeight;
				
				bool DoneCollidingWithTheseTiles=false;
				
				while(!DoneCollidingWithTheseTiles){
					// Converts the box to tile indices by integer division. The clamps below keep
					// indices inside the map.
					int Left=(int)BoundingBox.X1/TileWidth,Top=(int)BoundingBox.Y1/TileHeight;
					int Right=(int)BoundingBox.X2/TileWidth,Bottom=(int)BoundingBox.Y2/TileHeight;
					
					if(Left<0)Left=0;
					if(Top<0)Top=0;
					if(Right>=TileMap.Width)Right=TileMap.Width-1;
					if(Bottom>=TileMap.Height)Bottom=TileMap.Height-1;
					// The box lies entirely outside the map, so there is nothing to test.
					if(Left>Right||Top>Bottom)break;
					
					// Room for one column plus one row of tiles, the leading edges. For example, a
					// box over columns 2-4 and rows 5-6 needs 2 + 3 = 5 slots.
					int Tiles=(Bottom-Top+1)+(Right-Left+1);
					
					// The shared Core buffer only grows, and it is reused by every object.
					if(Core.TilesToCheck.Length<Tiles)Core.TilesToCheck=new Point[Tiles];
					int TilesToCheck=0;
					
					if(CollisionStepMovement.X>0){
						for(int i=Top;i<=Bottom;i++)
							Core.TilesToCheck[TilesToCheck++]=new Point(Right,i);
					}else if(CollisionStepMovement.X<0){
						for(int i=Top;i<=Bottom;i++)
							Core.TilesToCheck[TilesToCheck++]=new Point(Left,i);
					}
					if(CollisionStepMovement.Y>0){
						// When moving diagonally, the row range skips the corner tile that the
						// column loop already added.
						for(int i=(CollisionStepMovement.X>=0?Left:Left+1);i<=(CollisionStepMovement.X<=0?Right:Right-1);i++)
							Core.TilesToCheck[TilesToCheck++]=new Point(i,Bottom);
					}else if(CollisionStepMovement.Y<0){
						for(int i=(CollisionStepMovement.X>=0?Left:Left+1);i<=(CollisionStepMovement.X<=0?Right:Right-1);i++)
							Core.TilesToCheck[TilesToCheck++]=new Point(i,Top);
					}
					
					DoneCollidingWithTheseTiles=true;
					for(int i=0;i<TilesToCheck&&(DoneCollidingWithTheseTiles!=false);i++){
						int x=Core.TilesToCheck[i].X,y=Core.TilesToCheck[i].Y;
						
						// UInt16.MaxValue marks an empty cell.
						if(TileMap.Map[x,y].TileID!=UInt16.MaxValue){
							eTileSolidity Solidity=TileSet.TileList[TileMap.Map[x,y].TileID].Solidity;
							if(Solidity==eTileSolidity.Solid){
								float RequiredX,RequiredY;
								
								//Based on the solidity of the tile we're going to set the game object to colide with
								//the tile one way or the other...
								if(CollisionStepMovement.X>0){
									// The signed distance that moves the box back out of the tile.
									// With tile x=3, width 16 and X2=50, this gives -(50-48) = -2.
									RequiredX=-(BoundingBox.X2-(x*TileWidth));
								}else{
									RequiredX=((x+1)*TileWidth)-BoundingBox.X1;
								}
								if(CollisionStepMovement.Y>0){
									RequiredY=-(BoundingBox.Y2-(y*TileHeight));
								}else{
									RequiredY=((y+1)*TileHeight)-BoundingBox.Y1;
								}
								
								// The overlap expressed in step lengths. The axis with the smaller
								// value is taken as the side the box entered through;
								// float.MaxValue rules out an axis with no movement.
								float Time2Colide=CollisionStepMovement.X==0?float.MaxValue:Math.Abs(RequiredX/CollisionStepMovement.X);
								float Time2Colide2=CollisionStepMovement.Y==0?float.MaxValue:Math.Abs(RequiredY/CollisionStepMovement.Y);
								
								//Hacks for left/right collisions and up/down colisions...
								//Without these, the game object may check the contacts and think it's hit the ground!
								if(CollisionStepMovement.X!=0){
									// When moving down, a solid tile directly above this one means
									// its top is buried, so a vertical push is ruled out and the
									// contact is treated as a wall.
									if(CollisionStepMovement.Y>0){
										if((y-1)>=0&&TileMap.Map[x,y-1].TileID!=UInt16.MaxValue){
											eTileSolidity Solid=TileSet.TileList[TileMap.Map[x,y-1].TileID].Solidity;
											if(Solid==eTileSolidity.Solid){
												Time2Colide2=float.MaxValue;
											}
										}
									}else if(CollisionStepMovement.Y<0){
										if((y+1)<TileMap.Height&&TileMap.Map[x,y+1].TileID!=UInt16.MaxValue){
											eTileSolidity Solid=TileSet.TileList[TileMap.Map[x,y+1].TileID].Solidity;
											if(Solid==eTileSolidity.Solid){
												Time2Colide2=float.MaxValue;
											}
										}
									}
								}
								if(CollisionStepMovement.Y!=0){
									// In the same way, a solid neighbour on the side the box came
									// from means this tile's side face is buried, so a horizontal
									// push is ruled out.
									if(CollisionStepMovement.X>0){
										if((x-1)>=0&&TileMap.Map[x-1,y].TileID!=UInt16.MaxValue){
											eTileSolidity Solid=TileSet.TileList[TileMap.Map[x-1,y].TileID].Solidity;
											if(Solid==eTileSolidity.Solid){
												Time2Colide=float.MaxValue;
											}
										}
									}else if(CollisionStepMovement.X<0){
										if((x+1)<TileMap.Width&&TileMap.Map[x+1,y].TileID!=UInt16.MaxValue){
											eTileSolidity Solid=TileSet.TileList[TileMap.Map[x+1,y].TileID].Solidity;
											if(Solid==eTileSolidity.Solid){
												Time2Colide=float.MaxValue;
											}
										}
									}
								}
								
								// The extra 0.1 leaves a gap so the box no longer overlaps the
								// tile edge. The break then rebuilds the tile list from the new
								// position.
								if(Time2Colide<Time2Colide2)Location.X+=RequiredX+(CollisionStepMovement.X>0?-0.1f:0.1f);
								else Location.Y+=RequiredY+(CollisionStepMovement.Y>0?-0.1f:0.1f);
								DoneCollidingWithTheseTiles=false;
								break;
							}else if(
								Solidity==eTileSolidity.OneWayTop&&
								!(CollisionStepMovement.Y<=0)&&
								y==Bottom&&
								!(BoundingBox.Y2-CollisionStepMovement.Y>y*TileHeight)
							){
								// One-way tiles only stop downward movement in the bottom row,
								// when the box bottom had not passed the tile top before this
								// step. x2 estimates X at the moment of crossing from the step's
								// slope, and the snap applies only if that X overlapped the tile.
								float x2=Location.X-((CollisionStepMovement.X/CollisionStepMovement.Y)*(BoundingBox.Y2-(y*TileHeight)));
								
								if(x2+CollisionBox.X1<(x+1)*TileWidth&&x2+CollisionBox.X2>x*TileWidth){
									Location.Y=(y*TileHeight)-CollisionBox.Y2-0.1f;
									DoneCollidingWithTheseTiles=false;
								}
							}
						}
					}
					
					// Recomputes the box after any push so the next pass scans the right tiles.
					BoundingBox.Set(ref CollisionBox,ref Location);
				}
			}
			
			// Object collisions run after tile resolution. Each listed type's collection checks
			// this bullet by ref, so Collide can change it in place.
			if(ParentCollection.CollideWithObjectTypes!=null)
				foreach(Type t in ParentCollection.CollideWithObjectTypes)
					Core.GameObjects.GameObjectCollections[t].CollisionCheckOnLayer<JumboFloaterBullet>(ref this,ObjectIndex,LayerIndex);
		}
		public void Internal_Update(){
			Update();
		}
		public void Internal_LateUpdate(){
			LateUpdate();
		}
		public void Internal_UpdateWithCollisions(){
			OldLocation=Location;
			
			Update();
			
			if(Teleport){
				Teleport=false;
				OldLocation=Location;
			}
			
			// The frame's displacement divided into equal steps. For example, a move of (10,4)
			// over 2 steps gives (5,2) per step.
			CollisionStepMovement=Location!=OldLocation?(
				(Location-OldLocation)/Core.NumberOfCollisionSteps
			):Vector2.Zero;
		}
		public void Internal_Draw(){
			// Draw positions relative to Display.LocalLocation, so it is set first.
			Display.LocalLocation=Location;
			Draw();
		}
		
		public void Internal_Collide<U>(ref U GameObject,int ObjectIndex) where U:struct,IGameObject<U>{
			Collide<U>(ref GameObject,ObjectIndex);
		}
		#endregion Required
	}
}
