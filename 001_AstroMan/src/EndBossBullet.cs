/*
 * Moves a projectile in a straight line at its Speed, drops a trail of particles behind it, and
 * flags it for removal with a burst of particles once it touches another object or leaves the
 * layer. The Internal_ methods are the hooks its collection calls. Internal_Initialize sets up the
 * sprite and collision box. Internal_UpdateWithCollisions runs Update and slices the frame's move
 * into CollisionStepMovement. Internal_PrepareForCollision rewinds to the old position, and
 * Internal_DoCollisionStepMovement with Internal_CheckForCollisions replays the move step by step.
 * While replaying, the box is pushed out of solid tiles and other collections test for hits. A hit
 * only latches HitSomething through Collide, and Update acts on it.
 */
namespace AstroMan
{
    using System;
    using System.Linq;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Audio;
    using Microsoft.Xna.Framework.Content;
    using Microsoft.Xna.Framework.GamerServices;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;
    using Quail2D;

    /// <summary>
    /// A bullet fired from the end boss which points towards the player.
    /// </summary>
    public partial struct EndBossBullet : IGameObject<EndBossBullet>
    {
        #region Public Constants and Fields

        #region IGameObject Members

        /// <summary>
        /// The owning collection; its CollideWithTileMap and CollideWithObjectTypes settings decide
        /// which of the two passes in Internal_CheckForCollisions run.
        /// </summary>
        private Quail2D.cGameObjectCollection<EndBossBullet> ParentCollection;
        public Quail2D.cLayer Layer;
        private int PrevObjectIndex;

        public int Internal_GetPrevObjectIndex()
        {
            return this.PrevObjectIndex;
        }

        public void Internal_SetPrevObjectIndex(int PrevObjectIndex)
        {
            this.PrevObjectIndex = PrevObjectIndex;
        }

        /// <summary>
        /// Position before the latest Update: the rewind target of Internal_PrepareForCollision,
        /// the base for CollisionStepMovement, and the test for whether the tile pass runs at all.
        /// </summary>
        private Vector2 OldLocation;
        /// <summary>
        /// One slice of this frame's move, (Location - OldLocation) / NumberOfCollisionSteps. A
        /// move of (12, -6) with 3 steps gives (4, -2). Its signs pick which tile edges
        /// Internal_CheckForCollisions scans.
        /// </summary>
        public Microsoft.Xna.Framework.Vector2 CollisionStepMovement;
        public bool Destroy;
        /// <summary>
        /// True from Internal_Initialize until the first Internal_UpdateWithCollisions, which then
        /// treats that frame as having no movement.
        /// </summary>
        public bool Teleport;
        public Microsoft.Xna.Framework.Vector2 Location;

        public bool Internal_GetDestroy()
        {
            return this.Destroy;
        }

        public bool Internal_GetTeleport()
        {
            return this.Teleport;
        }

        public void Internal_GetLocation(out Microsoft.Xna.Framework.Vector2 Location)
        {
            Location = this.Location;
        }

        public Quail2D.BoundingBox2D BoundingBox;

        public void Internal_GetBoundingBox(out Quail2D.BoundingBox2D BoundingBox)
        {
            BoundingBox = this.BoundingBox;
        }

        /// <summary>
        /// Offsets relative to Location, not world coordinates; Internal_CheckForCollisions
        /// combines them with Location to get the world-space box.
        /// </summary>
        public Quail2D.BoundingBox2D CollisionBox;

        public void Internal_GetCollisionBox(out Quail2D.BoundingBox2D CollisionBox)
        {
            CollisionBox = this.CollisionBox;
        }

        public Quail2D.cGameObjectCollectionBase Internal_GetParentCollection()
        {
            return this.ParentCollection;
        }

