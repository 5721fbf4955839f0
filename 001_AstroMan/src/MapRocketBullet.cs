/*
 * A projectile game object stored as a struct and driven through the IGameObject hooks.
 * Internal_Initialize sizes its boxes, and each update speeds it up along a fixed heading on top
 * of a constant carried velocity. LateUpdate flags it once it is off screen, and contact with a
 * MapAsteroid flags it as destroyed. When collisions run, the frame's movement is split into equal
 * steps; CheckForCollisions pushes the box out of solid and one-way tiles, then hands the object
 * to the collection of each listed type. Draw renders one fixed sprite frame at half size, rotated
 * by Rotation.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Quail2D;
using System;

namespace AstroMan
{
    public struct MapRocketBullet : IGameObject<MapRocketBullet>
    {
        /// <summary>
        /// Index into ParticleSheet's animation list; both Initialize and Draw use frame 0 of this
        /// animation, so the drawn image never changes.
        /// </summary>
        const int ParticleAnimationIndex = 9;
        /// <summary>
        /// Shared by every instance and read by Initialize and Draw, so it must be assigned before
        /// the first bullet is added.
        /// </summary>
        public static cSpriteSheet ParticleSheet;
        /// <summary>
        /// Speed gained per second; Update scales it by Core.TimeElapsed, so two seconds after
        /// starting from zero Speed is 200.
        /// </summary>
        const float AccelerationRate = 100;

        /// <summary>
        /// Constant velocity added to the heading motion on every update; nothing in this struct
        /// changes it after spawn.
        /// </summary>
        public Vector2 Inertia;
        /// <summary>
        /// CosRadians and SinRadians give the direction Speed is applied along; when they form a
        /// unit vector, Speed is the speed along that heading. Rotation only turns the drawn
        /// sprite.
        /// </summary>
        public float CosRadians, SinRadians, Speed, Rotation;

        void Initialize()
        {
            // Builds a square BoundingBox from the frame's extent around its origin, scaled by
            // 1.5. Example: a 20 by 10 frame with origin (10, 5) gives corners -10..10 and -5..5,
            // largest absolute value 10, so the box is -15..15 on both axes. The farthest corner
            // lies at most about 1.414 times that value from the origin, so the square holds the
            // frame at any rotation.
            cSpriteSection SpriteSection = ParticleSheet.SpriteSectionList[ParticleSheet.SpriteAnimationList[ParticleAnimationIndex].AnimationFrameList[0].SpriteSectionIndex];
            float OriginX = SpriteSection.Origin.X;
            float OriginY = SpriteSection.Origin.Y;
            float X1 = -OriginX;
            float Y1 = -OriginY;
            float X2 = X1 + SpriteSection.SourceRect.Width;
            float Y2 = Y1 + SpriteSection.SourceRect.Height;
            float MaxBounds = Math.Max(Math.Max(Math.Abs(X1), Math.Abs(X2)), Math.Max(Math.Abs(Y1), Math.Abs(Y2))) * 1.5f;
            BoundingBox = new BoundingBox2D(-MaxBounds, -MaxBounds, MaxBounds, MaxBounds);
            // The collision box is a fixed 20 by 20 square centred on Location, independent of the
            // sprite size.
            CollisionBox = new BoundingBox2D(-10, -10, 10, 10);
        }
        void Update()
        {
            // Acceleration is applied before the move, so this frame already uses the new Speed.
            Speed += AccelerationRate * Core.TimeElapsed;

            Location += (Inertia + new Vector2(CosRadians, SinRadians) * Speed) * Core.TimeElapsed;
        }
        void LateUpdate()
        {
            // Flagged once off screen with margin argument 50; the flag is exposed through
            // Internal_GetDestroy.
            if (Helper.IsOffScreen(Layer, ref Location, ref BoundingBox, 50))
            {
                Destroy = true;
            }
        }
        void Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            // Contacts after the bullet has been flagged are ignored.
            if (Destroy) return;


            // The test compares the generic argument, so only contact with a MapAsteroid removes
            // the bullet; in this method every other type leaves it unchanged.
            if (typeof(U) == typeof(MapAsteroid))
            {
                Destroy = true;
            }

            return;
        }
        void Draw()
        {
            cSpriteSection SpriteSection = ParticleSheet.SpriteSectionList[ParticleSheet.SpriteAnimationList[ParticleAnimationIndex].AnimationFrameList[0].SpriteSectionIndex];
            // Shifting by the negative origin puts the frame's origin on Display.LocalLocation,
            // which Internal_Draw sets to Location; the quad is then rotated by Rotation and drawn
            // at half size in opaque white.
            cTransform Transform = cTransform.Default.Move(-SpriteSection.Origin);

            Display.DrawQuad(Transform.Rotate(Rotation).Resize(.5f, .5f), false, false, new Color(1, 1, 1, 1f), ParticleSheet.SheetTexture, SpriteSection.SourceRect, null);
        }

        #region IGameObject interface implementation
        /// <summary>
        /// Bookkeeping used by the update hooks: OldLocation holds the position at the start of the
        /// current frame, and CollisionStepMovement holds one step's share of this frame's
        /// movement.
        /// </summary>
        cGameObjectCollection<MapRocketBullet> ParentCollection;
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
        public void Internal_Initialize(cGameObjectCollection<MapRocketBullet> ParentCollection, cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;
            // Starts at -1 until Internal_SetPrevObjectIndex stores an index.
            this.PrevObjectIndex = -1;
            // Teleport starts true, so the first Internal_UpdateWithCollisions treats the spawn
            // position as a jump and records no swept movement.
            this.Teleport = true;
            Initialize();
            // Taken after Initialize, so the spawn Location set by the caller is where the first
            // sweep starts.
            OldLocation = Location;
        }
        public void Internal_Kill()
        {
        }
        public void Internal_PrepareForCollision()
        {
            // Rewinds to the frame's start so the movement can be replayed through
            // Internal_DoCollisionStepMovement; after NumberOfCollisionSteps steps with no push,
            // Location is back at its updated value.
            Location = OldLocation;
        }
        public void Internal_DoCollisionStepMovement()
        {
            Location += CollisionStepMovement;
        }
        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            // CollisionBox is relative to Location; this copy is the box in world coordinates and
            // is rebuilt after every pass of the tile loop.
            BoundingBox2D CollisionBoxCopy = new BoundingBox2D(ref CollisionBox, ref Location);

            #region Check for collisions with the tile map.
            // Tile resolution runs only when the collection enables it, the layer has a tile map
            // and the object moved this frame.
            if (ParentCollection.CollideWithTileMap && Layer.TileMap != null && Location != OldLocation)
            {
                cTileMap TileMap = Layer.TileMap;
                cTileSet TileSet = TileMap.TileSet;
                int TileWidth = TileSet.TileWidth, TileHeight = TileSet.TileHeight;
                bool Done = false;
                while (!Done)
                {
                    // Tile range covered by the world box, clamped to the map; if the box lies
                    // wholly outside, the range is empty and the loop stops.
                    int MinX = (int)(CollisionBoxCopy.X1 / TileWidth), MinY = (int)(CollisionBoxCopy.Y1 / TileHeight);
                    int MaxX = (int)(CollisionBoxCopy.X2 / TileWidth), MaxY = (int)(CollisionBoxCopy.Y2 / TileHeight);
                    if (MinX < 0) MinX = 0; if (MinY < 0) MinY = 0;
                    if (MaxX >= TileMap.Width) MaxX = TileMap.Width - 1; if (MaxY >= TileMap.Height) MaxY = TileMap.Height - 1;
                    if (MinX > MaxX || MinY > MaxY) break;
                    // Room for one full column plus one full row, the most the leading edges can
                    // add. Core.TilesToCheck is a shared buffer that only grows.
                    int NumTilesToCheck = (MaxY - MinY + 1) + (MaxX - MinX + 1);
                    if (Core.TilesToCheck.Length < NumTilesToCheck) Core.TilesToCheck = new Point[NumTilesToCheck];
                    int TileCount = 0;
                    // The leading column is listed first: the right edge when moving right, the
                    // left edge when moving left. Example: a box over tiles x 2..4, y 5..6 moving
                    // right and down adds (4,5) and (4,6).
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
                    // Then the leading row, skipping the corner tile the column already holds; in
                    // the example the row adds only (2,6) and (3,6).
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
                    // Assume no push for this pass; any push below sets Done to false and breaks,
                    // so the whole scan reruns against the moved box.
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
                                // The overlap is the signed distance that moves the box edge back
                                // out through the tile face it entered: negative when moving right
                                // or down, positive otherwise.
                                float OverlapX;
                                if (CollisionStepMovement.X > 0) { OverlapX = -(CollisionBoxCopy.X2 - TileX * TileWidth); }
                                else { OverlapX = (TileX + 1) * TileWidth - CollisionBoxCopy.X1; }
                                float OverlapY;
                                if (CollisionStepMovement.Y > 0) { OverlapY = -(CollisionBoxCopy.Y2 - TileY * TileHeight); }
                                else { OverlapY = (TileY + 1) * TileHeight - CollisionBoxCopy.Y1; }
                                // Dividing by the step gives how many steps ago each face was
                                // crossed; the smaller time marks the face crossed last, and that
                                // face is resolved. Example: a step of (4, 2) with overlaps -2 and
                                // -3 gives 0.5 and 1.5, so X is pushed.
                                float TimeToCollideX = CollisionStepMovement.X == 0 ? float.MaxValue : Math.Abs(OverlapX / CollisionStepMovement.X);
                                float TimeToCollideY = CollisionStepMovement.Y == 0 ? float.MaxValue : Math.Abs(OverlapY / CollisionStepMovement.Y);

                                // A face backed by another solid tile cannot have been entered, so
                                // its time is ruled out. Moving down, a solid tile above rules out
                                // Y; moving right, a solid tile to the left rules out X. If both
                                // are ruled out, the times tie and Y is pushed.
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
                                // The extra 0.1 leaves a small gap, so the box no longer touches
                                // the face on the next scan.
                                if (TimeToCollideX < TimeToCollideY) { Location.X += OverlapX + (CollisionStepMovement.X > 0 ? -0.1f : 0.1f); }
                                else { Location.Y += OverlapY + (CollisionStepMovement.Y > 0 ? -0.1f : 0.1f); }
                                Done = false; break;
                            }
                            else if (TileSolidity == eTileSolidity.OneWayTop)
                            {
                                // A one-way tile blocks only a downward step, only in the bottom
                                // row of the box, and only if the bottom edge was at or above the
                                // tile's top before this step.
                                if (CollisionStepMovement.Y > 0 && TileY == MaxY &&
                                    (CollisionBoxCopy.Y2 - CollisionStepMovement.Y) <= TileY * TileHeight)
                                {
                                    // Back-projects Location.X along the step to where the bottom
                                    // edge met the tile top. Example: a step of (3, 6) with 2
                                    // units of penetration gives X = Location.X - 1. The landing
                                    // counts only if the box at that X overlaps the tile
                                    // horizontally.
                                    float X = Location.X - (CollisionStepMovement.X / CollisionStepMovement.Y * (CollisionBoxCopy.Y2 - TileY * TileHeight));
                                    if (X + CollisionBox.X1 < (TileX + 1) * TileWidth && X + CollisionBox.X2 > TileX * TileWidth)
                                    {
                                        // Only Y is snapped, to 0.1 above the top; X keeps its
                                        // stepped value.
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
            // After the tile sweep, the object is passed by reference, with its index and layer
            // index, to the collection of each type listed for its parent collection.
            if (ParentCollection.CollideWithObjectTypes != null)
            {
                foreach (Type CollideWithObjectType in ParentCollection.CollideWithObjectTypes)
                {
                    Core.GameObjects.GameObjectCollections[CollideWithObjectType].CollisionCheckOnLayer<MapRocketBullet>(ref this, ObjectIndex, LayerIndex);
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
            LateUpdate();
        }
        public void Internal_UpdateWithCollisions()
        {
            // Captured before Update, so the difference below is exactly this frame's movement.
            OldLocation = Location;
            Update();
            if (Teleport)
            {
                Teleport = false;
                OldLocation = Location;
            }
            // Equal share per collision step. Example: moving (30, 0) with three steps gives (10,
            // 0). No movement gives zero, which also skips the tile sweep.
            CollisionStepMovement = (Location != OldLocation) ? ((Location - OldLocation) / (float)Core.NumberOfCollisionSteps) : Vector2.Zero;
        }
        public void Internal_Draw()
        {
            // Draw positions the quad relative to this location.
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
