/*
 * Drives a wall-crawling enemy that walks one pixel at a time along tile surfaces, aims and fires
 * bullets along its facing, and flashes, shrinks and explodes after enough player-bullet hits. At
 * corners and wall ends it either wraps around (Type 0) or turns back (other types). Integer
 * LocationX/LocationY plus the sub-pixel DistanceToMove carry the walking position, Facing sets
 * rotation and both boxes, and Direction is the way it travels. Internal_UpdateWithCollisions
 * caches OldLocation, runs Update and splits the frame's movement into CollisionStepMovement.
 * Internal_PrepareForCollision and Internal_DoCollisionStepMovement rewind and advance Location
 * one step, so Internal_CheckForCollisions can push it out of tiles and hand object overlaps to
 * Collide.
 */
using System;
using Microsoft.Xna.Framework;
using Quail2D;

namespace AstroMan
{
    /// <summary>
    /// Being a struct, copies are independent; Internal_CheckForCollisions passes itself by ref so
    /// other collections' checks act on this instance rather than a copy.
    /// </summary>
    public struct WallBug : IGameObject<WallBug>
    {
        /// <summary>
        /// Multiplied by elapsed time in ten-thousandths of a second, so DistanceToMove grows in
        /// ten-thousandths of a pixel; 10000 of them make one pixel step.
        /// </summary>
        private const uint MoveSpeed = 100; // in pixels per second
        /// <summary>
        /// 270 degrees per second, so a 90-degree turn after an outer corner takes one third of a
        /// second.
        /// </summary>
        private const float RotationRate = 360f * 0.75f; // in degrees per second

        // Resources
        public static cSpriteSheet WallBugSheet;

        // Instance state
        private cSprite Sprite;
        /// <summary>
        /// Walk or Shoot; changed through CurrentAction so the matching animation starts, and for
        /// Shoot a bullet is fired.
        /// </summary>
        private eWallBugAction fCurrentAction;
        /// <summary>
        /// fFacing is the way the bug's back points, with the wall on the opposite side, and
        /// decides rotation and boxes; fDirection is the way it travels along the wall.
        /// </summary>
        private eWallBugOrientation fFacing, fDirection;
        /// <summary>
        /// Whole-pixel position of the point where the bug touches the wall; Location adds the
        /// unstepped fraction along Direction.
        /// </summary>
        public int LocationX, LocationY;
        /// <summary>
        /// 0 gives 2 hit points, a long shot delay and wrapping around corners; any other value
        /// gives 3 hit points, a difficulty-scaled delay and turning back. Also selects animation
        /// block Type * 3.
        /// </summary>
        public int Type;
        /// <summary>
        /// Box of 54 by 52 anchored at the contact point, read only by the walking code to find the
        /// wall ahead; CollisionBox is the smaller 46 by 46 hit box.
        /// </summary>
        private BoundingBox2D WallCollisionBox;

        /// <summary>
        /// Ten-thousandths of a pixel still to walk; the walking loop leaves it below 10000 between
        /// frames.
        /// </summary>
        private uint DistanceToMove;
        /// <summary>
        /// Degrees implied by Facing; the sprite turns toward it at RotationRate or is snapped to
        /// it.
        /// </summary>
        private float TargetRotation;
        /// <summary>
        /// Seconds until the next shot attempt; counts down only while walking and not rotating.
        /// </summary>
        private float ShootTime;
        private int HitPoints;
        /// <summary>
        /// Seconds left of the hit or death flash; while positive the sprite is tinted and drawn
        /// with Main.FlashEffect.
        /// </summary>
        private float FlashTime;
        /// <summary>
        /// Updates left during which further player bullets do nothing.
        /// </summary>
        private int InvulnerabilityFrameCounter;
        /// <summary>
        /// Set by the killing hit; afterwards Update only shrinks the sprite until the flash ends,
        /// and Collide returns at once.
        /// </summary>
        private bool Die;

        // Framework state

        private cGameObjectCollection<WallBug> ParentCollection;
        public cLayer Layer;
        /// <summary>
        /// Framework bookkeeping; -1 marks a new object.
        /// </summary>
        private int PrevObjectIndex;
        /// <summary>
        /// Location at the start of this frame's move; collision steps restart from here.
        /// </summary>
        private Vector2 OldLocation;
        /// <summary>
        /// One of Core.NumberOfCollisionSteps equal slices of this frame's movement; zero when the
        /// bug did not move.
        /// </summary>
        public Vector2 CollisionStepMovement;
        /// <summary>
        /// Destroy is reported to the framework through Internal_GetDestroy; Teleport makes the
        /// first Internal_UpdateWithCollisions skip collision stepping.
        /// </summary>
        public bool Destroy, Teleport;
        public Vector2 Location;
        /// <summary>
        /// BoundingBox is refreshed from the sprite and feeds the off-screen test; CollisionBox
        /// comes from Facing.
        /// </summary>
        public BoundingBox2D BoundingBox, CollisionBox;

