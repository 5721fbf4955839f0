/*
 * A player shot flies along Direction at 550 pixels per second and can end after a set distance.
 * It trails particles every 0.04 s and, on hitting a solid tile or most objects, bursts into nine
 * particles at CollisionX. Initialize sizes both boxes from the first frame of particle animation
 * 9 and spawns a muzzle flash with three sparks; it reads the first entry of
 * Main.PlayerCollection, so a player must exist. It uses the same rewind-and-step collision cycle
 * as the other bullet types. Collide reads private Die and InvulnerabilityFrameCounter fields by
 * reflection to skip dying targets.
 */
namespace AstroMan{
	using System;
	using System.Reflection;
	using Quail2D;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Graphics;
	
	public struct PlayerBullet:IGameObject<PlayerBullet>{
		/// <summary>
		/// Speed is in pixels per second, and TimeBetweenParticles is in seconds.
		/// </summary>
		private const float Speed=550,TimeBetweenParticles=0.04f;
		/// <summary>
		/// The bullet's own image and boxes come from this animation in ParticleSheet.
		/// </summary>
		private const int ParticleAnimationIndex=9;
		
		#region Required
		private cGameObjectCollection<PlayerBullet> ParentCollection;
		public cLayer Layer;
		
		private int PrevObjectIndex;
		private Vector2 OldLocation;
		public Vector2 CollisionStepMovement;
		
		public bool Destroy,Teleport;
		public Vector2 Location;
		public BoundingBox2D BoundingBox,CollisionBox;
		#endregion Required
		
		/// <summary>
		/// Used for both the bullet's image and its trail; it must be assigned before any bullet is
		/// added.
		/// </summary>
		public static cSpriteSheet ParticleSheet;
		
		/// <summary>
		/// Multiplies Speed on each axis as given, so its length scales the bullet's speed.
		/// </summary>
		public Vector2 Direction;
		public bool HorzFlip;
		/// <summary>
		/// A positive value limits range. Zero or below means unlimited, and -1 marks a range that
		/// ran out, which mirrors the burst's spread.
		/// </summary>
		public float DistanceRemaining;
		
		/// <summary>
		/// X of the bullet's leading edge at impact, where the burst particles appear.
		/// </summary>
		public float CollisionX;
		private float ParticleCreateTime;
		
		public bool HitSomething;
		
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
		
		public void Internal_Initialize(cGameObjectCollection<PlayerBullet> ParentCollection,cLayer Layer){
			this.ParentCollection=ParentCollection;
			this.Layer=Layer;
			
			PrevObjectIndex=-1;
			Teleport=true;
			
			Initialize();
			
			// Taken after Initialize so the spawn point is where the first frame's movement
			// starts.
			OldLocation=Location;
		}
		public void Internal_Kill(){}
		public void Internal_PrepareForCollision(){
			Location=OldLocation;
		}
		public void Internal_DoCollisionStepMovement(){
			Location+=CollisionStepMovement;
		}
		
