/*
 * Drives a ground enemy that turns toward the first player object, walks toward it when it is
 * close, and otherwise pushes a tongue along the floor toward it, stopping the tongue at walls and
 * ledge ends. Update picks the action and grows or shrinks TongueLength. That length widens
 * CollisionBox and BoundingBox on the facing side, places the particles and tongue sprites drawn
 * by Draw, and sets the zone that Collide tests for tongue hits. Collide treats bullet hits on the
 * tongue differently from hits on the body: tongue hits only force a retract, while body hits cost
 * one of five hit points and start the flash and death sequence timed by FlashTime. The Internal_
 * methods let the object collection run it. Internal_UpdateWithCollisions records OldLocation and
 * splits the frame's movement into CollisionStepMovement, Internal_PrepareForCollision rewinds to
 * OldLocation, and each step added back is checked against solid and one-way tiles and then
 * against other object collections.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Quail2D;

namespace AstroMan
{
    public struct Lamprey : IGameObject<Lamprey>
    {
        /// <summary>
        /// Body box relative to Location, written for facing left: X runs -60..40 and Y runs
        /// -113..0, so Location sits at the feet. Facing right, the code mirrors it to -40..60.
        /// </summary>
        private static BoundingBox2D NormalCollisionBox = new BoundingBox2D(-60, -50 - 63, 40, 0);
        /// <summary>
        /// Horizontal walking speed, in units per second.
        /// </summary>
        private const float WalkSpeed = 180.0f;
        /// <summary>
        /// Tongue growth rate in units per second; retracting runs at this rate or three times it.
        /// At 80/s the tongue takes 16 seconds to reach MaxTongueLength.
        /// </summary>
        private const float TongueSpeed = 80.0f;
        private const float MaxTongueLength = 1280.0f;
        /// <summary>
        /// Seconds a walk lasts even after the player leaves walking range. It is measured by
        /// WalkTime, which ChangeCurrentAction resets.
        /// </summary>
        private const float MinimumWalkTime = 3.0f;
        /// <summary>
        /// Seconds between inner tongue-tip particles (100 per second). The outer ones come every
        /// 0.004 s, which is 250 per second.
        /// </summary>
        private const float TimeBetweenInnerParticles = 0.01f;
        private const float TimeBetweenOuterParticles = 0.004f;

        // graphics resources
        public static cSpriteSheet LampreySheet;
        public static cSpriteSheet TongueSheet;

        #region Internal

        /// <summary>
        /// Body sprite. Initialize gives it the lamprey sheet, and Update advances it.
        /// </summary>
        private cSprite Sprite;
        /// <summary>
        /// Backing field for CurrentAction. Assign through the property so the matching animation
        /// starts.
        /// </summary>
        private eLampreyAction fCurrentAction;

        /// <summary>
        /// Distance from Location.X to the tongue tip, toward the facing side. It stays between 0
        /// and MaxTongueLength. Zero means fully retracted, which is the only state that allows
        /// turning or walking.
        /// </summary>
        public float TongueLength;
        /// <summary>
        /// Seconds of forced fast retraction left after a bullet hits the tongue. Set to 0.5 in
        /// Collide.
        /// </summary>
        private float TongueRetractTime;
        /// <summary>
        /// True after the last bullet hit landed on the tongue rather than the body. Draw then
        /// leaves the body untinted while the flash plays.
        /// </summary>
        private bool TongueHit;
        /// <summary>
        /// Seconds spent in the current walk, compared against MinimumWalkTime.
        /// </summary>
        private float WalkTime;
        /// <summary>
        /// Cooldown in seconds before the lamprey may face the player again after turning.
        /// </summary>
        private float TurnAroundTime;
        /// <summary>
        /// Time accumulators for particle emission. Each frame's elapsed time is added, and one
        /// particle is emitted per whole interval, so the rate does not depend on frame rate.
        /// </summary>
        private float InnerParticleTime;
        private float OuterParticleTime;

        #endregion

        #region Public

        /// <summary>
        /// Direction the lamprey faces. The sprite art faces left, so HorzFlip is set when this is
        /// false.
        /// </summary>
        public bool FacingLeft;
        /// <summary>
        /// Set to 5 in Initialize and lowered only by bullets hitting the body.
        /// </summary>
        private int HitPoints;
        /// <summary>
        /// Seconds of hit flash left: 0.2 for a normal hit and 0.4 for the killing hit. It also
        /// times the death spin and the tongue fade.
        /// </summary>
        private float FlashTime;
        /// <summary>
        /// Counts down one per Update. While it is above zero, Collide ignores players and bullets;
        /// a bullet hit sets it to 2.
        /// </summary>
        private int InvulnerabilityFrameCounter;

        /// <summary>
        /// Set on the killing hit. From then on, Collide does nothing, and Update only spins and
        /// shrinks the sprite until FlashTime runs out.
        /// </summary>
        private bool Die;

        #endregion

        #region Properties

        public eLampreyAction CurrentAction
        {
            get { return fCurrentAction; }
            // The setter routes through ChangeCurrentAction, so every assignment restarts the
            // action's animation. Update therefore assigns only when the action actually changes.
            set { ChangeCurrentAction(value); }
        }

        #endregion

        #region Gamer Services Implementation

        // gamer services attributes
        private cGameObjectCollection<Lamprey> ParentCollection;
        /// <summary>
        /// Layer this object lives on. Its tile map is queried for walls, floors and tile
        /// collisions.
        /// </summary>
        public cLayer Layer;
        /// <summary>
        /// Index bookkeeping for the owning collection. Internal_Initialize sets it to -1.
        /// </summary>
        private int PrevObjectIndex;
        /// <summary>
        /// Location at the start of the frame. Internal_PrepareForCollision rewinds to it before
        /// the stepped collision moves.
        /// </summary>
        private Vector2 OldLocation;

        // gamer services members
        public Vector2 CollisionStepMovement;
        /// <summary>
        /// Set when the death flash ends. Reported to the collection through Internal_GetDestroy.
        /// </summary>
        public bool Destroy;
        /// <summary>
        /// When true, the next Internal_UpdateWithCollisions discards that frame's movement instead
        /// of sweeping it through collisions.
        /// </summary>
        public bool Teleport;
        public Vector2 Location;
        /// <summary>
        /// BoundingBox comes from the sprite and is then stretched to the tongue tip. CollisionBox
        /// is the mirrored body box stretched the same way. Both are relative to Location.
        /// </summary>
        public BoundingBox2D BoundingBox;
        public BoundingBox2D CollisionBox;

        #endregion

        #region Methods

        private void Initialize()
        {
            // setup animations
            Sprite.SpriteSheet = LampreySheet;
            Sprite.TintColor = Color.White;
            // Lifts the sprite 68 units so its art sits above Location, which is at the feet (the
            // body box ends at Y=0).
            Sprite.SpriteTransform = cTransform.Default.Move(0, -50 - 18);
            // Assigned through the property so the stand animation starts.
            CurrentAction = eLampreyAction.Stand;

            // set default properties
            HitPoints = 5;
        }

        private void Update()
        {
            // Counts down to zero and no lower, so the counter is never negative.
            InvulnerabilityFrameCounter = InvulnerabilityFrameCounter > 0 ? InvulnerabilityFrameCounter - 1 : 0;

            // check for flash time
            if (FlashTime > 0.0f)
            {
                // Flash countdown. When it crosses zero on a dying lamprey, the explosion, destroy
                // flag and powerup drop happen in that same frame.
                FlashTime -= Core.TimeElapsed;
                if (FlashTime <= 0.0f)
                {
                    FlashTime = 0.0f;
                    if (Die)
                    {
                        Main.EnemyExplode(Location + Sprite.SpriteTransform.Origin);
                        Destroy = true;
                        Main.DropPowerup(Location + Sprite.SpriteTransform.Origin, false);
                    }
                }
                if (Die)
                {
                    // The spin rate grows from 0 to 720 per second as FlashTime falls from 0.4 to
                    // 0. Scale drops by 2 per second, which is 0.8 over the 0.4 s death flash.
                    Sprite.SpriteTransform.Rotation += 720.0f * (1.0f - FlashTime / 0.4f) * Core.TimeElapsed;
                    Sprite.SpriteTransform.ScaleX -= 2.0f * Core.TimeElapsed;
                    Sprite.SpriteTransform.ScaleY -= 2.0f * Core.TimeElapsed;
                    // A dying lamprey skips all movement, tongue and collision-box updates.
                    return;
                }
            }

            bool ShouldWalk = false;
            // Always targets the first player object, so that list must have at least one entry
            // while lampreys update.
            Vector2 TargetLocation = Main.PlayerCollection.GameObjectsList[0].Location;

            // choose action
            if (CurrentAction == eLampreyAction.Stand)
            {
                // deal with tongue retract first
                if (TongueRetractTime > 0.0f)
                {
                    // After a bullet hits the tongue, the tongue pulls back at 3x speed (240/s)
                    // for up to 0.5 s, up to 120 units, whatever the player is doing.
                    TongueRetractTime = Math.Max(TongueRetractTime - Core.TimeElapsed, 0.0f);
                    TongueLength = Math.Max(TongueLength - (TongueSpeed * 3.0f) * Core.TimeElapsed, 0.0f);
                }
                else if (((FacingLeft && TargetLocation.X < Location.X - TongueLength - 150.0f) || (!FacingLeft && TargetLocation.X > Location.X + TongueLength + 150.0f)) && Math.Abs(TargetLocation.X - Location.X) > 400.0f)
                {
                    // extend tongue - check for walls
                    TongueLength = Math.Min(TongueLength + TongueSpeed * Core.TimeElapsed, MaxTongueLength);
                    float TipX = Location.X + (FacingLeft ? -TongueLength : TongueLength);
                    int TileWidth = Layer.TileMap.TileSet.TileWidth;
                    // Tests a band 13 units above and below the tongue height (Y-50) at the tip.
                    // If a solid tile is there, the length is clamped to that tile's near edge.
                    // Facing left, the near edge is the tile's right side, so TileWidth is added.
                    if (Layer.IsTileColumnSolid(TipX, Location.Y - 50 - 13.0f, Location.Y - 50 + 13.0f))
                    {
                        // Example: with 32-wide tiles, if the tip falls in column 20, the edge is
                        // 640 + 32 = 672 facing left. For a lamprey at X=1000, the tongue becomes
                        // 328.
                        int TipXTileEdge = Layer.WhatTileColumn(TipX) * TileWidth;
                        int TipXTileEdgeToCheck = FacingLeft ? TileWidth : 0;
                        TongueLength = Math.Abs(TipXTileEdge + TipXTileEdgeToCheck - Location.X);
                    }
                    // Checks the tile row just below the feet under the tip. If there is no floor
                    // there, the same edge clamp stops the tongue at the end of the ledge.
                    if (!Layer.IsTileRowSolidAtAll(Location.Y + 2, TipX, TipX))
                    {
                        int TipXTileEdge = Layer.WhatTileColumn(TipX) * TileWidth;
                        int TipXTileEdgeToCheck = FacingLeft ? TileWidth : 0;
                        TongueLength = Math.Abs(TipXTileEdge + TipXTileEdgeToCheck - Location.X);
                    }
                }
                else
                {
                    // retract tongue
                    TongueLength = Math.Max(TongueLength - TongueSpeed * (((FacingLeft && TargetLocation.X > Location.X - TongueLength) || (!FacingLeft && TargetLocation.X < Location.X + TongueLength)) ? 3 : 1) * Core.TimeElapsed, 0.0f);
                }
            }

            // turn around
            TurnAroundTime = Math.Max(TurnAroundTime - Core.TimeElapsed, 0.0f);
            // The lamprey turns toward the player only once the tongue is fully in and the
            // cooldown has expired. The new cooldown is 1 s while walking and 0.25 s while
            // standing.
            if (TongueLength == 0.0f && ((FacingLeft && TargetLocation.X > Location.X) || (!FacingLeft && TargetLocation.X < Location.X)))
            {
                if (TurnAroundTime == 0.0f)
                {
                    FacingLeft = !FacingLeft;
                    float TimeToWait = CurrentAction == eLampreyAction.Walk ? 1.0f : 0.25f;
                    TurnAroundTime = TimeToWait;
                }
            }

            // see if we should stand or walk
            if (TongueLength == 0.0f && Math.Abs(TargetLocation.X - Location.X) < 250.0f && Math.Abs(TargetLocation.Y - Location.Y) < 80.0f + 10.0f) ShouldWalk = true;

            // add tongue particles if it's time
            if (TongueLength > 28.0f)
            {
                InnerParticleTime += Core.TimeElapsed;
                // The while loop emits as many particles as whole intervals have passed. Example:
                // a 1/60 s frame (0.0167 s) emits one inner particle and carries 0.0067 s into the
                // next frame.
                while (InnerParticleTime >= TimeBetweenInnerParticles)
                {
                    GenericParticle NewParticle = new GenericParticle();
                    NewParticle.ParticleAnimationIndex = 13;
                    NewParticle.Scale = new Vector2(0.25f);

                    NewParticle.Tint = Color.White;
                    NewParticle.InitialParticleLifeTime = Core.RandomFloatRange(0.150f, 0.100f);
                    NewParticle.ParticleLifeTime = NewParticle.InitialParticleLifeTime * Core.RandomFloatRange(0.75f, 0.25f);
                    NewParticle.Location = new Vector2(Location.X + (FacingLeft ? -TongueLength : TongueLength) + Core.RandomFloatRange(-3.0f, 6.0f), Location.Y - 50 + Core.RandomFloatRange(-3.0f, 6.0f));
                    Core.GameObjects.AddGameObject(ref NewParticle, Layer);
                    InnerParticleTime -= TimeBetweenInnerParticles;
                }
                OuterParticleTime += Core.TimeElapsed;
                while (OuterParticleTime >= TimeBetweenOuterParticles)
                {
                    // A single random horizontal offset is used twice: to place the particle and
                    // to shorten its lifetime.
                    float Compensate = Core.RandomFloatRange(-7.0f, 14.0f);

                    GenericParticle NewParticle = new GenericParticle();
                    NewParticle.ParticleAnimationIndex = 13;
                    NewParticle.Scale = new Vector2(Core.RandomFloatRange(0.150f, 0.100f));
                    NewParticle.Speed = new Vector2(0.0f, Core.RandomFloatRange(75.0f, 25.0f));

                    NewParticle.Tint = Color.Lime;
                    NewParticle.Location = new Vector2(Location.X + (FacingLeft ? -TongueLength : TongueLength) + Compensate, Location.Y - 50 + Core.RandomFloatRange(-7.0f, 14.0f));
                    NewParticle.InitialParticleLifeTime = Core.RandomFloatRange(0.150f, 0.150f);
                    // The lifetime factor is 1 at Compensate 0 and falls to 0.5 at Compensate ±7,
                    // so particles farther out sideways die sooner.
                    NewParticle.ParticleLifeTime = NewParticle.InitialParticleLifeTime * Core.RandomFloatRange(0.75f, 0.25f) * (1.0f - Math.Abs(Compensate / 7.0f) * 0.5f);
                    Core.GameObjects.AddGameObject(ref NewParticle, Layer);
                    OuterParticleTime -= TimeBetweenOuterParticles;
                }
            }


            // move according to action
            if (ShouldWalk || CurrentAction == eLampreyAction.Walk)
            {
                // check for turn around
                Location.X += (FacingLeft ? -WalkSpeed : WalkSpeed) * Core.TimeElapsed;
                WalkTime += Core.TimeElapsed;
                // Keeps a started walk going until MinimumWalkTime has passed, even if the player
                // moved out of range.
                if (!ShouldWalk && WalkTime < MinimumWalkTime) ShouldWalk = true;
                // X of the leading edge of the body box: 60 units ahead in the facing direction.
                float TileX = Location.X + (FacingLeft ? NormalCollisionBox.X1 : -NormalCollisionBox.X1);
                int TileWidth = Layer.TileMap.TileSet.TileWidth;
                // Turns at a solid tile across the body's height, or when no floor tile lies 2
                // units below the feet at the leading edge.
                if (Layer.IsTileColumnSolid(TileX, Location.Y + NormalCollisionBox.Y1, Location.Y + NormalCollisionBox.Y2) || !Layer.IsTileRowSolidAtAll(Location.Y + NormalCollisionBox.Y2 + 2, TileX, TileX))
                {
                    // Snaps the leading edge to the blocking tile's boundary. Example: facing left
                    // with 32-wide tiles and the edge in column 19, X becomes 608 + 32 + 60 = 700.
                    Location.X = Layer.WhatTileColumn(TileX) * TileWidth + (FacingLeft ? TileWidth : 0) + (FacingLeft ? -NormalCollisionBox.X1 : NormalCollisionBox.X1);
                    FacingLeft = !FacingLeft;
                    TurnAroundTime = 1.0f;
                    // Capping WalkTime at 2 leaves at least 1 s of walking after a turn before
                    // MinimumWalkTime allows stopping.
                    WalkTime = Math.Min(WalkTime, 2.0f);
                }

                // check for visibility
                if (!ShouldWalk)
                {
                    // Reached only when the walk had already started, because this branch is
                    // entered without ShouldWalk only during a walk. Stand is therefore assigned
                    // once, on the transition.
                    CurrentAction = eLampreyAction.Stand;
                }
                else if (CurrentAction != eLampreyAction.Walk)
                {
                    // The check keeps the setter from restarting the walk animation and resetting
                    // WalkTime on every frame of a walk.
                    CurrentAction = eLampreyAction.Walk;
                }
            }

            // flip sprite correctly  
            Sprite.HorzFlip = !FacingLeft;

            // update collision box
            CollisionBox =
                FacingLeft
                    ? new BoundingBox2D(Math.Min(NormalCollisionBox.X1, -TongueLength), NormalCollisionBox.Y1, NormalCollisionBox.X2, NormalCollisionBox.Y2)   // facing left
                    : new BoundingBox2D(-NormalCollisionBox.X2, NormalCollisionBox.Y1, Math.Max(-NormalCollisionBox.X1, TongueLength), NormalCollisionBox.Y2);  // facing right

            // update sprite
            cSpriteUpdateResult UpdateResult = Sprite.IncrementalUpdateInit();
            // Advances the sprite in slices until Done. This lets several sequence endings in one
            // frame each reach AnimationSequenceEnded.
            do
            {
                Sprite.IncrementalUpdate(ref UpdateResult);

                // get event messages
                if (UpdateResult.AnimationSequenceEnded) AnimationSequenceEnded(Sprite.AnimationSequence);
            }
            while (!UpdateResult.Done);
            // Takes the sprite's box first, then widens it to cover the tongue tip on the facing
            // side.
            Sprite.SetBoundingBox(ref BoundingBox);

            // update bounding box
            if (FacingLeft)
                BoundingBox.X1 = Math.Min(BoundingBox.X1, -TongueLength);
            else
                BoundingBox.X2 = Math.Max(BoundingBox.X2, TongueLength);
        }

        private void ChangeCurrentAction(eLampreyAction NewAction)
        {
            switch (NewAction)
            {
                case eLampreyAction.Stand: Sprite.RunAnimation((int)seLampreyAnimations.Stand); break;
                // Entering Walk restarts WalkTime, and MinimumWalkTime counts from here.
                case eLampreyAction.Walk: Sprite.RunAnimation((int)seLampreyAnimations.Walk); WalkTime = 0.0f; break;
            }

            // set new action
            fCurrentAction = NewAction;
        }

        /// <summary>
        /// Notification of animation state change
        /// </summary>
        /// <param name="AnimationSequenceIndex">animation sequence index that was ended</param>
        private void AnimationSequenceEnded(int AnimationSequenceIndex)
        {
            switch (AnimationSequenceIndex)
            {
                case (int)seLampreyAnimations.StandToIdle:
                case (int)seLampreyAnimations.WalkToIdle:
                    break;
                case (int)seLampreyAnimations.StandToWalk:
                    break;
                case (int)seLampreyAnimations.IdleToWalk:
                case (int)seLampreyAnimations.IdleToStand:
                    break;
            }
        }

        void Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            // A dying lamprey ignores all further hits, including touching the player.
            if (Die) return;
            // Only player bullets and the player are handled. Other object types pass through
            // untouched.
            if (typeof(U) == typeof(PlayerBullet) || typeof(U) == typeof(Player))
            {
                // make sure we aren't invulnerable
                if (InvulnerabilityFrameCounter == 0)
                {
                    bool HitConfirmed = false;
                    Vector2 GameObjectLocation;
                    BoundingBox2D GameObjectCollisionBox;
                    GameObject.Internal_GetLocation(out GameObjectLocation);
                    GameObject.Internal_GetCollisionBox(out GameObjectCollisionBox);

                    // tongue collision
                    if (TongueLength > 70.0f && GameObjectLocation.Y + GameObjectCollisionBox.Y2 > Location.Y - 50.0f - 18.0f && GameObjectLocation.Y + GameObjectCollisionBox.Y1 < Location.Y - 50.0f + 18.0f)
                    {
                        // Facing left, the object's right edge must lie between the tip and 70
                        // units in front of the body. Facing right, its left edge is tested the
                        // same way.
                        if ((FacingLeft && GameObjectLocation.X + GameObjectCollisionBox.X2 > Location.X - TongueLength && GameObjectLocation.X + GameObjectCollisionBox.X2 < Location.X - 70.0f) ||
                            (!FacingLeft && GameObjectLocation.X + GameObjectCollisionBox.X1 < Location.X + TongueLength && GameObjectLocation.X + GameObjectCollisionBox.X1 > Location.X + 70.0f))
                        {
                            HitConfirmed = true;
                            if (typeof(U) == typeof(PlayerBullet))
                            {
                                // A bullet on the tongue deals no damage. It marks TongueHit and
                                // starts the 0.5 s fast retract.
                                TongueHit = true;
                                TongueRetractTime = 0.5f;
                            }
                        }
                    }

                    // normal box collision
                    if (!HitConfirmed &&
                        GameObjectLocation.X + GameObjectCollisionBox.X2 > Location.X + (FacingLeft ? NormalCollisionBox.X1 : -NormalCollisionBox.X2) &&
                        GameObjectLocation.X + GameObjectCollisionBox.X1 < Location.X + (FacingLeft ? NormalCollisionBox.X2 : -NormalCollisionBox.X1) &&
                        GameObjectLocation.Y + GameObjectCollisionBox.Y2 > Location.Y + NormalCollisionBox.Y1 && GameObjectLocation.Y + GameObjectCollisionBox.Y1 < Location.Y + NormalCollisionBox.Y2)
                    {
                        HitConfirmed = true;

                        // player bullet?
                        if (typeof(U) == typeof(PlayerBullet))
                        {
                            TongueHit = false;
                            // Five body hits kill: the fifth decrement reaches 0.
                            if (--HitPoints == 0)
                            {
                                Die = true;
                                FlashTime *= 2.0f;
                                Main.SoundEffects.Play(Main.SoundEffects.EnemyDeath);
                            }
                            else
                            {
                                Main.SoundEffects.Play(Main.SoundEffects.EnemyHit);
                            }
                        }
                    }

                    // A confirmed bullet is consumed through its collection slot, a 2-frame
                    // invulnerability starts, and the flash starts. The flash runs 0.4 s on death
                    // and 0.2 s otherwise. A player contact instead calls the player's Hit with
                    // this lamprey's position and tongue-inclusive CollisionBox.
                    if (HitConfirmed)
                    {
                        // deal with hit
                        if (typeof(U) == typeof(PlayerBullet))
                        {
                            Main.PlayerBulletCollection.GameObjectsList[ObjectIndex].Hit();
                            InvulnerabilityFrameCounter = 2;
                            FlashTime = Die ? 0.4f : 0.2f;
                        }
                        else // must be a player
                        {
                            Main.PlayerCollection.GameObjectsList[0].Hit(Location, CollisionBox);
                        }
                    }
                }
            }
        }

        private void Draw()
        {
            // determine tint
            Color _Tint = FlashTime > 0.0f ? new Color(1.0f, 1.0f, 1.0f, Die ? Math.Abs((float)Math.Sin(FlashTime / 0.4f * (MathHelper.PiOver2) + (MathHelper.PiOver2))) : Math.Abs((float)Math.Sin(FlashTime / 0.2f * (Math.PI))) * 0.75f) : Color.White;
            Effect _CustomEffect = FlashTime > 0.0f ? Main.FlashEffect : null;
            // While dying, the tongue's vertical scale goes from 1 at FlashTime 0.4 to 0 at 0.1
            // (0.5 at 0.25). After that the tongue is not drawn.
            float DeathFlashEffectScaleYMul = Die ? Math.Max(1.0f - (0.4f - FlashTime) / 0.3f, 0.0f) : 1.0f;

            // draw tongue
            if (DeathFlashEffectScaleYMul > 0.0f)
            {
                cSprite TongueTipSprite = new cSprite();
                // The tip sits 8 units beyond the last segment position on the facing side. With
                // TongueLength 0 it is still drawn, 8 units out, while the segment loop draws
                // nothing.
                TongueTipSprite.Init(TongueSheet, FacingLeft ? -(TongueLength - 68) - 76 : (TongueLength - 68) + 76, -50, (int)seTongueAnimations.Tip);
                TongueTipSprite.HorzFlip = !FacingLeft;
                TongueTipSprite.SpriteTransform.Scale = new Vector2(1.0f, DeathFlashEffectScaleYMul);
                TongueTipSprite.TintColor = Die ? new Color(_Tint, 1.0f - DeathFlashEffectScaleYMul) : _Tint;
                TongueTipSprite.CustomEffect = _CustomEffect;
                // The tongue sprites are rebuilt every draw. Driving their animation from total
                // game time keeps the frames continuous and in step across draws.
                TongueTipSprite.ForceAnimationTime((float)Core.DrawTime.TotalGameTime.TotalSeconds);
                TongueTipSprite.Draw();
                // Segments are placed every 76 units, back from TongueLength-68 toward the body.
                // Example: TongueLength 300 gives segments at 232, 156, 80 and 4, and the tip at
                // 308.
                for (float TongueLengthToDraw = TongueLength - 68; TongueLengthToDraw > 0.0f; TongueLengthToDraw -= 76)
                {
                    cSprite TongueSprite = new cSprite();
                    TongueSprite.Init(TongueSheet, FacingLeft ? -TongueLengthToDraw : TongueLengthToDraw, -50, (int)seTongueAnimations.Normal);
                    TongueSprite.HorzFlip = !FacingLeft;
                    TongueSprite.SpriteTransform.Scale = new Vector2(1.0f, DeathFlashEffectScaleYMul);
                    // While dying, the tongue's alpha rises as it squashes (1 minus the scale
                    // factor).
                    TongueSprite.TintColor = Die ? new Color(_Tint, 1.0f - DeathFlashEffectScaleYMul) : _Tint;
                    TongueSprite.CustomEffect = _CustomEffect;
                    TongueSprite.ForceAnimationTime((float)Core.DrawTime.TotalGameTime.TotalSeconds);
                    TongueSprite.Draw();
                }
            }

            // draw lamprey
            Sprite.TintColor = TongueHit ? Color.White : _Tint;
            Sprite.CustomEffect = TongueHit ? null : _CustomEffect;
            Sprite.Draw();
        }

        #endregion

        #region GameServices Methods

        public int Internal_GetPrevObjectIndex()
        {
            return PrevObjectIndex;
        }

        public void Internal_SetPrevObjectIndex(int PrevObjectIndex)
        {
            this.PrevObjectIndex = PrevObjectIndex;
        }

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

        public void Internal_GetBoundingBox(out BoundingBox2D BoundingBox)
        {
            BoundingBox = this.BoundingBox;
        }

        public void Internal_GetCollisionBox(out BoundingBox2D CollisionBox)
        {
            CollisionBox = this.CollisionBox;
        }

        public cGameObjectCollectionBase Internal_GetParentCollection()
        {
            return ParentCollection;
        }

        /// <summary>
        /// Must run before any update. Teleport is set so the first frame's movement is discarded
        /// rather than swept through collisions. OldLocation is taken after Initialize so it
        /// matches the starting Location.
        /// </summary>
        public void Internal_Initialize(cGameObjectCollection<Lamprey> ParentCollection, cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;
            PrevObjectIndex = -1;
            Teleport = true;
            Initialize();
            OldLocation = Location;
        }

        public void Internal_Kill()
        {
        }

        /// <summary>
        /// Rewinds to the frame's start. Adding CollisionStepMovement Core.NumberOfCollisionSteps
        /// times then lands back on the updated Location, unless tiles push it off course.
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
            // check tile map
            BoundingBox2D ObjectCollisionBox = new BoundingBox2D(ref CollisionBox, ref Location);
            // The tile test is skipped when the object has not moved this frame, or when its
            // collection does not collide with tile maps.
            if (Layer.TileMap != null && ParentCollection.CollideWithTileMap && Location != OldLocation)
            {
                cTileMap _TileMap = Layer.TileMap;
                cTileSet _TileSet = _TileMap.TileSet;
                int _TileWidth = _TileSet.TileWidth;
                int _TileHeight = _TileSet.TileHeight;

                // while loop used for collision redirection
                bool Done = false;
                while (!Done)
                {
                    // determine tilemap range to check
                    int StartTileX = (int)ObjectCollisionBox.X1 / _TileWidth;
                    int StartTileY = (int)ObjectCollisionBox.Y1 / _TileHeight;
                    int EndTileX = (int)ObjectCollisionBox.X2 / _TileWidth;
                    int EndTileY = (int)ObjectCollisionBox.Y2 / _TileHeight;
                    if (StartTileX < 0) StartTileX = 0;
                    if (StartTileY < 0) StartTileY = 0;
                    if (EndTileX >= _TileMap.Width) EndTileX = _TileMap.Width - 1;
                    if (EndTileY >= _TileMap.Height) EndTileY = _TileMap.Height - 1;
                    if (StartTileX > EndTileX || StartTileY > EndTileY) break;
                    // Only the leading column and the leading row are collected, so rows plus
                    // columns is enough space. The shared Core.TilesToCheck buffer is grown only
                    // when it is too small.
                    int MaximumArraySize = (EndTileY - StartTileY + 1) + (EndTileX - StartTileX + 1); // it's two complete lengths, but corners are counted in both lengths
                    if (Core.TilesToCheck.Length < MaximumArraySize) Core.TilesToCheck = new Point[MaximumArraySize];
                    int NumberOfTilesToCheck = 0;

                    // collect tiles to check
                    if (CollisionStepMovement.X > 0)
                    {
                        // check right column (moving right)
                        for (int Y = StartTileY; Y <= EndTileY; Y++)
                            Core.TilesToCheck[NumberOfTilesToCheck++] = new Point(EndTileX, Y);
                    }
                    else if (CollisionStepMovement.X < 0)
                    {
                        // check left column (moving left)
                        for (int Y = StartTileY; Y <= EndTileY; Y++)
                            Core.TilesToCheck[NumberOfTilesToCheck++] = new Point(StartTileX, Y);
                    }
                    // When moving diagonally, the row leaves out the corner tile already taken by
                    // the column. Example: tiles x 3..5, y 7..8, moving right and down: column x=5
                    // (y 7 and 8), then row y=8 for x 3..4, giving 4 tiles.
                    if (CollisionStepMovement.Y > 0)
                    {
                        // check bottom row (including corners, unless we're moving horizontally at all)
                        for (int X = (CollisionStepMovement.X >= 0) ? StartTileX : StartTileX + 1; X <= ((CollisionStepMovement.X <= 0) ? EndTileX : EndTileX - 1); X++)
                            Core.TilesToCheck[NumberOfTilesToCheck++] = new Point(X, EndTileY);
                    }
                    else if (CollisionStepMovement.Y < 0)
                    {
                        // check top row (excluding corners, unless we're moving horizontally)
                        for (int X = (CollisionStepMovement.X >= 0) ? StartTileX : StartTileX + 1; X <= ((CollisionStepMovement.X <= 0) ? EndTileX : EndTileX - 1); X++)
                            Core.TilesToCheck[NumberOfTilesToCheck++] = new Point(X, StartTileY);
                    }

                    // we assume that we won't redirect
                    Done = true;

                    // check for collisions
                    for (int TileToCheck = 0; TileToCheck < NumberOfTilesToCheck && Done != false; TileToCheck++)
                    {
                        int _TileX = Core.TilesToCheck[TileToCheck].X;
                        int _TileY = Core.TilesToCheck[TileToCheck].Y;

                        // check for collision
                        if (_TileMap.Map[_TileX, _TileY].TileID != ushort.MaxValue)
                        {
                            eTileSolidity TileSolidity = _TileSet.TileList[_TileMap.Map[_TileX, _TileY].TileID].Solidity;
                            switch (TileSolidity)
                            {
                                case eTileSolidity.Solid:
                                    // determine distance to move automatically horizontal direction
                                    float DistanceX;
                                    // Distance needed to back out of the tile along each axis,
                                    // against the direction of motion. Dividing by the step gives
                                    // the fraction of a step needed, and the smaller fraction
                                    // picks the axis.
                                    if (CollisionStepMovement.X > 0)
                                    {
                                        DistanceX = -(ObjectCollisionBox.X2 - _TileX * _TileWidth);
                                    }
                                    else
                                    {
                                        DistanceX = (_TileX + 1) * _TileWidth - ObjectCollisionBox.X1;
                                    }

                                    // determine distance to move automatically vertical direction
                                    float DistanceY;
                                    if (CollisionStepMovement.Y > 0)
                                    {
                                        DistanceY = -(ObjectCollisionBox.Y2 - _TileY * _TileHeight);
                                    }
                                    else
                                    {
                                        DistanceY = (_TileY + 1) * _TileHeight - ObjectCollisionBox.Y1;
                                    }

                                    // determine difference between time to move out of rectangle automatic distances
                                    float TimeToMoveX = (CollisionStepMovement.X == 0) ? float.MaxValue : Math.Abs(DistanceX / CollisionStepMovement.X);
                                    float TimeToMoveY = (CollisionStepMovement.Y == 0) ? float.MaxValue : Math.Abs(DistanceY / CollisionStepMovement.Y);

                                    // see if we need to redirect the collision to an adjacent tile in an effort to make it smoother
                                    if (CollisionStepMovement.X != 0) // moving horizontally?
                                    {
                                        // When moving sideways and down, a solid tile directly
                                        // above the hit tile means the top face is buried.
                                        // Vertical resolution is then ruled out, so the object
                                        // slides along instead of catching on the seam. The three
                                        // blocks below do the same for the other directions.
                                        if (CollisionStepMovement.Y > 0)
                                        {
                                            // redirect the collision from the top to the left or right in succession
                                            if (_TileY - 1 >= 0 && _TileMap.Map[_TileX, _TileY - 1].TileID != ushort.MaxValue)
                                            {
                                                eTileSolidity _Solidity = _TileSet.TileList[_TileMap.Map[_TileX, _TileY - 1].TileID].Solidity;
                                                if (_Solidity == eTileSolidity.Solid) TimeToMoveY = float.MaxValue; // redirect if the rectangle we're going to hit is also solid
                                            }
                                        }
                                        else if (CollisionStepMovement.Y < 0)
                                        {
                                            // redirect the collision from the bottom to the left or right in succession
                                            if (_TileY + 1 < _TileMap.Height && _TileMap.Map[_TileX, _TileY + 1].TileID != ushort.MaxValue)
                                            {
                                                eTileSolidity _Solidity = _TileSet.TileList[_TileMap.Map[_TileX, _TileY + 1].TileID].Solidity;
                                                if (_Solidity == eTileSolidity.Solid) TimeToMoveY = float.MaxValue; // redirect if the rectangle we're going to hit is also solid
                                            }
                                        }
                                    }
                                    if (CollisionStepMovement.Y != 0) // moving vertically?
                                    {
                                        if (CollisionStepMovement.X > 0)
                                        {
                                            // redirect the collision from the left to the top or bottom in succession
                                            if (_TileX - 1 >= 0 && _TileMap.Map[_TileX - 1, _TileY].TileID != ushort.MaxValue)
                                            {
                                                eTileSolidity _Solidity = _TileSet.TileList[_TileMap.Map[_TileX - 1, _TileY].TileID].Solidity;
                                                if (_Solidity == eTileSolidity.Solid) TimeToMoveX = float.MaxValue; // redirect if the rectangle we're going to hit is also solid
                                            }
                                        }
                                        else if (CollisionStepMovement.X < 0)
                                        {
                                            // redirect the collision from the right to the top or bottom in succession
                                            if (_TileX + 1 < _TileMap.Width && _TileMap.Map[_TileX + 1, _TileY].TileID != ushort.MaxValue)
                                            {
                                                eTileSolidity _Solidity = _TileSet.TileList[_TileMap.Map[_TileX + 1, _TileY].TileID].Solidity;
                                                if (_Solidity == eTileSolidity.Solid) TimeToMoveX = float.MaxValue; // redirect if the rectangle we're going to hit is also solid
                                            }
                                        }
                                    }

                                    // collide with object, move object left/right
                                    if (TimeToMoveX < TimeToMoveY)
                                    {
                                        Location.X += (DistanceX + (CollisionStepMovement.X > 0 ? -0.1f : +0.1f)); // move short to prevent collision problems
                                    }
                                    else
                                    // collide with object, move object up/down
                                    {
                                        Location.Y += (DistanceY + (CollisionStepMovement.Y > 0 ? -0.1f : +0.1f)); // move short to prevent collision problems
                                    }

                                    // we're finished updating this object
                                    Done = false;
                                    break;
                                case eTileSolidity.OneWayTop:
                                    // check to see if we're moving down or to the side
                                    if (CollisionStepMovement.Y > 0 && _TileY == EndTileY && !(ObjectCollisionBox.Y2 - CollisionStepMovement.Y > _TileY * _TileHeight))
                                    {
                                        // determine the horizontal intersection point of the object's bottom boundary and the grid in
                                        // the horizontal direction
                                        float HorizontalIntersectionPoint = Location.X - CollisionStepMovement.X / CollisionStepMovement.Y * (ObjectCollisionBox.Y2 - _TileY * _TileHeight);

                                        // check to see if this point is within the grid in the horizontal direction
                                        if (HorizontalIntersectionPoint + this.CollisionBox.X1 < (_TileX + 1) * _TileWidth && HorizontalIntersectionPoint + this.CollisionBox.X2 > _TileX * _TileWidth)
                                        {
                                            // snap the object to the top of the grid
                                            Location.Y = _TileY * _TileHeight - this.CollisionBox.Y2 - 0.1f;

                                            // we've finished updating this object
                                            Done = false;
                                        }
                                    }

                                    break;
                            }
                        }
                    }

                    // update collision box
                    ObjectCollisionBox.Set(ref this.CollisionBox, ref Location);
                }
            }

            // check object collections else
            if (ParentCollection.CollideWithObjectTypes != null)
            {
                foreach (Type _Type in ParentCollection.CollideWithObjectTypes)
                {
                    Core.GameObjects.GameObjectCollections[_Type].CollisionCheckOnLayer<Lamprey>(ref this, ObjectIndex, LayerIndex);
                }
            }
        }

        public void Internal_Update()
        {
            Update();
        }

        public void Internal_LateUpdate()
        {
            // nothing
        }

        public void Internal_UpdateWithCollisions()
        {
            // Defaults to no movement before Update runs, so a teleporting update leaves a zero
            // step.
            OldLocation = Location; // defaults to no movement since the problem with below code is that if Teleport is true, not all collision movement will be done
            Update();

            // see if we teleported
            if (Teleport)
            {
                Teleport = false;
                // A teleport is taken as-is: OldLocation jumps to the new Location, so no
                // collision sweep runs for the jump.
                OldLocation = Location; // movement gets destroyed
            }

            // determine collision step information
            CollisionStepMovement = (Location != OldLocation) ? (Location - OldLocation) / Core.NumberOfCollisionSteps : Vector2.Zero;
        }

        public void Internal_Draw()
        {
            // Draw positions are relative to Location. The tongue sprites are placed by their
            // offsets from it.
            Display.LocalLocation = Location;
            Draw();
        }

        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            Collide(ref GameObject, ObjectIndex);
        }

        #endregion
    }
}
