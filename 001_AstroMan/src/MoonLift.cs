/*
 * Defines a moving lift object for a tile-based platformer built on the Quail2D game-object
 * framework. The Internal_ members form its IGameObject interface, and the private Initialize,
 * Update, LateUpdate and Draw methods hold the lift's own behaviour. Each update spends
 * accumulated distance one unit at a time on the integer track position LocationX/LocationY. The
 * lift is steered by the tile under that position in a companion layer and, for a ridden manual
 * lift, by held input. The float Location is rebuilt from those integers plus a fractional lead,
 * and Internal_UpdateWithCollisions splits the frame's movement into CollisionStepMovement so the
 * rewind, step and check methods can replay it against the tile map. While the player rides, the
 * lift positions the player object, scrolls the camera and draws the player sprite itself.
 */
using Microsoft.Xna.Framework;
using Quail2D;
using Microsoft.Xna.Framework.Graphics;
using System;


namespace AstroMan
{
    /// <summary>
    /// Being a struct, a MoonLift is a value, so changes made through a copy do not reach the
    /// stored lift; collision code passes it as ref this for that reason.
    /// </summary>
    public struct MoonLift : IGameObject<MoonLift>
    {
        #region IGameObject Members

        /// <summary>
        /// Set in Internal_Initialize; supplies the CollideWithTileMap flag and the
        /// CollideWithObjectTypes list read by Internal_CheckForCollisions.
        /// </summary>
        cGameObjectCollection<MoonLift>     ParentCollection;
        /// <summary>
        /// Update reads its TileMap for tile sizes and offsets its ItemIndex to find the layer with
        /// the steering tiles, and LateUpdate uses its Size to clamp the camera.
        /// </summary>
        public cLayer                       Layer;

        /// <summary>
        /// Starts at -1 in Internal_Initialize; this struct only stores and returns it.
        /// </summary>
        int                                 PrevObjectIndex;

        /// <summary>
        /// Position at the start of the current update; the frame's movement is Location minus
        /// this, and Internal_PrepareForCollision rewinds to it.
        /// </summary>
        Vector2                             OldLocation;
        /// <summary>
        /// One collision step's share of this frame's movement, zero when the lift did not move;
        /// its signs choose which tile edges Internal_CheckForCollisions tests and which way it
        /// pushes.
        /// </summary>
        public Vector2                      CollisionStepMovement;

        /// <summary>
        /// Only returned by Internal_GetDestroy; nothing in this struct sets it.
        /// </summary>
        public bool                         Destroy;
        /// <summary>
        /// When true, the next Internal_UpdateWithCollisions takes the new position as a jump with
        /// no swept movement; Internal_Initialize sets it so the first Update's placement from
        /// LocationX/LocationY is not collided along the way.
        /// </summary>
        public bool                         Teleport;
        /// <summary>
        /// Float position used for drawing and collision; Update rebuilds it each frame from
        /// LocationX/LocationY, and the collision code may then nudge it.
        /// </summary>
        public Vector2                      Location;
        /// <summary>
        /// Drawn extent, rebuilt at the end of Update from the sprites.
        /// </summary>
        public BoundingBox2D                BoundingBox;
        /// <summary>
        /// Offsets relative to Location; Initialize picks the size by the kind of lift.
        /// </summary>
        public BoundingBox2D                CollisionBox;

        public int Internal_GetPrevObjectIndex() { return PrevObjectIndex; }
        public void Internal_SetPrevObjectIndex(int PrevObjectIndex) { this.PrevObjectIndex = PrevObjectIndex; }

        public bool Internal_GetDestroy() { return Destroy; }
        public bool Internal_GetTeleport() { return Teleport; }
        public void Internal_GetLocation(out Vector2 Location) { Location = this.Location; }
        public void Internal_GetBoundingBox(out BoundingBox2D BoundingBox) { BoundingBox = this.BoundingBox; }
        public void Internal_GetCollisionBox(out BoundingBox2D CollisionBox) { CollisionBox = this.CollisionBox; }
        public cGameObjectCollectionBase Internal_GetParentCollection() { return ParentCollection; }

        /// <summary>
        /// The lift's settings (Automated, Long, Hazard, Fast, Lava, Invisible, an automated lift's
        /// starting Direction, LocationX/LocationY and Location) have to be set before this call,
        /// because Initialize reads them and OldLocation is copied from Location.
        /// </summary>
        public void Internal_Initialize(cGameObjectCollection<MoonLift> ParentCollection, cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;
            
            PrevObjectIndex = -1;

            Teleport = true;

            Initialize();

            // Copied after Initialize so the first frame's movement is measured from the starting
            // Location.
            OldLocation = Location;
        }

        public void Internal_Kill()
        {
        }

        /// <summary>
        /// Rewinds to the pre-update position so the frame's movement can be replayed in
        /// CollisionStepMovement increments; this only makes sense after
        /// Internal_UpdateWithCollisions has stored OldLocation.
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
        /// Resolves the current position against solid and one-way tiles, then hands the lift to
        /// each collection named in CollideWithObjectTypes; ObjectIndex and LayerIndex are only
        /// forwarded to those collections.
        /// </summary>
        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            // World-space collision bounds: CollisionBox offset by Location.
            BoundingBox2D MyBounds = new BoundingBox2D(ref CollisionBox, ref Location);