        #region Properties
        /// <summary>
        /// The setter runs ChangeCurrentAction, so assigning even the current value restarts the
        /// animation, and assigning Shoot fires a bullet.
        /// </summary>
        public eWallBugAction CurrentAction
        {
            get
            {
                return fCurrentAction;
            }
            set
            {
                ChangeCurrentAction(value);
            }
        }
        /// <summary>
        /// The setter stores the new value through ChangeDirection.
        /// </summary>
        public eWallBugOrientation Direction
        {
            get
            {
                return fDirection;
            }
            set
            {
                ChangeDirection(value);
            }
        }
        /// <summary>
        /// The setter replaces TargetRotation, WallCollisionBox and CollisionBox; code that needs
        /// the boxes for the old facing must run before this assignment, as the corner turns in
        /// Update do.
        /// </summary>
        public eWallBugOrientation Facing
        {
            get
            {
                return fFacing;
            }
            set
            {
                ChangeFacing(value);
            }
        }
        #endregion

        #region Private Methods
        // Instance methods
        private void Initialize()
        {
            // Called once from Internal_Initialize; reads Type for hit points, shot timing and the
            // walk animation, and snaps the starting rotation to the TargetRotation left by the
            // last Facing assignment.
            Sprite.Init(WallBugSheet);
            CurrentAction = eWallBugAction.Walk;
            HitPoints = Type == 0 ? 2 : 3;
            ResetShootTime();
            Sprite.SpriteTransform.Rotation = TargetRotation;
        }
        /// <summary>
        /// Per-frame logic: ticks invulnerability and flash, walks pixel by pixel with corner
        /// handling, rebuilds Location, turns the sprite, times shots and advances the animation.
        /// </summary>
        private void Update()
        {
            // Counts down one per Update, never below zero.
            InvulnerabilityFrameCounter = InvulnerabilityFrameCounter > 0 ? InvulnerabilityFrameCounter - 1 : 0;
            if (FlashTime > 0)
            {
                FlashTime -= Core.TimeElapsed;
                if (FlashTime <= 0)
                {
                    FlashTime = 0;
                    // The death flash is over: explode and drop a power-up at the sprite origin,
                    // then mark for removal.
                    if (Die)
                    {
                        Main.EnemyExplode(Location + Sprite.SpriteTransform.Origin);
                        Destroy = true;
                        Main.DropPowerup(Location + Sprite.SpriteTransform.Origin, false);
                    }
                }
                // While dying, shrink by 2 per second on both axes and skip movement, shooting and
                // animation; this also runs on the frame the flash ends.
                if (Die)
                {
                    Sprite.SpriteTransform.ScaleX -= 2 * Core.TimeElapsed;
                    Sprite.SpriteTransform.ScaleY -= 2 * Core.TimeElapsed;
                    return;
                }
            }
            if (CurrentAction == eWallBugAction.Walk)
            {
                // Example at 60 frames per second: 0.016667 s truncates to 166, times 100 gives
                // 16600, so one pixel is stepped and 6600 carries over, about 1.66 pixels per
                // frame.
                DistanceToMove += MoveSpeed * (uint)(Core.TimeElapsed * 10000F);
                // Stepping one whole pixel at a time means every pixel of the path is tested
                // against the tiles.
                while (DistanceToMove >= 10000)
                {
                    DistanceToMove -= 10000;
                    int WallOffset;
                    // Each case steps one pixel, tests the tile ahead (inside corner) and, failing
                    // that, whether the wall beside the bug has ended (outer corner).
                    switch (Direction)
                    {
                        case eWallBugOrientation.Up:
                            // The wall lies opposite the facing: facing Left means the wall is one
                            // pixel to the right.
                            WallOffset = Facing == eWallBugOrientation.Left ? 1 : -1;
                            LocationY -= 1;
                            // Probe the tile row at the top edge of the wall box, in the middle of
                            // the current pixel column.
                            if (Layer.IsTileRowSolid(LocationY + (int)WallCollisionBox.Y1, LocationX + 0.5F, LocationX + 0.5F, false))
                            {
                                if (Type == 0)
                                {
                                    // Inside corner, worked for facing Left with box
                                    // (-52,-27,0,27): X moves 27 away from the wall and Y rises 26
                                    // to sit one pixel below the solid row, so the new Down-facing
                                    // box's edge touches the wall. These lines must read the box
                                    // before Facing replaces it.
                                    LocationX += (Facing == eWallBugOrientation.Left ? -1 : 1) * (int)WallCollisionBox.Y2;
                                    LocationY += (int)WallCollisionBox.Y1 + 1;
                                    // Carry on along the ceiling away from the wall; the rotation
                                    // is snapped because this turn happens at once.
                                    Direction = Facing == eWallBugOrientation.Left
                                        ? eWallBugOrientation.Left
                                        : eWallBugOrientation.Right;
                                    Facing = eWallBugOrientation.Down;
                                    Sprite.SpriteTransform.Rotation = TargetRotation;
                                }
                                else
                                {
                                    // Other types undo the step and walk back down.
                                    LocationY += 1;
                                    Direction = eWallBugOrientation.Down;
                                }
                            }
                            else if (!Layer.IsTileSolid(LocationX + WallOffset, LocationY, false))
                            {
                                // The wall has ended: Type 0 steps around the edge, now moving
                                // toward the old wall side and facing the way it was walking; the
                                // rotation is left to turn gradually below.
                                if (Type == 0)
                                {
                                    LocationX += WallOffset;
                                    Direction = Facing == eWallBugOrientation.Left
                                        ? eWallBugOrientation.Right
                                        : eWallBugOrientation.Left;
                                    Facing = eWallBugOrientation.Up;
                                }
                                else
                                {
                                    LocationY += 1;
                                    Direction = eWallBugOrientation.Down;
                                }
                            }
                            break;
                        // Same pattern for the other three directions; the probed edge of the wall
                        // box is the one ahead, X2 here.
                        case eWallBugOrientation.Right:
                            WallOffset = Facing == eWallBugOrientation.Up ? 1 : -1;
                            LocationX += 1;
                            if (Layer.IsTileColumnSolid(LocationX + (int)WallCollisionBox.X2, LocationY + 0.5F, LocationY + 0.5F))
                            {
                                if (Type == 0)
                                {
                                    // Worked for facing Up with box (-27,-52,27,0): X moves 26 to
                                    // meet the wall and Y rises 27 off the floor before facing
                                    // Left.
                                    LocationX += (int)WallCollisionBox.X2 - 1;
                                    LocationY += (Facing == eWallBugOrientation.Down ? -1 : 1) * (int)WallCollisionBox.X1;
                                    Direction = Facing == eWallBugOrientation.Up
                                        ? eWallBugOrientation.Up
                                        : eWallBugOrientation.Down;
                                    Facing = eWallBugOrientation.Left;
                                    Sprite.SpriteTransform.Rotation = TargetRotation;
                                }
                                else
                                {
                                    LocationX -= 1;
                                    Direction = eWallBugOrientation.Left;
                                }
                            }
                            else if (!Layer.IsTileSolid(LocationX, LocationY + WallOffset, false))
                            {
                                if (Type == 0)
                                {
                                    LocationY += WallOffset;
                                    Direction = Facing == eWallBugOrientation.Up
                                        ? eWallBugOrientation.Down
                                        : eWallBugOrientation.Up;
                                    Facing = eWallBugOrientation.Right;
                                }
                                else
                                {
                                    LocationX -= 1;
                                    Direction = eWallBugOrientation.Left;
                                }
                            }
                            break;
                        case eWallBugOrientation.Down:
                            WallOffset = Facing == eWallBugOrientation.Left ? 1 : -1;
                            LocationY += 1;
                            if (Layer.IsTileRowSolid(LocationY + (int)WallCollisionBox.Y2, LocationX + 0.5F, LocationX + 0.5F, false))
                            {
                                if (Type == 0)
                                {
                                    // Mirrors the Up case; the sign test flips because Y1 is
                                    // negative.
                                    LocationX += (Facing == eWallBugOrientation.Right ? -1 : 1) * (int)WallCollisionBox.Y1;
                                    LocationY += (int)WallCollisionBox.Y2 - 1;
                                    Direction = Facing == eWallBugOrientation.Left
                                        ? eWallBugOrientation.Left
                                        : eWallBugOrientation.Right;
                                    Facing = eWallBugOrientation.Up;
                                    Sprite.SpriteTransform.Rotation = TargetRotation;
                                }
                                else
                                {
                                    LocationY -= 1;
                                    Direction = eWallBugOrientation.Up;

                                }
                            }
                            else if (!Layer.IsTileSolid(LocationX + WallOffset, LocationY, false))
                            {
                                if (Type == 0)
                                {
                                    LocationX += WallOffset;
                                    Direction = Facing == eWallBugOrientation.Left 
                                        ? eWallBugOrientation.Right
                                        : eWallBugOrientation.Left;
                                    Facing = eWallBugOrientation.Down;
                                }
                                else
                                {
                                    LocationY -= 1;
                                    Direction = eWallBugOrientation.Up;

                                }
                            }
                            break;
                        case eWallBugOrientation.Left:
                            WallOffset = Facing == eWallBugOrientation.Up ? 1 : -1;
                            LocationX -= 1;
                            if (Layer.IsTileColumnSolid(LocationX + (int)WallCollisionBox.X1, LocationY + 0.5F, LocationY + 0.5F))
                            {
                                if (Type == 0)
                                {
                                    LocationX += (int)WallCollisionBox.X1 + 1;
                                    LocationY += (Facing == eWallBugOrientation.Up ? -1 : 1) * (int)WallCollisionBox.X2;
                                    Direction = Facing == eWallBugOrientation.Up
                                        ? eWallBugOrientation.Up
                                        : eWallBugOrientation.Down;
                                    Facing = eWallBugOrientation.Right;
                                    Sprite.SpriteTransform.Rotation = TargetRotation;
                                }
                                else
                                {
                                    LocationX += 1;
                                    Direction = eWallBugOrientation.Right;
                                }
                            }
                            else if (!Layer.IsTileSolid(LocationX, LocationY + WallOffset, false))
                            {
                                if (Type == 0)
                                {
                                    LocationY += WallOffset;
                                    Direction = Facing == eWallBugOrientation.Up
                                        ? eWallBugOrientation.Down
                                        : eWallBugOrientation.Up;
                                    Facing = eWallBugOrientation.Left;
                                }
                                else
                                {
                                    LocationX += 1;
                                    Direction = eWallBugOrientation.Right;
                                }
                            }
                            break;
                    }
                }
            }
            // Unstepped fraction of a pixel, applied along Direction so the drawn position glides
            // between whole-pixel steps.
            float RemainingMovement = DistanceToMove / 10000F;
            Location = new Vector2(
                LocationX + (Direction == eWallBugOrientation.Left ? -RemainingMovement : Direction == eWallBugOrientation.Right ? RemainingMovement : 0),
                LocationY + (Direction == eWallBugOrientation.Up ? -RemainingMovement : Direction == eWallBugOrientation.Down ? RemainingMovement : 0));
            // Flip exactly when the travel direction is 90 degrees clockwise of the facing on
            // screen, e.g. facing Up and moving Right.
            Sprite.HorzFlip = 
                (Direction == eWallBugOrientation.Left && Facing == eWallBugOrientation.Down) ||
                (Direction == eWallBugOrientation.Right && Facing == eWallBugOrientation.Up) ||
                (Direction == eWallBugOrientation.Up && Facing == eWallBugOrientation.Left) ||
                (Direction == eWallBugOrientation.Down && Facing == eWallBugOrientation.Right);
            // Turn toward TargetRotation at RotationRate, snapping to it once the sign of
            // Helper.AngleDifference changes or reaches zero so the turn does not overshoot.
            if (Sprite.SpriteTransform.Rotation != TargetRotation)
            {
                // Need to finish rotating
                if (Helper.AngleDifference(Sprite.SpriteTransform.Rotation, TargetRotation) > 0)
                {
                    Sprite.SpriteTransform.Rotation += RotationRate * Core.TimeElapsed;
                    if (Helper.AngleDifference(Sprite.SpriteTransform.Rotation, TargetRotation) <= 0)
                        Sprite.SpriteTransform.Rotation = TargetRotation;
                }
                else
                {
                    Sprite.SpriteTransform.Rotation -= RotationRate * Core.TimeElapsed;
                    if (Helper.AngleDifference(Sprite.SpriteTransform.Rotation, TargetRotation) >= 0)
                        Sprite.SpriteTransform.Rotation = TargetRotation;
                }
            }
            else if (CurrentAction == eWallBugAction.Walk)
            {
                // Shots are timed only once rotation has finished.
                ShootTime -= Core.TimeElapsed;
                if (ShootTime <= 0)
                {
                    // Fire only when on screen, with 50 as the margin passed to
                    // Helper.IsOffScreen; the timer restarts either way, so an off-screen bug
                    // skips that shot.
                    if (!Helper.IsOffScreen(Layer, ref Location, ref BoundingBox, 50))
                    {
                        CurrentAction = eWallBugAction.Shoot;
                    }
                    ResetShootTime();
                }
            }

            // Update the Sprite
            {
                // The sprite can end more than one sequence in a frame; each end is reported so a
                // finished shoot animation returns the bug to Walk.
                cSpriteUpdateResult SpriteUpdateResult = Sprite.IncrementalUpdateInit();
                do
                {
                    Sprite.IncrementalUpdate(ref SpriteUpdateResult);
                    if (SpriteUpdateResult.AnimationSequenceEnded)
                    {
                        AnimationSequenceEnded(Sprite.AnimationSequence);
                    }
                } while (!SpriteUpdateResult.Done);
            }
            // Refresh BoundingBox from the sprite for the next off-screen test.
            Sprite.SetBoundingBox(ref BoundingBox);
        }
        /// <summary>
        /// Type 0 waits 8 to 14 seconds; other types wait 1.5 seconds plus one per GameDifficulty
        /// step plus up to 1.5 more, so a difficulty value of 2 gives 3.5 to 5 seconds.
        /// </summary>
        private void ResetShootTime()
        {
            if (Type == 0)
                ShootTime = 8 + (float)Core.RandomNumberGenerator.NextDouble() * 6;
            else
                ShootTime = 1.5f + (int)Main.PlayerStats.GameDifficulty * 1 + (float)Core.RandomNumberGenerator.NextDouble() * 1.5f;
        }
        /// <summary>
        /// Creates one bullet moving along Facing from half the CollisionBox extent that way, e.g.
        /// facing Up it starts 23 pixels above LocationY since Y1 is -46, adds it to this layer and
        /// plays the fire sound.
        /// </summary>
        private void Shoot()
        {
            WallBugBullet Bullet = new WallBugBullet();

            switch (Facing)
            {
                case eWallBugOrientation.Up:
                    Bullet.Direction = new Vector2(0, -1);
                    Bullet.Location = new Vector2(
                        LocationX,
                        LocationY + CollisionBox.Y1 / 2f);
                    break;
                case eWallBugOrientation.Right:
                    Bullet.Direction = new Vector2(1, 0);
                    Bullet.Location = new Vector2(
                        LocationX + CollisionBox.X2 / 2f,
                        LocationY);
                    break;
                case eWallBugOrientation.Down:
                    Bullet.Direction = new Vector2(0, 1);
                    Bullet.Location = new Vector2(
                        LocationX,
                        LocationY + CollisionBox.Y2 / 2f);
                    break;
                case eWallBugOrientation.Left:
                    Bullet.Direction = new Vector2(-1, 0);
                    Bullet.Location = new Vector2(
                        LocationX + CollisionBox.X1 / 2f,
                        LocationY);
                    break;
            }

            // Add the bullet
            Core.GameObjects.AddGameObject<WallBugBullet>(ref Bullet, Layer);

            // Play the sound effect
            Main.SoundEffects.Play(Main.SoundEffects.WallBugFire);
        }
        /// <summary>
        /// Walk runs sequence Type*3; Shoot runs Type*3+1 and fires at once, so the bullet leaves
        /// as the animation starts.
        /// </summary>
        private void ChangeCurrentAction(eWallBugAction NewAction)
        {
            switch (NewAction)
            {
                case eWallBugAction.Walk:
                    Sprite.RunAnimation(Type * 3);
                    break;

                case eWallBugAction.Shoot:
                    Sprite.RunAnimation((1 + Type * 3), false);
                    Shoot();
                    break;
            }

            fCurrentAction = NewAction;
        }
        /// <summary>
        /// Stores the new direction; none of the cases changes anything else.
        /// </summary>
        private void ChangeDirection(eWallBugOrientation NewDirection)
        {
            switch (NewDirection)
            {
                case eWallBugOrientation.Up:
                   
                    break;

                case eWallBugOrientation.Right:
                    
                    break;

                case eWallBugOrientation.Down:
                  
                    break;

                case eWallBugOrientation.Left:
                   
                    break;
            }

            fDirection = NewDirection;
        }
        /// <summary>
        /// For each facing: rotation in degrees and both boxes anchored at the wall-contact point,
        /// stretching from it in the facing direction.
        /// </summary>
        private void ChangeFacing(eWallBugOrientation NewFacing)
        {
            switch (NewFacing)
            {
                case eWallBugOrientation.Up:
                    TargetRotation = 0;
                    WallCollisionBox = new BoundingBox2D(-27, -52, 27, 0);
                    CollisionBox = new BoundingBox2D(-23, -46, 23, 0);
                    break;

                case eWallBugOrientation.Right:
                    TargetRotation = 90;
                    WallCollisionBox = new BoundingBox2D(0, -27, 52, 27);
                    CollisionBox = new BoundingBox2D(0, -23, 46, 23);
                    break;

                case eWallBugOrientation.Down:
                    TargetRotation = 180;
                    WallCollisionBox = new BoundingBox2D(-27, 0, 27, 52);
                    CollisionBox = new BoundingBox2D(-23, 0, 23, 46);
                    break;

                case eWallBugOrientation.Left:
                    TargetRotation = 270;
                    WallCollisionBox = new BoundingBox2D(-52, -27, 0, 27);
                    CollisionBox = new BoundingBox2D(-46, -23, 0, 23);
                    break;
            }

            fFacing = NewFacing;
        }
        /// <summary>
        /// Shoot sequences sit at Type*3+1, so a remainder of 1 means a shot finished and walking
        /// resumes.
        /// </summary>
        private void AnimationSequenceEnded(int AnimationSequenceIndex)
        {
            if (AnimationSequenceIndex % 3 == 1)
                CurrentAction = eWallBugAction.Walk;
        }
        /// <summary>
        /// Only player bullets hurt, and InvulnerabilityFrameCounter blocks more hits until two
        /// Updates have counted it down. For Type 0 the first hit leaves 1 point and flashes; the
        /// second reaches 0, sets Die and doubles the flash so the death shrink lasts twice as
        /// long.
        /// </summary>
        private void Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            if (Die)
                return;
            if (typeof(U) == typeof(PlayerBullet) && InvulnerabilityFrameCounter == 0)
            {
                InvulnerabilityFrameCounter = 2;
                FlashTime = Main.EnemyFlashLength;
                if (--HitPoints == 0)
                {
                    Die = true;
                    FlashTime *= 2;
                    Main.SoundEffects.Play(Main.SoundEffects.EnemyDeath);
                }
                else
                    Main.SoundEffects.Play(Main.SoundEffects.EnemyHit);
            }
        }
        /// <summary>
        /// While flashing, alpha pulses: a hit uses |sin(FlashTime/0.2·π)|·0.75, which is 0.75 at
        /// FlashTime 0.1 and 0 at 0.2; dying uses |sin(FlashTime/0.4·π/2 + π/2)|, which is 0 at 0.4
        /// and 1 at 0. Otherwise white with no effect.
        /// </summary>
        private void Draw()
        {
            Sprite.TintColor = FlashTime > 0 ? new Microsoft.Xna.Framework.Color(1, 1, 1, Die ? (float)Math.Abs(Math.Sin(FlashTime / 0.4 * Math.PI / 2 + Math.PI / 2)) : (float)Math.Abs(Math.Sin(FlashTime / 0.2 * Math.PI)) * 0.75F) : Microsoft.Xna.Framework.Color.White;
            Sprite.CustomEffect = FlashTime > 0 ? Main.FlashEffect : null;
            Sprite.Draw();
        }
        #endregion

