/*
 * Runs one enemy that crawls back and forth along platforms, curls up and rolls at the player once
 * the player comes within range, reverses off walls and ledges until a bounce limit or timer ends
 * the roll, then uncurls and crawls again. The engine drives it through the Internal_ methods.
 * Internal_UpdateWithCollisions runs Update and splits the frame's move into
 * CollisionStepMovement. Internal_PrepareForCollision rewinds to OldLocation, and each
 * Internal_DoCollisionStepMovement plus Internal_CheckForCollisions advances one step, pushes the
 * box out of tiles and then asks other collections to test overlaps. Player bullet hits reach
 * Collide, which lowers HitPoints and starts the flash that Update and Draw use to show damage and
 * death.
 */
namespace AstroMan
{
    using System;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Quail2D;
    
    /// <summary>
    /// As a struct, its state lives where its collection stores it; Internal_CheckForCollisions
    /// passes it on with ref this, so other collections act on the receiver itself.
    /// </summary>
    public struct Caterpillar : IGameObject<Caterpillar> 
    {
        #region CommonMembers
        /// <summary>
        /// Layer the caterpillar lives on; it supplies the tile map for the sweep and the solidity
        /// queries Update makes.
        /// </summary>
        public cLayer Layer;

        #region holderstuff

        /// <summary>
        /// Owning collection; its CollideWithTileMap and CollideWithObjectTypes settings decide
        /// which collision passes Internal_CheckForCollisions runs.
        /// </summary>
        private cGameObjectCollection<Caterpillar> ParentCollection;
        /// <summary>
        /// Set to -1 by Internal_Initialize and otherwise only read and written through the two
        /// Internal_ accessors.
        /// </summary>
        private int PrevObjectIndex;

        #region movement
        /// <summary>
        /// Position at the start of the frame's movement; the difference from Location is what gets
        /// split into collision steps, and Internal_PrepareForCollision rewinds to it.
        /// </summary>
        private Vector2 OldLocation;
        /// <summary>
        /// One slice of the frame's move, (Location - OldLocation) / Core.NumberOfCollisionSteps,
        /// or zero when nothing moved; its sign on each axis picks which tile edges the sweep
        /// tests.
        /// </summary>
        public Vector2 CollisionStepMovement;
        #endregion

        #region collisions
        /// <summary>
        /// Set in Update once the death flash runs out, and reported through Internal_GetDestroy.
        /// </summary>
        public bool Destroy;
        /// <summary>
        /// True from Internal_Initialize until the first Internal_UpdateWithCollisions, which then
        /// takes the current position as the start, so the spawn point is not swept against tiles.
        /// </summary>
        public bool Teleport;

        #region internal
        /// <summary>
        /// Feet point: the collision box has its bottom at Y offset 0, and the sprite is set 23 up
        /// from here.
        /// </summary>
        public Vector2 Location;
        public BoundingBox2D BoundingBox;
        /// <summary>
        /// Box relative to Location; Update mirrors its X edges to match the facing.
        /// </summary>
        public BoundingBox2D CollisionBox;

        public int Internal_GetPrevObjectIndex()
        {
            return this.PrevObjectIndex;
        }

        public void Internal_SetPrevObjectIndex(int PrevObjectIndex)
        {
            this.PrevObjectIndex = PrevObjectIndex;
        }

        public bool Internal_GetDestroy()
        {
            return this.Destroy;
        }

        public bool Internal_GetTeleport()
        {
            return this.Teleport;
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
            return this.ParentCollection;
        }

        /// <summary>
        /// Initialize sets the box, sprite and action before OldLocation copies Location, so the
        /// caterpillar starts with no pending movement.
        /// </summary>
        public void Internal_Initialize(cGameObjectCollection<Caterpillar> ParentCollection, cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;

            this.PrevObjectIndex = -1;
            this.Teleport = true;

            this.Initialize();
            this.OldLocation = this.Location;
        }

        public void Internal_Kill()
        {
        }

