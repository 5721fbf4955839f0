/*
 * Defines a ground enemy that stands until the player is on screen and close vertically, then runs
 * toward the player along solid floor. It speeds up to a top speed that depends on difficulty, and
 * once it has passed the player it coasts to a stop and turns around. It stops at walls and ledges
 * and treats that side as a barrier until the player is on the other side. Ten accepted
 * player-bullet hits kill it; each hit starts a flash timer, and death spins and shrinks the
 * sprite before it explodes and drops a powerup. Internal_UpdateWithCollisions runs this logic and
 * splits the frame's movement into collision steps, and Internal_CheckForCollisions pushes the box
 * out of solid tiles, lands it on one-way tops, and checks the object types its collection lists.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Quail2D;

namespace AstroMan
{
    /// <summary>
    /// A value type, so state such as HitPoints and FlashTime lives in whichever instance the
    /// owning collection holds and updates.
    /// </summary>
    public struct Shark : IGameObject<Shark>
    {
        /// <summary>
        /// Shared by every shark; it must be assigned before any shark initializes, since
        /// Initialize hands it to Sprite.Init.
        /// </summary>
        public static cSpriteSheet SharkSheet;

        /// <summary>
        /// Box for a left-facing shark, relative to Location, whose Y2 of 0 puts Location on the
        /// bottom edge: 64 units to the left, 38 to the right, 115 up. Update mirrors it for facing
        /// right.
        /// </summary>
        private static BoundingBox2D NormalCollisionBox = new BoundingBox2D(-64, -115, 38, 0);

        private cSprite Sprite;

        /// <summary>
        /// Backing value, written only by ChangeCurrentAction.
        /// </summary>
        private eSharkAction fCurrentAction;
        /// <summary>
        /// Every set goes through ChangeCurrentAction, even when the value is unchanged, so setting
        /// Stand always zeroes CurrentSpeed.
        /// </summary>
        public eSharkAction CurrentAction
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
        /// Decides the direction of travel, the sprite flip and which mirror of the collision box
        /// is used.
        /// </summary>
        public bool FacingLeft;

        /// <summary>
        /// Units per second squared; Run scales it down by difficulty, while SlowDown always uses
        /// the full value.
        /// </summary>
        private const float AccelerationRate = 688;
        /// <summary>
        /// Top speed in units per second before difficulty scaling.
        /// </summary>
        private const float RunSpeed = 344;

        /// <summary>
        /// Always between 0 and the current maximum; FacingLeft supplies the sign.
        /// </summary>
        private float CurrentSpeed;

        /// <summary>
        /// -1 when a run heading left was blocked, 1 when heading right, 0 otherwise; a standing
        /// shark will not start running toward the blocked side.
        /// </summary>
        private int Barrier;

        /// <summary>
        /// Set whenever running starts; while set, a standing shark skips the 200-unit vertical
        /// range test. It is cleared once the shark stands off screen.
        /// </summary>
        private bool Activated;
        
        /// <summary>
        /// Reduced by one per accepted bullet hit; reaching exactly zero starts death.
        /// </summary>
        private int HitPoints;

        /// <summary>
        /// Seconds left of the hit or death flash; while positive, Draw applies the flash effect.
        /// </summary>
        private float FlashTime;
        /// <summary>
        /// Counted down once per Update; bullet hits are accepted only when it is zero.
        /// </summary>
        private int InvulnerabilityFrameCounter;
        /// <summary>
        /// Once true, collisions are ignored and Update only plays the death animation until
        /// FlashTime runs out.
        /// </summary>
        private bool Die;

        /// <summary>
        /// Called from Internal_Initialize after ParentCollection and Layer are stored.
        /// CurrentAction is set through the property so the stand animation starts and CurrentSpeed
        /// is zeroed.
        /// </summary>
        private void Initialize()
        {
            CollisionBox = NormalCollisionBox;

            Sprite.Init(SharkSheet, 0, -73);

            CurrentAction = eSharkAction.Stand;

            HitPoints = 10;
        }

        /// <summary>
        /// Advances the timers first, plays the death animation when dying, and otherwise runs the
        /// Run/SlowDown movement before the Stand decision. A shark that stops can therefore turn
        /// and start again in the same frame. Movement, sprite flip and the mirrored box are
        /// applied last.
        /// </summary>
        private void Update()
        {
            // Counts down and holds at zero.
            InvulnerabilityFrameCounter = InvulnerabilityFrameCounter > 0
                ? InvulnerabilityFrameCounter - 1
                : 0;

            if (FlashTime > 0)
            {
                FlashTime -= Core.TimeElapsed;

                // Death finishes on the frame the flash expires: the explosion and the powerup
                // both appear at Location plus the sprite origin, and Destroy marks the shark for
                // removal.
                if (FlashTime <= 0)
                {
                    FlashTime = 0;
                    if (Die)
                    {
                        Main.EnemyExplode(Location + Sprite.SpriteTransform.Origin);
                        Destroy = true;
                        Main.DropPowerup(Location + Sprite.SpriteTransform.Origin, true);
                    }
                }

                // The spin speeds up as the flash runs out: 0 per second at FlashTime 0.4, 360 at
                // 0.2, 720 at 0. Scale shrinks by 2 per second, and the return skips all movement
                // and AI while dying.
                if (Die)
                {
                    Sprite.SpriteTransform.Rotation += 720 * (1 - FlashTime / 0.4f) * Core.TimeElapsed;

                    Sprite.SpriteTransform.ScaleX -= 2 * Core.TimeElapsed;
                    Sprite.SpriteTransform.ScaleY -= 2 * Core.TimeElapsed;

                    return;
                }
            }

            // Always chases the first player in the collection, which must exist.
            Player Player = Main.PlayerCollection.GameObjectsList[0];
            bool PlayerOnLeft = Player.Location.X < Location.X;

            // Stays zero unless the run branch below moves the shark.
            float NewXPosition = 0;

            if (CurrentAction == eSharkAction.Run || CurrentAction == eSharkAction.SlowDown)
            {
                // Top speed drops 8% per difficulty level and Run acceleration drops 20%. With
                // GameDifficulty cast to 2, MaximumSpeed is 344 × 0.84 = 288.96 and acceleration
                // is 688 × 0.6 = 412.8.
                float MaximumSpeed = RunSpeed * (1 - (int)(Main.PlayerStats.GameDifficulty) * 0.08f);
                float AdditionalAcceleration = (CurrentAction == eSharkAction.Run)
                    ? AccelerationRate * (1 - (int)(Main.PlayerStats.GameDifficulty) * 0.2f)
                    : -AccelerationRate;

                // Clamped between 0 and MaximumSpeed, so deceleration stops at zero and never
                // reverses the shark.
                CurrentSpeed = Math.Max(Math.Min(CurrentSpeed + AdditionalAcceleration * Core.TimeElapsed,
                    MaximumSpeed), 0);

                NewXPosition = (FacingLeft ? -CurrentSpeed : CurrentSpeed) * Core.TimeElapsed;

                // Probes the leading edge at the next X. Facing left, that is Location.X + X1, or
                // −64. Facing right, the mirrored X1 is −38, so −X1 gives +38. The run stops if a
                // solid column spans the box height there, or if the row 0.2 below the feet is not
                // solid there, meaning a wall or a ledge.
                if (Layer.IsTileColumnSolid(Location.X + (FacingLeft ? CollisionBox.X1 : -CollisionBox.X1) + NewXPosition,
                        Location.Y + CollisionBox.Y1, Location.Y + CollisionBox.Y2) ||
                    !Layer.IsTileRowSolid(Location.Y + 0.2f, Location.X + (FacingLeft ? CollisionBox.X1 : -CollisionBox.X1) + NewXPosition,
                    Location.X + (FacingLeft ? CollisionBox.X1 : -CollisionBox.X1) + NewXPosition, true))
                {
                    // Records the blocked side and cancels this frame's move; the Stand setter
                    // also zeroes CurrentSpeed.
                    Barrier = FacingLeft ? -1 : 1;
                    NewXPosition = 0;
                    CurrentAction = eSharkAction.Stand;
                }

                // A coasting shark that has reached zero speed stands, and the Stand branch below
                // can turn it toward the player in this same frame.
                if (CurrentAction == eSharkAction.SlowDown &&
                    CurrentSpeed == 0)
                {
                    CurrentAction = eSharkAction.Stand;
                }
                // It turns only after reaching full speed with the player behind it, so it
                // overshoots the player before coasting to a stop.
                if (CurrentAction == eSharkAction.Run &&
                    FacingLeft != PlayerOnLeft &&
                    CurrentSpeed == MaximumSpeed)
                {
                    CurrentAction = eSharkAction.SlowDown;
                }
            }

            // Also reached in the same frame after any transition above set Stand.
            if (CurrentAction == eSharkAction.Stand)
            {
                // Needs the sprite bounds on screen and, unless already activated, the player
                // within 200 vertical units.
                bool OnScreen = !Helper.IsOffScreen(Layer, ref Location, ref BoundingBox, 0) &&
                    (Activated || Math.Abs(Player.Location.Y - Location.Y) < 200);

                if (!OnScreen)
                {
                    Activated = false;
                }
                else if (!(PlayerOnLeft && Barrier == -1) && !(!PlayerOnLeft && Barrier == 1))
                {
                    // Reached only when the player is not on the barrier side. Starting a run
                    // clears the barrier and faces the player.
                    Barrier = 0;
                    CurrentAction = eSharkAction.Run;
                    FacingLeft = PlayerOnLeft;
                }
            }

            // Applied after all state changes, so a blocked or standing shark does not move this
            // frame.
            Location.X += NewXPosition;

            // The sheet is drawn flipped when facing right.
            Sprite.HorzFlip = !FacingLeft;

            // Mirrors the box about Location for facing right, giving X1 = −38 and X2 = 64.
            // Because this happens at the end of Update, the next frame's edge probe uses the box
            // for the current facing.
            CollisionBox.X1 = FacingLeft ? NormalCollisionBox.X1 : -NormalCollisionBox.X2;
            CollisionBox.X2 = FacingLeft ?NormalCollisionBox.X2 : -NormalCollisionBox.X1;

            // BoundingBox comes from the sprite and feeds next frame's off-screen test.
            Sprite.Update();
            Sprite.SetBoundingBox(ref BoundingBox);
        }

        /// <summary>
        /// Stand plays animation 1 and zeroes speed; Run plays animation 0 and sets Activated.
        /// SlowDown keeps the running animation and the current speed, so deceleration starts from
        /// that value.
        /// </summary>
        private void ChangeCurrentAction(eSharkAction NewAction)
        {
            switch (NewAction)
            {
                case eSharkAction.Stand:
                    Sprite.RunAnimation(1);
                    CurrentSpeed = 0;
                    break;
                case eSharkAction.Run:
                    Sprite.RunAnimation(0);
                    Activated = true;
                    break;
            }

            fCurrentAction = NewAction;
        }

        /// <summary>
        /// Only PlayerBullet hits count, and none count after death.
        /// </summary>
        private void Collide<T>(ref T GameObject, int ObjectIndex) where T : struct, IGameObject<T>
        {
            if (Die)
                return;

            if (typeof(T) == typeof(PlayerBullet))
            {
                if (InvulnerabilityFrameCounter == 0)
                {
                    // Counted down at the start of each Update, so further bullet hits are ignored
                    // until two Updates have passed.
                    InvulnerabilityFrameCounter = 2;

                    FlashTime = Main.EnemyFlashLength;

                    // Pre-decrement, so the tenth accepted hit takes 10 to 0. A death flash lasts
                    // twice EnemyFlashLength.
                    if (--HitPoints == 0)
                    {
                        Die = true;
                        FlashTime *= 2;

                        Main.SoundEffects.Play(Main.SoundEffects.EnemyDeath);
                    }
                    else
                    {
                        Main.SoundEffects.Play(Main.SoundEffects.EnemyHit);
                    }
                }
            }
        }

        /// <summary>
        /// While flashing, the tint alpha goes with Main.FlashEffect. During death it is
        /// |sin(FlashTime/0.4·π/2 + π/2)|, rising from 0 at FlashTime 0.4 to 1 at 0. For a hit it
        /// is |sin(FlashTime/0.2·π)|·0.75, which peaks at 0.75 when FlashTime is 0.1.
        /// </summary>
        private void Draw()
        {
            Sprite.TintColor = FlashTime > 0 ?
                new Color(1, 1, 1, Die ?
                    Math.Abs((float)Math.Sin(FlashTime / 0.4f * MathHelper.PiOver2 + MathHelper.PiOver2))
                    : (float)Math.Abs(Math.Sin(FlashTime / 0.2f * Math.PI)) * 0.75f)
                : Color.White;
            Sprite.CustomEffect = FlashTime > 0 ? Main.FlashEffect : null;

            Sprite.Draw();
        }


        #region IGameObject Members

        /// <summary>
        /// Collection bookkeeping; -1 until the collection assigns one.
        /// </summary>
        private int PrevObjectIndex;
        /// <summary>
        /// Position at the start of this frame's movement; the collision pass rewinds to it.
        /// </summary>
        private Vector2 OldLocation;
        /// <summary>
        /// One of Core.NumberOfCollisionSteps equal slices of this frame's movement.
        /// </summary>
        public Vector2 CollisionStepMovement;

        public int Internal_GetPrevObjectIndex()
        {
            return PrevObjectIndex;
        }
        public void Internal_SetPrevObjectIndex(int PrevObjectIndex)
        {
            this.PrevObjectIndex = PrevObjectIndex;
        }

        /// <summary>
        /// Set when the death flash ends and exposed through Internal_GetDestroy.
        /// </summary>
        public bool Destroy;
        public bool Internal_GetDestroy()
        {
            return Destroy;
        }

        /// <summary>
        /// When true, the next Internal_UpdateWithCollisions treats the move as a jump and produces
        /// no collision steps.
        /// </summary>
        public bool Teleport;
        public bool Internal_GetTeleport()
        {
            return Teleport;
        }

        /// <summary>
        /// The bottom edge of the collision box, since its Y2 is 0.
        /// </summary>
        public Vector2 Location;
        public void Internal_GetLocation(out Vector2 Location)
        {
            Location = this.Location;
        }

        /// <summary>
        /// Sprite bounds, refreshed at the end of each Update.
        /// </summary>
        public BoundingBox2D BoundingBox;
        public void Internal_GetBoundingBox(out BoundingBox2D BoundingBox)
        {
            BoundingBox = this.BoundingBox;
        }

        /// <summary>
        /// The current copy of NormalCollisionBox, mirrored when facing right, relative to
        /// Location.
        /// </summary>
        public BoundingBox2D CollisionBox;
        public void Internal_GetCollisionBox(out BoundingBox2D CollisionBox)
        {
            CollisionBox = this.CollisionBox;
        }

        private cGameObjectCollection<Shark> ParentCollection;
        public cGameObjectCollectionBase Internal_GetParentCollection()
        {
            return ParentCollection;
        }

        public cLayer Layer;

        /// <summary>
        /// Must run before any update. Teleport set to true and OldLocation matched to Location
        /// mean the first frame sweeps no movement.
        /// </summary>
        public void Internal_Initialize(cGameObjectCollection<Shark> ParentCollection, cLayer Layer)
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
        /// Rewinds to the frame start; the caller then applies Internal_DoCollisionStepMovement
        /// once per step, checking collisions after each.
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
        /// Tiles are resolved only when the collection enables it, the layer has a tile map and the
        /// shark moved this frame. Object checks run for every type the collection lists.
        /// </summary>
        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            // World-space box: CollisionBox offset by Location.
            BoundingBox2D TempCollisionBox = new BoundingBox2D(ref CollisionBox, ref Location);

            if (ParentCollection.CollideWithTileMap && Layer.TileMap != null && Location != OldLocation)
            {
                cTileMap TileMap = Layer.TileMap;
                cTileSet TileSet = TileMap.TileSet;
                int TileWidth = TileSet.TileWidth;
                int TileHeight = TileSet.TileHeight;

                // Repeats until a pass resolves nothing, since each push can move the box into
                // another tile.
                bool Done = false;
                while (!Done)
                {
                    // Tile range under the box, clamped to the map. Integer division truncates
                    // toward zero, so a coordinate of −5 gives tile 0.
                    int LeftTile = (int)TempCollisionBox.X1 / TileWidth;
                    int TopTile = (int)TempCollisionBox.Y1 / TileHeight;
                    int RightTile = (int)TempCollisionBox.X2 / TileWidth;
                    int BottomTile = (int)TempCollisionBox.Y2 / TileHeight;

                    if (LeftTile < 0)
                        LeftTile = 0;

                    if (TopTile < 0)
                        TopTile = 0;

                    if (RightTile >= TileMap.Width)
                        RightTile = TileMap.Width - 1;

                    if (BottomTile >= TileMap.Height)
                        BottomTile = TileMap.Height - 1;

                    // The box is entirely off the map, so there is nothing to check.
                    if (LeftTile > RightTile || TopTile > BottomTile) break;
                    int TilesToCheckLength = (BottomTile - TopTile + 1) + (RightTile - LeftTile + 1);

                    // Core.TilesToCheck is a shared scratch buffer, grown here to rows plus
                    // columns when it is too small.
                    if (Core.TilesToCheck.Length < (BottomTile - TopTile + 1) + (RightTile - LeftTile + 1))
                        Core.TilesToCheck = new Point[TilesToCheckLength];

                    int TilesToCheckIndex = 0;

                    // Leading column: the right edge when moving right, the left edge when moving
                    // left.
                    if (CollisionStepMovement.X > 0)
                    {
                        for (int y = TopTile; y <= BottomTile; y++)
                            Core.TilesToCheck[TilesToCheckIndex++] = new Point(RightTile, y);
                    }
                    else if (CollisionStepMovement.X < 0)
                    {
                        for (int y = TopTile; y <= BottomTile; y++)
                            Core.TilesToCheck[TilesToCheckIndex++] = new Point(LeftTile, y);
                    }

                    // Leading row, skipping the corner the column pass already added, so the list
                    // holds at most rows plus columns. A box over columns 3–5 and rows 7–8 moving
                    // right and down gives (5,7), (5,8), then (3,8), (4,8).
                    if (CollisionStepMovement.Y > 0)
                    {
                        for (int x = CollisionStepMovement.X >= 0 ? LeftTile : LeftTile + 1; 
                            x <= (CollisionStepMovement.X <= 0 ? RightTile : RightTile - 1); 
                            x++)
                            Core.TilesToCheck[TilesToCheckIndex++] = new Point(x, BottomTile);
                    }
                    else if (CollisionStepMovement.Y < 0)
                    {
                        for (int x = CollisionStepMovement.X >= 0 ? LeftTile : LeftTile + 1;
                            x <= (CollisionStepMovement.X <= 0 ? RightTile : RightTile - 1);
                            x++)
                            Core.TilesToCheck[TilesToCheckIndex++] = new Point(x, TopTile);
                    }

                    // Set back to false only when a tile pushes the shark.
                    Done = true;

                    for (int CollisionCheckTileIndex = 0; CollisionCheckTileIndex < TilesToCheckIndex && Done != false; CollisionCheckTileIndex++)
                    {
                        int X = Core.TilesToCheck[CollisionCheckTileIndex].X;
                        int Y = Core.TilesToCheck[CollisionCheckTileIndex].Y;

                        // ushort.MaxValue marks an empty cell.
                        if (TileMap.Map[X, Y].TileID != ushort.MaxValue)
                        {
                            eTileSolidity TileSolidity = TileSet.TileList[TileMap.Map[X, Y].TileID].Solidity;
                            if (TileSolidity == eTileSolidity.Solid)
                            {
                                // Signed distance that moves the box edge just out of the tile on
                                // this axis, against the motion.
                                float LengthOfOneX;

                                if (CollisionStepMovement.X > 0)
                                    LengthOfOneX = -(TempCollisionBox.X2 - X * TileWidth);
                                else
                                    LengthOfOneX = (X + 1) * TileWidth - TempCollisionBox.X1;

                                float LengthOfOneY;

                                if (CollisionStepMovement.Y > 0)
                                    LengthOfOneY = -(TempCollisionBox.Y2 - Y * TileHeight);
                                else
                                    LengthOfOneY = (Y + 1) * TileHeight - TempCollisionBox.Y1;

                                // Overlap expressed as steps of motion; the smaller value is
                                // treated as the axis crossed most recently. For a step of (4, 2)
                                // with overlaps 1 and 3, this gives 0.25 and 1.5, so X is pushed.
                                float TimeToTravelOneXLength = CollisionStepMovement.X == 0
                                    ? float.MaxValue : Math.Abs(LengthOfOneX / CollisionStepMovement.X);
                                float TimeToTravelOneYLength = CollisionStepMovement.Y == 0
                                    ? float.MaxValue : Math.Abs(LengthOfOneY / CollisionStepMovement.Y);

                                // If the neighbour on the side the Y push would exit through is
                                // solid, that face is buried inside the wall. A downward move with
                                // a solid tile above therefore rules out the Y push.
                                if (CollisionStepMovement.X != 0)
                                {
                                    if (CollisionStepMovement.Y > 0)
                                    {
                                        if (Y - 1 >= 0)
                                        {
                                            if(TileMap.Map[X, Y - 1].TileID != ushort.MaxValue)
                                            {
                                                eTileSolidity Solidity = TileSet.TileList[TileMap.Map[X, Y - 1].TileID].Solidity;

                                                if (Solidity == eTileSolidity.Solid)
                                                { 
                                                    TimeToTravelOneYLength = float.MaxValue;
                                                }
                                            }
                                        }
                                    }
                                    else if (CollisionStepMovement.Y < 0)
                                    {
                                        if (Y + 1 < TileMap.Height)
                                        {
                                            if (TileMap.Map[X, Y + 1].TileID != ushort.MaxValue)
                                            {
                                                eTileSolidity Solidity = TileSet.TileList[TileMap.Map[X, Y + 1].TileID].Solidity;

                                                if (Solidity == eTileSolidity.Solid)
                                                {
                                                    TimeToTravelOneYLength = float.MaxValue;
                                                }
                                            }
                                        }
                                    }
                                }

                                // The same for X: moving right, a solid tile to the left rules out
                                // the X push, so a row of adjacent floor tiles does not stop
                                // sideways movement.
                                if (CollisionStepMovement.Y != 0)
                                {
                                    if (CollisionStepMovement.X > 0)
                                    {
                                        if (X - 1 >= 0)
                                        {
                                            if (TileMap.Map[X - 1, Y].TileID != ushort.MaxValue)
                                            {
                                                eTileSolidity Solidity = TileSet.TileList[TileMap.Map[X - 1, Y].TileID].Solidity;

                                                if (Solidity == eTileSolidity.Solid)
                                                {
                                                    TimeToTravelOneXLength = float.MaxValue;
                                                }
                                            }
                                        }
                                    }
                                    else if (CollisionStepMovement.X < 0)
                                    {
                                        if (X + 1 < TileMap.Width)
                                        {
                                            if (TileMap.Map[X + 1, Y].TileID != ushort.MaxValue)
                                            {
                                                eTileSolidity Solidity = TileSet.TileList[TileMap.Map[X + 1, Y].TileID].Solidity;

                                                if (Solidity == eTileSolidity.Solid)
                                                {
                                                    TimeToTravelOneXLength = float.MaxValue;
                                                }
                                            }
                                        }
                                    }
                                }

                                // If both axes are ruled out, both times are float.MaxValue and Y
                                // is pushed. The extra 0.1 leaves the box clear of the tile.
                                if (TimeToTravelOneXLength < TimeToTravelOneYLength)
                                {
                                    Location.X += (LengthOfOneX + ((CollisionStepMovement.X > 0) ? -0.1f : 0.1f));
                                }
                                else
                                {
                                    Location.Y += (LengthOfOneY + ((CollisionStepMovement.Y > 0) ? -0.1f : 0.1f));
                                }

                                // Rescans from the new position.
                                Done = false;
                                break;
                            }
                            else if (TileSolidity == eTileSolidity.OneWayTop &&
                                CollisionStepMovement.Y > 0 &&
                                Y == BottomTile &&
                                !(TempCollisionBox.Y2 - CollisionStepMovement.Y > Y * TileHeight))
                            {
                                // One-way tops stop only downward motion, only on the bottom row,
                                // and only if the box bottom was at or above the tile top before
                                // this step. X is traced back to where the bottom crossed the top:
                                // with a top at 320, Y2 at 323 and a step of (2, 5), it is
                                // Location.X − 0.4 × 3 = Location.X − 1.2.
                                float PlatformCollisionX = Location.X - CollisionStepMovement.X / CollisionStepMovement.Y *
                                        (TempCollisionBox.Y2 - Y * TileHeight);

                                // Lands only if the box overlaps the tile horizontally at that X,
                                // placing the bottom 0.1 above the top.
                                if (PlatformCollisionX + CollisionBox.X1 < (X + 1) * TileWidth &&
                                    PlatformCollisionX + CollisionBox.X2 > X * TileWidth)
                                {
                                    Location.Y = Y * TileHeight - CollisionBox.Y2 - 0.1f;
                                    Done = false;
                                }
                                // Breaks either way; if it did not land, Done stays true and the
                                // remaining tiles in the list go unchecked.
                                break;
                            }
                        }
                    }

                    // Refreshes the world box for the next pass.
                    TempCollisionBox.Set(ref CollisionBox, ref Location);
                }
            }

            if (ParentCollection.CollideWithObjectTypes != null)
            {
                foreach (Type Type in ParentCollection.CollideWithObjectTypes)
                {
                    // this is passed by reference, so any change the check makes reaches this
                    // instance.
                    Core.GameObjects.GameObjectCollections[Type].CollisionCheckOnLayer(ref this,
                        ObjectIndex, LayerIndex);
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
        /// Records the start position, updates, and splits the movement into steps: a move of (12,
        /// 0) with 4 steps gives (3, 0) per step. A pending Teleport zeroes the move instead.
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

            CollisionStepMovement = Location != OldLocation 
                ? (Location - OldLocation) / Core.NumberOfCollisionSteps 
                : Vector2.Zero;
        }

        public void Internal_Draw()
        {
            // Display.LocalLocation is shared, so it is set to this shark's Location right before
            // its sprite is drawn.
            Display.LocalLocation = Location;
            Draw();
        }

        public void Internal_Collide<T>(ref T GameObject, int ObjectIndex) where T : struct, IGameObject<T>
        {
            Collide(ref GameObject, ObjectIndex);
        }

        #endregion
    }
}