		/// <summary>
		/// Pushes the box out of solid tiles and lands it on one-way tops by rescanning the leading
		/// edges after every push, then passes this bullet by ref to each listed collision type.
		/// </summary>
		public void Internal_CheckForCollisions(int ObjectIndex,int LayerIndex){
			BoundingBox2D BoundingBox=new BoundingBox2D(ref CollisionBox,ref Location);
			
			if(ParentCollection.CollideWithTileMap&&Layer.TileMap!=null&&Location!=OldLocation){
				cTileMap TileMap=Layer.TileMap;
				cTileSet TileSet=TileMap.TileSet;
				int TileWidth=TileSet.TileWidth,TileHeight=TileSet.TileHeight;
				
				bool DoneCollidingWithTheseTiles=false;
				
				while(!DoneCollidingWithTheseTiles){
					// Tile indices of the box corners, clamped to the map below; the loop stops if
					// the box is fully off the map.
					int Left=(int)BoundingBox.X1/TileWidth,Top=(int)BoundingBox.Y1/TileHeight;
					int Right=(int)BoundingBox.X2/TileWidth,Bottom=(int)BoundingBox.Y2/TileHeight;
					
					if(Left<0)Left=0;
					if(Top<0)Top=0;
					if(Right>=TileMap.Width)Right=TileMap.Width-1;
					if(Bottom>=TileMap.Height)Bottom=TileMap.Height-1;
					if(Left>Right||Top>Bottom)break;
					
					int Tiles=(Bottom-Top+1)+(Right-Left+1);
					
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
						for(int i=(CollisionStepMovement.X>=0?Left:Left+1);i<=(CollisionStepMovement.X<=0?Right:Right-1);i++)
							Core.TilesToCheck[TilesToCheck++]=new Point(i,Bottom);
					}else if(CollisionStepMovement.Y<0){
						for(int i=(CollisionStepMovement.X>=0?Left:Left+1);i<=(CollisionStepMovement.X<=0?Right:Right-1);i++)
							Core.TilesToCheck[TilesToCheck++]=new Point(i,Top);
					}
					
					DoneCollidingWithTheseTiles=true;
					for(int i=0;i<TilesToCheck&&(DoneCollidingWithTheseTiles!=false);i++){
						int x=Core.TilesToCheck[i].X,y=Core.TilesToCheck[i].Y;
						
						if(TileMap.Map[x,y].TileID!=UInt16.MaxValue){
							eTileSolidity Solidity=TileSet.TileList[TileMap.Map[x,y].TileID].Solidity;
							if(Solidity==eTileSolidity.Solid){
								float RequiredX,RequiredY;
								
								//Based on the solidity of the tile we're going to set the game object to colide with
								//the tile one way or the other...
								if(CollisionStepMovement.X>0){
									RequiredX=-(BoundingBox.X2-(x*TileWidth));
								}else{
									RequiredX=((x+1)*TileWidth)-BoundingBox.X1;
								}
								if(CollisionStepMovement.Y>0){
									RequiredY=-(BoundingBox.Y2-(y*TileHeight));
								}else{
									RequiredY=((y+1)*TileHeight)-BoundingBox.Y1;
								}
								
								// Time to undo the overlap on each axis, in step lengths. The
								// smaller one picks the push axis after buried faces are ruled out
								// below.
								float Time2Colide=CollisionStepMovement.X==0?float.MaxValue:Math.Abs(RequiredX/CollisionStepMovement.X);
								float Time2Colide2=CollisionStepMovement.Y==0?float.MaxValue:Math.Abs(RequiredY/CollisionStepMovement.Y);
								
								//Hacks for left/right collisions and up/down colisions...
								//Without these, the game object may check the contacts and think it's hit the ground!
								if(CollisionStepMovement.X!=0){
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
								
								// Pushes with a 0.1-pixel gap and restarts the scan from the moved
								// box.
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
								// The X where the box bottom crossed the one-way tile's top, found
								// from the step's slope; the snap applies only if the box
								// overlapped the tile there.
								float x2=Location.X-((CollisionStepMovement.X/CollisionStepMovement.Y)*(BoundingBox.Y2-(y*TileHeight)));
								
								if(x2+CollisionBox.X1<(x+1)*TileWidth&&x2+CollisionBox.X2>x*TileWidth){
									Location.Y=(y*TileHeight)-CollisionBox.Y2-0.1f;
									DoneCollidingWithTheseTiles=false;
								}
							}
						}
					}
					
					BoundingBox.Set(ref CollisionBox,ref Location);
				}
			}
			
			if(ParentCollection.CollideWithObjectTypes!=null)
				foreach(Type t in ParentCollection.CollideWithObjectTypes)
					Core.GameObjects.GameObjectCollections[t].CollisionCheckOnLayer<PlayerBullet>(ref this,ObjectIndex,LayerIndex);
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
			
			// Zero when the bullet did not move, so the collision steps leave it in place.
			CollisionStepMovement=Location!=OldLocation?(
				(Location-OldLocation)/Core.NumberOfCollisionSteps
			):Vector2.Zero;
		}
		public void Internal_Draw(){
			Display.LocalLocation=Location;
			Draw();
		}
		