            // Skipped when the lift did not move this frame, since every push direction depends on
            // the movement direction.
            if (ParentCollection.CollideWithTileMap && Layer.TileMap != null && Location != OldLocation)
            {
                cTileMap         TileMap = Layer.TileMap;
                cTileSet         TileSet = TileMap.TileSet;

                int              TileWidth = TileSet.TileWidth;
                int              TileHeight = TileSet.TileHeight;

                bool             Done = false;

                // Each pass pushes out of at most one solid tile and then rebuilds the bounds,
                // repeating until a pass finds nothing to push against.
                while (!Done)
                {
                    // Tile range covered by the bounds; for example with 32-pixel tiles and X1 =
                    // 10, X2 = 70 the columns are 0 to 2.
                    int          MinX = (int)MyBounds.X1 / TileWidth,
                                 MinY = (int)MyBounds.Y1 / TileHeight,
                                 MaxX = (int)MyBounds.X2 / TileWidth,
                                 MaxY = (int)MyBounds.Y2 / TileHeight;

                    // Clamp to the map; a box lying wholly outside it leaves an empty range and
                    // ends the loop.
                    if (MinX < 0) { MinX = 0; }
                    if (MinY < 0) { MinY = 0; }
                    if (MaxX >= TileMap.Width) { MaxX = TileMap.Width - 1; }
                    if (MaxY >= TileMap.Height) { MaxY = TileMap.Height - 1; }
                    if (MinX > MaxX || MinY > MaxY) break;

                    // Only the leading column and the leading row are gathered, so rows plus
                    // columns is enough room; the shared Core.TilesToCheck buffer only ever grows.
                    int          NumberOfTilesToCheck = (MaxY - MinY + 1) + (MaxX - MinX + 1);

                    if (Core.TilesToCheck.Length < NumberOfTilesToCheck)
                    {
                        Core.TilesToCheck = new Microsoft.Xna.Framework.Point[NumberOfTilesToCheck];
                    }

                    int          Count = 0;

                    // The column on the side the lift is moving toward, over all rows.
                    if (CollisionStepMovement.X > 0)
                    {
                        // Moving right

                        for (int y = MinY; y <= MaxY; y++)
                        {
                            Core.TilesToCheck[Count++] = new Point(MaxX, y);
                        }
                    }
                    else if (CollisionStepMovement.X < 0)
                    {
                        // Moving left

                        for (int y = MinY; y <= MaxY; y++)
                        {
                            Core.TilesToCheck[Count++] = new Point(MinX, y);
                        }
                    }

                    // The leading row; the loop bounds drop the corner cell the column already
                    // added, so moving right and down over columns 0 to 2 adds columns 0 and 1
                    // only.
                    if (CollisionStepMovement.Y > 0)
                    {
                        // Moving down

                        for (int x = CollisionStepMovement.X >= 0 ? MinX : MinX + 1; x <= (CollisionStepMovement.X <= 0 ? MaxX : MaxX - 1); x++)
                        {
                            Core.TilesToCheck[Count++] = new Point(x, MaxY);
                        }
                    }
                    else if (CollisionStepMovement.Y < 0)
                    {
                        // Moving up

                        for (int x = CollisionStepMovement.X >= 0 ? MinX : MinX + 1; x <= (CollisionStepMovement.X <= 0 ? MaxX : MaxX - 1); x++)
                        {
                            Core.TilesToCheck[Count++] = new Point(x, MinY);
                        }
                    }

                    // Assume this pass is clean; a push below clears Done to request another pass.
                    Done = true;


                    for (int i = 0; i < Count && Done != false; i++)
                    {
                        int      x = Core.TilesToCheck[i].X,
                                 y = Core.TilesToCheck[i].Y;

                        // ushort.MaxValue marks an empty cell, which is skipped.
                        if (TileMap.Map[x, y].TileID != ushort.MaxValue)
                        {
                            eTileSolidity   Solidity = TileSet.TileList[TileMap.Map[x, y].TileID].Solidity;

                            if (Solidity == eTileSolidity.Solid)
                            {
                                float   HorzDistanceToMove, VertDistanceToMove;

                                // Moving right gives a negative shift that puts X2 on the tile's
                                // left edge; otherwise, including no horizontal movement, a
                                // positive shift puts X1 on the tile's right edge. The vertical
                                // pair below works the same way with Y2 and Y1.
                                if (CollisionStepMovement.X > 0) { HorzDistanceToMove = -(MyBounds.X2 - (x * TileWidth)); }
                                else { HorzDistanceToMove = ((x + 1) * TileWidth) - MyBounds.X1; }

                                if (CollisionStepMovement.Y > 0) { VertDistanceToMove = -(MyBounds.Y2 - (y * TileHeight)); }
                                else { VertDistanceToMove = ((y + 1) * TileHeight) - MyBounds.Y1; }

                                // Dividing by the step speed gives how many steps back each exit
                                // lies, so the axis that entered the tile most recently wins. With
                                // 32-pixel tiles and a step of (4, 1), X2 = 66 against column 2
                                // gives -2 and ratio 0.5, while Y2 = 97 against row 3 gives -1 and
                                // ratio 1, so the push is horizontal. An axis with no movement
                                // gets float.MaxValue and can't win.
                                float   HorzDistanceToMove2 = CollisionStepMovement.X == 0 ? float.MaxValue : Math.Abs(HorzDistanceToMove / CollisionStepMovement.X),
                                        VertDistanceToMove2 = CollisionStepMovement.Y == 0 ? float.MaxValue : Math.Abs(VertDistanceToMove / CollisionStepMovement.Y);

                                // When moving sideways, a vertical push is ruled out if the cell
                                // it would push into is also solid (above when falling, below when
                                // rising), so stacked solid tiles behave as one wall.
                                if (CollisionStepMovement.X != 0)
                                {
                                    if (CollisionStepMovement.Y > 0)
                                    {
                                        if (y - 1 >= 0 && TileMap.Map[x, y - 1].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity   Solidity2 = TileSet.TileList[TileMap.Map[x, y - 1].TileID].Solidity;

                                            if (Solidity2 == eTileSolidity.Solid)
                                            {
                                                VertDistanceToMove2 = float.MaxValue;
                                            }
                                        }
                                    }
                                    else if (CollisionStepMovement.Y < 0)
                                    {
                                        if (y + 1 < TileMap.Height && TileMap.Map[x, y + 1].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity   Solidity2 = TileSet.TileList[TileMap.Map[x, y + 1].TileID].Solidity;

                                            if (Solidity2 == eTileSolidity.Solid)
                                            {
                                                VertDistanceToMove2 = float.MaxValue;
                                            }
                                        }
                                    }
                                }

                                // Likewise a horizontal push is ruled out when the neighbouring
                                // cell it would land in is solid, so a row of solid tiles behaves
                                // as one floor or ceiling.
                                if (CollisionStepMovement.Y != 0)
                                {
                                    if (CollisionStepMovement.X > 0)
                                    {
                                        if (x - 1 >= 0 && TileMap.Map[x - 1, y].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity   Solidity2 = TileSet.TileList[TileMap.Map[x - 1, y].TileID].Solidity;

                                            if (Solidity2 == eTileSolidity.Solid)
                                            {
                                                HorzDistanceToMove2 = float.MaxValue;
                                            }
                                        }
                                    }
                                    else if (CollisionStepMovement.X < 0)
                                    {
                                        if (x + 1 < TileMap.Width && TileMap.Map[x + 1, y].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity   Solidity2 = TileSet.TileList[TileMap.Map[x + 1, y].TileID].Solidity;

                                            if (Solidity2 == eTileSolidity.Solid)
                                            {
                                                HorzDistanceToMove2 = float.MaxValue;
                                            }
                                        }
                                    }
                                }

                                // The extra 0.1 leaves the edge clear of the tile; without it a
                                // right or bottom edge lying exactly on the tile boundary would
                                // still map into that tile through the integer division above.
                                if (HorzDistanceToMove2 < VertDistanceToMove2)
                                {
                                    Location.X += HorzDistanceToMove + (CollisionStepMovement.X > 0 ? -0.1f : 0.1f);
                                }
                                else
                                {
                                    Location.Y += VertDistanceToMove + (CollisionStepMovement.Y > 0 ? -0.1f : 0.1f);
                                }

                                // Break so the bounds are rebuilt before any further tile is
                                // looked at.
                                Done = false;
                                break;
                            }
                            else if (Solidity == eTileSolidity.OneWayTop)
                            {
                                // One-way tiles stop only downward motion, only in the bottom row,
                                // and only when the bottom edge was at or above the tile top one
                                // step earlier, so the lift can pass through them upward or
                                // sideways.
                                if (CollisionStepMovement.Y > 0 && y == MaxY && MyBounds.Y2 - CollisionStepMovement.Y <= y * TileHeight)
                                {
                                    float   MyLocationX;

                                    // Back-projects along the step's slope to the X where the
                                    // bottom edge met the tile top; a step of (2, 4) with Y2 3
                                    // pixels below the top gives Location.X - 1.5.
                                    MyLocationX = Location.X - (CollisionStepMovement.X / CollisionStepMovement.Y) * (MyBounds.Y2 - (y * TileHeight));

                                    // Lands only if the box at that earlier X still overlapped
                                    // this tile's columns.
                                    if (MyLocationX + CollisionBox.X1 < (x + 1) * TileWidth &&
                                        MyLocationX + CollisionBox.X2 > x * TileWidth)
                                    {
                                        // Rests the bottom edge 0.1 above the tile top and asks
                                        // for another pass.
                                        Location.Y = y * TileHeight - CollisionBox.Y2 - 0.1f;
                                        Done = false;
                                    }
                                }
                            }
                        }
                    }

                    // Bounds follow any push before the next pass.
                    MyBounds.Set(ref CollisionBox, ref Location);
                }
            }