        /// <summary>
        /// Initialize must run before OldLocation is copied, so the copy sees whatever Location
        /// holds after setup.
        /// </summary>
        public void Internal_Initialize(Quail2D.cGameObjectCollection<AstroMan.EndBossBullet> ParentCollection, Quail2D.cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;
            this.PrevObjectIndex = -1;
            this.Teleport = true;
            this.Initialize();
            // Without this copy the first rewind would snap the object to the default zero vector.
            this.OldLocation = this.Location;
        }

        public void Internal_Kill()
        {
        }

        public void Internal_PrepareForCollision()
        {
            // Because CollisionStepMovement is one Nth of the move, N step movements from here
            // land back on the post-Update position, unless a tile push changes Location on the
            // way.
            this.Location = this.OldLocation;
        }

        public void Internal_DoCollisionStepMovement()
        {
            this.Location += this.CollisionStepMovement;
        }

        /// <summary>
        /// Builds a world-space box from the CollisionBox offsets and Location, then resolves tile
        /// overlaps, then hands this struct by ref to each listed collection for object tests.
        /// Passing by ref lets changes made during those checks land on this instance, not on a
        /// copy.
        /// </summary>
        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            // Create the collision box with the updated location.
            var CollisionBox = new Quail2D.BoundingBox2D(ref this.CollisionBox, ref this.Location);
            // An object that has not moved in this pass skips the tile work and only runs the
            // object-type checks below.
            if (this.ParentCollection.CollideWithTileMap && this.Layer.TileMap != null && this.Location != this.OldLocation)
            {
                // The collection collides with the tile map, and the layer of the collection has a tile map.
                Quail2D.cTileMap tileMap = this.Layer.TileMap;
                Quail2D.cTileSet tileSet = tileMap.TileSet;

                int tileWidth = tileSet.TileWidth;
                int tileHeight = tileSet.TileHeight;

                // Test if we have any collisions.
                bool TestedAllTiles = false;
                // Each push-out changes Location, so the loop rebuilds the box and rescans until a
                // whole pass finds no overlap.
                while (!TestedAllTiles)
                {

                    // First determine the number of tiles we need to check against.
                    int minTileX = (int)CollisionBox.X1 / tileWidth;
                    // The cast applies to the coordinate before the division, so truncation toward
                    // zero comes first. With 32-pixel tiles, 95.7 gives 95 / 32 = 2, and -5 gives
                    // 0. Values below -31 go negative and are clamped to 0 below.
                    int minTileY = (int)CollisionBox.Y1 / tileHeight;
                    int maxTileX = (int)CollisionBox.X2 / tileWidth;
                    int maxTileY = (int)CollisionBox.Y2 / tileHeight;

                    if (minTileX < 0)
                        minTileX = 0;

                    if (minTileY < 0)
                        minTileY = 0;

                    if (maxTileX >= tileMap.Width)
                        maxTileX = tileMap.Width - 1;

                    if (maxTileY >= tileMap.Height)
                        maxTileY = tileMap.Height - 1;
                    // A box wholly outside the map leaves an empty range after clamping, and
                    // breaking leaves the while loop with no tile work.
                    if (minTileX > maxTileX || minTileY > maxTileY) break;

                    // We then do a different number of checks depending on our movement.
                    int tx;
                    int ty;
                    // Sized for one full column plus one full row. Tiles x 2..3 and y 4..6 give 3
                    // + 2 = 5. When there is sideways movement, the row loops below skip the
                    // corner tile the column loop already added, so the count is never exceeded.
                    int tilesToCheck = ((maxTileY - minTileY + 1) + (maxTileX - minTileX + 1));

                    // First check to see if we need to allocate more memory.
                    if (Core.TilesToCheck.Length < tilesToCheck)
                    {
                        // Core.TilesToCheck is a static scratch buffer that is only grown here and
                        // is reused on every call.
                        Core.TilesToCheck = new Point[tilesToCheck];
                    }

                    // Populate the array of points.
                    int TileArrayLength = 0;

                    // Horizontal tiles to check
                    if (this.CollisionStepMovement.X > 0f)
                    {
                        // Moving right scans the rightmost column of covered tiles, and moving
                        // left the leftmost. With no sideways movement no column is added.
                        for (ty = minTileY; ty <= maxTileY; ty++)
                            Core.TilesToCheck[TileArrayLength++] = new Point(maxTileX, ty);
                    }
                    else if (this.CollisionStepMovement.X < 0f)
                    {
                        for (ty = minTileY; ty <= maxTileY; ty++)
                            Core.TilesToCheck[TileArrayLength++] = new Point(minTileX, ty);

                    }

                    // Vertical tiles to check
                    if (this.CollisionStepMovement.Y > 0f)
                    {
                        // Moving down scans the bottom row, and moving up the top row. The range
                        // starts one column in on the left when moving left and stops one column
                        // short on the right when moving right, which leaves out the corner
                        // already in the list.
                        for (tx = (CollisionStepMovement.X >= 0 ? minTileX : minTileX + 1);
                            tx <= (CollisionStepMovement.X <= 0 ? maxTileX : maxTileX - 1); tx++)
                            Core.TilesToCheck[TileArrayLength++] = new Point(tx, maxTileY);
                    }
                    else if (this.CollisionStepMovement.Y < 0f)
                    {
                        for (tx = (CollisionStepMovement.X >= 0 ? minTileX : minTileX + 1);
                            tx <= (CollisionStepMovement.X <= 0 ? maxTileX : maxTileX - 1); tx++)
                            Core.TilesToCheck[TileArrayLength++] = new Point(tx, minTileY);
                    }

                    // The for loop stops as soon as a tile clears this flag, so at most one tile
                    // is resolved per pass of the while loop.
                    TestedAllTiles = true; // If this is first true, we have no collision.

                    // Check against the tiles.
                    for (int t = 0; t < TileArrayLength && TestedAllTiles != false; t++)
                    {
                        int tileX = Core.TilesToCheck[t].X;
                        int tileY = Core.TilesToCheck[t].Y;
                        // A TileID of ushort.MaxValue is skipped as an empty cell, which also
                        // keeps that value out of the TileList lookup.
                        if (tileMap.Map[tileX, tileY].TileID != ushort.MaxValue)
                        {
                            eTileSolidity solidity =
                                tileSet.TileList[tileMap.Map[tileX, tileY].TileID].Solidity;
                            if (solidity == eTileSolidity.Solid)
                            {
                                float penetrationX;
                                if (CollisionStepMovement.X > 0f)
                                {
                                    // A negative push back to the tile's left edge. X2 of 100
                                    // against tileX 3 at 32 pixels gives -(100 - 96) = -4.
                                    penetrationX = -(CollisionBox.X2 - (tileX * tileWidth));
                                }
                                else
                                {
                                    // Moving left or not at all, this is the push right to the
                                    // tile's right edge. X1 of 93 against tileX 2 gives 96 - 93 =
                                    // 3.
                                    penetrationX = ((tileX + 1) * tileWidth) - CollisionBox.X1;
                                }

                                float penetrationY;
                                if (CollisionStepMovement.Y > 0f)
                                {
                                    penetrationY = -(CollisionBox.Y2 - (tileY * tileHeight));
                                }
                                else
                                {
                                    penetrationY = ((tileY + 1) * tileHeight) - CollisionBox.Y1;
                                }

                                float distanceX;
                                if (CollisionStepMovement.X == 0)
                                {
                                    distanceX = float.MaxValue;
                                }
                                else
                                {
                                    // How many steps of movement the push undoes on this axis. A
                                    // push of -4 with step X of 2 gives 2 steps, and the smaller
                                    // count picks the axis. An axis with no movement gets
                                    // float.MaxValue so it is never chosen over a moving one.
                                    distanceX = Math.Abs(penetrationX / CollisionStepMovement.X);
                                }
                                float distanceY;
                                if (CollisionStepMovement.Y == 0)
                                {
                                    distanceY = float.MaxValue;
                                }
                                else
                                {
                                    distanceY = Math.Abs(penetrationY / CollisionStepMovement.Y);
                                }

                                // See if the tile is unsolid in the direction we are
                                // trying to remove collision.
                                if (CollisionStepMovement.X != 0)
                                {
                                    // Moving diagonally down, the push on Y goes upward. If the
                                    // tile above the hit tile is solid, that push would land
                                    // inside it, so Y is ruled out and X takes the correction.
                                    // Moving up mirrors this with the tile below.
                                    if (CollisionStepMovement.Y > 0f)
                                    {
                                        // Check tile above destination tile.
                                        if (tileY - 1 >= 0 &&
                                            tileMap.Map[tileX, tileY - 1].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity adjacentSolidity =
                                                tileSet.TileList[tileMap.Map[tileX, tileY - 1].TileID].Solidity;
                                            // If solid we can't check against it.
                                            if (adjacentSolidity == eTileSolidity.Solid)
                                                distanceY = float.MaxValue;
                                        }
                                    }
                                    else if (CollisionStepMovement.Y < 0f)
                                    {
                                        // Check tile below destination tile.
                                        if (tileY + 1 < tileMap.Height &&
                                            tileMap.Map[tileX, tileY + 1].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity adjacentSolidity =
                                                tileSet.TileList[tileMap.Map[tileX, tileY + 1].TileID].Solidity;
                                            // If solid we can't check against it.
                                            if (adjacentSolidity == eTileSolidity.Solid)
                                                distanceY = float.MaxValue;
                                        }
                                    }
                                }
                                if (CollisionStepMovement.Y != 0)
                                {
                                    // The same rule across: moving right pushes left, so a solid
                                    // tile to the left rules out X. Moving left checks the tile to
                                    // the right.
                                    if (CollisionStepMovement.X > 0f)
                                    {
                                        // Check tile left of destination tile.
                                        if (tileX - 1 >= 0 &&
                                            tileMap.Map[tileX - 1, tileY].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity adjacentSolidity =
                                                tileSet.TileList[tileMap.Map[tileX - 1, tileY].TileID].Solidity;
                                            // If solid we can't check against it.
                                            if (adjacentSolidity == eTileSolidity.Solid)
                                                distanceX = float.MaxValue;
                                        }
                                    }
                                    else if (CollisionStepMovement.X < 0f)
                                    {
                                        // Check tile right of destination tile.
                                        if (tileX + 1 < tileMap.Width &&
                                            tileMap.Map[tileX + 1, tileY].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity adjacentSolidity =
                                                tileSet.TileList[tileMap.Map[tileX + 1, tileY].TileID].Solidity;
                                            // If solid we can't check against it.
                                            if (adjacentSolidity == eTileSolidity.Solid)
                                                distanceX = float.MaxValue;
                                        }
                                    }
                                }

                                // Put back location
                                if (distanceX < distanceY)
                                {
                                    // The axis needing fewer steps is corrected, and ties go to Y.
                                    // The extra 0.1 leaves a gap so the box no longer touches the
                                    // tile. -4 moving right becomes -4.1, putting the right edge
                                    // at 95.9.
                                    Location.X += (penetrationX +
                                        (CollisionStepMovement.X > 0f ? -0.1f : 0.1f));
                                }
                                else
                                {
                                    Location.Y += penetrationY +
                                        (CollisionStepMovement.Y > 0f ? -0.1f : 0.1f);
                                }

                                TestedAllTiles = false; // If we were in motion, we collided with something.
                                // Leaves the for loop only; the box is rebuilt below and the while
                                // loop scans again from the corrected Location.
                                break;
                            }
                            else if (solidity == eTileSolidity.OneWayTop)
                            {
                                // Only a downward move on the box's bottom row counts, and only if
                                // the box bottom before this step (Y2 minus step Y) was at or
                                // above the tile top. With tileY 5 at 32 pixels the top is 160: a
                                // step of 4 with Y2 162 gives 158, so it lands.
                                if (CollisionStepMovement.Y > 0f &&
                                    tileY == maxTileY &&
                                    !(CollisionBox.Y2 - CollisionStepMovement.Y > tileY * tileHeight))
                                {
                                    // Igonore if this is not a collision.

                                    // Calculate the amount of penetration both x and y.
                                    float penX = (Location.X - (CollisionStepMovement.X / CollisionStepMovement.Y) * (CollisionBox.Y2 - (tileY * tileHeight)));
                                    // penX is Location.X traced back along the move to where the
                                    // bottom edge met the tile top. A step of (2, 4) with Y2 162
                                    // and top 160 gives Location.X - 1. The field offsets then
                                    // test whether the box overlapped the tile horizontally there.
                                    // The flag is cleared without a break, which still ends the
                                    // for loop.
                                    if (penX + this.CollisionBox.X1 < (tileX + 1) * tileWidth &&
                                        penX + this.CollisionBox.X2 > tileX * tileWidth)
                                    {
                                        // We make the y penetration equal to move us to the top of the tile.
                                        Location.Y = tileY * tileHeight - this.CollisionBox.Y2 - 0.1f;
                                        TestedAllTiles = false;
                                    }
                                }
                            }
                        }
                    }

                    // Rebuilt from the corrected Location so the next pass, and the object checks,
                    // use the new position.
                    CollisionBox.Set(ref this.CollisionBox, ref this.Location);
                }
            }