		public void Internal_Collide<U>(ref U GameObject,int ObjectIndex) where U:struct,IGameObject<U>{
			Collide<U>(ref GameObject,ObjectIndex);
		}
		#endregion Required
		
					void Initialize(){
			// Sprite section for the first frame of the bullet animation; it sets the size of both
			// boxes.
			cSpriteSection SpriteSection=ParticleSheet.SpriteSectionList[ParticleSheet.SpriteAnimationList[ParticleAnimationIndex].AnimationFrameList[0].SpriteSectionIndex];
			
			float OriginX=SpriteSection.Origin.X,OriginY=SpriteSection.Origin.Y;
			
			// Flipping measures the origin from the other side. For example, with width 20 and
			// origin X 5, X1 is -5 and X2 is 15; flipped, they are -15 and 5.
			float X1=-(this.HorzFlip?SpriteSection.SourceRect.Width-OriginX:OriginX);
			float Y1=-(OriginY);
			float X2=X1+SpriteSection.SourceRect.Width;
			float Y2=Y1+SpriteSection.SourceRect.Height;
			
			BoundingBox=new BoundingBox2D(X1,Y1,X2,Y2);
			// The collision box equals the drawn bounds.
			CollisionBox=BoundingBox;
			
			PlayerBulletFlash Flash=default(PlayerBulletFlash);
			Flash.InitialParticleLifeTime=0.125f;
			// The flash sits 30 pixels along the player's MoveDir plus 14 along Direction.X from
			// the spawn point.
			Flash.Location=new Vector2(
				Location.X+Main.PlayerCollection.GameObjectsList[0].MoveDir*30+Direction.X*14,
				Location.Y
			);
			
			Core.GameObjects.AddGameObject(ref Flash,Layer);
			
			for(int i=0;i<3;i++){
				// Three sparks in 60-degree sectors starting from 90 degrees, each with a random
				// 0-59 degree offset, turning one way or the other with the player's facing.
				float Rads=MathHelper.ToRadians(90+(Main.PlayerCollection.GameObjectsList[0].FacingRight?-1:1)*(60*i+Core.RandomNumberGenerator.Next(60)));
				
				PlayerBulletFlash Flash2=default(PlayerBulletFlash);
				Flash2.InitialParticleLifeTime=0.25f;
				Flash2.Location=Flash.Location;
				Flash2.Direction=new Vector2((float)Math.Cos(Rads),(float)Math.Sin(Rads));
				
				Core.GameObjects.AddGameObject(ref Flash2,Layer);
			}
		}
					void Update(){
			// This frame's displacement, not a speed.
			Vector2 Speed=new Vector2(Direction.X*PlayerBullet.Speed*Core.TimeElapsed,Direction.Y*PlayerBullet.Speed*Core.TimeElapsed);
			
			if(DistanceRemaining>0){
				// Subtracts the distance covered. On crossing zero it marks a hit at the leading
				// edge and sets -1, so this block never runs again.
				DistanceRemaining-=Speed.Length();
				if(DistanceRemaining<=0){
					DistanceRemaining=-1;
					HitSomething=true;
					
					CollisionX=Location.X+(HorzFlip?CollisionBox.X1:CollisionBox.X2);
				}
			}
			
			Location+=Speed;
			
			ParticleCreateTime+=Core.TimeElapsed;
			
			// At most one particle per full 0.04 s, with the remainder carried over. Each is
			// placed back along Direction by 192 times the leftover time, with a vertical jitter
			// of -2 to 1.9 pixels.
			while(ParticleCreateTime>PlayerBullet.TimeBetweenParticles){
				PlayerBulletParticle Particle=default(PlayerBulletParticle);
				// Trail particles record the collection's current UpdateIndex; the burst particles
				// below use -1 instead.
				Particle.BulletIndex=Main.PlayerBulletCollection.UpdateIndex;
				Particle.ParticleAnimationIndex=10+Core.RandomNumberGenerator.Next(3);
				Particle.InitialParticleLifeTime=0.25f+(float)(Core.RandomNumberGenerator.NextDouble()*(0.5f/2.0f));
				Particle.Direction=this.Direction;
				
				Particle.Location=new Vector2(
					Location.X-this.Direction.X*192*ParticleCreateTime,
					Location.Y+(Core.RandomNumberGenerator.Next(-20,20)/10f)
				);
				
				Core.GameObjects.AddGameObject(ref Particle,Layer);
				
				ParticleCreateTime-=PlayerBullet.TimeBetweenParticles;
			}
			
			if(HitSomething){
				Destroy=true;
				
				for(int i=0;i<9;i++){
					// Nine 20-degree sectors span half a circle from 90 degrees. The sign flips
					// for negative Direction.X and for a range expiry (-1). For example, with
					// Direction.X>0 and a wall hit, the angles run from 90 to 269 degrees.
					float Radians=MathHelper.ToRadians(90+(Direction.X<0?-1:1)*(DistanceRemaining==-1?-1:1)*(20*i+Core.RandomNumberGenerator.Next(20)));
					Vector2 Speed2=new Vector2((float)Math.Cos(Radians),(float)Math.Sin(Radians));
					
					PlayerBulletParticle Particle=default(PlayerBulletParticle);
					Particle.BulletIndex=-1;
					Particle.ParticleAnimationIndex=10+Core.RandomNumberGenerator.Next(3);
					// Burst lifetime is 0.15 s to 0.2 s.
					Particle.InitialParticleLifeTime=0.15f+(float)(Core.RandomNumberGenerator.NextDouble()*(0.1f/2.0f));
					Particle.Direction=Speed2;
					Particle.Location=new Vector2(CollisionX,Location.Y);
					
					Core.GameObjects.AddGameObject(ref Particle,Layer);
				}
			}else{
				// Tests the collision box against solid tiles; on a hit, the burst follows on the
				// next Update.
				if(Layer.AreOverlappedTilesSolid(
					Location.X+CollisionBox.X1,Location.Y+CollisionBox.Y1,
					Location.X+CollisionBox.X2,Location.Y+CollisionBox.Y2,false
				)){
					HitSomething=true;
					
					CollisionX=Location.X+(HorzFlip?CollisionBox.X1:CollisionBox.X2);
				}
			}
		}
					void LateUpdate(){
			if(Helper.IsOffScreen(Layer,ref Location,ref BoundingBox,50))Destroy=true;
		}
		