            // Object collisions run after tile resolution, so they see the resolved position; each
            // collection receives this lift by reference.
            if (ParentCollection.CollideWithObjectTypes != null)
            {
                foreach (Type GameObjectType in ParentCollection.CollideWithObjectTypes)
                {
                    Core.GameObjects.GameObjectCollections[GameObjectType].CollisionCheckOnLayer<MoonLift>(
                        ref this, ObjectIndex, LayerIndex); 
                }
            }
        }

        public void Internal_Update() { Update(); }
        public void Internal_LateUpdate() { LateUpdate(); }
        /// <summary>
        /// Runs Update and derives the per-step movement; a move of (12, 0) with
        /// Core.NumberOfCollisionSteps = 4 gives steps of (3, 0).
        /// </summary>
        public void Internal_UpdateWithCollisions()
        {
            OldLocation = Location;

            Update();

            // A teleport is folded into OldLocation so it produces no swept movement.
            if (Teleport) { Teleport = false; OldLocation = Location; }

            CollisionStepMovement = (Location != OldLocation) ?
                (Location - OldLocation) / Core.NumberOfCollisionSteps :
                Vector2.Zero;
        }

        public void Internal_Draw()
        {
            // Display.LocalLocation is set before Draw so the sprite draws can use the lift's
            // position.
            Display.LocalLocation = Location;

            Draw();
        }

        /// <summary>
        /// Nothing happens to a lift when another object collides with it.
        /// </summary>
        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U> { }

        #endregion

        #region Sprites

        /// <summary>
        /// Shared by every lift; must be assigned before any visible lift is initialized, since
        /// Initialize copies LiftSheet into the sprites and PlayerSheet into PlayerSprite.
        /// </summary>
        public static cSpriteSheet LiftSheet, PlayerSheet;

