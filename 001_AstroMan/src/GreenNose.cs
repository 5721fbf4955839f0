/*
 * Runs a walking, shooting enemy as a value-type game object whose fields the engine's collection
 * drives through the Internal_ methods each frame. Update advances a small state machine held in
 * CurrentAction, ActionTimer and ShotCounter: walk and turn back at walls or ledges, fire a burst
 * of three shots when the player is near, then pause standing or crouching before walking again.
 * Shots are created in AnimationSequenceEnded when a shoot animation finishes, not when the action
 * is chosen. Collide counts player bullet hits into HitPoints and FlashTime; after the last hit
 * Update plays a spin-and-shrink death, then explodes, destroys the object and drops a powerup.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Quail2D;

namespace AstroMan
{
    public struct GreenNose : IGameObject<GreenNose>
    {
        // Make this static because these objects never unload
        public static cSpriteSheet GreenNoseSheet;

        private cSprite Sprite;
        /// <summary>
        /// Backing field for CurrentAction; assigning through the property also starts the matching
        /// animation, while writing this field directly would not.
        /// </summary>
        private eGreenNoseAction fCurrentAction;
        /// <summary>
        /// Seconds left in a Stand or Crouch pause; when it counts down to zero TimeForNextAction
        /// sends the object back to walking.
        /// </summary>
        private float ActionTimer;

        /// <summary>
        /// Shots fired in the current burst; 1 or 2 keeps the object shooting without checking the
        /// player's distance, and it wraps to 0 after the third shot.
        /// </summary>
        private int ShotCounter;

        /// <summary>
        /// Horizontal speed in world units per second, multiplied by Core.TimeElapsed each frame.
        /// </summary>
        private static float WalkSpeed = 128f;
        public bool FacingLeft;

        /// <summary>
        /// Remaining counted player bullet hits; Initialize sets 4, and the hit that brings it to 0
        /// starts the death.
        /// </summary>
        private int HitPoints;
        /// <summary>
        /// Seconds left in the hit or death flash; it drives the tint in Draw and, while Die is
        /// set, the length of the death animation in Update.
        /// </summary>
        private float FlashTime;
        /// <summary>
        /// Frames during which further player bullet hits are ignored; Update lowers it by one per
        /// call, never below 0.
        /// </summary>
        private int InvulnerabilityFrameCounter;
        /// <summary>
        /// Set by the killing hit; from then on Collide ignores everything and Update only plays
        /// the death until FlashTime runs out.
        /// </summary>
        private bool Die;

        public eGreenNoseAction CurrentAction { get { return fCurrentAction; } set { ChangeCurrentAction(value); } }

        private void Initialize()
        {
            // Generic Variables
            CollisionBox = new BoundingBox2D(-44, -48, 44, 0);
            // The sheet is assigned before CurrentAction below, because setting CurrentAction runs
            // an animation on this sprite.
            Sprite.SpriteSheet = GreenNoseSheet;
            Sprite.TintColor = Color.White;
            // Lifts the sprite 52 units so that Location sits at the feet, where the collision box
            // ends at 0.
            Sprite.SpriteTransform = cTransform.Default.Move(0f, -52f);

            CurrentAction = eGreenNoseAction.Walk;
            HitPoints = 4; 
        }
        /// <summary>
        /// Works in a fixed order each frame: countdowns, then death or decision-making, movement,
        /// animation and finally the bounding box. The dying branch returns early, so a dying
        /// object neither moves, animates nor refreshes its bounding box.
        /// </summary>
        private void Update()
        {
            // Update the invulnerability frame counter
            InvulnerabilityFrameCounter = InvulnerabilityFrameCounter > 0 ? InvulnerabilityFrameCounter - 1 : 0;

            // Flash Effect
            if (this.FlashTime > 0f)
            {
                FlashTime -= Core.TimeElapsed;
                if (FlashTime <= 0f)
                {
                    FlashTime = 0f;
                    // The explosion and powerup are placed at Location plus the sprite origin
                    // offset, and Destroy lets the collection remove the object.
                    if (Die)
                    {
                        // Destroy this object
                        Main.EnemyExplode(Location + Sprite.SpriteTransform.Origin);
                        Destroy = true;
                        Main.DropPowerup(Location + Sprite.SpriteTransform.Origin, false);
                    }
                }

                if (Die)
                {
                    // Spin speed rises as the flash runs down: at FlashTime 0.4 it is 0 degrees
                    // per second, at 0.2 it is 360, and near 0 it approaches 720.
                    Sprite.SpriteTransform.Rotation += (720f * (1f - FlashTime / 0.4f)) * Core.TimeElapsed;
                    // Both scales shrink by 2 per second; over 0.4 seconds a scale of 1 falls to
                    // 0.2.
                    this.Sprite.SpriteTransform.ScaleX -= 2f * Core.TimeElapsed;
                    this.Sprite.SpriteTransform.ScaleY -= 2f * Core.TimeElapsed;
                    return; // Don't take actions if dead
                }
            }
            // Timing scheme: counts down the action timer and determines the next action upon expiration
            float moveAmount = 0f;
            // Only the shot handling sets this timer, and TimeForNextAction only reacts during
            // Stand or Crouch.
            if (this.ActionTimer > 0f)
            {
                this.ActionTimer -= Core.TimeElapsed;
                if (this.ActionTimer <= 0f)
                {
                    this.ActionTimer = 0f;
                    this.TimeForNextAction();
                }
            }

            // State-based decision-making: chooses "actions" based on the current state and location
            if (this.CurrentAction == eGreenNoseAction.Walk)
            {
                // && binds tighter than ||, so this fires either in the middle of a burst
                // (ShotCounter 1 or 2) or when the player is within 800 units horizontally and 150
                // vertically. Facing is re-aimed only before the first shot, so a whole burst
                // keeps one direction; Core.RandomChance(50f) picks between the crouching and
                // standing shot.
                if ((ShotCounter < 3 && ShotCounter > 0) || Math.Abs(Location.X - Main.PlayerCopy.Location.X) < 800f
                    && Math.Abs(Location.Y - Main.PlayerCopy.Location.Y) < 150f)
                {
                    // Player is close
                    if(ShotCounter == 0)
                        this.FacingLeft = Main.PlayerCopy.Location.X < this.Location.X;
                    CurrentAction = Core.RandomChance(50f) ? eGreenNoseAction.CrouchShoot : eGreenNoseAction.StandShoot;
                }
            }
            // Tested again because the block above may have just switched to a shoot action, in
            // which case the object stays in place this frame.
            if (this.CurrentAction == eGreenNoseAction.Walk)
            {
                // At 60 frames per second TimeElapsed is about 0.0167, so one step moves about
                // 2.13 units.
                moveAmount += (FacingLeft ? -WalkSpeed : WalkSpeed) * Core.TimeElapsed;

                // NOTE: Not correct. Doesn't actually predict the correct tile most of the time.
                if (Layer.IsTileColumnSolid((Location.X + (FacingLeft ? CollisionBox.X1 : -CollisionBox.X1) + moveAmount), Location.Y + CollisionBox.Y1, Location.Y + CollisionBox.Y2)
                    || !Layer.IsTileRowSolid(Location.Y + 0.2f, Location.X + (FacingLeft ? CollisionBox.X1 : -CollisionBox.X1) + moveAmount, Location.X + (FacingLeft ? CollisionBox.X1 : -CollisionBox.X1) + moveAmount, true))
                {
                    // Turns around when the leading edge, 44 units from Location in the facing
                    // direction, would enter a solid tile column or would have no solid tile row
                    // just under the feet. Negating moveAmount makes this frame's step already go
                    // the new way.
                    moveAmount = -moveAmount;
                    FacingLeft = !FacingLeft;
                }
            }
            Location.X += moveAmount;
            Sprite.HorzFlip = !FacingLeft;

            // The sprite is advanced in pieces until Done, so each sequence end reported along the
            // way reaches AnimationSequenceEnded, where shots are fired and the action changes.
            cSpriteUpdateResult UpdateResult = Sprite.IncrementalUpdateInit();
            do
            {
                Sprite.IncrementalUpdate(ref UpdateResult);
                if (UpdateResult.AnimationSequenceEnded)
                    AnimationSequenceEnded(Sprite.AnimationSequence);
            }
            while (!UpdateResult.Done);

            // Update the collision box to match...
            CollisionBox.Y1 = (CurrentAction == eGreenNoseAction.Stand || CurrentAction == eGreenNoseAction.StandShoot) ? -80 : -48;


            // Refreshed last, after the animation step, from the sprite's current state.
            Sprite.SetBoundingBox(ref BoundingBox);
        }
        /// <summary>
        /// Every assignment to CurrentAction arrives here, including assigning the action it
        /// already has; it starts the animation of the same name and then stores the action. A
        /// value with no case is stored without changing the animation.
        /// </summary>
        private void ChangeCurrentAction(eGreenNoseAction NewAction)
        {
            switch (NewAction)
            {
                case eGreenNoseAction.Walk:
                    Sprite.RunAnimation((int)eGreenNoseAnimation.Walk);
                    break;
                case eGreenNoseAction.Crouch:
                    Sprite.RunAnimation((int)eGreenNoseAnimation.Crouch); 
                    break;
                case eGreenNoseAction.Stand:
                    Sprite.RunAnimation((int)eGreenNoseAnimation.Stand);
                    break;
                case eGreenNoseAction.CrouchShoot:
                    Sprite.RunAnimation((int)eGreenNoseAnimation.CrouchShoot);
                    break;
                case eGreenNoseAction.StandShoot:
                    Sprite.RunAnimation((int)eGreenNoseAnimation.StandShoot);
                    break;
            }

            fCurrentAction = NewAction;
        }
        /// <summary>
        /// Called once when ActionTimer reaches zero; a pause in Stand or Crouch goes back to Walk,
        /// and any other action is left unchanged.
        /// </summary>
        private void TimeForNextAction()
        {
            if (this.CurrentAction == eGreenNoseAction.Stand || this.CurrentAction == eGreenNoseAction.Crouch)
            {
                CurrentAction = eGreenNoseAction.Walk;
            }
        }
        /// <summary>
        /// Called for each animation sequence that ends; only the two shoot sequences react, so the
        /// bullet appears when the shoot animation finishes.
        /// </summary>
        private void AnimationSequenceEnded(int AnimationSequenceIndex)
        {
            switch ((eGreenNoseAnimation)AnimationSequenceIndex)
            {
                case eGreenNoseAnimation.CrouchShoot:
                case eGreenNoseAnimation.StandShoot:
                    GreenNoseBullet newBullet = new GreenNoseBullet()
                    {
                        Direction = new Vector2(FacingLeft ? -1 : 1, 0),
                    };
                    // Standing shots start 40 units ahead and 65 up, crouching shots 54 ahead and
                    // 17 up; the horizontal offset is mirrored by FacingLeft.
                    if (AnimationSequenceIndex == (int)eGreenNoseAnimation.StandShoot)
                    {
                        // Standing
                        newBullet.Location = new Vector2(Location.X + (FacingLeft ? -40 : 40), Location.Y - 65);
                    }
                    else
                    {
                        // Crouching
                        newBullet.Location = new Vector2(Location.X + (FacingLeft ? -54 : 54), Location.Y - 17);
                    }
                    // The bullet is added to the enemy's own layer.
                    Core.GameObjects.AddGameObject(ref newBullet, Layer);

                    // For a difficulty whose integer value is 1, the pause between shots is 0.75 +
                    // 0.25 = 1 second; after the third shot ShotCounter resets and the pause
                    // becomes 2 + 0.5 = 2.5 seconds before walking resumes.
                    CurrentAction = AnimationSequenceIndex == (int)eGreenNoseAnimation.StandShoot ? eGreenNoseAction.Stand : eGreenNoseAction.Crouch;
                    ActionTimer = 0.75f + (int)Main.PlayerStats.GameDifficulty * 0.25f;
                    ShotCounter++;
                    if(ShotCounter >= 3)
                    {
                        ShotCounter = 0;
                        ActionTimer = 2 + (int)Main.PlayerStats.GameDifficulty * 0.5f;
                    }
                    Main.SoundEffects.Play(Main.SoundEffects.GreenNoseFire);
                    break;
            }
        }
        /// <summary>
        /// Only hits from PlayerBullet count, and only while InvulnerabilityFrameCounter is 0;
        /// every other object type is ignored.
        /// </summary>
        private void Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            if (Die)
                return;

            // Collided with player bullet
            if (!(typeof(U) != typeof(PlayerBullet) || this.InvulnerabilityFrameCounter != 0))
            {
                // Blocks further hits for the next 2 Update calls and starts a flash of
                // Main.EnemyFlashLength seconds.
                this.InvulnerabilityFrameCounter = 2;
                FlashTime = Main.EnemyFlashLength;
                // Pre-decrement: starting at 4, the fourth counted hit reaches 0 and kills; the
                // doubled flash then becomes the death's length in Update.
                if(--this.HitPoints == 0)
                {
                    this.Die = true;
                    FlashTime *= 2;
                    Main.SoundEffects.Play(Main.SoundEffects.EnemyDeath);
                }
                else
                    Main.SoundEffects.Play(Main.SoundEffects.EnemyHit);
            }
        }
        private void Draw()
        {
            // While dying the alpha is |sin(FlashTime/0.4·π/2 + π/2)|, 0 at FlashTime 0.4 and 1 at
            // 0; for a plain hit it is |sin(FlashTime/0.2·π)|·0.75, for example 0.75 at FlashTime
            // 0.1 and 0 at 0.2 or 0.
            Sprite.TintColor = this.FlashTime > 0f ? new Color(1f, 1f, 1f, Die ? Math.Abs((float)Math.Sin((FlashTime / 0.4f) * (float)(Math.PI/2) + (float)(Math.PI/2))) : Math.Abs((float)Math.Sin((FlashTime / 0.2f) * Math.PI)) * 0.75f) : Color.White;
            // The flash effect is applied only while FlashTime is positive; otherwise no custom
            // effect is set.
            Sprite.CustomEffect = FlashTime > 0f ? Main.FlashEffect : null;
            Sprite.Draw();
        }

        #region IGameObject members
        private cGameObjectCollection<GreenNose> ParentCollection;
        public cLayer Layer;
        private int PrevObjectIndex;
        private Vector2 OldLocation;
        /// <summary>
        /// One collision step's share of this frame's movement, computed in
        /// Internal_UpdateWithCollisions and added by Internal_DoCollisionStepMovement.
        /// </summary>
        public Vector2 CollisionStepMovement;
        public bool Destroy;
        /// <summary>
        /// When set, the next Internal_UpdateWithCollisions treats the frame's move as a jump with
        /// zero step movement and then clears it; Internal_Initialize sets it.
        /// </summary>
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
        /// <summary>
        /// Layer and collection are stored before Initialize runs, and OldLocation is copied
        /// afterwards so it matches whatever position the object starts at.
        /// </summary>
        public void Internal_Initialize(cGameObjectCollection<GreenNose> ParentCollection, cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;
            this.PrevObjectIndex = -1;
            this.Teleport = true;
            this.Initialize();
            this.OldLocation = Location;
        }
        public void Internal_Kill()
        {
        }
        public void Internal_PrepareForCollision()
        {
            // Rewinds to the position before Update so the collision steps can replay the frame's
            // move from there.
            Location = OldLocation;
        }
        public void Internal_DoCollisionStepMovement()
        {
            Location += CollisionStepMovement;
        }
        /// <summary>
        /// Resolves overlap with solid and one-way tiles along the box edges facing the step
        /// direction, repeating the pass until nothing moves, then has each listed object type's
        /// collection test this object.
        /// </summary>
        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            BoundingBox2D CollisionBox = new BoundingBox2D(ref this.CollisionBox, ref Location);

            if (ParentCollection.CollideWithTileMap && Layer.TileMap != null)
            {
                // No tile test runs while Location equals OldLocation.
                if (Location != OldLocation)
                {
                    #region Tile Collision

                    cTileMap TileMap = Layer.TileMap;
                    cTileSet TileSet = TileMap.TileSet;
                    int TileWidth = TileSet.TileWidth;
                    int TileHeight = TileSet.TileHeight;

                    // Perform tile map collision detection:

                    // 1. Collect the tiles that need to be checked
                    bool CollisionsResolved = false;
                    while (!CollisionsResolved)
                    {
                        // For example a box from x 100 to 190 with 32-unit tiles covers columns 3
                        // to 5; the clamps below keep the range inside the map.
                        int StartX = (int)CollisionBox.X1 / TileWidth;
                        int StartY = (int)CollisionBox.Y1 / TileHeight;

                        int EndX = (int)CollisionBox.X2 / TileWidth;
                        int EndY = (int)CollisionBox.Y2 / TileHeight;

                        if (StartX < 0)
                            StartX = 0;
                        if (StartY < 0)
                            StartY = 0;

                        if (EndX >= TileMap.Width)
                            EndX = TileMap.Width - 1;
                        if (EndY >= TileMap.Height)
                            EndY = TileMap.Height - 1;

                        // The box lies wholly outside the map, so there is nothing to test.
                        if (StartX > EndX || StartY > EndY) break;
                        // Only one leading column and one leading row are collected, so rows plus
                        // columns is enough: a box 3 tiles wide and 2 high needs at most 5 slots.
                        int ArraySize = (EndY - StartY + 1) + (EndX - StartX + 1);

                        // Core.TilesToCheck is a shared buffer that is only ever grown.
                        if (Core.TilesToCheck.Length < ArraySize)
                            Core.TilesToCheck = new Point[ArraySize];

                        int Index = 0;

                        // The leading column follows the sign of the horizontal step: EndX when
                        // moving right, StartX when moving left, none when not moving sideways.
                        if (CollisionStepMovement.X > 0)
                        {
                            for (int Y = StartY; Y <= EndY; Y++)
                            {
                                Core.TilesToCheck[Index++] = new Point(EndX, Y);
                            }
                        }
                        else if (CollisionStepMovement.X < 0)
                        {
                            for (int Y = StartY; Y <= EndY; Y++)
                            {
                                Core.TilesToCheck[Index++] = new Point(StartX, Y);
                            }
                        }

                        if (CollisionStepMovement.Y > 0)
                        {
                            // The leading row skips the corner tile the column already listed,
                            // starting one later when moving left and stopping one early when
                            // moving right.
                            for (int X = CollisionStepMovement.X >= 0 ? StartX : StartX + 1; X <= (CollisionStepMovement.X <= 0 ? EndX : EndX - 1); X++)
                            {
                                Core.TilesToCheck[Index++] = new Point(X, EndY);
                            }
                        }
                        else if (CollisionStepMovement.Y < 0)
                        {
                            for (int X = CollisionStepMovement.X >= 0 ? StartX : StartX + 1; X <= (CollisionStepMovement.X <= 0 ? EndX : EndX - 1); X++)
                            {
                                Core.TilesToCheck[Index++] = new Point(X, StartY);
                            }
                        }

                        // 2. Check tiles
                        CollisionsResolved = true;
                        // Stops at the first tile that moves the object, because the box is then
                        // out of date; it is rebuilt below and the while loop collects again.
                        for (int TileIndex = 0; TileIndex < Index && CollisionsResolved != false; TileIndex++)
                        {
                            int X = Core.TilesToCheck[TileIndex].X;
                            int Y = Core.TilesToCheck[TileIndex].Y;

                            // ushort.MaxValue marks an empty map cell.
                            if (TileMap.Map[X, Y].TileID != ushort.MaxValue)
                            {
                                eTileSolidity Solidity = TileSet.TileList[TileMap.Map[X, Y].TileID].Solidity;
                                if (Solidity == eTileSolidity.Solid)
                                {
                                    // Push the obect out using smallest movement
                                    // Determine distance to move in the x and y directions
                                    float MoveX;
                                    // Each push puts the box edge flush with the tile's near side:
                                    // moving right with X2 at 130 into column 4 of 32-unit tiles
                                    // gives MoveX = -(130 - 128) = -2.
                                    if (CollisionStepMovement.X > 0)
                                        MoveX = -(CollisionBox.X2 - (X * TileWidth));
                                    else
                                        MoveX = (X + 1) * TileWidth - CollisionBox.X1;

                                    float MoveY;
                                    if (CollisionStepMovement.Y > 0)
                                        MoveY = -(CollisionBox.Y2 - (Y * TileHeight));
                                    else
                                        MoveY = (Y + 1) * TileHeight - CollisionBox.Y1;

                                    // Determine time it takes to resolve collision in the x and y directions
                                    float XTime = CollisionStepMovement.X == 0 ? float.MaxValue : Math.Abs(MoveX / CollisionStepMovement.X);
                                    // Each time is the fraction of one step needed to back out on
                                    // that axis, and the smaller wins. For a step of (4, 8) with
                                    // MoveX -3 and MoveY -2, XTime is 0.75 and YTime 0.25, so the
                                    // box is pushed up.
                                    float YTime = CollisionStepMovement.Y == 0 ? float.MaxValue : Math.Abs(MoveY / CollisionStepMovement.Y);

                                    // On a diagonal step, a solid neighbour where the vertical
                                    // push would go means that push would land in another solid
                                    // tile, so YTime is ruled out; the block below does the same
                                    // for XTime.
                                    if (CollisionStepMovement.X != 0)
                                    {
                                        if (CollisionStepMovement.Y > 0)
                                        {
                                            if (Y - 1 >= 0)
                                            {
                                                if (TileMap.Map[X, Y - 1].TileID != ushort.MaxValue)
                                                {
                                                    eTileSolidity UpSolidity = TileSet.TileList[TileMap.Map[X, Y - 1].TileID].Solidity;
                                                    if (UpSolidity == eTileSolidity.Solid)
                                                        YTime = float.MaxValue; // Don't deal with the new new collision
                                                }
                                            }
                                        }
                                        else if (CollisionStepMovement.Y < 0)
                                        {
                                            if (Y + 1 < TileMap.Height)
                                            {
                                                if (TileMap.Map[X, Y + 1].TileID != ushort.MaxValue)
                                                {
                                                    eTileSolidity UpSolidity = TileSet.TileList[TileMap.Map[X, Y + 1].TileID].Solidity;
                                                    if (UpSolidity == eTileSolidity.Solid)
                                                        YTime = float.MaxValue; // Don't deal with the new new collision
                                                }
                                            }
                                        }
                                    }
                                    if (CollisionStepMovement.Y != 0)
                                    {
                                        if (CollisionStepMovement.X > 0)
                                        {
                                            if (X - 1 >= 0)
                                            {
                                                if (TileMap.Map[X - 1, Y].TileID != ushort.MaxValue)
                                                {
                                                    eTileSolidity SideSolidity = TileSet.TileList[TileMap.Map[X - 1, Y].TileID].Solidity;
                                                    if (SideSolidity == eTileSolidity.Solid)
                                                        XTime = float.MaxValue; // Don't deal with the new new collision
                                                }
                                            }
                                        }
                                        else if (CollisionStepMovement.X < 0)
                                        {
                                            if (X + 1 < TileMap.Width)
                                            {
                                                if (TileMap.Map[X + 1, Y].TileID != ushort.MaxValue)
                                                {
                                                    eTileSolidity SideSolidity = TileSet.TileList[TileMap.Map[X + 1, Y].TileID].Solidity;
                                                    if (SideSolidity == eTileSolidity.Solid)
                                                        XTime = float.MaxValue; // Don't deal with the new new collision
                                                }
                                            }
                                        }
                                    }

                                    // The extra 0.1 leaves a gap so the box no longer touches this
                                    // tile on the next pass.
                                    if (XTime < YTime)
                                        Location.X += MoveX + (CollisionStepMovement.X > 0 ? -0.1f : 0.1f);
                                    else
                                        Location.Y += MoveY + (CollisionStepMovement.Y > 0 ? -0.1f : 0.1f);

                                    CollisionsResolved = false;
                                    break;
                                }

                                else if (Solidity == eTileSolidity.OneWayTop)
                                {
                                    // A soft tile allows movement up, but not down
                                    if (CollisionStepMovement.Y > 0 && Y == EndY && CollisionBox.Y2 - CollisionStepMovement.Y <= Y * TileHeight)
                                    {
                                        // Falling onto a soft tile!
                                        // Determine collision point in old location
                                        float CollisionPoint = (Location.X - (CollisionStepMovement.X / CollisionStepMovement.Y) * (CollisionBox.Y2 - Y * TileHeight));

                                        // Determine if valid collision
                                        if (CollisionPoint + this.CollisionBox.X1 < (X + 1) * TileWidth && CollisionPoint + this.CollisionBox.X2 > X * TileWidth)
                                        {
                                            // Resolve collision
                                            Location.Y = Y * TileHeight - this.CollisionBox.Y2 - 0.1f;
                                            // Landing needs a downward step, a tile in the bottom
                                            // row, and the box bottom at or above the tile top
                                            // before this step. CollisionPoint traces the step
                                            // back along its slope to the X position where the
                                            // bottom met the tile top, and the snap happens only
                                            // if the box overlapped the tile there. Clearing the
                                            // flag ends the for loop through its condition.
                                            CollisionsResolved = false;
                                        }
                                    }
                                }
                            }
                        }
                        // Rebuilds the world-space box from the local CollisionBox and the new
                        // Location before the next pass.
                        CollisionBox.Set(ref this.CollisionBox, ref Location);
                    }

                    #endregion
                }
            }
            // The object is passed by reference, so the check works on this instance rather than
            // on a copy.
            if (ParentCollection.CollideWithObjectTypes != null)
            {
                foreach (Type ObjectType in ParentCollection.CollideWithObjectTypes)
                {
                    Core.GameObjects.GameObjectCollections[ObjectType].CollisionCheckOnLayer(ref this, ObjectIndex, LayerIndex);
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
        /// Saves the starting position, runs Update and splits the move into
        /// Core.NumberOfCollisionSteps equal steps: a move of (12, 0) with 4 steps gives (3, 0) per
        /// step. With Teleport set the start is moved to the end first, so the step movement is
        /// zero.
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

            CollisionStepMovement = ((Location != OldLocation) ? (Location - OldLocation) / Core.NumberOfCollisionSteps : Vector2.Zero);
        }
        public void Internal_Draw()
        {
            // Draw works relative to this object's position through Display.LocalLocation.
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
