/*
 * Implements a checkpoint as a struct game object. Its owning collection hands it a layer, and it
 * keeps its location, collision box and activation state. Internal_UpdateWithCollisions saves the
 * start-of-frame position and splits the frame's movement into Core.NumberOfCollisionSteps equal
 * slices. Internal_PrepareForCollision rewinds to that saved position and
 * Internal_DoCollisionStepMovement adds back one slice, so the motion can be replayed in steps
 * through the tile-map and object checks in Internal_CheckForCollisions. Touching a Player marks
 * the checkpoint activated, counts ActivateTime down, spins the flag and notifies that player.
 */
using System;
using Microsoft.Xna.Framework;

using Quail2D;


namespace AstroMan
{
    public struct CheckPoint : IGameObject<CheckPoint>
    {
        /// <summary>
        /// The number of seconds for the flag to rotate upon checkpoint activation.
        /// </summary>
        public const float  ActivateLength = 0.75f; 


        /// <summary>
        /// Set once in Internal_Initialize; its CollideWithTileMap, CollideWithObjectTypes and
        /// UpdateIndex values steer collision and player notification.
        /// </summary>
        private cGameObjectCollection<CheckPoint>   ParentCollection;
        public cLayer                               Layer;
        private int                                 PrevObjectIndex;
        /// <summary>
        /// Position at the start of the current frame's update; collision stepping rewinds to it,
        /// and tile collision is skipped while Location still equals it.
        /// </summary>
        private Vector2                             OldLocation;
        /// <summary>
        /// One slice of this frame's movement, (Location - OldLocation) /
        /// Core.NumberOfCollisionSteps, or zero when the object did not move.
        /// </summary>
        public Vector2                              CollisionStepMovement;
        public bool                                 Destroy;
        /// <summary>
        /// While true, the next Internal_UpdateWithCollisions discards the frame's movement, so a
        /// position change is applied without being swept through collisions.
        /// </summary>
        public bool                                 Teleport;
        public Vector2                              Location;
        /// <summary>
        /// Rebuilt on every Update from the base and flag sprites.
        /// </summary>
        public BoundingBox2D                        BoundingBox;
        /// <summary>
        /// Offsets relative to Location, combined with it whenever a world-space box is needed.
        /// </summary>
        public BoundingBox2D                        CollisionBox;




        #region Graphical Content

        /// <summary>
        /// <para>--Sprite Layout--</para>
        /// <para>0 - Base</para>
        /// <para>1 - Flag</para>
        /// </summary>
        public static cSpriteSheet          CheckPointSheet;


        /// <summary>
        /// The base of the check point.
        /// </summary>
        private cSprite                     BaseSprite;

        /// <summary>
        /// The flag of the check point.
        /// </summary>
        private cSprite                     FlagSprite;

        #endregion

        /// <summary>
        /// The amount of time left for the activation process to complete.
        /// <para>This value is set to -1 if the checkpoint is currently not being activated right now.</para>
        /// </summary>
        private float                       ActivateTime;

        /*****************
        *  Data Members  *
        *****************/

        #region Level Loading Data

        /// <summary>
        /// Specifies if this check point has been activated or not.
        /// </summary>
        public bool                         Activated;

        /// <summary>
        /// The tile x-coordinate value.
        /// </summary>
        public ushort                       TileX;

        /// <summary>
        /// The tile y-coordinate value.
        /// </summary>
        public ushort                       TileY;

        #endregion

        /*********************
        *  Member Functions  *
        *********************/

        #region Interface Implementation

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

        public void Internal_Initialize(cGameObjectCollection<CheckPoint> ParentCollection, cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;

            this.PrevObjectIndex = -1;

            // Starting with Teleport set means the first collision update produces no step
            // movement from the initial placement.
            this.Teleport = true;
            this.Initialize();
            // Copies the Location already stored in the struct, so a rewind before the first
            // update stays in place.
            this.OldLocation = this.Location;
        }

        public void Internal_Kill()
        {
        }

        public void Internal_PrepareForCollision()
        {
            // Rewinds to the frame's start so the step movements that follow replay the whole
            // frame's motion from there.
            Location = OldLocation;
        }

        public void Internal_DoCollisionStepMovement()
        {
            Location += CollisionStepMovement;
        }

        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            // World-space collision box, rebuilt after every push out of a tile.
            BoundingBox2D ColBox = new BoundingBox2D(ref CollisionBox, ref Location);