        #region IGameObject Interface Members
        /// <summary>
        /// Framework accessors that return or store fields directly.
        /// </summary>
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
        /// Called once when the object joins a collection; stores parent and layer, marks it new,
        /// runs Initialize, then takes the current Location as the starting point.
        /// </summary>
        public void Internal_Initialize(cGameObjectCollection<WallBug> ParentCollection, cLayer Layer)
        {
            // The following are always sent to framework methods
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;
            PrevObjectIndex = -1;   // Must be set to -1 for new objects
            Teleport = true;        // Must be set to true for new objects

            // Perform instance initialization details
            Initialize();

            // Save the current location as the old location
            OldLocation = Location;
        }
        public void Internal_Kill()
        {
        }
        /// <summary>
        /// Rewinds to the frame's start so the collision steps can replay the movement.
        /// </summary>
        public void Internal_PrepareForCollision()
        {
            Location = OldLocation;
        }
        /// <summary>
        /// Advances one collision step.
        /// </summary>
        public void Internal_DoCollisionStepMovement()
        {
            Location += CollisionStepMovement;
        }
        /// <summary>
        /// Resolves tile collisions by pushing Location out of the first solid tile on the leading
        /// edges of the step box and retrying until none is hit, then asks each listed object
        /// collection to test for overlaps.
        /// </summary>
        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            // Create an object to keep track of the extends of a step
            BoundingBox2D StepBox = new BoundingBox2D(ref CollisionBox, ref Location);

