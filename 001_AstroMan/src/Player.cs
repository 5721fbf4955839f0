/*
 * Drives the player character each frame. Update reads hazard tiles and pending hits, then input,
 * ice, lifts, jumping, hovering and boss-fight triggers, and writes Location, the sprite animation
 * and the collision box; LateUpdate then drags the shared camera after the player. Movement is
 * resolved in two stages. Internal_UpdateWithCollisions records OldLocation and splits the frame's
 * displacement into CollisionStepMovement; the collision pass rewinds to OldLocation, re-applies
 * that step, pushes the box out of solid tiles and hands object overlaps to Collide. Other objects
 * report damage through Hit, which only raises GetHit, and the next Update applies knockback,
 * invulnerability and health loss. Game-wide progress lives in Main.PlayerStats, which the pickup
 * and checkpoint methods change.
 */
using System;
using System.Linq;
using Quail2D;
using Microsoft.Xna.Framework;
using System.Diagnostics;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;

namespace AstroMan
{
    /// <summary>
    /// Value type kept in a cGameObjectCollection; when the player boards an ordinary lift, Update
    /// writes a replacement Player into the collection slot instead of changing this copy in place.
    /// </summary>
    public struct Player : IGameObject<Player>
    {
        // Parent SpriteSheet
        public static cSpriteSheet PlayerSheet;

        // Player constants
        static float AirTime = 0.5f;
        /// <summary>
        /// Horizontal walking speed in units per second; one frame moves WalkSpeed *
        /// Core.TimeElapsed, and ice inertia is clamped to plus or minus this value.
        /// </summary>
        static float WalkSpeed = 264f;
        /// <summary>
        /// Largest downward speed allowed for MoveY, applied to both the knockback arc and the
        /// jump; upward speed is not capped here.
        /// </summary>
        const float TerminalVelocity = 392f;
        /// <summary>
        /// Upward speed set by Jump and held constant for as long as the jump push lasts.
        /// </summary>
        const float JumpInitialSpeed = 525f;
        /// <summary>
        /// Gravity in units per second squared; once the push ends, a speed of 525 falls to zero in
        /// 525 / 2100 = 0.25 seconds, which is the time from the end of the push to the apex.
        /// </summary>
        const float GravityRate = 2100f;
        /// <summary>
        /// Invulnerability that starts when a knockback ends; a hit without knockback gets twice
        /// this, 2.5 seconds, at once.
        /// </summary>
        static float InvulnerableLength = 1.25f;
        /// <summary>
        /// Minimum FireTime before a new press can fire; FireTime is reset to zero only when energy
        /// remains or a full second has passed.
        /// </summary>
        static float FireDelay = 0.01f;
        /// <summary>
        /// Knockback: HitStrength is the horizontal speed and HitHeight the peak of the arc above
        /// where the hit began. HitAirTime is the time to that peak, so the arc is back at its
        /// start height after 0.5 seconds, the same as AirTime.
        /// </summary>
        static float HitStrength = 256f;
        static float HitHeight = 72f;
        static float HitAirTime = 0.25f;
        /// <summary>
        /// Hover fuel is measured in seconds of hovering. A full tank gives 2 seconds, and
        /// recharging from empty at 0.75 per second takes about 2.67 seconds unless the player
        /// lands, which refills it at once.
        /// </summary>
        const float MaxHoverFuel = 2;
        const float HoverFuelRechargeRate = 0.75f;
        /// <summary>
        /// Interval between hover particle bursts; each burst adds two particles.
        /// </summary>
        const float TimeBetweenHoverParticles = 0.01f;

        // Player components
        cSprite Sprite;
        public bool FacingRight;
        /// <summary>
        /// Collision box offsets from Location, which sits at the feet. The box spans X -20 to 15
        /// and Y -90 to 0, so it is 35 wide and 90 tall; the crouching box keeps the feet and the
        /// width but is 48 tall.
        /// </summary>
        public static BoundingBox2D NormalCollisionBox = new BoundingBox2D(-20, -90, 15, 0);
        static BoundingBox2D CrouchingCollisionBox = new BoundingBox2D(-20, -48, 15, 0);
        /// <summary>
        /// Lift state. LiftID indexes Main.MoonLiftCollection, or is -1 when the player is not
        /// riding a lift; LiftOffsetX is the player's X relative to the lift; ShipLiftID marks the
        /// lift that leads to the level rocket.
        /// </summary>
        public bool GotOnLift;
        public int LiftID;
        public float LiftOffsetX;
        public int ShipLiftID;
        /// <summary>
        /// When set, the player is not drawn and keeps a fixed collision box. It still processes
        /// hits, then skips all movement. Update creates such a player when the real one boards a
        /// lift.
        /// </summary>
        public bool Invisible;
        public bool BossFight;

        // Object movement variables
        bool Jumping;
        public bool JumpHeld;
        /// <summary>
        /// Seconds the jump button has been held since the last Jump; the upward push of a jump
        /// lasts this long, up to a cap that depends on spring jumps.
        /// </summary>
        float JumpHeldTime;
        float JumpTime;
        float JumpAirTime;
        float JumpSpeed;
        bool Hovering;
        bool WantToHover;
        /// <summary>
        /// Upward term subtracted from MoveY when Location is updated; it rises while hovering and
        /// drains afterwards.
        /// </summary>
        float HoverThrust;
        float HoverFuel;
        float HoverParticleTime;

        // Object action variables
        public float FlashTime;
        /// <summary>
        /// WasFireHeld makes firing happen on a press rather than while the button is held;
        /// FireTime counts seconds since the fire timer was last reset.
        /// </summary>
        public bool WasFireHeld;
        float FireTime;
        /// <summary>
        /// Slide speed after reversing direction while walking; -1 is a one-frame marker meaning
        /// the slide has just ended.
        /// </summary>
        float ForwardMomentum;
        bool GunOut;
        float GunOutTime;
        float StandAroundTime;
        /// <summary>
        /// GetHit is the pending-hit flag, raised by Hit or the hazard scan and consumed near the
        /// top of Update; IsHit stays set while a knockback arc is playing.
        /// </summary>
        bool GetHit;
        float HitTime;
        /// <summary>
        /// HitX is the horizontal knockback speed and HitOriginY the Y the arc is measured from.
        /// </summary>
        float HitX, HitOriginY;
        /// <summary>
        /// Directions are -1 for left, 1 for right and 0 for a hit with no knockback.
        /// </summary>
        int GetHitDirection, HitDirection;
        bool CanInterruptHit;
        bool IsHit;
        float WalkInSameDirectionTimer;
        bool Invulnerable;
        float InvulnerableTime;
        /// <summary>
        /// Number of chained spring jumps, from 0 up to Main.PlayerStats.SpringPowerups; each one
        /// lengthens the jump push time.
        /// </summary>
        int SpringCounter;
        bool Crouching;
        /// <summary>
        /// Horizontal speed carried while on ice, in units per second.
        /// </summary>
        float Inertia;
        /// <summary>
        /// Looping hover sound started at zero volume in Initialize; Update sets its volume from
        /// HoverThrust, and Kill stops and disposes it.
        /// </summary>
        SoundEffectInstance HoverSound;

        // Boss battle variables
        bool AllowInput;
        /// <summary>
        /// Boss arena in world units; while BossFight is set, both the player and the camera are
        /// held inside it.
        /// </summary>
        Rectangle MoveBounds;
        Vector2 BossFightCameraTarget;
        bool BossFightTransition;
        bool BossFightMusicTransition;
        bool WantToBossFightEndTransition;
        bool BossFightEndTransition;
        bool BossFightEndMusicTransition;
        /// <summary>
        /// Song that was playing before the boss music, restored when the boss fight ends.
        /// </summary>
        Song LevelMusic;

        // Sprite echo variables
        PlayerSpriteEcho[] EchoList;
        /// <summary>
        /// EchoLocations is how many entries at the front of EchoList are live, newest first;
        /// NewEchoCounter counts frames between new echoes.
        /// </summary>
        int EchoLocations;
        int NewEchoCounter;
        int EchosToPlace;

        // Walk on ice variables
        int OldMoveDir;
        /// <summary>
        /// -1, 0 or 1 for this frame's horizontal input; OldMoveDir keeps last frame's value so
        /// reversals can be detected.
        /// </summary>
        public int MoveDir;
        /// <summary>
        /// Horizontal movement of the previous frame, used to tell whether the player was moving
        /// before a reversal.
        /// </summary>
        float OldMoveX;
        bool WasOnIce;

        // Object variables
        cGameObjectCollection<Player> ParentCollection;
        /// <summary>
        /// Layer whose tile map is used for hazard, ground and collision tests, and which receives
        /// spawned objects.
        /// </summary>
        public cLayer Layer;
        int PrevObjectIndex;
        /// <summary>
        /// Location at the start of the frame; the collision pass rewinds to it and steps forward
        /// from it.
        /// </summary>
        Vector2 OldLocation;
        /// <summary>
        /// One of Core.NumberOfCollisionSteps equal slices of this frame's movement.
        /// </summary>
        public Vector2 CollisionStepMovement;

        /// <summary>
        /// Destroy asks the collection to remove this player. Teleport makes the next collision
        /// update treat the current location as the starting point, so the move into place is not
        /// swept through tiles.
        /// </summary>
        public bool Destroy;
        public bool Teleport;
        /// <summary>
        /// World position of the feet; the collision and bounding boxes are offsets from it.
        /// </summary>
        public Vector2 Location;
        public BoundingBox2D BoundingBox;
        public BoundingBox2D CollisionBox;

        /// <summary>
        /// Sets defaults for a fresh player. LiftID and ShipLiftID start at -1, meaning no lift,
        /// and the timers set to -1 are stopped. FireTime starts at FireDelay so the first press
        /// can fire. It also starts the hover loop sound, which only Kill releases.
        /// </summary>
        void Initialize()
        {
            // Will be updated afterwards based on if we're crouching or not
            CollisionBox = NormalCollisionBox;

            // Object variable init
            LiftID = -1;
            ShipLiftID = -1;
            FacingRight = true;

            FireTime = FireDelay;

            GunOutTime = -1;
            StandAroundTime = -1;

            FlashTime = -1;

            AllowInput = true;

            // Sprite variable init
            Sprite.SpriteSheet = PlayerSheet;
            Sprite.TintColor = Color.White;
            // Draws the sprite 40 units above Location; the echo drawing uses the same -40 offset.
            Sprite.SpriteTransform = cTransform.Default.Move(0, -40);
            Sprite.RunAnimation(5);

            // Eight slots for the spring-jump afterimages.
            EchoList = new PlayerSpriteEcho[8];

            HoverSound = Main.SoundEffects.PlayLooping(Main.SoundEffects.PlayerHover, 0f);
        }

        /// <summary>
        /// Stops and releases the hover loop sound created in Initialize.
        /// </summary>
        void Kill()
        {
            HoverSound.Stop();
            HoverSound.Dispose();
            HoverSound = null;
        }

