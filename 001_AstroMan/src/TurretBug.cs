/*
 * An enemy that faces the player, pauses ("chatters"), walks toward the player along floors and
 * fires bursts of RedEnergyBullet objects, hosted by a Quail2D object collection through the
 * IGameObject members at the bottom. Internal_UpdateWithCollisions saves OldLocation, runs the AI
 * in Update and divides the frame's displacement into CollisionStepMovement.
 * Internal_PrepareForCollision rewinds to OldLocation so that Internal_DoCollisionStepMovement can
 * reapply that displacement step by step, and Internal_CheckForCollisions pushes the box out of
 * solid tiles and hands object contacts to Collide. Assigning CurrentAction runs
 * ChangeCurrentAction, which starts animations, resets timers and fires bullets. FlashTime drives
 * both the hit flash and the death animation.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace AstroMan
{
    /// <summary>
    /// A value type, so any code that changes an instance must work on the stored instance by ref
    /// or by index, as Internal_CheckForCollisions does by passing ref this.
    /// </summary>
    public struct TurretBug : Quail2D.IGameObject<TurretBug>
    {
        // Graphics associated with this type.
        public static Quail2D.cSpriteSheet TurretBugSheet;

        // Constants.
        static Quail2D.BoundingBox2D NormalCollisionBox = new Quail2D.BoundingBox2D(-50, -80, 30, 0);
        /// <summary>
        /// Units per second, scaled by Quail2D.Core.TimeElapsed, so a 1/60 s frame moves about 2.67
        /// units.
        /// </summary>
        const float WalkSpeed = 160.0f;
        /// <summary>
        /// Base seconds between volleys; the shooting check adds (int)GameDifficulty seconds on top
        /// of this, so a difficulty value of 2 gives 3.5 s.
        /// </summary>
        const float TimeBetweenShots = 1.5f;

        // Updateable members.
        Quail2D.cSprite Sprite;
        /// <summary>
        /// Backing field. Writing it directly skips the side effects of ChangeCurrentAction; it is
        /// assigned only at the end of that method.
        /// </summary>
        eTurretBugAction fCurrentAction;
        public bool FacingLeft;
        float ActionTime;                   // Variable based on CurrentAction - used for the duration of special actions and pauses between scripted loops.
        bool WantToWalk, WantToShoot;       // Actions that are flagged to be carried out.
        float ShootTime;                    // Tracks the amount of time elapsed since the last shot fired.
        /// <summary>
        /// ChangeCurrentAction also reads -1 to mean a new burst whose mode is chosen from the
        /// player's position.
        /// </summary>
        int ShotMode;                       // 0 = straight, 1 = high, 2 = low
        /// <summary>
        /// Counts the shots in the current burst. It scales the horizontal speed of high and low
        /// shots and ends a burst at 3.
        /// </summary>
        int ShotCounter;                    // Used for animation.
        float TurnTime;                     // Time until the "bug" can face the other direction.
        int HitPoints;
        /// <summary>
        /// Counts down to zero. While it is above zero Draw tints the sprite, and a dying bug plays
        /// its spin-and-shrink animation.
        /// </summary>
        float FlashTime;
        /// <summary>
        /// Set to 2 on a hit and decremented once per Update, so further PlayerBullet hits are
        /// ignored until it is back to 0.
        /// </summary>
        int InvulnerabilityFrameCounter;
        bool Die;

        // Updateable members required by the interface.
        public Quail2D.cLayer Layer;
        /// <summary>
        /// -1 means there is no previous object; Internal_Initialize sets it that way.
        /// </summary>
        int PrevObjectIndex;
        public Vector2 Location;
        /// <summary>
        /// Position at the start of the frame's update. It is the base for CollisionStepMovement
        /// and the point Internal_PrepareForCollision rewinds to.
        /// </summary>
        Vector2 OldLocation;
        public Vector2 CollisionStepMovement;
        public Quail2D.BoundingBox2D BoundingBox;
        public Quail2D.BoundingBox2D CollisionBox;
        /// <summary>
        /// While Teleport is true, the next Internal_UpdateWithCollisions drops that frame's
        /// movement so that no collision steps are run across the jump.
        /// </summary>
        public bool Destroy, Teleport;

        // Object collection.
        Quail2D.cGameObjectCollection<TurretBug> ParentCollection;

        public eTurretBugAction CurrentAction
        {
            get
            {
                return fCurrentAction;
            }
            set
            {
                // This runs on every assignment, even of the same action: reassigning Fire fires
                // another shot, and reassigning Chatter picks a new random pause.
                ChangeCurrentAction(value);
            }
        }

        /// <summary>
        /// Called from Internal_Initialize after Layer and ParentCollection are set. Setting
        /// Chatter starts its animation and random pause, and 8 hit points take eight PlayerBullet
        /// hits.
        /// </summary>
        void Initialize()
        {
            Sprite.Init(TurretBugSheet, 0, -50);
            CurrentAction = eTurretBugAction.Chatter;
            HitPoints = 8;
        }

        void Update()
        {
            // Set common members.
            InvulnerabilityFrameCounter = InvulnerabilityFrameCounter > 0 ? InvulnerabilityFrameCounter - 1 : 0;

            // Flash effect - we exit early so that no gameplay-specific logic is carried out.
            if (FlashTime > 0.0f)
            {
                // When the bug is not dying, the flash only counts down and the AI below still
                // runs; the early return happens only when Die is set.
                FlashTime -= Quail2D.Core.TimeElapsed;
                if (FlashTime <= 0.0f)
                {
                    FlashTime = 0.0f;

                    // The death flash has just run out: spawn the explosion and powerup at the
                    // sprite's origin and flag the object for removal.
                    if (Die)
                    {
                        Main.EnemyExplode(Location + Sprite.SpriteTransform.Origin);
                        Destroy = true;
                        Main.DropPowerup(Location + Sprite.SpriteTransform.Origin, false);
                    }
                }

                // The spin rate is 720 * (1 - FlashTime / 0.4) per second, so it rises as the
                // flash runs down; at FlashTime 0.2 it is 360. Both scales shrink by 2 per second.
                // The return skips all AI while dying.
                if (Die)
                {
                    // That wacky, zany death!
                    Sprite.SpriteTransform.Rotation += 720 * (1.0f - (FlashTime / 0.4f)) * Quail2D.Core.TimeElapsed;

                    Sprite.SpriteTransform.ScaleX -= 2.0f * Quail2D.Core.TimeElapsed;
                    Sprite.SpriteTransform.ScaleY -= 2.0f * Quail2D.Core.TimeElapsed;
                    return;
                }
            }

            // Store points that we want to be able to access later.
            Vector2 Player1Location = Main.PlayerCollection.GameObjectsList[0].Location;

            // Turning timer.
            TurnTime = Math.Max(TurnTime - Quail2D.Core.TimeElapsed, 0.0f);

            // If the turret bug is chattering or walking, face the player automatically.
            if (CurrentAction == eTurretBugAction.Chatter || CurrentAction == eTurretBugAction.Walk)
            {
                // TurnTime locks the facing for 0.5 s after each turn, so a player standing near
                // the bug's X does not make it flip every frame.
                if (TurnTime == 0.0f)
                {
                    bool PlayerOnLeft = Player1Location.X < Location.X;
                    if (PlayerOnLeft != FacingLeft)
                    {
                        FacingLeft = PlayerOnLeft;
                        TurnTime = 0.5f;
                    }
                }
                // Mirrors NormalCollisionBox for facing right: facing left the box spans X
                // -50..30, and facing right it spans -30..50.
                float X1 = FacingLeft ? NormalCollisionBox.X1 : -NormalCollisionBox.X2;
                float Y1 = NormalCollisionBox.Y1;
                float X2 = FacingLeft ? NormalCollisionBox.X2 : -NormalCollisionBox.X1;
                float Y2 = NormalCollisionBox.Y2;
                CollisionBox = new Quail2D.BoundingBox2D(X1, Y1, X2, Y2);
            }

            // Want to shoot code.
            if (CurrentAction != eTurretBugAction.Fire && !WantToShoot && Math.Abs(Player1Location.X - Location.X) < 800 &&
                Player1Location.Y > Location.Y - 350 && Player1Location.Y < Location.Y + 600)
            {
                // Shooting time builds up only while the player is within 800 units horizontally
                // and between 350 below and 600 above Location.Y in Y values; outside that window
                // it holds its value.
                ShootTime += Quail2D.Core.TimeElapsed;
                if (ShootTime >= TimeBetweenShots + ((int)Main.PlayerStats.GameDifficulty * 1))
                {
                    WantToShoot = true;
                    if (CurrentAction != eTurretBugAction.Chatter)
                    {
                        CurrentAction = eTurretBugAction.Chatter;
                    }
                    // This must come after the Chatter assignment, because that assignment
                    // overwrites ActionTime with a random pause; here the volley is set to start
                    // 0.25 s later.
                    ActionTime = 0.25f;
                }
            }

            // Walk code.
            WantToWalk = false;
            // When the chatter pause runs out, a pending shot takes priority. Otherwise walking is
            // flagged if the player is inside a tighter window (805 horizontally, 150 below and
            // 400 above in Y).
            if (CurrentAction == eTurretBugAction.Chatter)
            {
                ActionTime -= Quail2D.Core.TimeElapsed;
                if (ActionTime <= 0.0f)
                {
                    if (WantToShoot)
                    {
                        // Marks a new burst, so ChangeCurrentAction resets ShotCounter and picks
                        // the mode from where the player is.
                        ShotMode = -1;
                        CurrentAction = eTurretBugAction.Fire;
                    }
                    else if (Math.Abs(Player1Location.X - Location.X) < 805 && Player1Location.Y > Location.Y - 150 && Player1Location.Y < Location.Y + 400)
                    {
                        // WantToWalk is cleared every frame, and ActionTime stays at or below zero
                        // in Chatter, so this flag is raised again on each frame until the bug
                        // actually switches to Walk.
                        WantToWalk = true;
                    }
                }
            }

            // Walk.
            if (CurrentAction == eTurretBugAction.Walk || WantToWalk)
            {
                // The bug moves first and is then checked against walls and ledges at its new
                // position.
                Location.X += (FacingLeft ? -WalkSpeed : WalkSpeed) * Quail2D.Core.TimeElapsed;

                // Slightly beef up the collision box for walls.
                Quail2D.BoundingBox2D CollBox = CollisionBox;
                // A 15-unit margin on each side makes the bug stop short of a wall and detect a
                // missing floor a little ahead of its feet.
                CollBox.X1 -= 15;
                CollBox.X2 += 15;
                // The bug is blocked if the tile column at its leading edge is solid across the
                // box's height, or if the row just under its feet (Location.Y + 0.2) is not solid
                // at that edge.
                if (Layer.IsTileColumnSolid(Location.X + (FacingLeft ? CollBox.X1 : CollBox.X2), Location.Y + CollBox.Y1, Location.Y + CollBox.Y2) ||
                    !Layer.IsTileRowSolid(Location.Y + 0.2f, Location.X + (FacingLeft ? CollBox.X1 : CollBox.X2), Location.X + (FacingLeft ? CollBox.X1 : CollBox.X2), true))
                {
                    int TileX = Layer.WhatTileColumn(Location.X + (FacingLeft ? CollBox.X1 : CollBox.X2));
                    // Snaps the widened leading edge onto the tile boundary. Example: with 64-wide
                    // tiles, facing right, and the edge at X 650, TileX is 10 and Location.X
                    // becomes 640 - 65 = 575.
                    Location.X = ((FacingLeft ? TileX + 1 : TileX) * Layer.TileMap.TileSet.TileWidth) + (FacingLeft ? -CollBox.X1 : -CollBox.X2);
                    // A walking bug that gets blocked goes back to Chatter. A bug that only wanted
                    // to walk becomes Walk only if the snap still left it at least 0.1 away from
                    // OldLocation; otherwise it keeps chattering and tries again next frame.
                    if (!WantToWalk)
                    {
                        CurrentAction = eTurretBugAction.Chatter;
                    }
                    else if (Math.Abs(Location.X - OldLocation.X) >= 0.1f)
                    {
                        CurrentAction = eTurretBugAction.Walk;
                    }
                }
                else if (WantToWalk)
                {
                    CurrentAction = eTurretBugAction.Walk;
                }
            }

            // Update the sprite and the bounding box.
            Sprite.HorzFlip = !FacingLeft;
            // Steps the animation incrementally, so several sequence ends in one frame each reach
            // AnimationSequenceEnded, which may change CurrentAction mid-loop.
            Quail2D.cSpriteUpdateResult UpdateResult = Sprite.IncrementalUpdateInit();
            do
            {
                Sprite.IncrementalUpdate(ref UpdateResult);
                if (UpdateResult.AnimationSequenceEnded)
                {
                    AnimationSequenceEnded(Sprite.AnimationSequence);
                }
            } while (!UpdateResult.Done);
            // The drawing bounding box follows the sprite, while the collision box is set
            // separately in the facing code above.
            Sprite.SetBoundingBox(ref BoundingBox);
        }

        void ChangeCurrentAction(eTurretBugAction NewAction)
        {
            switch (NewAction)
            {
                case eTurretBugAction.Walk:
                    Sprite.RunAnimation((int)eTurretBugAnim.Walk);
                    break;
                case eTurretBugAction.Chatter:
                    Sprite.RunAnimation((int)eTurretBugAnim.Chatter);
                    // Random pause before the next decision in Update. Its countdown is overridden
                    // to 0.25 s after a shot or a volley.
                    ActionTime = Quail2D.Core.RandomFloatRange(1.0f, 0.5f);
                    break;
                case eTurretBugAction.Fire:
                    Sprite.RunAnimation((int)eTurretBugAnim.Fire);
                    // Clearing these starts the next volley's cooldown from zero.
                    WantToShoot = false;
                    ShootTime = 0.0f;
                    // Only the first shot of a burst (ShotMode -1) resets the counter; follow-up
                    // shots keep counting.
                    if (ShotMode == -1)
                    {
                        ShotCounter = 0;
                    }

                    // Fire a shot!
                    Vector2 Player1Location = Main.PlayerCollection.GameObjectsList[0].Location;
                    RedEnergyBullet Bullet = new RedEnergyBullet(); // Doesn't matter - this variable will be set on creation.
                    // Mode 1 is kept, or chosen on a first shot when the player's Y exceeds
                    // Location.Y + 8. Its horizontal speed grows 0.5, 0.85, 1.2 over ShotCounter
                    // 0, 1 and 2.
                    if (ShotMode == 1 || (ShotMode == -1 && Player1Location.Y > Location.Y + 8))
                    {
                        Bullet.Direction = new Vector2((FacingLeft ? -1 : 1) * (0.5f + (0.35f * ShotCounter)), -1);
                        ShotMode = 1;
                    }
                    else if (ShotMode == 2 || (ShotMode == -1 && Player1Location.Y < Location.Y - 80))
                    {
                        // Mode 2 gives 0.5, 1.0 and 1.5 horizontally over the burst, with a
                        // steeper -1.25 vertical component.
                        Bullet.Direction = new Vector2((FacingLeft ? -1 : 1) * (0.5f + (0.50f * ShotCounter)), -1.25f);
                        ShotMode = 2;
                    }
                    else if (ShotMode == -1)
                    {
                        // Mode 0 is a single fixed flat shot; AnimationSequenceEnded does not
                        // continue a burst when ShotMode is 0.
                        Bullet.Direction = new Vector2((FacingLeft ? -1 : 1) * 1.5f, -0.25f);
                        ShotMode = 0;
                    }
                    // Spawns 30 units ahead of the bug on its facing side and 72 units up in Y.
                    Bullet.Location = Location + new Vector2(FacingLeft ? -30 : 30, -72);
                    // The returned index locates the new bullet in its type's collection, which is
                    // used just below for mode 1.
                    int ObjectIndex = Quail2D.Core.GameObjects.AddGameObject(ref Bullet, Layer);
                    if (ShotMode == 1)
                    {
                        // Mode 1 bullets have VerticalSpeed set to 0 through the collection entry,
                        // after the bullet is added.
                        Quail2D.cGameObjectCollection<RedEnergyBullet> ObjectCollection = (Quail2D.Core.GameObjects.GameObjectCollections[typeof(RedEnergyBullet)] as Quail2D.cGameObjectCollection<RedEnergyBullet>);
                        ObjectCollection.GameObjectsList[ObjectIndex].VerticalSpeed = 0.0f;
                    }

                    ShotCounter++;
                    Main.SoundEffects.Play(Main.SoundEffects.CrabFire);
                    break;
            }

            // Assigned last, so code inside the switch still sees the previous action through
            // CurrentAction.
            fCurrentAction = NewAction;
        }

        void AnimationSequenceEnded(int AnimationSequenceIndex)
        {
            switch (AnimationSequenceIndex)
            {
                case (int)eTurretBugAnim.Fire:
                    // Continue shooting the second phase.
                    if (ShotMode > 0 && ShotCounter < 3)
                    {
                        CurrentAction = eTurretBugAction.Fire;
                    }
                    else
                    {
                        CurrentAction = eTurretBugAction.Chatter;
                        ActionTime = 0.25f;
                    }
                    break;
            }
        }

        /// <summary>
        /// Called from the collision pass. U tells which object type was touched.
        /// </summary>
        void Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, Quail2D.IGameObject<U>
        {
            // If we're already dying, we do nothing.
            if (Die)
            {
                return;
            }

            // Player collision.
            if (typeof(U) == typeof(Player))
            {
                // Touching the player interrupts walking or firing and starts a new random chatter
                // pause.
                CurrentAction = eTurretBugAction.Chatter;
            }

            // Collision with player weapon.
            if (typeof(U) == typeof(PlayerBullet) && InvulnerabilityFrameCounter == 0)
            {
                // Two Update calls must pass before another bullet can register, so one bullet
                // overlapping for several collision checks counts once.
                InvulnerabilityFrameCounter = 2;
                FlashTime = Main.EnemyFlashLength;

                // Pre-decrement: with 8 hit points the eighth hit reaches 0. The check is == 0, so
                // it matches only on that exact hit.
                if (--HitPoints == 0)
                {
                    Die = true;
                    // The doubled flash length is the time the death spin runs before Update
                    // explodes and destroys the bug.
                    FlashTime *= 2;
                    Main.SoundEffects.Play(Main.SoundEffects.EnemyDeath);
                }
                else
                {
                    Main.SoundEffects.Play(Main.SoundEffects.EnemyHit);
                }
            }
        }

        void Draw()
        {
            // Hit flash alpha is |sin(FlashTime / 0.2 * pi)| * 0.75, which pulses. Death alpha is
            // |sin(FlashTime / 0.4 * pi/2 + pi/2)|: it is 0 at FlashTime 0.4 and rises to 1 as
            // FlashTime reaches 0.
            Sprite.TintColor = (FlashTime > 0) ? new Color(1.0f, 1.0f, 1.0f, !Die ? Math.Abs((float)Math.Sin((FlashTime / 0.2f) * MathHelper.Pi)) * 0.75f : Math.Abs((float)Math.Sin((FlashTime / 0.4f) * MathHelper.PiOver2 + MathHelper.PiOver2))) : Color.White;
            // FlashEffect is applied only while a flash is running; otherwise the sprite draws
            // with no custom effect and a white tint.
            Sprite.CustomEffect = (FlashTime > 0) ? Main.FlashEffect : null;
            Sprite.Draw();
        }

        #region IGameObject members.

        /// <summary>
        /// The Internal_ accessors expose fields to the collection without changing any state.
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

        /// <summary>
        /// Layer must be set before Initialize runs, because Update reads it. OldLocation is copied
        /// last, so it equals whatever Location the creator set, and Teleport makes the first
        /// frame's movement zero.
        /// </summary>
        public void Internal_Initialize(Quail2D.cGameObjectCollection<TurretBug> ParentCollection, Quail2D.cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;

            // Set the pointer to the previous object to -1 - since there is no previous object.
            PrevObjectIndex = -1;

            // Teleport initially.
            Teleport = true;

            // Initialize the object.
            Initialize();

            // Set the old location to the location.
            OldLocation = Location;
        }
        public void Internal_Kill()
        {
        }
        public void Internal_PrepareForCollision()
        {
            // Rewinds to the start-of-frame position so the movement can be replayed in collision
            // steps.
            Location = OldLocation;
        }
        public void Internal_DoCollisionStepMovement()
        {
            // Applies one step of the frame's movement; CollisionStepMovement is the displacement
            // divided by NumberOfCollisionSteps.
            Location += CollisionStepMovement;
        }
        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            // World-space collision box: CollisionBox offset by Location. It is rebuilt at the end
            // of each pass after Location is adjusted.
            Quail2D.BoundingBox2D BoundBox = new Quail2D.BoundingBox2D(ref CollisionBox, ref Location);
            // Tile resolution runs only when the collection enables it, a tile map exists and the
            // bug moved this frame; object checks below run in every case.
            if (ParentCollection.CollideWithTileMap && Layer.TileMap != null && Location != OldLocation)
            {
                // Variables we need.
                Quail2D.cTileMap TileMap = Layer.TileMap;
                Quail2D.cTileSet TileSet = TileMap.TileSet;
                int TileWidth = TileSet.TileWidth;
                int TileHeight = TileSet.TileHeight;
                bool Done = false;

                // Loop until all collisions are resolved.
                while (!Done)
                {
                    // Get the left, top, right, and bottom tiles we're hitting.
                    int LeftTile = (int)(BoundBox.X1 / (float)TileWidth);
                    int TopTile = (int)(BoundBox.Y1 / (float)TileHeight);
                    int RightTile = (int)(BoundBox.X2 / (float)TileWidth);
                    int BottomTile = (int)(BoundBox.Y2 / (float)TileHeight);

                    // Clamp to the tile map.
                    if (LeftTile < 0) { LeftTile = 0; }
                    if (TopTile < 0) { TopTile = 0; }
                    if (RightTile >= TileMap.Width) { RightTile = TileMap.Width - 1; }
                    if (BottomTile >= TileMap.Height) { BottomTile = TileMap.Height - 1; }
                    if (LeftTile > RightTile || TopTile > BottomTile) break;

                    // Are there enough entries in our TilesToCheck array to hold the number of tiles we will check?  If not, expand the array.
                    int NumberOfTilesToCheck = ((BottomTile - TopTile) + 1) + ((RightTile - LeftTile) + 1);
                    // The shared buffer is sized for one column plus one row of tiles, the most
                    // the leading edges can cover, and it only grows.
                    if (Quail2D.Core.TilesToCheck.Length < NumberOfTilesToCheck)
                    {
                        Quail2D.Core.TilesToCheck = new Point[NumberOfTilesToCheck];
                    }

                    // Store the tiles we're going to check in our TilesToCheck array.
                    int NumOfTileChecks = 0;
                    // Only the leading column in the X direction of movement is checked.
                    if (CollisionStepMovement.X > 0.0f)
                    {
                        for (int j = TopTile; j <= BottomTile; j++)
                        {
                            Quail2D.Core.TilesToCheck[NumOfTileChecks++] = new Point(RightTile, j);
                        }
                    }
                    else if (CollisionStepMovement.X < 0.0f)
                    {
                        for (int j = TopTile; j <= BottomTile; j++)
                        {
                            Quail2D.Core.TilesToCheck[NumOfTileChecks++] = new Point(LeftTile, j);
                        }
                    }
                    if (CollisionStepMovement.Y > 0.0f)
                    {
                        // The leading row is checked; when moving sideways, the corner tile
                        // already added with the column is skipped. Example: moving right and down
                        // over tiles 3..5 adds column 5 and row tiles 3..4.
                        for (int i = (CollisionStepMovement.X >= 0.0f ? LeftTile : LeftTile + 1); i <= (CollisionStepMovement.X <= 0.0f ? RightTile : RightTile - 1); i++)
                        {
                            Quail2D.Core.TilesToCheck[NumOfTileChecks++] = new Point(i, BottomTile);
                        }
                    }
                    else if (CollisionStepMovement.Y < 0.0f)
                    {
                        for (int i = (CollisionStepMovement.X >= 0.0f ? LeftTile : LeftTile + 1); i <= (CollisionStepMovement.X <= 0.0f ? RightTile : RightTile - 1); i++)
                        {
                            Quail2D.Core.TilesToCheck[NumOfTileChecks++] = new Point(i, TopTile);
                        }
                    }

                    // Any resolved overlap sets Done back to false, so the tile ranges are rebuilt
                    // from the moved box and checked again.
                    Done = true;
                    for (int i = 0; i < NumOfTileChecks && Done != false; i++)
                    {
                        int ii = Quail2D.Core.TilesToCheck[i].X;
                        int jj = Quail2D.Core.TilesToCheck[i].Y;

                        // A TileID of ushort.MaxValue marks an empty cell.
                        if (TileMap.Map[ii, jj].TileID != ushort.MaxValue)
                        {
                            // Are we hitting the tile?
                            Quail2D.eTileSolidity Solidity = TileSet.TileList[TileMap.Map[ii, jj].TileID].Solidity;
                            if (Solidity == Quail2D.eTileSolidity.Solid)
                            {
                                // What is our overlap?
                                float Overlap_X;
                                // Signed distance that pushes the box back out of the tile:
                                // negative when moving right or down, positive toward the tile's
                                // far edge otherwise.
                                if (CollisionStepMovement.X > 0.0f)
                                {
                                    Overlap_X = -(BoundBox.X2 - (ii * TileWidth));
                                }
                                else
                                {
                                    Overlap_X = ((ii + 1) * TileWidth) - BoundBox.X1;
                                }

                                float Overlap_Y;
                                if (CollisionStepMovement.Y > 0.0f)
                                {
                                    Overlap_Y = -(BoundBox.Y2 - (jj * TileHeight));
                                }
                                else
                                {
                                    Overlap_Y = ((jj + 1) * TileHeight) - BoundBox.Y1;
                                }

                                // Resolve collision.
                                float TimeX = CollisionStepMovement.X == 0.0f ? Single.MaxValue : Math.Abs(Overlap_X / CollisionStepMovement.X);
                                // The fraction of a step needed to back out on each axis; the axis
                                // with the smaller time is resolved. Example: Overlap_X -3 with
                                // step X 2 gives 1.5, and Overlap_Y -1 with step Y 4 gives 0.25,
                                // so Y is pushed.
                                float TimeY = CollisionStepMovement.Y == 0.0f ? Single.MaxValue : Math.Abs(Overlap_Y / CollisionStepMovement.Y);

                                // Prevent snagging.
                                if ((BoundBox.X2 - BoundBox.X1 + 0.2f) % TileWidth == 0)
                                {
                                    // When the box spans whole tiles and a solid tile sits next to
                                    // the hit tile against the vertical movement, the hit tile is
                                    // part of a wall, so Y resolution is ruled out and the box
                                    // slides along the wall.
                                    if (CollisionStepMovement.X != 0.0f)
                                    {
                                        if (CollisionStepMovement.Y > 0.0f)
                                        {
                                            if (jj - 1 >= 0 && TileMap.Map[ii, jj - 1].TileID != ushort.MaxValue)
                                            {
                                                Quail2D.eTileSolidity Solidity2 = TileSet.TileList[TileMap.Map[ii, jj - 1].TileID].Solidity;
                                                if (Solidity2 == Quail2D.eTileSolidity.Solid)
                                                {
                                                    TimeY = Single.MaxValue;
                                                }
                                            }
                                        }
                                        else if (CollisionStepMovement.Y < 0.0f)
                                        {
                                            if (jj + 1 < TileMap.Height && TileMap.Map[ii, jj + 1].TileID != ushort.MaxValue)
                                            {
                                                Quail2D.eTileSolidity Solidity2 = TileSet.TileList[TileMap.Map[ii, jj + 1].TileID].Solidity;
                                                if (Solidity2 == Quail2D.eTileSolidity.Solid)
                                                {
                                                    TimeY = Single.MaxValue;
                                                }
                                            }
                                        }
                                    }
                                }
                                // Same rule for the other axis: a solid horizontal neighbour means
                                // a floor or ceiling, so X resolution is ruled out.
                                if ((BoundBox.Y2 - BoundBox.Y1 + 0.2f) % TileHeight == 0)
                                {
                                    if (CollisionStepMovement.Y != 0.0f)
                                    {
                                        if (CollisionStepMovement.X > 0.0f)
                                        {
                                            if (ii - 1 >= 0 && TileMap.Map[ii - 1, jj].TileID != ushort.MaxValue)
                                            {
                                                Quail2D.eTileSolidity Solidity2 = TileSet.TileList[TileMap.Map[ii - 1, jj].TileID].Solidity;
                                                if (Solidity2 == Quail2D.eTileSolidity.Solid)
                                                {
                                                    TimeX = Single.MaxValue;
                                                }
                                            }
                                        }
                                        else if (CollisionStepMovement.X < 0.0f)
                                        {
                                            if (ii + 1 < TileMap.Width && TileMap.Map[ii + 1, jj].TileID != ushort.MaxValue)
                                            {
                                                Quail2D.eTileSolidity Solidity2 = TileSet.TileList[TileMap.Map[ii + 1, jj].TileID].Solidity;
                                                if (Solidity2 == Quail2D.eTileSolidity.Solid)
                                                {
                                                    TimeX = Single.MaxValue;
                                                }
                                            }
                                        }
                                    }
                                }

                                // The extra 0.1 leaves the box just outside the tile, so
                                // truncation on the next pass does not land in the same tile.
                                if (TimeX < TimeY)
                                {
                                    Location.X += (Overlap_X + (CollisionStepMovement.X > 0.0f ? -0.1f : 0.1f));
                                }
                                else // TimeY <= TimeX
                                {
                                    Location.Y += (Overlap_Y + (CollisionStepMovement.Y > 0.0f ? -0.1f : 0.1f));
                                }

                                // Stop scanning after a push, because the tile list is stale once
                                // Location has moved.
                                Done = false;
                                break;
                            }
                            else if (Solidity == Quail2D.eTileSolidity.OneWayTop && CollisionStepMovement.Y > 0.0f && jj == BottomTile && BoundBox.Y2 - CollisionStepMovement.Y <= jj * TileHeight)
                            {
                                // One-way tops block only downward movement that started at or
                                // above the tile top. FloatX traces back to the X position where
                                // the box bottom met the tile top, and the bug lands only if the
                                // box overlapped the tile there.
                                float FloatX = Location.X - (CollisionStepMovement.X / CollisionStepMovement.Y) * (BoundBox.Y2 - (jj * TileHeight));
                                if (FloatX + CollisionBox.X1 < (ii + 1) * TileWidth && FloatX + CollisionBox.X2 > ii * TileWidth)
                                {
                                    Location.Y = (jj * TileHeight) - CollisionBox.Y2 - 0.1f;
                                    Done = false;
                                }
                            }
                        }
                    }

                    // Do this at the end.
                    BoundBox.Set(ref CollisionBox, ref Location);
                }
            }
            // Each listed type's collection tests this bug against its own objects on the layer,
            // and Collide is the handler for contacts.
            if (ParentCollection.CollideWithObjectTypes != null)
            {
                foreach (Type ObjectType in ParentCollection.CollideWithObjectTypes)
                {
                    Quail2D.Core.GameObjects.GameObjectCollections[ObjectType].CollisionCheckOnLayer<TurretBug>(ref this, ObjectIndex, LayerIndex);
                }
            }
        }
        public void Internal_Update()
        {
            Update();
        }
        public void Internal_LateUpdate()
        {
        }
        /// <summary>
        /// The order matters: OldLocation is saved before Update moves the bug, and a teleport
        /// resets it afterward. Example: moving 8 units with 4 collision steps gives 2 units per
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

            CollisionStepMovement = Location != OldLocation ? (Location - OldLocation) / Quail2D.Core.NumberOfCollisionSteps : Vector2.Zero;
        }
        public void Internal_Draw()
        {
            // Publishes Location through Quail2D.Display.LocalLocation before Draw runs.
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
