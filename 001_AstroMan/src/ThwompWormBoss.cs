/*
 * Drives a worm-shaped boss that appears from one of ten fixed holes in the tile map and either
 * slides across the arena horizontally or extends vertically, then waits and retracts. Assigning
 * CurrentAction runs ChangeCurrentAction, which performs each state's entry work; entering Wait
 * picks the next hole, orientation and delay, and sets Teleport. Update advances the current state
 * each frame, drops bullets when the trailing end crosses three fixed columns, plays the death
 * animation, and rebuilds the bounding and collision boxes. Collide counts only player bullets
 * near the head. The interface methods plug the struct into the engine's collection cycle: record
 * OldLocation, Update, split the movement into collision steps, rewind and replay them, and
 * resolve tile overlaps.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Quail2D;

namespace AstroMan
{
    /// <summary>
    /// A value type, so each copy holds its own state; collision checks pass it by ref (ref this)
    /// so the stored instance is the one changed.
    /// </summary>
    public struct ThwompWormBoss : IGameObject<ThwompWormBoss>
    {
        /// <summary>
        /// Shared by every instance and read by HeadSprite.Init in Initialize and by the segment
        /// sprites in Draw, so it must be assigned before the boss is added.
        /// </summary>
        public static cSpriteSheet ThwompWormSheet;

        /// <summary>
        /// Head sprite; its Origin offset places it relative to Location, and every body segment
        /// drawn in Draw copies its rotation, scale, tint, flip and effect.
        /// </summary>
        private cSprite HeadSprite;

        private eThwompWormAction fCurrentAction;
        /// <summary>
        /// Writing goes through ChangeCurrentAction, so entry work runs on every assignment, even
        /// when the new value equals the current one; writing fCurrentAction directly would skip
        /// it.
        /// </summary>
        private eThwompWormAction CurrentAction
        {
            get { return fCurrentAction; }
            set { ChangeCurrentAction(value); }
        }

        /// <summary>
        /// Pixels per second, used both for the horizontal slide and for vertical extension.
        /// </summary>
        private const float ThwompSpeed = 480f;
        /// <summary>
        /// Retract speed ramps from 0 up to this many pixels per second over
        /// MaximumRetractSpeedLength seconds.
        /// </summary>
        private const float MaximumRetractSpeed = 288f;
        private const float MaximumRetractSpeedLength = 1f;
        /// <summary>
        /// Vertical starting length and the floor at which retraction stops.
        /// </summary>
        private const float MinimumExtent = 160f;
        /// <summary>
        /// Wait delay on Normal difficulty; other difficulties use 2 seconds, and the last two
        /// holes of each six-hole cycle use none.
        /// </summary>
        private const float MinimumThwompDelay = 0.25f;
        private const float ThwompRange = 2560f;
        /// <summary>
        /// Seconds to hold at full vertical extension before retracting.
        /// </summary>
        private const float WaitForItLength = 0.25f;

        /// <summary>
        /// Length of the worm from Location along its axis: fixed at 1010 for horizontal passes,
        /// growing from MinimumExtent for vertical ones.
        /// </summary>
        public float Extent;
        private float RetractSpeedTime;
        private float WaitForItTime;
        /// <summary>
        /// Counts down while waiting; the attack starts once it reaches zero or below.
        /// </summary>
        private float ThwompDelay;
        /// <summary>
        /// Cycles 0 to 5; values 0 to 2 at Wait entry give a horizontal pass, 3 to 5 a vertical
        /// one.
        /// </summary>
        private int HoleCounter;
        /// <summary>
        /// Each flag lets its bullet marker fire only once per pass; all three are cleared on Wait
        /// entry.
        /// </summary>
        private bool BulletDropped1;
        private bool BulletDropped2;
        private bool BulletDropped3;

        public bool Horizontal;
        /// <summary>
        /// Horizontal and Flipped: moves toward -x (holes 4 to 6); vertical and Flipped: extends
        /// toward +y from the top holes 7 and 8.
        /// </summary>
        public bool Flipped;

        /// <summary>
        /// 50 on Normal difficulty, 30 otherwise; each accepted hit removes one.
        /// </summary>
        private int HitPoints;
        /// <summary>
        /// Seconds of hit flash left; doubled on death, where it also times the spin and shrink
        /// before the explosions.
        /// </summary>
        private float FlashTime;
        /// <summary>
        /// Counted in Update calls; set to 2 on a hit, and hits are ignored until it is back to 0.
        /// </summary>
        private int InvulnerabilityFrameCounter;
        private bool Die;

        /// <summary>
        /// 1 to 10, indexing the location table in ChangeCurrentAction; it starts at the struct
        /// default 0, which matches no case.
        /// </summary>
        private int Hole;

        /// <summary>
        /// Called from Internal_Initialize after Layer is set, which matters because entering Wait
        /// reads Layer.TileMap to place the worm.
        /// </summary>
        private void Initialize()
        {
            HeadSprite.Init(ThwompWormSheet, 0, 0, 1);

            CurrentAction = eThwompWormAction.Wait;

            HitPoints = Main.PlayerStats.GameDifficulty == eGameDifficulty.Normal ? 50 : 30;
        }

        /// <summary>
        /// Per-frame step: invulnerability and flash timers first, then the death path, which
        /// returns early, then the state machine, then the head offset and boxes.
        /// </summary>
        private void Update()
        {
            InvulnerabilityFrameCounter = InvulnerabilityFrameCounter > 0 ? InvulnerabilityFrameCounter - 1 : 0;

            // While dying, this block ends in a return, so movement and box updates stop for the
            // whole death animation.
            if (FlashTime > 0)
            {
                FlashTime -= Core.TimeElapsed;
                if (FlashTime <= 0)
                {
                    FlashTime = 0;
                    if (Die)
                    {
                        // At the end of the death flash: one explosion at the head's offset and
                        // ten along the body at the same spacing Draw uses (150 plus 90 per
                        // segment), then removal and the end of the fight for player 0.
                        Main.EnemyExplode(Location + HeadSprite.SpriteTransform.Origin);
                        for (int i = 0; i < 10; i++)
                            Main.EnemyExplode(Location + new Vector2(Horizontal ? (150 + i * 90) * (Flipped ? 1 : -1) : 0, Horizontal ? 0 : (Extent - 150 - i * 90) * (Flipped ? 1 : -1)));

                        Destroy = true;

                        Main.PlayerCollection.GameObjectsList[0].EndBossFight();
                    }
                }
                if (Die)
                {
                    // Spin speed grows as FlashTime falls, reaching 720 per second of rotation at
                    // FlashTime 0, while both scales shrink by 2 per second.
                    HeadSprite.SpriteTransform.Rotation += 720.0f * (1.0f - FlashTime / 0.4f) * Core.TimeElapsed;
                    HeadSprite.SpriteTransform.ScaleX -= 2 * Core.TimeElapsed;
                    HeadSprite.SpriteTransform.ScaleY -= 2 * Core.TimeElapsed;
                    return;
                }
            }

            // The delay is tested before it is decremented, so a delay of 0 set on Wait entry
            // starts the attack on the next Update.
            if (CurrentAction == eThwompWormAction.Wait && ThwompDelay <= 0)
                CurrentAction = eThwompWormAction.Thwomp;
            // Decremented in every state; only its value during Wait matters, since each Wait
            // entry sets it again.
            ThwompDelay -= Core.TimeElapsed;
            
            if (CurrentAction == eThwompWormAction.Thwomp)
            {
                // Markers sit at the centres of tile columns 560, 569 and 578; for example, with
                // 32-pixel tiles "right" would be 560*32+16 = 17936, the smallest of the three x
                // values.
                const int quarter = 560;
                int w = Layer.TileMap.TileSet.TileWidth;
                int h = Layer.TileMap.TileSet.TileHeight;

                if (Horizontal)
                {
                    float right = quarter * w + w / 2;
                    float center = (quarter + 9) * w + w / 2;
                    float left = (quarter + 18) * w + w / 2;

                    float oldX = Location.X;
                    Location.X += (Flipped ? -1 : 1) * ThwompSpeed * Core.TimeElapsed;

                    // The trailing end is Location.X - Extent, or + Extent when Flipped. A marker
                    // fires when the sign of (trail - marker) differs before and after this
                    // frame's move; landing exactly on it (sign 0) also counts. The flag keeps it
                    // from firing twice.
                    if (!BulletDropped1)
                        if (Math.Sign(oldX + (Flipped ? Extent : -Extent) - right) != Math.Sign(Location.X + (Flipped ? Extent : -Extent) - right))
                        {
                            BulletDropped1 = true;
                            ThwompWormBossBullet bullet = new ThwompWormBossBullet() { Location = new Vector2(right, Location.Y) };
                            Core.GameObjects.AddGameObject<ThwompWormBossBullet>(ref bullet, Layer);
                        }
                    if (!BulletDropped2)
                        if (Math.Sign(oldX + (Flipped ? Extent : -Extent) - center) != Math.Sign(Location.X + (Flipped ? Extent : -Extent) - center))
                        {
                            BulletDropped2 = true;
                            ThwompWormBossBullet bullet = new ThwompWormBossBullet() { Location = new Vector2(center, Location.Y) };
                            Core.GameObjects.AddGameObject<ThwompWormBossBullet>(ref bullet, Layer);
                        }
                    if (!BulletDropped3)
                        if (Math.Sign(oldX + (Flipped ? Extent : -Extent) - left) != Math.Sign(Location.X + (Flipped ? Extent : -Extent) - left))
                        {
                            BulletDropped3 = true;
                            ThwompWormBossBullet bullet = new ThwompWormBossBullet() { Location = new Vector2(left, Location.Y) };
                            Core.GameObjects.AddGameObject<ThwompWormBossBullet>(ref bullet, Layer);
                        }

                    // && binds tighter than ||: a Flipped worm is done when its trail passes left
                    // of column 554, an unflipped one when its trail passes right of column 588.
                    if (Flipped && Location.X + Extent < (quarter - 6) * w || !Flipped && Location.X - Extent > (quarter + 28) * w)
                    {
                        // A low-energy player gets a powerup just beyond the side the worm left
                        // through, 23 pixels outside column 556 or 586.
                        if (Main.PlayerStats.Energy < 10)
                            Main.DropPowerup(new Vector2(Flipped ? (quarter - 4) * w - 23 : (quarter + 26) * w + 23, Location.Y), true, true);

                        // Entering Wait relocates the worm to a new hole at once, so no retract
                        // phase follows a horizontal pass.
                        CurrentAction = eThwompWormAction.Wait;
                    }
                }
                else
                {
                    // The next length is computed first and only applied if the tip stays within
                    // the limit; otherwise Extent keeps its last value and the hold begins. The
                    // tip is checked against row 147 going down and row 148 going up.
                    float increase = Extent + ThwompSpeed * Core.TimeElapsed;
                    if (Flipped && Location.Y + increase > 147 * h || !Flipped && Location.Y - increase < 148 * h)
                        CurrentAction = eThwompWormAction.WaitForIt;
                    else
                        Extent = increase;
                }
            }
            else if (CurrentAction == eThwompWormAction.WaitForIt)
            {
                WaitForItTime += Core.TimeElapsed;
                if (WaitForItTime >= WaitForItLength)
                    CurrentAction = eThwompWormAction.Retract;
            }
            else if (CurrentAction == eThwompWormAction.Retract)
            {
                RetractSpeedTime += Core.TimeElapsed;
                // Speed is 288 * min(t / 1, 1); for example, 0.5 s into the retract it moves at
                // 144 pixels per second, and from 1 s on at 288.
                Extent -= MaximumRetractSpeed * Math.Min(RetractSpeedTime / MaximumRetractSpeedLength, 1) * Core.TimeElapsed;
                if (Extent <= MinimumExtent)
                {
                    // Clamped so Extent never drops below the vertical start length before Wait
                    // moves the worm.
                    Extent = MinimumExtent;
                    CurrentAction = eThwompWormAction.Wait;
                }
            }

            // Head offset from Location: mirrored by Flipped, and in vertical mode it follows
            // Extent, 60 short of it. Death explosions reuse this Origin as the head position.
            if (Horizontal)
                HeadSprite.SpriteTransform.Origin = new Vector2(Flipped ? 60 : -60, 0);
            else
                HeadSprite.SpriteTransform.Origin = new Vector2(0, Flipped ? Extent - 60 : -Extent + 60);
            HeadSprite.Update();

            // Boxes are local to Location and run from it to Extent along the trailing side; the
            // bounding box is 200 wide across the axis and the collision box 80.
            if (Horizontal)
            {
                BoundingBox = Flipped ? new BoundingBox2D(0, -100, Extent, 100) : new BoundingBox2D(-Extent, -100, 0, 100);
                CollisionBox = new BoundingBox2D(BoundingBox.X1, -40, BoundingBox.X2, 40);
            }
            else
            {
                BoundingBox = Flipped ? new BoundingBox2D(-100, 0, 100, Extent) : new BoundingBox2D(-100, -Extent, 100, 0);
                CollisionBox = new BoundingBox2D(-40, BoundingBox.Y1, 40, BoundingBox.Y2);
            }
        }

        /// <summary>
        /// Runs the entry work for NewAction and only then stores it; none of the entry code reads
        /// fCurrentAction.
        /// </summary>
        private void ChangeCurrentAction(eThwompWormAction NewAction)
        {
            switch (NewAction)
            {
                case eThwompWormAction.Wait:
                    bool oldHorizontal = Horizontal;
                    bool oldFlipped = Flipped;
                    int oldHole = Hole;

                    // Orientation comes from HoleCounter before it is incremented below.
                    Horizontal = HoleCounter < 3;
                    Flipped = Core.RandomChance(50);

                    // Two horizontal passes in a row always come from opposite sides; the first
                    // horizontal pass after vertical ones has a random side.
                    if (Horizontal && oldHorizontal && Flipped == oldFlipped)
                        Flipped = !Flipped;

                    // Rerolls until the hole differs from the last one. Next(3) yields 0 to 2,
                    // giving holes 1 to 3 or 4 to 6; Next(2) gives 7 to 8 or 9 to 10. Since
                    // oldHole equals Hole at this point, it always runs at least once.
                    while (Hole == oldHole)
                        if (Horizontal)
                        {
                            Hole = (Flipped ? 4 : 1) + Core.RandomNumberGenerator.Next(3);
                        }
                        else
                        {
                            Hole = (Flipped ? 7 : 9) + Core.RandomNumberGenerator.Next(2);
                        }

                    // Horizontal passes use a fixed length of 1010; vertical ones start short and
                    // grow in Thwomp.
                    Extent = Horizontal ? 1010 : MinimumExtent;

                    int width = Layer.TileMap.TileSet.TileWidth;
                    int height = Layer.TileMap.TileSet.TileHeight;
                    // Holes 1 to 3 sit on column 551 and 4 to 6 on column 591, at the middle of
                    // rows 140, 145 and 150. Holes 7 and 8 are at the top edge of row 131 and 9
                    // and 10 at row 159, centred on their columns.
                    switch (Hole)
                    {
                        case 1:
                            Location = new Vector2(551 * width, 140 * height + height / 2);
                            break;
                        case 2:
                            Location = new Vector2(551 * width, 145 * height + height / 2);
                            break;
                        case 3:
                            Location = new Vector2(551 * width, 150 * height + height / 2);
                            break;
                        case 4:
                            Location = new Vector2(591 * width, 140 * height + height / 2);
                            break;
                        case 5:
                            Location = new Vector2(591 * width, 145 * height + height / 2);
                            break;
                        case 6:
                            Location = new Vector2(591 * width, 150 * height + height / 2);
                            break;
                        case 7:
                            Location = new Vector2(565 * width + width / 2, 131 * height);
                            break;
                        case 8:
                            Location = new Vector2(573 * width + width / 2, 131 * height);
                            break;
                        case 9:
                            Location = new Vector2(566 * width + width / 2, 159 * height);
                            break;
                        case 10:
                            Location = new Vector2(572 * width + width / 2, 159 * height);
                            break;
                    }
                    BulletDropped1 = false;
                    BulletDropped2 = false;
                    BulletDropped3 = false;

                    // Nested conditional using the pre-increment counter: values 4 and 5 attack on
                    // the next frame; otherwise 0.25 s on Normal difficulty and 2 s on others.
                    ThwompDelay = HoleCounter > 3 ? 0 : Main.PlayerStats.GameDifficulty == eGameDifficulty.Normal ? MinimumThwompDelay : 2f;

                    // Makes Internal_UpdateWithCollisions treat the move as a jump: OldLocation
                    // snaps to the new spot, so no collision sweep runs from the old hole.
                    Teleport = true;

                    if (++HoleCounter == 6)
                        HoleCounter = 0;

                    // Horizontal passes turn the head 90 in rotation; VertFlip mirrors it for the
                    // Flipped direction, and segments copy both.
                    HeadSprite.SpriteTransform.Rotation = Horizontal ? 90 : 0;
                    HeadSprite.VertFlip = Flipped;

                    break;
                case eThwompWormAction.Thwomp:
                    Main.SoundEffects.Play(Main.SoundEffects.ThwompWormThwomp);
                    break;
                case eThwompWormAction.WaitForIt:
                    // Hold and retract timers restart from zero on entry, so each phase times
                    // itself.
                    WaitForItTime = 0;
                    break;
                case eThwompWormAction.Retract:
                    RetractSpeedTime = 0;
                    Main.SoundEffects.Play(Main.SoundEffects.ThwompWormWall);
                    break;
            }
            fCurrentAction = NewAction;
        }

        /// <summary>
        /// Only PlayerBullet hits count, and nothing counts once dying. The bullet is read from
        /// Main.PlayerBulletCollection by ObjectIndex, not from the GameObject argument.
        /// </summary>
        private void Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            if (Die)
                return;

            if (typeof(U) == typeof(PlayerBullet))
                if (!Horizontal && Math.Abs(Main.PlayerBulletCollection.GameObjectsList[ObjectIndex].Location.Y - (Location.Y + (Flipped ? Extent : -Extent))) < 100
                    || Horizontal && Math.Abs(Main.PlayerBulletCollection.GameObjectsList[ObjectIndex].Location.X - Location.X) < 50)
                    if (InvulnerabilityFrameCounter == 0)
                    {
                        InvulnerabilityFrameCounter = 2;

                        FlashTime = Main.EnemyFlashLength;

                        // Death triggers at exactly zero; the Die check at the top stops any
                        // further decrement.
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

        #region Draw
        /// <summary>
        /// Nothing is drawn while waiting, so the worm is hidden between passes and during the
        /// delay.
        /// </summary>
        private void Draw()
        {
            if (CurrentAction == eThwompWormAction.Wait)
                return;

            // The alpha of white pulses while flashing. Death uses |sin(FlashTime/0.4·π/2 + π/2)|,
            // which is 0 at FlashTime 0.4 and 1 at 0; a hit uses |sin(FlashTime/0.2·π)|·0.75, for
            // example 0.75 at FlashTime 0.1.
            HeadSprite.TintColor = FlashTime > 0 ? new Color(1, 1, 1, Die ? (float)Math.Abs(Math.Sin(FlashTime / 0.4f * Math.PI / 2 + Math.PI / 2)) : (float)Math.Abs(Math.Sin(FlashTime / 0.2f * Math.PI)) * 0.75f) : Color.White;
            HeadSprite.CustomEffect = FlashTime > 0 ? Main.FlashEffect : null;
            HeadSprite.Draw();

            // Ten segments 150 to 960 pixels from Location. The last Init argument is 1 for the
            // head, 2 for body segments and 4 for the last one, which also has its flip reversed.
            if (Horizontal)
                for (int i = 0; i < 10; i++)
                {
                    float dist = 150 + i * 90;
                    // A 7-pixel wave across the axis; each segment is 90/50 = 1.8 radians behind
                    // the previous one, and the wave moves at 4 radians per second.
                    float yOffset = (float)Math.Sin((dist - 150f) / 50f + Core.DrawTime.TotalGameTime.TotalSeconds * 4) * 7;
                    cSprite sprite = new cSprite();
                    sprite.Init(ThwompWormSheet, Flipped ? dist : -dist, yOffset, i == 9 ? 4 : 2);
                    sprite.VertFlip = i == 9 ? !HeadSprite.VertFlip : HeadSprite.VertFlip;
                    sprite.SpriteTransform.Rotation = HeadSprite.SpriteTransform.Rotation;
                    sprite.SpriteTransform.Scale = HeadSprite.SpriteTransform.Scale;
                    sprite.TintColor = HeadSprite.TintColor;
                    sprite.CustomEffect = HeadSprite.CustomEffect;
                    // All segments share total game time, so their animation stays in step even
                    // though new sprites are built every frame.
                    sprite.ForceAnimationTime((float)Core.DrawTime.TotalGameTime.TotalSeconds);
                    sprite.Draw();
                }
            else
                for (float dist = Extent - 150; dist > -45; dist -= 90)
                {
                    float yOffset = (float)Math.Sin((Extent - 150 - dist) / 50f + Core.DrawTime.TotalGameTime.TotalSeconds * 4) * 7;
                    cSprite sprite = new cSprite();
                    // Inside this branch Horizontal is false, so x takes the wave offset and y is
                    // ±dist by Flipped.
                    sprite.Init(ThwompWormSheet, Horizontal ? Flipped ? -dist : dist : yOffset, !Horizontal ? Flipped ? dist : -dist : yOffset, 2);
                    sprite.VertFlip = HeadSprite.VertFlip;
                    sprite.SpriteTransform.Rotation = HeadSprite.SpriteTransform.Rotation;
                    sprite.SpriteTransform.Scale = HeadSprite.SpriteTransform.Scale;
                    sprite.TintColor = HeadSprite.TintColor;
                    sprite.CustomEffect = HeadSprite.CustomEffect;
                    sprite.ForceAnimationTime((float)Core.DrawTime.TotalGameTime.TotalSeconds);
                    sprite.Draw();
                }
        }
        #endregion

        #region Interface Methods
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
        /// Layer must be set before Initialize, which places the worm through ChangeCurrentAction;
        /// OldLocation is set afterwards so it matches the chosen hole.
        /// </summary>
        public void Internal_Initialize(cGameObjectCollection<ThwompWormBoss> ParentCollection, cLayer Layer)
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

        public void Internal_PrepareForCollision()
        {
            // Rewinds to the frame-start position so the collision pass can replay the move in
            // CollisionStepMovement increments.
            Location = OldLocation;
        }

        public void Internal_DoCollisionStepMovement()
        {
            Location += CollisionStepMovement;
        }

        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            // Converts the local collision box into world space at the current Location.
            BoundingBox2D CollisionBox = new BoundingBox2D(ref this.CollisionBox, ref this.Location);

            #region CollideWithTileMap
            // Tile resolution runs only if the collection enables it, the layer has a map, and the
            // worm moved this step.
            if (ParentCollection.CollideWithTileMap && Layer.TileMap != null && Location != OldLocation)
            {
                cTileMap tileMap = Layer.TileMap;
                cTileSet tileSet = tileMap.TileSet;
                int tileWidth = tileSet.TileWidth;
                int tileHeight = tileSet.TileHeight;
                bool done = false;
                // Repeats until a full pass finds no tile to push out of; each push rebuilds the
                // world box at the bottom of the loop.
                while (!done)
                {
                    #region Determine Tile Map Rectangle
                    // Tile rectangle covered by the box, clamped to the map; if it is empty (for
                    // example, the box lies wholly off the map) checking ends.
                    int tileMapRectangleLeft = (int)CollisionBox.X1 / tileWidth;
                    int tileMapRectangleUpper = (int)CollisionBox.Y1 / tileHeight;
                    int tileMapRectangleRight = (int)CollisionBox.X2 / tileWidth;
                    int tileMapRectangleLower = (int)CollisionBox.Y2 / tileHeight;

                    if (tileMapRectangleLeft < 0)
                        tileMapRectangleLeft = 0;
                    if (tileMapRectangleUpper < 0)
                        tileMapRectangleUpper = 0;
                    if (tileMapRectangleRight >= tileMap.Width)
                        tileMapRectangleRight = tileMap.Width - 1;
                    if (tileMapRectangleLower >= tileMap.Height)
                        tileMapRectangleLower = tileMap.Height - 1;
                    if (tileMapRectangleLeft > tileMapRectangleRight || tileMapRectangleUpper > tileMapRectangleLower) break;
                    #endregion

                    #region Determine Tiles To Check
                    // Sized for one column plus one row. Only leading edges are listed: the column
                    // on the side moved toward, and the row moved toward minus its corner tile
                    // when a column was already added. For example, moving right and down over
                    // columns 3 to 5 and rows 7 to 8 gives (5,7), (5,8), (3,8) and (4,8).
                    int numberOfTilesToCheck = tileMapRectangleLower - tileMapRectangleUpper + 1 + tileMapRectangleRight - tileMapRectangleLeft + 1;
                    if (Core.TilesToCheck.Length < numberOfTilesToCheck)
                        Core.TilesToCheck = new Point[numberOfTilesToCheck];

                    int numberOfTilesToCheckPointer = 0;

                    // Add right edge
                    if (CollisionStepMovement.X > 0)
                        for (int y = tileMapRectangleUpper; y <= tileMapRectangleLower; y++)
                            Core.TilesToCheck[numberOfTilesToCheckPointer++] = new Point(tileMapRectangleRight, y);
                    // Add left edge
                    else if (CollisionStepMovement.X < 0)
                        for (int y = tileMapRectangleUpper; y <= tileMapRectangleLower; y++)
                            Core.TilesToCheck[numberOfTilesToCheckPointer++] = new Point(tileMapRectangleLeft, y);
                    // Add bottom edge
                    if (CollisionStepMovement.Y > 0)
                        for (int x = CollisionStepMovement.X >= 0 ? tileMapRectangleLeft : tileMapRectangleLeft + 1; x <= (CollisionStepMovement.X <= 0 ? tileMapRectangleRight : tileMapRectangleRight - 1); x++)
                            Core.TilesToCheck[numberOfTilesToCheckPointer++] = new Point(x, tileMapRectangleLower);
                    // Add top edge
                    else if (CollisionStepMovement.Y < 0)
                        for (int x = CollisionStepMovement.X >= 0 ? tileMapRectangleLeft : tileMapRectangleLeft + 1; x <= (CollisionStepMovement.X <= 0 ? tileMapRectangleRight : tileMapRectangleRight - 1); x++)
                            Core.TilesToCheck[numberOfTilesToCheckPointer++] = new Point(x, tileMapRectangleUpper);
                    #endregion

                    #region Check Collisions With Tiles
                    done = true;
                    for (int i = 0; i < numberOfTilesToCheckPointer && done != false; i++)
                    {
                        int tileX = Core.TilesToCheck[i].X;
                        int tileY = Core.TilesToCheck[i].Y;
                        // ushort.MaxValue marks an empty cell, which is skipped.
                        if (tileMap.Map[tileX, tileY].TileID != ushort.MaxValue)
                        {
                            eTileSolidity tileSolidity = tileSet.TileList[tileMap.Map[tileX, tileY].TileID].Solidity;
                            // Solid
                            if (tileSolidity == eTileSolidity.Solid)
                            {
                                // Determine distance
                                float distanceX;
                                // Signed overlap depth to the tile's near face on each axis, using
                                // the direction of this step.
                                if (CollisionStepMovement.X > 0)
                                    distanceX = -(CollisionBox.X2 - tileX * tileWidth);
                                else
                                    distanceX = (tileX + 1) * tileWidth - CollisionBox.X1;

                                float distanceY;
                                if (CollisionStepMovement.Y > 0)
                                    distanceY = -(CollisionBox.Y2 - tileY * tileHeight);
                                else
                                    distanceY = (tileY + 1) * tileHeight - CollisionBox.Y1;

                                // Determine time
                                float timeX;
                                // Converts each depth into how far back along the step contact
                                // happened; the axis with the smaller time is resolved, and a
                                // zero-motion axis can never win.
                                if (CollisionStepMovement.X == 0)
                                    timeX = float.MaxValue;
                                else
                                    timeX = Math.Abs(distanceX / CollisionStepMovement.X);

                                float timeY;
                                if (CollisionStepMovement.Y == 0)
                                    timeY = float.MaxValue;
                                else
                                    timeY = Math.Abs(distanceY / CollisionStepMovement.Y);

                                // Determine if tile has a solid tile above / below, put time to infinity if so
                                if (CollisionStepMovement.X != 0)
                                    if (CollisionStepMovement.Y > 0)
                                    {
                                        if (tileY - 1 >= 0 && tileMap.Map[tileX, tileY - 1].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity otherTileSolidity = tileSet.TileList[tileMap.Map[tileX, tileY - 1].TileID].Solidity;
                                            if (otherTileSolidity == eTileSolidity.Solid)
                                                timeY = float.MaxValue;
                                        }
                                    }
                                    else if (CollisionStepMovement.Y < 0)
                                    {
                                        if (tileY + 1 < tileMap.Height && tileMap.Map[tileX, tileY + 1].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity otherTileSolidity = tileSet.TileList[tileMap.Map[tileX, tileY + 1].TileID].Solidity;
                                            if (otherTileSolidity == eTileSolidity.Solid)
                                                timeY = float.MaxValue;
                                        }
                                    }
                                // Determine if tile has a solid tile to left/right, put time to infinity if so
                                if (CollisionStepMovement.Y != 0)
                                    if (CollisionStepMovement.X > 0)
                                    {
                                        if (tileX - 1 >= 0 && tileMap.Map[tileX - 1, tileY].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity otherTileSolidity = tileSet.TileList[tileMap.Map[tileX - 1, tileY].TileID].Solidity;
                                            if (otherTileSolidity == eTileSolidity.Solid)
                                                timeX = float.MaxValue;
                                        }
                                    }
                                    else if (CollisionStepMovement.X < 0)
                                    {
                                        if (tileX + 1 < tileMap.Width && tileMap.Map[tileX + 1, tileY].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity otherTileSolidity = tileSet.TileList[tileMap.Map[tileX + 1, tileY].TileID].Solidity;
                                            if (otherTileSolidity == eTileSolidity.Solid)
                                                timeX = float.MaxValue;
                                        }
                                    }

                                // Move to tile
                                if (timeX < timeY)
                                    Location.X += distanceX + (CollisionStepMovement.X > 0 ? -0.1f : 0.1f);
                                else
                                    Location.Y += distanceY + (CollisionStepMovement.Y > 0 ? -0.1f : 0.1f);

                                done = false;
                                break;
                            }
                            else if (tileSolidity == eTileSolidity.OneWayTop)
                                if (CollisionStepMovement.Y > 0 && tileY == tileMapRectangleLower && CollisionBox.Y2 - CollisionStepMovement.Y <= tileY * tileHeight)
                                {
                                    // Backs X up along the step to where the bottom crossed the
                                    // tile top, so a landing counts only if the box overlapped the
                                    // tile at that moment.
                                    float adjustedLocationX = Location.X - CollisionStepMovement.X / CollisionStepMovement.Y * (CollisionBox.Y2 - tileY * tileHeight);
                                    if (adjustedLocationX + this.CollisionBox.X1 < (tileX + 1) * tileWidth && adjustedLocationX + this.CollisionBox.X2 > tileX * tileWidth)
                                    {
                                        Location.Y = tileY * tileHeight - this.CollisionBox.Y2 - 0.1f;
                                        done = false;
                                    }
                                }
                        }
                    }
                    #endregion

                    CollisionBox.Set(ref this.CollisionBox, ref this.Location);
                }
            }
            #endregion

            #region CollidesWithObjectTypes
            // Each listed type's collection checks its objects against this one on the same layer,
            // which may call back into Internal_Collide.
            if (ParentCollection.CollideWithObjectTypes != null)
                foreach (Type type in ParentCollection.CollideWithObjectTypes)
                    Core.GameObjects.GameObjectCollections[type].CollisionCheckOnLayer(ref this, ObjectIndex, LayerIndex);
            #endregion
        }

        public void Internal_Update()
        {
            // Plain update with no collision bookkeeping; Internal_UpdateWithCollisions is the
            // path that sets up stepping.
            Update();
        }

        public void Internal_LateUpdate()
        {
        }

        public void Internal_UpdateWithCollisions()
        {
            OldLocation = Location;
            // OldLocation is taken before Update so the move can be split afterwards.
            Update();

            // After a hole change, the start point becomes the new spot, so the step movement
            // below is zero.
            if (Teleport)
            {
                Teleport = false;
                OldLocation = Location;
            }

            // Per-step displacement; for example, a 48-pixel move with 4 collision steps gives 12
            // pixels per step.
            CollisionStepMovement = Location != OldLocation ? (Location - OldLocation) / Core.NumberOfCollisionSteps : Vector2.Zero;
        }

        public void Internal_Draw()
        {
            // Sets the drawing origin so sprite positions in Draw are relative to Location.
            Display.LocalLocation = Location;
            Draw();
        }

        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            Collide<U>(ref GameObject, ObjectIndex);
        }
        #endregion

        #region Object Variables

        private int PrevObjectIndex;

        private Vector2 OldLocation;
        /// <summary>
        /// Set in Internal_UpdateWithCollisions and added once per collision step.
        /// </summary>
        public Vector2 CollisionStepMovement;

        private cGameObjectCollection<ThwompWormBoss> ParentCollection;

        /// <summary>
        /// Set once the death explosions are spawned.
        /// </summary>
        public bool Destroy;
        public bool Teleport;

        public cLayer Layer;

        public Vector2 Location;

        /// <summary>
        /// Both boxes are local to Location and are rebuilt every Update.
        /// </summary>
        public BoundingBox2D BoundingBox;
        public BoundingBox2D CollisionBox;

        #endregion
    }
}
