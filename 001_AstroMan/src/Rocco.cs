/*
 * Implements a ground enemy that walks along its layer and turns at walls, ledges and other
 * Roccos. It ducks when a player touches it and is destroyed after two player-bullet hits. The
 * Internal_ methods repeat Doodad's protocol: Internal_UpdateWithCollisions runs Update and splits
 * its displacement into collision steps, and Internal_CheckForCollisions pushes the box out of
 * tiles before passing the object to other collections. Contact arrives through Internal_Collide.
 * Behaviour is a state machine in CurrentAction, driven by collisions, the StayDown timer and
 * AnimationSequenceEnded. FlashTime, InvulnerabilityFrameCounter and Die carry the damage state
 * that Update and Draw read each frame.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Quail2D;

namespace AstroMan {
    public struct Rocco : IGameObject<Rocco> {
        // Enemy that walks on the ground
        #region Instance Variables

        #region Boilerplate

        private cGameObjectCollection<Rocco> ParentCollection;
        public cLayer Layer;
        private int PrevObjectIndex;
        /// <summary>
        /// Start-of-frame position that Internal_PrepareForCollision rewinds to.
        /// </summary>
        private Vector2 OldLocation;
        /// <summary>
        /// Per-step share of this frame's move; ChangeDirection zeroes it so later steps of the
        /// frame stop advancing.
        /// </summary>
        public Vector2 CollisionStepMovement;

        public bool Destroy;
        public bool Teleport;
        public Vector2 Location;
        public BoundingBox2D BoundingBox;
        public BoundingBox2D CollisionBox;

        public int Internal_GetPrevObjectIndex() {
            return PrevObjectIndex;
        }

        public void Internal_SetPrevObjectIndex(int PrevObjectIndex) {
            this.PrevObjectIndex = PrevObjectIndex;
        }

        public bool Internal_GetDestroy()
        {
            return Destroy;
        }

        public bool Internal_GetTeleport() {
            return Teleport;
        }

        public void Internal_GetLocation(out Vector2 Location) {
            Location = this.Location;
        }

        public void Internal_GetBoundingBox(out BoundingBox2D BoundingBox) {
            BoundingBox = this.BoundingBox;
        }

        public void Internal_GetCollisionBox(out BoundingBox2D CollisionBox) {
            CollisionBox = this.CollisionBox;
        }

        public cGameObjectCollectionBase Internal_GetParentCollection() {
            return ParentCollection;
        }

        /// <summary>
        /// Initialize runs before OldLocation is captured, so the collision box and walk state it
        /// sets are in place for the first frame. Teleport keeps the spawn from counting as motion.
        /// </summary>
        public void Internal_Initialize(cGameObjectCollection<Rocco> ParentCollection, cLayer Layer) {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;
            PrevObjectIndex = -1;
            Teleport = true;
            Initialize();
            OldLocation = Location;
        }

        public void Internal_Kill() {
        }

        public void Internal_PrepareForCollision() {
            Location = OldLocation;
        }

        public void Internal_DoCollisionStepMovement() {
            Location += CollisionStepMovement;
        }

        /// <summary>
        /// Same tile sweep as Doodad's. ChangeDirection can zero CollisionStepMovement while
        /// Location still differs from OldLocation. In that case no tiles are listed, and the while
        /// loop ends after one pass.
        /// </summary>
        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex) {
            // Stuff that doesn't move shouldn't collide, just collide with other things
            BoundingBox2D Box = new BoundingBox2D(ref CollisionBox, ref Location);
            // Check for tile collisions.
            if (ParentCollection.CollideWithTileMap && Layer.TileMap != null && Location != OldLocation) {

                cTileMap TileMap = Layer.TileMap;
                cTileSet TileSet = TileMap.TileSet;
                int TileWidth = TileSet.TileWidth;
                int TileHeight = TileSet.TileHeight;
                bool CollisionsAllDone = false;

                while (!CollisionsAllDone) {
                    // WE'RE GOING TO GET THE BORDER OF THE BOX.  USING THE BORDER, WE'LL SOLVE COLLISIONS FROM LEFT TO RIGHT TO
                    // TOP TO BOTTOM.  THEN WE'LL RECALCULATE THE BORDER, AND DO THE PROCESS AGAIN UNTIL THERE ARE NO
                    // COLLISIONS.
                    int TileX1 = (int)Box.X1 / TileWidth;
                    int TileY1 = (int)Box.Y1 / TileHeight;
                    int TileX2 = (int)Box.X2 / TileWidth;
                    int TileY2 = (int)Box.Y2 / TileHeight;

                    // Make sure it's valid
                    if (TileX1 < 0) {
                        TileX1 = 0;
                    }
                    if (TileY1 < 0) {
                        TileY1 = 0;
                    }

                    if (TileX2 >= TileMap.Width) {
                        TileX2 = TileMap.Width - 1;
                    }

                    if (TileY2 >= TileMap.Height) {
                        TileY2 = TileMap.Height - 1;
                    }
                    // A box entirely beyond the map clamps to an empty range and skips tile work.
                    if (TileX1 > TileX2 || TileY1 > TileY2) break;

                    // Sizes the shared scratch array Core.TilesToCheck for one column plus one
                    // row, growing it when too small.
                    int NumToCheck = (TileY2 - TileY1 + 1) + (TileX2 - TileX1 + 1);
                    if (Core.TilesToCheck.Length < NumToCheck) {
                        Core.TilesToCheck = new Point[NumToCheck];
                    }
                    int i = 0;
                    // Moving left and up over columns 4..5 and rows 1..2 lists (4,1) and (4,2),
                    // then the top row starting at column 5 adds (5,1).
                    if (CollisionStepMovement.X > 0) {
                        // Going right, check right border
                        for (int y = TileY1; y <= TileY2; y++) {
                            Core.TilesToCheck[i++] = new Point(TileX2, y);
                        }
                    } else if (CollisionStepMovement.X < 0) {
                        // Going left, check left border
                        for (int y = TileY1; y <= TileY2; y++) {
                            Core.TilesToCheck[i++] = new Point(TileX1, y);
                        }
                    }
                    if (CollisionStepMovement.Y > 0) {
                        // Going down, check bottom border
                        // In this case, don't double-check with tiles we have already examined.
                        for (int x = (CollisionStepMovement.X < 0) ? (TileX1 + 1) : TileX1; x <= ((CollisionStepMovement.X > 0) ? (TileX2 - 1) : TileX2); x++) {
                            Core.TilesToCheck[i++] = new Point(x, TileY2);
                        }
                    } else if (CollisionStepMovement.Y < 0) {
                        // Going up, check top border
                        // In this case, don't double-check with tiles we have already examined.
                        for (int x = (CollisionStepMovement.X < 0) ? (TileX1 + 1) : TileX1; x <= ((CollisionStepMovement.X > 0) ? (TileX2 - 1) : TileX2); x++) {
                            Core.TilesToCheck[i++] = new Point(x, TileY1);
                        }
                    }

                    CollisionsAllDone = true;
                    for (int j = 0; j < i && CollisionsAllDone != false; j++) {
                        int x = Core.TilesToCheck[j].X;
                        int y = Core.TilesToCheck[j].Y;
                        if (TileMap.Map[x, y].TileID != ushort.MaxValue) {
                            eTileSolidity Solidity = TileSet.TileList[TileMap.Map[x, y].TileID].Solidity;
                            if (Solidity == eTileSolidity.Solid) {
                                // Example moving left: a tile in column 3 with TileWidth 16 has
                                // its right edge at 64. A box left edge of 62.5 gives +1.5, a push
                                // to the right.
                                float DistanceAvailableX;
                                if (CollisionStepMovement.X > 0)
                                    DistanceAvailableX = x * TileWidth - Box.X2;
                                else
                                    DistanceAvailableX = (x + 1) * TileWidth - Box.X1;

                                float DistanceAvailableY;
                                if (CollisionStepMovement.Y > 0)
                                    DistanceAvailableY = y * TileHeight - Box.Y2;
                                else
                                    DistanceAvailableY = (y + 1) * TileHeight - Box.Y1;

                                // The smaller time marks the axis entered latest; a still axis
                                // gets float.MaxValue.
                                float TimeX = (CollisionStepMovement.X == 0) ? float.MaxValue : Math.Abs(DistanceAvailableX / CollisionStepMovement.X);
                                float TimeY = (CollisionStepMovement.Y == 0) ? float.MaxValue : Math.Abs(DistanceAvailableY / CollisionStepMovement.Y);

                                // Avoid corner collisions
                                if (CollisionStepMovement.X != 0) {
                                    if (CollisionStepMovement.Y > 0) {
                                        if (y - 1 >= 0 && TileMap.Map[x, y - 1].TileID != ushort.MaxValue) {
                                            eTileSolidity TmpSolidity = TileSet.TileList[TileMap.Map[x, y - 1].TileID].Solidity;
                                            if (TmpSolidity == eTileSolidity.Solid) {
                                                TimeY = float.MaxValue; // Don't allow this collision to occur.
                                            }
                                        }
                                    } else if (CollisionStepMovement.Y < 0) {
                                        if (y + 1 < TileMap.Height && TileMap.Map[x, y + 1].TileID != ushort.MaxValue) {
                                            eTileSolidity TmpSolidity = TileSet.TileList[TileMap.Map[x, y + 1].TileID].Solidity;
                                            if (TmpSolidity == eTileSolidity.Solid) {
                                                TimeY = float.MaxValue; // Don't allow this collision to occur.
                                            }
                                        }
                                    }
                                }

                                if (CollisionStepMovement.Y != 0) {
                                    if (CollisionStepMovement.X > 0) {
                                        if (x - 1 >= 0 && TileMap.Map[x - 1, y].TileID != ushort.MaxValue) {
                                            eTileSolidity TmpSolidity = TileSet.TileList[TileMap.Map[x - 1, y].TileID].Solidity;
                                            if (TmpSolidity == eTileSolidity.Solid) {
                                                TimeX = float.MaxValue; // Don't allow this collision to occur.
                                            }
                                        }
                                    } else if (CollisionStepMovement.X < 0) {
                                        if (x + 1 < TileMap.Width && TileMap.Map[x + 1, y].TileID != ushort.MaxValue) {
                                            eTileSolidity TmpSolidity = TileSet.TileList[TileMap.Map[x + 1, y].TileID].Solidity;
                                            if (TmpSolidity == eTileSolidity.Solid) {
                                                TimeX = float.MaxValue; // Don't allow this collision to occur.
                                            }
                                        }
                                    }
                                }

                                // The 0.1 margin keeps the truncated tile index off the tile just
                                // resolved on the next pass.
                                if (TimeX < TimeY) {
                                    Location.X += DistanceAvailableX + ((CollisionStepMovement.X > 0) ? -0.1f : 0.1f);
                                }
                                else {
                                    Location.Y += DistanceAvailableY + ((CollisionStepMovement.Y > 0) ? -0.1f : 0.1f);
                                }

                                CollisionsAllDone = false;
                                break;
                            } else if (Solidity == eTileSolidity.OneWayTop) {

                                // Piton JumpThrough
                                if (CollisionStepMovement.Y > 0 && y == TileY2 && (Box.Y2 - CollisionStepMovement.Y <= y * TileHeight)) {
                                    // Back-projects X to where the bottom edge crossed the tile
                                    // top and requires horizontal overlap there.
                                    float LineX = Location.X - ((CollisionStepMovement.X / CollisionStepMovement.Y) * (Box.Y2 - y * TileHeight));
                                    if (LineX + CollisionBox.X1 < ((x + 1) * TileWidth) && LineX + CollisionBox.X2 > x * TileWidth) {
                                        Location.Y = y * TileHeight - CollisionBox.Y2 - 0.1f;
                                        CollisionsAllDone = false;
                                    }
                                }

                            }
                        }
                    }
                    // Rebuilds the box for the next pass; the loop stops once nothing moved.
                    Box.Set(ref CollisionBox, ref Location);
                }
            }

            if (ParentCollection.CollideWithObjectTypes != null) {
                foreach (Type t in ParentCollection.CollideWithObjectTypes) {
                    Core.GameObjects.GameObjectCollections[t].CollisionCheckOnLayer(ref this, ObjectIndex, LayerIndex);
                }
            }
        }

        public void Internal_Update() {
            Update();
        }

        public void Internal_LateUpdate() {
            
        }

        /// <summary>
        /// Update only changes Location.X (by Speed), so the steps computed here are horizontal
        /// unless other code moves the Rocco.
        /// </summary>
        public void Internal_UpdateWithCollisions() {
            OldLocation = Location;

            Update();

            if (Teleport) {
                // If we get teleported during an update, don't account for that, since that would give us
                // insanely big speed and none of the collisions would work.
                Teleport = false;
                OldLocation = Location;
            }

            if (Location != OldLocation) {
                CollisionStepMovement = (Location - OldLocation) / (float)Core.NumberOfCollisionSteps;
            }
            else {
                CollisionStepMovement = Vector2.Zero;
            }
        }

        public void Internal_Draw() {
            Display.LocalLocation = Location;
            Draw();
        }

        /// <summary>
        /// Forwards contact to Collide, which reacts by the other object's type.
        /// </summary>
        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U> {
            Collide(ref GameObject, ObjectIndex);
        }

        #endregion

        /// <summary>
        /// Static, so every Rocco uses the same sheet; Initialize copies it into each sprite, so it
        /// needs a value before the first Rocco is initialized.
        /// </summary>
        public static cSpriteSheet RoccoSheet;
        private cSprite Sprite;

        /// <summary>
        /// Backing field; assign through CurrentAction so the matching animation starts.
        /// </summary>
        private eRoccoAction fCurrentAction;
        public bool FacingLeft;
        /// <summary>
        /// Set by ChangeDirection during collisions; the next Update flips FacingLeft and clears
        /// it, so there is at most one collision-driven turn per frame however many Roccos touch.
        /// </summary>
        private bool AlreadyChangedDirection;
        /// <summary>
        /// Time left lying down, drawn at random between 1.5 and 2.5 on entering StayDown.
        /// </summary>
        private float StayDownTime;

        private int HitPoints;
        /// <summary>
        /// Remaining hit flash; it is doubled on the killing hit, and a dying Rocco is destroyed
        /// when it runs out.
        /// </summary>
        private float FlashTime;
        /// <summary>
        /// Frames during which further bullets are ignored.
        /// </summary>
        private int InvulnerabilityFrameCounter;
        private bool Die;

        #endregion
        
        /// <summary>
        /// Every assignment goes through ChangeCurrentAction, even when the value is unchanged.
        /// </summary>
        public eRoccoAction CurrentAction {
            get { return fCurrentAction; }
            set { ChangeCurrentAction(value); }
        }

        #region Main Functions

        /// <summary>
        /// Sequence indices in RoccoSheet; AnimationSequenceEnded compares against the same
        /// constants to chain GetDown into StayDown and GetUp into Walk.
        /// </summary>
        private const int WalkAnimation = 0;
        private const int GetDownAnimation = 2;
        private const int StayDownAnimation = 3;
        private const int GetUpAnimation = 4;

        private void Initialize() {
            // Offsets from Location used both by the tile sweep and by the wall and ledge probe in
            // Update.
            CollisionBox = new BoundingBox2D(-35, -45, 15, 0);
            Sprite.SpriteSheet = RoccoSheet;
            Sprite.TintColor = Color.White;
            Sprite.SpriteTransform = cTransform.Default.Move(0, -26);
            // Set through the property so the walk animation starts.
            CurrentAction = eRoccoAction.Walk;

            HitPoints = 2;
        }

        /// <summary>
        /// Scaled by Core.TimeElapsed, e.g. 160 * 0.016 = 2.56 per frame.
        /// </summary>
        private static float WalkSpeed = 160;
        private void Update() {
            // Counts down once per Update and stops at 0.
            InvulnerabilityFrameCounter = (InvulnerabilityFrameCounter > 0) ? InvulnerabilityFrameCounter - 1 : 0;

            // When a dying Rocco's flash reaches zero, it explodes at its sprite origin, marks
            // itself for destruction and drops a powerup.
            if (FlashTime > 0) {
                FlashTime -= Core.TimeElapsed;
                if (FlashTime <= 0) {
                    FlashTime = 0;

                    if (Die == true) {
                        Main.EnemyExplode(Location + Sprite.SpriteTransform.Origin);
                        Destroy = true;
                        Main.DropPowerup(Location + Sprite.SpriteTransform.Origin, false);
                    }
                }

                // While dying, the Rocco only spins and shrinks and skips movement and animation.
                // The spin rate climbs as FlashTime falls, e.g. at FlashTime 0.2 it is 720 * 0.5 =
                // 360, and both scales drop by 2 per unit of elapsed time.
                if (Die) {
                    Sprite.SpriteTransform.Rotation += 720 * (1 - FlashTime / 0.4f) * Core.TimeElapsed;
                    Sprite.SpriteTransform.ScaleX -= 2*Core.TimeElapsed;
                    Sprite.SpriteTransform.ScaleY -= 2*Core.TimeElapsed;

                    return;
                }
            }

            float Speed = 0;

            // A turn requested by a collision during the previous frame takes effect here.
            if (AlreadyChangedDirection == true) {
                FacingLeft = !FacingLeft;
                AlreadyChangedDirection = false;
            }

            // When the lying-down timer runs out, the Rocco starts getting up.
            if (CurrentAction == eRoccoAction.StayDown) {
                // Just stay there for a while, then decide to get up.
                StayDownTime -= Core.TimeElapsed;
                if (StayDownTime <= 0) {
                    CurrentAction = eRoccoAction.GetUp;
                }
            
            }

            // For the active actions, move them in the right direction.  If they can not move in that direction anymore, switch it around.
            if (CurrentAction == eRoccoAction.Walk) {
                // Walk left or right -- change directions when hitting a wall.
                Sprite.RunAnimation(WalkAnimation);
                Speed += ((FacingLeft == false) ? (WalkSpeed) : (-WalkSpeed)) * Core.TimeElapsed;

                // Probes at the leading edge (CollisionBox.X1 when facing left, -CollisionBox.X1
                // when facing right), shifted by this frame's Speed. A solid tile column across
                // the box's height means a wall, and no solid tile at Location.Y + 0.2, just under
                // the feet, means a ledge. Either one reverses Speed and facing before the move.
                if (Layer.IsTileColumnSolid(Location.X + ((FacingLeft == true) ? CollisionBox.X1 : -CollisionBox.X1) + Speed, Location.Y + CollisionBox.Y1, Location.Y + CollisionBox.Y2) == true ||
                    Layer.IsTileRowSolid(Location.Y + 0.2f, Location.X + ((FacingLeft == true) ? CollisionBox.X1 : -CollisionBox.X1) + Speed, Location.X + ((FacingLeft == true) ? CollisionBox.X1 : -CollisionBox.X1) + Speed, true) == false) {
                    Speed = -Speed;
                    FacingLeft = !FacingLeft;
                }
            }

            // Only walking produces Speed; in the other actions it stays 0 and the Rocco holds
            // still.
            Location.X += Speed;
            // The sprite is mirrored whenever the Rocco faces right.
            Sprite.HorzFlip = !FacingLeft;
            cSpriteUpdateResult UpdateResult;

            // Advances the sprite in pieces so each sequence that ends this frame is reported to
            // AnimationSequenceEnded, which may start the next action's animation before the loop
            // continues.
            UpdateResult = Sprite.IncrementalUpdateInit();
            do {
                Sprite.IncrementalUpdate(ref UpdateResult);

                if (UpdateResult.AnimationSequenceEnded) {
                    AnimationSequenceEnded(Sprite.AnimationSequence);
                }

            } while (UpdateResult.Done != true);

            Sprite.SetBoundingBox(ref BoundingBox);
        }

        /// <summary>
        /// Starts the animation for the new action; entering StayDown also rolls its duration.
        /// Values not in the switch only change fCurrentAction.
        /// </summary>
        private void ChangeCurrentAction(eRoccoAction NewAction) {
            switch (NewAction) {
                case eRoccoAction.Walk:
                    Sprite.RunAnimation(WalkAnimation);
                    break;
                case eRoccoAction.GetDown:
                    Sprite.RunAnimation(GetDownAnimation);
                    break;
                case eRoccoAction.StayDown:
                    Sprite.RunAnimation(StayDownAnimation);
                    StayDownTime = Core.RandomFloatRange(1.5f, 2.5f);
                    break;
                case eRoccoAction.GetUp:
                    Sprite.RunAnimation(GetUpAnimation);
                    break;
            }
            fCurrentAction = NewAction;
        }

        /// <summary>
        /// GetDown leads to StayDown when its animation finishes, and GetUp leads back to Walk.
        /// </summary>
        private void AnimationSequenceEnded(int AnimationSequenceIndex) {
            if (AnimationSequenceIndex == GetDownAnimation) {
                CurrentAction = eRoccoAction.StayDown;

            } else if (AnimationSequenceIndex == GetUpAnimation) {

                CurrentAction = eRoccoAction.Walk;
            }
        }

        #endregion
        #region Collision Functions

        /// <summary>
        /// Ignored unless the Rocco is walking, alive and not already turning this frame. Zeroing
        /// CollisionStepMovement halts the rest of this frame's steps, and the flip itself waits
        /// for the next Update.
        /// </summary>
        public void ChangeDirection() {
            if (CurrentAction != eRoccoAction.Walk || AlreadyChangedDirection == true || Die == true)
                return;

            CollisionStepMovement = Vector2.Zero;
            AlreadyChangedDirection = true;
        }

        /// <summary>
        /// A dying Rocco ignores all contact; otherwise the reaction depends only on the other
        /// object's type.
        /// </summary>
        private void Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U> {
            if (Die == true)
                return;

            // Start getting down for all players.
            if (typeof(U) == typeof(Player)) {
                // Any player contact starts the duck, including while already down or getting up.
                CurrentAction = eRoccoAction.GetDown;

            } else if (typeof(U) == typeof(Rocco)) {

                Vector2 Location;
                GameObject.Internal_GetLocation(out Location);
                // Turns only if the other Rocco is ahead. Facing left at X 200, one at X 180
                // causes a turn, while one at X 220 behind it is ignored, so two Roccos walking
                // apart keep going.
                if ((FacingLeft == true && this.Location.X > Location.X) || (FacingLeft == false && this.Location.X < Location.X)) {
                    ChangeDirection();
                }
            } else if (typeof(U) == typeof(PlayerBullet)) {
                // Bullets have no effect while lying down or within two frames of the last
                // accepted hit.
                if (CurrentAction != eRoccoAction.StayDown && InvulnerabilityFrameCounter == 0) {
                    // Take some damage
                    InvulnerabilityFrameCounter = 2;
                    FlashTime = Main.EnemyFlashLength;
                    HitPoints--;

                    // The killing hit doubles the flash, so the death spin in Update lasts twice
                    // as long before the explosion.
                    if (HitPoints == 0) {
                        // Die
                        Die = true;
                        FlashTime *= 2;
                        Main.SoundEffects.Play(Main.SoundEffects.EnemyDeath);

                    } else {
                        Main.SoundEffects.Play(Main.SoundEffects.EnemyHit);
                    }
                }
            }
        }

        #endregion
        #region Draw Functions

        private void Draw() {
            // During a flash only alpha changes. A dying Rocco's alpha is |cos(FlashTime/0.4 ·
            // π/2)|, which is 0 at FlashTime 0.4 and rises to 1 at 0. A normal hit pulses
            // |sin(FlashTime/0.2 · π)| · 0.75 between 0 and 0.75 every 0.2.
            Sprite.TintColor = (FlashTime > 0) ? new Color(1, 1, 1, (Die ? (float)Math.Abs(Math.Sin(FlashTime / 0.4f*Math.PI/2f + Math.PI/2f)) : (float)Math.Abs(Math.Sin(FlashTime / 0.2f * Math.PI))*0.75f)) : Color.White;
            // The flash effect applies only while FlashTime is positive and is cleared otherwise.
            Sprite.CustomEffect = (FlashTime > 0) ? Main.FlashEffect : null;
            Sprite.Draw();
        }

        #endregion
    }
}