        /// <summary>
        /// Rewinds to the frame start so that applying CollisionStepMovement
        /// Core.NumberOfCollisionSteps times retraces Update's move; for example, 12 px in 4 steps
        /// becomes four 3 px steps.
        /// </summary>
        public void Internal_PrepareForCollision()
        {
            this.Location = this.OldLocation;
        }

        public void Internal_DoCollisionStepMovement()
        {
            this.Location += this.CollisionStepMovement;
        }

        /// <summary>
        /// The local CollisionBox shadows the field and holds the box in world coordinates; tiles
        /// are resolved first, then each listed collection is handed this caterpillar by ref.
        /// </summary>
        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            BoundingBox2D CollisionBox = new BoundingBox2D(ref this.CollisionBox, ref this.Location);

            // Tile resolution runs only when the collection asks for it, the layer has a map, and
            // the caterpillar is away from its frame start.
            if (this.ParentCollection.CollideWithTileMap && (this.Layer.TileMap != null) && (this.Location != this.OldLocation))
            {
                cTileMap TileMap = this.Layer.TileMap;
                cTileSet TileSet = TileMap.TileSet;
                int TileWidth = TileSet.TileWidth;
                int TileHeight = TileSet.TileHeight;
                
                bool ShouldBeDone = false;
                // Each pass pushes the box out of at most one solid tile, or lands it on one
                // one-way tile, then recomputes the box; passes repeat until one finds nothing to
                // fix.
                while (!ShouldBeDone)
                {
                    // Box edges become tile indices by truncating division, so X1 = 70 with 32 px
                    // tiles gives column 2; the indices are clamped to the map, and a box wholly
                    // off one side leaves an empty range.
                    int StartX = (int)(CollisionBox.X1 / TileWidth);
                    int StartY = (int)(CollisionBox.Y1 / TileHeight);
                    int EndX = (int)(CollisionBox.X2 / TileWidth);
                    int EndY = (int)(CollisionBox.Y2 / TileHeight);

                    if (StartX < 0)
                    {
                        StartX = 0;
                    }

                    if (StartY < 0)
                    {
                        StartY = 0;
                    }

                    if (EndX >= TileMap.Width)
                    {
                        EndX = TileMap.Width - 1;
                    }

                    if (EndY >= TileMap.Height)
                    {
                        EndY = TileMap.Height - 1;
                    }
                    if (StartX > EndX || StartY > EndY) break;

                    // Room for one full column plus one full row; the buffer Core.TilesToCheck is
                    // shared and is enlarged here when it is too small.
                    int Num = (EndY - StartY + 1) + (EndX - StartX + 1);
                    if (Core.TilesToCheck.Length < Num)
                    {
                        Core.TilesToCheck = new Point[Num];
                    }

                    int NumTilesToCheck = 0;

                    // Moving right tests the rightmost column and moving left the leftmost; the
                    // vertical branch below adds the bottom or top row.
                    if (this.CollisionStepMovement.X > 0.0f)
                    {
                        for (int Y = StartY; Y <= EndY; Y++)
                        {
                            Core.TilesToCheck[NumTilesToCheck++] = new Point(EndX, Y);
                        }
                    }
                    else if (this.CollisionStepMovement.X < 0.0f)
                    {
                        for (int Y = StartY; Y <= EndY; Y++)
                        {
                            Core.TilesToCheck[NumTilesToCheck++] = new Point(StartX, Y);
                        }
                    }

                    if (this.CollisionStepMovement.Y > 0.0f)
                    {
                        // The row skips the corner tile the column loop already added: moving left
                        // it starts one column in, and moving right it stops one column short.
                        int XOffset = this.CollisionStepMovement.X < 0.0f ? 1 : 0;
                        int XMargin = this.CollisionStepMovement.X > 0.0f ? 1 : 0;
                        for (int X = StartX + XOffset; X <= EndX - XMargin; X++)
                        {
                            Core.TilesToCheck[NumTilesToCheck++] = new Point(X, EndY);
                        }
                    }
                    else if (this.CollisionStepMovement.Y < 0.0f)
                    {
                        int XOffset = this.CollisionStepMovement.X < 0.0f ? 1 : 0;
                        int XMargin = this.CollisionStepMovement.X > 0.0f ? 1 : 0;
                        for (int X = StartX + XOffset; X <= EndX - XMargin; X++)
                        {
                            Core.TilesToCheck[NumTilesToCheck++] = new Point(X, StartY);
                        }
                    }

                    ShouldBeDone = true;
                    // Stops at the first tile that forced a correction, since the box has moved
                    // and the candidate list no longer fits it.
                    for (int i = 0; (i < NumTilesToCheck) && (ShouldBeDone != false); i++)
                    {
                        int TileX = Core.TilesToCheck[i].X;
                        int TileY = Core.TilesToCheck[i].Y;

                        // ushort.MaxValue marks an empty cell.
                        if (TileMap.Map[TileX, TileY].TileID != ushort.MaxValue)
                        {
                            cTile Tile = TileSet.TileList[TileMap.Map[TileX, TileY].TileID];
                            eTileSolidity Solidity = Tile.Solidity;
                            if (Solidity == eTileSolidity.Solid)
                            {
                                float PositionCorrectionX;
                                float PositionCorrectionY;

                                // Signed push that would clear the tile on each axis. Moving right
                                // puts the box's right edge on the tile's left edge: column 5 at
                                // 32 px starts at 160, so X2 = 163 gives -3. Otherwise the left
                                // edge goes to the tile's right edge.
                                if (this.CollisionStepMovement.X > 0.0f)
                                {
                                    PositionCorrectionX = -(CollisionBox.X2 - (TileX * TileWidth));
                                }
                                else
                                {
                                    PositionCorrectionX = ((TileX + 1) * TileWidth) - CollisionBox.X1;
                                }

                                if (this.CollisionStepMovement.Y > 0.0f)
                                {
                                    PositionCorrectionY = -(CollisionBox.Y2 - (TileY * TileHeight));
                                }
                                else
                                {
                                    PositionCorrectionY = ((TileY + 1) * TileHeight) - CollisionBox.Y1;
                                }

                                // Each value is how many step-lengths that push undoes; the axis
                                // needing fewer is the one crossed most recently and gets
                                // corrected. An axis with no motion gets float.MaxValue and is
                                // never picked over the other.
                                float DistanceToTravelInXForFullCorrectionInX = (this.CollisionStepMovement.X == 0.0f) ? float.MaxValue : System.Math.Abs(PositionCorrectionX / CollisionStepMovement.X);
                                float DistanceToTravelInYForFullCorrectionInY = (this.CollisionStepMovement.Y == 0.0f) ? float.MaxValue : System.Math.Abs(PositionCorrectionY / CollisionStepMovement.Y);
                                
                                // A solid tile on the side the box came from vertically means this
                                // tile is part of a wall face, so the vertical push is ruled out
                                // and the box slides along the wall instead of catching on tile
                                // seams.
                                if (this.CollisionStepMovement.X != 0.0f)
                                {
                                    if (this.CollisionStepMovement.Y > 0.0f)
                                    {
                                        if (((TileY - 1) >= 0) && (TileMap.Map[TileX, TileY - 1].TileID != ushort.MaxValue))
                                        {
                                            cTile TopTile = TileSet.TileList[TileMap.Map[TileX, TileY - 1].TileID];
                                            eTileSolidity TopTileSolidity = TopTile.Solidity;
                                            if (TopTileSolidity == eTileSolidity.Solid) DistanceToTravelInYForFullCorrectionInY = float.MaxValue;
                                        }
                                    }
                                    else if (this.CollisionStepMovement.Y < 0.0f)
                                    {
                                        if (((TileY + 1) < TileMap.Height) && (TileMap.Map[TileX, TileY + 1].TileID != ushort.MaxValue))
                                        {
                                            cTile BottomTile = TileSet.TileList[TileMap.Map[TileX, TileY + 1].TileID];
                                            eTileSolidity BottomTileSolidity = BottomTile.Solidity;
                                            if (BottomTileSolidity == eTileSolidity.Solid) DistanceToTravelInYForFullCorrectionInY = float.MaxValue;
                                        }
                                    }
                                }

                                // Same test for floors and ceilings: a solid neighbour on the side
                                // the box came from horizontally rules out the horizontal push, so
                                // the box does not snag on the joint between two floor tiles.
                                if (this.CollisionStepMovement.Y != 0.0f)
                                {
                                    if (this.CollisionStepMovement.X > 0.0f)
                                    {
                                        if (((TileX - 1) >= 0) && (TileMap.Map[TileX - 1, TileY].TileID != ushort.MaxValue))
                                        {
                                            cTile LeftTile = TileSet.TileList[TileMap.Map[TileX - 1, TileY].TileID];
                                            eTileSolidity LeftTileSolidity = LeftTile.Solidity;
                                            if (LeftTileSolidity == eTileSolidity.Solid) DistanceToTravelInXForFullCorrectionInX = float.MaxValue;
                                        }
                                    }
                                    else if (this.CollisionStepMovement.X < 0.0f)
                                    {
                                        if (((TileX + 1) < TileMap.Width) && (TileMap.Map[TileX + 1, TileY].TileID != ushort.MaxValue))
                                        {
                                            cTile RightTile = TileSet.TileList[TileMap.Map[TileX + 1, TileY].TileID];
                                            eTileSolidity RightTileSolidity = RightTile.Solidity;
                                            if (RightTileSolidity == eTileSolidity.Solid) DistanceToTravelInXForFullCorrectionInX = float.MaxValue;
                                        }
                                    }
                                }

                                // The extra 0.1 px leaves the edge just past the tile, so the
                                // truncating index maths on the next pass no longer includes that
                                // tile.
                                if (DistanceToTravelInXForFullCorrectionInX < DistanceToTravelInYForFullCorrectionInY)
                                {
                                    this.Location.X += PositionCorrectionX + ((this.CollisionStepMovement.X > 0.0f) ? -0.1f : 0.1f);
                                }
                                else
                                {
                                    this.Location.Y += PositionCorrectionY + ((this.CollisionStepMovement.Y > 0.0f) ? -0.1f : 0.1f);
                                }

                                ShouldBeDone = false;
                                break;
                            }
                            else if ((Solidity == eTileSolidity.OneWayTop) &&
                                (this.CollisionStepMovement.Y > 0.0f) &&
                                (TileY == EndY) &&
                                ((CollisionBox.Y2 - this.CollisionStepMovement.Y) <= (TileY * TileHeight)))
                            {
                                // Reached for a one-way tile only when moving down, in the bottom
                                // row, with the box bottom at or above the tile top before this
                                // step. X is backed up along the step's slope to where the bottom
                                // crossed the tile top; a step of (2, 4) with the bottom 3 px in
                                // backs X up by 1.5.
                                float XOriginalCoors = this.Location.X - ((CollisionStepMovement.X / CollisionStepMovement.Y) * ((CollisionBox.Y2) - (TileY * TileHeight)));

                                // Lands only if the box overlapped the tile horizontally at that
                                // crossing; the bottom is then set 0.1 px above the tile top and
                                // another pass runs.
                                if (((XOriginalCoors + this.CollisionBox.X1) < ((TileX + 1) * TileWidth)) &&
                                    ((XOriginalCoors + this.CollisionBox.X2) > (TileX * TileWidth)))
                                {
                                    this.Location.Y = (TileY * TileHeight) - this.CollisionBox.Y2 - 0.1f;
                                    ShouldBeDone = false;
                                }
                            }
                        }
                    }

                    // Rebuilds the world box from the corrected Location for the next pass.
                    CollisionBox.Set(ref this.CollisionBox, ref this.Location);
                }
            }

