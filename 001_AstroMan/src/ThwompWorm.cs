/*
 * Runs an enemy that rests at a short length, lunges its body along one axis when the first player
 * comes into range, holds briefly against the wall it hits, then retracts to its rest length.
 * Update drives a four-state machine (Wait, Thwomp, WaitForIt, Retract); every transition goes
 * through the CurrentAction setter into ChangeCurrentAction, which resets the timer that the new
 * state uses and plays sounds. After each state step, Update rebuilds the head sprite origin and
 * both boxes from Extent, and Draw renders the head plus a wavy chain of segments covering Extent.
 * The IGameObject members let the engine's collection initialize, update, resolve tile and object
 * collisions in steps, and draw this struct by ref.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Quail2D;

namespace AstroMan
{
    /// <summary>
    /// The Thwomp Worm Enemy
    /// </summary>
    public struct ThwompWorm : IGameObject<ThwompWorm>
    {
        #region Members

        /// <summary>
        /// Sprite sheet shared by every instance; it must be assigned before Internal_Initialize,
        /// because Initialize and Draw both pass it to sprite Init.
        /// </summary>
        public static cSpriteSheet ThwompWormSheet;

        /// <summary>
        /// Head sprite; its rotation, flip, tint and effect are copied onto every body segment in
        /// Draw.
        /// </summary>
        cSprite HeadSprite;

        /// <summary>
        /// Backing field written only by ChangeCurrentAction, so reading it never runs transition
        /// side effects.
        /// </summary>
        eThwompWormAction fCurrentAction;
        /// <summary>
        /// The current action.
        /// </summary>
        eThwompWormAction CurrentAction
        {
            get { return fCurrentAction; }
            // Assigning through the setter, even to the action already current, reruns that
            // action's timer reset and sound.
            set { ChangeCurrentAction(value); }
        }

        /// <summary>
        /// Lunge growth of Extent per unit of Core.TimeElapsed.
        /// </summary>
        const float ThwompSpeed = 480;

        /// <summary>
        /// Top retract speed, reached only after RetractSpeedTime has grown to
        /// MaximumRetractSpeedLength.
        /// </summary>
        const float MaximumRetractSpeed = 288;
        const float MaximumRetractSpeedLength = 1f;

        /// <summary>
        /// Rest length: Extent starts here and is clamped back to it when a retract ends.
        /// </summary>
        const float MinimumExtent = 160;

        /// <summary>
        /// ThwompDelay must reach this value in Wait before the player check runs, so a lunge
        /// cannot start right after a retract finishes.
        /// </summary>
        const float MinimumThwompDelay = .25f;

        /// <summary>
        /// How far along the lunge axis the player is still detected: 160 * 16 = 2560.
        /// </summary>
        const float ThwompRange = 160 * 16;

        const float WaitForItLength = .25f;

        /// <summary>
        /// Current body length from the anchor at Location, measured along the lunge axis; the
        /// sprite origin, both boxes and the segment count are all derived from it.
        /// </summary>
        public float Extent;

        private float RetractSpeedTime;
        private float WaitForItTime;
        private float ThwompDelay;

        public bool Horizontal;
        public bool Flipped;

        /// <summary>
        /// Initializes the Thwomp.
        /// </summary>
        private void Initialize()
        {
            // Horizontal and Flipped must already be set by the creator, because the head's
            // rotation and flip are taken from them here and never updated later.
            HeadSprite.Init(ThwompWormSheet, 0f, 0f, 1);
            HeadSprite.SpriteTransform.Rotation = Horizontal ? 90 : 0;
            HeadSprite.VertFlip = Flipped;

            // Entering Wait through the setter also zeroes ThwompDelay.
            CurrentAction = eThwompWormAction.Wait;
            Extent = MinimumExtent;
        }

        /// <summary>
        /// The Update loop for the Thwomp.
        /// </summary>
        private void Update()
        {
            /// Check to see if the timer has expired.

            if ((CurrentAction == eThwompWormAction.Wait) && (ThwompDelay >= MinimumThwompDelay))
            {
                // Only the first player in the collection is considered. The player must sit
                // within 100 units across the lunge axis, and then ahead of the anchor by less
                // than ThwompRange. Horizontal worms compare against the player's Location.Y
                // raised by half its collision height. Flipped looks toward smaller X for a
                // horizontal worm and toward larger Y for a vertical one.
                Player lP = Main.PlayerCollection.GameObjectsList[0];

                if (Horizontal)
                {
                    /// Look for a -player right below or above me

                    if (Math.Abs((lP.Location.Y - lP.CollisionBox.H / 2f) - Location.Y) < 100)
                    {
                        if ((Flipped && (lP.Location.X < Location.X && lP.Location.X > Location.X - ThwompRange))
                         || (!Flipped && (lP.Location.X >= Location.X && lP.Location.X < Location.X + ThwompRange)))
                        {
                            CurrentAction = eThwompWormAction.Thwomp;
                        }
                    }
                }
                else
                {
                    /// Look for a -player below me

                    if (Math.Abs(lP.Location.X - Location.X) < 100)
                    {
                        if ((Flipped && (lP.Location.Y > Location.Y && lP.Location.Y < Location.Y + ThwompRange))
                         || (!Flipped && (lP.Location.Y < Location.Y && lP.Location.Y > Location.Y - ThwompRange)))
                        {
                            CurrentAction = eThwompWormAction.Thwomp;
                        }
                    }
                }
            }

            // The counter runs in every state, but it only matters in Wait, and entering Wait
            // resets it.
            ThwompDelay += Core.TimeElapsed;

            /// —Thwomp
				
            /// The thwomp state moves the Thwomp towards the wall quickly ( ThwompSpeed )

            if (CurrentAction == eThwompWormAction.Thwomp)
            {
                // Tentative new length; with a step of 1/60 it grows by 8 units. Extent is only
                // committed if the tip at that length stays clear of solid tiles.
                float lExtent = Extent + (ThwompSpeed * Core.TimeElapsed);

                bool lThwomped = false;

                if (Horizontal)
                {
                    // Probes the tile column at the tip, spanning the collision box's vertical
                    // extent as built by the previous Update.
                    if (Layer.IsTileColumnSolid(Location.X + (Flipped ? -lExtent : lExtent), Location.Y + CollisionBox.Y1, Location.Y + CollisionBox.Y2))
                    {
                        lThwomped = true;
                    }
                }
                else
                {
                    // Same probe for a vertical worm: the row at the tip, spanning the collision
                    // box's horizontal extent. Flipped extends toward larger Y.
                    if (Layer.IsTileRowSolid(Location.Y + (Flipped ? lExtent : -lExtent), Location.X + CollisionBox.X1, Location.X + CollisionBox.X2, false))
                    {
                        lThwomped = true;
                    }
                }

                // On a hit, Extent keeps its last clear value, so the tip stops short of the wall
                // rather than inside it.
                if (lThwomped)
                {
                    /// We hit the wall/floor.  Oinkum.

                    CurrentAction = eThwompWormAction.WaitForIt;
                }
                else
                {
                    Extent = lExtent;
                }
            }
            /// —Wait For It
			
            /// The Thwomp waits for a couple frames before retracting.

            else if (CurrentAction == eThwompWormAction.WaitForIt)
            {
                // Hold time in WaitForIt; it was reset to 0 when the state was entered.
                WaitForItTime += Core.TimeElapsed;

                if (WaitForItTime >= WaitForItLength)
                {
                    CurrentAction = eThwompWormAction.Retract;
                }
            }
            /// —Retract
				
            /// The retract state retracts the Thwomp from the wall towards its original position at speed MaximumRetractSpeed.

            else if (CurrentAction == eThwompWormAction.Retract)
            {
                // Counts from 0 at the start of each retract and produces a linear speed ramp.
                RetractSpeedTime += Core.TimeElapsed;

                // Speed ramps from 0 to MaximumRetractSpeed over MaximumRetractSpeedLength and
                // then stays at the cap. For example, 0.5 in gives 288 * 0.5 = 144, so a step of
                // 0.1 shortens Extent by 14.4.
                Extent -= MaximumRetractSpeed * Math.Min(RetractSpeedTime / MaximumRetractSpeedLength, 1) * Core.TimeElapsed;

                if (Extent <= MinimumExtent)
                {
                    // The clamp keeps the rest length exact even when the last step overshoots
                    // below it.
                    Extent = MinimumExtent;
                    CurrentAction = eThwompWormAction.Wait;
                }
            }

            if (Horizontal)
            {
                // The head's origin is placed 60 units short of the tip. At Extent 160 this gives
                // 100, negated when Flipped.
                HeadSprite.SpriteTransform.Origin = new Vector2(Flipped ? -Extent + 60 : Extent - 60, 0);
            }
            else
            {
                HeadSprite.SpriteTransform.Origin = new Vector2(0, Flipped ? Extent - 60 : -Extent + 60);
            }

            // The origin must be set before the sprite's Update so that the update sees the new
            // tip position.
            HeadSprite.Update();

            if (Horizontal)
            {
                // The visual box runs from the anchor to the tip and is 200 units wide across the
                // lunge axis. The collision box narrows that width to 40 but keeps the full
                // length.
                BoundingBox = Flipped ? new BoundingBox2D(-Extent, -100, 0, 100) : new BoundingBox2D(0, -100, Extent, 100);
                CollisionBox = new BoundingBox2D(BoundingBox.X1, -20, BoundingBox.X2, 20);
            }
            else
            {
                BoundingBox = Flipped ? new BoundingBox2D(-100, 0, 100, Extent) : new BoundingBox2D(-100, -Extent, 100, 0);
                CollisionBox = new BoundingBox2D(-20, BoundingBox.Y1, 20, BoundingBox.Y2);
            }
        }

        /// <summary>
        /// Changes the current action.
        /// </summary>
        void ChangeCurrentAction(eThwompWormAction NewAction)
        {
            switch (NewAction)
            {
                case eThwompWormAction.Wait:
                    // Restarts the cooldown that gates the next player check.
                    ThwompDelay = 0;
                    break;

                case eThwompWormAction.Thwomp:
					// Plays when the lunge starts.
					Main.SoundEffects.Play(Main.SoundEffects.ThwompWormThwomp);
                    break;

                case eThwompWormAction.WaitForIt:
                    // Restarts the hold timer before WaitForIt begins counting.
                    WaitForItTime = 0;
                    break;
					
				case eThwompWormAction.Retract:
					// Restarts the speed ramp and plays the impact sound as the retract begins.
					RetractSpeedTime = 0;
					Main.SoundEffects.Play(Main.SoundEffects.ThwompWormWall);
					break;
            }

            // Written after the switch so that every case runs before the new state is visible.
            fCurrentAction = NewAction;
        }

        /// <summary>
        /// The draw loop for the Thwomp.
        /// </summary>
        private void Draw()
        {
            // White tint and a null effect are set each draw and copied to every segment below.
            HeadSprite.TintColor = Color.White;
            HeadSprite.CustomEffect = null;
            HeadSprite.Draw();

            // Segments are spaced 90 units apart, starting 150 behind the tip and stopping once d
            // drops to -45 or below. Extent 160 yields one segment, at d = 10. Extent 400 yields
            // four, at 250, 160, 70 and -20.
            for (float d = Extent - 150f; d > -45; d -= 90)
            {
                // A sideways offset of up to ±7 units. Its phase advances by 4 per second and
                // shifts by 90/50 = 1.8 per segment away from the head, so a wave travels along
                // the body.
                float Wave = (float)Math.Sin((Extent - 150f - d) / 50f + Core.DrawTime.TotalGameTime.TotalSeconds * 4d) * 7;

                // A fresh sprite is built for each segment on every draw; no segment state
                // survives between frames.
                cSprite MidSprite = new cSprite();
                // Places the segment d units along the lunge axis (sign chosen by Horizontal and
                // Flipped), with Wave on the other axis, using the same sheet with 2 where the
                // head passes 1.
                MidSprite.Init(ThwompWormSheet, Horizontal ? Flipped ? -d : d : Wave, !Horizontal ? Flipped ? d : -d : Wave, 2);
                MidSprite.VertFlip = HeadSprite.VertFlip;
                MidSprite.SpriteTransform.Rotation = HeadSprite.SpriteTransform.Rotation;
                MidSprite.TintColor = HeadSprite.TintColor;
                MidSprite.CustomEffect = HeadSprite.CustomEffect;
                /// Hack to get around the sin setting the time to some weird value.
                MidSprite.ForceAnimationTime((float)Core.DrawTime.TotalGameTime.TotalSeconds);

                MidSprite.Draw();
            }
        }

        #endregion

        #region IGameObject Interface

        /// <summary>
        /// Set to -1 on initialize and otherwise read and written only through these accessors.
        /// </summary>
        int PrevObjectIndex;
        public int Internal_GetPrevObjectIndex() { return PrevObjectIndex; }
        public void Internal_SetPrevObjectIndex(int PrevObjectIndex) { this.PrevObjectIndex = PrevObjectIndex; }

        public bool Destroy;
        public bool Internal_GetDestroy() { return Destroy; }

        public bool Teleport;
        public bool Internal_GetTeleport() { return Teleport; }

        public Vector2 Location;
        public void Internal_GetLocation(out Vector2 Location) { Location = this.Location; }

        public BoundingBox2D BoundingBox;
        public void Internal_GetBoundingBox(out BoundingBox2D BoundingBox) { BoundingBox = this.BoundingBox; }

        public BoundingBox2D CollisionBox;
        public void Internal_GetCollisionBox(out BoundingBox2D CollisionBox) { CollisionBox = this.CollisionBox; }

        private cGameObjectCollection<ThwompWorm> ParentCollection;
        public cGameObjectCollectionBase Internal_GetParentCollection() { return ParentCollection; }

        public cLayer Layer;

        Vector2 OldLocation;
        public Vector2 CollisionStepMovement;

        public void Internal_Initialize(cGameObjectCollection<ThwompWorm> ParentCollection, cLayer Layer)
        {
            // Layer must be set before any Update, because the lunge probes its tiles.
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;

            // -1 is the value this object starts with before the collection ever assigns an index.
            PrevObjectIndex = -1;

            // Makes the first Internal_UpdateWithCollisions discard any movement, so the spawn
            // position never produces a collision step.
            this.Teleport = true;

            Initialize();

            /// Initialize this here since Update will never get called for this object while it is not
            /// paused.

            OldLocation = Location;
        }

        public void Internal_Kill()
        {
        }

        public void Internal_PrepareForCollision()
        {
            // Rewinds to the position at the start of the frame. Each
            // Internal_DoCollisionStepMovement call then adds one slice of the frame's movement.
            Location = OldLocation;
        }

        public void Internal_DoCollisionStepMovement()
        {
            // One slice of movement. After Core.NumberOfCollisionSteps slices from OldLocation,
            // the object has covered the whole frame's movement, unless tile collisions pushed it.
            Location += CollisionStepMovement;
        }

        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            /// I wanted to have this in Internal_UpdateWithCollisions below Update, but I pulled it up
            /// here so that it uses the bounding box from the later if there are multiple collision
            /// steps

            /// Now we offset the necessary variables to create a brand new bounding box.

            BoundingBox2D lTempBoundingBox = new BoundingBox2D(ref CollisionBox, ref Location);

            // Tile resolution runs only when the collection enables it, a tile map exists, and the
            // object moved this frame. Each pass of the loop pushes out of one tile and then
            // rebuilds the box from the new Location.
            if (ParentCollection.CollideWithTileMap && Layer.TileMap != null && Location != OldLocation)
            {
                cTileMap lMap = Layer.TileMap; cTileSet lTileSet = lMap.TileSet; int lTW = lTileSet.TileWidth, lTH = lTileSet.TileHeight;

                bool lCollisionsResolved = false;

                while (!lCollisionsResolved)
                {
                    /// Create smaller bounding boxes

                    int lLeftTile = (int)lTempBoundingBox.X1 / lTW, lTopTile = (int)lTempBoundingBox.Y1 / lTH;
                    // Integer division maps the world-space box edges to tile indices; a box edge
                    // exactly on a boundary falls in the next tile.
                    int lRightTile = (int)lTempBoundingBox.X2 / lTW, lBottomTile = (int)lTempBoundingBox.Y2 / lTH;

                    /// Restrict the tile checking to the bounds of the map.

                    if (lLeftTile < 0)
                    { lLeftTile = 0; }
                    if (lTopTile < 0)
                    { lTopTile = 0; }

                    // Clamps the range to the map; without this, the Map lookups below would index
                    // out of range.
                    if (lRightTile >= lMap.Width)
                    { lRightTile = lMap.Width - 1; }
                    if (lBottomTile >= lMap.Height)
                    { lBottomTile = lMap.Height - 1; }

                    // An empty range means the box lies wholly outside the map, so there is
                    // nothing to test.
                    if (lLeftTile > lRightTile || lTopTile > lBottomTile) break;
                    // Upper bound on the tiles gathered: one full column plus one full row, even
                    // though the row may skip the shared corner.
                    int lCollisionTestsCount =
                        (lBottomTile - lTopTile + 1) /* Left column tiles */ + (lRightTile - lLeftTile + 1) /* Bottom row tiles */;

                    // Grows the shared Core.TilesToCheck buffer only when it is too small; it is
                    // reused across objects and never shrunk.
                    if (Core.TilesToCheck.Length < lCollisionTestsCount)
                    { Core.TilesToCheck = new Point[lCollisionTestsCount]; }

                    int lCount = 0;

                    /// First, let's look at the sides of the player.

                    if (CollisionStepMovement.X > 0)
                    {
                        // Moving right tests the right column and moving left tests the left
                        // column; with no X movement, no column is tested.
                        for (int TileY = lTopTile; TileY <= lBottomTile; TileY++)
                        {
                            Core.TilesToCheck[lCount++] = new Point(lRightTile, TileY);
                        }
                    }
                    else if (CollisionStepMovement.X < 0)
                    {
                        for (int TileY = lTopTile; TileY <= lBottomTile; TileY++)
                        {
                            Core.TilesToCheck[lCount++] = new Point(lLeftTile, TileY);
                        }
                    }

                    /// Second, the checks on the top and bottom.

                    if (CollisionStepMovement.Y > 0)
                    {
                        // When X moved, the corner tile already sits in the column, so the row
                        // skips it. Moving right drops the rightmost tile and moving left drops
                        // the leftmost. With no X movement, the full row is tested.
                        int TileX = CollisionStepMovement.X >= 0 ? lLeftTile : lLeftTile + 1;
                        while (TileX <= (CollisionStepMovement.X <= 0 ? lRightTile : lRightTile - 1))
                        {
                            Core.TilesToCheck[lCount++] = new Point(TileX, lBottomTile);
                            TileX++;
                        }
                    }
                    else if (CollisionStepMovement.Y < 0)
                    {
                        int TileX = CollisionStepMovement.X >= 0 ? lLeftTile : lLeftTile + 1;
                        while (TileX <= (CollisionStepMovement.X <= 0 ? lRightTile : lRightTile - 1))
                        {
                            Core.TilesToCheck[lCount++] = new Point(TileX, lTopTile);
                            TileX++;
                        }
                    }

                    /// Assume that we don't need to move this object out any more than it is, until a
                    /// collision is actually found.

                    lCollisionsResolved = true;

                    // Stops at the first tile that needs a push, so each pass of the while loop
                    // resolves at most one tile.
                    for (int CheckCounter = 0; CheckCounter < lCount && lCollisionsResolved != false; CheckCounter++)
                    {
                        int lTileX = Core.TilesToCheck[CheckCounter].X, lTileY = Core.TilesToCheck[CheckCounter].Y;

                        // A TileID of ushort.MaxValue marks an empty cell and is skipped.
                        if (lMap.Map[lTileX, lTileY].TileID != ushort.MaxValue)
                        {
                            eTileSolidity lTileSolidity = lTileSet.TileList[lMap.Map[lTileX, lTileY].TileID].Solidity;

                            // Solid tiles push from any side. The one-way-top branch below only
                            // catches downward movement through the tile's top edge. Its
                            // CollisionX traces the step back to where the box bottom crossed the
                            // tile top: for a step of (2, 4) and a 3-unit overshoot, it is
                            // Location.X - 1.5.
                            if (lTileSolidity == eTileSolidity.Solid)
                            {
                                /// Figured out where the collision was, and how much to move the
                                /// player out of the way in each direction

                                float MoveX;
                                // The push that puts the box edge flush with the tile side it
                                // entered from; this is negative when moving right or down.
                                if (CollisionStepMovement.X > 0)
                                { MoveX = -(lTempBoundingBox.X2 - (lTileX * lTW)); }
                                else
                                { MoveX = ((lTileX + 1) * lTW) - lTempBoundingBox.X1; }

                                float MoveY;
                                if (CollisionStepMovement.Y > 0)
                                { MoveY = -(lTempBoundingBox.Y2 - (lTileY * lTH)); }
                                else
                                { MoveY = ((lTileY + 1) * lTH) - lTempBoundingBox.Y1; }

                                /// Figure out how long it would take to move out in each direction
                                /// at the player's current speed.

                                float MoveTimeX = CollisionStepMovement.X == 0 ? float.MaxValue : Math.Abs((MoveX) / CollisionStepMovement.X);
                                // How many steps of current movement each push equals. For
                                // example, an overlap of 6 with a step of 4 gives 1.5. An axis
                                // with no movement gets float.MaxValue, so it is never chosen
                                // unless both times are equal.
                                float MoveTimeY = CollisionStepMovement.Y == 0 ? float.MaxValue : Math.Abs((MoveY) / CollisionStepMovement.Y);

                                /// Hack to allow for seemless tile walking.

                                if (CollisionStepMovement.X != 0)
                                {
                                    if (CollisionStepMovement.Y > 0)
                                    {
                                        // If the tile behind on the vertical axis is also solid, a
                                        // vertical push would land in that tile, so the vertical
                                        // option is removed. This lets the object slide along runs
                                        // of floor or ceiling tiles.
                                        if (lTileY - 1 >= 0 && lMap.Map[lTileX, lTileY - 1].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity TopTileSolidity = lTileSet.TileList[lMap.Map[lTileX, lTileY - 1].TileID].Solidity;
                                            if (TopTileSolidity == eTileSolidity.Solid)
                                            {
                                                MoveTimeY = float.MaxValue;
                                            }
                                        }
                                    }
                                    else if (CollisionStepMovement.Y < 0)
                                    {
                                        if (lTileY + 1 < lMap.Height && lMap.Map[lTileX, lTileY + 1].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity TopTileSolidity = lTileSet.TileList[lMap.Map[lTileX, lTileY + 1].TileID].Solidity;
                                            if (TopTileSolidity == eTileSolidity.Solid)
                                            {
                                                MoveTimeY = float.MaxValue;
                                            }
                                        }
                                    }
                                }
                                if (CollisionStepMovement.Y != 0)
                                {
                                    if (CollisionStepMovement.X > 0)
                                    {
                                        // The same rule on the other axis: a solid neighbour
                                        // behind horizontally rules out the horizontal push, so
                                        // the object slides along walls.
                                        if (lTileX - 1 >= 0 && lMap.Map[lTileX - 1, lTileY].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity BackTileSolidity = lTileSet.TileList[lMap.Map[lTileX - 1, lTileY].TileID].Solidity;
                                            if (BackTileSolidity == eTileSolidity.Solid)
                                            {
                                                MoveTimeX = float.MaxValue;
                                            }
                                        }
                                    }
                                    else if (CollisionStepMovement.X < 0)
                                    {
                                        if (lTileX + 1 < lMap.Width && lMap.Map[lTileX + 1, lTileY].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity BackTileSolidity = lTileSet.TileList[lMap.Map[lTileX + 1, lTileY].TileID].Solidity;
                                            if (BackTileSolidity == eTileSolidity.Solid)
                                            {
                                                MoveTimeX = float.MaxValue;
                                            }
                                        }
                                    }
                                }

                                /// Test to see which direction will make it so we can move out of the collision
                                /// area the fastest.

                                if (MoveTimeX < MoveTimeY)
                                {
                                    // Takes the cheaper axis and adds 0.1 more, so the box ends
                                    // just clear of the tile instead of touching it. A tie goes to
                                    // the vertical push.
                                    Location.X += MoveX + (CollisionStepMovement.X > 0 ? -.1f : .1f);
                                }
                                else
                                {
                                    Location.Y += MoveY + (CollisionStepMovement.Y > 0 ? -.1f : .1f);
                                }

                                // Forces another pass so that tiles covered by the moved box are
                                // tested again.
                                lCollisionsResolved = false;
                                break;
                            }
                            else if (lTileSolidity == eTileSolidity.OneWayTop)
                            {
                                /// Check that we moved down and that this object is above the tile
                                /// in question after the move.

                                if (CollisionStepMovement.Y <= 0 || lTileY != lBottomTile || (lTempBoundingBox.Y2 - CollisionStepMovement.Y) > lTileY * lTH) { continue; }

                                /// Determine the x location of the collision in the lower-left corner of the bounding box
                                /// before the move was issued.

                                float CollisionX = Location.X - (CollisionStepMovement.X / CollisionStepMovement.Y) * (lTempBoundingBox.Y2 - (lTileY * lTH));

                                /// Test for an actual collision.

                                if ((CollisionX + CollisionBox.X1) >= (lTileX + 1) * lTW || (CollisionX + CollisionBox.X2) <= lTileX * lTW) { continue; }

                                /// We have a collision.  Move the object to the top of the tile.

                                Location.Y = (lTileY * lTH) - CollisionBox.Y2 - .1f;

                                // After the snap to the tile top, another pass checks the new
                                // position.
                                lCollisionsResolved = false;
                                break;
                            }
                        }
                    }

                    // Rebuilds the world-space box from the pushed Location for the next pass of
                    // the loop.
                    lTempBoundingBox.Set(ref CollisionBox, ref Location);
                }
            }

            // Hands this object by ref to the collection of each listed type. Internal_Collide
            // below is empty, so contacts reported back to it have no effect.
            if (ParentCollection.CollideWithObjectTypes != null)
            {
                foreach (Type GameObjectType in ParentCollection.CollideWithObjectTypes)
                {
                    Core.GameObjects.GameObjectCollections[GameObjectType].CollisionCheckOnLayer(ref this, ObjectIndex, LayerIndex);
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

        public void Internal_UpdateWithCollisions()
        {
            // Records the start of the frame; Internal_PrepareForCollision rewinds to this point.
            OldLocation = Location;

            Update();

            // A teleport makes this frame's movement count as zero, so no collision steps sweep
            // across the jump.
            if (Teleport)
            {
                Teleport = false;
                OldLocation = Location;
            }

            // Splits the frame's movement into equal steps. For example, a move of (12, 0) over 4
            // steps gives (3, 0) per step.
            CollisionStepMovement = Location != OldLocation ? ((Location - OldLocation) / Core.NumberOfCollisionSteps) : Vector2.Zero;
        }

        public void Internal_Draw()
        {
            // Draw places the head and segments by offsets only, so the display's local origin is
            // set to this object's Location first.
            Display.LocalLocation = Location;

            Draw();
        }

        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
        }

        #endregion II
    }
}
