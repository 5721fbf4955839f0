using System;
using System.Linq;
#if WINDOWS_PHONE
using Microsoft.Xna.Framework.Input.Touch;
#endif
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Quail2D;
using EasyStorage;

namespace AstroMan {
    public struct TitleScreenShip : IGameObject<TitleScreenShip> {
        private const float
            TimeBetweenThrustParticles = 0.0025f;
        private cGameObjectCollection<TitleScreenShip>
            ParentCollection;
        public cLayer
            Layer;
        private int
            PrevObjectIndex;
        private Vector2
            OldLocation;
        public Vector2
            CollisionStepMovement;
        public bool
            Destroy,
            Teleport;
        public Vector2
            Location;
        public BoundingBox2D
            BoundingBox,
            CollisionBox;
        public static cSpriteSheet
            TitleScreenShipSheet;
        private cSprite
            Sprite;
        private eTitleScreenShipAction
            fCurrentAction;
        private float
            ThrustParticleTime,
            ActionTime;
        private Vector2
            StartLocation,
            OffsetLocation;
        private bool
            FiredUpon,
            Exploded,
            FadingToGame;
        private SoundEffectInstance
            ThrustSound,
            UfoSound;

        public int Internal_GetPrevObjectIndex() {
            return PrevObjectIndex;
        }
        public void Internal_SetPrevObjectIndex( int PrevObjectIndex ) {
            this.PrevObjectIndex = PrevObjectIndex;
        }
        public bool Internal_GetDestroy() {
            return Destroy;
        }
        public bool Internal_GetTeleport() {
            return Teleport;
        }
        public void Internal_GetLocation( out Vector2 Location ) {
            Location = this.Location;
        }
        public void Internal_GetBoundingBox( out BoundingBox2D BoundingBox ) {
            BoundingBox = this.BoundingBox;
        }
        public void Internal_GetCollisionBox( out BoundingBox2D CollisionBox ) {
            CollisionBox = this.CollisionBox;
        }

