/*
 * Ends the level the first time another object collides with this stationary collider. It fits the
 * Quail2D game-object framework through its IGameObject members. Internal_Initialize stores the
 * parent collection and layer, takes the collision box from a sprite and sets the start position.
 * Internal_UpdateWithCollisions turns the frame's movement into a per-step offset.
 * Internal_CheckForCollisions pushes the box out of solid and one-way tiles, then asks each
 * configured collection to test against it. Contacts come back through Internal_Collide, which
 * forwards to Collide; the Collided flag makes it call Main.Instance.LevelDone only once.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Quail2D;

namespace AstroMan
{
    /// <summary>
    /// Because this is a struct, it is passed by ref to CollisionCheckOnLayer, so the callee works
    /// on this instance rather than on a copy.
    /// </summary>
    public struct CrashedRocketCollider : IGameObject<CrashedRocketCollider>
    {
        private cGameObjectCollection<CrashedRocketCollider> ParentCollection;
        public cLayer Layer;
        /// <summary>
        /// Set to -1 in Internal_Initialize; beyond that it is only stored and returned for the
        /// framework through the two accessors below.
        /// </summary>
        private int PrevObjectIndex;
        /// <summary>
        /// Location at the start of the current frame. The collision pass rewinds to it, and
        /// compares against it to tell whether the object moved.
        /// </summary>
        private Vector2 OldLocation;
        #region IGameObject members
        /// <summary>
        /// This sub-step's share of the frame's motion. Its signs also choose which edges of the
        /// collision box are tested against tiles.
        /// </summary>
        public Vector2 CollisionStepMovement;
        public bool Destroy;
        /// <summary>
        /// While true, the next Internal_UpdateWithCollisions treats the current Location as the
        /// starting point, so the jump is not swept through tiles.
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
        /// Teleport is set before Initialize runs and OldLocation is copied after it, so the
        /// 65-unit upward shift in Initialize counts as the starting spot rather than as movement.
        /// </summary>
        public void Internal_Initialize(cGameObjectCollection<CrashedRocketCollider> ParentCollection, cLayer Layer)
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
        /// Rewinds to the frame's start so the step movement can be replayed from there through
        /// Internal_DoCollisionStepMovement.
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
        /// Resolves tile overlaps for the current sub-step by pushing Location out and re-testing
        /// until nothing overlaps, then hands off to object-against-object checks.
        /// </summary>
        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            BoundingBox2D TempCollisionBox = new BoundingBox2D(ref CollisionBox, ref Location);
            if (ParentCollection.CollideWithTileMap)
            {
                if (Layer.TileMap != null)
                {
                    // Tile resolution is skipped entirely when the object has not moved this
                    // frame.
                    if (Location != OldLocation)
                    {
                        cTileMap TileMap = Layer.TileMap;
                        cTileSet TileSet = TileMap.TileSet;
                        int TileWidth = TileSet.TileWidth, TileHeight = TileSet.TileHeight;
                        bool CollisionsResolved = false;
                        // Each pass corrects at most one solid tile or one one-way landing,
                        // rebuilds the box at the end and repeats until a pass changes nothing.
                        while (!CollisionsResolved)
                        {
                            // Box edges in tile coordinates: with 16-wide tiles, X1=20 and X2=47
                            // give columns 1 to 2.
                            int MaxX1 = (int)TempCollisionBox.X1 / TileWidth, MaxY1 = (int)TempCollisionBox.Y1 / TileHeight;
                            int MaxX2 = (int)TempCollisionBox.X2 / TileWidth, MaxY2 = (int)TempCollisionBox.Y2 / TileHeight;
                            if (MaxX1 < 0)
                            {
                                MaxX1 = 0;
                            }
                            if (MaxY1 < 0)
                            {
                                MaxY1 = 0;
                            }
                            if (MaxX2 >= TileMap.Width)
                            {
                                MaxX2 = TileMap.Width - 1;
                            }
                            if (MaxY2 >= TileMap.Height)
                            {
                                MaxY2 = TileMap.Height - 1;
                            }
                            // An empty range after clamping means the box lies wholly off the map,
                            // so there is nothing to test.
                            if (MaxX1 > MaxX2 || MaxY1 > MaxY2) break;
                            // Upper bound on the leading-edge tiles gathered below: one column
                            // plus one row. The shared Core.TilesToCheck buffer only ever grows
                            // here.
                            int TilesToCheckCount = MaxX2 - MaxX1 + 1 + MaxY2 - MaxY1 + 1;
                            if (Core.TilesToCheck.Length < TilesToCheckCount)
                            {
                                Core.TilesToCheck = new Point[TilesToCheckCount];
                            }
                            int Index = 0;
                            // Only the leading edges are gathered: the right or left column for
                            // horizontal motion, and the bottom or top row for vertical motion.
                            if (CollisionStepMovement.X > 0.0f)
                            {
                                for (int Y = MaxY1; Y <= MaxY2; Y++)
                                {
                                    Core.TilesToCheck[Index++] = new Point(MaxX2, Y);
                                }
                            }
                            else if (CollisionStepMovement.X < 0.0f)
                            {
                                for (int Y = MaxY1; Y <= MaxY2; Y++)
                                {
                                    Core.TilesToCheck[Index++] = new Point(MaxX1, Y);
                                }
                            }
                            if (CollisionStepMovement.Y > 0.0f)
                            {
                                // When moving diagonally, the row skips the corner column already
                                // added above, so no tile is listed twice.
                                for (int X = (CollisionStepMovement.X < 0.0f ? MaxX1 + 1 : MaxX1); X <= (CollisionStepMovement.X > 0.0f ? MaxX2 - 1 : MaxX2); X++)
                                {
                                    Core.TilesToCheck[Index++] = new Point(X, MaxY2);
                                }
                            }
                            else if (CollisionStepMovement.Y < 0.0f)
                            {
                                for (int X = (CollisionStepMovement.X < 0.0f ? MaxX1 + 1 : MaxX1); X <= (CollisionStepMovement.X > 0.0f ? MaxX2 - 1 : MaxX2); X++)
                                {
                                    Core.TilesToCheck[Index++] = new Point(X, MaxY1);
                                }
                            }
                            CollisionsResolved = true;
                            // The loop condition stops the scan as soon as one tile asks for
                            // another pass.
                            for (int TileToCheckIndex = 0; TileToCheckIndex < Index && CollisionsResolved != false; TileToCheckIndex++)
                            {
                                int TileX = Core.TilesToCheck[TileToCheckIndex].X, TileY = Core.TilesToCheck[TileToCheckIndex].Y;
                                // A TileID of ushort.MaxValue marks an empty cell, which is
                                // skipped.
                                if (TileMap.Map[TileX, TileY].TileID != ushort.MaxValue)
                                {
                                    eTileSolidity TileSolidity = TileSet.TileList[TileMap.Map[TileX, TileY].TileID].Solidity;
                                    if (TileSolidity == eTileSolidity.Solid)
                                    {
                                        // DeltaX and DeltaY are the shifts that would bring the
                                        // box flush with the tile's near side on each axis.
                                        float DeltaX;
                                        if (CollisionStepMovement.X > 0.0f)
                                        {
                                            DeltaX = -(TempCollisionBox.X2 - TileX * TileWidth);
                                        }
                                        else
                                        {
                                            DeltaX = (TileX + 1) * TileWidth - TempCollisionBox.X1;
                                        }
                                        float DeltaY;
                                        if (CollisionStepMovement.Y > 0.0f)
                                        {
                                            DeltaY = -(TempCollisionBox.Y2 - TileY * TileHeight);
                                        }
                                        else
                                        {
                                            DeltaY = (TileY + 1) * TileHeight - TempCollisionBox.Y1;
                                        }
                                        // Each multiplier says how many step movements the overlap
                                        // equals on that axis. Moving right 4 per step with X2=50
                                        // against a tile starting at x=48 gives DeltaX=-2 and
                                        // XMultiplier=0.5. An axis with no motion can never be the
                                        // push direction.
                                        float XMultiplier = CollisionStepMovement.X == 0.0f ? float.MaxValue : Math.Abs(DeltaX / CollisionStepMovement.X);
                                        float YMultiplier = CollisionStepMovement.Y == 0.0f ? float.MaxValue : Math.Abs(DeltaY / CollisionStepMovement.Y);
                                        // If the tile's neighbour on the side the vertical push
                                        // would go is also solid, the vertical push is ruled out
                                        // and the box is pushed horizontally, so it does not catch
                                        // on joins between stacked tiles.
                                        if (CollisionStepMovement.X != 0.0f)
                                        {
                                            if (CollisionStepMovement.Y > 0.0f)
                                            {
                                                if (TileY - 1 >= 0 && TileMap.Map[TileX, TileY - 1].TileID != ushort.MaxValue)
                                                {
                                                    eTileSolidity SecondYTileSolidity = TileSet.TileList[TileMap.Map[TileX, TileY - 1].TileID].Solidity;
                                                    if (SecondYTileSolidity == eTileSolidity.Solid)
                                                    {
                                                        YMultiplier = float.MaxValue;
                                                    }
                                                }
                                            }
                                            else if (CollisionStepMovement.Y < 0.0f)
                                            {
                                                if (TileY + 1 < TileMap.Height && TileMap.Map[TileX, TileY + 1].TileID != ushort.MaxValue)
                                                {
                                                    eTileSolidity SecondYTileSolidity = TileSet.TileList[TileMap.Map[TileX, TileY + 1].TileID].Solidity;
                                                    if (SecondYTileSolidity == eTileSolidity.Solid)
                                                    {
                                                        YMultiplier = float.MaxValue;
                                                    }
                                                }
                                            }
                                        }
                                        // The same rule for horizontal pushes: a solid neighbour
                                        // on the X side forces a vertical push, which lets a box
                                        // sliding along a floor pass over joins between tiles.
                                        if (CollisionStepMovement.Y != 0.0f)
                                        {
                                            if (CollisionStepMovement.X > 0.0f)
                                            {
                                                if (TileX - 1 >= 0 && TileMap.Map[TileX - 1, TileY].TileID != ushort.MaxValue)
                                                {
                                                    eTileSolidity SecondXTileSolidity = TileSet.TileList[TileMap.Map[TileX - 1, TileY].TileID].Solidity;
                                                    if (SecondXTileSolidity == eTileSolidity.Solid)
                                                    {
                                                        XMultiplier = float.MaxValue;
                                                    }
                                                }
                                            }
                                            else if (CollisionStepMovement.X < 0.0f)
                                            {
                                                if (TileX + 1 < TileMap.Width && TileMap.Map[TileX + 1, TileY].TileID != ushort.MaxValue)
                                                {
                                                    eTileSolidity SecondXTileSolidity = TileSet.TileList[TileMap.Map[TileX + 1, TileY].TileID].Solidity;
                                                    if (SecondXTileSolidity == eTileSolidity.Solid)
                                                    {
                                                        XMultiplier = float.MaxValue;
                                                    }
                                                }
                                            }
                                        }
                                        // Pushes out along the axis with the smaller multiplier,
                                        // with an extra 0.1 margin away from the tile so the box
                                        // is not still touching it on the next test.
                                        if (XMultiplier < YMultiplier)
                                        {
                                            Location.X += DeltaX + (CollisionStepMovement.X > 0.0f ? -0.1f : 0.1f);
                                        }
                                        else
                                        {
                                            Location.Y += DeltaY + (CollisionStepMovement.Y > 0.0f ? -0.1f : 0.1f);
                                        }
                                        CollisionsResolved = false;
                                        break;
                                    }
                                    else if (TileSolidity == eTileSolidity.OneWayTop)
                                    {
                                        // One-way tiles stop only downward motion through their
                                        // top. The tile must be in the box's bottom row, and the
                                        // box bottom must have been at or above the tile top
                                        // before this step.
                                        if (CollisionStepMovement.Y > 0.0f && TileY == MaxY2 && TempCollisionBox.Y2 - CollisionStepMovement.Y <= TileY * TileHeight)
                                        {
                                            // Traces back along the step to the X where the bottom
                                            // edge crossed the tile top. The landing counts only
                                            // if the box overlapped the tile's columns at that
                                            // point.
                                            float NewX = Location.X - CollisionStepMovement.X / CollisionStepMovement.Y * (TempCollisionBox.Y2 - TileY * TileHeight);
                                            if (NewX + CollisionBox.X1 < (TileX + 1) * TileWidth && NewX + CollisionBox.X2 > TileX * TileWidth)
                                            {
                                                Location.Y = TileY * TileHeight - CollisionBox.Y2 - 0.1f;
                                                CollisionsResolved = false;
                                            }
                                        }
                                    }
                                }
                            }
                            // Rebuilds the world-space box from the corrected Location for the
                            // next pass.
                            TempCollisionBox.Set(ref CollisionBox, ref Location);
                        }
                    }
                }
            }
            // Each listed type's collection tests this instance by reference, and any hit comes
            // back through Internal_Collide.
            if (ParentCollection.CollideWithObjectTypes != null)
            {
                foreach (Type OtherObjectType in ParentCollection.CollideWithObjectTypes)
                {
                    Core.GameObjects.GameObjectCollections[OtherObjectType].CollisionCheckOnLayer<CrashedRocketCollider>(ref this, ObjectIndex, LayerIndex);
                }
            }
        }
        public void Internal_Update()
        {
        }
        public void Internal_LateUpdate()
        {
        }
        /// <summary>
        /// The step is the frame's displacement divided by Core.NumberOfCollisionSteps: (8,-4) over
        /// 4 steps gives (2,-1). Here OldLocation is copied from Location before anything can
        /// change it, so the step comes out as zero.
        /// </summary>
        public void Internal_UpdateWithCollisions()
        {
            OldLocation = Location;
            if (Teleport)
            {
                Teleport = false;
                OldLocation = Location;
            }
            CollisionStepMovement = (Location != OldLocation ?
                (Location - OldLocation) / Core.NumberOfCollisionSteps : Vector2.Zero);
        }
        /// <summary>
        /// Only records the draw position; this collider draws no quad.
        /// </summary>
        public void Internal_Draw()
        {
            Display.LocalLocation = Location;
        }
        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex)
            where U : struct, IGameObject<U>
        {
            Collide(ref GameObject, ObjectIndex);
        }
        #endregion
        /// <summary>
        /// Shared by all instances and read by Initialize to build the sprite that supplies the
        /// collision box.
        /// </summary>
        public static cSpriteSheet CrashedShipSheet;
        /// <summary>
        /// Set on the first contact so LevelDone runs once for each instance.
        /// </summary>
        public bool Collided;
        /// <summary>
        /// Takes the collision box from a sprite built on CrashedShipSheet, then raises the start
        /// position by 65 units.
        /// </summary>
        private void Initialize()
        {
            cSprite ShipSprite = new cSprite();
            ShipSprite.Init(CrashedShipSheet);
            ShipSprite.SetBoundingBox(ref CollisionBox);
            Location.Y -= 65;
        }
        /// <summary>
        /// Any colliding object triggers this; the GameObject and ObjectIndex arguments are not
        /// read.
        /// </summary>
        private void Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            if (Collided)
            {
                return;
            }
            Collided = true;
            Main.Instance.LevelDone();
        }
    }
}