        /// <summary>
        /// Runs one frame of player logic in a fixed order. Hazards and pending hits come first, so
        /// damage knocks the player back before input is read. Then come horizontal movement, jump
        /// and hover, echoes, and lift or free movement, followed by clamping, boss-fight
        /// transitions, crouch state and sprite animation. The collision box used throughout is
        /// last frame's, because it is only replaced at the end from the animation sequence. The
        /// lift-boarding branch can return early after replacing this player in its collection.
        /// </summary>
        void Update()
        {
            if (Invisible)
            {
                // An invisible player gets a fixed box, 60 wide around Location, for hazard checks
                // and collisions.
                CollisionBox = new BoundingBox2D(-30, -39, 30, 24);
            }

            // Check for collisions with collectables
            BoundingBox2D HazardCheckBox = new BoundingBox2D(ref CollisionBox, ref Location);
            // The hazard box is narrowed by 10 on each side, so lava must overlap the inner 15
            // units of the normal 35-unit width.
            HazardCheckBox.X1 += 10;
            HazardCheckBox.X2 -= 10;

            // Determine which tiles we're checking for collisions with
            int StartCol = Layer.WhatTileColumn(HazardCheckBox.X1); // The first column to check
            int EndCol = Layer.WhatTileColumn(HazardCheckBox.X2); // The last column to check
            int StartRow = Layer.WhatTileRow(HazardCheckBox.Y1); // The first row to check
            int EndRow = Layer.WhatTileRow(HazardCheckBox.Y2); // The last row to check
            int Width = Layer.TileMap.TileSet.TileWidth; // The width of each tile
            int Height = Layer.TileMap.TileSet.TileHeight; // The height of each tile


            // Each tile under the narrowed box is tested against the hazards of the current
            // tileset, which is compared by reference with the sets registered as Moon, Night and
            // fire.
            for (int TileX = StartCol; TileX <= EndCol; TileX++)
            {
                for (int TileY = StartRow; TileY <= EndRow; TileY++)
                {
                    // Check for instant death tiles
                    cTileMapTile Tile = Layer.TileMap.Map[TileX, TileY];
                    ushort ID = Tile.TileID;
                    bool VertFlip = Tile.VertFlip;

                    // Check for lava on moon level
                    if (Layer.TileMap.TileSet == Core.TileSets.GetItem("Moon"))
                    {
                        if (ID >= 61 && ID <= 64) // Lava tiles 
                        {
                            // Lava only hurts in half of its tile: the lower half normally, and
                            // the upper half when the tile is vertically flipped. For tile height
                            // H and row r, an unflipped tile's box spans r*H + H/2 to r*H + H.
                            BoundingBox2D LavaTile = new BoundingBox2D(TileX * Width, (VertFlip ? TileY * Height : TileY * Height + Height / 2), TileX * Width + Width, (VertFlip ? TileY * Height + Height / 2 : TileY * Height + Height));
                            if (HazardCheckBox.WithinBounds(ref LavaTile))
                            {
                                // Lava knocks the player back opposite to the way they face.
                                GetHit = true;
                                GetHitDirection = FacingRight ? -1 : 1;
                            }
                        }
                    }
                    // Check for lava on night level
                    else if (Layer.TileMap.TileSet == Core.TileSets.GetItem("Night"))
                    {
                        if (ID >= 170 && ID <= 173) // Lava tiles 
                        {
                            BoundingBox2D LavaTile = new BoundingBox2D(TileX * Width, (VertFlip ? TileY * Height : TileY * Height + Height / 2), TileX * Width + Width, (VertFlip ? TileY * Height + Height / 2 : TileY * Height + Height));
                            if (HazardCheckBox.WithinBounds(ref LavaTile))
                            {
                                GetHit = true;
                                GetHitDirection = FacingRight ? -1 : 1;
                            }
                        }
                    }
                    // Check for lava on fire level
                    else if (Layer.TileMap.TileSet == Core.TileSets.GetItem("fire"))
                    {
                        if (ID >= 189 && ID <= 190) // Lava tiles 
                        {
                            BoundingBox2D LavaTile = new BoundingBox2D(TileX * Width, (VertFlip ? TileY * Height : TileY * Height + Height / 2), TileX * Width + Width, (VertFlip ? TileY * Height + Height / 2 : TileY * Height + Height));
                            if (HazardCheckBox.WithinBounds(ref LavaTile))
                            {
                                GetHit = true;
                                GetHitDirection = FacingRight ? -1 : 1;
                            }
                        }

                        // Needle on ceiling depends on a special tile map layer of pure black tiles
                        if (TileX - 1 >= 0 && TileY - 1 >= 0 && TileX - 1 < Layer.TileMap.Width && TileY - 1 < Layer.TileMap.Height)
                        {
                            // Reads layer 4 of the layer collection at the cell one up and one
                            // left of the tested tile. A tile ID from 204 to 211 there deals
                            // damage without knockback, since direction 0 skips the knockback
                            // branch.
                            Tile = Layer.LayerCollection.Items[4].TileMap.Map[TileX - 1, TileY - 1];
                            if (Tile.TileID >= 204 && Tile.TileID <= 211)
                            {
                                GetHit = true;
                                GetHitDirection = 0;
                            }
                        }
                    }

                }
            }


            // Update flash time
            if (FlashTime >= 0)
            {
                // FlashTime counts up from zero while running and is -1 when stopped; Draw uses it
                // for the blink.
                FlashTime += Core.TimeElapsed;
            }

            // Update Invulnerability state
            if (InvulnerableTime > 0)
            {
                // InvulnerableTime only counts down while above zero. A knockback does not set it,
                // so Invulnerable stays true until the arc ends and sets it.
                InvulnerableTime -= Core.TimeElapsed;

                if (InvulnerableTime <= 0)
                {
                    Invulnerable = false;
                    FlashTime = -1;
                    InvulnerableTime = 0;
                }
            }

            // Process any hits we recieved this update.
            // If we're invulnerable, ignore them
            if (GetHit)
            {
                // The flag is cleared whether or not the hit applies, so hits that arrive during
                // invulnerability are dropped, not queued.
                GetHit = false;

                if (!Invulnerable)
                {

                    // An invisible player still takes damage but gets no knockback.
                    if (!Invisible)
                    {
                        // Check for being in a crouched position where we could avoid the shot
                        if (!Crouching || !Layer.AreOverlappedTilesSolid(Location.X + NormalCollisionBox.X1, Location.Y + NormalCollisionBox.Y1, Location.X + NormalCollisionBox.X2, Location.Y + NormalCollisionBox.Y2, false))
                        {
                            // Start the player moving away from the shot
                            if (!Main.GodMode)
                            {
                                // Direction 0 means damage without knockback. A knockback cancels
                                // any running animation and runs sequence 22, or 23 with the gun
                                // out.
                                if (GetHitDirection != 0)
                                {
                                    Sprite.StopAnimation();
                                    Sprite.RunAnimation(22 + (GunOut ? 1 : 0));
                                    // Each knockback restarts the arc from the current Y.
                                    HitX = HitStrength;
                                    HitOriginY = Location.Y;
                                    HitTime = 0;
                                    IsHit = true;
                                    CanInterruptHit = false;
                                    HitDirection = GetHitDirection;
                                }

                            }
                        }


                    }

                    // This runs for every hit that is not ignored, including one avoided by
                    // crouching under a low ceiling, so crouching only prevents the knockback, not
                    // the damage.
                    Invulnerable = true;
                    FlashTime = 0;

                    // Without knockback, the full invulnerability is 2.5 seconds and starts now;
                    // with knockback, 1.25 seconds begin when the arc ends.
                    if (!IsHit)
                        InvulnerableTime = InvulnerableLength * 2f;

                    if (!Main.GodMode)
                    {
                        // Each hit removes 4 quarter units of health, floored at 0; for example, 6
                        // becomes 2 and 3 becomes 0.
                        Main.PlayerStats.QuarterHealth = Math.Max(Main.PlayerStats.QuarterHealth - 4, 0);
                        Main.PlayerStats.TotalDamageTaken++;

                        if (Main.PlayerStats.QuarterHealth == 0)
                        {
                            // The actual death of the player will happen in the player corpse update.
                            PlayerCorpse NewPlayerCorpse = new PlayerCorpse();
                            // The corpse takes the knockback direction; if this hit caused no
                            // knockback, HitDirection still holds the one from an earlier hit.
                            NewPlayerCorpse.GoLeft = HitDirection < 0;
                            NewPlayerCorpse.Location = Location;

                            Core.GameObjects.AddGameObject(ref NewPlayerCorpse, Layer);

                            // Stop background music
                            Main.Songs.Stop();

                            // Play death sound
                            Main.SoundEffects.Play(Main.SoundEffects.PlayerDeath);

                            // The player removes itself, and the corpse object carries on from
                            // here.
                            Main.PlayerStats.Deaths++;
                            Destroy = true;
                        }

                        else
                        {
                            // Play player hit sound
                            Main.SoundEffects.Play(Main.SoundEffects.PlayerHit);
                        }
                    }
                }
            }

            // Skip the rest of update if we're invisible
            if (Invisible)
                return;

            // Update basic controlled movement
            Vector2 Move2D = new Vector2();
            // MoveY is a vertical speed in units per second, positive downward, while Move2D.X is
            // a distance for this frame.
            float MoveY = 0;

            // Track the MoveDirection
            MoveDir = 0;

            // Determine the lift we are on (we aren't on it yet, so this is the lift we were on last update)
            // We determine this is so we can determine player movement based on the lift.
            MoonLift CurrentLift = new MoonLift();
            // Copies the lift from last frame's LiftID; the copy stays default when the player is
            // not on a lift. Location is later derived from this copy's position.
            if (LiftID != -1)
                CurrentLift = Main.MoonLiftCollection.GameObjectsList[LiftID];

            // Horizontal Movement
            bool IsCrouching = false;
            bool OldFacingRight = FacingRight;

            // The player is on the ground when riding a lift or when there is a solid tile row 0.2
            // below the feet. The final argument is false while rising in a jump or during the
            // first AirTime of a knockback, and true otherwise.
            bool IsOnGround = LiftID != -1 || Layer.IsTileRowSolid(this.Location.Y + this.CollisionBox.Y2 + 0.2f, this.Location.X + this.CollisionBox.X1, this.Location.X + this.CollisionBox.X2, (this.Jumping && this.JumpSpeed > 0 || this.IsHit && this.HitTime <= AirTime ? false : true));
            bool IsOnSlipperyGround = false;

            // Check for ice
            if (IsOnGround && Layer.TileMap.TileSet == Core.TileSets.GetItem("fire") && Main.PlayerStats.GameDifficulty == eGameDifficulty.Easy)
            {
                // Ice only exists on the fire tileset on Easy: any tile with ID 12 to 15 in the
                // row under the feet, across the hazard scan's columns, makes the ground slippery.
                int TileY = Layer.WhatTileRow(this.Location.Y + this.CollisionBox.Y2 + 0.2f);

                for (int TileX = StartCol; TileX <= EndCol; TileX++)
                {

                    ushort ID = Layer.TileMap.Map[TileX, TileY].TileID;

                    if (ID >= 12 && ID <= 15)
                        IsOnSlipperyGround = true;

                }
            }

            // Update GunOutTime
            if (GunOutTime >= 0)
            {
                // GunOutTime counts up from 0 after each frame in which fire is held in a valid
                // sequence, and is -1 once the gun is put away.
                GunOutTime += Core.TimeElapsed;
            }


            // Update StandAroundTime
            if ((Sprite.AnimationSequence == 5 || Sprite.AnimationSequence == 7))
            {
                // StandAroundTime measures how long a standing sequence (5 or 7) has been running;
                // -1 means the player is not standing.
                if (StandAroundTime == -1)
                {
                    StandAroundTime = 0;
                }
                else
                {
                    StandAroundTime += Core.TimeElapsed;
                }
            }
            else
            {
                StandAroundTime = -1;
            }

            // After standing for at least one second, with four seconds since fire was last held,
            // sequence 6 runs once and the gun is put away. The ground animation code leaves
            // sequence 6 alone until it finishes.
            if (StandAroundTime >= 1 && GunOutTime >= 4)
            {
                Sprite.RunAnimation(6, false);
                GunOut = false;
                GunOutTime = -1;
            }

            // During a knockback all jump and hover state is cancelled, and the position follows a
            // fixed arc.
            if (IsHit)
            {
                ForwardMomentum = 0;

                Jumping = false;
                JumpAirTime = 0f;

                Hovering = false;
                HoverThrust = 0;
                JumpHeld = false;
                JumpHeldTime = 0;

                HitTime += Core.TimeElapsed;

                Move2D.X = HitDirection * HitX * Core.TimeElapsed;
                // The arc height above HitOriginY is HitHeight * (1 - (t / HitAirTime - 1)^2). At
                // t = 0 it is 0, at t = 0.25 it peaks 72 units up, and at t = 0.5 it is back at 0;
                // after that it goes below the start.
                float TempHeight = HitOriginY - ((float)(-Math.Pow((HitTime / HitAirTime) - 1, 2)) + 1) * HitHeight;
                // The target height is turned into a speed so it goes through the same MoveY path
                // as jumping, and downward speed is capped at TerminalVelocity.
                MoveY = (TempHeight - this.Location.Y) / Core.TimeElapsed;

                if (MoveY > TerminalVelocity)
                    MoveY = TerminalVelocity;

                // Check for hitting something
                if (HitTime <= AirTime && Layer.IsTileRowSolid(this.Location.Y + this.CollisionBox.Y1 - 0.2f, this.Location.X + this.CollisionBox.X1, this.Location.X + this.CollisionBox.X2, false))
                {
                    // Hitting a ceiling in the rising half jumps the arc to its end. With HitTime
                    // at AirTime the arc height is 0, so the target becomes HitOriginY, 72 units
                    // below the current Y, and the player falls at up to TerminalVelocity.
                    HitOriginY = this.Location.Y + HitHeight;
                    HitTime = AirTime;
                }

                // After AirTime, the knockback ends on landing or on touching a wall in the push
                // direction, and the shorter invulnerability starts.
                if (HitTime >= AirTime)
                {
                    if (IsOnGround
                        || (Move2D.X < 0 && Layer.IsTileColumnSolid(this.Location.X + this.CollisionBox.X1 - 0.2f, this.Location.Y + this.CollisionBox.Y1, this.Location.Y + this.CollisionBox.Y2))
                        || (Move2D.X > 0 && Layer.IsTileColumnSolid(this.Location.X + this.CollisionBox.X2 + 0.2f, this.Location.Y + this.CollisionBox.Y1, this.Location.Y + this.CollisionBox.Y2)))
                    {
                        IsHit = false;
                        InvulnerableTime = InvulnerableLength;

                        // Restart the animation if we landed on the ground
                        if (IsOnGround)
                            Sprite.RunAnimation(5);

                        // OldMoveX is cleared so the landing does not trigger the turn-around
                        // slide.
                        OldMoveX = 0;

                        Move2D.X = 0f;
                    }
                }
            }

            // Input is read unless a knockback is in progress; CanInterruptHit is only ever set to
            // false, so input waits for the knockback to finish.
            if (!IsHit || CanInterruptHit)
            {
                if (AllowInput)
                {
                    // Left is checked before right, so with both held, right wins.
                    if (Main.IsLeftHeld())
                    {
                        FacingRight = false;

                        MoveDir = -1;
                        Move2D.X = -WalkSpeed * Core.TimeElapsed;

                        IsHit = false;
                    }
                    if (Main.IsRightHeld())
                    {
                        FacingRight = true;

                        MoveDir = 1;

                        Move2D.X = WalkSpeed * Core.TimeElapsed;

                        IsHit = false;
                    }

                    // Crouching only works on the ground and stops horizontal movement.
                    // IsCrouching is this frame's request; Crouching is applied at the end of
                    // Update.
                    if (Main.IsDownHeld(true))
                    {
                        if (IsOnGround)
                        {
                            Move2D.X = 0;
                            IsCrouching = true;
                            IsHit = false;
                        }
                    }

                    if (Main.IsFireHeld())
                    {
                        // Firing is only possible from the walking sequences 0 and 1, the standing
                        // sequences 5 and 7, the crouching sequences 17 and 18, and the air
                        // sequences 9 to 14.
                        if ((Sprite.AnimationSequence >= 0 && Sprite.AnimationSequence <= 1)
                            || (Sprite.AnimationSequence == 5 || Sprite.AnimationSequence == 7)
                            || (Sprite.AnimationSequence >= 17 && Sprite.AnimationSequence <= 18)
                            || (Sprite.AnimationSequence >= 9 && Sprite.AnimationSequence <= 14))
                        {
                            GunOut = true;
                            GunOutTime = 0;
                            IsHit = false;

                            // A shot needs a fresh press and at least FireDelay since the last
                            // reset. The standing, crouching and air sequences switch to sequences
                            // 8, 19 and 27 to 29 and are locked there.
                            if (!WasFireHeld && FireTime >= FireDelay)
                            {
                                // If we're going from a standing position to a firing position,
                                // do the appropriate animation transistion
                                if (Sprite.AnimationSequence == 5 || Sprite.AnimationSequence == 7)
                                {
                                    Sprite.RunAnimation(8);
                                    Sprite.LockAnimationSequence();
                                }

                                if (Sprite.AnimationSequence == 17 || Sprite.AnimationSequence == 18)
                                {
                                    Sprite.RunAnimation(19);
                                    Sprite.LockAnimationSequence();
                                }

                                if (Sprite.AnimationSequence == 9 || Sprite.AnimationSequence == 10)
                                {
                                    Sprite.RunAnimation(27);
                                    Sprite.LockAnimationSequence();
                                }

                                if (Sprite.AnimationSequence == 11 || Sprite.AnimationSequence == 12)
                                {
                                    Sprite.RunAnimation(28);
                                    Sprite.LockAnimationSequence();
                                }

                                if (Sprite.AnimationSequence == 13 || Sprite.AnimationSequence == 14)
                                {
                                    Sprite.RunAnimation(29);
                                    Sprite.LockAnimationSequence();
                                }

                                // Reset the fire time
                                if (Main.PlayerStats.Energy > 0 || FireTime >= 1f)
                                    FireTime = 0f;


                                // With energy, up to 3 bullets may be alive at once. With no
                                // energy, only one may be alive, and only when FireTime was just
                                // reset, which needs a full second since the last reset; otherwise
                                // the misfire sound plays.
                                if ((Main.PlayerStats.Energy > 0 && Main.PlayerBulletCollection.NumberOfObjects < 3)
                                    || (Main.PlayerStats.Energy == 0 && Main.PlayerBulletCollection.NumberOfObjects < 1 && FireTime == 0f))
                                {
                                    // Spawn the new bullet
                                    PlayerBullet NewBullet = new PlayerBullet();
                                    // The bullet starts 50 units ahead of the player and 59 units
                                    // up, or 31 units up when the sequence is the crouching fire
                                    // sequence 19.
                                    NewBullet.Location = this.Location + new Vector2(FacingRight ? 50 : -50, Sprite.AnimationSequence == 19 ? -31 : -59);
                                    NewBullet.HorzFlip = !FacingRight;
                                    NewBullet.Direction = new Vector2(FacingRight ? 1 : -1, 0);
                                    // Shots fired with no energy have a limited range of 48 units,
                                    // or 288 on Easy.
                                    if (Main.PlayerStats.Energy == 0)
                                        NewBullet.DistanceRemaining = 48 * (Main.PlayerStats.GameDifficulty == eGameDifficulty.Easy ? 6 : 1);
                                    Core.GameObjects.AddGameObject(ref NewBullet, Layer);

                                    // Play fire sound
                                    if (!Main.GodMode && Main.PlayerStats.Energy > 0)
                                        Main.PlayerStats.Energy--;

                                    Main.SoundEffects.Play(Main.SoundEffects.PlayerFire);
                                }
                                else
                                {
                                    Main.SoundEffects.Play(Main.SoundEffects.PlayerMisfire);
                                }
                            }
                            // Set only after a valid firing sequence; holding fire in any other
                            // sequence leaves the flag as it was.
                            WasFireHeld = true;
                        }
                    }
                    else
                    {
                        WasFireHeld = false;
                    }
                }
                else
                    WasFireHeld = false;
            }
            else
                WasFireHeld = false;


            // Stop Hover at ground
            if (IsOnGround)
            {
                // Landing clears hover thrust and refills fuel to MaxHoverFuel at once.
                HoverThrust = 0;
                HoverFuel = MaxHoverFuel;
            }

            if (IsOnSlipperyGround)
            {
                // On the first frame on ice, inertia is set to full walking speed in the pressed
                // direction. On later frames, a solid column 1 unit ahead in the direction of
                // travel zeroes it.
                if (!WasOnIce)
                    Inertia = WalkSpeed * MoveDir;
                else
                {
                    // If we hit a wall, stop
                    if ((Inertia > 0 && Layer.IsTileColumnSolid(this.Location.X + this.CollisionBox.X2 + 1, this.Location.Y + this.CollisionBox.Y1, this.Location.Y + this.CollisionBox.Y2))
                        || (Inertia < 0 && Layer.IsTileColumnSolid(this.Location.X + this.CollisionBox.X1 - 1, this.Location.Y + this.CollisionBox.Y1, this.Location.Y + this.CollisionBox.Y2)))
                    {
                        Inertia = 0;
                    }
                }
                // Inertia decays toward zero by 96 per second, and input adds WalkSpeed per second
                // unless the player is crouching, clamped to plus or minus WalkSpeed. Letting go
                // at 264 takes 2.75 seconds to come to rest.
                Inertia = Inertia > 0 ? Math.Max(Inertia - 96f * Core.TimeElapsed, 0) : Math.Min(Inertia + 96f * Core.TimeElapsed, 0);

                if (!Crouching)
                {
                    Inertia = Math.Max(Math.Min(Inertia + WalkSpeed * MoveDir * Core.TimeElapsed, WalkSpeed), -WalkSpeed);
                }

                Move2D.X = Inertia * Core.TimeElapsed;

                // When inertia is exactly zero, the player still moves 1 unit per second in the
                // pressed direction, if any. This keeps Move2D.X non-zero, so the walking
                // animation is chosen.
                if (Move2D.X == 0)
                    Move2D.X = MoveDir * Core.TimeElapsed;
            }
            else
            {
                // Off ice there is no inertia; instead, a reversal may start a short slide in the
                // old facing direction.
                Inertia = 0;
                if (ForwardMomentum > 0)
                {
                    // The slide drops from WalkSpeed to 0 in 0.25 seconds. Reaching zero sets the
                    // -1 marker, which the start check rejects, so a new slide cannot begin in the
                    // frame the last one ends; the marker is cleared to 0 afterwards.
                    ForwardMomentum -= ((WalkSpeed * Core.TimeElapsed) / 0.25f);

                    if (ForwardMomentum <= 0)
                        ForwardMomentum = -1;

                }

                // A slide starts when a grounded player, after walking the same way for at least
                // 0.25 seconds in a walking sequence (0 or 1), changes MoveDir, including by
                // letting go of the direction.
                if (IsOnGround && Math.Abs(OldMoveX) > 0 && MoveDir != OldMoveDir && (Sprite.AnimationSequence >= 0 && Sprite.AnimationSequence <= 1) && ForwardMomentum == 0 && WalkInSameDirectionTimer >= 0.25)
                {
                    ForwardMomentum = WalkSpeed;
                }

                if (MoveDir == OldMoveDir)
                    WalkInSameDirectionTimer += Core.TimeElapsed;
                else
                    WalkInSameDirectionTimer = 0;

                if (ForwardMomentum == -1)
                    ForwardMomentum = 0;

                if (ForwardMomentum > 0)
                {
                    // The slide continues in the facing direction from before this frame's input
                    // and replaces the walking move for this frame.
                    Move2D.X = (OldFacingRight ? 1 : -1) * ForwardMomentum * Core.TimeElapsed;
                }

                // When the facing flips, the turn sequence 2 or 3 runs only while the slide is at
                // least a quarter of WalkSpeed (66) and the player is not already landing or
                // turning.
                if (IsOnGround && Math.Abs(OldMoveX) > 0 && FacingRight != OldFacingRight && (Sprite.AnimationSequence != 15 && Sprite.AnimationSequence != 16 && Sprite.AnimationSequence != 2 && Sprite.AnimationSequence != 3 && ForwardMomentum >= WalkSpeed * 0.25f)) // Not landing
                {
                    Sprite.RunAnimation(2 + (GunOut ? 1 : 0));
                    Sprite.LockAnimationSequence();
                }
            }

            OldMoveDir = MoveDir;
            WasOnIce = IsOnSlipperyGround;

            // Don't let the player face any other way but correct if it's part of landing or turning around
            if (Sprite.AnimationSequence == 15 || Sprite.AnimationSequence == 16 || Sprite.AnimationSequence == 2 || Sprite.AnimationSequence == 3 || ForwardMomentum > 0)
            {
                // Facing is locked during landing, turning or sliding; trying to turn while
                // landing halves the move.
                if ((Sprite.AnimationSequence == 15 || Sprite.AnimationSequence == 16) && FacingRight != OldFacingRight)
                    Move2D.X *= 0.5f;

                FacingRight = OldFacingRight;
            }


            // Check for landing
            if (IsOnGround && Jumping && MoveY >= 0)
            {
                // Landing runs sequence 15 or 16 and locks it; those sequences later allow spring
                // chains and lock the facing.
                Sprite.RunAnimation(15 + (GunOut ? 1 : 0));
                Sprite.LockAnimationSequence();
                Jumping = false;

                Main.SoundEffects.PlayVolume(Main.SoundEffects.PlayerLand, 0.35f);
            }

            // Check for starting to fall
            if (!IsHit && !IsOnGround && !Jumping)
            {
                // Walking off a ledge becomes a jump with JumpTime 1, which is past every push
                // limit, so gravity applies at once and the player falls from zero speed.
                Jumping = true;
                JumpTime = 1;
                JumpAirTime = 0;
                JumpSpeed = 0;
            }

            // Update Jump Time
            if (!IsHit || CanInterruptHit)
            {

                // Jump input hovers when falling with fuel and the hover powerup, and otherwise
                // jumps from the ground.
                if ((Main.IsJumpHeld()) && AllowInput)
                {
                    // Check for the hover powerup
                    if (Jumping && !IsOnGround && Main.PlayerStats.HoverPowerup && HoverFuel > 0)
                    {
                        // Hovering continues while the button is held, or starts on a fresh press.
                        // WantToHover lets a press made while rising start the hover once the
                        // player begins to fall.
                        if (!JumpHeld || Hovering || WantToHover)
                        {
                            // Only allow hovering if we're falling down. We can wait in a state of
                            // wanting to hover if we can't hover because we are rising, though.
                            if (JumpSpeed < 0)
                            {

                                // Hovering resets JumpAirTime each frame and burns one second of
                                // fuel per second.
                                Hovering = true;
                                WantToHover = false;
                                JumpAirTime = 0;
                                HoverFuel -= Core.TimeElapsed;

                                if (HoverFuel < 0)
                                    HoverFuel = 0;

                                // Thrust grows by GravityRate per second up to 0.168 of it
                                // (352.8), which takes 0.168 seconds. Falling speed is capped at
                                // 392, so at full thrust and terminal speed the player sinks at
                                // about 39 units per second.
                                HoverThrust += GravityRate * Core.TimeElapsed;


                                if (HoverThrust > GravityRate * 0.168f)
                                    HoverThrust = GravityRate * 0.168f;

                                // Particle bursts follow elapsed time: a frame of 0.0167 seconds
                                // gives one burst and carries 0.0067 over, while a long frame
                                // gives several.
                                HoverParticleTime += Core.TimeElapsed;

                                // Spawn the particles at a slower rate
                                while (HoverParticleTime >= TimeBetweenHoverParticles)
                                {
                                    HoverParticle NewParticle = new HoverParticle();

                                    // Each burst spawns a large and a small particle behind the
                                    // player. They are angled down and back from the facing side,
                                    // live a random 0.25 to 0.5 seconds, and start at a random
                                    // offset of up to 4 or 6 units.
                                    NewParticle.InitialParticleLifeTime = 0.25f + (float)(Core.RandomNumberGenerator.NextDouble() * 0.25f);
                                    NewParticle.Direction = Vector2.Normalize(new Vector2(FacingRight ? -0.25f : 0.25f, 1));
                                    NewParticle.Location = new Vector2(Location.X + (FacingRight ? -26f : 26) + Core.RandomNumberGenerator.Next(-40, 40) / 10f, Location.Y - 40f + Core.RandomNumberGenerator.Next(-40, 40) / 10f);
                                    Core.GameObjects.AddGameObject(ref NewParticle, Layer);

                                    NewParticle = new HoverParticle();
                                    NewParticle.Small = true;
                                    NewParticle.InitialParticleLifeTime = 0.25f + (float)(Core.RandomNumberGenerator.NextDouble() * 0.25f);
                                    NewParticle.Direction = Vector2.Normalize(new Vector2(FacingRight ? -0.25f : 0.25f, 1));
                                    NewParticle.Location = new Vector2(Location.X + (FacingRight ? -26f : 26) + Core.RandomNumberGenerator.Next(-60, 60) / 10f, Location.Y - 50f + Core.RandomNumberGenerator.Next(-60, 60) / 10f);
                                    Core.GameObjects.AddGameObject(ref NewParticle, Layer);

                                    HoverParticleTime -= TimeBetweenHoverParticles;
                                }
                            }
                            else
                            {
                                // A press while rising waits, and the hover starts once the player
                                // is falling.
                                Hovering = false;
                                WantToHover = true;
                            }
                        }
                        else
                            Hovering = false;
                    }
                    else
                        Hovering = false;

                    if (!Jumping)
                    {
                        // A jump needs a fresh press on the ground without crouching. If the press
                        // comes during landing sequence 15 or 16, with JumpAirTime over 0.5
                        // seconds and spring powerups owned, the chain count rises up to the owned
                        // count; most other jumps reset it to 0.
                        if (IsOnGround && !Crouching && !JumpHeld)
                        {
                            // Are we on a spring?
                            if (Sprite.AnimationSequence == 15 || Sprite.AnimationSequence == 16)
                            {
                                // Check to see if we can start a spring jump
                                if (Main.PlayerStats.SpringPowerups > 0 && JumpAirTime > 0.5f)
                                {
                                    // We can spring!
                                    EchosToPlace = EchoList.Length;
                                    // Starting at 5 makes the first echo appear later in this same
                                    // frame, when the echo counter is checked.
                                    NewEchoCounter = 5;

                                    if (SpringCounter < Main.PlayerStats.SpringPowerups)
                                        SpringCounter++;
                                }
                                else
                                    SpringCounter = 0;
                            }
                            else
                                SpringCounter = 0;

                            // Jump also runs in the chained case, with SpringCounter already
                            // raised.
                            Jump();
                        }
                    }

                    // JumpHeldTime keeps growing while the button is held and is frozen on
                    // release, which ends the jump push.
                    JumpHeld = true;
                    JumpHeldTime += Core.TimeElapsed;
                }
                else
                {
                    // Releasing the button cancels hovering and any pending hover request.
                    JumpHeld = false;
                    Hovering = false;
                    WantToHover = false;
                }
            }

            // Update the next echo sprite location
            if (Jumping && SpringCounter > 0 && JumpSpeed > -300)
            {
                // During a spring jump, an echo is added every third frame until the player is
                // falling faster than 300.
                NewEchoCounter++;

                if (NewEchoCounter >= 3)
                {
                    // Shifts the live echoes back one slot, dropping the oldest when all 8 are in
                    // use, and puts the newest at slot 0 with alpha 0.75.
                    for (int EchoIndex = Math.Min(EchoLocations, EchoList.Length - 1); EchoIndex >= 1; EchoIndex--)
                    {
                        EchoList[EchoIndex] = EchoList[EchoIndex - 1];
                    }

                    EchoList[0] = new PlayerSpriteEcho(Sprite.AnimationSequence, Sprite.AnimationFrame, Sprite.HorzFlip, Location, 0.75f);
                    EchoLocations = Math.Min(EchoLocations + 1, EchoList.Length);

                    NewEchoCounter = 0;
                }
            }

            // Each echo fades at 2 per second, so it lasts 0.375 seconds. The live count only
            // shrinks when the last entry reaches zero, which works because older echoes sit
            // further back and fade first.
            for (int EchoIndex = 0; EchoIndex < EchoLocations; EchoIndex++)
            {
                EchoList[EchoIndex].Alpha = Math.Max(EchoList[EchoIndex].Alpha - Core.TimeElapsed * 2, 0);

                if (EchoList[EchoIndex].Alpha == 0 && EchoIndex == EchoLocations - 1)
                    EchoLocations = Math.Max(EchoLocations - 1, 0);
            }

            // Recharge Hover Fuel
            if (!Hovering)
            {
                // Fuel recharges whenever the player is not hovering, including in the air.
                HoverFuel += HoverFuelRechargeRate * Core.TimeElapsed;

                if (HoverFuel > MaxHoverFuel)
                    HoverFuel = MaxHoverFuel;
            }

            // Recharge Hover Thrust
            if (!Hovering && HoverThrust > 0)
            {
                // Thrust drains at GravityRate per second, so full thrust is gone in 0.168
                // seconds.
                HoverThrust -= GravityRate * Core.TimeElapsed;

                if (HoverThrust < 0)
                    HoverThrust = 0;
            }


            // Hover volume follows thrust, from 0 with no thrust up to 0.75 at full thrust.
            HoverSound.Volume = Math.Min((HoverThrust / (GravityRate * 0.168f) * 0.75f), 0.75f);


            // Update various jump variables
            if (Jumping)
            {
                // If we've hit the roof, make sure we're falling
                if (Layer.IsTileRowSolid(this.Location.Y + this.CollisionBox.Y1 - 0.2f, this.Location.X + this.CollisionBox.X1, this.Location.X + this.CollisionBox.X2, false))
                {
                    // A ceiling above the head resets the jump to the same falling state used for
                    // ledges.
                    JumpTime = 1;
                    JumpAirTime = 0;
                    JumpSpeed = 0;
                }

                JumpTime += Core.TimeElapsed;
                JumpAirTime += Core.TimeElapsed;

                // Upward speed is held while JumpTime is below both the hold time and a cap of
                // 0.23 seconds plus 0.25 per chained spring: 0.23, 0.48 or 0.73 seconds. After
                // that gravity slows it, taking 0.25 seconds to reach the apex.
                if (JumpTime > Math.Min(JumpHeldTime, 0.23f * (SpringCounter + 1) + 0.02f * SpringCounter)) // Push the player up by his jump time till the player lets go
                    JumpSpeed -= GravityRate * Core.TimeElapsed;

                // JumpSpeed is positive upward, while MoveY is positive downward.
                MoveY = -JumpSpeed;

                if (MoveY > TerminalVelocity)
                    MoveY = TerminalVelocity;
            }

            // If we're not jumping anymore, make sure we reset the spring counter
            if (!Jumping && Sprite.AnimationSequence != 15 && Sprite.AnimationSequence != 16)
                SpringCounter = 0;

            // Update Basic Ground Movement
            if (!IsHit || CanInterruptHit)
            {


                // Ground animation: crouching runs 17 or 18, moving runs walking sequence 0 or 1,
                // and otherwise standing sequence 5 or 7 runs, unless the one-shot sequence 6 is
                // still playing. A landing sequence is stopped first so the crouch replaces it.
                if (IsOnGround)
                {
                    if (Crouching)
                    {
                        if (Sprite.AnimationSequence == 15 || Sprite.AnimationSequence == 16)
                        {                            
                            Sprite.StopAnimation();
                        }

                        Sprite.RunAnimation(17 + (GunOut ? 1 : 0));
                    }            
                    else if (Move2D.X != 0)
                    {
                        Sprite.RunAnimation((GunOut ? 1 : 0));
                    }
                    else
                    {
                        if (Sprite.AnimationSequence != 6 || !Sprite.IsAnimating())
                            Sprite.RunAnimation(5 + (GunOut ? 2 : 0));
                    }
                }
            }

            // Update air animations
            if (Jumping)
            {
                // Air animation follows vertical speed: rising runs 9, falling slower than 256
                // runs 11, and faster falling runs 13, each plus one with the gun out.
                if (MoveY < 0)
                {
                    Sprite.RunAnimation(9 + (GunOut ? 1 : 0));
                }
                else if (MoveY < 256f)
                {
                    Sprite.RunAnimation(11 + (GunOut ? 1 : 0));
                }
                else
                {
                    Sprite.RunAnimation(13 + (GunOut ? 1 : 0));
                }
            }

            FireTime += Core.TimeElapsed;
            // Kept for the next frame's reversal and slide checks.
            OldMoveX = Move2D.X;

            // If we're moving upwards, we're no longer able to be on a lift
            if (MoveY < 0) LiftID = -1;

            // Check to see if we are on a lift
            if (LiftID != -1)
            {
                // Save old offset X
                float OldLiftOffsetX = LiftOffsetX;

                // Move Lift
                if (!IsCrouching && !Crouching)
                    LiftOffsetX += Move2D.X;

                // Do touch bomb logic (only for small lifts)
                if (LiftID == ShipLiftID || (!CurrentLift.Automated && !CurrentLift.Invisible))
                {
                    // Check for touching the side of the lift
                    if (IsOnGround && MoveY == 0)
                    {
                        // While standing on a small lift or the ship lift, walking across the
                        // point where LiftOffsetX changes sign, for example from -3 to 2, boards
                        // it and snaps the offset to 0.
                        if ((OldLiftOffsetX <= 0 && this.LiftOffsetX > 0)
                            || (OldLiftOffsetX >= 0 && this.LiftOffsetX < 0))
                        {
                            this.LiftOffsetX = 0;

                            // If this is the lift to the ship, destroy the player and switch to the next level
                            if (LiftID == ShipLiftID)
                            {
                                // Boarding the ship lift removes the player and notifies the first
                                // LevelRocket object.
                                Destroy = true;
                                (Core.GameObjects.GameObjectCollections[typeof(LevelRocket)] as cGameObjectCollection<LevelRocket>).GameObjectsList[0].PlayerGotOn();
                            }
                            else // Otherwise, respawn a virtual player and destory this one
                            {
                                // Boarding any other lift notifies that lift, then puts an
                                // invisible player at the lift's location into this player's slot
                                // of Main.PlayerCollection, found through the parent collection's
                                // UpdateIndex. Update then returns before doing anything else in
                                // this frame.
                                Main.MoonLiftCollection.GameObjectsList[LiftID].PlayerGotOn();

                                Player NewPlayer = new Player();
                                NewPlayer.Invisible = true;
                                NewPlayer.Location = CurrentLift.Location;
                                NewPlayer.Internal_Initialize(Main.PlayerCollection, Layer);
                                Main.PlayerCollection.GameObjectsList[ParentCollection.UpdateIndex] = NewPlayer;
                                return;
                            }
                        }
                    }
                }

                // Update Location
                this.Location.X = CurrentLift.Location.X + LiftOffsetX;
                // While riding a lift the player follows it: X is the lift's X plus the offset,
                // which walking changes unless the player is crouching, and Y is the lift's Y.
                this.Location.Y = CurrentLift.Location.Y;
            }
            else
            {
                // Update Location
                this.Location.X += Move2D.X;
                // Free movement adds this frame's X distance and integrates the vertical speed
                // minus the hover thrust.
                this.Location.Y += (MoveY - this.HoverThrust) * Core.TimeElapsed;
            }

            // Contain the player
            if (Location.X < 0 - CollisionBox.X1)
                Location.X = 0 - CollisionBox.X1;
            // Keeps the collision box inside the layer on all sides.
            if (Location.Y < 0 - CollisionBox.Y1)
                Location.Y = 0 - CollisionBox.Y1;

            if (Location.X > Layer.Size.X - CollisionBox.X2)
                Location.X = Layer.Size.X - CollisionBox.X2;
            if (Location.Y > Layer.Size.Y - CollisionBox.Y2)
                Location.Y = Layer.Size.Y - CollisionBox.Y2;

            int TileWidth = Layer.TileMap.TileSet.TileWidth;
            int TileHeight = Layer.TileMap.TileSet.TileHeight;

            // Check for boss battle init
            if (!Main.LevelBossDefeated && !BossFight && !BossFightTransition && Main.CurrentLevelIndex == 7 && Location.X >= (558 * TileWidth) && Location.X <= (563 * TileWidth) && Location.Y >= (148 * TileHeight) && Location.Y <= (153 * TileHeight) && Main.PlayerStats.GameDifficulty != eGameDifficulty.Easy)
            {
                // On level index 7, unless the difficulty is Easy or the boss is already beaten,
                // entering the tile region of columns 558 to 563 and rows 148 to 153 freezes input
                // and starts a camera pan and a music change.
                AllowInput = false;
                BossFightTransition = true;
                BossFightMusicTransition = true;
                // The pan target puts the screen's left edge at tile column 555 and its bottom
                // edge at 155 tile heights.
                BossFightCameraTarget = new Vector2(555 * TileWidth, (155 * TileHeight) - Main.MainCamera.ScreenRect.Height);
            }

            // EndBossFight only requests the end; the return pan starts once no boss bullet
            // objects remain.
            if (WantToBossFightEndTransition && (Core.GameObjects.GameObjectCollections[typeof(ThwompWormBossBullet)] as cGameObjectCollection<ThwompWormBossBullet>).NumberOfObjects == 0)
            {
                WantToBossFightEndTransition = false;
                BossFightEndTransition = true;
                BossFightEndMusicTransition = true;
                AllowInput = false;
            }

            // Update screen up transition
            if (BossFightTransition)
            {
                // The camera moves at 400 units per second toward the target. The pan ends when
                // the direction to the target flips sign on either axis, meaning the camera has
                // passed it.
                Vector2 Before = Vector2.Normalize(BossFightCameraTarget - Main.MainCamera.CameraPosition);

                Main.MainCamera.CameraPosition += Before * 400 * Core.TimeElapsed;

                Vector2 After = Vector2.Normalize(BossFightCameraTarget - Main.MainCamera.CameraPosition);

                if (Math.Sign(After.X) != Math.Sign(Before.X) || Math.Sign(After.Y) != Math.Sign(Before.Y))
                {
                    AllowInput = true;
                    BossFightTransition = false;
                    BossFight = true;

                    // Init the proper scene
                    if (Main.CurrentLevelIndex == 7)
                    {
                        // The arena is 31 by 20 tiles, starting at column 555 and row 135; the
                        // boss is spawned once the pan ends.
                        MoveBounds = new Rectangle(555 * TileWidth, 135 * TileHeight, 31 * TileWidth, 20 * TileHeight);

                        // Init the scene objects
                        ThwompWormBoss NewBoss = new ThwompWormBoss();
                        Core.GameObjects.AddGameObject(ref NewBoss, Layer);
                    }
                }
            }

            // Update screen post-boss transition
            if (BossFightEndTransition)
            {
                // Pans back toward the camera position that centres the first player of
                // Main.PlayerCollection on screen, using the same overshoot test; LateUpdate then
                // resumes following.
                Vector2 Before = Vector2.Normalize(Main.PlayerCollection.GameObjectsList[0].Location - new Vector2(Main.MainCamera.ScreenRect.Width / 2, Main.MainCamera.ScreenRect.Height / 2) - Main.MainCamera.CameraPosition);

                Main.MainCamera.CameraPosition += Before * 400 * Core.TimeElapsed;

                Vector2 After = Vector2.Normalize(Main.PlayerCollection.GameObjectsList[0].Location - new Vector2(Main.MainCamera.ScreenRect.Width / 2, Main.MainCamera.ScreenRect.Height / 2) - Main.MainCamera.CameraPosition);

                if (Math.Sign(After.X) != Math.Sign(Before.X) || Math.Sign(After.Y) != Math.Sign(Before.Y))
                {
                    AllowInput = true;
                    BossFightEndTransition = false;
                    BossFight = false;
                }
            }

            // Check for transitioning the music
            if (BossFightMusicTransition)
            {
                // Music changes run in the same frame their flags are set; the level song is saved
                // so the end transition can put it back.
                LevelMusic = Main.Songs.CurrentSong;
                Main.Songs.Play(Main.Songs.EndBoss);
                BossFightMusicTransition = false;
            }

            if (BossFightEndMusicTransition)
            {
                Main.Songs.Play(LevelMusic);
                BossFightEndMusicTransition = false;
            }


            // Constrict to boss fight movement
            if (BossFight)
            {
                // In the arena, the collision box is clamped to MoveBounds.
                Location.X = Math.Max(Location.X, MoveBounds.Left - CollisionBox.X1);
                Location.Y = Math.Max(Location.Y, MoveBounds.Top - CollisionBox.Y1);

                Location.X = Math.Min(Location.X, MoveBounds.Right - CollisionBox.X2);
                Location.Y = Math.Min(Location.Y, MoveBounds.Bottom - CollisionBox.Y2);
            }

            // Always crouch if you are trying to go through a pit
            if (IsCrouching)
            {
                this.Crouching = true;
            }
            else
            {
                // Crouching stays on after the button is released while the full-height box would
                // overlap solid tiles, so the player stays crouched under low ceilings.
                if (!Layer.AreOverlappedTilesSolid(this.Location.X + NormalCollisionBox.X1, this.Location.Y + NormalCollisionBox.Y1, this.Location.X + NormalCollisionBox.X2, this.Location.Y + NormalCollisionBox.Y2, false))
                {
                    this.Crouching = false;
                }
            }

            Sprite.HorzFlip = !FacingRight;

            // Steps the sprite animation, calling AnimationSequenceEnded each time the result
            // reports that a sequence ended, until the update is done.
            cSpriteUpdateResult Result = Sprite.IncrementalUpdateInit();
            do
            {
                Sprite.IncrementalUpdate(ref Result);

                if (Result.AnimationSequenceEnded)
                    AnimationSequenceEnded(Sprite.AnimationSequence);

            } while (!Result.Done);


            // Update collision box for crouch
            if (Sprite.AnimationSequence >= 17 && Sprite.AnimationSequence <= 19)
            {
                // The collision box follows the animation: the crouch sequences 17 to 19 use the
                // short box and all others use the full one. The change takes effect in the
                // collision pass and the next Update.
                this.CollisionBox = CrouchingCollisionBox;
            }
            else
            {
                this.CollisionBox = NormalCollisionBox;
            }

            // Create a new bounding box for the player
            Sprite.SetBoundingBox(ref this.BoundingBox);
        }