        public cGameObjectCollectionBase Internal_GetParentCollection() {
            return ParentCollection;
        }
        public void Internal_Initialize( cGameObjectCollection<TitleScreenShip> ParentCollection, cLayer Layer ) {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;

            PrevObjectIndex = -1;
            Teleport = true;

            Initialize();

            OldLocation = Location;
        }
        public void Internal_Kill() {
            Kill();
        }
        public void Internal_PrepareForCollision() {
            Location = OldLocation;
        }
        public void Internal_DoCollisionStepMovement() {
            Location += CollisionStepMovement;
        }
        public void Internal_CheckForCollisions( int ObjectIndex, int LayerIndex ) {
            BoundingBox2D Box = new BoundingBox2D( ref CollisionBox, ref Location );

            if( ParentCollection.CollideWithTileMap && Layer.TileMap != null && Location != OldLocation ) {
                cTileMap Map = Layer.TileMap;
                cTileSet TSet = Map.TileSet;
                int TWidth = TSet.TileWidth, THeight = TSet.TileHeight;

                bool DoneTileChecking = false;
                while( !DoneTileChecking ) {
                    #region Collide With Tiles
                    int x1 = (int)Box.X1 / TWidth, y1 = (int)Box.Y1 / THeight;
                    int x2 = (int)Box.X2 / TWidth, y2 = (int)Box.Y2 / THeight;
                    if( x1 < 0 ) x1 = 0; if( y1 < 0 ) y1 = 0;
                    if( x2 >= Map.Width ) x2 = Map.Width - 1;
                    if( y2 >= Map.Height ) y2 = Map.Height - 1;
                    if( x1 > x2 || y1 > y2 ) break;

                    int TotalTiles = ( ( y2 - y1 + 1 ) + ( x2 - x1 + 1 ) );
                    if( Core.TilesToCheck.Length < TotalTiles )
                        Core.TilesToCheck = new Point[ TotalTiles ];
                    int TilesToCheckCount = 0;

                    // Check the trailing edge first
                    if( CollisionStepMovement.X > 0 ) { // Trailing X edge check
                        for( int y = y1; y <= y2; y++ ) {
                            Core.TilesToCheck[ TilesToCheckCount++ ] = new Point( x2, y );
                        }
                    } else if( CollisionStepMovement.X < 0 ) {
                        for( int y = y1; y <= y2; y++ ) {
                            Core.TilesToCheck[ TilesToCheckCount++ ] = new Point( x1, y );
                        }
                    }
                    if( CollisionStepMovement.Y > 0 ) { // Trailing Y edge check
                        for( int x = ( CollisionStepMovement.X >= 0 ? x1 : x1 + 1 ); x <= ( CollisionStepMovement.X > 0 ? x2 - 1 : x2 ); x++ ) {
                            Core.TilesToCheck[ TilesToCheckCount++ ] = new Point( x, y2 );
                        }
                    } else if( CollisionStepMovement.Y < 0 ) {
                        for( int x = ( CollisionStepMovement.X >= 0 ? x1 : x1 + 1 ); x <= ( CollisionStepMovement.X > 0 ? x2 - 1 : x2 ); x++ ) {
                            Core.TilesToCheck[ TilesToCheckCount++ ] = new Point( x, y1 );
                        }
                    }

                    DoneTileChecking = true;
                    for( int i = 0; i < TilesToCheckCount && DoneTileChecking != false; i++ ) {
                        int x = Core.TilesToCheck[ i ].X, y = Core.TilesToCheck[ i ].Y;
                        if( Map.Map[ x, y ].TileID != ushort.MaxValue ) {
                            eTileSolidity Solidity = TSet.TileList[ Map.Map[ x, y ].TileID ].Solidity;

                            if( Solidity == eTileSolidity.Solid ) { // Revert to the old X/Y coordinates!
                                float Xdif;
                                if( CollisionStepMovement.X > 0 )
                                    Xdif = -( Box.X2 - x * TWidth );
                                else
                                    Xdif = ( x + 1 ) * TWidth - Box.X1;

                                float Ydif;
                                if( CollisionStepMovement.Y > 0 )
                                    Ydif = -( Box.Y2 - y * THeight );
                                else
                                    Ydif = ( y + 1 ) * THeight - Box.Y1;

                                float XdifTime = CollisionStepMovement.X == 0 ?
                                    float.MaxValue : Math.Abs( Xdif / CollisionStepMovement.X );
                                float YdifTime = CollisionStepMovement.Y == 0 ?
                                    float.MaxValue : Math.Abs( Ydif / CollisionStepMovement.Y );

                                // If we're moving diagonally, make sure that the tile we've changed direction for is actually 'relevent'
                                if( CollisionStepMovement.X != 0 ) {
                                    if( CollisionStepMovement.Y > 0 ) {
                                        if( y - 1 >= 0 && Map.Map[ x, y - 1 ].TileID != ushort.MaxValue ) {
                                            eTileSolidity NearbySolidity = TSet.TileList[ Map.Map[ x, y - 1 ].TileID ].Solidity;
                                            if( NearbySolidity == eTileSolidity.Solid ) {
                                                YdifTime = float.MaxValue;
                                            }
                                        }
                                    } else if( CollisionStepMovement.Y < 0 ) {
                                        if( y + 1 < Map.Height && Map.Map[ x, y + 1 ].TileID != ushort.MaxValue ) {
                                            eTileSolidity NearbySolidity = TSet.TileList[ Map.Map[ x, y + 1 ].TileID ].Solidity;
                                            if( NearbySolidity == eTileSolidity.Solid ) {
                                                YdifTime = float.MaxValue;
                                            }
                                        }
                                    }
                                }
                                if( CollisionStepMovement.Y != 0 ) {
                                    if( CollisionStepMovement.X > 0 ) {
                                        if( x - 1 >= 0 && Map.Map[ x - 1, y ].TileID != ushort.MaxValue ) {
                                            eTileSolidity NearbySolidity = TSet.TileList[ Map.Map[ x - 1, y ].TileID ].Solidity;
                                            if( NearbySolidity == eTileSolidity.Solid ) {
                                                XdifTime = float.MaxValue;
                                            }
                                        }
                                    } else if( CollisionStepMovement.X < 0 ) {
                                        if( x + 1 < Map.Width && Map.Map[ x + 1, y ].TileID != ushort.MaxValue ) {
                                            eTileSolidity NearbySolidity = TSet.TileList[ Map.Map[ x + 1, y ].TileID ].Solidity;
                                            if( NearbySolidity == eTileSolidity.Solid ) {
                                                XdifTime = float.MaxValue;
                                            }
                                        }
                                    }
                                }

                                if( XdifTime < YdifTime ) {
                                    Location.X += Xdif + ( CollisionStepMovement.X > 0 ? -0.1f : 0.1f );
                                } else {
                                    Location.Y += Ydif + ( CollisionStepMovement.Y > 0 ? -0.1f : 0.1f );
                                }

                                // We've hit a tile. Stop!
                                DoneTileChecking = false; break;
                            } else if( Solidity == eTileSolidity.OneWayTop ) {
                                 if( CollisionStepMovement.Y > 0 && ( y == y2 ) && Box.Y2 - CollisionStepMovement.Y <= y * THeight ) {
                                    // It's a platform tile, we're moving down, the bottom (valid) edge of the bounding box,
                                    // and the bottom edge travelling down didn't already pass the top of the tile

                                    // Use the X that we would have been at last step
                                    float LastX = Location.X - CollisionStepMovement.X / CollisionStepMovement.Y * ( Box.Y2 - ( y * THeight ) );
                                    if( LastX + CollisionBox.X1 < ( x + 1 ) * TWidth && LastX + CollisionBox.X2 > x * TWidth ) {
                                        Location.Y = y * THeight - CollisionBox.Y2 - 0.1f;

                                        // We've hit a tile. Stop!
                                        DoneTileChecking = false; break;
                                    }
                                }
                            }
                        }
                    }
                    Box.Set( ref CollisionBox, ref Location );
                    #endregion
                }
            }

            if( ParentCollection.CollideWithObjectTypes != null ) {
                foreach( Type Type in ParentCollection.CollideWithObjectTypes ) {
                    Core.GameObjects.GameObjectCollections[ Type ].CollisionCheckOnLayer<TitleScreenShip>( ref this, ObjectIndex, LayerIndex );
                }
            }
        }
        public void Internal_Update() {
            Update();
        }
        public void Internal_LateUpdate() {
        }
        public void Internal_UpdateWithCollisions() {
            OldLocation = Location;
            Update();
            if( Teleport ) {
                Teleport = false;
                OldLocation = Location;
            }
            CollisionStepMovement = ( Location != OldLocation ? ( Location - OldLocation ) / (float)Core.NumberOfCollisionSteps : Vector2.Zero );
        }
        public void Internal_Draw() {
            Display.LocalLocation = Location;
            Draw();
        }
        public void Internal_Collide<U>( ref U GameObject, int ObjectIndex ) where U : struct, IGameObject<U> {
        }