            if (ParentCollection.CollideWithTileMap && Layer.TileMap != null && Location != OldLocation)
            {
                #region Tile-Map Collision

                cTileMap TileMap = Layer.TileMap;
                cTileSet TileSet = TileMap.TileSet;

                int TileWidth = TileSet.TileWidth;
                int TileHeight = TileSet.TileHeight;

                bool Done = false;
                while (!Done)
                {
                    // Finds the range of tiles the box covers. The integer division truncates
                    // toward zero, and the result is then clamped into the map.
                    int Top     = (int)ColBox.Y1 / TileHeight;
                    int Bottom  = (int)ColBox.Y2 / TileHeight;
                    int Left    = (int)ColBox.X1 / TileWidth;
                    int Right   = (int)ColBox.X2 / TileWidth;

                    if (Top     < 0)                Top     = 0;
                    if (Left    < 0)                Left    = 0;
                    if (Right   >= TileMap.Width)   Right   = TileMap.Width - 1;
                    if (Bottom  >= TileMap.Height)  Bottom  = TileMap.Height - 1;
                    // The box lies entirely outside the map, so there is nothing to test.
                    if (Left > Right || Top > Bottom) break;


                    // Room for one leading column plus one leading row. For example, columns 2..4
                    // and rows 5..6 need 2 + 3 = 5 slots. The shared Core.TilesToCheck buffer only
                    // grows.
                    int NumberOfTilesToCheck = (Bottom - Top + 1) + (Right - Left + 1);
                    if (Core.TilesToCheck.Length < NumberOfTilesToCheck)
                        Core.TilesToCheck = new Point[NumberOfTilesToCheck];
                    int TileIndex = 0;


                    //Right
                    if (CollisionStepMovement.X > 0)
                    {
                        // Only the edge column that faces the horizontal motion can be newly
                        // entered.
                        for (int y = Top; y <= Bottom; ++y)
                        {
                            ref Point p = ref Core.TilesToCheck[TileIndex++];
                            p = new Point(Right, y);
                        }
                    }

                    //Left
                    else if (CollisionStepMovement.X < 0)
                    {
                        for (int y = Top; y <= Bottom; ++y)
                        {
                            ref Point p = ref Core.TilesToCheck[TileIndex++];
                            p = new Point(Left, y);
                        }
                    }

                    //Down
                    if (CollisionStepMovement.Y > 0)
                    {
                        // When moving diagonally, the corner tile is already listed by the column
                        // loop, so the row loop skips it. For example, moving right and down with
                        // Left=2 and Right=4, the column adds (4,y) and the row covers x=2..3.
                        for (int x = (CollisionStepMovement.X >= 0 ? Left : Left + 1), End = (CollisionStepMovement.X <= 0 ? Right : Right - 1); x <= End; ++x)
                        {
                            ref Point p = ref Core.TilesToCheck[TileIndex++];
                            p = new Point(x, Bottom);
                        }
                    }

                    //Up
                    else if (CollisionStepMovement.Y < 0)
                    {
                        for (int x = (CollisionStepMovement.X >= 0 ? Left : Left + 1), End = (CollisionStepMovement.X <= 0 ? Right : Right - 1); x <= End; ++x)
                        {
                            ref Point p = ref Core.TilesToCheck[TileIndex++];
                            p = new Point(x, Top);
                        }
                    }


                    Done = true;
                    // The scan stops at the first solid hit; the outer loop then rebuilds the tile
                    // list for the moved box.
                    for (int i = 0; i < TileIndex && Done != false; ++i)
                    {
                        int x = Core.TilesToCheck[i].X;
                        int y = Core.TilesToCheck[i].Y;

                        // ushort.MaxValue marks an empty cell.
                        if (TileMap.Map[x, y].TileID == ushort.MaxValue) continue;


                        //check for collision
                        eTileSolidity Solidity = TileSet.TileList[TileMap.Map[x, y].TileID].Solidity;
                        if (Solidity == eTileSolidity.Solid)
                        {
                            float XMovement;
                            // Distance needed to push the box out past the near tile edge. When X
                            // is not positive, it pushes to the tile's right edge.
                            if (CollisionStepMovement.X > 0) XMovement = -(ColBox.X2 - x * TileWidth);
                            else                             XMovement = (x + 1) * TileWidth - ColBox.X1;

                            float YMovement;
                            if (CollisionStepMovement.Y > 0) YMovement = -(ColBox.Y2 - y * TileHeight);
                            else                             YMovement = (y + 1) * TileHeight - ColBox.Y1;


                            // How many steps of motion each overlap represents. With step (2,4),
                            // XMovement -1 and YMovement -6, X gives 0.5 and Y gives 1.5, so the
                            // push is along X. An axis with no motion gets float.MaxValue and is
                            // never chosen.
                            float XCollisionStepLength = CollisionStepMovement.X == 0 ? float.MaxValue : Math.Abs(XMovement / CollisionStepMovement.X);
                            float YCollisionStepLength = CollisionStepMovement.Y == 0 ? float.MaxValue : Math.Abs(YMovement / CollisionStepMovement.Y);


                            //special collisions
                            if (CollisionStepMovement.X != 0f)
                            {
                                //down
                                if (CollisionStepMovement.Y > 0f)
                                {
                                    // A solid tile directly above means this tile's top face is
                                    // buried, so the box cannot have entered from above and the
                                    // vertical push is ruled out.
                                    if (y - 1 >= 0 && TileMap.Map[x, y - 1].TileID != ushort.MaxValue)
                                    {
                                        eTileSolidity tileSolidity = TileSet.TileList[TileMap.Map[x, y - 1].TileID].Solidity;
                                        if (tileSolidity == eTileSolidity.Solid)
                                            YCollisionStepLength = float.MaxValue;
                                    }
                                }

                                //up
                                else if (CollisionStepMovement.Y < 0f && y + 1 < TileMap.Height && TileMap.Map[x, y + 1].TileID != ushort.MaxValue)
                                {
                                    eTileSolidity tileSolidity = TileSet.TileList[TileMap.Map[x, y + 1].TileID].Solidity;
                                    if (tileSolidity == eTileSolidity.Solid)
                                        YCollisionStepLength = float.MaxValue;
                                }
                            }

                            if (CollisionStepMovement.Y != 0f)
                            {
                                //right
                                if (CollisionStepMovement.X > 0f)
                                {
                                    // Likewise, a solid tile on the side the box came from rules
                                    // out the horizontal push.
                                    if (x - 1 >= 0 && TileMap.Map[x - 1, y].TileID != ushort.MaxValue)
                                    {
                                        eTileSolidity tileSolidity = TileSet.TileList[TileMap.Map[x - 1, y].TileID].Solidity;
                                        if (tileSolidity == eTileSolidity.Solid)
                                            XCollisionStepLength = float.MaxValue;
                                    }
                                }

                                //left
                                else if (CollisionStepMovement.X < 0f && x + 1 < TileMap.Width && TileMap.Map[x + 1, y].TileID != ushort.MaxValue)
                                {
                                    eTileSolidity tileSolidity = TileSet.TileList[TileMap.Map[x + 1, y].TileID].Solidity;
                                    if (tileSolidity == eTileSolidity.Solid)
                                        XCollisionStepLength = float.MaxValue;
                                }
                            }


                            //move character out of the tile
                            if (XCollisionStepLength < YCollisionStepLength)
                                Location.X += XMovement + (CollisionStepMovement.X > 0f ? -0.1f : 0.1f);
                            else
                                Location.Y += YMovement + (CollisionStepMovement.Y > 0f ? -0.1f : 0.1f);


                            // Location changed, so the tile list is stale; the scan restarts with
                            // the new box.
                            Done = false;
                            break;
                        }

                        else if (Solidity == eTileSolidity.OneWayTop)
                        {
                            //check platform collision
                            if (CollisionStepMovement.Y <= 0) continue;
                            if (y != Bottom) continue;
                            if (ColBox.Y2 - CollisionStepMovement.Y > y * TileHeight) continue;

                            // Backtracks horizontally along the step's slope to where the box was
                            // when its bottom crossed the tile top. With step (2,4) and an overlap
                            // of 2, x2 = Location.X - 1.
                            float x2 = Location.X - CollisionStepMovement.X / CollisionStepMovement.Y * (ColBox.Y2 - y * TileHeight);
                            // At that moment the box did not overlap this tile horizontally, so it
                            // passed beside the platform rather than onto it.
                            if (x2 + CollisionBox.X1 >= (x + 1) * TileWidth || x2 + CollisionBox.X2 <= x * TileWidth)
                                continue;


                            //move up
                            Location.Y = y * TileHeight - CollisionBox.Y2 - 0.1f;

                            // The scan continues without breaking, and the outer loop runs again
                            // with the corrected box.
                            Done = false;
                        }
                    }

                    ColBox.Set(ref CollisionBox, ref Location);
                }

                #endregion
            }


