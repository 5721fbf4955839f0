/*
 * Defines a crab enemy as a value-type game object that the Quail2D object collection drives
 * through the Internal_* methods. Internal_UpdateWithCollisions saves the old position, runs the
 * behaviour in Update and turns the frame's movement into a per-step vector. The collection then
 * calls Internal_PrepareForCollision to rewind, and Internal_DoCollisionStepMovement with
 * Internal_CheckForCollisions for each step, to sweep the crab against the tile map and other
 * object types. Behaviour is a timer-driven state machine of hang, shoot, wait, fall, walk and
 * walk-shoot. Each state change restarts a sprite animation, and the end of an animation or a
 * frame change feeds back into the state and fires bullets.
 */
using Quail2D;
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace AstroMan
{
    /// <summary>
    /// Kept as a struct and passed by ref, so every change must go through the ref the collection
    /// holds or it is lost on a copy.
    /// </summary>
    public struct Crab : IGameObject<Crab>
    {
        const float WalkSpeed = 90;
        const float VerticalAccelerationRate = 500, MaxVerticalSpeed = 800;
        const float FallRotationLength = 0.25f;

        /// <summary>
        /// Collection that owns this crab; its CollideWithTileMap and CollideWithObjectTypes
        /// settings decide which collision passes run.
        /// </summary>
        cGameObjectCollection<Crab> ParentCollection;

        public cLayer Layer;
        /// <summary>
        /// Index kept for the collection through the get and set pair below; set to -1 when the
        /// crab is first initialized.
        /// </summary>
        int PrevObjectIndex;

        /// <summary>
        /// Position at the start of the current frame; the collision sweep rewinds to it and
        /// replays the movement in steps.
        /// </summary>
        Vector2 OldLocation;
        public Vector2 CollisionStepMovement, Location;
        public BoundingBox2D BoundingBox, CollisionBox;

        public bool Destroy, Teleport;

        public static cSpriteSheet CrabSheet;

        cSprite Sprite;

        eCrabAction fCurrentAction;

        /// <summary>
        /// Seconds until TimeForNextAction runs; zero means no pending decision, so a crab left at
        /// zero keeps its current action until an animation end or a hit sets it again.
        /// </summary>
        float ActionTimer;
        /// <summary>
        /// ShotCounter counts finished shot animations in the current ceiling volley, and MaxShots
        /// is the volley length chosen when it starts.
        /// </summary>
        int ShotCounter, MaxShots;

        float VerticalSpeed;

        /// <summary>
        /// Seconds left in the half-turn shown while falling, counting down from
        /// FallRotationLength.
        /// </summary>
        float FallRotationTime;

        /// <summary>
        /// Flipped after each volley on non-Easy difficulty, so volley lengths alternate between 1
        /// and 2 shots.
        /// </summary>
        bool ShotToggle;

        public bool FacingLeft;
        /// <summary>
        /// True until the first bullet hit, which knocks the crab off the ceiling.
        /// </summary>
        bool FirstBlood;

        int HitPoints;
        float FlashTime;
        /// <summary>
        /// Number of Update calls during which further bullet hits are ignored.
        /// </summary>
        int InvulnerabilityFrameCounter;
        /// <summary>
        /// Set when hit points reach zero; the crab then only spins and shrinks until FlashTime
        /// runs out.
        /// </summary>
        bool Die;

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
        /// Teleport is set so that the first Internal_UpdateWithCollisions treats the spawn as a
        /// jump and sweeps nothing. OldLocation is copied only after Initialize so it matches the
        /// spawn location.
        /// </summary>
        public void Internal_Initialize(cGameObjectCollection<Crab> ParentCollection, cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;
            this.PrevObjectIndex = -1;
            this.Teleport = true;

            Initialize();
            OldLocation = Location;
        }

        public void Internal_Kill()
        {
        }

        /// <summary>
        /// Rewinds to the start-of-frame position so the stepped sweep can replay this frame's
        /// movement from there.
        /// </summary>
        public void Internal_PrepareForCollision()
        {
            Location = OldLocation;
        }

        public void Internal_DoCollisionStepMovement()
        {
            Location += CollisionStepMovement;
        }

        /// <summary>
        /// Pushes the collision box out of solid and one-way tiles along the axis it most likely
        /// entered, and repeats until a pass finds nothing. Then it hands the crab to each
        /// configured object-type collection for object-to-object checks.
        /// </summary>
        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            // Do world-object collisions
            BoundingBox2D LocatedCollisionBox = new BoundingBox2D(ref CollisionBox, ref Location);

            // Skipped when the crab has not moved, since a motionless box has no leading edge to
            // test.
            if (ParentCollection.CollideWithTileMap && Layer.TileMap != null && Location != OldLocation)
            {
                // Store reference locally for faster access
                cTileMap CurrentTileMap = Layer.TileMap;
                cTileSet CurrentTileSet = CurrentTileMap.TileSet;
                int TileWidth = CurrentTileSet.TileWidth, TileHeight = CurrentTileSet.TileHeight;

                bool NoMoreCollisions = false;
                while (NoMoreCollisions == false)
                {
                    // Integer division turns box corners into tile coordinates, e.g. X2 = 100 with
                    // 32-pixel tiles gives column 3.
                    int TileX1 = (int)(LocatedCollisionBox.X1 / TileWidth), TileY1 = (int)(LocatedCollisionBox.Y1 / TileHeight);
                    int TileX2 = (int)(LocatedCollisionBox.X2 / TileWidth), TileY2 = (int)(LocatedCollisionBox.Y2 / TileHeight);

                    if (TileX1 < 0) TileX1 = 0;
                    if (TileY1 < 0) TileY1 = 0;
                    if (TileX2 >= CurrentTileMap.Width) TileX2 = CurrentTileMap.Width - 1;
                    if (TileY2 >= CurrentTileMap.Height) TileY2 = CurrentTileMap.Height - 1;
                    // The box lies wholly outside the map after clamping, so there is nothing to
                    // test.
                    if (TileX1 > TileX2 || TileY1 > TileY2) break;

                    // Covers one full column plus one full row; the row loops below skip the
                    // corner already taken by the column, so this count is never exceeded. The
                    // shared Core.TilesToCheck buffer only grows and is reused by every caller.
                    int NumberOfTilesToCheck = (TileY2 - TileY1 + 1) + (TileX2 - TileX1 + 1);
                    if (Core.TilesToCheck.Length < NumberOfTilesToCheck)
                        Core.TilesToCheck = new Point[NumberOfTilesToCheck];
                    int TilesToCheckCount = 0;

                    // Only the tiles on the leading edges are collected: the right or left column
                    // for horizontal motion and the bottom or top row for vertical motion.
                    if (CollisionStepMovement.X > 0)
                        for (int y = TileY1; y <= TileY2; y++)
                            Core.TilesToCheck[TilesToCheckCount++] = new Point(TileX2, y);
                    else if (CollisionStepMovement.X < 0)
                        for (int y = TileY1; y <= TileY2; y++)
                            Core.TilesToCheck[TilesToCheckCount++] = new Point(TileX1, y);
                    // When X is also moving, the row loop drops the end tile on the side of the
                    // horizontal motion, since the column pass already added it.
                    if (CollisionStepMovement.Y > 0)
                        for (int x = (CollisionStepMovement.X >= 0 ? TileX1 : TileX1 + 1); x <= (CollisionStepMovement.X <= 0 ? TileX2 : TileX2 - 1); x++)
                            Core.TilesToCheck[TilesToCheckCount++] = new Point(x, TileY2);
                    else if (CollisionStepMovement.Y < 0)
                        for (int x = (CollisionStepMovement.X >= 0 ? TileX1 : TileX1 + 1); x <= (CollisionStepMovement.X <= 0 ? TileX2 : TileX2 - 1); x++)
                            Core.TilesToCheck[TilesToCheckCount++] = new Point(x, TileY1);

                    // Assumes this pass is clean; any correction below clears the flag so the
                    // whole tile range is rebuilt from the new position.
                    NoMoreCollisions = true;
                    for (int i = 0; i < TilesToCheckCount && NoMoreCollisions != false; i++)
                    {
                        int x = Core.TilesToCheck[i].X, y = Core.TilesToCheck[i].Y;
                        // ushort.MaxValue marks an empty map cell with no tile.
                        if (CurrentTileMap.Map[x, y].TileID != ushort.MaxValue)
                        {
                            eTileSolidity CollidingTileSolidity = CurrentTileSet.TileList[CurrentTileMap.Map[x, y].TileID].Solidity;
                            if (CollidingTileSolidity == eTileSolidity.Solid)
                            {
                                // Penetration depth on each axis as a signed push back out. For
                                // example, box right edge 100 against column 3 of 32-pixel tiles
                                // gives XDistance = -(100 - 96) = -4.
                                float XDistance;
                                if (CollisionStepMovement.X > 0) XDistance = -(LocatedCollisionBox.X2 - x * TileWidth);
                                else XDistance = ((x + 1) * TileWidth) - LocatedCollisionBox.X1;

                                float YDistance;
                                if (CollisionStepMovement.Y > 0) YDistance = -(LocatedCollisionBox.Y2 - y * TileHeight);
                                else YDistance = ((y + 1) * TileHeight) - LocatedCollisionBox.Y1;

                                // Depth divided by per-step speed gives the share of a step since
                                // the box crossed that face. With XDistance -4 at 5 per step and
                                // YDistance -1 at 2 per step, the times are 0.8 and 0.5, so the
                                // push goes on Y.
                                float TimeToXCollide = (CollisionStepMovement.X == 0) ? float.MaxValue : Math.Abs(XDistance / CollisionStepMovement.X);
                                float TimeToYCollide = (CollisionStepMovement.Y == 0) ? float.MaxValue : Math.Abs(YDistance / CollisionStepMovement.Y);

                                // If the tile on the approach side in Y is also solid, the face
                                // being tested is an inner seam between two solid tiles, so Y is
                                // ruled out. This stops the crab catching on joints while sliding
                                // along a wall.
                                if (CollisionStepMovement.X != 0)
                                {
                                    if (CollisionStepMovement.Y > 0)
                                    {
                                        if (y - 1 >= 0 &&
                                             CurrentTileMap.Map[x, y - 1].TileID != ushort.MaxValue &&
                                             CurrentTileSet.TileList[CurrentTileMap.Map[x, y - 1].TileID].Solidity == eTileSolidity.Solid)
                                        {
                                            TimeToYCollide = float.MaxValue;
                                        }
                                    }
                                    else if (CollisionStepMovement.Y < 0)
                                    {
                                        if (y + 1 < CurrentTileMap.Height &&
                                             CurrentTileMap.Map[x, y + 1].TileID != ushort.MaxValue &&
                                             CurrentTileSet.TileList[CurrentTileMap.Map[x, y + 1].TileID].Solidity == eTileSolidity.Solid)
                                        {
                                            TimeToYCollide = float.MaxValue;
                                        }
                                    }
                                }

                                // Same seam test in X: a solid neighbour on the approach side
                                // means the vertical face is hidden, so X is ruled out.
                                if (CollisionStepMovement.Y != 0)
                                {
                                    if (CollisionStepMovement.X > 0)
                                    {
                                        if (x - 1 >= 0 &&
                                             CurrentTileMap.Map[x - 1, y].TileID != ushort.MaxValue &&
                                             CurrentTileSet.TileList[CurrentTileMap.Map[x - 1, y].TileID].Solidity == eTileSolidity.Solid)
                                        {
                                            TimeToXCollide = float.MaxValue;
                                        }
                                    }
                                    else if (CollisionStepMovement.X < 0)
                                    {
                                        if (x + 1 < CurrentTileMap.Width &&
                                             CurrentTileMap.Map[x + 1, y].TileID != ushort.MaxValue &&
                                             CurrentTileSet.TileList[CurrentTileMap.Map[x + 1, y].TileID].Solidity == eTileSolidity.Solid)
                                        {
                                            TimeToXCollide = float.MaxValue;
                                        }
                                    }
                                }

                                // Pushes out on the axis with the smaller time, plus a 0.1 gap
                                // against the direction of motion so the box ends clear of the
                                // tile and does not touch it on the next test.
                                if (TimeToXCollide < TimeToYCollide)
                                    Location.X += XDistance + (CollisionStepMovement.X > 0 ? -0.1f : 0.1f);
                                else
                                    Location.Y += YDistance + (CollisionStepMovement.Y > 0 ? -0.1f : 0.1f);

                                NoMoreCollisions = false;
                                // Stops after one correction because the box has moved and the
                                // remaining tiles in the list may no longer overlap.
                                break;
                            }
                            else if (CollisionStepMovement.Y > 0 && y == TileY2 && CollidingTileSolidity == eTileSolidity.OneWayTop)
                            {
                                // A one-way platform only catches the box if its bottom edge was
                                // at or above the tile top before this step, so the crab can pass
                                // up through it.
                                if (LocatedCollisionBox.Y2 - CollisionStepMovement.Y <= y * TileHeight)
                                {
                                    // Traces back along the step to the X where the bottom edge
                                    // met the tile top, then checks that the box overlapped the
                                    // tile horizontally at that moment.
                                    float LocationX = Location.X - (CollisionStepMovement.X / CollisionStepMovement.Y) * (LocatedCollisionBox.Y2 - y * TileHeight);

                                    if (LocationX + CollisionBox.X1 < (x + 1) * TileWidth && LocationX + CollisionBox.X2 > x * TileWidth)
                                    {
                                        // Rests the box bottom 0.1 above the tile top.
                                        Location.Y = y * TileHeight - CollisionBox.Y2 - 0.1f;

                                        NoMoreCollisions = false;
                                    }
                                }
                            }
                        }
                    }

                    // Rebuilds the world-space box from the corrected Location for the next pass.
                    LocatedCollisionBox.Set(ref CollisionBox, ref Location);
                }
            }

            // Object-to-object checks run after the tile pass, so they see the corrected position.
            if (ParentCollection.CollideWithObjectTypes != null)
                foreach (Type ObjectType in ParentCollection.CollideWithObjectTypes)
                    Core.GameObjects.GameObjectCollections[ObjectType].CollisionCheckOnLayer(ref this, ObjectIndex, LayerIndex);
        }

        public void Internal_Update()
        {
            Update();
        }

        public void Internal_LateUpdate()
        {
        }

        /// <summary>
        /// Runs the behaviour for the frame and turns the resulting movement into the per-step
        /// vector that the sweep replays.
        /// </summary>
        public void Internal_UpdateWithCollisions()
        {
            // Handle screen and region teleports
            OldLocation = Location;

            Update();

            // A teleport makes the new position the start point, so the sweep does not drag the
            // box through the map from the old spot.
            if (Teleport)
            {
                Teleport = false;
                OldLocation = Location;
            }

            // Splits the frame's movement evenly over Core.NumberOfCollisionSteps steps, or uses
            // zero when the crab did not move.
            CollisionStepMovement = Location != OldLocation ? (Location - OldLocation) / (float)Core.NumberOfCollisionSteps : Vector2.Zero;
        }

        public void Internal_Draw()
        {
            // Sets the draw origin that the sprite is placed relative to.
            Display.LocalLocation = Location;

            Draw();
        }

        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            Collide(ref GameObject, ObjectIndex);
        }

        /// <summary>
        /// Setting the action goes through ChangeCurrentAction, so the matching animation always
        /// restarts with the state.
        /// </summary>
        public eCrabAction CurrentAction
        {
            get { return fCurrentAction; }
            set { ChangeCurrentAction(value); }
        }

        /// <summary>
        /// The crab starts hanging from the ceiling, with a collision box above Location and the
        /// sprite drawn 45 units up. The first decision comes after 1 second plus
        /// RandomFloatRange(0, 10), which staggers crabs placed together.
        /// </summary>
        void Initialize()
        {
            CollisionBox = new BoundingBox2D(-40, -59, 40, -17);

            Sprite.SpriteSheet = CrabSheet;
            Sprite.TintColor = Color.White;
            Sprite.SpriteTransform = cTransform.Default.Move(0, -45);

            CurrentAction = eCrabAction.CeilingHang;

            // Behave
            FirstBlood = true;
            HitPoints = 4;
            ActionTimer = 1 + Core.RandomFloatRange(0, 10);
        }

        void Update()
        {
            // Advance frames
            InvulnerabilityFrameCounter = InvulnerabilityFrameCounter > 0 ? InvulnerabilityFrameCounter - 1 : 0;

            if (FlashTime > 0)
            {
                FlashTime -= Core.TimeElapsed;

                if (FlashTime <= 0)
                {
                    FlashTime = 0;

                    // When the doubled death flash ends, the crab explodes and drops a powerup at
                    // the sprite origin, then flags itself for removal.
                    if (Die)
                    {
                        Main.EnemyExplode(Location + Sprite.SpriteTransform.Origin);

                        Destroy = true;
                        Main.DropPowerup(Location + Sprite.SpriteTransform.Origin, false);
                    }
                }

                // While dying, the spin speeds up as FlashTime falls, at 720 × (1 − FlashTime/0.4)
                // degrees per second, and the scale shrinks by 2 per second. The early return
                // freezes all other behaviour.
                if (Die)
                {
                    // Still flash and rotate
                    Sprite.SpriteTransform.Rotation += 360 * 2 * (1 - FlashTime / 0.4f) * Core.TimeElapsed;
                    Sprite.SpriteTransform.ScaleX -= 2 * Core.TimeElapsed;
                    Sprite.SpriteTransform.ScaleY -= 2 * Core.TimeElapsed;
                    return;
                }
            }

            // State management
            if (ActionTimer > 0)
            {
                ActionTimer -= Core.TimeElapsed;
                if (ActionTimer <= 0)
                {
                    ActionTimer = 0;
                    // The decision made on expiry depends on the current action; see
                    // TimeForNextAction.
                    TimeForNextAction();
                }
            }

            // Falling animation
            if (CurrentAction == eCrabAction.Fall)
            {
                FallRotationTime -= Core.TimeElapsed;
                if (FallRotationTime < 0) FallRotationTime = 0;
                // The rotation goes from 0 to 180 degrees over FallRotationLength (0.25 s),
                // flipping the hanging crab upright as it drops.
                Sprite.SpriteTransform.Rotation = 180 * (1 - FallRotationTime / FallRotationLength);

                // Gravity of 500 per second squared, capped at 800 per second.
                VerticalSpeed += VerticalAccelerationRate * Core.TimeElapsed;
                if (VerticalSpeed > MaxVerticalSpeed) VerticalSpeed = MaxVerticalSpeed;

                float CollisionStep = VerticalSpeed * Core.TimeElapsed;
                // Probes a 20-unit-high strip just above Location.Y − 28, moved down by this
                // frame's fall, across the box width.
                float Location_Y = Location.Y - 28 + CollisionStep;
                if (Layer.AreOverlappedTilesSolid(Location.X + CollisionBox.X1, Location_Y - 20,
                                                   Location.X + CollisionBox.X2, Location_Y, true))
                {
                    // Lands the crab 0.1 above the top of the tile row the probe hit, then walks
                    // with a first decision after 0.5 to 1 second.
                    Location.Y = Layer.WhatTileRow(Location_Y) * Layer.TileMap.TileSet.TileHeight - 0.1f;
                    CurrentAction = eCrabAction.Walk;
                    ActionTimer = 0.5f + (float)Core.RandomNumberGenerator.NextDouble() * 0.5f;

                    Sprite.SpriteTransform.Rotation = 0;
                }
                else
                    Location.Y += CollisionStep;
            }

            // Walking animation
            if (CurrentAction == eCrabAction.Walk)
            {
                // Signed distance for this frame at 90 units per second.
                float CollisionStep = (FacingLeft ? -WalkSpeed : WalkSpeed) * Core.TimeElapsed;

                // Tests the leading edge, where -CollisionBox.X1 stands for the right side (40)
                // since the box is symmetric. The crab stops if that edge would enter a solid
                // column, or if no solid floor lies just below its feet there.
                if (Layer.IsTileColumnSolid(Location.X + (FacingLeft ? CollisionBox.X1 : -CollisionBox.X1) + CollisionStep,
                                             Location.Y + CollisionBox.Y1, Location.Y + CollisionBox.Y2) ||
                    !Layer.IsTileRowSolid(Location.Y + 0.2f,
                                           Location.X + (FacingLeft ? CollisionBox.X1 : -CollisionBox.X1) + CollisionStep,
                                           Location.X + (FacingLeft ? CollisionBox.X1 : -CollisionBox.X1) + CollisionStep, true))
                {
                    // The crab only turns around on animation frame 2 and stands still on other
                    // frames, so turns line up with the walk cycle.
                    if (Sprite.AnimationFrame == 2)
                    {
                        CollisionStep = -CollisionStep;
                        FacingLeft = !FacingLeft;
                    }
                    else
                        CollisionStep = 0;
                }

                Location.X += CollisionStep;
            }

            // The sprite art faces left, so it is flipped when the crab faces right.
            Sprite.HorzFlip = !FacingLeft;

            // Update sprite
            cSpriteUpdateResult SpriteUpdateResult = Sprite.IncrementalUpdateInit();
            // Steps the animation one frame at a time so that no sequence end or frame change is
            // skipped when several frames pass in one update.
            do
            {
                int PreviousSpriteFrame = Sprite.AnimationFrame;

                Sprite.IncrementalUpdate(ref SpriteUpdateResult);

                if (SpriteUpdateResult.AnimationSequenceEnded)
                {
                    AnimationSequenceEnded(Sprite.AnimationSequence);
                }
                else if ((Sprite.AnimationSequence == 1 || Sprite.AnimationSequence == 6) && Sprite.AnimationFrame == 1 && PreviousSpriteFrame == 0)
                    Fire();
            }
            while (!SpriteUpdateResult.Done);
            
            // Update bounding boxes
            CollisionBox.Y1 = (CurrentAction == eCrabAction.Walk || CurrentAction == eCrabAction.WalkShoot) ? -45 : -59;
            CollisionBox.Y2 = (CurrentAction == eCrabAction.Walk || CurrentAction == eCrabAction.WalkShoot) ? 0 : -17;

            Sprite.SetBoundingBox(ref BoundingBox);
        }

        /// <summary>
        /// The ceiling pair fires downward, splayed slightly outward from 41 units each side, as
        /// straight shots. The walking pair fires upward and outward from higher on the body. Both
        /// pairs are added to the crab's own layer.
        /// </summary>
        void Fire()
        {
            RedEnergyBullet RedEnergyBullet_Instance;

            if (CurrentAction == eCrabAction.CeilingShoot)
            {
                RedEnergyBullet_Instance = new RedEnergyBullet();
                RedEnergyBullet_Instance.StraightShot = true;
                RedEnergyBullet_Instance.Location = new Vector2(Location.X - 41, Location.Y - 15);
                RedEnergyBullet_Instance.Direction = new Vector2(-0.15f, 1);
                RedEnergyBullet_Instance.Direction.Normalize();
                Core.GameObjects.AddGameObject(ref RedEnergyBullet_Instance, Layer);

                RedEnergyBullet_Instance = new RedEnergyBullet();
                RedEnergyBullet_Instance.StraightShot = true;
                RedEnergyBullet_Instance.Location = new Vector2(Location.X + 41, Location.Y - 15);
                RedEnergyBullet_Instance.Direction = new Vector2(0.15f, 1);
                RedEnergyBullet_Instance.Direction.Normalize();
                Core.GameObjects.AddGameObject(ref RedEnergyBullet_Instance, Layer);
            }
            if (CurrentAction == eCrabAction.WalkShoot)
            {
                RedEnergyBullet_Instance = new RedEnergyBullet();
                RedEnergyBullet_Instance.Location = new Vector2(Location.X - 41, Location.Y - 50);
                RedEnergyBullet_Instance.Direction = new Vector2(-0.45f, -1);
                RedEnergyBullet_Instance.Direction.Normalize();
                Core.GameObjects.AddGameObject(ref RedEnergyBullet_Instance, Layer);

                RedEnergyBullet_Instance = new RedEnergyBullet();
                RedEnergyBullet_Instance.Location = new Vector2(Location.X + 41, Location.Y - 50);
                RedEnergyBullet_Instance.Direction = new Vector2(0.45f, -1);
                RedEnergyBullet_Instance.Direction.Normalize();
                Core.GameObjects.AddGameObject(ref RedEnergyBullet_Instance, Layer);
            }

            // Play sound
            Main.SoundEffects.Play(Main.SoundEffects.CrabFire);
        }

        /// <summary>
        /// Maps each action to its animation sequence; sequence 4 is never started here.
        /// </summary>
        void ChangeCurrentAction(eCrabAction NewAction)
        {
            switch (NewAction)
            {
                case eCrabAction.CeilingHang:
                    Sprite.RunAnimation(0);
                    break;
                case eCrabAction.CeilingShoot:
                    Sprite.RunAnimation(1);
                    break;
                case eCrabAction.CeilingWait:
                    Sprite.RunAnimation(2);
                    break;
                case eCrabAction.Fall:
                    Sprite.RunAnimation(3);
                    break;
                case eCrabAction.Walk:
                    Sprite.RunAnimation(5);
                    break;
                case eCrabAction.WalkShoot:
                    Sprite.RunAnimation(6);
                    break;
            }

            this.fCurrentAction = NewAction;
        }

        /// <summary>
        /// Runs when ActionTimer expires. A hanging crab shoots only when the player is
        /// horizontally closer than MaxVerticalSpeed and vertically closer than 600, and otherwise
        /// retries in 3 seconds.
        /// </summary>
        void TimeForNextAction()
        {
            if (CurrentAction == eCrabAction.CeilingHang)
            {
                if (Math.Abs(Location.X - Main.PlayerCopy.Location.X) < MaxVerticalSpeed &&
                     Math.Abs(Location.Y - Main.PlayerCopy.Location.Y) < 600)
                {
                    // A zero counter means a new volley: the crab turns toward the player and
                    // picks 1 or 2 shots. On Easy ShotToggle never flips, so it stays false and
                    // every volley is a single shot.
                    if (ShotCounter == 0)
                    {
                        FacingLeft = Main.PlayerCopy.Location.X < Location.X;
                        MaxShots = ShotToggle ? 2 : 1;
                        if (Main.PlayerStats.GameDifficulty != eGameDifficulty.Easy)
                            ShotToggle = !ShotToggle;
                    }

                    CurrentAction = eCrabAction.CeilingShoot;
                }
                else
                    ActionTimer = 3;
            }

            // A waiting crab fires the next shot of the volley.
            if (CurrentAction == eCrabAction.CeilingWait)
                CurrentAction = eCrabAction.CeilingShoot;

            // A walking crab shoots only when on screen within a 50-unit margin; otherwise it
            // tries again in 3 seconds.
            if (CurrentAction == eCrabAction.Walk)
            {
                if (!Helper.IsOffScreen(Layer, ref Location, ref BoundingBox, 50))
                    CurrentAction = eCrabAction.WalkShoot;
                else
                    ActionTimer = 3;
            }
        }

        /// <summary>
        /// Drives the shot cycles: a finished ceiling shot moves to the wait or ends the volley,
        /// and a finished walking shot resumes walking.
        /// </summary>
        void AnimationSequenceEnded(int AnimationSequenceIndex)
        {
            switch (AnimationSequenceIndex)
            {
                case 1:
                    // Shot sequence ended
                    CurrentAction = eCrabAction.CeilingWait;
                    // The pause between shots and between volleys grows by 0.5 s per step of the
                    // difficulty value.
                    ActionTimer = 0.5f + (int)Main.PlayerStats.GameDifficulty * 0.5f;

                    // Increase shots?
                    ShotCounter++;
                    if (ShotCounter >= MaxShots)
                    {
                        CurrentAction = eCrabAction.CeilingHang;
                        ActionTimer = 3 + (int)Main.PlayerStats.GameDifficulty * 0.5f;
                        ShotCounter = 0;
                    }
                    break;
                case 6:
                    // Walkshot sequence ended
                    CurrentAction = eCrabAction.Walk;
                    // On Easy the next walking shot comes after a random 0.5 to 1.5 s; otherwise
                    // the delay is fixed and grows with difficulty.
                    if (Main.PlayerStats.GameDifficulty == eGameDifficulty.Easy) ActionTimer = Core.RandomFloatRange(0.5f, 1.5f);
                    else ActionTimer = 1.5f + (int)Main.PlayerStats.GameDifficulty * 0.5f;
                    break;
            }
        }

        /// <summary>
        /// Only player bullets hurt the crab, and hits during the invulnerability window or while
        /// dying are ignored.
        /// </summary>
        void Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            if (Die) return;

            // Player
            if (typeof(U) == typeof(PlayerBullet) && InvulnerabilityFrameCounter == 0)
            {
                // Invulnerability
                InvulnerabilityFrameCounter = 2;
                FlashTime = Main.EnemyFlashLength;

                if (FirstBlood)
                {
                    // The first hit, whatever the state, drops the crab; zeroing ActionTimer stops
                    // any pending decision until it lands.
                    CurrentAction = eCrabAction.Fall;
                    ActionTimer = 0;
                    FallRotationTime = FallRotationLength;
                }

                FirstBlood = false;
                HitPoints--;
                // Starting at 4 hit points, the fourth hit kills. The doubled flash time sets how
                // long the death spin lasts before the explosion in Update.
                if (HitPoints == 0)
                {
                    Die = true;
                    FlashTime *= 2;
                    Main.SoundEffects.Play(Main.SoundEffects.EnemyDeath);
                }
                else
                    Main.SoundEffects.Play(Main.SoundEffects.EnemyHit);
            }
        }

        void Draw()
        {
            // Alpha while flashing: a hit pulses |sin(FlashTime/0.2 × π)| × 0.75 with a 0.2 s
            // period. Dying uses |sin(FlashTime/0.4 × π/2 + π/2)|, which is 0 at FlashTime 0.4 and
            // 1 at 0.
            Sprite.TintColor = FlashTime > 0 ? new Color(1, 1, 1, Die ? Math.Abs((float)Math.Sin(FlashTime / 0.4f * (Math.PI / 2) + (Math.PI / 2))) :
                                                                         (float)Math.Abs(Math.Sin(FlashTime / 0.2f * Math.PI)) * 0.75f) : Color.White;
            Sprite.CustomEffect = FlashTime > 0 ? Main.FlashEffect : null;

            Sprite.Draw();
        }
    }
}
