/*
 * An enemy that bobs up and down between tile rows, reversing when the row ahead is solid. With a
 * Type above zero it also drifts sideways toward the player's side and stops at solid columns.
 * Each reversal runs a two-stage turn through the CurrentAction setter: the direction of travel
 * flips at once, and the sprite's facing flips when the first turn animation ends.
 * AnimationSequenceEnded chains the stages back to Float. Type 1 also fires a pair of
 * RedEnergyBullets at each reversal. After two PlayerBullet hits it spins and shrinks until its
 * flash ends, then explodes, drops a powerup and is destroyed.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Quail2D;
using System;

namespace AstroMan
{
    public struct Swooper : IGameObject<Swooper>
    {
        /// <summary>
        /// Base speeds per second; Update scales both by one minus the difficulty's integer value
        /// over 8, so difficulty 2 gives 210 and 135.
        /// </summary>
        const float FloatSpeed = 280;
        const float ChaseSpeed = 180;
        /// <summary>
        /// Shared sheet that Initialize assigns to each instance's sprite, so it must be set before
        /// any Swooper is added.
        /// </summary>
        public static cSpriteSheet SwooperSheet;
        cSprite Sprite;

        /// <summary>
        /// Backing field; assigning CurrentAction goes through ChangeCurrentAction, which starts
        /// the matching animation and may flip MovingDown or FacingDown.
        /// </summary>
        eSwooperAction fCurrentAction;
        public eSwooperAction CurrentAction { get { return fCurrentAction; } set { ChangeCurrentAction(value); } }

        /// <summary>
        /// FacingDown and Type are read by Initialize, for the initial MovingDown and the animation
        /// choice, so both must be set before the object is added. Type selects a block of three
        /// animations, enables horizontal drift when above zero and enables firing when it is 1.
        /// </summary>
        public bool FacingDown;
        public int Type;

        /// <summary>
        /// Direction of vertical travel; it flips at the start of a turn, while FacingDown flips
        /// only at the turn's midpoint, so the two differ during a turn.
        /// </summary>
        bool MovingDown;
        /// <summary>
        /// Holds -1, 0 or 1; it starts at 0, so there is no drift until the first reversal aims at
        /// the player.
        /// </summary>
        int ChaseDirection;
        /// <summary>
        /// Number of upcoming reversals that keep the current ChaseDirection instead of re-aiming.
        /// </summary>
        int BounceCounter;
        int HitPoints;
        float FlashTime;
        /// <summary>
        /// Counts update calls, not seconds, during which further PlayerBullet hits are ignored.
        /// </summary>
        int InvulnerabilityFrameCounter;
        bool Die;

        void Initialize()
        {
            // The X extent is fixed; Update rewrites Y1 and Y2 every frame to match FacingDown.
            CollisionBox = new BoundingBox2D(-52, -10, 52, 26);
            Sprite.SpriteSheet = SwooperSheet;
            Sprite.TintColor = Color.White;
            Sprite.SpriteTransform = cTransform.Default;
            // Goes through the setter, which runs animation Type * 3.
            CurrentAction = eSwooperAction.Float;
            MovingDown = FacingDown;
            // Two hits are needed to kill it.
            HitPoints = 2;
        }
        void Update()
        {
            // Counts down once per update call and stops at zero.
            InvulnerabilityFrameCounter = (InvulnerabilityFrameCounter > 0) ? InvulnerabilityFrameCounter - 1 : 0;

            if (FlashTime > 0)
            {
                FlashTime -= Core.TimeElapsed;
                // When the flash runs out during death, the object explodes, is flagged and drops
                // a powerup, both at Location plus the sprite's origin.
                if (FlashTime <= 0)
                {
                    FlashTime = 0;
                    if (Die)
                    {
                        Main.EnemyExplode(Location + Sprite.SpriteTransform.Origin);
                        Destroy = true;
                        Main.DropPowerup(Location + Sprite.SpriteTransform.Origin, false);
                    }
                }

                if (Die)
                {
                    // Death spin: the rate rises as FlashTime falls, from 0 at FlashTime 0.4 to
                    // 720 per second at 0, while both scales shrink by 2 per second. The return
                    // skips all movement while dying.
                    Sprite.SpriteTransform.Rotation += 720f * (1f - FlashTime / 0.4f) * Core.TimeElapsed;
                    Sprite.SpriteTransform.ScaleX -= 2f * Core.TimeElapsed;
                    Sprite.SpriteTransform.ScaleY -= 2f * Core.TimeElapsed;
                    return;
                }
            }

            float DeltaX = 0, DeltaY = 0;

            // Horizontal drift only for a Type above zero and only while on screen with margin
            // argument 50.
            if (Type > 0 && !Helper.IsOffScreen(Layer, ref Location, ref BoundingBox, 50))
            {
                DeltaX += ChaseDirection * ChaseSpeed * (1f - (int)Main.PlayerStats.GameDifficulty * (1f / 8f)) * Core.TimeElapsed;

                // Tests the leading side edge at its next position; a solid column ends the drift
                // and cancels this frame's move until a later reversal re-aims.
                if(Layer.IsTileColumnSolid(Location.X + (ChaseDirection == -1 ? CollisionBox.X1 : CollisionBox.X2) + DeltaX, Location.Y + CollisionBox.Y1, Location.Y + CollisionBox.Y2))
                {
                    ChaseDirection = 0;
                    DeltaX = 0;
                }
            }

            DeltaY += (MovingDown ? FloatSpeed : -FloatSpeed) * (1f - (int)Main.PlayerStats.GameDifficulty * (1f / 8f)) * Core.TimeElapsed;
            // Tests the leading top or bottom edge at its next position against the tile row
            // there.
            bool HittingTile = Layer.IsTileRowSolid(Location.Y + (MovingDown ? CollisionBox.Y2 : CollisionBox.Y1) + DeltaY, Location.X + CollisionBox.X1, Location.X + CollisionBox.X2, MovingDown);

            if (HittingTile)
            {
                // Fire runs before the turn starts, so it still sees the MovingDown value the
                // object hit with.
                if (Type == 1) Fire();

                // A hit while moving down starts turn A, a hit while moving up starts turn B; the
                // setter flips MovingDown, and DeltaY is negated so this frame already moves away
                // from the row.
                CurrentAction = MovingDown ? eSwooperAction.TurnA1 : eSwooperAction.TurnB1;
                DeltaY = -DeltaY;
                // Re-aim rule: with no reversals pending, aim toward the player's X, and if that
                // reverses an earlier nonzero direction, make the next reversal keep it. Example:
                // drifting right with the player now on the left gives -1 and a counter of 1; the
                // next reversal only lowers the counter to 0, and the one after re-aims.
                if (BounceCounter == 0)
                {
                    var OldDirection = ChaseDirection;
                    ChaseDirection = (Location.X < Main.PlayerCopy.Location.X) ? 1 : -1;
                    if (ChaseDirection != OldDirection && OldDirection != 0)
                    {
                        BounceCounter = 1;
                    }
                }
                else
                {
                    BounceCounter--;
                }
            }

            Location.X += DeltaX;
            Location.Y += DeltaY;

            // The sprite flip and the box's vertical extent, -10..26 or -26..10, follow
            // FacingDown, so they switch when the facing flips mid-turn.
            Sprite.VertFlip = !FacingDown;
            CollisionBox.Y1 = (FacingDown ? -10 : -26);
            CollisionBox.Y2 = (FacingDown ? 26 : 10);

            // Advances the sprite in steps until Done, calling AnimationSequenceEnded for each
            // sequence that ends along the way; this is where turn stages are switched.
            cSpriteUpdateResult result = Sprite.IncrementalUpdateInit();
            do
            {
                Sprite.IncrementalUpdate(ref result);

                if (result.AnimationSequenceEnded)
                {
                    AnimationSequenceEnded(Sprite.AnimationSequence);
                }
            }
            while (!result.Done);

            // The drawn bounding box is refreshed from the sprite after its update.
            Sprite.SetBoundingBox(ref BoundingBox);
        }

        void Fire()
        {
            // No shots are fired while off screen with margin argument 50.
            if (Quail2D.Helper.IsOffScreen(Layer, ref Location, ref BoundingBox, 50)) return;

            // After hitting a ceiling while moving up, two straight shots go downward from 56 to
            // the left and right and 25 below Location, tilted outward by 0.15 before normalizing.
            // After hitting a floor, two shots go upward from 46 to the left and right, tilted
            // outward by 0.45.
            if (!MovingDown)
            {
                RedEnergyBullet b = new RedEnergyBullet();
                b.StraightShot = true;
                b.Location = new Vector2(Location.X - 56, Location.Y + 25);
                b.Direction = new Vector2(-0.15f, 1);
                b.Direction.Normalize();
                Core.GameObjects.AddGameObject(ref b, Layer);

                b = new RedEnergyBullet();
                b.StraightShot = true;
                b.Location = new Vector2(Location.X + 56, Location.Y + 25);
                b.Direction = new Vector2(0.15f, 1);
                b.Direction.Normalize();
                Core.GameObjects.AddGameObject(ref b, Layer);
            }
            else
            {
                RedEnergyBullet b = new RedEnergyBullet();
                b.Location = new Vector2(Location.X - 46, Location.Y);
                b.Direction = new Vector2(-0.45f, -1);
                b.Direction.Normalize();
                Core.GameObjects.AddGameObject(ref b, Layer);

                b = new RedEnergyBullet();
                b.Location = new Vector2(Location.X + 46, Location.Y);
                b.Direction = new Vector2(0.45f, -1);
                b.Direction.Normalize();
                Core.GameObjects.AddGameObject(ref b, Layer);
            }

            Main.SoundEffects.Play(Main.SoundEffects.CrabFire);
        }

        void ChangeCurrentAction(eSwooperAction NewAction)
        {
            // The animation index is Type * 3 plus 0 for Float, 1 for turn A and 2 for turn B, so
            // Type 1 uses 3, 4 and 5. The first stage of each turn flips MovingDown; the second
            // replays the same animation with false as the second argument and flips FacingDown.
            switch (NewAction)
            {
                case eSwooperAction.Float: Sprite.RunAnimation(Type * 3 + 0); break;
                case eSwooperAction.TurnA1:
                    MovingDown = !MovingDown;
                    Sprite.RunAnimation(Type * 3 + 1);
                    break;
                case eSwooperAction.TurnA2:
                    Sprite.RunAnimation(Type * 3 + 1, false);
                    FacingDown = !FacingDown;
                    break;
                case eSwooperAction.TurnB1:
                    MovingDown = !MovingDown;
                    Sprite.RunAnimation(Type * 3 + 2);
                    break;
                case eSwooperAction.TurnB2:
                    Sprite.RunAnimation(Type * 3 + 2, false);
                    FacingDown = !FacingDown;
                    break;
            }

            // Stored after the switch, so every assignment reruns its effects, even when assigning
            // the action already current.
            fCurrentAction = NewAction;
        }

        void AnimationSequenceEnded(int AnimationSequenceIndex)
        {
            // The index modulo 3 identifies the turn kind whatever the Type: 1 is turn A and 2 is
            // turn B. An ended A1 moves to A2 and an ended A2 to Float, and B does the same; an
            // ended Float animation, remainder 0, changes nothing.
            var mod3 = AnimationSequenceIndex % 3;
            if (mod3 == 1)
            {
                if (CurrentAction == eSwooperAction.TurnA1)
                {
                    CurrentAction = eSwooperAction.TurnA2;
                }
                else if (CurrentAction == eSwooperAction.TurnA2)
                {
                    CurrentAction = eSwooperAction.Float;
                }
            }
            else if (mod3 == 2)
            {
                if (CurrentAction == eSwooperAction.TurnB1)
                {
                    CurrentAction = eSwooperAction.TurnB2;
                }
                else if (CurrentAction == eSwooperAction.TurnB2)
                {
                    CurrentAction = eSwooperAction.Float;
                }
            }
        }

        void Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            // A dying swooper ignores all contacts.
            if (Die) return;

            if (typeof(U) == typeof(PlayerBullet))
            {
                // A hit counts only when the counter is zero; it then blocks hits for the next 2
                // update calls and starts a flash of Main.EnemyFlashLength.
                if (InvulnerabilityFrameCounter == 0)
                {
                    InvulnerabilityFrameCounter = 2;
                    FlashTime = Main.EnemyFlashLength;
                    HitPoints--;

                    // The last hit doubles the flash, so the death spin lasts twice as long;
                    // Update finishes the death when it runs out.
                    if (HitPoints == 0)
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

        void Draw()
        {
            // While flashing, alpha pulses with FlashTime t. During death it is the absolute sine
            // of t / 0.4 times half pi plus half pi, which is 0 at t = 0.4 and 1 at t = 0.
            // Otherwise it is the absolute sine of t / 0.2 times pi, times 0.75, which falls to 0
            // every 0.2 of FlashTime and peaks at 0.75.
            Sprite.TintColor = FlashTime > 0
                ? new Color(1f, 1f, 1f, Die
                    ? Math.Abs((float)Math.Sin(FlashTime / 0.4f * MathHelper.PiOver2 + MathHelper.PiOver2))
                    : Math.Abs((float)Math.Sin(FlashTime / 0.2f * Math.PI)) * 0.75f)
                : Color.White;
            // The flash effect is applied only while FlashTime is positive.
            Sprite.CustomEffect = FlashTime > 0 ? Main.FlashEffect : null;
            Sprite.Draw();
        }



        #region IGameObject interface implementation
        //
        // You don't need to modify anything below this line.
        //

        cGameObjectCollection<Swooper> ParentCollection;
        /// <summary>
        /// OldLocation is the position at the start of the frame, and CollisionStepMovement is one
        /// step's share of this frame's movement.
        /// </summary>
        public cLayer Layer;
        int PrevObjectIndex;
        Vector2 OldLocation;
        public Vector2 CollisionStepMovement;
        public bool Destroy;
        public bool Teleport;

        public Vector2 Location;
        public BoundingBox2D BoundingBox;
        public BoundingBox2D CollisionBox;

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
        public void Internal_Initialize(cGameObjectCollection<Swooper> ParentCollection, cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;
            // PrevObjectIndex starts at -1, Teleport starts true so the first frame records no
            // sweep, and OldLocation is taken after Initialize.
            this.PrevObjectIndex = -1;
            this.Teleport = true;
            Initialize();
            OldLocation = Location;
        }
        public void Internal_Kill()
        {
        }
        public void Internal_PrepareForCollision()
        {
            // Rewinds to the start of the frame before the movement is replayed in steps.
            Location = OldLocation;
        }
        public void Internal_DoCollisionStepMovement()
        {
            // One step's share; NumberOfCollisionSteps calls restore the updated Location when
            // nothing pushes the box.
            Location += CollisionStepMovement;
        }
        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            // World-space copy of the collision box, rebuilt after each scan pass.
            BoundingBox2D CollisionBoxCopy = new BoundingBox2D(ref CollisionBox, ref Location);

            #region Check for collisions with the tile map.
            // The sweep runs only with tile collision enabled, a tile map on the layer and actual
            // movement.
            if (ParentCollection.CollideWithTileMap && Layer.TileMap != null && Location != OldLocation)
            {
                cTileMap TileMap = Layer.TileMap;
                cTileSet TileSet = TileMap.TileSet;
                int TileWidth = TileSet.TileWidth, TileHeight = TileSet.TileHeight;
                bool Done = false;
                while (!Done)
                {
                    // Tile range under the box, clamped to the map. Example: a box from x 100 to
                    // 204 with tiles 32 wide covers columns 3 through 6.
                    int MinX = (int)(CollisionBoxCopy.X1 / TileWidth), MinY = (int)(CollisionBoxCopy.Y1 / TileHeight);
                    int MaxX = (int)(CollisionBoxCopy.X2 / TileWidth), MaxY = (int)(CollisionBoxCopy.Y2 / TileHeight);
                    if (MinX < 0) MinX = 0; if (MinY < 0) MinY = 0;
                    if (MaxX >= TileMap.Width) MaxX = TileMap.Width - 1; if (MaxY >= TileMap.Height) MaxY = TileMap.Height - 1;
                    if (MinX > MaxX || MinY > MaxY) break;
                    // Sized for one column plus one row; the shared Core.TilesToCheck buffer is
                    // replaced only when it is too small.
                    int NumTilesToCheck = (MaxY - MinY + 1) + (MaxX - MinX + 1);
                    if (Core.TilesToCheck.Length < NumTilesToCheck) Core.TilesToCheck = new Point[NumTilesToCheck];
                    int TileCount = 0;
                    // The leading column by X direction comes first, then the leading row by Y
                    // direction, with the row skipping the corner already in the column; with no X
                    // movement the row spans the full width.
                    if (CollisionStepMovement.X > 0)
                    {
                        for (int j = MinY; j <= MaxY; j++)
                        {
                            Core.TilesToCheck[TileCount++] = new Point(MaxX, j);
                        }
                    }
                    else if (CollisionStepMovement.X < 0)
                    {
                        for (int j = MinY; j <= MaxY; j++)
                        {
                            Core.TilesToCheck[TileCount++] = new Point(MinX, j);
                        }
                    }
                    if (CollisionStepMovement.Y > 0)
                    {
                        for (int i = CollisionStepMovement.X >= 0 ? MinX : MinX + 1; i <= (CollisionStepMovement.X <= 0 ? MaxX : MaxX - 1); i++)
                        {
                            Core.TilesToCheck[TileCount++] = new Point(i, MaxY);
                        }
                    }
                    else if (CollisionStepMovement.Y < 0)
                    {
                        for (int i = CollisionStepMovement.X >= 0 ? MinX : MinX + 1; i <= (CollisionStepMovement.X <= 0 ? MaxX : MaxX - 1); i++)
                        {
                            Core.TilesToCheck[TileCount++] = new Point(i, MinY);
                        }
                    }
                    // Each push breaks out and reruns the scan; the loop ends on a pass with no
                    // push or when the range is empty.
                    Done = true;
                    for (int i = 0; i < TileCount && Done != false; i++)
                    {
                        int TileX = Core.TilesToCheck[i].X;
                        int TileY = Core.TilesToCheck[i].Y;
                        if (TileMap.Map[TileX, TileY].TileID != ushort.MaxValue)   /* Null Tile ID has no tile. */
                        {
                            eTileSolidity TileSolidity = TileSet.TileList[TileMap.Map[TileX, TileY].TileID].Solidity;
                            if (TileSolidity == eTileSolidity.Solid)
                            {
                                // Moving right or down, the overlap is negative, back out to the
                                // tile's left or top face; otherwise it is positive, out past its
                                // right or bottom face. A zero component makes that axis's time
                                // float.MaxValue, so it is chosen only when both times tie, which
                                // picks Y.
                                float OverlapX;
                                if (CollisionStepMovement.X > 0) { OverlapX = -(CollisionBoxCopy.X2 - TileX * TileWidth); }
                                else { OverlapX = (TileX + 1) * TileWidth - CollisionBoxCopy.X1; }
                                float OverlapY;
                                if (CollisionStepMovement.Y > 0) { OverlapY = -(CollisionBoxCopy.Y2 - TileY * TileHeight); }
                                else { OverlapY = (TileY + 1) * TileHeight - CollisionBoxCopy.Y1; }
                                // Example: a step of (-2, -3) with overlaps 1 and 4.5 gives times
                                // 0.5 and 1.5, so X is pushed out by 1.1.
                                float TimeToCollideX = CollisionStepMovement.X == 0 ? float.MaxValue : Math.Abs(OverlapX / CollisionStepMovement.X);
                                float TimeToCollideY = CollisionStepMovement.Y == 0 ? float.MaxValue : Math.Abs(OverlapY / CollisionStepMovement.Y);

                                // Rules out a face that touches a neighbouring solid tile, so a
                                // box moving diagonally along a flat run of solid tiles is pushed
                                // out through the open face rather than into the seam between two
                                // tiles.
                                if (CollisionStepMovement.X != 0)
                                {
                                    if (CollisionStepMovement.Y > 0)
                                    {
                                        if (TileY - 1 >= 0 && TileMap.Map[TileX, TileY - 1].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity TileSolidityCheck = TileSet.TileList[TileMap.Map[TileX, TileY - 1].TileID].Solidity;
                                            if (TileSolidityCheck == eTileSolidity.Solid) { TimeToCollideY = float.MaxValue; }
                                        }
                                    }
                                    else if (CollisionStepMovement.Y < 0)
                                    {
                                        if (TileY + 1 < TileMap.Height && TileMap.Map[TileX, TileY + 1].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity TileSolidityCheck = TileSet.TileList[TileMap.Map[TileX, TileY + 1].TileID].Solidity;
                                            if (TileSolidityCheck == eTileSolidity.Solid) { TimeToCollideY = float.MaxValue; }
                                        }
                                    }
                                }
                                if (CollisionStepMovement.Y != 0)
                                {
                                    if (CollisionStepMovement.X > 0)
                                    {
                                        if (TileX - 1 >= 0 && TileMap.Map[TileX - 1, TileY].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity TileSolidityCheck = TileSet.TileList[TileMap.Map[TileX - 1, TileY].TileID].Solidity;
                                            if (TileSolidityCheck == eTileSolidity.Solid) { TimeToCollideX = float.MaxValue; }
                                        }
                                    }
                                    else if (CollisionStepMovement.X < 0)
                                    {
                                        if (TileX + 1 < TileMap.Width && TileMap.Map[TileX + 1, TileY].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity TileSolidityCheck = TileSet.TileList[TileMap.Map[TileX + 1, TileY].TileID].Solidity;
                                            if (TileSolidityCheck == eTileSolidity.Solid) { TimeToCollideX = float.MaxValue; }
                                        }
                                    }
                                }
                                if (TimeToCollideX < TimeToCollideY) { Location.X += OverlapX + (CollisionStepMovement.X > 0 ? -0.1f : 0.1f); }
                                else { Location.Y += OverlapY + (CollisionStepMovement.Y > 0 ? -0.1f : 0.1f); }
                                Done = false; break;
                            }
                            else if (TileSolidity == eTileSolidity.OneWayTop)
                            {
                                // One-way landing needs a downward step, the box's bottom row, and
                                // a bottom edge no lower than the tile top before the step; the
                                // back-projected X must overlap the tile, and then Y is set 0.1
                                // above the top.
                                if (CollisionStepMovement.Y > 0 && TileY == MaxY &&
                                    (CollisionBoxCopy.Y2 - CollisionStepMovement.Y) <= TileY * TileHeight)
                                {
                                    float X = Location.X - (CollisionStepMovement.X / CollisionStepMovement.Y * (CollisionBoxCopy.Y2 - TileY * TileHeight));
                                    if (X + CollisionBox.X1 < (TileX + 1) * TileWidth && X + CollisionBox.X2 > TileX * TileWidth)
                                    {
                                        Location.Y = TileY * TileHeight - CollisionBox.Y2 - 0.1f; Done = false; break;
                                    }
                                }
                            }
                        }
                    }
                    CollisionBoxCopy.Set(ref CollisionBox, ref Location);
                }
            }
            #endregion

            #region Check for collisions with other game objects.
            // Object contacts are checked after the tile sweep, at the resolved position, through
            // each listed type's collection.
            if (ParentCollection.CollideWithObjectTypes != null)
            {
                foreach (Type CollideWithObjectType in ParentCollection.CollideWithObjectTypes)
                {
                    Core.GameObjects.GameObjectCollections[CollideWithObjectType].CollisionCheckOnLayer<Swooper>(ref this, ObjectIndex, LayerIndex);
                }
            }
            #endregion
        }
        public void Internal_Update()
        {
            Update();
        }
        public void Internal_LateUpdate()
        {
        }
        public void Internal_UpdateWithCollisions()
        {
            // Captured before Update; a pending teleport then discards this frame's movement.
            OldLocation = Location;
            Update();
            if (Teleport)
            {
                Teleport = false;
                OldLocation = Location;
            }
            // Example: moving (0, 12) with four steps gives (0, 3) per step.
            CollisionStepMovement = (Location != OldLocation) ? ((Location - OldLocation) / (float)Core.NumberOfCollisionSteps) : Vector2.Zero;
        }
        public void Internal_Draw()
        {
            Display.LocalLocation = Location;
            Draw();
        }
        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            Collide<U>(ref GameObject, ObjectIndex);
        }
        #endregion
    }
}