        public eTitleScreenShipAction CurrentAction {
            get {
                return fCurrentAction;
            }
            set {
                ChangeCurrentAction( value );
            }
        }

        void Initialize() {
            Sprite.Init( TitleScreenShipSheet );
            CollisionBox = new BoundingBox2D( 0, -65, 133, 133 );
            CurrentAction = eTitleScreenShipAction.Hover;

            ThrustSound = Main.SoundEffects.PlayLooping( Main.SoundEffects.LevelRocketThrust, 0 );
            UfoSound = Main.SoundEffects.PlayLooping( Main.SoundEffects.Ufo, 0 );
        }
        void Kill() {
            ThrustSound.Stop();
            ThrustSound.Dispose();
            ThrustSound = null;

            UfoSound.Stop();
            UfoSound.Dispose();
            UfoSound = null;
        }
        void Update() {
            float PrevActionTime = ActionTime;
            ActionTime += Core.TimeElapsed;

            if( CurrentAction == eTitleScreenShipAction.Hover ) {
                Location = new Vector2( 950, 275 + (float)Math.Cos( Core.UpdateTime.TotalGameTime.TotalSeconds * 2.5f ) * 5 );
            } else if( CurrentAction == eTitleScreenShipAction.EnterOrbit ) {
                float ThrustAmplitude = Math.Min( ActionTime, 1.0f ) * 0.6f + 0.4f;
                float CurScale = Sprite.SpriteTransform.Scale.X;

                Main.Instance.MainMenuOpacity = Math.Max( Main.Instance.MainMenuOpacity - Core.TimeElapsed / .7f, 0 );
                if( MasterVolume.SongVolume != 0 ) {
                    MasterVolume.SongVolume = Math.Max( MasterVolume.SongVolume - Core.TimeElapsed * 0.15f, 0 );
                    if( MasterVolume.SongVolume == 0 ) {
                        Main.Songs.Stop();
                    }
                }

                UfoSound.Volume = ( ActionTime >= 5.0f ? Math.Max( 1 - ( ActionTime - 5.0f ), 0 ) : Math.Min( Math.Max( ActionTime - 3.5f, 0 ), 1 ) );
                if( !FiredUpon && ActionTime >= 4.6f ) {
                    MapUfoBullet Bullet = new MapUfoBullet() {
                        Speed = new Vector2( -400, 300 ),
                        Location = new Vector2( 890f, -25 ),
                        Shrinking = true
                    };
                    Core.GameObjects.AddGameObject( ref Bullet, Layer );
                    FiredUpon = true;

                    Main.SoundEffects.Play( Main.SoundEffects.UfoFire );
                }

                if( !Exploded && ActionTime >= 6.0f ) {
                    Main.EnemyExplode( new Vector2( 440, 335 ) );
                    Exploded = true;

                    Main.SoundEffects.Play( Main.SoundEffects.ShipExplode );
                }

                if( !Exploded ) {
                    if( ActionTime < 1.5f ) {
                        ThrustSound.Volume = Math.Min( ActionTime * 0.75f, 1.0f );
                    } else {
                        ThrustSound.Volume = Math.Max( 1 - ( ActionTime - 1.5f ) * 0.2f, 0 );
                    }
                } else {
                    ThrustSound.Volume = 0;
                }

                if( !FadingToGame && ActionTime >= 7.5f ) {
                    Main.Instance.TitleDone();
                    FadingToGame = true;
                }

                if( ActionTime < 0.7f ) {
                    Location = new Vector2( 950, 275 + (float)Math.Cos( Core.UpdateTime.TotalGameTime.TotalSeconds * 2.5f ) * 5 );
                } else {
                    if( PrevActionTime < 0.7f ) {
                        StartLocation = Location;
                    }
                    float CurTime = Math.Min( ( ActionTime - 0.7f ) / 2.0f, 1.0f );
                    CurScale = Math.Max( CurScale - Core.TimeElapsed * 0.25f * CurTime, 0.05f );
                    Sprite.SpriteTransform.Scale = new Vector2( CurScale );

                    OffsetLocation.X -= CurTime * 175.0f * Core.TimeElapsed;
                    OffsetLocation.Y += CurTime * 175.0f * 0.3f * Core.TimeElapsed;
                    Location = StartLocation + new Vector2( 198, -148 ) * ( 1.0f - CurScale ) + OffsetLocation;
                }

                ThrustParticleTime += Core.TimeElapsed;
                while( ThrustParticleTime >= TimeBetweenThrustParticles ) {

                    float Rot = Core.RandomFloatRange( 90f, 180f );
                    float Rads = MathHelper.ToRadians( Rot );
                    GenericParticle Particle = new GenericParticle() {
                        ParticleAnimationIndex = 13,
                        Speed = new Vector2( 200, -20 ) * ThrustAmplitude * CurScale,
                        Scale = new Vector2( Core.RandomFloatRange( 0.3f, 0.15f ) ) * ( 0.25f + 0.75f * CurScale ),
                        InitialParticleLifeTime = Core.RandomFloatRange( 0.5f, 0.25f ) * ( 0.5f + 0.5f * CurScale ),
                    };
                    Particle.ParticleLifeTime = Particle.InitialParticleLifeTime * ( ( 1.0f - Math.Abs( Rot - 180 ) / 90.0f ) * 0.5f + 0.2f );
                    Particle.Location = Location + ( new Vector2( 68, -39 ) + new Vector2( (float)Math.Cos( Rads ), (float)Math.Sin( Rads ) * 2 ) * 7f + Particle.Speed * ThrustParticleTime ) * CurScale;
                    Core.GameObjects.AddGameObject( ref Particle, Layer );

                    Particle = new GenericParticle() {
                        ParticleAnimationIndex = 13,
                        Speed = new Vector2( 200, -20 ) * ThrustAmplitude * CurScale,
                        Scale = new Vector2( Core.RandomFloatRange( 0.3f, 0.15f ) ) * ( 0.25f + 0.75f * CurScale ),
                        InitialParticleLifeTime = Core.RandomFloatRange( 0.5f, 0.25f ) * ( 0.5f + 0.5f * CurScale ),
                    };
                    Particle.ParticleLifeTime = Particle.InitialParticleLifeTime * ( ( 1.0f - Math.Abs( Rot - 180 ) / 90.0f ) * 0.5f + 0.2f );
                    Particle.Location = Location + ( new Vector2( 161, -47 ) + new Vector2( (float)Math.Cos( Rads ), (float)Math.Sin( Rads ) * 2 ) * 6f + Particle.Speed * ThrustParticleTime ) * CurScale;
                    Core.GameObjects.AddGameObject( ref Particle, Layer );

                    Particle = new GenericParticle() {
                        ParticleAnimationIndex = 13,
                        Speed = new Vector2( 200, -20 ) * ThrustAmplitude * CurScale,
                        Scale = new Vector2( Core.RandomFloatRange( 0.25f, 0.15f ) ) * ( 0.25f + 0.75f * CurScale ),
                        InitialParticleLifeTime = Core.RandomFloatRange( 0.5f, 0.25f ) * ( 0.5f + 0.5f * CurScale ),
                    };
                    Particle.ParticleLifeTime = Particle.InitialParticleLifeTime * ( ( 1.0f - Math.Abs( Rot - 180 ) / 90.0f ) * 0.5f + 0.2f );
                    Particle.Location = Location + ( new Vector2( 134, 97 ) + new Vector2( (float)Math.Cos( Rads ), (float)Math.Sin( Rads ) * 2 ) * 5f + Particle.Speed * ThrustParticleTime ) * CurScale;
                    Core.GameObjects.AddGameObject( ref Particle, Layer );

                    ThrustParticleTime -= TimeBetweenThrustParticles;
                }
            }

            Sprite.Update();
            Sprite.SetBoundingBox( ref BoundingBox );
        }        
        void ChangeCurrentAction( eTitleScreenShipAction NewAction ) {
            switch( NewAction ) {
                case eTitleScreenShipAction.Hover:
                    break;
                case eTitleScreenShipAction.EnterOrbit:
                    break;
                case eTitleScreenShipAction.CrashLand:
                    break;
            }
            ActionTime = 0f;
            fCurrentAction = NewAction;
        }
        void Draw() {
            Sprite.Draw();
        }
    }
}