            // Collide with the tilemap if specified
            if (ParentCollection.CollideWithTileMap && Layer.TileMap != null && Location != OldLocation)
            {
                // Get a convenience reference to the tile map structure
                cTileMap TileMap = Layer.TileMap;

                // Cache away the tileset object
                cTileSet TileSet = TileMap.TileSet;

                // Cache away a few tile width and height values
                int TW = TileSet.TileWidth;
                int TH = TileSet.TileHeight;

                // Collision resolution
                bool Complete = false;
                int X1, Y1;
                while (!Complete)
                {
                    // Calculate the tiles to be checked
                    int TileX1 = (int)StepBox.X1 / TW; // TileX1 is the left tile
                    int TileY1 = (int)StepBox.Y1 / TH; // TileY1 is the top tile
                    int TileX2 = (int)StepBox.X2 / TW; // TileX2 is the right tile
                    int TileY2 = (int)StepBox.Y2 / TH; // TileY2 is the bottom tile

                    // Make sure the tiles to check are within bounds
                    if (TileX1 < 0) TileX1 = 0;
                    if (TileY1 < 0) TileY1 = 0;
                    if (TileX2 >= TileMap.Width) TileX2 = TileMap.Width - 1;
                    if (TileY2 >= TileMap.Height) TileY2 = TileMap.Height - 1;
                    // After clamping, the box lies wholly outside the map, so there is nothing to
                    // test.
                    if (TileX1 > TileX2 || TileY1 > TileY2) break;

                    // Check all of the surrounding tiles
                    int MaxNumberToCheck = (TileY2 - TileY1 + 1) + (TileX2 - TileX1 + 1);
                    // Shared buffer sized for one column plus one row of tiles; grown, never
                    // shrunk.
                    if (Core.TilesToCheck.Length < MaxNumberToCheck)
                        Core.TilesToCheck = new Point[MaxNumberToCheck]; // Resize the tiles to check array, if necessary

                    int NumberToCheck = 0;
                    // Leading column: the right edge when moving right, the left edge when moving
                    // left.
                    if (CollisionStepMovement.X > 0)
                        for (Y1 = TileY1; Y1 <= TileY2; Y1++)
                            Core.TilesToCheck[NumberToCheck++] = new Point(TileX2, Y1);
                    else if (CollisionStepMovement.X < 0)
                        for (Y1 = TileY1; Y1 <= TileY2; Y1++)
                            Core.TilesToCheck[NumberToCheck++] = new Point(TileX1, Y1);
                    // Leading row; with horizontal movement too, the X range skips the corner
                    // column already listed, e.g. moving right and down over columns 3 to 5 lists
                    // column 5 and then row tiles 3 and 4.
                    if (CollisionStepMovement.Y > 0)
                        for (X1 = CollisionStepMovement.X >= 0 ? TileX1 : TileX1 + 1;
                            X1 <= (CollisionStepMovement.X > 0 ? TileX2 - 1 : TileX2); X1++)
                            Core.TilesToCheck[NumberToCheck++] = new Point(X1, TileY2);
                    else if (CollisionStepMovement.Y < 0)
                        for (X1 = CollisionStepMovement.X >= 0 ? TileX1 : TileX1 + 1;
                            X1 <= (CollisionStepMovement.X > 0 ? TileX2 - 1 : TileX2); X1++)
                            Core.TilesToCheck[NumberToCheck++] = new Point(X1, TileY1);

                    // Assume resolved; any push below clears this and the loop repeats with the
                    // moved box.
                    Complete = true;
                    for (X1 = 0; X1 < NumberToCheck && Complete != false; X1++)
                    {
                        // Cache away the current tile coordinates for easy access
                        int TX = Core.TilesToCheck[X1].X;
                        int TY = Core.TilesToCheck[X1].Y;

                        // Check to see if this tile exists on the current layer
                        if (TileMap.Map[TX, TY].TileID != ushort.MaxValue)
                        {
                            // The tile exists, check its solidity
                            eTileSolidity ts = TileSet.TileList[(int)TileMap.Map[TX, TY].TileID].Solidity;
                            // A solid tile is pushed out along one axis only.
                            if (ts == eTileSolidity.Solid)
                            {
                                // Determine where to move the object by computing the
                                // Offset in the X and Y directions
                                float XOffset;
                                // Distance to move the box edge back to the tile's near face;
                                // negative when moving right or down.
                                if (CollisionStepMovement.X > 0)
                                    XOffset = -(StepBox.X2 - TX * TW);
                                else
                                    XOffset = (TX + 1) * TW - StepBox.X1;
                                float YOffset;
                                if (CollisionStepMovement.Y > 0)
                                    YOffset = -(StepBox.Y2 - TY * TH);
                                else
                                    YOffset = (TY + 1) * TH - StepBox.Y1;

                                // Determine which axis to adjust
                                float XRatio = CollisionStepMovement.X == 0 ? float.MaxValue : Math.Abs(XOffset / CollisionStepMovement.X);
                                // Each ratio is how many steps of movement the overlap equals, and
                                // the smaller one is the axis to push. With 32-pixel tiles, step
                                // (2,3), right edge 65 in column 2 and bottom 100 in row 3:
                                // XOffset -1 gives 0.5, YOffset -4 gives about 1.33, so X moves by
                                // -1.1.
                                float YRatio = CollisionStepMovement.Y == 0 ? float.MaxValue : Math.Abs(YOffset / CollisionStepMovement.Y);

                                // If there was an X movement, see if the object is
                                // Hitting the top or the bottom of the tile
                                if (CollisionStepMovement.X != 0 && CollisionStepMovement.Y > 0)
                                {
                                    // Moving down: a solid tile just above means this tile's top
                                    // face is buried, so the Y push is ruled out.
                                    if (TY - 1 >= 0 && TileMap.Map[TX, TY - 1].TileID != ushort.MaxValue)
                                    {
                                        eTileSolidity border = TileSet.TileList[(int)TileMap.Map[TX, TY - 1].TileID].Solidity;
                                        if (border == eTileSolidity.Solid)
                                            YRatio = float.MaxValue; // Ignore this Y movement
                                    }
                                }
                                else if (CollisionStepMovement.X != 0 && CollisionStepMovement.Y < 0)
                                {
                                    // Moving up: a solid tile just below buries the bottom face.
                                    if (TY + 1 < TileMap.Height && TileMap.Map[TX, TY + 1].TileID != ushort.MaxValue)
                                    {
                                        eTileSolidity border = TileSet.TileList[(int)TileMap.Map[TX, TY + 1].TileID].Solidity;
                                        if (border == eTileSolidity.Solid)
                                            YRatio = float.MaxValue; // Ignore this Y movement
                                    }
                                }


                                // If there was a Y movement, see if the object is
                                // Hitting the left or the right of the tile
                                if (CollisionStepMovement.Y != 0 && CollisionStepMovement.X > 0)
                                {
                                    // Moving right: a solid tile to the left buries the left face,
                                    // so the X push is ruled out; the next block does the same for
                                    // moving left.
                                    if (TX - 1 >= 0 && TileMap.Map[TX - 1, TY].TileID != ushort.MaxValue)
                                    {
                                        eTileSolidity border = TileSet.TileList[(int)TileMap.Map[TX - 1, TY].TileID].Solidity;
                                        if (border == eTileSolidity.Solid)
                                            XRatio = float.MaxValue; // Ignore this X movement
                                    }
                                }
                                else if (CollisionStepMovement.Y != 0 && CollisionStepMovement.X < 0)
                                {
                                    if (TX + 1 < TileMap.Width && TileMap.Map[TX + 1, TY].TileID != ushort.MaxValue)
                                    {
                                        eTileSolidity border = TileSet.TileList[(int)TileMap.Map[TX + 1, TY].TileID].Solidity;
                                        if (border == eTileSolidity.Solid)
                                            XRatio = float.MaxValue; // Ignore this X movement
                                    }
                                }

                                // Fix the object on the appropriate axis
                                if (XRatio < YRatio)
                                    Location.X += XOffset + (CollisionStepMovement.X > 0 ? -0.1f : 0.1f);
                                else
                                    Location.Y += YOffset + (CollisionStepMovement.Y > 0 ? -0.1f : 0.1f);

                                // The object is no longer done
                                Complete = false;

                                // Break from the for loop (the collision step must be repeated)
                                break;
                            }
                            else if (ts == eTileSolidity.OneWayTop)
                            {
                                // Only solid when the object is moving down and is coming from above
                                if (CollisionStepMovement.Y > 0 && TY == TileY2 && StepBox.Y2 - CollisionStepMovement.Y <= TY * TH)
                                {
                                    // Calculate the X coordinate of the left side when the bottom was in the previous spot
                                    float PrevX = Location.X - CollisionStepMovement.X / CollisionStepMovement.Y * (StepBox.Y2 - TY * TH);
                                    // One-way tiles stop only a box whose bottom was at or above
                                    // the tile top before this step; PrevX backs the step along
                                    // its slope to where the bottom met the tile top, and the box
                                    // must overlap the tile horizontally there.
                                    if (PrevX + CollisionBox.X1 < (TX + 1) * TW && PrevX + CollisionBox.X2 > TX * TW)
                                    {
                                        // Fix the object's Y coordinate, and let the collision repeat
                                        Location.Y = TY * TH - CollisionBox.Y2 - 0.1f;
                                        // Land 0.1 pixel above the top and repeat the step.
                                        Complete = false;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // Check the next collision step
                    StepBox.Set(ref CollisionBox, ref Location);
                }
            }

            // Collide with other object types if necessary
            if (ParentCollection.CollideWithObjectTypes != null)
                foreach (Type ObjectType in ParentCollection.CollideWithObjectTypes)
                    Core.GameObjects.GameObjectCollections[ObjectType].CollisionCheckOnLayer(ref this, ObjectIndex, LayerIndex);
        }
        /// <summary>
        /// Runs Update without the OldLocation and collision-step bookkeeping.
        /// </summary>
        public void Internal_Update()
        {
            Update();
        }
        public void Internal_LateUpdate()
        {
           
        }
        /// <summary>
        /// Frame update for collision-enabled objects: caches OldLocation, runs Update, then splits
        /// the movement into CollisionStepMovement.
        /// </summary>
        public void Internal_UpdateWithCollisions()
        {
            // First, cache away the current location
            OldLocation = Location;

            // Next, call the object's own Update method.
            // Note that at this point, Location can point to a new
            // Location that requires a collision check, and that
            // OldLocation contains where the object was at the beginning
            // Of the collision check.
            Update();

            // Automatically teleport if this is the object's first move
            if (Teleport)
            {
                // First move: the jump from the spawn-time Location to the one built from
                // LocationX/LocationY becomes the start point and is not swept for collisions.
                Teleport = false;
                OldLocation = Location;
            }

            // Determine how many pixels of movement the object is doing this frame
            // In this case, the object moves in steps.  This is necessary to ensure
            // That fast objects with thin collision boxes (e.g. bullets) do not pass
            // Through other thin collision boxes.
            CollisionStepMovement = Location != OldLocation
                ? (Location - OldLocation) / Core.NumberOfCollisionSteps
                : Vector2.Zero;
        }
        /// <summary>
        /// Display.LocalLocation is set before Draw so the sprite is drawn relative to this object.
        /// </summary>
        public void Internal_Draw()
        {
            // Instruct the display to set the camera's origin to this object's location
            Display.LocalLocation = Location;

            // Finally, call the object's own Draw method
            Draw();
        }
        /// <summary>
        /// Entry for overlaps reported by other collections; forwards to Collide.
        /// </summary>
        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            Collide(ref GameObject, ObjectIndex);
        }
        #endregion
    }
}