            #region Game-Object Collision

            if (ParentCollection.CollideWithObjectTypes != null)
            {
                // Each listed object type's collection tests this checkpoint, passed by ref,
                // against its objects on the same layer; a hit can call Internal_Collide.
                foreach (Type t in ParentCollection.CollideWithObjectTypes)
                    Core.GameObjects.GameObjectCollections[t].CollisionCheckOnLayer(ref this, ObjectIndex, LayerIndex);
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
            // Records the start position before Update can move the object.
            OldLocation = Location;
            Update();

            if (Teleport)
            {
                Teleport = false;
                // Teleport collapses this frame's movement, so no collision stepping happens.
                OldLocation = Location;
            }

            // For example, a movement of (8,0) with 4 collision steps gives (2,0) per step.
            CollisionStepMovement = Location != OldLocation ? (Location - OldLocation) / Core.NumberOfCollisionSteps : Vector2.Zero;
        }

        public void Internal_Draw()
        {
            #region Prepping Drawing

            // Sets the display's local location to Location before the sprites are drawn.
            Display.LocalLocation = this.Location;

            #endregion

            Draw();
        }

        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex)
            where U : struct, IGameObject<U>
        {
            Collide(ref GameObject, ObjectIndex);
        }

        #endregion

        /// <summary>
        /// Initializes everything for the created checkpoint.
        /// </summary>
        private void Initialize()
        {
            // The box is 80 wide and 95 tall with its bottom edge at Location.Y, so Location sits
            // at the checkpoint's base.
            this.CollisionBox = new BoundingBox2D(-40.0f, -95.0f, 40.0f, 0.0f);

            #region Graphical Content Initialization

            //Base
            this.BaseSprite.Init(CheckPointSheet);
            this.BaseSprite.SpriteTransform = cTransform.Default.Move(0.0f, -94.0f);
            this.BaseSprite.RunAnimation(0);


            //Flag
            this.FlagSprite.Init(CheckPointSheet);
            this.FlagSprite.SpriteTransform = cTransform.Default.Move(0.0f, -102.0f);
            this.FlagSprite.RunAnimation(1);

            #endregion

            // A checkpoint loaded as activated starts at 0, which gives a flag rotation of 0. An
            // inactive one uses -1, which Update treats as ActivateLength, giving 540.
            if (Activated)  this.ActivateTime = 0;
            else            this.ActivateTime = -1;
        }