            //Create a list of all the collidable types of objects.
            if (this.ParentCollection.CollideWithObjectTypes != null)
            {
                // Each listed type's collection runs its own check against this object on the
                // given layer.
                foreach (var objectType in this.ParentCollection.CollideWithObjectTypes)
                {
                    Core.GameObjects.GameObjectCollections[objectType].CollisionCheckOnLayer<EndBossBullet>(ref this, ObjectIndex, LayerIndex);
                }
            }
        }

        public void Internal_Update()
        {
            this.Update();
        }

        public void Internal_LateUpdate()
        {
        }

        public void Internal_UpdateWithCollisions()
        {
            // Captured before Update so the difference afterwards is exactly this frame's move.
            this.OldLocation = this.Location;
            this.Update();

            // Check to see if this object has been updated for the first time.
            // If true, don't update the collision step movement.
            if (this.Teleport)
            {
                // On the first update, movement from the pre-spawn position is discarded; the step
                // is zero and the tile pass is skipped.
                this.Teleport = false;
                this.OldLocation = this.Location;
            }

            this.CollisionStepMovement = 
                this.Location != this.OldLocation ? (Location - OldLocation) / (float)Quail2D.Core.NumberOfCollisionSteps :
                Vector2.Zero;
        }

        public void Internal_Draw()
        {
            Display.LocalLocation = this.Location; //Local location can be thought of as location relative to the world.
            this.Draw();
        }

