/*
 * Drives the player's rocket on map levels. Each frame it turns a pending hit into damage or an
 * explosion, steers and thrusts from input, adds the belt and boss forces, caps speed, fires
 * bullets, emits exhaust smoke, moves within the layer and may spawn a UFO. Collide only marks a
 * hit, and the next Update applies it; an explosion timer then freezes the rocket until it is
 * destroyed and MapRespawn or EndBossKilledYou is called. LateUpdate centers the camera on the
 * result. The IGameObject region connects this to Quail2D: Internal_UpdateWithCollisions records
 * the start position and splits the frame's movement into equal collision steps, and
 * Internal_CheckForCollisions pushes the box out of solid and one-way tiles and hands the rocket
 * to the listed object collections.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace AstroMan
{
    /// <summary>
    /// Implements Quail2D.IGameObject&lt;MapRocket&gt; in the region at the end. Those Internal_
    /// members forward to the private Initialize, Kill, Update, LateUpdate, Collide and Draw
    /// methods, which hold the game logic.
    /// </summary>
    public struct MapRocket : Quail2D.IGameObject<MapRocket>
    {
        /// <summary>
        /// Seconds of accumulated time per smoke emission pass. At 0.005 that is up to 200 passes
        /// per second, so a 60 fps frame of about 0.0167 s runs the smoke loop three times and
        /// carries the remainder over.
        /// </summary>
        public const float TimeBetweenSmokeParticles = 0.005f;
        /// <summary>
        /// Degrees per second. Rotation is kept in degrees and only converted to radians where a
        /// direction is needed.
        /// </summary>
        public const float RotationRate = 180;

        /// <summary>
        /// Acceleration in units per second squared, added to Inertia while thrust is held. It also
        /// scales the exhaust particle speed.
        /// </summary>
        public const float ThrustStrength = 150;
        /// <summary>
        /// Speed lost per second while input is allowed. Update uses 400 instead once input is off,
        /// so a locked or exploding rocket stops quickly.
        /// </summary>
        public const float DragStrength = 25;
        /// <summary>
        /// Speed cap applied after all forces. It is also reused as the bullet speed and as one
        /// bound of the explosion particle speed.
        /// </summary>
        public const float MaxSpeed = 200;

        /// <summary>
        /// Static, so every MapRocket shares it. It must be assigned before Initialize passes it to
        /// Sprite.Init.
        /// </summary>
        public static Quail2D.cSpriteSheet MapRocketSheet;
        Quail2D.cSprite Sprite;

        /// <summary>
        /// Time accumulator that the smoke loop drains in TimeBetweenSmokeParticles chunks.
        /// Initialize starts it at 1.
        /// </summary>
        float SmokeParticleTime;

        /// <summary>
        /// Velocity in units per second, integrated into Location near the end of Update.
        /// </summary>
        Vector2 Inertia;
        
        /// <summary>
        /// Thrust ramp from 0 to 1 that changes by 2 per second, so full thrust is reached after
        /// half a second of holding. It drives the exhaust particle speed and the engine volume.
        /// </summary>
        float ThrustAmount;

        public bool AllowInput;

        /// <summary>
        /// Explosion countdown in seconds. Zero means alive and drawn; any positive value freezes
        /// Update and hides the sprite.
        /// </summary>
        float ExplodeTime;

        /// <summary>
        /// Fire state from the previous frame, so that a shot is only fired on the frame the button
        /// goes down.
        /// </summary>
        bool IsFireHeld;

        /// <summary>
        /// Countdown to the next UFO spawn. It only ticks while the spawn conditions near the end
        /// of Update hold.
        /// </summary>
        float UfoTime;


        /// <summary>
        /// Looping engine sound, started in Initialize at volume 0 and cleared by Kill.
        /// </summary>
        Microsoft.Xna.Framework.Audio.SoundEffectInstance ThrustSound;

        /// <summary>
        /// Seconds of flashing after a non-fatal end stage hit. While positive, lasers and
        /// collisions are ignored and Draw pulses the sprite.
        /// </summary>
        float FlashTime;
        
        /// <summary>
        /// Set by Collide or by the laser check and consumed at the start of the next Update, so
        /// damage is applied inside Update rather than during collision callbacks.
        /// </summary>
        bool Hit;

        /// <summary>
        /// Upgrade tier, read by threshold: 1 enables firing, 2 and 3 each add a side exhaust, 3
        /// weakens the inner belt and enables the outer belt, and 4 fires a second bullet.
        /// Initialize also passes it to Sprite.Init, so it has to be set before the rocket is
        /// initialized.
        /// </summary>
        public int UpgradeState;

        /// <summary>
        /// Point that the belt forces pull toward and that the UFO spawn distance is measured from.
        /// </summary>
        public Vector2 MapCenter;

        /// <summary>
        /// Skips the laser check, all collision handling and the push away from the end boss.
        /// </summary>
        public bool Invincible;

        /// <summary>
        /// Called from Internal_Initialize. The collision box is a 24 by 24 square centered on
        /// Location.
        /// </summary>
        void Initialize()
        {
            Sprite.Init(MapRocketSheet, 0, 0, UpgradeState);
            CollisionBox = new Quail2D.BoundingBox2D(-12, -12, 12, 12);
            SmokeParticleTime = 1;
            AllowInput = true;
            ResetUFOTime();
            // The sound starts at once at volume 0; Update later raises it with ThrustAmount.
            ThrustSound = Main.SoundEffects.PlayLooping(Main.SoundEffects.MapRocketThrust, 0);
        }
        /// <summary>
        /// Stops and releases the looping engine sound and clears the reference, so the
        /// null-checked volume update in Update is skipped.
        /// </summary>
        void Kill()
        {
            ThrustSound.Stop();
            ThrustSound.Dispose();
            ThrustSound = null;
        }
        /// <summary>
        /// Per frame, in order: applies a pending hit, runs the explosion countdown, reads input,
        /// adds the belt and boss forces, applies drag and the speed cap, fires, emits smoke, moves
        /// and clamps Location, and may spawn a UFO. Forces are summed before drag, so MaxSpeed
        /// also limits the belt pushes.
        /// </summary>
        void Update()
        {            
            // Looks up the first EndBoss every frame on every level. Its lasers and Location are
            // only used on the end stage.
            EndBoss endboss = (Quail2D.Core.GameObjects.GameObjectCollections[typeof(AstroMan.EndBoss)] as Quail2D.cGameObjectCollection<AstroMan.EndBoss>).GameObjectsList[0];

            // Map levels are identified by the negated MapLevels value. Lasers are tested with
            // radius 24, and only when no hit is pending and the rocket is not exploding,
            // invincible or flashing.
            if (Main.CurrentLevelIndex == -(int)MapLevels.EndStage && !Hit && ExplodeTime == 0 && !Invincible && FlashTime == 0 && endboss.HitByLasers(Location, 24))
            {
                Hit = true;
            }

            if (Hit)
            {
                Hit = false;

                // On the map any hit is fatal. On the end stage a hit is fatal only if it empties
                // health.
                bool Exploded = Main.CurrentLevelIndex == -(int)MapLevels.Map;

                if (Main.CurrentLevelIndex == -(int)MapLevels.EndStage)
                {
                    if (!Main.GodMode)
                    {
                        // Example: QuarterHealth 6 drops to 2 and starts a 2 second flash.
                        // QuarterHealth 3 clamps to 0 and the rocket explodes.
                        Main.PlayerStats.QuarterHealth = Math.Max(Main.PlayerStats.QuarterHealth - 4, 0);
                        Main.PlayerStats.TotalDamageTaken++;
                    }

                    if (Main.PlayerStats.QuarterHealth == 0)
                    {
                        Exploded = true;
                        Main.PlayerStats.Deaths++;
                    }
                    else
                    {
                        FlashTime = 2;
                    }
                }

                if (Exploded)
                {
                    // 1.5 seconds of explosion before destruction. Input is cut and the engine
                    // muted at once.
                    ExplodeTime = 1.5f;
                    AllowInput = false;

                    ThrustSound.Volume = 0;

                    Main.EnemyExplode(Location);
                    // 72 particles, one every 5 degrees. Each angle is jittered slightly, and each
                    // particle is placed 0.05 seconds along its own velocity, so the burst does
                    // not start as a single point.
                    for (int i = 0; i < 360; i += 5)
                    {
                        float ExplodeAngleRadians = MathHelper.ToRadians(i + Quail2D.Core.RandomFloatRange(-1.5f, 3));
                        var newParticle = new GenericParticle();
                        newParticle.ParticleAnimationIndex = 27 + Quail2D.Core.RandomNumberGenerator.Next(6);
                        newParticle.Scale = new Vector2(Quail2D.Core.RandomFloatRange(0.35f, 0.15f));
                        newParticle.RotationRate = Quail2D.Core.RandomNumberGenerator.Next(-180, 180);
                        newParticle.Speed = new Vector2((float)Math.Cos(ExplodeAngleRadians), (float)Math.Sin(ExplodeAngleRadians)) * Quail2D.Core.RandomFloatRange(MapRocket.MaxSpeed, 100);
                        newParticle.InitialParticleLifeTime = Quail2D.Core.RandomFloatRange(0.5f, 0.25f);
                        newParticle.Location = Location + newParticle.Speed * 0.05f;
                        
                        Quail2D.Core.GameObjects.AddGameObject<GenericParticle>(ref newParticle, Layer);
                    }
                    Main.SoundEffects.Play(Main.SoundEffects.ShipExplode);
                }
            }

            // While exploding, the rest of Update is skipped, so the rocket neither moves nor
            // fires. When the countdown crosses zero the rocket is destroyed, and the current
            // level decides which handler follows.
            if (ExplodeTime > 0)
            {
                ExplodeTime -= Quail2D.Core.TimeElapsed;
                if (ExplodeTime <= 0)
                {
                    Destroy = true;

                    if (Main.CurrentLevelIndex == -(int)MapLevels.EndStage)
                    {
                        Main.Instance.EndBossKilledYou();
                    }
                    else
                    {
                        Main.MapRespawn();
                    }
                }

                return;
            }

            // Rotation is in degrees, with 0 meaning up. Rotation 0 gives -90 degrees, so cos is 0
            // and sin is -1, and forward is (0, -1) in Y-down screen space.
            float SpriteRadians = MathHelper.ToRadians(Sprite.SpriteTransform.Rotation - 90);
            float SpriteCos = (float)Math.Cos(SpriteRadians);
            float SpriteSin = (float)Math.Sin(SpriteRadians);

            // True only on the frame fire goes from released to held, and only with UpgradeState
            // at least 1.
            bool FirePressed = false;

            if (AllowInput)
            {
                if (Main.IsFireHeld() && UpgradeState >= 1)
                {
                    if (!IsFireHeld)
                    {
                        FirePressed = true;
                    }

                    IsFireHeld = true;
                }
                else
                {
                    IsFireHeld = false;
                }

                if (Main.IsShipThrustHeld())
                {
                    // Example: one second of thrust while facing up adds (0, -150) to Inertia
                    // before drag.
                    Inertia.X += SpriteCos * ThrustStrength * Quail2D.Core.TimeElapsed;
                    Inertia.Y += SpriteSin * ThrustStrength * Quail2D.Core.TimeElapsed;
                    ThrustAmount = Math.Min(ThrustAmount + 2 * Quail2D.Core.TimeElapsed, 1);
                }
                else
                {
                    ThrustAmount = Math.Max(ThrustAmount - 2 * Quail2D.Core.TimeElapsed, 0);
                }

                if (Main.IsLeftHeld())
                {
                    Sprite.SpriteTransform.Rotation -= RotationRate * Quail2D.Core.TimeElapsed;
                }
                if (Main.IsRightHeld())
                {
                    Sprite.SpriteTransform.Rotation += RotationRate * Quail2D.Core.TimeElapsed;
                }
            }
            else
            {
                // Without input the thrust ramp still falls, so smoke and engine volume fade out
                // instead of cutting off.
                ThrustAmount = Math.Max(ThrustAmount - 2 * Quail2D.Core.TimeElapsed, 0);
            }

            // Diff points from the rocket to MapCenter, so forces along it pull inward.
            Vector2 Diff = MapCenter - Location;

            float InnerBelt = 1275;

            // The inner belt force is positive only within 125 of distance 1275 and peaks there.
            // Example: at distance 1200, 1 - 75/125 = 0.4, times 1000 gives 400 units per second
            // squared toward MapCenter, or 110 with UpgradeState 3 or more. On other levels the
            // force is 0.
            float Strength = Main.CurrentLevelIndex == -(int)MapLevels.Map ? (1 - Math.Abs(Diff.Length() - InnerBelt) / 125) * (UpgradeState >= 3 ? 275 : 1000) : 0;

            if (Strength > 0 && Main.CurrentLevelIndex == -(int)MapLevels.Map)
            {
                Diff.Normalize();
                Inertia += Diff * Strength * Quail2D.Core.TimeElapsed;

                if (UpgradeState < 3)
                {
                    // Advice 5 is only shown while the belt is still at full strength, that is
                    // below upgrade 3.
                    Main.ShowPlayerAdvice(5);
                }
            }


            if (UpgradeState >= 3)
            {
                // The outer belt pulls back once the rocket is farther than 1800 (map) or 1000
                // (other levels) from MapCenter. Example: at 1900 on the map, (1900 - 1800) * 5 =
                // 500 toward MapCenter.
                float OuterBelt = Main.CurrentLevelIndex == -(int)MapLevels.Map ? 1800 : 1000;
                Strength = Diff.Length() - OuterBelt;
                Strength *= 5;
                if (Strength > 0)
                {
                    Diff.Normalize();
                    Inertia += Diff * Strength * Quail2D.Core.TimeElapsed;

                    if (!Main.PlayerStats.WarpDriveB)
                    {
                        Main.ShowPlayerAdvice(6);
                    }
                }
            }

            if (Main.CurrentLevelIndex == -(int)MapLevels.EndStage && !Invincible)
            {
                // Pushes the rocket away from the end boss inside 240 units. Example: at 200 units
                // the push is (240 - 200) * 10 = 400 outward.
                float MinDistance = 240;
                Diff = Location - endboss.Location;
                Strength = (MinDistance - Diff.Length()) * 10;
                if (Strength > 0)
                {
                    Diff.Normalize();
                    Inertia += Diff * Strength * Quail2D.Core.TimeElapsed;
                }
            }

            

            if (Inertia != Vector2.Zero)            
            {
                // Speed minus this frame's drag, then capped at MaxSpeed. Direction is kept, and a
                // result of 0 or less stops the rocket outright, so drag never reverses it.
                // Example: speed 210 at dt 0.02 becomes 209.5 and is capped to 200.
                float NewSpeed = Inertia.Length() - (AllowInput ? MapRocket.DragStrength : 400) * Quail2D.Core.TimeElapsed;

                if (NewSpeed > MaxSpeed)
                {
                    NewSpeed = MaxSpeed;
                }

                if (NewSpeed > 0)
                {
                    Inertia.Normalize();
                    Inertia *= NewSpeed;
                }
                else
                {
                    Inertia = Vector2.Zero;
                }
            }

            // Bullets inherit the rocket's velocity and facing and spawn 34 units forward of
            // Location.
            if (FirePressed)
            {
                var Bullet = new MapRocketBullet();
                Bullet.Inertia = Inertia;
                Bullet.CosRadians = SpriteCos;
                Bullet.SinRadians = SpriteSin;
                Bullet.Speed = MapRocket.MaxSpeed;
                Bullet.Rotation = Sprite.SpriteTransform.Rotation - 90;
                // Local offset (34, -8) rotated by the sprite angle. The second bullet below uses
                // (34, 8), so the pair is 16 units apart.
                Bullet.Location = new Vector2(Location.X + SpriteCos * 34 - SpriteSin * (-8), Location.Y + SpriteSin * 34 + SpriteCos * (-8));
                Quail2D.Core.GameObjects.AddGameObject<MapRocketBullet>(ref Bullet, Layer);

                if (UpgradeState >= 4)
                {
                    var Bullet2 = new MapRocketBullet();
                    Bullet2.Inertia = Inertia;
                    Bullet2.CosRadians = SpriteCos;
                    Bullet2.SinRadians = SpriteSin;
                    Bullet2.Speed = MapRocket.MaxSpeed;
                    Bullet2.Rotation = Sprite.SpriteTransform.Rotation - 90;
                    Bullet2.Location = new Vector2(Location.X + SpriteCos * 34 - SpriteSin * 8, Location.Y + SpriteSin * 34 + SpriteCos * 8);
                    Quail2D.Core.GameObjects.AddGameObject<MapRocketBullet>(ref Bullet2, Layer);
                }
                
                Main.SoundEffects.Play(Main.SoundEffects.MapRocketFire);
            }

            // Fixed-rate emitter: each pass consumes TimeBetweenSmokeParticles, so the particle
            // count per second does not depend on frame rate. Passes still run while ThrustAmount
            // is 0, which keeps the accumulator from building up.
            SmokeParticleTime += Quail2D.Core.TimeElapsed;
            while (SmokeParticleTime >= TimeBetweenSmokeParticles)
            {
                if (ThrustAmount > 0)
                {
                    // Next(-50, 50) / 10 gives a lateral offset from -5.0 to 4.9 around the
                    // nozzle, which sits 30 units behind Location.
                    float NozzleOffset = Quail2D.Core.RandomNumberGenerator.Next(-50, 50) / 10.0f;
                    var NewParticle = new GenericParticle();
                    NewParticle.ParticleAnimationIndex = 13;
                    NewParticle.Tint = Microsoft.Xna.Framework.Color.White;
                    NewParticle.Scale = new Vector2(0.15f + 0.1f * (float)Quail2D.Core.RandomNumberGenerator.NextDouble());
                    // Exhaust velocity is the rocket's velocity minus forward times
                    // ThrustStrength, scaled by ThrustAmount, so the smoke streams backward
                    // relative to the ship.
                    NewParticle.Speed = Inertia - new Vector2(SpriteCos, SpriteSin) * MapRocket.ThrustStrength * ThrustAmount;
                    NewParticle.InitialParticleLifeTime = 0.25f + 0.1f * (float)Quail2D.Core.RandomNumberGenerator.NextDouble();
                    // Adding Speed times the remaining accumulator moves the earlier passes of
                    // this frame further along. This spreads the particles as if each had been
                    // emitted at its own moment.
                    NewParticle.Location =  new Vector2(Location.X - SpriteCos * 30 - SpriteSin * NozzleOffset, Location.Y - SpriteSin * 30 + SpriteCos * NozzleOffset) + NewParticle.Speed * SmokeParticleTime;
                    Quail2D.Core.GameObjects.AddGameObject<GenericParticle>(ref NewParticle, Layer);

                    if (UpgradeState >= 2)
                    {
                        // Side exhausts sit at lateral offsets -12 and 12 with small jitter. The
                        // -12 one appears from UpgradeState 2 and the 12 one from 3.
                        NozzleOffset = -12 + Quail2D.Core.RandomNumberGenerator.Next(-3, 3) / 10.0f;                        
                        NewParticle = new GenericParticle();
                        NewParticle.ParticleAnimationIndex = 13;
                        NewParticle.Tint = Microsoft.Xna.Framework.Color.White;
                        NewParticle.Scale = new Vector2(0.08f + 0.07f * (float)Quail2D.Core.RandomNumberGenerator.NextDouble());
                        NewParticle.Speed = Inertia - new Vector2(SpriteCos, SpriteSin) * MapRocket.ThrustStrength * ThrustAmount;
                        NewParticle.InitialParticleLifeTime = 0.15f + 0.05f * (float)Quail2D.Core.RandomNumberGenerator.NextDouble();
                        NewParticle.Location = new Vector2(Location.X - SpriteCos * 30 - SpriteSin * NozzleOffset, Location.Y - SpriteSin * 30 + SpriteCos * NozzleOffset) + NewParticle.Speed * SmokeParticleTime;
                        Quail2D.Core.GameObjects.AddGameObject<GenericParticle>(ref NewParticle, Layer);
                    }
                    if (UpgradeState >= 3)
                    {
                        NozzleOffset = 12 + Quail2D.Core.RandomNumberGenerator.Next(-3, 3) / 10.0f;
                        NewParticle = new GenericParticle();
                        NewParticle.ParticleAnimationIndex = 13;
                        NewParticle.Tint = Microsoft.Xna.Framework.Color.White;
                        NewParticle.Scale = new Vector2(0.08f + 0.07f * (float)Quail2D.Core.RandomNumberGenerator.NextDouble());
                        NewParticle.Speed = Inertia - new Vector2(SpriteCos, SpriteSin) * MapRocket.ThrustStrength * ThrustAmount;
                        NewParticle.InitialParticleLifeTime = 0.15f + 0.05f * (float)Quail2D.Core.RandomNumberGenerator.NextDouble();
                        NewParticle.Location = new Vector2(Location.X - SpriteCos * 30 - SpriteSin * NozzleOffset, Location.Y - SpriteSin * 30 + SpriteCos * NozzleOffset) + NewParticle.Speed * SmokeParticleTime;
                        Quail2D.Core.GameObjects.AddGameObject<GenericParticle>(ref NewParticle, Layer);
                    }
                }

                SmokeParticleTime -= TimeBetweenSmokeParticles;
            }

            if (ThrustSound != null)
            {
                // Volume follows the thrust ramp, up to 0.8.
                ThrustSound.Volume = ThrustAmount * 0.8f;
            }

            // Position is clamped to the layer bounds. This stops movement at the edge but leaves
            // Inertia unchanged.
            Location += Inertia * Quail2D.Core.TimeElapsed;
            if (Location.X < 0) Location.X = 0;
            if (Location.Y < 0) Location.Y = 0;
            if (Location.X > Layer.Size.X) Location.X = Layer.Size.X;
            if (Location.Y > Layer.Size.Y) Location.Y = Layer.Size.Y;

            // The UFO timer only counts down on the map, farther than 800 from MapCenter, and with
            // no UFO present. Otherwise it keeps its current value.
            if ((MapCenter - Location).Length() > 800 && Main.MapUFOCollection.NumberOfObjects == 0 && (Main.CurrentLevelIndex == -(int)MapLevels.Map))
            {
                UfoTime -= Quail2D.Core.TimeElapsed;

                if (UfoTime <= 0)
                {
                    var Ufo = new MapUfo();
                    Ufo.Horizontal = Quail2D.Core.RandomChance(50);
                    Ufo.Direction = Quail2D.Core.RandomChance(50) ? -1 : 1;
                    // Horizontal UFOs start 700 units to the side opposite their Direction sign
                    // and 160 above or below. Vertical ones start 420 units opposite their
                    // Direction sign and 440 to either side. Example: Horizontal with Direction -1
                    // starts 700 to the right.
                    Ufo.Location = new Vector2(Location.X + (Ufo.Horizontal ? (Ufo.Direction == -1 ? 700 : -700) : (Quail2D.Core.RandomChance(50) ? 440 : -440)), 
                                               Location.Y + (!Ufo.Horizontal ? (Ufo.Direction == -1 ? 420 : -420) : (Quail2D.Core.RandomChance(50) ? 160 : -160)));                    
                    Quail2D.Core.GameObjects.AddGameObject<MapUfo>(ref Ufo, Layer);
                    ResetUFOTime();
                }
            }

            // The flash countdown runs after this frame's laser check has already read it.
            FlashTime = Math.Max(FlashTime - Quail2D.Core.TimeElapsed, 0);

            Sprite.SetBoundingBox(ref BoundingBox);
        }
        /// <summary>
        /// Centers the camera on the rocket, then clamps it to the layer. The right and bottom
        /// clamps come last, so on a layer smaller than the screen they win. Example: screen 800
        /// wide, rocket at X 100: 100 - 400 = -300, clamped to 0.
        /// </summary>
        void LateUpdate()
        {
            var Cam = Main.MainCamera;
            Cam.CameraPosition = Location - new Vector2(Cam.ScreenRect.Width / 2f, Cam.ScreenRect.Height / 2f);
            if (Cam.CameraPosition.X < 0) Cam.CameraPosition.X = 0;
            if (Cam.CameraPosition.Y < 0) Cam.CameraPosition.Y = 0;
            if (Cam.CameraPosition.X + Cam.ScreenRect.Width > Layer.Size.X) Cam.CameraPosition.X = Layer.Size.X - Cam.ScreenRect.Width;
            if (Cam.CameraPosition.Y + Cam.ScreenRect.Height > Layer.Size.Y) Cam.CameraPosition.Y = Layer.Size.Y - Cam.ScreenRect.Height;            
        }

        void ResetUFOTime()
        {
            // Called from Initialize and after each UFO spawn.
            UfoTime = Quail2D.Core.RandomFloatRange(7, 8);
        }


        /// <summary>
        /// Only records a hit; Update applies it on the next frame. Collisions are ignored while a
        /// hit is pending or while the rocket is destroyed, exploding, invincible or flashing.
        /// </summary>
        void Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, Quail2D.IGameObject<U>
        {
            if (Hit || Destroy || ExplodeTime > 0 || Invincible || FlashTime > 0)
            {
                return;
            }

            // On the end stage the boss's body only counts within 180 units of its Location.
            // Touching it farther out does nothing.
            if (Main.CurrentLevelIndex == -(int)MapLevels.EndStage)
            {
                if (typeof(U) == typeof(EndBossBullet) ||
                    typeof(U) == typeof(MapUfoBullet) ||
                    typeof(U) == typeof(MapAsteroid) ||
                    typeof(U) == typeof(MapUfo) ||
                    (       typeof(U) == typeof(EndBoss) &&
                            ((Quail2D.Core.GameObjects.GameObjectCollections[typeof(AstroMan.EndBoss)] as Quail2D.cGameObjectCollection<AstroMan.EndBoss>).GameObjectsList[0].Location - Location).Length() < 180))
                {
                    Hit = true;
                }
            }
            else if (typeof(U) == typeof(MapAsteroid) || 
                typeof(U) == typeof(MapUfo) || 
                typeof(U) == typeof(MapUfoBullet))
            {
                // Elsewhere, hits only count while input is allowed.
                if (AllowInput)
                {
                    Hit = true;
                }
            }
        }


        /// <summary>
        /// Nothing is drawn while exploding, so only the explosion particles are seen.
        /// </summary>
        void Draw()
        {      
            if (ExplodeTime == 0)
            {
                // Alpha is |sin((2 - FlashTime) * 2π)|: 0 at FlashTime 2, 1 at 1.75 and 0 at 1.5,
                // so the sprite pulses twice per second.
                Sprite.TintColor = FlashTime > 0 ? new Color(1, 1, 1, (float)Math.Abs(Math.Sin((2 - FlashTime) * 2 * Math.PI))) : Microsoft.Xna.Framework.Color.White;
                Sprite.CustomEffect = FlashTime > 0 ? Main.FlashEffect : null;
                Sprite.Draw();
            }
        }      

        

        #region IGameObject Building
        /// <summary>
        /// Stored for the owning collection and reset to -1 on initialize.
        /// </summary>
        int PrevObjectIndex;

        public int Internal_GetPrevObjectIndex()
        {
            return PrevObjectIndex;
        }
        public void Internal_SetPrevObjectIndex(int PrevObjectIndex)
        {
            this.PrevObjectIndex = PrevObjectIndex;
        }

        public bool Destroy;
        public bool Teleport;
        public Vector2 Location;
        public Quail2D.BoundingBox2D BoundingBox;
        public Quail2D.BoundingBox2D CollisionBox;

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
        public void Internal_GetBoundingBox(out Quail2D.BoundingBox2D BoundingBox)
        {
            BoundingBox = this.BoundingBox;
        }
        public void Internal_GetCollisionBox(out Quail2D.BoundingBox2D CollisionBox)
        {
            CollisionBox = this.CollisionBox;
        }

        public Quail2D.cGameObjectCollectionBase Internal_GetParentCollection()
        {
            return ParentCollection;
        }

        Quail2D.cGameObjectCollection<MapRocket> ParentCollection;
        public Quail2D.cLayer Layer;
        /// <summary>
        /// Sets Teleport so the first collision update treats the spawn position as a jump rather
        /// than a sweep from wherever Location was before.
        /// </summary>
        public void Internal_Initialize(Quail2D.cGameObjectCollection<MapRocket> ParentCollection, Quail2D.cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;
            PrevObjectIndex = -1;
            Teleport = true;
            Initialize();

            // OldLocation starts at the spawn point, so PrepareForCollision has a valid rewind
            // target.
            OldLocation = Location;
        }
        public void Internal_Kill()
        {
            Kill();
        }

        Vector2 OldLocation;
        public Vector2 CollisionStepMovement;

        /// <summary>
        /// Rewinds to the start-of-frame position, so the frame's movement can be replayed in
        /// CollisionStepMovement increments.
        /// </summary>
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
            // CollisionBox offset by Location into world coordinates. With the box from Initialize
            // it spans Location ±12.
            var TruncatedBoundingBox = new Quail2D.BoundingBox2D(ref CollisionBox, ref Location);

            if (ParentCollection.CollideWithTileMap && Layer.TileMap != null)
            {
                // Tile resolution only runs if the rocket moved this frame.
                if (Location != OldLocation)
                {
                    var TileMap = Layer.TileMap;
                    var TileSet = Layer.TileMap.TileSet;
                    int TileWidth = TileSet.TileWidth;
                    int TileHeight = TileSet.TileHeight;



                     bool Done = false;
                     // Repeats until a pass pushes nothing, because each push can bring another
                     // tile into contact.
                     do
                     {
                         // Tile range covered by the box, clamped to the map. A box lying wholly
                         // off one side gives an empty range and ends resolution.
                         int Tile1X = (int)TruncatedBoundingBox.X1 / TileWidth;
                         int Tile1Y = (int)TruncatedBoundingBox.Y1 / TileHeight;
                         int Tile2X = (int)TruncatedBoundingBox.X2 / TileWidth;
                         int Tile2Y = (int)TruncatedBoundingBox.Y2 / TileHeight;

                         if (Tile1X < 0) Tile1X = 0;
                         if (Tile1Y < 0) Tile1Y = 0;
                         if (Tile2X >= TileMap.Width) Tile2X = TileMap.Width - 1;
                         if (Tile2Y >= TileMap.Height) Tile2Y = TileMap.Height - 1;
                         if (Tile1X > Tile2X || Tile1Y > Tile2Y) break;

                         // Room for one leading column plus one leading row. The shared scratch
                         // array only ever grows.
                         int MinTilesToCheck = (Tile2Y - Tile1Y + 1) + (Tile2X - Tile1X + 1);
                         if (Quail2D.Core.TilesToCheck.Length < MinTilesToCheck) Quail2D.Core.TilesToCheck = new Microsoft.Xna.Framework.Point[MinTilesToCheck];

                         int TilesToCheckCount = 0;
                         // Leading column: the right edge when moving right, the left edge when
                         // moving left.
                         if (CollisionStepMovement.X > 0)
                         {
                             for (int CollisionY = Tile1Y; CollisionY <= Tile2Y; CollisionY++)
                             {
                                 Quail2D.Core.TilesToCheck[TilesToCheckCount++] = new Microsoft.Xna.Framework.Point(Tile2X, CollisionY);
                             }
                         }
                         if (CollisionStepMovement.X < 0)
                         {
                             for (int CollisionY = Tile1Y; CollisionY <= Tile2Y; CollisionY++)
                             {
                                 Quail2D.Core.TilesToCheck[TilesToCheckCount++] = new Microsoft.Xna.Framework.Point(Tile1X, CollisionY);
                             }
                         }
                         if (CollisionStepMovement.Y > 0)
                         {
                             // The leading row skips the corner column that the X pass already
                             // added; with no X movement it spans the whole width. Example: a box
                             // over columns 3 to 4 moving right and down adds column 4 for each
                             // row, then only column 3 of the bottom row.
                             for (int CollisionX = (CollisionStepMovement.X >= 0 ? Tile1X : Tile1X + 1); CollisionX <= (CollisionStepMovement.X <= 0 ? Tile2X : Tile2X - 1); CollisionX++)
                             {
                                 Quail2D.Core.TilesToCheck[TilesToCheckCount++] = new Microsoft.Xna.Framework.Point(CollisionX, Tile2Y);
                             }
                         }
                         if (CollisionStepMovement.Y < 0)
                         {
                             for (int CollisionX = (CollisionStepMovement.X >= 0 ? Tile1X : Tile1X + 1); CollisionX <= (CollisionStepMovement.X <= 0 ? Tile2X : Tile2X - 1); CollisionX++)
                             {
                                 Quail2D.Core.TilesToCheck[TilesToCheckCount++] = new Microsoft.Xna.Framework.Point(CollisionX, Tile1Y);
                             }
                         }

                         Done = true;
                         // The condition also ends the pass as soon as a tile has moved the
                         // rocket, since that sets Done to false.
                         for (int TilesToCheckIndex = 0; TilesToCheckIndex < TilesToCheckCount && Done != false; TilesToCheckIndex++)
                         {
                             int CollisionX = Quail2D.Core.TilesToCheck[TilesToCheckIndex].X;
                             int CollisionY = Quail2D.Core.TilesToCheck[TilesToCheckIndex].Y;

                             ushort TileID = TileMap.Map[CollisionX, CollisionY].TileID;

                             // ushort.MaxValue marks an empty cell.
                             if (TileID != ushort.MaxValue)
                             {
                                 Quail2D.eTileSolidity TileSolidity = TileSet.TileList[TileID].Solidity;

                                 if (TileSolidity == Quail2D.eTileSolidity.Solid)
                                 {
                                     // Signed distance needed to clear the tile along each axis.
                                     // It is negative when moving in the positive direction.
                                     float DistanceToTileX;
                                     if (CollisionStepMovement.X > 0)
                                     {
                                         DistanceToTileX = -(TruncatedBoundingBox.X2 - CollisionX * TileWidth);
                                     }
                                     else
                                     {
                                         DistanceToTileX = (CollisionX + 1) * TileWidth - TruncatedBoundingBox.X1;
                                     }

                                     float DistanceToTileY;
                                     if (CollisionStepMovement.Y > 0)
                                     {
                                         DistanceToTileY = -(TruncatedBoundingBox.Y2 - CollisionY * TileHeight);
                                     }
                                     else
                                     {
                                         DistanceToTileY = (CollisionY + 1) * TileHeight - TruncatedBoundingBox.Y1;
                                     }

                                     // Time to reach each face, in step units. An axis with no
                                     // movement gets float.MaxValue, so it is never the one
                                     // resolved.
                                     float TimeUntilHitX = CollisionStepMovement.X == 0 ? float.MaxValue : Math.Abs(DistanceToTileX / CollisionStepMovement.X);
                                     float TimeUntilHitY = CollisionStepMovement.Y == 0 ? float.MaxValue : Math.Abs(DistanceToTileY / CollisionStepMovement.Y);

                                     // A face shared with a solid neighbour is buried inside a
                                     // wall, so its time is discarded. For example, when moving
                                     // sideways and down, a solid tile above this one buries its
                                     // top face, so the hit is resolved on the side. This keeps
                                     // the rocket from catching on the seams between tiles.
                                     if (CollisionStepMovement.X != 0)
                                     {
                                         if (CollisionStepMovement.Y > 0)
                                         {
                                             if (CollisionY - 1 >= 0 && TileMap.Map[CollisionX, CollisionY - 1].TileID != ushort.MaxValue)
                                             {
                                                 Quail2D.eTileSolidity PerpendiculFaceSolidity = TileSet.TileList[TileMap.Map[CollisionX, CollisionY - 1].TileID].Solidity;
                                                 if (PerpendiculFaceSolidity == Quail2D.eTileSolidity.Solid) TimeUntilHitY = float.MaxValue;
                                             }
                                         }
                                         else if (CollisionStepMovement.Y < 0)
                                         {
                                             if (CollisionY + 1 < TileMap.Height && TileMap.Map[CollisionX, CollisionY + 1].TileID != ushort.MaxValue)
                                             {
                                                 Quail2D.eTileSolidity PerpendiculFaceSolidity = TileSet.TileList[TileMap.Map[CollisionX, CollisionY + 1].TileID].Solidity;
                                                 if (PerpendiculFaceSolidity == Quail2D.eTileSolidity.Solid) TimeUntilHitY = float.MaxValue;
                                             }
                                         }
                                     }

                                     if (CollisionStepMovement.Y != 0)
                                     {
                                         if (CollisionStepMovement.X > 0)
                                         {
                                             if (CollisionX - 1 >= 0 && TileMap.Map[CollisionX - 1, CollisionY].TileID != ushort.MaxValue)
                                             {
                                                 Quail2D.eTileSolidity PerpendiculFaceSolidity = TileSet.TileList[TileMap.Map[CollisionX - 1, CollisionY].TileID].Solidity;
                                                 if (PerpendiculFaceSolidity == Quail2D.eTileSolidity.Solid) TimeUntilHitX = float.MaxValue;
                                             }
                                         }
                                         else if (CollisionStepMovement.X < 0)
                                         {
                                             if (CollisionX + 1 < TileMap.Width && TileMap.Map[CollisionX + 1, CollisionY].TileID != ushort.MaxValue)
                                             {
                                                 Quail2D.eTileSolidity PerpendiculFaceSolidity = TileSet.TileList[TileMap.Map[CollisionX + 1, CollisionY].TileID].Solidity;
                                                 if (PerpendiculFaceSolidity == Quail2D.eTileSolidity.Solid) TimeUntilHitX = float.MaxValue;
                                             }
                                         }
                                     }

                                     // Resolves along the axis that is hit first, leaving a 0.1
                                     // gap, then the next pass runs with the moved box.
                                     if (TimeUntilHitX < TimeUntilHitY)
                                     {
                                         Location.X += DistanceToTileX + (CollisionStepMovement.X > 0 ? -0.1f : 0.1f);
                                     }
                                     else
                                     {
                                         Location.Y += DistanceToTileY + (CollisionStepMovement.Y > 0 ? -0.1f : 0.1f);
                                     }

                                     Done = false;
                                     break;
                                 }

                                 if (TileSolidity == Quail2D.eTileSolidity.OneWayTop)
                                 {
                                     // One-way tiles only stop downward movement, only in the
                                     // bottom row, and only if the box bottom was at or above the
                                     // tile top before this step.
                                     if (CollisionStepMovement.Y > 0 && CollisionY == Tile2Y)
                                     {
                                         if (TruncatedBoundingBox.Y2 - CollisionStepMovement.Y <= CollisionY * TileHeight)
                                         {
                                             // X position where the box bottom crossed the tile
                                             // top, found by stepping back along the step's slope.
                                             // The box must overlap the tile horizontally at that
                                             // point.
                                             float CrossPoint = Location.X - (CollisionStepMovement.X / CollisionStepMovement.Y) * (TruncatedBoundingBox.Y2 - CollisionY * TileHeight);
                                             if (CrossPoint + CollisionBox.X1 < (CollisionX + 1) * TileWidth && CrossPoint + CollisionBox.X2 > CollisionX * TileWidth)
                                             {
                                                 // Lands on top with a 0.1 gap. There is no break,
                                                 // but the for condition ends this pass.
                                                 Location.Y = CollisionY * TileHeight - CollisionBox.Y2 - 0.1f;
                                                 Done = false;
                                             }
                                         }
                                     }
                                 }
                             }

                         } // for (int TilesToCheckIndex...

                         // The box is recomputed from the possibly moved Location for the next
                         // pass.
                         TruncatedBoundingBox.Set(ref CollisionBox, ref Location);

                     } while (Done == false);
                } // if (Location != OldLocation)
                                
            }


            // Object collisions are delegated to the collection of each listed type, which
            // receives this rocket by reference.
            if (ParentCollection.CollideWithObjectTypes != null)
            {
                foreach (var ObjectType in ParentCollection.CollideWithObjectTypes)
                {
                    Quail2D.Core.GameObjects.GameObjectCollections[ObjectType].CollisionCheckOnLayer(ref this, ObjectIndex, LayerIndex);
                }
            }
        }
        public void Internal_Update()
        {
            Update();
        }
        public void Internal_LateUpdate()
        {
            LateUpdate();
        }
        public void Internal_UpdateWithCollisions()
        {
            // Start-of-frame position, recorded before Update moves Location.
            OldLocation = Location;
            Update();

            // A teleport discards the frame's movement for collision purposes, so no sweep happens
            // across the jump.
            if (Teleport)
            {
                Teleport = false;
                OldLocation = Location;
            }

            // Example: a move of (10, 0) with 5 collision steps gives (2, 0) per step.
            CollisionStepMovement = Location != OldLocation ? (Location - OldLocation) / Quail2D.Core.NumberOfCollisionSteps : Vector2.Zero;
        }
        public void Internal_Draw()
        {
            Quail2D.Display.LocalLocation = Location;
            Draw();
        }
        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, Quail2D.IGameObject<U>
        {
            Collide<U>(ref GameObject, ObjectIndex);
        }
        #endregion
    }
}