        void AnimationSequenceEnded(int AnimationSequenceIndex)
        {
            switch (AnimationSequenceIndex)
            {
                default:
                    break;
            }
        }

        /// <summary>
        /// Called from outside when the boss is beaten. It marks the level's boss as defeated and
        /// queues the return pan, which Update holds back until the boss bullets are gone.
        /// </summary>
        public void EndBossFight()
        {
            Main.LevelBossDefeated = true;
            WantToBossFightEndTransition = true;
        }

        /// <summary>
        /// Starts a jump at JumpInitialSpeed with zero hold time; the calling frame then adds to
        /// JumpHeldTime while the button stays down. It also clears knockback and stops the current
        /// animation so the air sequence takes over.
        /// </summary>
        public void Jump()
        {
            Jumping = true;
            JumpTime = 0;
            JumpAirTime = 0;
            JumpSpeed = JumpInitialSpeed;
            JumpHeldTime = 0;
            IsHit = false;
            Sprite.StopAnimation();

            Main.SoundEffects.PlayVolume(Main.SoundEffects.PlayerJump, 0.4f);
        }

        /// <summary>
        /// Applies a collected powerup to Main.PlayerStats and plays its sound. PowerUpIndex must
        /// be a valid index into Main.PowerUpCollection, since its tile position is read first.
        /// </summary>
        public void PickupPowerup(ePowerUp PowerupType, int PowerUpIndex)
        {
            ushort PowerUpX = Main.PowerUpCollection.GameObjectsList[PowerUpIndex].TileX;
            ushort PowerUpY = Main.PowerUpCollection.GameObjectsList[PowerUpIndex].TileY;

            switch (PowerupType)
            {
                case ePowerUp.Energy:
                case ePowerUp.SmallEnergy:
                    // Energy gains 3 or 10, capped at 999.
                    Main.PlayerStats.Energy += PowerupType == ePowerUp.SmallEnergy ? 3 : 10;

                    if (Main.PlayerStats.Energy > 999)
                        Main.PlayerStats.Energy = 999;

                    Main.SoundEffects.Play(Main.SoundEffects.PickupEnergy);
                    break;
                case ePowerUp.Health:
                case ePowerUp.SmallHealth:
                    // Health gains 1 or 4 quarters, capped at four quarters per heart; for
                    // example, 10 + 4 with 3 hearts gives 12.
                    Main.PlayerStats.QuarterHealth = Math.Min(Main.PlayerStats.QuarterHealth + (PowerupType == ePowerUp.SmallHealth ? 1 : 4), Main.PlayerStats.Hearts * 4);

                    Main.SoundEffects.Play(Main.SoundEffects.PickupHealth);
                    break;
                case ePowerUp.Heart:
                    // Each quarter heart is counted, and every fourth one, such as QuarterHearts
                    // going from 7 to 8, also heals 4 quarters, capped at Hearts * 4.
                    Main.PlayerStats.LevelItemCount[Main.CurrentLevelIndex].Hearts--;
                    Main.PlayerStats.QuarterHearts++;

                    if (Main.PlayerStats.QuarterHearts % 4 == 0)
                        Main.PlayerStats.QuarterHealth = Math.Min(Main.PlayerStats.QuarterHealth + 4, Main.PlayerStats.Hearts * 4);

                    // The item is recorded by type, level and tile position.
                    Main.PlayerStats.SpentItemList.Add(new SpentItem(eSpentItemType.QuarterHeart, (byte)Main.CurrentLevelIndex, PowerUpX, PowerUpY));

                    Main.ShowPlayerAdvice(0);
                    Main.SoundEffects.Play(Main.SoundEffects.PickupSpecialItem);
                    break;
                case ePowerUp.Hover:
                    Main.PlayerStats.LevelItemCount[Main.CurrentLevelIndex].Items--;

                    Main.PlayerStats.HoverPowerup = true;
                    Main.ShowPlayerAdvice(3);
                    Main.SoundEffects.Play(Main.SoundEffects.PickupSpecialItem);
                    break;
                case ePowerUp.Spring:
                    Main.PlayerStats.LevelItemCount[Main.CurrentLevelIndex].Items--;

                    // Spring powerups stop at 2, which also caps SpringCounter; the advice index
                    // is the count after the pickup, 1 or 2.
                    if (Main.PlayerStats.SpringPowerups < 2)
                        Main.PlayerStats.SpringPowerups++;

                    Main.PlayerStats.SpentItemList.Add(new SpentItem(eSpentItemType.SpringJump, (byte)Main.CurrentLevelIndex, PowerUpX, PowerUpY));
                    Main.ShowPlayerAdvice(1 + Main.PlayerStats.SpringPowerups - 1);
                    Main.SoundEffects.Play(Main.SoundEffects.PickupSpecialItem);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Decrements the level's remaining ship-part count, updates the matching counter or flag,
        /// records the item by level and tile, and plays the pickup sound.
        /// </summary>
        public void PickupShipPart(eShipPart ShipPartType, int ShipPartIndex)
        {
            ushort ShipPartX = Main.ShipPartCollection.GameObjectsList[ShipPartIndex].TileX;
            ushort ShipPartY = Main.ShipPartCollection.GameObjectsList[ShipPartIndex].TileY;

            Main.PlayerStats.LevelItemCount[Main.CurrentLevelIndex].ShipParts--;

            switch (ShipPartType)
            {
                case eShipPart.Thruster:
                    Main.PlayerStats.Thrusters++;
                    break;
                case eShipPart.Gun:
                    Main.PlayerStats.Guns++;
                    break;
                case eShipPart.Scanner:
                    Main.PlayerStats.Scanner = true;
                    break;
                case eShipPart.WarpDriveA:
                    Main.PlayerStats.WarpDriveA = true;
                    break;
                case eShipPart.WarpDriveB:
                    Main.PlayerStats.WarpDriveB = true;
                    break;
                default:
                    break;
            }

            Main.PlayerStats.SpentItemList.Add(new SpentItem(eSpentItemType.ShipPart, (byte)Main.CurrentLevelIndex, ShipPartX, ShipPartY));
            Main.SoundEffects.Play(Main.SoundEffects.PickupSpecialItem);
        }

        /// <summary>
        /// Stores the checkpoint index, tops energy up to at least 30 (12 becomes 30, 45 stays 45)
        /// and records the checkpoint's tile.
        /// </summary>
        public void HitCheckpoint(int CheckPointIndex)
        {
            ushort CheckPointX = Main.CheckPointCollection.GameObjectsList[CheckPointIndex].TileX;
            ushort CheckPointY = Main.CheckPointCollection.GameObjectsList[CheckPointIndex].TileY;

            Main.PlayerStats.LastCheckPointIndex = CheckPointIndex;
            Main.PlayerStats.Energy = Math.Max(Main.PlayerStats.Energy, 30);
            Main.PlayerStats.SpentItemList.Add(new SpentItem(eSpentItemType.CheckPoint, (byte)Main.CurrentLevelIndex, CheckPointX, CheckPointY));
        }

        /// <summary>
        /// Makes the camera follow the player after all updates. It keeps the full-height box at
        /// least 475 units from the left and right screen edges and 225 from the top and bottom,
        /// then applies the arena and layer limits. It is skipped during pans so they are not
        /// overridden.
        /// </summary>
        void LateUpdate()
        {
            if (BossFightTransition || BossFightEndTransition)
                return;

            // Move Camera
            cCamera Camera = Main.MainCamera;
            Vector2 CameraBorder = new Vector2(475, 225);

            // Move
            if (Camera.CameraPosition.X > Location.X + NormalCollisionBox.X1 - CameraBorder.X)
                Camera.CameraPosition.X = Location.X + NormalCollisionBox.X1 - CameraBorder.X;
            if (Camera.CameraPosition.Y > Location.Y + NormalCollisionBox.Y1 - CameraBorder.Y)
                Camera.CameraPosition.Y = Location.Y + NormalCollisionBox.Y1 - CameraBorder.Y;
            if (Camera.CameraPosition.X < Location.X + NormalCollisionBox.X2 + CameraBorder.X - Camera.ScreenRect.Width)
                Camera.CameraPosition.X = Location.X + NormalCollisionBox.X2 + CameraBorder.X - Camera.ScreenRect.Width;
            if (Camera.CameraPosition.Y < Location.Y + NormalCollisionBox.Y2 + CameraBorder.Y - Camera.ScreenRect.Height)
                Camera.CameraPosition.Y = Location.Y + NormalCollisionBox.Y2 + CameraBorder.Y - Camera.ScreenRect.Height;

            // Constrict to boss fight movement
            if (BossFight)
            {
                // Inside the arena, the camera view is clamped to MoveBounds.
                Camera.CameraPosition.X = Math.Max(Camera.CameraPosition.X, MoveBounds.Left);
                Camera.CameraPosition.Y = Math.Max(Camera.CameraPosition.Y, MoveBounds.Top);

                Camera.CameraPosition.X = Math.Min(Camera.CameraPosition.X, MoveBounds.Right - Camera.ScreenRect.Width);
                Camera.CameraPosition.Y = Math.Min(Camera.CameraPosition.Y, MoveBounds.Bottom - Camera.ScreenRect.Height);
            }

            // Contain
            if (Camera.CameraPosition.X < 0)
                Camera.CameraPosition.X = 0;
            if (Camera.CameraPosition.Y < 0)
                Camera.CameraPosition.Y = 0;

            // The layer clamp is applied last, so it takes precedence over both the dead zone and
            // the arena limits.
            if (Camera.CameraPosition.X + Camera.ScreenRect.Width > Layer.Size.X)
                Camera.CameraPosition.X = Layer.Size.X - Camera.ScreenRect.Width;
            if (Camera.CameraPosition.Y + Camera.ScreenRect.Height > Layer.Size.Y)
                Camera.CameraPosition.Y = Layer.Size.Y - Camera.ScreenRect.Height;
        }

        /// <summary>
        /// Records a hit from another object for the next Update. The knockback goes away from the
        /// other box's centre: -1 (left) if our centre is left of theirs, otherwise 1. Invisible
        /// players keep the previous direction, which is unused for them.
        /// </summary>
        public void Hit(Vector2 OtherLocation, BoundingBox2D OtherCollisionBox)
        {
            GetHit = true;

            if (!Invisible)
            {
                float OurCenterX = this.Location.X + this.CollisionBox.X1 + (this.CollisionBox.W / 2);
                float OtherCenterX = OtherLocation.X + OtherCollisionBox.X1 + (OtherCollisionBox.W / 2);

                this.GetHitDirection = (OurCenterX < OtherCenterX ? -1 : 1);
            }
        }

        /// <summary>
        /// Handles an overlap found by the collision pass. Pickups, ship parts, checkpoints,
        /// rockets, beacons, the crashed-rocket collider and Lamprey are ignored here, and a
        /// non-hazard lift may be boarded. Anything else damages the player unless it has a private
        /// bool field named Die that is true.
        /// </summary>
        void Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            if (typeof(U) == typeof(PowerUp) || typeof(U) == typeof(ShipPart) || typeof(U) == typeof(CrashedRocketCollider) ||
                typeof(U) == typeof(LevelRocket) || typeof(U) == typeof(LevelBeacon) || typeof(U) == typeof(CheckPoint) || typeof(U) == typeof(Lamprey))
                return;
            else if (typeof(U) == typeof(MoonLift))
            {
                MoonLift Lift = Main.MoonLiftCollection.GameObjectsList[ObjectIndex];

                if (!Lift.Hazard)
                {

                    // Check that we are coming from above
                    if (!Invisible && Location.Y - CollisionStepMovement.Y < Lift.Location.Y - Lift.CollisionStepMovement.Y && LiftID != ObjectIndex)
                    {
                        // Boarding requires that the player's Y one collision step earlier was
                        // above the lift's Y one step earlier, and that this is not the current
                        // lift. The offset is kept so the player stays where they landed.
                        GotOnLift = true;
                        this.LiftOffsetX = this.Location.X - Lift.Location.X;
                        this.LiftID = ObjectIndex;
                    }

                    // A non-hazard lift does no damage, whether boarded or not.
                    return;
                }
            }

            if (!GetHit)
            {
                // Looks up the field by reflection on every overlap.
                System.Reflection.FieldInfo DieParam = typeof(U).GetField("Die", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                // An object whose Die flag is set does no damage.
                if (DieParam != null && (bool)DieParam.GetValue(GameObject))
                    return;

                Vector2 OtherLocation; GameObject.Internal_GetLocation(out OtherLocation);
                BoundingBox2D OtherCollisionBox; GameObject.Internal_GetCollisionBox(out OtherCollisionBox);

                // Only the first damaging overlap before the next Update sets the knockback
                // direction, because GetHit is already set for later ones.
                Hit(OtherLocation, OtherCollisionBox);
            }
        }

        /// <summary>
        /// Draws the echoes oldest first, so newer ones cover older ones, then draws the player
        /// with the invulnerability blink. Display.LocalLocation is set to Location beforehand, so
        /// the echoes are placed relative to the player.
        /// </summary>
        void Draw()
        {
            if (!Invisible)
            {
                // Draw the old sprite copies
                for (int SpriteIndex = EchoLocations - 1; SpriteIndex >= 0; SpriteIndex--)
                {
                    Display.Reset();

                    // Looks up the sprite-sheet section for the echo's stored sequence and frame,
                    // so its source rectangle can be passed to the echo shader as fractions of the
                    // sheet texture; for example, X 64 on a 512-wide sheet gives 0.125.
                    cSpriteSection Section = PlayerSheet.SpriteSectionList[PlayerSheet.SpriteAnimationList[EchoList[SpriteIndex].SpriteAnimationIndex].AnimationFrameList[EchoList[SpriteIndex].SpriteAnimationFrame].SpriteSectionIndex];
                     
                    Main.SpriteEchoEffect.Parameters["SpriteUV"].SetValue(new Vector2((float)Section.SourceRect.X / (float)PlayerSheet.SheetTexture.Width, (float)Section.SourceRect.Y / (float)PlayerSheet.SheetTexture.Height));
                    Main.SpriteEchoEffect.Parameters["SpriteUVDimensions"].SetValue(new Vector2((float)Section.SourceRect.Width / (float)PlayerSheet.SheetTexture.Width, (float)Section.SourceRect.Height / (float)PlayerSheet.SheetTexture.Height));

                    cSprite SpriteEcho = new cSprite();
                    // Uses a temporary sprite per echo, offset by the echo's distance from the
                    // player plus the same -40 as the main sprite, frozen on its stored frame and
                    // faded by its alpha.
                    SpriteEcho.Init(PlayerSheet, (EchoList[SpriteIndex].Location.X - this.Location.X), -40 + (EchoList[SpriteIndex].Location.Y - this.Location.Y), EchoList[SpriteIndex].SpriteAnimationIndex);

                    SpriteEcho.ForceAnimationFrame(EchoList[SpriteIndex].SpriteAnimationFrame);
                    SpriteEcho.TintColor = new Color(Color.White, EchoList[SpriteIndex].Alpha);
                    SpriteEcho.HorzFlip = EchoList[SpriteIndex].HorzFlip;
                    SpriteEcho.CustomEffect = Main.SpriteEchoEffect;

                    SpriteEcho.Draw();
                }

                // Draw the sprite
                Sprite.TintColor = FlashTime >= 0 ? new Color((float)1, (float)1, (float)1, Math.Abs((float)Math.Cos(FlashTime * 2.5f * Math.PI)) * 0.75f) : Color.White;
                // The blink alpha is 0.75 * |cos(FlashTime * 2.5 * pi)|, which repeats every 0.4
                // seconds: 0.75 at 0, 0 at 0.2, and 0.75 again at 0.4.
                Sprite.CustomEffect = (FlashTime >= 0) ? Main.FlashEffect : null;
                Sprite.Draw();
            }
        }

        #region Interface implementation
        /// <summary>
        /// Accessors used by the game object collection.
        /// </summary>
        public int Internal_GetPrevObjectIndex() { return this.PrevObjectIndex; }
        public void Internal_SetPrevObjectIndex(int PrevObjectIndex) { this.PrevObjectIndex = PrevObjectIndex; }
        public bool Internal_GetDestroy() { return this.Destroy; }
        public bool Internal_GetTeleport() { return this.Teleport; }
        public void Internal_GetLocation(out Vector2 Location) { Location = this.Location; }
        public void Internal_GetBoundingBox(out BoundingBox2D BoundingBox) { BoundingBox = this.BoundingBox; }
        public void Internal_GetCollisionBox(out BoundingBox2D CollisionBox) { CollisionBox = this.CollisionBox; }
        public cGameObjectCollectionBase Internal_GetParentCollection() { return this.ParentCollection; }

        /// <summary>
        /// Called by the collection, or directly on a newly made player, before use. Location
        /// should be set first, because OldLocation is taken from it. Teleport makes the first
        /// collision update start from the spawn point.
        /// </summary>
        public void Internal_Initialize(cGameObjectCollection<Player> ParentCollection, cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;
            this.PrevObjectIndex = -1;
            this.Teleport = true;

            Initialize();

            // Initialize a new Old Location based on whatever the start location might be
            OldLocation = this.Location;
        }
        public void Internal_Kill() { Kill(); }



        /// <summary>
        /// Rewinds to the frame start so the collision pass can replay the move in steps.
        /// </summary>
        public void Internal_PrepareForCollision()
        {
            Location = OldLocation;
        }
        /// <summary>
        /// Adds one step; after NumberOfCollisionSteps unblocked steps the player is back at the
        /// location Update produced.
        /// </summary>
        public void Internal_DoCollisionStepMovement()
        {
            Location += CollisionStepMovement;
        }
        /// <summary>
        /// Resolves tile collisions for the current step, then checks object overlaps. It tests
        /// only the tiles on the leading edge of the box, pushes the box out of the first solid
        /// tile found along one axis, and repeats until a pass finds nothing left to resolve.
        /// </summary>
        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            BoundingBox2D CollisionTest = new BoundingBox2D(ref CollisionBox, ref Location);

            // Skipped when the player has not moved.
            if (ParentCollection.CollideWithTileMap && Layer.TileMap != null && Location != OldLocation)
            {
                cTileMap TileMap = Layer.TileMap;
                cTileSet TileSet = TileMap.TileSet;

                int TileWidth = TileSet.TileWidth;
                int TileHeight = TileSet.TileHeight;

                bool TestedAllTiles = false;
                while (!TestedAllTiles)
                {
                    // The box's tile range, clamped to the map; a range that is empty after
                    // clamping ends the loop.
                    int StartX = (int)CollisionTest.X1 / TileWidth;
                    int StartY = (int)CollisionTest.Y1 / TileHeight;
                    int EndX = (int)CollisionTest.X2 / TileWidth;
                    int EndY = (int)CollisionTest.Y2 / TileHeight;

                    if (StartX < 0)
                        StartX = 0;
                    if (StartY < 0)
                        StartY = 0;

                    if (EndX >= TileMap.Width)
                        EndX = TileMap.Width - 1;
                    if (EndY >= TileMap.Height)
                        EndY = TileMap.Height - 1;

                    if (StartX > EndX || StartY > EndY) break;
                    // Determine our list of tests to do
                    if ((EndY - StartY) + 1 + (EndX - StartX) + 1 > Core.TilesToCheck.Length)
                        Core.TilesToCheck = new Point[(EndY - StartY) + 1 + (EndX - StartX) + 1];

                    // The shared Core.TilesToCheck buffer has been grown if needed to hold one
                    // column plus one row, and TileTestCount fills it from the start.
                    int TileTestCount = 0;

                    // Values controlling which column/row to test in the middle
                    if (CollisionStepMovement.X > 0)
                    {
                        // The leading column is the right one when moving right and the left one
                        // when moving left.
                        for (int TileY = StartY; TileY <= EndY; TileY++)
                            Core.TilesToCheck[TileTestCount++] = new Point(EndX, TileY);
                    }
                    else if (CollisionStepMovement.X < 0)
                    {
                        for (int TileY = StartY; TileY <= EndY; TileY++)
                            Core.TilesToCheck[TileTestCount++] = new Point(StartX, TileY);
                    }

                    if (CollisionStepMovement.Y > 0)
                    {
                        // The leading row is the bottom one when moving down and the top one when
                        // moving up, skipping the corner tile already in the column list.
                        for (int TileX = CollisionStepMovement.X >= 0 ? StartX : StartX + 1; TileX <= (CollisionStepMovement.X <= 0 ? EndX : EndX - 1); TileX++)
                            Core.TilesToCheck[TileTestCount++] = new Point(TileX, EndY);
                    }
                    else if (CollisionStepMovement.Y < 0)
                    {
                        for (int TileX = CollisionStepMovement.X >= 0 ? StartX : StartX + 1; TileX <= (CollisionStepMovement.X <= 0 ? EndX : EndX - 1); TileX++)
                            Core.TilesToCheck[TileTestCount++] = new Point(TileX, StartY);
                    }

                    TestedAllTiles = true;
                    for (int Counter = 0; Counter < TileTestCount; Counter++)
                    {
                        if (TestedAllTiles == false)
                            break;

                        int TileX = Core.TilesToCheck[Counter].X;
                        int TileY = Core.TilesToCheck[Counter].Y;

                        // ushort.MaxValue marks an empty cell.
                        if (TileMap.Map[TileX, TileY].TileID != ushort.MaxValue)
                        {
                            eTileSolidity Solidity = TileSet.TileList[TileMap.Map[TileX, TileY].TileID].Solidity;

                            // A Solid tile
                            if (Solidity == eTileSolidity.Solid)
                            {
                                // Determine how much time it took to reach the tile so far
                                float DeltaX;
                                float DeltaY;

                                // Determine the actual amount of pixels we've penetrated
                                if (CollisionStepMovement.X > 0) // Moving Right
                                {
                                    // Penetration to undo on each axis. Moving right, DeltaX is
                                    // the tile's left edge minus the box's right edge: with
                                    // 32-wide tiles, TileX 3 and the box's right edge at 98, it is
                                    // 96 - 98 = -2. Moving left, it is the tile's right edge minus
                                    // the box's left edge, which is positive; Y works the same
                                    // way.
                                    DeltaX = -(CollisionTest.X2 - TileX * TileWidth);
                                }
                                else // Moving left
                                {
                                    DeltaX = ((TileX + 1) * TileWidth) - CollisionTest.X1;
                                }

                                if (CollisionStepMovement.Y > 0) // Moving down
                                {
                                    DeltaY = -(CollisionTest.Y2 - TileY * TileHeight);
                                }
                                else // Moving up
                                {
                                    DeltaY = ((TileY + 1) * TileHeight) - CollisionTest.Y1;
                                }

                                // Dividing penetration by the step size tells how far back in the
                                // step each side was crossed, and the axis with the smaller value
                                // is the one pushed back. An axis with no motion gets an infinite
                                // time, so its formula choice does not matter. With the -2 above
                                // and an X step of 4, XTime is 0.5.
                                float XTime = CollisionStepMovement.X == 0 ? float.MaxValue : Math.Abs(DeltaX / CollisionStepMovement.X);
                                float YTime = CollisionStepMovement.Y == 0 ? float.MaxValue : Math.Abs(DeltaY / CollisionStepMovement.Y);

                                if (CollisionStepMovement.X != 0)
                                {
                                    if (CollisionStepMovement.Y > 0) // Moving down
                                    {
                                        // When moving diagonally, a solid neighbour of the hit
                                        // tile on the side the box came from shows the tile is
                                        // part of a wall or floor. That axis's time is made
                                        // infinite, so the push goes along the other axis.
                                        if ((TileY - 1 >= 0) && TileMap.Map[TileX, TileY - 1].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity NextSolidtyDirectionCheck = TileSet.TileList[TileMap.Map[TileX, TileY - 1].TileID].Solidity;

                                            // If the next solidty direction will hit and move the object up, don't compare the XTime,
                                            // as it might "block" the player from moving X when it would be appropriate to move X
                                            if (NextSolidtyDirectionCheck == eTileSolidity.Solid)
                                                YTime = float.MaxValue;
                                        }
                                    }
                                    else if (CollisionStepMovement.Y < 0) // Moving up
                                    {
                                        if ((TileY + 1 < TileMap.Height)
                                            && TileMap.Map[TileX, TileY + 1].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity NextSolidtyDirectionCheck = TileSet.TileList[TileMap.Map[TileX, TileY + 1].TileID].Solidity;

                                            // If the next solidty direction will hit and move the object up, don't compare the XTime,
                                            // as it might "block" the player from moving X when it would be appropriate to move X
                                            if (NextSolidtyDirectionCheck == eTileSolidity.Solid)
                                                YTime = float.MaxValue;
                                        }
                                    }
                                }
                                if (CollisionStepMovement.Y != 0)
                                {
                                    if (CollisionStepMovement.X > 0) // Moving right
                                    {
                                        if ((TileX - 1 >= 0) && TileMap.Map[TileX - 1, TileY].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity NextSolidtyDirectionCheck = TileSet.TileList[TileMap.Map[TileX - 1, TileY].TileID].Solidity;

                                            // If the next solidty direction will hit and move the object X, don't compare the (XTime, might "block" the player from moving Y when 
                                            // it would be appropriate to move Y
                                            if (NextSolidtyDirectionCheck == eTileSolidity.Solid)
                                                XTime = float.MaxValue;
                                        }
                                    }
                                    else if (CollisionStepMovement.X < 0) // Moving left
                                    {
                                        if ((TileX + 1 < TileMap.Width)
                                            && TileMap.Map[TileX + 1, TileY].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity NextSolidtyDirectionCheck = TileSet.TileList[TileMap.Map[TileX + 1, TileY].TileID].Solidity;

                                            // If the next solidty direction will hit and move the object X, don't compare the (XTime, might "block" the player from moving Y when 
                                            // it would be appropriate to move Y
                                            if (NextSolidtyDirectionCheck == eTileSolidity.Solid)
                                                XTime = float.MaxValue;
                                        }
                                    }
                                }

                                // Check to see if it took longer to reach X than Y
                                if (XTime < YTime)
                                    // X
                                    Location.X += DeltaX + (CollisionStepMovement.X > 0 ? -0.1f : 0.1f);  // Overlap slightly on either side
                                else // Y
                                    Location.Y += DeltaY + (CollisionStepMovement.Y > 0 ? -0.1f : 0.1f); // Overlap slightly on either side

                                // Re-test for collisions
                                TestedAllTiles = false;
                                // The push left the box 0.1 outside the tile, so in the -2 example
                                // the box's right edge ends at 95.9. After a push or a one-way
                                // landing, the tile ranges are recomputed and the scan starts
                                // again.
                                break;
                            }
                            else if (Solidity == eTileSolidity.OneWayTop 
                                && CollisionStepMovement.Y > 0 // Moving Down
                                && TileY == EndY // Check if the current tile we're testing is on the bottom
                                && !(CollisionTest.Y2 - CollisionStepMovement.Y > TileY * TileHeight)) // Check that we didn't start our movement in the middle of a tile
                            {
                                // One-way tiles only stop downward motion on the bottom row that
                                // started at or above the tile top. XPosInTile traces X back along
                                // the step to where the feet crossed the tile top, and the player
                                // lands only if the box overlapped the tile there.
                                float XPosInTile = Location.X - ((CollisionStepMovement.X / CollisionStepMovement.Y) * (CollisionTest.Y2 - (TileY * TileHeight))); // Determine where we are in the tile horizontally
                                if (XPosInTile + CollisionBox.X1 < (TileX + 1) * TileWidth && XPosInTile + CollisionBox.X2 > TileX * TileWidth)
                                {
                                    // Places the feet 0.1 above the tile top.
                                    Location.Y = TileY * TileHeight - CollisionBox.Y2 - 0.1f;
                                    TestedAllTiles = false;

                                    break;
                                }
                            }
                        }
                    }
                    // Refreshes the test box from the new Location for the next pass.
                    CollisionTest.Set(ref CollisionBox, ref Location);
                }
            }

            // Collisions with other objects
            if (ParentCollection.CollideWithObjectTypes != null)
            {
                // Each configured object type checks its objects on this layer against the player,
                // which leads back into Internal_Collide.
                foreach (Type TypeReference in ParentCollection.CollideWithObjectTypes)
                {
                    Core.GameObjects.GameObjectCollections[TypeReference].CollisionCheckOnLayer(ref this, ObjectIndex, LayerIndex);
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
        /// <summary>
        /// Saves the start position, runs Update, then splits the move into NumberOfCollisionSteps
        /// equal steps; with 4 steps, for example, a 12-unit move gives 3 per step. A pending
        /// Teleport zeroes the move, so the jump to the new position is not swept.
        /// </summary>
        public void Internal_UpdateWithCollisions()
        {
            // Save old info for this update
            OldLocation = Location;

            Update();

            if (Teleport)
            {
                Teleport = false;
                OldLocation = Location;
            }

            // Determine movement for the collision steps
            CollisionStepMovement = Location != OldLocation ? (Location - OldLocation) / Core.NumberOfCollisionSteps : Vector2.Zero;
        }
        /// <summary>
        /// Sets the draw origin to the player, so the sprite and echo offsets are relative to
        /// Location.
        /// </summary>
        public void Internal_Draw()
        {
            // Set the local offset location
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