            // Object checks come after tile correction, so other collections see the corrected
            // position.
            if (this.ParentCollection.CollideWithObjectTypes != null)
            {
                foreach (System.Type ObjectType in this.ParentCollection.CollideWithObjectTypes) 
                {
                    Core.GameObjects.GameObjectCollections[ObjectType].CollisionCheckOnLayer(ref this, ObjectIndex, LayerIndex);
                }
            }
        }

        /// <summary>
        /// Runs Update without recording a start position or computing a step.
        /// </summary>
        public void Internal_Update()
        {
            this.Update();
        }

        public void Internal_LateUpdate()
        {
        }

        public void Internal_UpdateWithCollisions()
        {
            this.OldLocation = this.Location;

            this.Update();

            // A teleport makes the new position the start, so the jump is not swept and the step
            // becomes zero.
            if (this.Teleport)
            {
                this.Teleport = false;
                this.OldLocation = this.Location;
            }

            this.CollisionStepMovement = (this.Location != this.OldLocation) ?
                (this.Location - this.OldLocation) / Core.NumberOfCollisionSteps :
                Vector2.Zero;
        }

        /// <summary>
        /// Publishes Location through Display.LocalLocation before the sprite draws.
        /// </summary>
        public void Internal_Draw()
        {
            Display.LocalLocation = this.Location;
            this.Draw();
        }

