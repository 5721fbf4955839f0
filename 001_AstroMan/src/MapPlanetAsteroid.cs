/*
 * An asteroid that circles a map planet. Update spins it by RotationSpeed degrees per second,
 * keeps the angle within 0 to 360, and refreshes BoundingBox from its sprite. LateUpdate advances
 * OrbitDegrees and places Location on a circle of OrbitRadius around the planet at MapPlanetIndex
 * in Main.MapPlanetCollection. Drawing goes through a cSprite set up from the static
 * AsteroidSheet. Collision follows the same sub-step scheme as GenericParticle: movement is split,
 * replayed from OldLocation, pushed out of solid and one-way tiles, then handed to the collections
 * in CollideWithObjectTypes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Quail2D;

namespace AstroMan
{
    public struct MapPlanetAsteroid : IGameObject<MapPlanetAsteroid>
    {
        #region IGameObject Implementation
        
        #region GameObject Fields

        /// <summary>
        /// Set in Internal_Initialize; its CollideWithTileMap and CollideWithObjectTypes flags
        /// choose the collision passes.
        /// </summary>
        private cGameObjectCollection<MapPlanetAsteroid> ParentCollection;

        public cLayer Layer;

        private int PrevObjectIndex;

        /// <summary>
        /// Position captured before Update each frame; Internal_PrepareForCollision rewinds to it.
        /// </summary>
        private Vector2 OldLocation;

        /// <summary>
        /// Frame movement divided by Core.NumberOfCollisionSteps; its signs select the tile edges
        /// tested.
        /// </summary>
        public Vector2 CollisionStepMovement;

        #endregion
        #region IGameObject Properties
        public bool Destroy;
        public bool Teleport;
        public Vector2 Location;
        public BoundingBox2D BoundingBox;
        public BoundingBox2D CollisionBox;
        #endregion

        /// <summary>
        /// Shared by every asteroid; Initialize reads it, so it must be assigned first.
        /// </summary>
        public static cSpriteSheet AsteroidSheet;

        /// <summary>
        /// Set up in Initialize and used for the bounding box and drawing.
        /// </summary>
        private cSprite Sprite;

        public int SpriteAnimationIndex;

        /// <summary>
        /// Index into Main.MapPlanetCollection.GameObjectsList; it must stay valid for as long as
        /// LateUpdate runs.
        /// </summary>
        public int MapPlanetIndex;

        public float OrbitRadius;

        /// <summary>
        /// Degrees per second, added to OrbitDegrees each LateUpdate.
        /// </summary>
        public float OrbitSpeed;

        public float OrbitDegrees;

        /// <summary>
        /// Fixed angle in degrees added to OrbitDegrees, so asteroids sharing a speed can sit at
        /// different points on the circle.
        /// </summary>
        public float OrbitOffset;

        /// <summary>
        /// Degrees, kept from 0 up to but not including 360 by Update.
        /// </summary>
        public float Rotation;

        public float RotationSpeed;
        #region IGameObject Methods
        #region Get Field
        public int Internal_GetPrevObjectIndex() { return PrevObjectIndex; }
        #endregion
        #region Set Field
        public void Internal_SetPrevObjectIndex(int PrevObjectIndex) { this.PrevObjectIndex = PrevObjectIndex; }
        #endregion

        #region Get Property
        public bool Internal_GetDestroy() { return Destroy; }
        public bool Internal_GetTeleport() { return Teleport; }
        public void Internal_GetLocation(out Vector2 Location) { Location = this.Location; }
        public void Internal_GetBoundingBox(out BoundingBox2D BoundingBox) { BoundingBox = this.BoundingBox; }
        public void Internal_GetCollisionBox(out BoundingBox2D CollisionBox) { CollisionBox = this.CollisionBox; }
        #endregion

        public cGameObjectCollectionBase Internal_GetParentCollection()
        {
            return ParentCollection;
        }
        
        /// <summary>
        /// SpriteAnimationIndex must already be set, since Initialize builds the sprite from it.
        /// </summary>
        public void Internal_Initialize(cGameObjectCollection<MapPlanetAsteroid> ParentCollection, cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;
            PrevObjectIndex = -1;
            // Zeroes the first frame's collision movement, so a new asteroid has no collision path
            // from its spawn point.
            Teleport = true;
            Initialize();
            
            OldLocation = Location;
        }

        public void Internal_Kill()
        {

        }

        public void Internal_PrepareForCollision()
        {
            // Restores the frame-start position; stepping by CollisionStepMovement
            // NumberOfCollisionSteps times then returns to the updated position unless a tile push
            // intervenes.
            Location = OldLocation;
        }

        public void Internal_DoCollisionStepMovement()
        {
            Location += CollisionStepMovement;
        }

        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            // Local CollisionBox shifted to world space by Location.
            BoundingBox2D CollisionBox_ = new BoundingBox2D(ref CollisionBox, ref Location);

            //Tile map collision
            if (ParentCollection.CollideWithTileMap)
            {
                if (Layer.TileMap != null)
                {
                    if (Location != OldLocation)
                    {
                        cTileMap TileMap = Layer.TileMap;
                        cTileSet TileSet = TileMap.TileSet;
                        int TileWidth = TileSet.TileWidth;
                        int TileHeight = TileSet.TileHeight;
                        bool TilesChecked = false;
                        // Loops until a full pass over the leading-edge tiles moves nothing.
                        while (TilesChecked == false)
                        {
                            // Tile indices under the box, clamped to the map; with 16-pixel tiles
                            // a box from 20 to 35 covers columns 1 and 2, and a box entirely off
                            // the map ends the loop.
                            int IndexX1 = (int)CollisionBox_.X1 / TileWidth;
                            int IndexY1 = (int)CollisionBox_.Y1 / TileHeight;
                            int IndexX2 = (int)CollisionBox_.X2 / TileWidth;
                            int IndexY2 = (int)CollisionBox_.Y2 / TileHeight;
                            if (IndexX1 < 0) IndexX1 = 0;
                            if (IndexY1 < 0) IndexY1 = 0;
                            if (IndexX2 >= TileMap.Width) IndexX2 = TileMap.Width - 1;
                            if (IndexY2 >= TileMap.Height) IndexY2 = TileMap.Height - 1;
                            if (IndexX1 > IndexX2 || IndexY1 > IndexY2) break;

                            #region Add Tiles To List

                            // Only the column ahead in X and the row ahead in Y are listed, so
                            // their sum bounds the count; the shared Core.TilesToCheck buffer is
                            // grown and never shrunk.
                            int TotalTilesToCheck = (IndexY2 - IndexY1 + 1) + (IndexX2 - IndexX1 + 1);
                            if (Core.TilesToCheck.Length < TotalTilesToCheck)
                                Core.TilesToCheck = new Point[TotalTilesToCheck];
                            int TileIndex = 0;

                            if (CollisionStepMovement.X > 0f)
                                for (int i = IndexY1; i <= IndexY2; i++)
                                    Core.TilesToCheck[TileIndex++] = new Point(IndexX2, i);
                            else if (CollisionStepMovement.X < 0f)
                                for (int i = IndexY1; i <= IndexY2; i++)
                                    Core.TilesToCheck[TileIndex++] = new Point(IndexX1, i);
                            // With diagonal movement the corner tile already came from the column
                            // loop, so this range drops it at the matching end.
                            if (CollisionStepMovement.Y > 0f)
                                for (int i = (CollisionStepMovement.X >= 0f ? IndexX1 : IndexX1 + 1);
                                    i <= (CollisionStepMovement.X <= 0f ? IndexX2 : IndexX2 - 1);
                                    i++)
                                    Core.TilesToCheck[TileIndex++] = new Point(i, IndexY2);
                            else if (CollisionStepMovement.Y < 0f)
                                for (int i = (CollisionStepMovement.X >= 0f ? IndexX1 : IndexX1 + 1);
                                    i <= (CollisionStepMovement.X <= 0f ? IndexX2 : IndexX2 - 1);
                                    i++)
                                    Core.TilesToCheck[TileIndex++] = new Point(i, IndexY1);

                            #endregion

                            TilesChecked = true;
                            for (int i = 0; i < TileIndex; i++)
                            {
                                // After a one-way landing the scan stops here and the while loop
                                // retries from the new position.
                                if (TilesChecked == false) break;

                                int X = Core.TilesToCheck[i].X;
                                int Y = Core.TilesToCheck[i].Y;

                                // ushort.MaxValue cells are skipped before any TileList lookup.
                                if (TileMap.Map[X, Y].TileID == ushort.MaxValue)
                                    continue;

                                eTileSolidity TileSolidity = TileSet.TileList[TileMap.Map[X, Y].TileID].Solidity;
                                if (TileSolidity == eTileSolidity.Solid)
                                {
                                    float CollisionX;
                                    float CollisionY;
                                    // Distance back out of the tile on each axis; moving down with
                                    // box Y2 at 50 into row 3 of 16-high tiles gives CollisionY =
                                    // -(50 - 48) = -2.
                                    if (CollisionStepMovement.X > 0f)
                                        CollisionX = -(CollisionBox_.X2 - X * TileWidth);
                                    else
                                        CollisionX = (X + 1) * TileWidth - CollisionBox_.X1;

                                    if (CollisionStepMovement.Y > 0f)
                                        CollisionY = -(CollisionBox_.Y2 - Y * TileHeight);
                                    else
                                        CollisionY = (Y + 1) * TileHeight - CollisionBox_.Y1;

                                    // Sub-steps since each face was crossed; the smaller one is
                                    // resolved, and an axis that did not move gets float.MaxValue
                                    // so it is never picked.
                                    float TimeX = CollisionStepMovement.X == 0f ? float.MaxValue : Math.Abs(CollisionX / CollisionStepMovement.X);
                                    float TimeY = CollisionStepMovement.Y == 0f ? float.MaxValue : Math.Abs(CollisionY / CollisionStepMovement.Y);

                                    // A solid neighbour on the side the asteroid approached from
                                    // hides that face, so the matching axis is ruled out; this
                                    // stops a box sliding along a flat run of tiles from being
                                    // knocked back at tile seams.
                                    if (CollisionStepMovement.X != 0f)
                                    {
                                        if (CollisionStepMovement.Y > 0f)
                                        {
                                            if (Y - 1 >= 0)
                                                if (TileMap.Map[X, Y - 1].TileID != ushort.MaxValue)
                                                {
                                                    eTileSolidity TileSolidity_ = TileSet.TileList[TileMap.Map[X, Y - 1].TileID].Solidity;
                                                    if (TileSolidity_ == eTileSolidity.Solid)
                                                        TimeY = float.MaxValue;
                                                }
                                        }
                                        else if (CollisionStepMovement.Y < 0f)
                                        {
                                            if (Y + 1 < TileMap.Height)
                                                if (TileMap.Map[X, Y + 1].TileID != ushort.MaxValue)
                                                {
                                                    eTileSolidity TileSolidity_ = TileSet.TileList[TileMap.Map[X, Y + 1].TileID].Solidity;
                                                    if (TileSolidity_ == eTileSolidity.Solid)
                                                        TimeY = float.MaxValue;
                                                }
                                        }
                                    }
                                    if (CollisionStepMovement.Y != 0f)
                                    {
                                        if (CollisionStepMovement.X > 0f)
                                        {
                                            if (X - 1 >= 0)
                                                if (TileMap.Map[X - 1, Y].TileID != ushort.MaxValue)
                                                {
                                                    eTileSolidity TileSolidity_ = TileSet.TileList[TileMap.Map[X - 1, Y].TileID].Solidity;
                                                    if (TileSolidity_ == eTileSolidity.Solid)
                                                        TimeX = float.MaxValue;
                                                }
                                        }
                                        else if (CollisionStepMovement.X < 0f)
                                        {
                                            if (X + 1 < TileMap.Width)
                                                if (TileMap.Map[X + 1, Y].TileID != ushort.MaxValue)
                                                {
                                                    eTileSolidity TileSolidity_ = TileSet.TileList[TileMap.Map[X + 1, Y].TileID].Solidity;
                                                    if (TileSolidity_ == eTileSolidity.Solid)
                                                        TimeX = float.MaxValue;
                                                }
                                        }
                                    }

                                    // 0.1 of clearance is added past the face; in the example Y
                                    // moves by -2.1 and the bottom ends at 47.9.
                                    if (TimeX < TimeY)
                                        Location.X += CollisionX + (CollisionStepMovement.X > 0f ? -0.1f : 0.1f);
                                    else
                                        Location.Y += CollisionY + (CollisionStepMovement.Y > 0f ? -0.1f : 0.1f);

                                    // Leave the scan so the list is rebuilt around the corrected
                                    // position.
                                    TilesChecked = false;
                                    break;
                                }
                                else if (TileSolidity == eTileSolidity.OneWayTop)
                                {
                                    // Only a downward step on the bottom row counts, and only if
                                    // the bottom started the step at or above the tile top, so
                                    // movement up through the tile is never stopped.
                                    if (CollisionStepMovement.Y > 0f && Y == IndexY2 && CollisionBox_.Y2 - CollisionStepMovement.Y <= Y * TileHeight)
                                    {
                                        // X position at the moment the bottom reached the tile
                                        // top, used to confirm horizontal overlap at that instant.
                                        float CollisionXIntercept = Location.X - CollisionStepMovement.X / CollisionStepMovement.Y * (CollisionBox_.Y2 - Y * TileHeight);
                                        if (CollisionXIntercept + CollisionBox.X1 < (X + 1) * TileWidth && CollisionXIntercept + CollisionBox.X2 > X * TileWidth)
                                        {
                                            // E.g. row 2 of 16-high tiles with CollisionBox.Y2 of
                                            // 10 puts Location.Y at 32 - 10 - 0.1 = 21.9.
                                            Location.Y = Y * TileHeight - CollisionBox.Y2 - 0.1f;
                                            TilesChecked = false;
                                        }
                                    }
                                }
                            }
                            // Rebuilds the world box before the next pass.
                            CollisionBox_.Set(ref CollisionBox, ref Location);
                        }
                    }
                }
            }

            //Game object collision
            if (ParentCollection.CollideWithObjectTypes != null)
            {
                foreach (Type ObjectType in ParentCollection.CollideWithObjectTypes)
                {
                    // Each listed collection's check gets this asteroid by ref with its index and
                    // layer.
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
            LateUpdate();
        }

        /// <summary>
        /// Example: a move of (0, 6) with 3 collision steps gives a step of (0, 2); a teleport
        /// frame yields zero.
        /// </summary>
        public void Internal_UpdateWithCollisions()
        {
            //Position at collision start is always the same as position at the end of the last frame. However, oldlocation could be different to account for moving platforms.
            OldLocation = Location;

            Update();

            //Ouput position is whatever the position was at the end of this frame. But if we've teleported, OldLocation = Location so there are no collisions.
            if (Teleport) { Teleport = false; OldLocation = Location; }

            //Make every movement equal and less than one collision "sub-step", so that objects don't pass through eachother.
            CollisionStepMovement = Location != OldLocation ? (Location - OldLocation) / Core.NumberOfCollisionSteps : Vector2.Zero;
        }

        public void Internal_Draw()
        {
            Quail2D.Display.LocalLocation = Location;
            Draw();
        }

        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex)
            where U : struct, IGameObject<U>
        {
            
          
        }

        #endregion
        #endregion

        #region Functions

        private void Initialize()
        {
            // Sprite starts at local (0, 0) on the chosen animation of the shared sheet.
            Sprite.Init(AsteroidSheet, 0f, 0f, SpriteAnimationIndex);
        }

        private void Update()
        {
            // A single wrap per frame keeps the angle in range as long as one frame's change stays
            // under 360 degrees.
            Rotation += RotationSpeed * Core.TimeElapsed;

            if (Rotation >= 360)
                Rotation -= 360;
            if (Rotation < 0)
                Rotation += 360;

            // BoundingBox is refreshed from the sprite every Update.
            Sprite.SetBoundingBox(ref BoundingBox);
        }

        private void LateUpdate()
        {
            OrbitDegrees += OrbitSpeed * Core.TimeElapsed;
            // OrbitDegrees wraps only on reaching 360.
            if (OrbitDegrees >= 360)
                OrbitDegrees -= 360;

            // Offset and orbit angle are summed in degrees, then converted for the trigonometry.
            float Radians = MathHelper.ToRadians(OrbitOffset + OrbitDegrees);
                
                
            // Reads the planet's Location as stored in the list at the moment of the call; e.g.
            // planet at (100, 50), radius 20 and total angle 90 degrees gives (100, 70).
            Location = (Main.MapPlanetCollection.GameObjectsList[MapPlanetIndex].Location + 
                new Vector2((float)Math.Cos(Radians) * OrbitRadius, (float)Math.Sin(Radians) * OrbitRadius));
        }

        private void Draw()
        {
            Sprite.Draw();
        }

        #endregion
    }
}
