/*
 * Defines a scenery object that animates its sprite and can be pushed out of solid and one-way
 * tiles of its layer's tile map when its Location changes. Internal_UpdateWithCollisions records
 * the old position, runs Update and splits the resulting displacement into per-step movement.
 * Internal_PrepareForCollision then rewinds Location to that old position, and each
 * Internal_DoCollisionStepMovement plus Internal_CheckForCollisions pair advances one step and
 * resolves overlaps. OldLocation, Location and CollisionStepMovement are the state these calls
 * share, so the code relies on them running in that order within a frame. Contact reported by
 * other objects has no effect, since Internal_Collide is empty.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Quail2D;

namespace AstroMan {
    #region Doodad
    /// <summary>
    /// IGameObject&lt;Doodad&gt; is implemented on a struct, so each method changes only the
    /// instance it is called on; changes last only when the owning collection calls them on its
    /// stored element or through ref.
    /// </summary>
    public struct Doodad : IGameObject<Doodad> {

        /// <summary>
        /// Advanced by Update, which also copies the sprite's extent into BoundingBox, and drawn by
        /// Draw.
        /// </summary>
        public cSprite Sprite;

        /// <summary>
        /// Set by Internal_Initialize; its CollideWithTileMap and CollideWithObjectTypes settings
        /// decide which checks Internal_CheckForCollisions runs.
        /// </summary>
        private cGameObjectCollection<Doodad> ParentCollection;
        public cLayer Layer;
        /// <summary>
        /// Starts at -1 from Internal_Initialize and is only stored and returned in this struct.
        /// </summary>
        private int PrevObjectIndex;
        /// <summary>
        /// Position at the start of the frame's update; the collision pass rewinds to it and
        /// compares against it to tell whether the object moved.
        /// </summary>
        private Vector2 OldLocation;
        /// <summary>
        /// One collision step's share of this frame's displacement; zero when the object did not
        /// move.
        /// </summary>
        public Vector2 CollisionStepMovement;

        public bool Destroy;
        /// <summary>
        /// While true, the next Internal_UpdateWithCollisions treats the position as a jump rather
        /// than motion and then clears the flag.
        /// </summary>
        public bool Teleport;
        public Vector2 Location;
        public BoundingBox2D BoundingBox;
        /// <summary>
        /// Offsets relative to Location; combined with Location to form the world box that is swept
        /// against tiles.
        /// </summary>
        public BoundingBox2D CollisionBox;

        private void Initialize() {
            
        }

        /// <summary>
        /// Nothing here writes Location, so a Doodad only moves when other code changes Location.
        /// </summary>
        private void Update() {
            Sprite.Update();
            Sprite.SetBoundingBox(ref BoundingBox);
        }

        private void Draw() {
            Sprite.Draw();
        }

        #region Collision Functions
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
        /// Teleport is set so the first Internal_UpdateWithCollisions does not turn the spawn
        /// position into movement. OldLocation is captured after Initialize, so any position set
        /// there counts as the starting point.
        /// </summary>
        public void Internal_Initialize(cGameObjectCollection<Doodad> ParentCollection, cLayer Layer) {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;
            PrevObjectIndex = -1;
            Teleport = true;
            Initialize();
            OldLocation = Location;
        }

        public void Internal_Kill() {
        }

        /// <summary>
        /// Rewinds to the start-of-frame position so the step movements can replay the frame's
        /// displacement with collision checks between them.
        /// </summary>
        public void Internal_PrepareForCollision() {
            Location = OldLocation;
        }

        /// <summary>
        /// After a rewind, NumberOfCollisionSteps calls with no pushes bring Location back to where
        /// Update left it.
        /// </summary>
        public void Internal_DoCollisionStepMovement() {
            Location += CollisionStepMovement;
        }

        /// <summary>
        /// Resolves overlaps for the current step. While the box sits in a solid tile, it lists the
        /// tiles on the leading column and row and pushes the object out of the first solid one
        /// along the axis it reached latest. It then rebuilds the box and repeats. Afterwards it
        /// hands itself to each collection listed in CollideWithObjectTypes.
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

                    if (TileX1 > TileX2 || TileY1 > TileY2) {
                        // Box lies wholly outside the tile map, nothing to collide with.
                        break;
                    }

                    // This is an upper bound on the list: one full column plus one full row.
                    // Core.TilesToCheck is a scratch array shared by every object and only grown
                    // here, e.g. columns 2..3 and rows 5..7 need 3 + 2 = 5 slots.
                    int NumToCheck = (TileY2 - TileY1 + 1) + (TileX2 - TileX1 + 1);
                    if (Core.TilesToCheck.Length < NumToCheck) {
                        Core.TilesToCheck = new Point[NumToCheck];
                    }
                    int i = 0;
                    // Only the leading borders are listed. Moving right and down over columns 2..3
                    // and rows 5..7 lists (3,5), (3,6) and (3,7) from the right column. The bottom
                    // row then stops at column 2 and adds (2,7), so the corner (3,7) is not listed
                    // twice.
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

                    // Assume this pass is clean; any tile that moves the object sets the flag back
                    // to false, so the box is rebuilt and the loop runs again.
                    CollisionsAllDone = true;
                    for (int j = 0; j < i && CollisionsAllDone != false; j++) {
                        int x = Core.TilesToCheck[j].X;
                        int y = Core.TilesToCheck[j].Y;
                        // TileID ushort.MaxValue marks an empty cell and is skipped before
                        // TileList is indexed.
                        if (TileMap.Map[x, y].TileID != ushort.MaxValue) {
                            eTileSolidity Solidity = TileSet.TileList[TileMap.Map[x, y].TileID].Solidity;
                            if (Solidity == eTileSolidity.Solid) {
                                // Signed gap from the leading box edge to the tile's near edge. It
                                // is negative when the box has entered a tile to its right or
                                // below and positive for one to its left or above, so adding it
                                // puts the edge on the boundary.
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

                                // Dividing by the step size gives how many steps of movement each
                                // overlap took, so the smaller time marks the contact side. With
                                // step (3,2), right edge 49 past a tile edge at 48 and bottom edge
                                // 81 past a top at 80, TimeX = 1/3 beats TimeY = 1/2, so the push
                                // is on X. An axis with no movement gets float.MaxValue.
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

                                // Mirror rule for vertical motion: a solid neighbour on the side
                                // the object comes from covers the hit tile's side face, so the
                                // push goes vertical.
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

                                // Ties go to the Y branch. The extra 0.1 leaves the edge just
                                // short of the boundary: a right edge of exactly 48 would truncate
                                // to column 3 again and hit the same tile every pass, while 47.9
                                // maps to column 2.
                                if (TimeX < TimeY) {
                                    Location.X += DistanceAvailableX + ((CollisionStepMovement.X > 0) ? -0.1f : 0.1f);
                                }
                                else {
                                    Location.Y += DistanceAvailableY + ((CollisionStepMovement.Y > 0) ? -0.1f : 0.1f);
                                }

                                // Only the first solid tile is resolved per pass; the break leaves
                                // the for loop so the list is rebuilt from the moved box.
                                CollisionsAllDone = false;
                                break;
                            } else if (Solidity == eTileSolidity.OneWayTop) {

                                // Piton JumpThrough
                                if (CollisionStepMovement.Y > 0 && y == TileY2 && (Box.Y2 - CollisionStepMovement.Y <= y * TileHeight)) {
                                    // Traces the step back to where the bottom edge crossed the
                                    // tile top and takes Location.X there. With step (2,4) and the
                                    // edge 3 below the top, LineX = Location.X - 1.5. The box must
                                    // overlap the tile's span at that X, so brushing past sideways
                                    // does not land.
                                    float LineX = Location.X - ((CollisionStepMovement.X / CollisionStepMovement.Y) * (Box.Y2 - y * TileHeight));
                                    if (LineX + CollisionBox.X1 < ((x + 1) * TileWidth) && LineX + CollisionBox.X2 > x * TileWidth) {
                                        // Snaps the bottom edge 0.1 above the tile top. There is
                                        // no break here, so the remaining listed tiles are still
                                        // examined against the old box.
                                        Location.Y = y * TileHeight - CollisionBox.Y2 - 0.1f;
                                        CollisionsAllDone = false;
                                    }
                                }

                            }
                        }
                    }
                    // Rebuilds the world box from the possibly moved Location; the while loop ends
                    // once a pass moves nothing.
                    Box.Set(ref CollisionBox, ref Location);
                }
            }

            // Each listed type's collection receives this struct by ref, so whatever it changes
            // lands on this instance.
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

        public void Internal_UpdateWithCollisions() {
            // Snapshot first so the displacement measured below is exactly what Update produced.
            OldLocation = Location;

            Update();

            if (Teleport) {
                // If we get teleported during an update, don't account for that, since that would give us
                // insanely big speed and none of the collisions would work.
                Teleport = false;
                OldLocation = Location;
            }

            if (Location != OldLocation) {
                // Moving from (100,50) to (112,50) with NumberOfCollisionSteps of 4 gives (3,0).
                CollisionStepMovement = (Location - OldLocation) / (float)Core.NumberOfCollisionSteps;
            }
            else {
                CollisionStepMovement = Vector2.Zero;
            }
        }

        public void Internal_Draw() {
            // Display.LocalLocation is set to this object's Location just before the sprite draws.
            Display.LocalLocation = Location;
            Draw();
        }

        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U> {
        }

        #endregion

    }
    #endregion
}