        #endregion

        #region Members

        /// <summary>
        /// Sprite is the lift body, SubSprite the part spun and drawn only for Hazard lifts, and
        /// PlayerSprite the player drawn while PlayerOn.
        /// </summary>
        cSprite                 Sprite, SubSprite, PlayerSprite;

        /// <summary>
        /// MoveSpeed is added once per ten-thousandth of Core.TimeElapsed into DistanceToMove;
        /// every 10000 accumulated is one unit of LocationX or LocationY, and the remainder carries
        /// into the next frame.
        /// </summary>
        uint                    MoveSpeed, DistanceToMove;

        /// <summary>
        /// Set by PlayerGotOn; while true the player's position, the camera and the player's
        /// drawing follow the lift, and held input steers a manual lift.
        /// </summary>
        bool                    PlayerOn;

        /// <summary>
        /// Axis of the last step, used to lead Location ahead of the integer position by the
        /// leftover fraction.
        /// </summary>
        eLiftDirection          LastDirection;

        /// <summary>
        /// Fraction kept from the last frame that made a step, reused on frames with no step so
        /// Location does not snap back.
        /// </summary>
        float                   LastProjectedDistance;

        /// <summary>
        /// Integer position before the most recent step; tile 114 compares it with the current one
        /// to tell which axis the lift just arrived on.
        /// </summary>
        public int              LastLocationX, LastLocationY;
        /// <summary>
        /// Integer track position; Location is derived from it, and its remainders modulo the tile
        /// size place the lift within a track cell.
        /// </summary>
        public int              LocationX, LocationY;

        /// <summary>
        /// Automated travel direction; no tile rule changes it for a manual lift, so a manual lift
        /// keeps the None set by Initialize.
        /// </summary>
        public eLiftDirection   Direction;

        /// <summary>
        /// Held input, reset to None at the start of each Update while PlayerOn; the tile rules
        /// combine it with Direction by OR.
        /// </summary>
        public eLiftDirection   HorzDirection, VertDirection;

        /// <summary>
        /// Automated makes the lift travel by itself; the other flags choose box, speed and
        /// animations, and Lava also moves the steering tiles to a different layer.
        /// </summary>
        public bool             Automated, Long, Hazard, Fast, Lava;

        /// <summary>
        /// Visible lifts get -1 and true here from Initialize; only TurnedOn is read in this
        /// struct, gating all movement.
        /// </summary>
        public int              PowerSwitchIndex;
        public bool             TurnedOn;

        /// <summary>
        /// Invisible lifts skip Initialize, Update and Draw entirely, so TurnedOn keeps its default
        /// of false.
        /// </summary>
        public bool             Invisible;

        #endregion
        
        #region Methods

        /// <summary>
        /// Builds sprites, collision box and speed from the kind flags, returning before any of it
        /// for Invisible lifts.
        /// </summary>
        private void Initialize()
        {
            if (Invisible) { return; }

            Sprite.SpriteSheet = LiftSheet;
            Sprite.TintColor = Color.White;
            Sprite.SpriteTransform = cTransform.Default.Move(0f, 0f);

            SubSprite.SpriteSheet = LiftSheet;
            SubSprite.TintColor = Color.White;
            SubSprite.SpriteTransform = cTransform.Default.Move(0f, 0f);

            // Automated sizes: Hazard is 50 by 50 centred on Location, while Long (144 wide) and
            // normal (96 wide) hang 24 below Location; speed is 240 if Fast, else 96.
            if (Automated)
            {
                if (Hazard)
                {
                    CollisionBox = new BoundingBox2D(-25, -25, 25, 25);
                    Sprite.RunAnimation(Lava ? 8 : 4);
                    SubSprite.RunAnimation(3);
                }
                else if (Long)
                {
                    CollisionBox = new BoundingBox2D(-72f, 0f, 72f, 24f);
                    Sprite.RunAnimation(Lava ? 5 : 0);
                }
                else
                {
                    CollisionBox = new BoundingBox2D(-48f, 0f, 48f, 24f);
                    Sprite.RunAnimation(Lava ? 6 : 1);
                }

                MoveSpeed = (uint)(Fast ? 240 : 96);
            }
            else
            {
                // Manual lifts start still and move only by held input at speed 240, with a
                // 120-wide box.
                Direction = eLiftDirection.None;

                MoveSpeed = 240;

                CollisionBox = new BoundingBox2D(-60f, 0f, 60f, 24f);

                Sprite.HorzFlip = true;
                
                Sprite.RunAnimation(Lava ? 7 : 2);

                PlayerSprite.Init(PlayerSheet, 0f, -30f, 20);
            }

            LastDirection = eLiftDirection.None;

            // No step has been taken yet, so the last position equals the start.
            LastLocationX = LocationX;
            LastLocationY = LocationY;

            PowerSwitchIndex = -1;
            TurnedOn = true;
        }

        /// <summary>
        /// Called by other code when the player boards; the flag is cleared again by a jump or when
        /// the player collection empties.
        /// </summary>
        public void PlayerGotOn() { PlayerOn = true; }