		/// <summary>
		/// Public, so other objects can end the bullet. Zeroing CollisionStepMovement stops it from
		/// moving during the remaining collision steps.
		/// </summary>
		public void Hit(){
			HitSomething=true;
			
			CollisionX=Location.X+(HorzFlip?CollisionBox.X1:CollisionBox.X2);
			CollisionStepMovement=Vector2.Zero;
		}
		
					void Collide<U>(ref U GameObject,int ObjectIndex) where U:struct,IGameObject<U>{
			if(HitSomething)return;
			
			// Reflection on the target's private fields; types without both fields skip the dying
			// check.
			FieldInfo Die=typeof(U).GetField("Die",BindingFlags.NonPublic|BindingFlags.Instance);
			FieldInfo IFC=typeof(U).GetField("InvulnerabilityFrameCounter",BindingFlags.NonPublic|BindingFlags.Instance);
			
			// A target whose Die is set is ignored unless its InvulnerabilityFrameCounter is
			// exactly 2.
			if(Die!=null&&IFC!=null&&(bool)Die.GetValue(GameObject)&&((int)IFC.GetValue(GameObject))!=2)return;
			// Lamprey and LiftPowerSwitch never stop the bullet.
			if(typeof(U)!=typeof(Lamprey)&&typeof(U)!=typeof(LiftPowerSwitch))Hit();
		}
		private void Draw(){
			cSpriteSection SpriteSection=ParticleSheet.SpriteSectionList[ParticleSheet.SpriteAnimationList[ParticleAnimationIndex].AnimationFrameList[0].SpriteSectionIndex];
			// Draws the first frame of the animation with its origin at Location, mirrored when
			// HorzFlip is set.
			Display.DrawQuad(cTransform.Default.Move(-SpriteSection.Origin),HorzFlip,false,ParticleSheet.SheetTexture,SpriteSection.SourceRect);
		}
	}
}
