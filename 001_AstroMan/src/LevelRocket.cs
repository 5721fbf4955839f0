/*
 * Runs a level rocket that descends to TargetY, opens its door and deploys an invisible lift
 * platform, waits, then retracts the lift and flies off upward. CurrentAction is the state
 * machine: its setter runs each state's entry work, and Update moves the rocket and advances
 * states as the door timer and position change. Each frame the engine saves OldLocation, calls
 * Update, and splits the movement into per-step collision moves. Those moves are resolved against
 * solid and one-way tiles before drawing. Update also spawns thrust and dust particles at fixed
 * intervals and sets the looping thrust sound's volume, while Kill releases that sound.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Quail2D;
using Microsoft.Xna.Framework;

namespace AstroMan
{
	/// <summary>
	/// A value type implementing the engine's game-object contract; the Internal_ members are the
	/// contract's entry points and forward to the private Initialize, Update, Draw and Kill.
	/// </summary>
	public struct LevelRocket : Quail2D.IGameObject<LevelRocket>
	{
		#region Constants

		/// <summary>
		/// Units per second, because Update multiplies it by Core.TimeElapsed; it is the full speed
		/// used until the rocket is within FalloffDistance of TargetY.
		/// </summary>
		private const float ThrustSpeed = 240;
		/// <summary>
		/// Height above TargetY within which the speed is eased down and, while landing, the thrust
		/// volume fades.
		/// </summary>
		private const float FalloffDistance = 192;
		/// <summary>
		/// Seconds the door takes to open when the lift deploys; retracting uses 1.5 times this.
		/// </summary>
		private const float DoorOpenLength = 0.75f;
		/// <summary>
		/// The door origin moves between DoorStartY (closed) and DoorStartY - DoorOpenOffsetY
		/// (open).
		/// </summary>
		private const float DoorStartY = -80f;
		private const float DoorOpenOffsetY = 100f;

		/// <summary>
		/// Emission intervals in seconds: 0.005 gives about 200 thrust particles per second, and
		/// 0.010 about 100 dust particles.
		/// </summary>
		private const float TimeBetweenThrustParticles = 0.005f;
		private const float TimeBetweenThrustSecondaryParticles = 0.010f;

		#endregion

		#region Variables

		private cGameObjectCollection<LevelRocket> ParentCollection;
		public cLayer Layer;
		/// <summary>
		/// Set to -1 on initialization and otherwise only stored and returned for the engine.
		/// </summary>
		private Int32 PrevObjectIndex;
		/// <summary>
		/// Location at the start of the frame; used to replay movement in collision steps and to
		/// give particles the rocket's own vertical speed.
		/// </summary>
		private Vector2 OldLocation;

		/// <summary>
		/// One collision step's share of this frame's movement, for example a 12-unit move with 4
		/// steps gives 3 per step.
		/// </summary>
		public Vector2 CollisionStepMovement;
		public Boolean Destroy;
		/// <summary>
		/// True right after initialization so the first update does not sweep the collision box
		/// from an earlier position.
		/// </summary>
		public Boolean Teleport;

		public Vector2 Location;
		/// <summary>
		/// Rebuilt every Update as the union of the visible sprite boxes.
		/// </summary>
		public BoundingBox2D BoundingBox;
		/// <summary>
		/// Relative to Location: the rocket's foot is at Location.Y and the box reaches 98 above
		/// it.
		/// </summary>
		public BoundingBox2D CollisionBox;

		#region Textures

		public static cSpriteSheet RocketBaseSheet;
		public static cSpriteSheet RocketPartsSheet;
		public static cSpriteSheet PlayerSheet;

		#endregion

		#region Sprites

		private cSprite BaseSprite;
		private cSprite NoseSprite;
		private cSprite InteriorSprite;
		private cSprite DoorSprite;
		private cSprite LiftBaseSprite;
		private cSprite LeftThrusterSprite;
		private cSprite RightThrusterSprite;
		private cSprite LeftGunPodSprite;
		private cSprite RightGunPodSprite;
		private cSprite PlayerSprite;

		#endregion

		#region Lift

		/// <summary>
		/// Backing field; assign through CurrentAction so the state's entry actions run.
		/// </summary>
		private eLevelRocketAction fCurrentAction;
		/// <summary>
		/// Landing height; the rocket is clamped so it never moves below this Y.
		/// </summary>
		public Single TargetY;
		/// <summary>
		/// Chooses the flow: true drops the player off and then leaves, false waits for the player
		/// to board and then ends the level.
		/// </summary>
		public Boolean PlayerStartsOnBoard;
		private Single Speed;
		/// <summary>
		/// Countdown in seconds; reaching zero ends DeployLift (becomes Landed) or RetractLift
		/// (becomes TakingOff).
		/// </summary>
		private Single DoorOpenTime;
		/// <summary>
		/// Time accumulators carrying leftover time between frames so emission rates do not depend
		/// on frame rate.
		/// </summary>
		private Single ThrustParticleTime;
		private Single ThrustSecondaryParticleTime;
		/// <summary>
		/// Index returned by AddGameObject for the lift platform, used later to find and destroy
		/// it.
		/// </summary>
		private Int32 LiftPlatformIndex;
		private Boolean PlayerOnBoard;
		private SoundEffectInstance ThrustSound;
		/// <summary>
		/// Seconds since entering Landing or TakingOff, used to ramp the sound in over 1.5 seconds.
		/// </summary>
		private Single ThrustTime;

		#endregion

		#endregion

		#region Quail2D.IGameObject methods

		public Int32 Internal_GetPrevObjectIndex() { return this.PrevObjectIndex; }
		public void Internal_SetPrevObjectIndex( Int32 PrevObjectIndex ) { this.PrevObjectIndex = PrevObjectIndex; }
		public Boolean Internal_GetDestroy() { return this.Destroy; }
		public Boolean Internal_GetTeleport() { return this.Teleport; }
		public void Internal_GetLocation( out Vector2 Location ) { Location = this.Location; }
		public void Internal_GetBoundingBox( out BoundingBox2D BoundingBox ) { BoundingBox = this.BoundingBox; }
		public void Internal_GetCollisionBox( out BoundingBox2D CollisionBox ) { CollisionBox = this.CollisionBox; }
		public cGameObjectCollectionBase Internal_GetParentCollection() { return this.ParentCollection; }
		/// <summary>
		/// Teleport is set before Initialize, and OldLocation is copied after it, so the first
		/// frame shows no movement.
		/// </summary>
		public void Internal_Initialize( cGameObjectCollection<LevelRocket> ParentCollection, cLayer Layer )
		{
			this.ParentCollection = ParentCollection;
			this.Layer = Layer;
			this.PrevObjectIndex = -1;
			this.Teleport = true;

			this.Initialize();

			this.OldLocation = this.Location;
		}
		public void Internal_Kill() { this.Kill(); }
		/// <summary>
		/// Restores the start-of-frame location so the collision steps replay this frame's movement
		/// from there.
		/// </summary>
		public void Internal_PrepareForCollision() { this.Location = this.OldLocation; }
		public void Internal_DoCollisionStepMovement() { this.Location += this.CollisionStepMovement; }
		/// <summary>
		/// Builds the world-space box, then resolves at most one solid tile per pass, rebuilds the
		/// box and repeats until a pass makes no push.
		/// </summary>
		public void Internal_CheckForCollisions( Int32 ObjectIndex, Int32 LayerIndex )
		{
			BoundingBox2D TempCollisionBox = new BoundingBox2D( ref this.CollisionBox, ref this.Location );
			// The tile test is skipped when the rocket did not move this step.
			if ( (this.ParentCollection.CollideWithTileMap) && ( this.Layer.TileMap != null ) && ( this.Location != this.OldLocation ) )
			{
				cTileMap TileMap = this.Layer.TileMap;
				cTileSet TileSet = TileMap.TileSet;
				Int32 TileWidth = TileSet.TileWidth, TileHeight = TileSet.TileHeight;
				Boolean Done = false;

				while ( Done == false )
				{
					#region Find all possible tiles to check

					// The cast happens before the division, so small negative coordinates give
					// tile 0, for example (Int32)-5 / 32 = 0; larger negatives are clamped below.
					Int32 LeftTileToCheck = (Int32)TempCollisionBox.X1 / TileWidth;
					Int32 TopTileToCheck = (Int32)TempCollisionBox.Y1 / TileHeight;
					Int32 RightTileToCheck = (Int32)TempCollisionBox.X2 / TileWidth;
					Int32 BottomTileToCheck = (Int32)TempCollisionBox.Y2 / TileHeight;
					if ( LeftTileToCheck < 0 ) LeftTileToCheck = 0;
					if ( TopTileToCheck < 0 ) TopTileToCheck = 0;
					if ( RightTileToCheck >= TileMap.Width ) RightTileToCheck = TileMap.Width - 1;
					if ( BottomTileToCheck >= TileMap.Height ) BottomTileToCheck = TileMap.Height - 1;
					// The box lies entirely outside the map, so there is nothing to check.
					if ( LeftTileToCheck > RightTileToCheck || TopTileToCheck > BottomTileToCheck ) break;
					// Room for one full column plus one full row, the most the leading-edge loops
					// below can insert.
					Int32 NumberOfTilesToCheck = ( BottomTileToCheck - TopTileToCheck + 1 ) + ( RightTileToCheck - LeftTileToCheck + 1 );
					// The shared scratch buffer only grows, so it is reused across objects and
					// frames.
					if ( Core.TilesToCheck.Length < NumberOfTilesToCheck )
					{
						Core.TilesToCheck = new Point[NumberOfTilesToCheck];
					}
					Int32 TileIndex = 0;
					// Only the leading vertical edge, on the side the rocket moves toward, is
					// collected.
					if ( CollisionStepMovement.X > 0 )
					{
						// Insert vertical tiles, on the right side
						// Only run this if the movement is positive, that is to say that if you are moving right the right side of the 
						// bounding box should be set to the side collision location, i.e.
						// BoundingBox = new Rectangle( Location.X - 10, Location.Y - 24, 20, 24 );
						for ( Int32 i = TopTileToCheck; i <= BottomTileToCheck; i++ )
						{
							Core.TilesToCheck[TileIndex++] = new Point( RightTileToCheck, i );
						}
					}
					else if ( CollisionStepMovement.X < 0 )
					{
						// Insert vertical tiles, on the left side
						// Only run this if the movement is negative, that is to say that if you are moving left the left side of the 
						// bounding box should be set to the side collision location, i.e.
						// BoundingBox = new Rectangle( Location.X + 10, Location.Y - 24, 20, 24 );
						for ( Int32 i = TopTileToCheck; i <= BottomTileToCheck; i++ )
						{
							Core.TilesToCheck[TileIndex++] = new Point( LeftTileToCheck, i );
						}
					}
					// When X is also moving, the row skips the corner tile that the column already
					// holds, which is why its range is trimmed by one on the moving side.
					if ( CollisionStepMovement.Y > 0 )
					{
						// Insert horizontal tiles, on the bottom
						// Only run this if the movement is positive, that is to say that if you are moving down the bottom of the 
						// bounding box should be set to the bottom collision location
						for ( Int32 i = ( CollisionStepMovement.X >= 0 ? LeftTileToCheck : LeftTileToCheck + 1 ); i <= ( CollisionStepMovement.X <= 0 ? RightTileToCheck : RightTileToCheck - 1 ); i++ )
						{
							Core.TilesToCheck[TileIndex++] = new Point( i, BottomTileToCheck );
						}
					}
					else if ( CollisionStepMovement.Y < 0 )
					{
						// Insert horizontal tiles, on the top
						// Only run this if the movement is negative, that is to say that if you are moving up the top of the 
						// bounding box should be set to the top collision location
						for ( Int32 i = ( CollisionStepMovement.X >= 0 ? LeftTileToCheck : LeftTileToCheck + 1 ); i <= ( CollisionStepMovement.X <= 0 ? RightTileToCheck : RightTileToCheck - 1 ); i++ )
						{
							Core.TilesToCheck[TileIndex++] = new Point( i, TopTileToCheck );
						}
					}
					Done = true;

					// The scan stops at the first tile that pushes the rocket, since Done becomes
					// false.
					for ( Int32 i = 0; i < TileIndex && Done != false; i++ )
					{
						// Go through all the tiles to check and check for collision
						Int32 TileX = Core.TilesToCheck[i].X, TileY = Core.TilesToCheck[i].Y;
						// UInt16.MaxValue marks an empty cell.
						UInt16 TileID = TileMap.Map[TileX, TileY].TileID;
						if ( TileID != UInt16.MaxValue )
						{
							eTileSolidity Solidity = TileSet.TileList[TileID].Solidity;
							if ( Solidity == eTileSolidity.Solid )
							{
								// A quick solid collision resulting in a stop
								Single XDistance, YDistance;

								if ( CollisionStepMovement.X > 0 )
								{
									// Push needed to clear the tile, for example X2 = 100 against
									// tile 3 of width 32 gives -(100 - 96) = -4.
									XDistance = -( TempCollisionBox.X2 - TileX * TileWidth ); // X distance will be negative
								}
								else
								{
									XDistance = ( TileX + 1 ) * TileWidth - TempCollisionBox.X1;
								}
								if ( CollisionStepMovement.Y > 0 )
								{
									YDistance = -( TempCollisionBox.Y2 - TileY * TileHeight ); // Y distance will be negative
								}
								else
								{
									YDistance = ( TileY + 1 ) * TileHeight - TempCollisionBox.Y1;
								}

								// Ensures that sorting by shortest distance will only move you on the appropriate axis for simple collision sides
								Single XCollisionTime = ( CollisionStepMovement.X == 0 ? Single.MaxValue : Math.Abs( XDistance / CollisionStepMovement.X ) );
								Single YCollisionTime = ( CollisionStepMovement.Y == 0 ? Single.MaxValue : Math.Abs( YDistance / CollisionStepMovement.Y ) );

								// If a solid tile sits directly above or below, the hit cannot be
								// on that face, so the vertical push is disabled and the rocket
								// does not catch on seams between stacked tiles.
								if ( CollisionStepMovement.X != 0 )
								{
									if ( CollisionStepMovement.Y > 0 )
									{
										// Bottom-side collision
										if ( TileY - 1 >= 0 && TileMap.Map[TileX, TileY - 1].TileID != UInt16.MaxValue )
										{
											eTileSolidity TileAboveSolidity = TileSet.TileList[TileMap.Map[TileX, TileY - 1].TileID].Solidity;
											if ( TileAboveSolidity == eTileSolidity.Solid )
											{
												YCollisionTime = Single.MaxValue;
											}
										}
									}
									else if ( CollisionStepMovement.Y < 0 )
									{
										// Top-side collision
										if ( TileY + 1 < TileMap.Height && TileMap.Map[TileX, TileY + 1].TileID != UInt16.MaxValue )
										{
											eTileSolidity TileBelowSolidity = TileSet.TileList[TileMap.Map[TileX, TileY + 1].TileID].Solidity;
											if ( TileBelowSolidity == eTileSolidity.Solid )
											{
												YCollisionTime = Single.MaxValue;
											}
										}
									}
								}
								// Same rule horizontally: a solid neighbour on the near side rules
								// out a side hit.
								if ( CollisionStepMovement.Y != 0 )
								{
									if ( CollisionStepMovement.X > 0 )
									{
										// Right-side collision
										if ( TileX - 1 >= 0 && TileMap.Map[TileX - 1, TileY].TileID != UInt16.MaxValue )
										{
											eTileSolidity TileToLeftSolidity = TileSet.TileList[TileMap.Map[TileX - 1, TileY].TileID].Solidity;
											if ( TileToLeftSolidity == eTileSolidity.Solid )
											{
												XCollisionTime = Single.MaxValue;
											}
										}
									}
									else if ( CollisionStepMovement.X < 0 )
									{
										// Left-side collision
										if ( TileX + 1 < TileMap.Width && TileMap.Map[TileX + 1, TileY].TileID != UInt16.MaxValue )
										{
											eTileSolidity TileToRightSolidity = TileSet.TileList[TileMap.Map[TileX + 1, TileY].TileID].Solidity;
											if ( TileToRightSolidity == eTileSolidity.Solid )
											{
												XCollisionTime = Single.MaxValue;
											}
										}
									}
								}

								// The extra 0.1 leaves a gap so the rebuilt box no longer overlaps
								// the tile; ties and the both-infinite case push vertically.
								if ( XCollisionTime < YCollisionTime )
								{
									this.Location.X += XDistance + ( CollisionStepMovement.X > 0 ? -0.1f : 0.1f );
								}
								else // if ( YCollisionTime < XCollisionTime ) or if both are infinity
								{
									this.Location.Y += YDistance + ( CollisionStepMovement.Y > 0 ? -0.1f : 0.1f );
								}

								Done = false;
								break;
							}
							// A one-way tile blocks only downward movement on the bottom row, and
							// only if the box bottom was at or above the tile top before this
							// step.
							if ( Solidity == eTileSolidity.OneWayTop )
							{
								// Only Semisolids on the bottom
								if ( !( CollisionStepMovement.Y <= 0 || TileY != BottomTileToCheck || TempCollisionBox.Y2 - CollisionStepMovement.Y > TileY * TileHeight ) )
								{
									// Back-projects along the step to find X at the moment the box
									// bottom crossed the tile top, then tests horizontal overlap
									// there.
									Single XCollisionLocation = this.Location.X - CollisionStepMovement.X / CollisionStepMovement.Y * ( TempCollisionBox.Y2 - TileY * TileHeight );
									if ( XCollisionLocation + this.CollisionBox.X1 < ( TileX + 1 ) * TileWidth && XCollisionLocation + this.CollisionBox.X2 > TileX * TileWidth )
									{
										// Places the foot just above the tile top.
										this.Location.Y = TileY * TileHeight - this.CollisionBox.Y2 - 0.1f;
										Done = false;
									}
								}
							}
						}
					}

					#endregion

					// Rebuilds the world box from the adjusted location for the next pass.
					TempCollisionBox.Set( ref this.CollisionBox, ref this.Location );
				}
			}
			// Object-to-object tests are handed to each listed type's collection.
			if ( this.ParentCollection.CollideWithObjectTypes != null )
			{
				foreach ( Type ObjectType in this.ParentCollection.CollideWithObjectTypes )
				{
					Core.GameObjects.GameObjectCollections[ObjectType].CollisionCheckOnLayer( ref this, ObjectIndex, LayerIndex );
				}
			}
		}
		public void Internal_Update() { this.Update(); }
		public void Internal_LateUpdate() { }
		/// <summary>
		/// OldLocation must be saved before Update moves the rocket, or the step movement would be
		/// zero.
		/// </summary>
		public void Internal_UpdateWithCollisions()
		{
			this.OldLocation = this.Location;
			this.Update();
			if ( this.Teleport )
			{
				// If teleported, stop all movement and save location
				this.Teleport = false;
				this.OldLocation = this.Location;
			}

			// Example: a 12-unit move with Core.NumberOfCollisionSteps = 4 gives 3 units per step.
			this.CollisionStepMovement = ( this.Location != this.OldLocation ? ( this.Location - this.OldLocation ) / (Single)Core.NumberOfCollisionSteps : Vector2.Zero );
		}
		public void Internal_Draw()
		{
			// Sprite offsets are drawn relative to this location.
			Display.LocalLocation = this.Location;
			this.Draw();
		}
		/// <summary>
		/// The rocket does not react to being hit by other objects.
		/// </summary>
		public void Internal_Collide<U>( ref U GameObject, Int32 ObjectIndex ) where U : struct, IGameObject<U> { }

		#endregion

		#region Accessors

		public eLevelRocketAction CurrentAction { get { return this.fCurrentAction; } set { this.ChangeCurrentAction( value ); } }

		#endregion

		#region Methods

		#region Main Methods

		/// <summary>
		/// Sprite offsets are relative to the rocket's foot, so the nose sits 303 above Location
		/// and the thrusters sit 46 to each side.
		/// </summary>
		private void Initialize()
		{
			this.CollisionBox = new BoundingBox2D( -56, -98, 56, 0 );
			this.BaseSprite.Init( RocketBaseSheet, 0, -116 );
			this.NoseSprite.Init( RocketPartsSheet, 0, -303, (Int32)eRocketPartType.Nose );
			this.InteriorSprite.Init( RocketPartsSheet, 0, DoorStartY, (Int32)eRocketPartType.Interior );
			this.DoorSprite.Init( RocketPartsSheet, 0, DoorStartY, (Int32)eRocketPartType.Door );
			this.LiftBaseSprite.Init( RocketPartsSheet, 0, -85, (Int32)eRocketPartType.LiftBase );
			this.PlayerSprite.Init( PlayerSheet, 5, -82, (Int32)ePlayerSprite.Front );
			this.LeftThrusterSprite.Init( RocketPartsSheet, -46, -60, (Int32)eRocketPartType.Thruster );
			this.RightThrusterSprite.Init( RocketPartsSheet, 46, -60, (Int32)eRocketPartType.Thruster );
			this.LeftGunPodSprite.Init( RocketPartsSheet, -53, -336, (Int32)eRocketPartType.GunPod );
			this.RightGunPodSprite.Init( RocketPartsSheet, 53, -336, (Int32)eRocketPartType.GunPod );

			this.RightThrusterSprite.HorzFlip = true;
			this.RightGunPodSprite.HorzFlip = true;

			// Goes through the property so the Landing entry action resets ThrustTime.
			this.CurrentAction = eLevelRocketAction.Landing;

			this.Speed = ThrustSpeed;
			// PlayerStartsOnBoard therefore has to be set before the engine initializes the
			// rocket.
			this.PlayerOnBoard = this.PlayerStartsOnBoard;

			// The thrust loop runs for the rocket's whole life; Update only changes its volume,
			// and Kill stops and disposes it.
			this.ThrustSound = Main.SoundEffects.PlayLooping( Main.SoundEffects.LevelRocketThrust, 0 );
		}
		private void Kill()
		{
			this.ThrustSound.Stop();
			this.ThrustSound.Dispose();
			this.ThrustSound = null;
		}

		/// <summary>
		/// If the door is still opening, only the flag is set; the Landed entry action later sees
		/// it and starts retracting.
		/// </summary>
		public void PlayerGotOn()
		{
			this.PlayerOnBoard = true;
			if ( this.CurrentAction == eLevelRocketAction.Landed )
			{
				this.CurrentAction = eLevelRocketAction.RetractLift;
			}
		}

		private void Update()
		{
			Single LiftVelocity = 0;

			#region Move the lift and ship up and down

			// Destroyed once 500 units above the top of the camera's view of this layer; only the
			// pickup flow ends the level.
			if ( this.CurrentAction == eLevelRocketAction.TakingOff && this.Location.Y < Main.MainCamera.LayerSpaceBounds[this.Layer.ItemIndex].Y - 500 )
			{
				// The rocket has left the screen
				this.Destroy = true;
				if ( this.PlayerStartsOnBoard == false )
				{
					Main.Instance.LevelDone();
				}
			}

			// In the drop-off flow, the rocket leaves when the first player is more than 288 units
			// away horizontally.
			if ( this.CurrentAction == eLevelRocketAction.Landed && this.PlayerStartsOnBoard && Math.Abs( Main.PlayerCollection.GameObjectsList[0].Location.X - this.Location.X ) > 96 * 3 )
			{
				// The player left the vicinity of the ship
				this.CurrentAction = eLevelRocketAction.RetractLift;
			}

			if ( this.CurrentAction == eLevelRocketAction.Landing || this.CurrentAction == eLevelRocketAction.TakingOff )
			{
				// Linear ease toward 10% of full speed. For example, with TargetY 1000 and Y 904:
				// 96 / 192 = 0.5, so 0.9 * 0.5 + 0.1 = 0.55, giving 132. On takeoff it starts at
				// 24 and keeps its last eased value once above the falloff zone.
				if ( this.Location.Y > this.TargetY - FalloffDistance )
				{
					this.Speed = ThrustSpeed * ( 0.9f * ( ( this.TargetY - this.Location.Y ) / FalloffDistance ) + 0.1f );
				}
				if ( this.CurrentAction == eLevelRocketAction.Landing )
				{
					LiftVelocity = this.Speed * Core.TimeElapsed;
				}
				else // if ( this.CurrentAction == eLevelRocketAction.TakingOff )
				{
					// Go up!
					LiftVelocity = -this.Speed * Core.TimeElapsed;
				}
			}

			#endregion

			#region Move the door

			// The states have already changed above when the door offset is computed, so the final
			// frame uses the new state.
			if ( this.DoorOpenTime > 0 )
			{
				this.DoorOpenTime -= Core.TimeElapsed;
				if ( this.DoorOpenTime <= 0 )
				{
					// End door animations
					this.DoorOpenTime = 0;
					if ( this.CurrentAction == eLevelRocketAction.DeployLift )
					{
						// The lift finished deploying, it's time to land
						this.CurrentAction = eLevelRocketAction.Landed;
					}
					else
					{
						// The lift and ship finished retracting, time to take off
						this.CurrentAction = eLevelRocketAction.TakingOff;
					}
				}

				// Fraction of the door time left, clamped to 1. When retracting, 1.125 / 0.75 =
				// 1.5, so the door holds fully open for the first 0.375 seconds before closing.
				Single DoorOpenPosition = Math.Min( this.DoorOpenTime / DoorOpenLength, 1 );
				// While deploying or landed the door opens as time runs out, and otherwise it
				// closes; Landed keeps it fully open after the timer ends.
				this.DoorSprite.SpriteTransform.Origin.Y = DoorStartY - DoorOpenOffsetY * ( this.CurrentAction == eLevelRocketAction.DeployLift || this.CurrentAction == eLevelRocketAction.Landed ? ( 1 - DoorOpenPosition ) : DoorOpenPosition );
			}

			#endregion

			this.Location.Y += LiftVelocity;
			// The rocket is clamped to the landing height, but only Landing moves on to
			// DeployLift.
			if ( this.Location.Y >= this.TargetY )
			{
				this.Location.Y = this.TargetY;
				if ( this.CurrentAction == eLevelRocketAction.Landing )
				{
					this.CurrentAction = eLevelRocketAction.DeployLift;
				}
			}

			#region Add particles

			// Thrust calculations
			Single ThrusterPower = ( this.CurrentAction != eLevelRocketAction.TakingOff ? Math.Max( Math.Min( ( this.TargetY - this.Location.Y ) / ( 48 * 8 ), 1 ) * 1.25f - 0.25f, 0 ) : 1 );
			// During takeoff the plume grows from 0.25 at the pad to 1 at 384 above it.
			Single SizeMultiplier = ( this.CurrentAction != eLevelRocketAction.TakingOff ? 1 : Math.Min( ( this.TargetY - this.Location.Y ) / ( 48 * 8 ), 1 ) * 0.75f + 0.25f );

			if ( ThrusterPower > 0.01f )
			{
				// Add particles from left and right boosters
				this.ThrustParticleTime += Core.TimeElapsed;
				// Emits every whole interval in the accumulated time and carries the rest, for
				// example a 16 ms frame gives 3 particles with 1 ms carried.
				while ( this.ThrustParticleTime >= TimeBetweenThrustParticles )
				{
					// Ranges over [-1, 1); particles near the centre are larger, faster and
					// longer-lived (0.8 seconds at the centre, 0.2 at the edges).
					Single XPosition = Core.RandomNumberGenerator.Next( -1000, 1000 ) / 1000f;
					// The vertical speed adds the rocket's own velocity so the plume moves with
					// the ship.
					LevelRocketThrust LevelThrust = new LevelRocketThrust()
					{
						FloorY = this.TargetY - 25,
						LeftSide = XPosition <= 0,
						Location = new Vector2( this.Location.X + 30 * XPosition, this.Location.Y - Core.RandomNumberGenerator.Next( 30 ) / 10f ),
						Scale = ( 1 - Math.Abs( XPosition ) ) * 1.25f * SizeMultiplier + 0.25f,
						Speed = { Y = ( this.Location.Y - this.OldLocation.Y ) / Core.TimeElapsed + 225 * ThrusterPower * ( ( 1 - Math.Abs( XPosition ) ) * 0.25f + 0.75f ) },
						InitialParticleLifeTime = 1,
						ParticleLifeTime = 1 - ( Math.Abs( XPosition ) * 0.6f + 0.2f ),
						Tint = Color.White
					};

					Core.GameObjects.AddGameObject( ref LevelThrust, this.Layer );

					this.ThrustParticleTime -= TimeBetweenThrustParticles;
				}

				// Add dirt kicked up
				this.ThrustSecondaryParticleTime += Core.TimeElapsed;
				while ( this.ThrustSecondaryParticleTime >= TimeBetweenThrustSecondaryParticles )
				{
					LevelRocketThrustSecondary LevelThrustSecondary = new LevelRocketThrustSecondary()
					{
						FloorY = this.TargetY - 50,
						Location = new Vector2( this.Location.X + 25 * Core.RandomNumberGenerator.Next( -100, 100 ) / 100f, this.Location.Y - Core.RandomNumberGenerator.Next( 50 ) / 10f ),
						Scale = 1.5f + (Single)Core.RandomNumberGenerator.NextDouble() * 0.5f,
						Speed = { Y = ( this.Location.Y - this.OldLocation.Y ) / Core.TimeElapsed + ( (Single)Core.RandomNumberGenerator.NextDouble() * 100 + 150 ) * ThrusterPower },
						InitialParticleLifeTime = 3,
						ParticleLifeTime = 1.5f,
						Tint = new Color( 104, 88, 68 )
					};
					// Set after construction because it depends on the random Location computed in
					// the initializer.
					LevelThrustSecondary.LeftSide = LevelThrustSecondary.Location.X <= this.Location.X;

					Core.GameObjects.AddGameObject( ref LevelThrustSecondary, this.Layer );

					this.ThrustSecondaryParticleTime -= TimeBetweenThrustSecondaryParticles;
				}
			}

			#endregion

			// Null only after Kill.
			if ( this.ThrustSound != null )
			{
				if ( this.CurrentAction == eLevelRocketAction.Landing || this.CurrentAction == eLevelRocketAction.TakingOff )
				{
					// Make thruster sound louder
					this.ThrustTime += Core.TimeElapsed;
					// Fades in over 1.5 seconds. Near touchdown it falls in proportion to the
					// remaining height, and when leaving it drops by 0.003 per unit above the
					// view, reaching silence at about 333.
					if ( this.ThrustTime < 1.5f )
					{
						// Ramping up thrust sound as it starts
						this.ThrustSound.Volume = Math.Min( this.ThrustTime / 1.5f, 1 );
					}
					else if ( this.CurrentAction == eLevelRocketAction.Landing && this.TargetY - this.Location.Y < FalloffDistance )
					{
						this.ThrustSound.Volume = Math.Min( ( this.TargetY - this.Location.Y ) / FalloffDistance, 1 );
					}
					else if ( this.CurrentAction == eLevelRocketAction.TakingOff && this.Location.Y < Main.MainCamera.LayerSpaceBounds[this.Layer.ItemIndex].Y )
					{
						this.ThrustSound.Volume = Math.Max( 1 - ( ( Main.MainCamera.LayerSpaceBounds[this.Layer.ItemIndex].Y - this.Location.Y ) * 0.003f ), 0 );
					}
					else
					{
						this.ThrustSound.Volume = 1;
					}
				}
				else
				{
					this.ThrustSound.Volume = 0;
				}
			}

			// The player sprite counts toward the box only while aboard.
			this.BaseSprite.SetBoundingBox( ref this.BoundingBox );
			this.NoseSprite.ExpandBoundingBox( ref this.BoundingBox );
			this.InteriorSprite.ExpandBoundingBox( ref this.BoundingBox );
			this.DoorSprite.ExpandBoundingBox( ref this.BoundingBox );
			this.LiftBaseSprite.ExpandBoundingBox( ref this.BoundingBox );
			if ( this.PlayerOnBoard )
			{
				this.PlayerSprite.ExpandBoundingBox( ref this.BoundingBox );
			}
		}
		/// <summary>
		/// Entry actions for each state; Landed can reassign CurrentAction, which re-enters this
		/// method.
		/// </summary>
		private void ChangeCurrentAction( eLevelRocketAction NewAction )
		{
			this.fCurrentAction = NewAction;
			switch ( NewAction )
			{
				case eLevelRocketAction.Landing:
					this.ThrustTime = 0;
					break;
				case eLevelRocketAction.DeployLift:
					this.DoorOpenTime = DoorOpenLength;
					// Invisible 52-wide platform 42 above the foot; the player is given its index
					// through ShipLiftID.
					MoonLift TempMoonLift = new MoonLift()
					{
						Invisible = true,
						CollisionBox = new BoundingBox2D( -26, 0, 26, 14 ),
						Location = new Vector2( this.Location.X, this.Location.Y - 42 )
					};
					this.LiftPlatformIndex = Core.GameObjects.AddGameObject<MoonLift>( ref TempMoonLift, this.Layer );
					Main.PlayerCollection.GameObjectsList[0].ShipLiftID = this.LiftPlatformIndex;
					break;
				case eLevelRocketAction.Landed:
					if ( this.PlayerOnBoard )
					{
						if ( this.PlayerStartsOnBoard == false )
						{
							// Pickup flow: the player is already aboard, so the rocket starts
							// retracting straight away.
							this.CurrentAction = eLevelRocketAction.RetractLift;
						}
						else
						{
							// When the player gets off
							Player TempPlayer = new Player()
							{
								Location = new Vector2( this.Location.X, Main.MoonLiftCollection.GameObjectsList[this.LiftPlatformIndex].Location.Y - 0.001f ),
							};
							Core.GameObjects.AddGameObject( ref TempPlayer, this.Layer );
							Main.PlayerCollection.GameObjectsList[0].LiftID = this.LiftPlatformIndex;
							this.PlayerOnBoard = false;
						}
					}
					break;
				case eLevelRocketAction.RetractLift:
					// Retracting takes 1.5 times as long, which is the open hold described in
					// Update.
					this.DoorOpenTime = DoorOpenLength * 1.5f;
					break;
				case eLevelRocketAction.TakingOff:
					// Removes the lift platform as the rocket leaves.
					Main.MoonLiftCollection.GameObjectsList[this.LiftPlatformIndex].Destroy = true;
					this.ThrustTime = 0;
					break;
			}
		}

		/// <summary>
		/// The player is normally drawn between the interior and the door so the door covers it;
		/// when boarding during the pickup flow it is drawn in front so it stays visible while
		/// riding the lift.
		/// </summary>
		private void Draw()
		{
			this.InteriorSprite.Draw();

			if ( this.PlayerOnBoard && ( this.PlayerStartsOnBoard || this.CurrentAction != eLevelRocketAction.DeployLift ) )
			{
				this.PlayerSprite.Draw();
			}

			this.DoorSprite.Draw();

			if ( this.PlayerOnBoard && this.PlayerStartsOnBoard == false && this.CurrentAction == eLevelRocketAction.DeployLift )
			{
				this.PlayerSprite.Draw();
			}

			// The number of gun pods and thrusters shown follows the player's current stats.
			if ( Main.PlayerStats.Guns > 0 )
			{
				this.LeftGunPodSprite.Draw();
			}
			if ( Main.PlayerStats.Guns > 1 )
			{
				this.RightGunPodSprite.Draw();
			}

			this.BaseSprite.Draw();
			this.NoseSprite.Draw();
			this.LiftBaseSprite.Draw();

			if ( Main.PlayerStats.Thrusters > 0 )
			{
				this.LeftThrusterSprite.Draw();
			}
			if ( Main.PlayerStats.Thrusters > 1 )
			{
				this.RightThrusterSprite.Draw();
			}
		}

		#endregion

		#endregion
	}
}