        /// <summary>
        /// Reads input while ridden, spends accumulated distance one unit at a time on the tile
        /// rules, then rebuilds Location, sprites and bounds.
        /// </summary>
        private void Update()
        {
            if (Invisible) { return; }

            // Drops the ride if the player object no longer exists.
            if (PlayerOn && Main.PlayerCollection.NumberOfObjects == 0) { PlayerOn = false; }
            
            // Time in ten-thousandths, truncated; at Core.TimeElapsed = 1/60 this is 166, so a
            // 96-speed lift gains 15936, which is one step with 5936 left over.
            uint            TimeElapsed = (uint)(Core.TimeElapsed * 10000);

            // HorzGap and VertGap are the cell-centre offsets where tracks cross or turn; Gap is
            // the margin at which stop tiles halt the lift.
            int             TileWidth = Layer.TileMap.TileSet.TileWidth,
                            TileHeight = Layer.TileMap.TileSet.TileHeight,
                            HorzGap = TileWidth / 2,
                            VertGap = TileHeight / 2,
                            Gap = 10;
            
            Player          Plr;
            
            bool            MoveMade = false;

            cTileMapTile    Tile;

            int             PrevLocationX, PrevLocationY;

            if (PlayerOn)
            {
                HorzDirection = eLiftDirection.None;
                VertDirection = eLiftDirection.None;

                // Jumping off recreates the player 2 above the lift, already jumping, and puts it
                // in slot 0 of the player collection.
                if (Main.IsJumpHeld())
                {
                    PlayerOn = false;

                    Plr = new Player();
                    Plr.Jump();
                    Plr.Location = new Vector2(Location.X, Location.Y - 2);
                    Plr.Internal_Initialize(Main.PlayerCollection, Layer);

                    Main.PlayerCollection.GameObjectsList[0] = Plr;
                }
                else
                {

                    // Left wins over Right and Up over Down when both are held.
                    if (Main.IsLeftHeld()) { HorzDirection = eLiftDirection.Left; }
                    else if (Main.IsRightHeld()) { HorzDirection = eLiftDirection.Right; }

                    if (Main.IsUpHeld()) { VertDirection = eLiftDirection.Up; }
                    else if (Main.IsDownHeld()) { VertDirection = eLiftDirection.Down; }

                }
            }

            if (TurnedOn)
            {
                DistanceToMove += MoveSpeed * TimeElapsed;

                // One iteration per unit step; the tile is read again each step so the lift reacts
                // as soon as it enters a new cell.
                while (DistanceToMove >= 10000)
                {
                    // Steering tile under the integer position, taken from the layer one past this
                    // one, or two past for Lava lifts.
                    Tile = Layer.LayerCollection[Layer.ItemIndex + (Lava ? 2 : 1)].GetTile(LocationX, LocationY);

                    PrevLocationX = LocationX;
                    PrevLocationY = LocationY;
                    
                    // Each pair of IDs, 108 apart, behaves the same; an unlisted ID leaves the
                    // position unchanged but still uses up the step.
                    switch (Tile.TileID)
                    {
                        // Vertical piece with an upper stop: rising halts within Gap of the cell's
                        // top, where an automated lift reverses and a manual one simply stays.
                        case 108:
                        case 216:
                            if (Direction == eLiftDirection.Up || VertDirection == eLiftDirection.Up)
                            {
                                if (LocationY % TileHeight <= Gap)
                                {
                                    Direction = Automated ? eLiftDirection.Down : eLiftDirection.None ;
                                }
                                else
                                {
                                    LocationY--;
                                }
                            }
                            else if (Direction == eLiftDirection.Down || VertDirection == eLiftDirection.Down)
                            {
                                LocationY++;
                            }
                            break;

                        // Plain vertical piece.
                        case 109:
                        case 217:
                            if (Direction == eLiftDirection.Up || VertDirection == eLiftDirection.Up)
                            {
                                LocationY--;
                            }
                            else if (Direction == eLiftDirection.Down || VertDirection == eLiftDirection.Down)
                            {
                                LocationY++;
                            }
                            break;

                        // Vertical piece with a lower stop at TileHeight - 1 - Gap.
                        case 110:
                        case 218:
                            if (Direction == eLiftDirection.Up || VertDirection == eLiftDirection.Up)
                            {
                                LocationY--;
                            }
                            else if (Direction == eLiftDirection.Down || VertDirection == eLiftDirection.Down)
                            {
                                if (LocationY % TileHeight >= TileHeight - 1 - Gap)
                                {
                                    Direction = Automated ? eLiftDirection.Up : eLiftDirection.None;
                                }
                                else
                                {
                                    LocationY++;
                                }
                            }
                            break;

                        // Horizontal counterparts of the three vertical pieces: left stop, plain,
                        // right stop.
                        case 111:
                        case 219:
                            if (Direction == eLiftDirection.Left || HorzDirection == eLiftDirection.Left)
                            {
                                if (LocationX % TileWidth <= Gap)
                                {
                                    Direction = Automated ? eLiftDirection.Right : eLiftDirection.None;
                                }
                                else
                                {
                                    LocationX--;
                                }
                            }
                            else if (Direction == eLiftDirection.Right || HorzDirection == eLiftDirection.Right)
                            {
                                LocationX++;
                            }
                            break;

                        case 112:
                        case 220:
                            if (Direction == eLiftDirection.Left || HorzDirection == eLiftDirection.Left)
                            {
                                LocationX--;
                            }
                            else if (Direction == eLiftDirection.Right || HorzDirection == eLiftDirection.Right)
                            {
                                LocationX++;
                            }
                            break;

                        case 113:
                        case 221:
                            if (Direction == eLiftDirection.Left || HorzDirection == eLiftDirection.Left)
                            {
                                LocationX--;
                            }
                            else if (Direction == eLiftDirection.Right || HorzDirection == eLiftDirection.Right)
                            {
                                if (LocationX % TileWidth >= TileWidth - 1 - Gap)
                                {
                                    Direction = Automated ? eLiftDirection.Left : eLiftDirection.None;
                                }
                                else
                                {
                                    LocationX++;
                                }
                            }
                            break;

                        // Crossing: sideways moves happen only on the row centre and vertical
                        // moves only on the column centre. At the exact centre with both axes
                        // held, only the axis the lift did not just arrive on may move. Arriving
                        // downward (LastLocationY one above) while holding Down and Right, X
                        // increases, and the vertical test then fails because X is off centre, so
                        // the lift turns right.
                        case 114:
                        case 222:
                            if (Direction == eLiftDirection.Left ||
                                (HorzDirection == eLiftDirection.Left && LocationY % TileHeight == VertGap &&
                                (LocationX % TileWidth != HorzGap || VertDirection == eLiftDirection.None || LastLocationY != LocationY)))
                            {
                                LocationX--;
                            }
                            else if (Direction == eLiftDirection.Right ||
                                (HorzDirection == eLiftDirection.Right && LocationY % TileHeight == VertGap &&
                                (LocationX % TileWidth != HorzGap || VertDirection == eLiftDirection.None || LastLocationY != LocationY)))
                            {
                                LocationX++;
                            }

                            if (Direction == eLiftDirection.Up ||
                                (VertDirection == eLiftDirection.Up && LocationX % TileWidth == HorzGap &&
                                (LocationY % TileHeight != VertGap || HorzDirection == eLiftDirection.None || LastLocationX != LocationX)))
                            {
                                LocationY--;
                            }
                            else if (Direction == eLiftDirection.Down ||
                                (VertDirection == eLiftDirection.Down && LocationX % TileWidth == HorzGap &&
                                (LocationY % TileHeight != VertGap || HorzDirection == eLiftDirection.None || LastLocationX != LocationX)))
                            {
                                LocationY++;
                            }
                            break;

                        // At the column centre an automated lift arriving leftward turns Up, while
                        // a rider can leave rightward from the row centre or move vertically; off
                        // centre only horizontal motion happens.
                        case 115:
                        case 223:
                            if (LocationX % TileWidth == HorzGap)
                            {
                                if (Direction == eLiftDirection.Left)
                                {
                                    Direction = eLiftDirection.Up;
                                }
                                else if (HorzDirection == eLiftDirection.Right && LocationY % TileHeight == VertGap)
                                {
                                    LocationX++;
                                }
                                else if (Direction == eLiftDirection.Up || VertDirection == eLiftDirection.Up)
                                {
                                    LocationY--;
                                }
                                else if (Direction == eLiftDirection.Down || VertDirection == eLiftDirection.Down)
                                {
                                    LocationY++;
                                }
                            }
                            else
                            {
                                if (Direction == eLiftDirection.Left || HorzDirection == eLiftDirection.Left)
                                {
                                    LocationX--;
                                }
                                else if (HorzDirection == eLiftDirection.Right)
                                {
                                    LocationX++;
                                }
                            }
                            break;

                        // Mirror of the previous piece: an automated lift arriving rightward turns
                        // Down, and a rider can leave leftward from the row centre.
                        case 116:
                        case 224:
                            if (LocationX % TileWidth == HorzGap)
                            {
                                if (Direction == eLiftDirection.Right)
                                {
                                    Direction = eLiftDirection.Down;
                                }
                                else if (HorzDirection == eLiftDirection.Left && LocationY % TileHeight == VertGap)
                                {
                                    LocationX--;
                                }
                                else if (Direction == eLiftDirection.Up || VertDirection == eLiftDirection.Up)
                                {
                                    LocationY--;
                                }
                                else if (Direction == eLiftDirection.Down || VertDirection == eLiftDirection.Down)
                                {
                                    LocationY++;
                                }
                            }
                            else
                            {
                                if (HorzDirection == eLiftDirection.Left)
                                {
                                    LocationX--;
                                }
                                else if (Direction == eLiftDirection.Right || HorzDirection == eLiftDirection.Right)
                                {
                                    LocationX++;
                                }
                            }
                            break;
                            
                        // At the row centre an automated lift arriving downward turns Left, while
                        // a rider can leave upward from the column centre; off centre only
                        // vertical motion happens.
                        case 117:
                        case 225:
                            if (LocationY % TileHeight == VertGap)
                            {
                                if (Direction == eLiftDirection.Down)
                                {
                                    Direction = eLiftDirection.Left;
                                }
                                else if (VertDirection == eLiftDirection.Up && LocationX % TileWidth == HorzGap)
                                {
                                    LocationY--;
                                }
                                else if (Direction == eLiftDirection.Left || HorzDirection == eLiftDirection.Left)
                                {
                                    LocationX--;
                                }
                                else if (Direction == eLiftDirection.Right || HorzDirection == eLiftDirection.Right)
                                {
                                    LocationX++;
                                }
                            }
                            else
                            {
                                if (VertDirection == eLiftDirection.Up)
                                {
                                    LocationY--;
                                }
                                else if (Direction == eLiftDirection.Down || VertDirection == eLiftDirection.Down)
                                {
                                    LocationY++;
                                }
                            }
                            break;

                        // Mirror of the previous piece: an automated lift arriving upward turns
                        // Right.
                        case 118:
                        case 226:
                            if (LocationY % TileHeight == VertGap)
                            {
                                if (Direction == eLiftDirection.Up)
                                {
                                    Direction = eLiftDirection.Right;
                                }
                                else if (VertDirection == eLiftDirection.Down && LocationX % TileWidth == HorzGap)
                                {
                                    LocationY++;
                                }
                                else if (Direction == eLiftDirection.Left || HorzDirection == eLiftDirection.Left)
                                {
                                    LocationX--;
                                }
                                else if (Direction == eLiftDirection.Right || HorzDirection == eLiftDirection.Right)
                                {
                                    LocationX++;
                                }
                            }
                            else
                            {
                                if (Direction == eLiftDirection.Up || VertDirection == eLiftDirection.Up)
                                {
                                    LocationY--;
                                }
                                else if (VertDirection == eLiftDirection.Down)
                                {
                                    LocationY++;
                                }
                            }
                            break;

                        // Corner piece: an automated lift turns on reaching the centre along its
                        // arriving axis, Up becoming Right and Left becoming Down; a manual lift
                        // moves only along the centre lines.
                        case 119:
                        case 227:
                            if (Automated)
                            {
                                if (Direction == eLiftDirection.Up)
                                {
                                    if (LocationY % TileHeight == VertGap) { Direction = eLiftDirection.Right; }
                                    else { LocationY--; }
                                }
                                else if (Direction == eLiftDirection.Left)
                                {
                                    if (LocationX % TileWidth == HorzGap) { Direction = eLiftDirection.Down; }
                                    else { LocationX--; }
                                }
                                else if (Direction == eLiftDirection.Down) { LocationY++; }
                                else if (Direction == eLiftDirection.Right) { LocationX++; }
                            }
                            else
                            {
                                if (VertDirection == eLiftDirection.Up && LocationX % TileWidth == HorzGap && LocationY % TileHeight != VertGap) { LocationY--; }
                                else if (HorzDirection == eLiftDirection.Left && LocationY % TileHeight == VertGap && LocationX % TileWidth != HorzGap) { LocationX--; }
                                else if (VertDirection == eLiftDirection.Down && LocationX % TileWidth == HorzGap) { LocationY++; }
                                else if (HorzDirection == eLiftDirection.Right && LocationY % TileHeight == VertGap) { LocationX++; }
                            }
                            break;

                        // Corner piece: Up becomes Left at the row centre and Right becomes Down
                        // at the column centre.
                        case 120:
                        case 228:
                            if (Automated)
                            {
                                if (Direction == eLiftDirection.Up)
                                {
                                    if (LocationY % TileHeight == VertGap) { Direction = eLiftDirection.Left; }
                                    else { LocationY--; }
                                }
                                else if (Direction == eLiftDirection.Right)
                                {
                                    if (LocationX % TileWidth == HorzGap) { Direction = eLiftDirection.Down; }
                                    else { LocationX++; }
                                }
                                else if (Direction == eLiftDirection.Down) { LocationY++; }
                                else if (Direction == eLiftDirection.Left) { LocationX--; }
                            }
                            else
                            {
                                if (VertDirection == eLiftDirection.Up && LocationX % TileWidth == HorzGap && LocationY % TileHeight != VertGap) { LocationY--; }
                                else if (HorzDirection == eLiftDirection.Left && LocationY % TileHeight == VertGap) { LocationX--; }
                                else if (VertDirection == eLiftDirection.Down && LocationX % TileWidth == HorzGap) { LocationY++; }
                                else if (HorzDirection == eLiftDirection.Right && LocationY % TileHeight == VertGap && LocationX % TileWidth != HorzGap) { LocationX++; }
                            }
                            break;
                            
                        // Corner piece: Down becomes Right at the row centre; Left steps first and
                        // becomes Up once X is at or before the column centre.
                        case 121:
                        case 229:
                            if (Automated)
                            {
                                if (Direction == eLiftDirection.Down)
                                {
                                    if (LocationY % TileHeight == VertGap) { Direction = Automated ? eLiftDirection.Right : eLiftDirection.None; }
                                    else { LocationY++; }
                                }
                                else if (Direction == eLiftDirection.Left)
                                {
                                    LocationX--;
                                    if (LocationX % TileWidth <= HorzGap) { Direction = eLiftDirection.Up; } 
                                }
                                else if (Direction == eLiftDirection.Up) { LocationY--; }
                                else if (Direction == eLiftDirection.Right) { LocationX++; }
                            }
                            else
                            {
                                if (VertDirection == eLiftDirection.Up && LocationX % TileWidth == HorzGap) { LocationY--; }
                                else if (HorzDirection == eLiftDirection.Left && LocationY % TileHeight == VertGap && LocationX % TileWidth != HorzGap) { LocationX--; }
                                else if (VertDirection == eLiftDirection.Down && LocationX % TileWidth == HorzGap && LocationY % TileHeight != VertGap) { LocationY++; }
                                else if (HorzDirection == eLiftDirection.Right && LocationY % TileHeight == VertGap) { LocationX++; }
                            }
                            break;

                        // Corner piece: Down steps and then becomes Left at or past the row
                        // centre; Right steps and then becomes Up at or past the column centre.
                        case 122:
                        case 230:
                            if (Automated)
                            {
                                if (Direction == eLiftDirection.Down)
                                {
                                    LocationY++;
                                    if (LocationY % TileHeight >= VertGap) { Direction = eLiftDirection.Left; }
                                }
                                else if (Direction == eLiftDirection.Right)
                                {
                                    LocationX++;
                                    if (LocationX % TileWidth >= HorzGap) { Direction = eLiftDirection.Up; }
                                }
                                else if (Direction == eLiftDirection.Up) { LocationY--; }
                                else if (Direction == eLiftDirection.Left) { LocationX--; }
                            }
                            else
                            {
                                if (VertDirection == eLiftDirection.Up && LocationX % TileWidth == HorzGap) { LocationY--; }
                                else if (HorzDirection == eLiftDirection.Left && LocationY % TileHeight == VertGap) { LocationX--; }
                                else if (VertDirection == eLiftDirection.Down && LocationX % TileWidth == HorzGap && LocationY % TileHeight != VertGap) { LocationY++; }
                                else if (HorzDirection == eLiftDirection.Right && LocationY % TileHeight == VertGap && LocationX % TileWidth != HorzGap) { LocationX++; }
                            }
                            break;   
                    }

                    // An automated lift counts every step as a move, even a turn in place; a
                    // manual one only when the position changed, naming the axis in Left, Up,
                    // Right, Down order.
                    if (Automated)
                    {
                        LastDirection = Direction;
                        MoveMade = true;
                    }
                    else
                    {
                        if (LocationX < PrevLocationX) { LastDirection = eLiftDirection.Left; MoveMade = true; }
                        else if (LocationY < PrevLocationY) { LastDirection = eLiftDirection.Up; MoveMade = true; }
                        else if (LocationX > PrevLocationX) { LastDirection = eLiftDirection.Right; MoveMade = true; }
                        else if (LocationY > PrevLocationY) { LastDirection = eLiftDirection.Down; MoveMade = true; }

                    }

                    // Kept for the crossing piece's arrival check.
                    LastLocationX = PrevLocationX;
                    LastLocationY = PrevLocationY;
                    
                    DistanceToMove -= 10000;
                }
            }

            float   Amount;

            // Leftover distance below one step leads Location ahead along the last direction; 5936
            // left with LastDirection Right and LocationX 100 gives Location.X 100.5936.
            if (MoveMade)
            {
                Amount = DistanceToMove / 10000f;
                LastProjectedDistance = Amount;
            }
            else { Amount = LastProjectedDistance; }

            Location = new Vector2(LocationX + (LastDirection == eLiftDirection.Left ? -Amount : LastDirection == eLiftDirection.Right ? Amount : 0),
                LocationY + (LastDirection == eLiftDirection.Up ? -Amount : LastDirection == eLiftDirection.Down ? Amount : 0));
            
            Sprite.Update();
            if (Hazard)
            {
                // Turns the hazard sub-sprite by 360 times Core.TimeElapsed each frame.
                SubSprite.SpriteTransform.Rotation += 360 * Core.TimeElapsed;
                SubSprite.Update();
            }

            // BoundingBox is rebuilt to cover every drawn part: body, hazard sub-sprite and the
            // player sprite while ridden.
            Sprite.SetBoundingBox(ref BoundingBox);
            if (Hazard) { SubSprite.ExpandBoundingBox(ref BoundingBox); }

            if (PlayerOn)
            {
                PlayerSprite.ExpandBoundingBox(ref BoundingBox);
                // Keeps the ridden player object's position on the lift.
                Main.PlayerCollection.GameObjectsList[0].Location = Location;
            }
        }

