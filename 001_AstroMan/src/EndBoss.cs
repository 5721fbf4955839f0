/*
 * Runs a two-form end boss as a struct game object. Update drives a state machine over
 * eEndBossAction: the boss travels between five points around the layer centre. At each stop it
 * fires rotating lasers, launches a pair of MapUfo objects, or keeps firing bullet volleys from a
 * twin-barrelled launcher that turns toward the first rocket. Collide takes damage from
 * MapRocketBullet objects, and running out of hit points starts a death sequence timed by
 * FlashTime and DieCounter: explosions, a one-second fade, then a faster second form without base
 * or lasers, whose own death destroys the boss and calls Main.Instance.EndBossDead. The Internal_
 * members hold the collection and layer, split each frame's move into collision steps, push the
 * box out of tiles and forward object collisions to Collide.
 */
using System;
using System.Linq;
using Quail2D;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace AstroMan
{
    /// <summary>
    /// DieCounter tracks the phase: 0 is the first form with base and four lasers, 1 is the
    /// one-second fade between forms, 2 is the second form.
    /// </summary>
    public struct EndBoss : IGameObject<EndBoss>
    {
        /// <summary>
        /// These sheets must be assigned before any boss is initialized, because Initialize and
        /// Draw read them.
        /// </summary>
        public static cSpriteSheet EndBossSheet;
        public static cSpriteSheet MapUfoSheet;
        public static cSpriteSheet LaserSheet;

        /// <summary>
        /// 125 units per second in the first form; Update uses 1.5 times this (187.5) once
        /// DieCounter is non-zero.
        /// </summary>
        const float MaxMoveSpeed = 250f / 2f;
        /// <summary>
        /// Base seconds between volleys; ResetShootTime adds a quarter second for each step of the
        /// difficulty value.
        /// </summary>
        const float TimeBetweenShots = .5f;

        /// <summary>
        /// Each part is drawn relative to Location. The launcher's rotation aims the bullets, and
        /// the cover copies it except while the UFO actions turn it separately.
        /// </summary>
        cSprite BaseSprite;
        cSprite LauncherSprite;
        cSprite CoverSprite;
        cSprite CapSprite;
        /// <summary>
        /// For each laser, its rotation plus 90 degrees gives the beam direction that both
        /// HitByLasers and Draw use.
        /// </summary>
        cSprite LaserSprite1;
        cSprite LaserSprite2;
        cSprite LaserSprite3;
        cSprite LaserSprite4;

        /// <summary>
        /// A laser is hit-tested and drawn only while its value is above zero.
        /// </summary>
        int LaserHitPoints1;
        int LaserHitPoints2;
        int LaserHitPoints3;
        int LaserHitPoints4;

        /// <summary>
        /// Backing field; assign through CurrentAction so that ChangeCurrentAction's side effects
        /// run.
        /// </summary>
        eEndBossAction fCurrentAction;
        /// <summary>
        /// Ramps up toward the maximum, scales down within 100 units of the destination, and also
        /// gates the volley timer.
        /// </summary>
        float MoveSpeed;
        /// <summary>
        /// 0 to 3 are the four points 700 units out from the layer centre, and 4 is the centre
        /// itself.
        /// </summary>
        int DestinationIndex;
        Vector2 Destination;
        /// <summary>
        /// Counts down to the next volley and only runs while MoveSpeed is high enough.
        /// </summary>
        float ShootTime;
        /// <summary>
        /// Seconds since the last action change. It is reset by ChangeCurrentAction and compared
        /// against 1, 4 and 8 to end timed actions.
        /// </summary>
        public float ActionTime;
        /// <summary>
        /// Base spin in degrees per second; it eases toward TargetSpinRate by 20 degrees per second
        /// each second.
        /// </summary>
        float SpinRate;
        float TargetSpinRate;
        /// <summary>
        /// Counts destination picks; the fourth pick resets it and forces the centre point.
        /// </summary>
        int DestinationCounter;
        /// <summary>
        /// Accumulates frame time so that explosions come out every 0.05 seconds, whatever the
        /// frame length.
        /// </summary>
        float ExplodeTime;

        /// <summary>
        /// 300 on Normal, 150 otherwise, and set to 50 when the second form starts.
        /// </summary>
        int HitPoints;
        /// <summary>
        /// Serves three timers: the 0.2 s hit flash, the 8 s death sequence and the 1 s fade
        /// between forms. Draw turns it into the tint alpha.
        /// </summary>
        float FlashTime;
        /// <summary>
        /// Drops by one per Update and stops at zero.
        /// </summary>
        int InvulnerabilityFrameCounter;

        /// <summary>
        /// Set by a lethal hit and cleared when the second form starts. While it is set, Collide
        /// ignores every hit.
        /// </summary>
        bool Die;
        int DieCounter;

        /// <summary>
        /// The setter always calls ChangeCurrentAction, even for the current value, so setting Move
        /// while already moving picks a new destination and zeroes ActionTime.
        /// </summary>
        public eEndBossAction CurrentAction
        {
            get { return fCurrentAction; }
            set { ChangeCurrentAction(value); }
        }


        /// <summary>
        /// Runs from Internal_Initialize. It sets up sprites, boxes and hit points but leaves
        /// Location as the creator set it.
        /// </summary>
        void Initialize()
        {
            // The collision box spans 250 units on each side of Location and is used only for tile
            // tests. Bullet hits use a separate radius in Collide.
            CollisionBox = new BoundingBox2D(-250, -250, 250, 250);
            BoundingBox = new BoundingBox2D(-10000, -10000, 10000, 10000);

            // Each sprite is placed at offset 0,0, so it sits on Location. All four lasers share
            // index 4 on the sheet and differ only by rotation.
            BaseSprite.Init(EndBossSheet, 0, 0, 0);
            LauncherSprite.Init(EndBossSheet, 0, 0, 1);
            CoverSprite.Init(EndBossSheet, 0, 0, 2);
            CapSprite.Init(EndBossSheet, 0, 0, 3);
            LaserSprite1.Init(EndBossSheet, 0, 0, 4);
            LaserSprite2.Init(EndBossSheet, 0, 0, 4);
            LaserSprite3.Init(EndBossSheet, 0, 0, 4);
            LaserSprite4.Init(EndBossSheet, 0, 0, 4);
            // Starts at 4 so that the first random pick in ChooseNewDestination may be any of 0 to
            // 3.
            DestinationIndex = 4;
            // With action None, none of the action branches in Update run and TargetSpinRate is 0,
            // so the boss stays idle until CurrentAction is assigned from outside.
            CurrentAction = eEndBossAction.None;
            HitPoints = Main.PlayerStats.GameDifficulty == eGameDifficulty.Normal ? 300 : 150;
            LaserHitPoints1 = 50;
            LaserHitPoints2 = 50;
            LaserHitPoints3 = 50;
            LaserHitPoints4 = 50;
        }


        void Update()
        {
            // Counts down without going negative.
            InvulnerabilityFrameCounter = InvulnerabilityFrameCounter > 0 ? InvulnerabilityFrameCounter - 1 : 0;

            // While a timer runs, this block handles the death sequence and, once the timer
            // expires, the step to the next phase.
            if (FlashTime > 0)
            {
                FlashTime -= Core.TimeElapsed;

                // In the first form and the final death (DieCounter 0 or 2), FlashTime runs from 8
                // to 3, which gives five seconds of explosions: about 100 at one every 0.05 s.
                if (Die && DieCounter != 1 && FlashTime > 3)
                {
                    ExplodeTime += Core.TimeElapsed;

                    // The loop catches up on long frames. For example, 0.12 s accumulated yields
                    // two explosions and leaves 0.02 s.
                    while (ExplodeTime >= 0.05f)
                    {
                        float Angle = MathHelper.ToRadians(Core.RandomFloatRange(0, 360));
                        // Each explosion lands at a random angle and 25 to 155 units from Location
                        // plus the base sprite's origin.
                        Main.EndBossExplode(Location + BaseSprite.SpriteTransform.Origin + new Vector2((float)Math.Cos(Angle), (float)Math.Sin(Angle)) * Core.RandomFloatRange(25, 155));
                        ExplodeTime -= 0.05f;
                    }
                }
                else if (Die && DieCounter == 0)
                    FlashTime = 0;

                // Clamps any overshoot so the Draw formulas never see a negative time.
                if (FlashTime <= 0)
                {
                    FlashTime = 0;

                    if (Die)
                    {
                        // The second form's death ends here: the boss is marked for removal and
                        // Main is told.
                        if (DieCounter == 2)
                        {
                            Destroy = true;
                            Main.Instance.EndBossDead();
                        }
                        else
                        {
                            // The step from 0 to 1 starts the one-second fade. The step from 1 to
                            // 2 ends Die, gives 50 hit points and sets Move, which picks the first
                            // destination of the second form.
                            DieCounter++;

                            if (DieCounter == 1)
                            {
                                FlashTime = 1;
                                // Realigns the cover with the launcher, because a lethal hit
                                // during PrepareUfos, LaunchUfos or PrepareTurrets can leave them
                                // pointing apart.
                                CoverSprite.SpriteTransform.Rotation = LauncherSprite.SpriteTransform.Rotation;
                            }
                            else
                            {
                                Die = false;
                                HitPoints = 50;
                                CurrentAction = eEndBossAction.Move;
                            }
                        }
                    }
                }
            }

            // Travel toward Destination.
            if (CurrentAction == eEndBossAction.Move)
            {
                float DistanceToDestination = (Location - Destination).Length();
                // This local shadows the constant inside this block only, giving 187.5 once the
                // second form starts.
                var MaxMoveSpeed = DieCounter == 0 ? EndBoss.MaxMoveSpeed : EndBoss.MaxMoveSpeed * 1.5f;

                // Inside 100 units the speed is proportional to the distance left. For example, 50
                // units away in the first form gives 50/100*125 = 62.5. The spin target also slows
                // to 12.5 near the laser points 0 and 1 and to 25 near the centre, while points 2
                // and 3 keep 45.
                if (DistanceToDestination < 100)
                {
                    MoveSpeed = DistanceToDestination / 100 * MaxMoveSpeed;

                    if (DestinationIndex <= 1)
                        TargetSpinRate = 25 / 2f;
                    else if (DestinationIndex == 4)
                        TargetSpinRate = 25;
                }
                else
                    MoveSpeed = Math.Min(MoveSpeed + (MaxMoveSpeed / 1.5f) * Core.TimeElapsed, MaxMoveSpeed);

                // Arrival within 5 units picks the stop's action by point: 0 or 1 fire lasers, 2
                // or 3 prepare UFOs, 4 spins lasers. The second form has no stop actions and goes
                // straight on to a new point.
                if (DistanceToDestination < 5)
                {
                    if (DieCounter == 0)
                    {
                        if (DestinationIndex <= 1)
                            CurrentAction = eEndBossAction.FireLasers;
                        else if (DestinationIndex <= 3)
                            CurrentAction = eEndBossAction.PrepareUfos;
                        else
                            CurrentAction = eEndBossAction.SpinLasers;
                    }
                    else
                        CurrentAction = eEndBossAction.Move;
                }
                else
                    Location += Vector2.Normalize(Destination - Location) * Math.Min(MoveSpeed * Core.TimeElapsed, DistanceToDestination);
            }

            // The launcher aims and fires while moving and during both laser actions.
            if (CurrentAction == eEndBossAction.Move || CurrentAction == eEndBossAction.FireLasers || CurrentAction == eEndBossAction.SpinLasers)
            {
                // The target is entry 0 of MapRocketCollection, so that collection must hold at
                // least one object while the boss is active.
                Vector2 ToTarget = Main.MapRocketCollection.GameObjectsList[0].Location - Location;

                // When the rocket sits exactly on Location, the launcher keeps its angle.
                if (ToTarget.X != 0 || ToTarget.Y != 0)
                {
                    // Atan2 gives -180 to 180 degrees. The loop maps this into 0 up to 360,
                    // matching the launcher's range.
                    float Angle = MathHelper.ToDegrees((float)(Math.Atan2(ToTarget.Y, ToTarget.X)));

                    while (Angle < 0)
                        Angle += 360;

                    if (Angle >= 360)
                        Angle = Angle % 360;

                    // The launcher has two opposite barrels, at rotation+90 and rotation+270. The
                    // turn is taken toward whichever barrel's difference to the target is smaller
                    // in magnitude.
                    float Diff = Helper.AngleDifference((LauncherSprite.SpriteTransform.Rotation + 90) % 360, Angle);
                    float Diff2 = Helper.AngleDifference((LauncherSprite.SpriteTransform.Rotation + 270) % 360, Angle);
                    float RotateAmount = Math.Abs(Diff) < Math.Abs(Diff2) ? Diff : Diff2;
                    // The turn is capped at 30 degrees per second (integer 360/12), scaled by
                    // frame time, and the sign of the difference is kept.
                    RotateAmount = Math.Min(Math.Abs(RotateAmount), (360 / 12) * Core.TimeElapsed) * Math.Sign(RotateAmount);

                    LauncherSprite.SpriteTransform.Rotation += RotateAmount;

                    // Wraps the launcher rotation into [0, 360) so that the +90/+270 sums and the
                    // modulo above stay valid.
                    while (LauncherSprite.SpriteTransform.Rotation < 0)
                        LauncherSprite.SpriteTransform.Rotation += 360;

                    if (LauncherSprite.SpriteTransform.Rotation >= 360)
                        LauncherSprite.SpriteTransform.Rotation = LauncherSprite.SpriteTransform.Rotation % 360;

                    // The cover copies the launcher outside the UFO actions.
                    CoverSprite.SpriteTransform.Rotation = LauncherSprite.SpriteTransform.Rotation;
                }

                // This comparison uses the constant, not the block-local speed above, so the
                // threshold is 62.5 in both forms. The timer stops within the last 50 units of a
                // first-form approach, and it stays paused during lasers, because MoveSpeed keeps
                // its small arrival value (under 5% of the maximum).
                if (MoveSpeed > (MaxMoveSpeed / 2))
                    ShootTime -= Core.TimeElapsed;

                // A volley is four bullets, two from each barrel.
                if (ShootTime <= 0)
                {
                    float Angle = MathHelper.ToRadians(LauncherSprite.SpriteTransform.Rotation + 90);
                    float Angle2 = MathHelper.ToRadians(LauncherSprite.SpriteTransform.Rotation + 270);
                    Vector2 Dir = new Vector2((float)Math.Cos(Angle), (float)Math.Sin(Angle)), Dir2 = new Vector2((float)Math.Cos(Angle2), (float)Math.Sin(Angle2));
                    EndBossBullet Bullet;

                    Bullet = new EndBossBullet();
                    Bullet.Speed = Dir * 300f;
                    // Each bullet starts 108 units along its barrel and 14 units to either side,
                    // using the perpendicular (-Y, X), and flies at 300 units per second along the
                    // barrel.
                    Bullet.Location = Location + Dir * 108 + new Vector2(-Dir.Y, Dir.X) * 14;
                    Core.GameObjects.AddGameObject(ref Bullet, Layer);

                    Bullet = new EndBossBullet();
                    Bullet.Speed = Dir * 300f;
                    Bullet.Location = Location + Dir * 108 + new Vector2(-Dir.Y, Dir.X) * -14;
                    Core.GameObjects.AddGameObject(ref Bullet, Layer);

                    Bullet = new EndBossBullet();
                    Bullet.Speed = Dir2 * 300f;
                    Bullet.Location = Location + Dir2 * 108 + new Vector2(-Dir2.Y, Dir2.X) * 14;
                    Core.GameObjects.AddGameObject(ref Bullet, Layer);

                    Bullet = new EndBossBullet();
                    Bullet.Speed = Dir2 * 300f;
                    Bullet.Location = Location + Dir2 * 108 + new Vector2(-Dir2.Y, Dir2.X) * -14;
                    Core.GameObjects.AddGameObject(ref Bullet, Layer);

                    Main.SoundEffects.Play(Main.SoundEffects.UfoFire);

                    // Restarts the timer after each volley.
                    ResetShootTime();
                }
            }

            // Turns the launcher to 0 or 180 degrees, whichever is nearer, and the cover to 90 or
            // 270, each at up to 90 degrees per second.
            if (CurrentAction == eEndBossAction.PrepareUfos)
            {
                float Diff = Helper.AngleDifference(LauncherSprite.SpriteTransform.Rotation, 0);
                float Diff2 = Helper.AngleDifference((LauncherSprite.SpriteTransform.Rotation + 180) % 360, 0);
                float RotateAmount = Math.Abs(Diff) < Math.Abs(Diff2) ? Diff : Diff2;
                float Rotation = Math.Min(Math.Abs(RotateAmount), 90 * Core.TimeElapsed) * Math.Sign(RotateAmount);

                LauncherSprite.SpriteTransform.Rotation += Rotation;

                while (LauncherSprite.SpriteTransform.Rotation < 0)
                    LauncherSprite.SpriteTransform.Rotation += 360;

                if (LauncherSprite.SpriteTransform.Rotation >= 360)
                    LauncherSprite.SpriteTransform.Rotation = LauncherSprite.SpriteTransform.Rotation % 360;

                Diff = Helper.AngleDifference(CoverSprite.SpriteTransform.Rotation, 90);
                Diff2 = Helper.AngleDifference((CoverSprite.SpriteTransform.Rotation + 180) % 360, 90);
                float RotateAmount2 = Math.Abs(Diff) < Math.Abs(Diff2) ? Diff : Diff2;
                Rotation = Math.Min(Math.Abs(RotateAmount2), 90 * Core.TimeElapsed) * Math.Sign(RotateAmount2);

                CoverSprite.SpriteTransform.Rotation += Rotation;

                while (CoverSprite.SpriteTransform.Rotation < 0)
                    CoverSprite.SpriteTransform.Rotation += 360;

                if (CoverSprite.SpriteTransform.Rotation >= 360)
                    CoverSprite.SpriteTransform.Rotation = CoverSprite.SpriteTransform.Rotation % 360;

                // Both differences were measured before this frame's turn, so the switch waits
                // until each was already under a quarter degree.
                if (Math.Abs(RotateAmount) < .25f && Math.Abs(RotateAmount2) < .25f)
                    CurrentAction = eEndBossAction.LaunchUfos;
            }

            // LaunchUfos waits one second, while Draw slides two UFO sprites out to 240 units,
            // then spawns the real MapUfo objects exactly where those previews end.
            if (CurrentAction == eEndBossAction.LaunchUfos && ActionTime >= 1f)
            {
                MapUfo Ufo = new MapUfo();
                Ufo.Horizontal = false;
                Ufo.ReversePerp = true;
                // Both UFOs get direction 1 after stopping at point 2 and -1 after point 3. Only
                // the left one sets ReversePerp.
                Ufo.Direction = DestinationIndex == 2 ? 1 : -1;
                Ufo.Location = new Vector2(Location.X - 240, Location.Y);
                Core.GameObjects.AddGameObject(ref Ufo, Layer);

                Ufo = new MapUfo();
                Ufo.Horizontal = false;
                Ufo.Direction = DestinationIndex == 2 ? 1 : -1;
                Ufo.Location = new Vector2(Location.X + 240, Location.Y);
                Core.GameObjects.AddGameObject(ref Ufo, Layer);

                // The UFOs are spawned only once, because the action changes right away.
                CurrentAction = eEndBossAction.PrepareTurrets;
            }

            // Turns the cover back to 0 or 180 degrees at up to 90 degrees per second, then
            // resumes moving once it is within a quarter degree.
            if (CurrentAction == eEndBossAction.PrepareTurrets)
            {
                float Diff = Helper.AngleDifference(CoverSprite.SpriteTransform.Rotation, 0);
                float Diff2 = Helper.AngleDifference((CoverSprite.SpriteTransform.Rotation + 180) % 360, 0);
                float RotateAmount = Math.Abs(Diff) < Math.Abs(Diff2) ? Diff : Diff2;
                float Rotation = Math.Min(Math.Abs(RotateAmount), 90 * Core.TimeElapsed) * Math.Sign(RotateAmount);

                CoverSprite.SpriteTransform.Rotation += Rotation;

                while (CoverSprite.SpriteTransform.Rotation < 0)
                    CoverSprite.SpriteTransform.Rotation += 360;

                if (CoverSprite.SpriteTransform.Rotation >= 360)
                    CoverSprite.SpriteTransform.Rotation = CoverSprite.SpriteTransform.Rotation % 360;

                if (Math.Abs(RotateAmount) < .25f)
                    CurrentAction = eEndBossAction.Move;
            }

            // FireLasers lasts 4 seconds and SpinLasers 8. ActionTime is compared before this
            // frame's increment.
            if ((CurrentAction == eEndBossAction.FireLasers || CurrentAction == eEndBossAction.SpinLasers) && ActionTime > (CurrentAction == eEndBossAction.FireLasers ? 4 : 8))
                CurrentAction = eEndBossAction.Move;

            // Eases the spin by 20 degrees per second each second. For example, going from 45 down
            // to 12.5 takes about 1.6 s.
            if (SpinRate < TargetSpinRate)
                SpinRate = Math.Min(SpinRate + 20 * Core.TimeElapsed, TargetSpinRate);
            else if (SpinRate > TargetSpinRate)
                SpinRate = Math.Max(SpinRate - 20 * Core.TimeElapsed, TargetSpinRate);

            // Added after all the action checks, so a freshly changed action starts counting from
            // this frame's time.
            ActionTime += Core.TimeElapsed;

            // Spin rates reached here are never negative, so the base only needs the upper wrap,
            // applied once per frame.
            BaseSprite.SpriteTransform.Rotation += SpinRate * Core.TimeElapsed;

            if (BaseSprite.SpriteTransform.Rotation > 360)
                BaseSprite.SpriteTransform.Rotation -= 360;

            // The four lasers form a cross: the base angle plus 0, 90, 180 and 270 degrees.
            LaserSprite1.SpriteTransform.Rotation = BaseSprite.SpriteTransform.Rotation;
            LaserSprite2.SpriteTransform.Rotation = (BaseSprite.SpriteTransform.Rotation + 90) % 360;
            LaserSprite3.SpriteTransform.Rotation = (BaseSprite.SpriteTransform.Rotation + 180) % 360;
            LaserSprite4.SpriteTransform.Rotation = (BaseSprite.SpriteTransform.Rotation + 270) % 360;
        }

        /// <summary>
        /// Tests a circle against the beams and changes no state; it returns false unless a laser
        /// action is active. Each live laser's beam is the segment from 200 to 3000 units out from
        /// Location along rotation+90.
        /// </summary>
        public bool HitByLasers(Vector2 ObjectLocation, float ObjectCollisionRadius)
        {
            if (CurrentAction != eEndBossAction.FireLasers && CurrentAction != eEndBossAction.SpinLasers)
                return false;

            if (LaserHitPoints1 > 0)
            {
                // Turns the laser's angle in degrees into a unit direction.
                Vector2 Dir = new Vector2((float)Math.Cos(MathHelper.ToRadians(LaserSprite1.SpriteTransform.Rotation + 90)), (float)Math.Sin(MathHelper.ToRadians(LaserSprite1.SpriteTransform.Rotation + 90)));

                if (Helper.LineSegmentCircleIntersect(Location + Dir * 200, Location + Dir * 3000, ObjectLocation, ObjectCollisionRadius))
                    return true;
            }

            if (LaserHitPoints2 > 0)
            {
                Vector2 Dir = new Vector2((float)Math.Cos(MathHelper.ToRadians(LaserSprite2.SpriteTransform.Rotation + 90)), (float)Math.Sin(MathHelper.ToRadians(LaserSprite2.SpriteTransform.Rotation + 90)));

                if (Helper.LineSegmentCircleIntersect(Location + Dir * 200, Location + Dir * 3000, ObjectLocation, ObjectCollisionRadius))
                    return true;
            }

            if (LaserHitPoints3 > 0)
            {
                Vector2 Dir = new Vector2((float)Math.Cos(MathHelper.ToRadians(LaserSprite3.SpriteTransform.Rotation + 90)), (float)Math.Sin(MathHelper.ToRadians(LaserSprite3.SpriteTransform.Rotation + 90)));

                if (Helper.LineSegmentCircleIntersect(Location + Dir * 200, Location + Dir * 3000, ObjectLocation, ObjectCollisionRadius))
                    return true;
            }

            if (LaserHitPoints4 > 0)
            {
                Vector2 Dir = new Vector2((float)Math.Cos(MathHelper.ToRadians(LaserSprite4.SpriteTransform.Rotation + 90)), (float)Math.Sin(MathHelper.ToRadians(LaserSprite4.SpriteTransform.Rotation + 90)));

                if (Helper.LineSegmentCircleIntersect(Location + Dir * 200, Location + Dir * 3000, ObjectLocation, ObjectCollisionRadius))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Every fourth call picks the centre. Other calls draw 0 to 3, retrying until the pick
        /// differs from the current point; for example, from point 1 the result is 0, 2 or 3.
        /// </summary>
        void ChooseNewDestination()
        {
            int NewDestinationIndex;

            // After the counter resets, the next three picks are random.
            if (++DestinationCounter == 4)
            {
                DestinationCounter = 0;
                NewDestinationIndex = 4;
            }
            else
            {
                do
                {
                    NewDestinationIndex = Core.RandomNumberGenerator.Next(4);
                } while (NewDestinationIndex == DestinationIndex);
            }

            switch (NewDestinationIndex)
            {
                case 0: Destination = new Vector2(-1, 0); break;
                case 1: Destination = new Vector2(1, 0); break;
                case 2: Destination = new Vector2(0, -1); break;
                case 3: Destination = new Vector2(0, 1); break;
                case 4: Destination = new Vector2(0, 0); break;
            }

            // Scales the unit direction by 700 and offsets it by the layer centre. For example, a
            // 2000 by 1600 layer and point 1 give (1700, 800).
            Destination = Destination * 700 + new Vector2(Layer.Size.X / 2f, Layer.Size.Y / 2f);
            // Stored so the next random pick can avoid repeating this point.
            DestinationIndex = NewDestinationIndex;
        }


        /// <summary>
        /// Every change zeroes ActionTime. Only Move has extra setup: a new destination, a fresh
        /// volley timer and a spin target of 45.
        /// </summary>
        void ChangeCurrentAction(eEndBossAction NewAction)
        {
            fCurrentAction = NewAction;

            switch (NewAction)
            {
                case eEndBossAction.Move:
                    ChooseNewDestination();
                    ResetShootTime();
                    TargetSpinRate = 45;
                    break;
            }

            ActionTime = 0;
        }

        /// <summary>
        /// For example, if the difficulty value casts to 2, volleys come every 0.5 + 2*0.25 = 1
        /// second.
        /// </summary>
        void ResetShootTime()
        {
            ShootTime = TimeBetweenShots + (int)Main.PlayerStats.GameDifficulty * .25f;
        }


        /// <summary>
        /// Handles only MapRocketBullet and ignores every other type. It reads and writes the
        /// bullet through Main.MapRocketBulletCollection at ObjectIndex rather than through the
        /// GameObject argument.
        /// </summary>
        void Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            if (Die)
                return;

            if (typeof(U) == typeof(MapRocketBullet))
            {
                // A bullet already marked destroyed cannot hit again.
                if (Main.MapRocketBulletCollection.GameObjectsList[ObjectIndex].Destroy)
                    return;

                // A hit is a distance test from Location, not the collision box: 180 units in the
                // first form and 125 after.
                if ((Main.MapRocketBulletCollection.GameObjectsList[ObjectIndex].Location - this.Location).Length() <= (DieCounter == 0 ? 180 : 125))
                {
                    // Marks the stored bullet destroyed so it cannot score twice.
                    Main.MapRocketBulletCollection.GameObjectsList[ObjectIndex].Destroy = true;

                    // Starts the 0.2 s hit flash that Draw turns into a single pulse.
                    FlashTime = .2f;

                    // An exact zero test is enough, because the Die flag blocks every later hit.
                    if (--HitPoints == 0)
                    {
                        // The Die action stops movement, aiming and shooting and zeroes
                        // ActionTime, while FlashTime 8 starts the timed sequence in Update.
                        CurrentAction = eEndBossAction.Die;
                        Die = true;
                        FlashTime = 8;

                        // On the second form's lethal hit, the first rocket is made invincible.
                        if (DieCounter == 2)
                            Main.MapRocketCollection.GameObjectsList[0].Invincible = true;
                    }
                }
            }
        }

        /// <summary>
        /// Sprite coordinates are offsets from Location, because Internal_Draw sets
        /// Display.LocalLocation first.
        /// </summary>
        void Draw()
        {
            // Hides the boss once FlashTime reaches 3 during a death. Since Update zeroes
            // FlashTime at that point in the first form, this in effect hides only the final
            // death's last three seconds.
            if (Die && DieCounter != 1 && FlashTime <= 3)
                return;

            // Beams are drawn before every other part.
            if (CurrentAction == eEndBossAction.FireLasers || CurrentAction == eEndBossAction.SpinLasers)
            {
                Vector2 Dir1 = new Vector2((float)Math.Cos(MathHelper.ToRadians(LaserSprite1.SpriteTransform.Rotation + 90)), (float)Math.Sin(MathHelper.ToRadians(LaserSprite1.SpriteTransform.Rotation + 90)));
                Vector2 Dir2 = new Vector2((float)Math.Cos(MathHelper.ToRadians(LaserSprite2.SpriteTransform.Rotation + 90)), (float)Math.Sin(MathHelper.ToRadians(LaserSprite2.SpriteTransform.Rotation + 90)));
                Vector2 Dir3 = new Vector2((float)Math.Cos(MathHelper.ToRadians(LaserSprite3.SpriteTransform.Rotation + 90)), (float)Math.Sin(MathHelper.ToRadians(LaserSprite3.SpriteTransform.Rotation + 90)));
                Vector2 Dir4 = new Vector2((float)Math.Cos(MathHelper.ToRadians(LaserSprite4.SpriteTransform.Rotation + 90)), (float)Math.Sin(MathHelper.ToRadians(LaserSprite4.SpriteTransform.Rotation + 90)));

                if (LaserHitPoints1 > 0)
                {
                    cSprite Sprite;

                    Sprite = new cSprite();
                    // Each beam is two pieces: index 69 centred 1000 units out and stretched 300
                    // times along Y, and index 68 at 225 units. Both are rotated like their laser
                    // and animated from ActionTime, so the animation restarts with each laser
                    // action.
                    Sprite.Init(LaserSheet, Dir1.X * 1000, Dir1.Y * 1000, 69);
                    Sprite.SpriteTransform.Scale = new Vector2(1, 300);
                    Sprite.SpriteTransform.Rotation = LaserSprite1.SpriteTransform.Rotation;
                    Sprite.ForceAnimationTime(ActionTime);
                    Sprite.Draw();

                    Sprite = new cSprite();
                    Sprite.Init(LaserSheet, Dir1.X * 225, Dir1.Y * 225, 68);
                    Sprite.SpriteTransform.Rotation = LaserSprite1.SpriteTransform.Rotation;
                    Sprite.ForceAnimationTime(ActionTime);
                    Sprite.Draw();
                }

                if (LaserHitPoints2 > 0)
                {
                    cSprite Sprite;

                    Sprite = new cSprite();
                    Sprite.Init(LaserSheet, Dir2.X * 1000, Dir2.Y * 1000, 69);
                    Sprite.SpriteTransform.Scale = new Vector2(1, 300);
                    Sprite.SpriteTransform.Rotation = LaserSprite2.SpriteTransform.Rotation;
                    Sprite.ForceAnimationTime(ActionTime);
                    Sprite.Draw();

                    Sprite = new cSprite();
                    Sprite.Init(LaserSheet, Dir2.X * 225, Dir2.Y * 225, 68);
                    Sprite.SpriteTransform.Rotation = LaserSprite2.SpriteTransform.Rotation;
                    Sprite.ForceAnimationTime(ActionTime);
                    Sprite.Draw();
                }

                if (LaserHitPoints3 > 0)
                {
                    cSprite Sprite;

                    Sprite = new cSprite();
                    Sprite.Init(LaserSheet, Dir3.X * 1000, Dir3.Y * 1000, 69);
                    Sprite.SpriteTransform.Scale = new Vector2(1, 300);
                    Sprite.SpriteTransform.Rotation = LaserSprite3.SpriteTransform.Rotation;
                    Sprite.ForceAnimationTime(ActionTime);
                    Sprite.Draw();

                    Sprite = new cSprite();
                    Sprite.Init(LaserSheet, Dir3.X * 225, Dir3.Y * 225, 68);
                    Sprite.SpriteTransform.Rotation = LaserSprite3.SpriteTransform.Rotation;
                    Sprite.ForceAnimationTime(ActionTime);
                    Sprite.Draw();
                }

                if (LaserHitPoints4 > 0)
                {
                    cSprite Sprite;

                    Sprite = new cSprite();
                    Sprite.Init(LaserSheet, Dir4.X * 1000, Dir4.Y * 1000, 69);
                    Sprite.SpriteTransform.Scale = new Vector2(1, 300);
                    Sprite.SpriteTransform.Rotation = LaserSprite4.SpriteTransform.Rotation;
                    Sprite.ForceAnimationTime(ActionTime);
                    Sprite.Draw();

                    Sprite = new cSprite();
                    Sprite.Init(LaserSheet, Dir4.X * 225, Dir4.Y * 225, 68);
                    Sprite.SpriteTransform.Rotation = LaserSprite4.SpriteTransform.Rotation;
                    Sprite.ForceAnimationTime(ActionTime);
                    Sprite.Draw();
                }
            }

            // The hit flash alpha is |sin(FlashTime/0.2*π)|*0.75, which is 0 at 0.2, peaks at 0.75
            // at 0.1 and returns to 0. During a death the alpha is (8-FlashTime)/4.5 clamped to
            // 0..1, which is 0 at 8, about 0.44 at 6 and 1 from 3.5 down. During the fade between
            // forms the alpha equals FlashTime, going from 1 to 0.
            Color TintColor = FlashTime > 0 ? new Color(1, 1, 1, Die ? DieCounter == 1 ? FlashTime : MathHelper.Clamp((8 - FlashTime) / 4.5f, 0, 1) : Math.Abs((float)Math.Sin((FlashTime / .2f) * Math.PI)) * .75f) : Color.White;
            // The flash effect is applied only while a timer runs; otherwise the sprites draw
            // normally in white.
            Effect Effect = FlashTime > 0 ? Main.FlashEffect : null;

            // The base is drawn only in the first form.
            if (DieCounter == 0)
            {
                BaseSprite.TintColor = TintColor;
                BaseSprite.CustomEffect = Effect;
                BaseSprite.Draw();
            }

            LauncherSprite.TintColor = TintColor;
            LauncherSprite.CustomEffect = Effect;
            LauncherSprite.Draw();

            // The UFO previews are drawn between launcher and cover, sliding out over one second.
            // For example, at 0.5 s the left one sits at -40 - 0.5*200 = -140.
            if (CurrentAction == eEndBossAction.LaunchUfos)
            {
                float ActionAmount = Math.Min(ActionTime, 1);

                cSprite Ufo1 = new cSprite();
                Ufo1.Init(MapUfoSheet, -40 - ActionAmount * 200, 0, 2);
                Ufo1.Draw();

                cSprite Ufo2 = new cSprite();
                Ufo2.Init(MapUfoSheet, 40 + ActionAmount * 200, 0, 2);
                Ufo2.Draw();
            }

            CoverSprite.TintColor = TintColor;
            CoverSprite.CustomEffect = Effect;
            CoverSprite.Draw();

            CapSprite.TintColor = TintColor;
            CapSprite.CustomEffect = Effect;
            CapSprite.Draw();

            // Laser turrets appear only in the first form. Outside a death they draw plain, so the
            // hit flash does not show on them.
            if (DieCounter == 0)
            {
                if (!Die)
                {
                    TintColor = Color.White;
                    Effect = null;
                }

                if (LaserHitPoints1 > 0)
                {
                    LaserSprite1.TintColor = TintColor;
                    LaserSprite1.CustomEffect = Effect;
                    LaserSprite1.Draw();
                }

                if (LaserHitPoints2 > 0)
                {
                    LaserSprite2.TintColor = TintColor;
                    LaserSprite2.CustomEffect = Effect;
                    LaserSprite2.Draw();
                }

                if (LaserHitPoints3 > 0)
                {
                    LaserSprite3.TintColor = TintColor;
                    LaserSprite3.CustomEffect = Effect;
                    LaserSprite3.Draw();
                }

                if (LaserHitPoints4 > 0)
                {
                    LaserSprite4.TintColor = TintColor;
                    LaserSprite4.CustomEffect = Effect;
                    LaserSprite4.Draw();
                }
            }
        }

        /// <summary>
        /// Does nothing when called.
        /// </summary>
        public void Internal_Kill()
        {
            return;
        }


        /// <summary>
        /// Set in Internal_Initialize; its CollideWithTileMap and CollideWithObjectTypes settings
        /// steer Internal_CheckForCollisions.
        /// </summary>
        cGameObjectCollection<EndBoss> ParentCollection;

        public cLayer Layer;
        /// <summary>
        /// Set to -1 on initialization; this struct only stores and returns it.
        /// </summary>
        int PrevObjectIndex;
        /// <summary>
        /// Location before this frame's Update; collision stepping replays the move from here.
        /// </summary>
        Vector2 OldLocation;
        /// <summary>
        /// One share of this frame's move; applying it Core.NumberOfCollisionSteps times from
        /// OldLocation rebuilds the whole move.
        /// </summary>
        public Vector2 CollisionStepMovement;
        public bool Destroy;
        /// <summary>
        /// True after initialization, so the first UpdateWithCollisions treats the starting
        /// position as a jump with no step movement.
        /// </summary>
        public bool Teleport;
        public Vector2 Location;
        public BoundingBox2D BoundingBox,
                             CollisionBox;

        public int Internal_GetPrevObjectIndex() { return this.PrevObjectIndex; }
        public void Internal_SetPrevObjectIndex(int PrevObjectIndex) { this.PrevObjectIndex = PrevObjectIndex; }
        public bool Internal_GetDestroy() { return this.Destroy; }
        public bool Internal_GetTeleport() { return this.Teleport; }
        public void Internal_GetLocation(out Vector2 Location) { Location = this.Location; }
        public void Internal_GetBoundingBox(out BoundingBox2D BoundingBox) { BoundingBox = this.BoundingBox; }
        public void Internal_GetCollisionBox(out BoundingBox2D CollisionBox) { CollisionBox = this.CollisionBox; }
        public cGameObjectCollectionBase Internal_GetParentCollection() { return this.ParentCollection; }

        /// <summary>
        /// Initialize runs before OldLocation is captured, and it does not touch Location, so
        /// OldLocation equals the position the creator set.
        /// </summary>
        public void Internal_Initialize(cGameObjectCollection<EndBoss> ParentCollection, cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;
            this.PrevObjectIndex = -1;
            this.Teleport = true;
            Initialize();
            this.OldLocation = this.Location;
        }

        /// <summary>
        /// Rewinds to the start of the frame so the move can be replayed in steps.
        /// </summary>
        public void Internal_PrepareForCollision()
        {
            this.Location = this.OldLocation;
        }

        /// <summary>
        /// Advances by one share of this frame's move.
        /// </summary>
        public void Internal_DoCollisionStepMovement()
        {
            this.Location += this.CollisionStepMovement;
        }

        /// <summary>
        /// First pushes the box out of the tile map until no solid overlap remains, then runs the
        /// object checks for each listed type.
        /// </summary>
        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            // Builds the collision box in world space at the current Location.
            BoundingBox2D CollisionBox2D = new BoundingBox2D(ref CollisionBox, ref Location);

            if (ParentCollection.CollideWithTileMap && Layer.TileMap != null)
            {
                // Tiles are tested only if the boss moved this frame.
                if (Location != OldLocation)
                {
                    cTileMap TileMap = Layer.TileMap;
                    cTileSet TileSet = TileMap.TileSet;
                    int TileWidth = TileSet.TileWidth,
                        TileHeight = TileSet.TileHeight;
                    bool Done = false;

                    // Each push moves the box, so the tile range is rebuilt and scanned again
                    // until a pass finds nothing to resolve.
                    while (!Done)
                    {
                        int i1, j1, i2, j2, TilesToCheckLength, j;
                        int TilesToCheckIndex;

                        // Converts the box to tile indices. For example, with TileWidth 32 and X1
                        // at 100, the first column is 3; the result is then clamped to the map.
                        i1 = (int)CollisionBox2D.X1 / TileWidth;
                        j1 = (int)CollisionBox2D.Y1 / TileHeight;
                        i2 = (int)CollisionBox2D.X2 / TileWidth;
                        j2 = (int)CollisionBox2D.Y2 / TileHeight;

                        if (i1 < 0)
                            i1 = 0;

                        if (j1 < 0)
                            j1 = 0;

                        if (i2 >= TileMap.Width)
                            i2 = TileMap.Width - 1;

                        if (j2 >= TileMap.Height)
                            j2 = TileMap.Height - 1;

                        // Stops when the box lies entirely outside the map.
                        if (i1 > i2 || j1 > j2) break;
                        // Enough room for one column plus one row of tiles.
                        TilesToCheckLength = ((j2 - j1) + 1) + ((i2 - i1) + 1);

                        // The shared buffer grows on demand and is never shrunk.
                        if (Core.TilesToCheck.Length < TilesToCheckLength)
                            Core.TilesToCheck = new Point[TilesToCheckLength];

                        TilesToCheckIndex = 0;

                        // Queues the leading column: right side when moving right, left side when
                        // moving left.
                        if (CollisionStepMovement.X > 0)
                        {
                            for (j = j1; j <= j2; j++)
                                Core.TilesToCheck[TilesToCheckIndex++] = new Point(i2, j);
                        }
                        else if (CollisionStepMovement.X < 0)
                        {
                            for (j = j1; j <= j2; j++)
                                Core.TilesToCheck[TilesToCheckIndex++] = new Point(i1, j);
                        }

                        // Queues the leading row. The range leaves out the corner tile the column
                        // already holds; for example, when moving right the row stops at i2-1.
                        if (CollisionStepMovement.Y > 0)
                        {
                            for (int i = CollisionStepMovement.X >= 0 ? i1 : i1 + 1; i <= (CollisionStepMovement.X <= 0 ? i2 : i2 - 1); i++)
                                Core.TilesToCheck[TilesToCheckIndex++] = new Point(i, j2);
                        }
                        else if (CollisionStepMovement.Y < 0)
                        {
                            for (int i = CollisionStepMovement.X >= 0 ? i1 : i1 + 1; i <= (CollisionStepMovement.X <= 0 ? i2 : i2 - 1); i++)
                                Core.TilesToCheck[TilesToCheckIndex++] = new Point(i, j1);
                        }

                        Done = true;

                        // Stops at the first tile that forces a push, because the box has to be
                        // rebuilt.
                        for (int i = 0; i < TilesToCheckIndex && Done != false; i++)
                        {
                            int X = Core.TilesToCheck[i].X, Y = Core.TilesToCheck[i].Y;

                            // UInt16.MaxValue marks an empty cell.
                            if (TileMap.Map[X, Y].TileID != UInt16.MaxValue)
                            {
                                eTileSolidity Solidity = TileSet.TileList[TileMap.Map[X, Y].TileID].Solidity;

                                if (Solidity == eTileSolidity.Solid)
                                {
                                    // Overlap is the signed distance that moves the box back out
                                    // of this tile. For example, with TileWidth 32, moving right
                                    // with X2 at 130 into tile column 4 gives -(130-128) = -2.
                                    float OverlapX;
                                    if (CollisionStepMovement.X > 0)
                                        OverlapX = -(CollisionBox2D.X2 - X * TileWidth);
                                    else
                                        OverlapX = ((X + 1) * TileWidth) - CollisionBox2D.X1;

                                    float OverlapY;
                                    if (CollisionStepMovement.Y > 0)
                                        OverlapY = -(CollisionBox2D.Y2 - Y * TileHeight);
                                    else
                                        OverlapY = ((Y + 1) * TileHeight) - CollisionBox2D.Y1;

                                    // Each step is the fraction of the per-step move needed to
                                    // back out on that axis. An axis without motion gets
                                    // float.MaxValue, so it is never chosen.
                                    float StepX = CollisionStepMovement.X == 0 ? float.MaxValue : Math.Abs(OverlapX / CollisionStepMovement.X);
                                    float StepY = CollisionStepMovement.Y == 0 ? float.MaxValue : Math.Abs(OverlapY / CollisionStepMovement.Y);

                                    // If the tile next to this one, on the side the box is moving
                                    // in from vertically, is also solid, this tile's face on that
                                    // side is buried. Vertical resolution is then ruled out and
                                    // the push goes along X.
                                    if (CollisionStepMovement.X != 0)
                                    {
                                        if (CollisionStepMovement.Y > 0)
                                        {
                                            if (Y - 1 >= 0 && TileMap.Map[X, Y - 1].TileID != UInt16.MaxValue)
                                            {
                                                eTileSolidity Solidity2 = TileSet.TileList[TileMap.Map[X, Y - 1].TileID].Solidity;

                                                if (Solidity2 == eTileSolidity.Solid)
                                                {
                                                    StepY = float.MaxValue;
                                                }
                                            }
                                        }
                                        else if (CollisionStepMovement.Y < 0)
                                        {
                                            if (Y + 1 < TileMap.Height && TileMap.Map[X, Y + 1].TileID != UInt16.MaxValue)
                                            {
                                                eTileSolidity Solidity2 = TileSet.TileList[TileMap.Map[X, Y + 1].TileID].Solidity;

                                                if (Solidity2 == eTileSolidity.Solid)
                                                {
                                                    StepY = float.MaxValue;
                                                }
                                            }
                                        }
                                    }

                                    // The same rule applies across X: a solid neighbour on the
                                    // side the box is moving in from rules out the horizontal
                                    // push.
                                    if (CollisionStepMovement.Y != 0)
                                    {
                                        if (CollisionStepMovement.X > 0)
                                        {
                                            if (X - 1 >= 0 && TileMap.Map[X - 1, Y].TileID != UInt16.MaxValue)
                                            {
                                                eTileSolidity Solidity2 = TileSet.TileList[TileMap.Map[X - 1, Y].TileID].Solidity;

                                                if (Solidity2 == eTileSolidity.Solid)
                                                {
                                                    StepX = float.MaxValue;
                                                }
                                            }
                                        }
                                        else if (CollisionStepMovement.X < 0)
                                        {
                                            if (X + 1 < TileMap.Width && TileMap.Map[X + 1, Y].TileID != UInt16.MaxValue)
                                            {
                                                eTileSolidity Solidity2 = TileSet.TileList[TileMap.Map[X + 1, Y].TileID].Solidity;

                                                if (Solidity2 == eTileSolidity.Solid)
                                                {
                                                    StepX = float.MaxValue;
                                                }
                                            }
                                        }
                                    }

                                    // Pushes along the axis that undoes less of the step, plus 0.1
                                    // so the box clears the edge. For example, an overlap of -2
                                    // moves X by -2.1.
                                    if (StepX < StepY)
                                        Location.X += (OverlapX + (CollisionStepMovement.X > 0 ? -.1f : .1f));
                                    else
                                        Location.Y += (OverlapY + (CollisionStepMovement.Y > 0 ? -.1f : .1f));

                                    // Forces another pass with the moved box.
                                    Done = false;
                                    break;
                                }
                                else if (Solidity == eTileSolidity.OneWayTop)
                                {
                                    if (CollisionStepMovement.Y > 0)
                                    {
                                        if (j2 == Y && CollisionBox2D.Y2 - CollisionStepMovement.Y <= Y * TileHeight)
                                        {
                                            // Projects back along the step to the X where the
                                            // bottom edge crossed the tile's top.
                                            float IntersectionX = Location.X - ((CollisionStepMovement.X / CollisionStepMovement.Y) * (CollisionBox2D.Y2 - Y * TileHeight));

                                            // Counts the landing only if the box at that X
                                            // overlaps the tile horizontally.
                                            if (IntersectionX + CollisionBox.X1 < (X + 1) * TileWidth && IntersectionX + CollisionBox.X2 > X * TileWidth)
                                            {
                                                // Places the bottom 0.1 above the tile's top and
                                                // asks for another pass.
                                                Location.Y = Y * TileHeight - CollisionBox.Y2 - .1f;
                                                Done = false;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Rebuilds the world box from the possibly moved Location for the next
                        // pass.
                        CollisionBox2D.Set(ref CollisionBox, ref Location);
                    }
                }
            }

            // Passes this boss by reference to the collection of each listed type for checks on
            // the same layer.
            if (ParentCollection.CollideWithObjectTypes != null)
            {
                foreach (Type Type in ParentCollection.CollideWithObjectTypes)
                    Core.GameObjects.GameObjectCollections[Type].CollisionCheckOnLayer<EndBoss>(ref this, ObjectIndex, LayerIndex);
            }
        }

        /// <summary>
        /// Plain update with no collision stepping.
        /// </summary>
        public void Internal_Update()
        {
            Update();
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        public void Internal_LateUpdate()
        {
        }

        /// <summary>
        /// Order matters: save OldLocation, run Update, cancel the step after a teleport, then
        /// divide the move. For example, a move of (12, 0) with 4 collision steps gives (3, 0) per
        /// step.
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

            CollisionStepMovement = (Location != OldLocation ? (Location - OldLocation) / (float)Core.NumberOfCollisionSteps : Vector2.Zero);
        }

        /// <summary>
        /// Makes the sprite offsets in Draw relative to Location.
        /// </summary>
        public void Internal_Draw()
        {
            Display.LocalLocation = Location;
            Draw();
        }

        /// <summary>
        /// Forwards to Collide, the only place that reacts to other objects.
        /// </summary>
        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            this.Collide<U>(ref GameObject, ObjectIndex);
        }
    }
}