        /// <summary>
        /// Updates the checkpoint; updates sprites and activation process.
        /// </summary>
        private void Update()
        {
            #region Updating Time Dependant Content

            // Only a running countdown is decremented; 0 (finished) and -1 (inactive) stay fixed.
            if (this.ActivateTime > 0.0f)
            {
                // Clamped at 0 so a frame that overshoots cannot push the value negative, where it
                // would read as inactive.
                this.ActivateTime -= Core.TimeElapsed;

                //make sure it doesn't go too far and mess up rotation calculation
                if (this.ActivateTime < 0.0f)
                    this.ActivateTime = 0.0f;
            }

            #endregion


            //rotate the flag whenever being activated
            this.FlagSprite.SpriteTransform.Rotation = (this.ActivateTime < 0 ? ActivateLength : this.ActivateTime) / ActivateLength * 360.0f * 1.5f;


            #region Updating Sprites

            // SetBoundingBox resets the box to the base sprite and the flag then expands it, so
            // this order is required.
            BaseSprite.SetBoundingBox(ref this.BoundingBox);
            FlagSprite.ExpandBoundingBox(ref this.BoundingBox);

            #endregion
        }

        /// <summary>
        /// Activates the checkpoint only if the game object colliding with it is of the player type.
        /// </summary>
        private void Collide<U>(ref U GameObject, int ObjectIndex)
            where U : struct, IGameObject<U>
        {
            //Can only activate an unactivated checkpoint
            if (Activated) return;


            //Checkpoints only activate from the player guy
            if (typeof(U) == typeof(Player))
            {
                this.Activated = true;
                // Starts the countdown, which also drives the flag spin in Update.
                this.ActivateTime = ActivateLength;

			
                //tell the player that it just found a new checkpoint!
                Main.PlayerCollection.GameObjectsList[ObjectIndex].HitCheckpoint(ParentCollection.UpdateIndex);
                Main.SoundEffects.Play(Main.SoundEffects.ActivateCheckpoint);
            }
        }

        /// <summary>
        /// Draws the check point to the viewport.
        /// </summary>
        private void Draw()
        {
            this.BaseSprite.Draw();
            this.FlagSprite.Draw();
        }
    }
}