        /// <summary>
        /// While ridden, scrolls Main.MainCamera so the player's box placed at the lift stays at
        /// least 475 by 225 inside the screen edges; a lift at X 2000 with box X1 -20 caps the
        /// camera X at 1505.
        /// </summary>
        private void LateUpdate()
        {
            if (PlayerOn)
            {
                cCamera   Cam = Main.MainCamera;

                Vector2   CameraBuffer = new Vector2(475f, 225f);

                if (Cam.CameraPosition.X > Location.X + Player.NormalCollisionBox.X1 - CameraBuffer.X) { Cam.CameraPosition.X = Location.X + Player.NormalCollisionBox.X1 - CameraBuffer.X; }
                if (Cam.CameraPosition.Y > Location.Y + Player.NormalCollisionBox.Y1 - CameraBuffer.Y) { Cam.CameraPosition.Y = Location.Y + Player.NormalCollisionBox.Y1 - CameraBuffer.Y; }
                
                if (Cam.CameraPosition.X < Location.X + Player.NormalCollisionBox.X2 + CameraBuffer.X - Cam.ScreenRect.Width) { Cam.CameraPosition.X = Location.X + Player.NormalCollisionBox.X2 + CameraBuffer.X - Cam.ScreenRect.Width; }
                if (Cam.CameraPosition.Y < Location.Y + Player.NormalCollisionBox.Y2 + CameraBuffer.Y - Cam.ScreenRect.Height) { Cam.CameraPosition.Y = Location.Y + Player.NormalCollisionBox.Y2 + CameraBuffer.Y - Cam.ScreenRect.Height; }

                // The layer limits come after the buffer rules, so near the map edges they take
                // precedence.
                if (Cam.CameraPosition.X < 0) { Cam.CameraPosition.X = 0; }
                if (Cam.CameraPosition.Y < 0) { Cam.CameraPosition.Y = 0; }

                if (Cam.CameraPosition.X + Cam.ScreenRect.Width > Layer.Size.X) { Cam.CameraPosition.X = Layer.Size.X - Cam.ScreenRect.Width; }
                if (Cam.CameraPosition.Y + Cam.ScreenRect.Height > Layer.Size.Y) { Cam.CameraPosition.Y = Layer.Size.Y - Cam.ScreenRect.Height; }
            }
        }

        /// <summary>
        /// Draws the player sprite first, then the hazard sub-sprite, then the body.
        /// </summary>
        private void Draw()
        {
            if (Invisible) { return; }

            if (PlayerOn)
            {
                float   FlashTime = Main.PlayerCollection.GameObjectsList[0].FlashTime;

                // While FlashTime is not negative the player sprite pulses with alpha
                // |cos(2.5π·FlashTime)| × 0.75, giving 0.75 at 0 and 0 at 0.2, drawn through
                // Main.FlashEffect.
                PlayerSprite.TintColor = FlashTime >= 0 ? new Color(1f, 1f, 1f, (float)Math.Abs(Math.Cos(FlashTime * 2.5f * Math.PI)) * 0.75f) : Color.White;
                PlayerSprite.CustomEffect = FlashTime >= 0 ? Main.FlashEffect : null;

                PlayerSprite.Draw();
            }

            if (Hazard) { SubSprite.Draw(); }

            Sprite.Draw();
        }

        #endregion
    }
}