        /// <summary>
        /// Entry point for other collections' collision checks; it forwards to the private Collide.
        /// </summary>
        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            this.Collide(ref GameObject, ObjectIndex);
        }

        #endregion

        #endregion

        #endregion

        #region Movement

        /// <summary>
        /// Multiplied by Core.TimeElapsed in Update; crawling ignores difficulty.
        /// </summary>
        private const float CrawlSpeed = 80.0f;
        /// <summary>
        /// Reduced by 10% per difficulty level in Update.
        /// </summary>
        private const float RollSpeed = 300.0f;
        
        #endregion

        #region Actions / Animation
        /// <summary>
        /// How long a roll lasts before uncurling, unless the bounce limit ends it first.
        /// </summary>
        private const float MaxRollTime = 8.0f;
        /// <summary>
        /// Number of reversals during one roll that ends it early.
        /// </summary>
        private const int MaxBounces = 4;
        private cSprite Sprite;
        /// <summary>
        /// Assign through CurrentAction so that ChangeCurrentAction starts the matching animation.
        /// </summary>
        private eCaterpillarAction fCurrentAction;

        /// <summary>
        /// One sheet shared by every caterpillar and passed to each sprite in Initialize.
        /// </summary>
        public static cSpriteSheet CaterpillarSheet;

        public eCaterpillarAction CurrentAction
        {
            get
            {
                return this.fCurrentAction;
            }

            set
            {
                this.ChangeCurrentAction(value);
            }
        }

        public bool FacingLeft;
        /// <summary>
        /// -1 rolls left and 1 rolls right; set toward the player on RollUp and negated on each
        /// bounce.
        /// </summary>
        private int RollDirection;
        /// <summary>
        /// True while no ground is beneath; it disables the ledge-reversal test and holds off
        /// uncurling.
        /// </summary>
        private bool Falling;
        private int Bounces;
        private float RollTime;
        #endregion

        #region Miscellaneous
        private int HitPoints;
        
        /// <summary>
        /// Remaining hit or death flash; counted down in Update and read by Draw for the tint and
        /// effect.
        /// </summary>
        private float FlashTime;
        /// <summary>
        /// Counted in updates, not time: it drops by one per Update, and hits are ignored while it
        /// is above zero.
        /// </summary>
        private int InvulnerabilityFrameCounter;
        /// <summary>
        /// Once true, Collide ignores hits and Update only animates the death until the flash ends.
        /// </summary>
        private bool Die;
        #endregion

        #region Collision Boxes

        /// <summary>
        /// Box for the left-facing pose, 50 wide and 40 tall with its bottom at the feet; facing
        /// right, Update mirrors it to X1 = -23 and X2 = 27.
        /// </summary>
        private static BoundingBox2D NormalCollisionBox = new BoundingBox2D(-27f, -40f, 23f, 0f);
        

        #endregion
        #endregion

        #region Things
        /// <summary>
        /// Setting the property starts the crawl animation.
        /// </summary>
        private void Initialize()
        {
            this.CollisionBox = NormalCollisionBox;
            this.Sprite.Init(CaterpillarSheet, 0f, -23f);
            this.CurrentAction = eCaterpillarAction.Crawl;
            this.HitPoints = 5;
        }

        private void Update()
        {
            // Clamped so the counter stops at zero.
            this.InvulnerabilityFrameCounter = (this.InvulnerabilityFrameCounter > 0) ? this.InvulnerabilityFrameCounter - 1 : 0;

            // While dying, the caterpillar spins faster as the flash runs out, shrinks, and skips
            // all movement; when the flash ends it explodes, is marked for removal and drops a
            // powerup at the sprite origin.
            if (this.FlashTime > 0.0f)
            {
                this.FlashTime -= Core.TimeElapsed;

                if (this.FlashTime <= 0.0f)
                {
                    this.FlashTime = 0.0f;

                    if (this.Die)
                    {
                        Main.EnemyExplode(this.Location + this.Sprite.SpriteTransform.Origin);
                        this.Destroy = true;
                        Main.DropPowerup(this.Location + this.Sprite.SpriteTransform.Origin, false);
                    }
                }

                if (this.Die)
                {
                    this.Sprite.SpriteTransform.Rotation += 720f * (1f - FlashTime / 0.4f) * Core.TimeElapsed;
                    this.Sprite.SpriteTransform.ScaleX -= 2f * Core.TimeElapsed;
                    this.Sprite.SpriteTransform.ScaleY -= 2f * Core.TimeElapsed;
                    return;
                }
            }

            // The timer ticks only while rolling. If it expires mid-fall the roll goes on, and
            // since RollTime is then at or below zero this block stops running, leaving the bounce
            // limit to end the roll.
            if ((this.CurrentAction == eCaterpillarAction.Roll) && (this.RollTime > 0.0f))
            {
                this.RollTime -= Core.TimeElapsed;

                if ((this.RollTime <= 0.0f) && (!this.Falling))
                {
                    this.CurrentAction = eCaterpillarAction.UnRoll;
                }
            }

            // The first entry of the player collection is the target for both the trigger and the
            // ledge rule.
            Player player = Main.PlayerCollection.GameObjectsList[0];

            float Distance = 0.0f;
            // Curls up when the player is within 400 px horizontally and vertically between 24 px
            // above and 288 px below the feet.
            if (CurrentAction == eCaterpillarAction.Crawl &&
                player.Location.Y > Location.Y - 24f &&
                player.Location.Y < Location.Y + 288f &&
                Math.Abs(player.Location.X - Location.X) < 400f)
            {
                CurrentAction = eCaterpillarAction.RollUp;
                RollTime = MaxRollTime;
                Bounces = 0;
            }
            if (CurrentAction == eCaterpillarAction.Crawl || CurrentAction == eCaterpillarAction.Roll)
            {
                // At difficulty value 2, a roll moves at 300 * 0.8 = 240.
                float Speed = CurrentAction == eCaterpillarAction.Crawl ? CrawlSpeed : RollSpeed * (1f - (int)Main.PlayerStats.GameDifficulty * 0.1f);
                bool Direction = CurrentAction == eCaterpillarAction.Crawl ? FacingLeft : RollDirection < 0;
                Distance = (Direction ? -Speed : Speed) * Core.TimeElapsed;

                // Reverses when the leading edge would enter a solid column at the box's height.
                // On the ground, it also reverses when the leading edge would pass the floor's
                // end, but only when crawling or when rolling away from the player; a roll toward
                // the player carries on off the ledge.
                if (Layer.IsTileColumnSolid(Location.X + (Direction ? CollisionBox.X1 : CollisionBox.X2) + Distance, Location.Y + CollisionBox.Y1, Location.Y + CollisionBox.Y2) ||
                    ((!Falling) && ((!Layer.IsTileRowSolid(Location.Y + 0.2f, Location.X + (Direction ? CollisionBox.X1 : CollisionBox.X2) + Distance, Location.X + (Direction ? CollisionBox.X1 : CollisionBox.X2) + Distance, true)) &&
                       ((CurrentAction == eCaterpillarAction.Crawl) || (((Distance < 0f) && (player.Location.X > Location.X)) || ((Distance > 0f) && (player.Location.X < Location.X)))))
                    ))
                {

                    Distance = -Distance;
                    if (CurrentAction == eCaterpillarAction.Crawl)
                    {
                        FacingLeft = !FacingLeft;
                    }
                    else if (CurrentAction == eCaterpillarAction.Roll)
                    {
                        Bounces++;
                        RollDirection = -RollDirection;
                        if (Bounces == MaxBounces)
                        {
                            CurrentAction = eCaterpillarAction.UnRoll;
                        }
                    }
                }
                else if (!Layer.IsTileRowSolid(Location.Y + 0.2f, Location.X + CollisionBox.X1 + Distance, Location.X + CollisionBox.X2 + Distance, true))
                {
                    // With no floor under the moved box, it falls at 400 px per unit time at half
                    // horizontal speed; on finding ground it snaps the feet to 0.1 px above the
                    // row just below them, so row 10 with 32 px tiles gives Y = 319.9.
                    Falling = true;
                    Distance /= 2f;
                    Location.Y += 400f * Core.TimeElapsed;
                    bool Ground = Layer.IsTileRowSolidAtAll(Location.Y + 0.2f, Location.X + CollisionBox.X1 + Distance, Location.X + CollisionBox.X2 + Distance);
                    if (Ground)
                    {
                        Falling = false;
                        Location.Y = Layer.WhatTileRow(Location.Y + 0.2f) * Layer.TileMap.TileSet.TileHeight - 0.1f;
                    }
                }
                if (CurrentAction == eCaterpillarAction.Roll)
                {
                    // Turns 720 degrees per unit time in the roll direction; a single wrap keeps
                    // the angle in [0, 360) as long as one frame turns less than a full circle.
                    Sprite.SpriteTransform.Rotation += (Direction ? -1 : 1) * 720 * Core.TimeElapsed;
                    if (Sprite.SpriteTransform.Rotation >= 360f)
                    {
                        Sprite.SpriteTransform.Rotation -= 360f;
                    }
                    else if (Sprite.SpriteTransform.Rotation < 0f)
                    {
                        Sprite.SpriteTransform.Rotation += 360f;
                    }
                }
            }
            // Applied for every action; actions that don't move leave Distance at zero.
            Location.X += Distance;
            // Drawn unflipped when facing left and flipped otherwise.
            Sprite.HorzFlip = !FacingLeft;
            // Mirrors the box about Location.X so it follows the facing.
            CollisionBox.X1 = FacingLeft ? NormalCollisionBox.X1 : -NormalCollisionBox.X2;
            CollisionBox.X2 = FacingLeft ? NormalCollisionBox.X2 : -NormalCollisionBox.X1;

            // Advances the animation in increments and reports each sequence end, so
            // AnimationSequenceEnded can switch actions within this same update.
            cSpriteUpdateResult Result = Sprite.IncrementalUpdateInit();
            do
            {
                Sprite.IncrementalUpdate(ref Result);

                if (Result.AnimationSequenceEnded)
                {
                    AnimationSequenceEnded(Sprite.AnimationSequence);
                }
            }
            while (!Result.Done);

            // The bounding box comes from the sprite after animating, not from the collision box.
            Sprite.SetBoundingBox(ref this.BoundingBox);
        }

        private void ChangeCurrentAction(eCaterpillarAction NewAction)
        {
            // The switch runs before fCurrentAction is stored, so the previous action is still
            // visible here.
            switch (NewAction)
            {
                case eCaterpillarAction.Crawl:
                    Sprite.RunAnimation(0);
                    break;

                case eCaterpillarAction.RollUp:
                    Sprite.RunAnimation(1);
                    // Faces and rolls toward the side the player is on right now.
                    FacingLeft = Main.PlayerCollection.GameObjectsList[0].Location.X < Location.X;
                    RollDirection = Main.PlayerCollection.GameObjectsList[0].Location.X < Location.X ? -1 : 1;
                    break;
                case eCaterpillarAction.Roll:
                    Sprite.RunAnimation(2);
                    break;

                case eCaterpillarAction.UnRoll:
                    // Uncurling reuses sequence 1; when it ends, AnimationSequenceEnded sends the
                    // caterpillar back to Crawl.
                    Sprite.RunAnimation(1, false);
                    Sprite.SpriteTransform.Rotation = 0f;
                    // It ends up facing the way it last rolled, and the roll timer and bounce
                    // count are cleared.
                    FacingLeft = RollDirection < 0;
                    RollTime = 0;
                    Bounces = 0;
                    break;
            }

            this.fCurrentAction = NewAction;
        }

        private void AnimationSequenceEnded(int AnimationSequenceIndex)
        {
            // Sequence 1 serves both curling and uncurling: after RollUp the caterpillar rolls,
            // and after any other action it crawls.
            if (AnimationSequenceIndex == 1)
            {
                CurrentAction = (CurrentAction == eCaterpillarAction.RollUp) ? eCaterpillarAction.Roll : eCaterpillarAction.Crawl;
            }
        }

        /// <summary>
        /// Only player bullets hurt it. Hits are ignored while dying or until two updates have
        /// passed since the last hit, so several collision steps within one frame cost one hit
        /// point.
        /// </summary>
        private void Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            if (Die)
            {
                return;
            }

            if(typeof(U) == typeof(PlayerBullet))
            {
                PlayerBullet Bullet = Main.PlayerBulletCollection.GameObjectsList[ObjectIndex];
                if(this.InvulnerabilityFrameCounter == 0)
                {
                    this.InvulnerabilityFrameCounter = 2;
                    this.FlashTime = Main.EnemyFlashLength;
                    this.HitPoints -= 1;
                    // Starting from 5, the fifth counted hit kills; death doubles the flash, so
                    // the death animation lasts twice as long as a hit flash.
                    if(this.HitPoints == 0)
                    {
                        Die = true;
                        this.FlashTime *= 2f;
                        Main.SoundEffects.Play( Main.SoundEffects
                           .EnemyDeath);
                        return;
                    }

                    Main.SoundEffects.Play(Main.SoundEffects.EnemyHit);
                }
            }
        }

        private void Draw()
        {
            // While flashing, the alpha pulses. A hit uses abs(sin(FlashTime / 0.2 * pi)) * 0.75,
            // peaking every 0.2. Death uses abs(cos(FlashTime / 0.4 * pi / 2)), which is 0 at
            // FlashTime 0.4 and 1 at 0.
            this.Sprite.TintColor = (this.FlashTime > 0f) ? new Color(1f, 1f, 1f, Die ? Math.Abs((float)Math.Sin(FlashTime / 0.4f * Math.PI / 2.0 + Math.PI / 2.0)) : Math.Abs((float)Math.Sin(FlashTime / 0.2f * Math.PI)) * 0.75f) : Color.White;
            // Outside a flash the effect is cleared and the tint is plain white.
            this.Sprite.CustomEffect = (this.FlashTime > 0f) ? Main.FlashEffect : null;
            this.Sprite.Draw();
        }
        #endregion
    }
}