        public void Internal_Collide<U>(ref U GameObject, Int32 ObjectIndex)
            where U : struct, Quail2D.IGameObject<U>
        {
            this.Collide<U>(ref GameObject, ObjectIndex);
        }

        #endregion

        #endregion
        #region Internal Assets

        /// <summary>
        /// Must be assigned before any bullet is initialized, because Initialize loads the sprite
        /// from it.
        /// </summary>
        public static cSpriteSheet BulletSheet;

        #endregion

        private cSprite Sprite;
        public Vector2 Speed;
        /// <summary>
        /// Latched by Collide; the next Update turns it into Destroy plus the burst of particles.
        /// </summary>
        private bool HitSomething;
        /// <summary>
        /// Seconds of elapsed time not yet spent on trail particles, carried between frames.
        /// </summary>
        private float ParticleCreateTime;
        private const float TimeBetweenParticles = 0.01f;

        private const int AnimationSequenceIndex = 67;

        #region Private Methods

        private void Initialize()
        {
            // A 10 by 10 box centred on Location.
            this.CollisionBox = new Quail2D.BoundingBox2D(-5, -5, 5, 5);

            this.Sprite.Init(BulletSheet);
            this.Sprite.RunAnimation(AnimationSequenceIndex);
        }

        private void Update()
        {
            // Straight-line motion; Speed of (300, 0) with 0.016 seconds elapsed moves 4.8 units
            // right.
            this.Location += this.Speed * Core.TimeElapsed;

            // Create exhaust tubes.
            this.ParticleCreateTime += Core.TimeElapsed;
            // One particle per 0.01 seconds, with the remainder kept. An accumulator of 0.035
            // emits 3 particles and keeps 0.005.
            while (this.ParticleCreateTime > TimeBetweenParticles)
            {
                var newParticle = new GenericParticle();
                newParticle.ParticleAnimationIndex = 13;
                newParticle.InitialParticleLifeTime = 0.15f + (float)(Core.RandomNumberGenerator.NextDouble() * 0.1);
                newParticle.Speed = Vector2.Zero;
                newParticle.Scale = new Vector2(0.25f);
                // Each particle is pushed back along the path by the time it is owed, so a long
                // frame spreads them out instead of stacking them. A random offset of -5.0 to 4.9
                // on each axis is added.
                newParticle.Location =
                    new Vector2(
                        this.Location.X - this.Speed.X * this.ParticleCreateTime + Core.RandomNumberGenerator.Next(-50, 50) / 10f,
                        this.Location.Y - this.Speed.Y * this.ParticleCreateTime + Core.RandomNumberGenerator.Next(-50, 50) / 10f);
                Core.GameObjects.AddGameObject(ref newParticle, this.Layer);

                ParticleCreateTime -= TimeBetweenParticles;
            }

            // Destroy is set together with an 18-particle burst at the current position.
            if (this.HitSomething)
            {
                this.Destroy = true;

                for (int i = 0; i < 18; i++)
                {
                    // Spokes every 20 degrees plus up to 19 degrees of jitter, so i from 0 to 17
                    // covers the full circle.
                    var angle = MathHelper.ToRadians(20 * i + Core.RandomNumberGenerator.Next(20));
                    var newParticle = new PlayerBulletParticle();
                    newParticle.BulletIndex = -1;
                    newParticle.ParticleAnimationIndex = 19 + Core.RandomNumberGenerator.Next(3);
                    newParticle.InitialParticleLifeTime = 0.15f + (float)(Core.RandomNumberGenerator.NextDouble() * 0.05f);
                    newParticle.Direction = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
                    newParticle.Location =
                        new Vector2(this.Location.X, this.Location.Y);
                    Core.GameObjects.AddGameObject(ref newParticle, this.Layer);
                }
            }

            // Check to see if this projectile is off the map.
            if (this.Location.X < 0 || this.Location.Y < 0 ||
                this.Location.X > this.Layer.Size.X || this.Location.Y > this.Layer.Size.Y)
            {
                // Leaving the rectangle from zero to Layer.Size on either axis also sets Destroy,
                // but without the burst.
                this.Destroy = true;
            }

            this.Sprite.Update();
            // BoundingBox follows the sprite after its update, unlike CollisionBox, which stays
            // fixed.
            this.Sprite.SetBoundingBox(ref this.BoundingBox);
        }

        #endregion

        #region Collision Detection, Billiards

        /// <summary>
        /// Only records that a hit happened; which object was hit is not used.
        /// </summary>
        private void Collide<U>(ref U GameObject, Int32 ObjectIndex)
            where U : struct, IGameObject<U>
        {
            if (this.HitSomething)
            {
                return;
            }
            else
            {
                this.HitSomething = true;
            }
        }

        #endregion

        private void Draw()
        {
            this.Sprite.Draw();
        }
    }
}
