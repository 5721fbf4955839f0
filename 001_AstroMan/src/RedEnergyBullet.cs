/*
 * Simulates a small projectile as a value-type game object that flies straight or in an arc,
 * leaves a particle trail, and bursts into particles after it touches solid tiles or a Player
 * object. The Internal_ methods are the entry points for the owning collection.
 * Internal_UpdateWithCollisions moves the bullet and splits the frame's displacement into
 * CollisionStepMovement. Internal_PrepareForCollision rewinds to OldLocation so
 * Internal_DoCollisionStepMovement can replay that motion in increments, and
 * Internal_CheckForCollisions resolves tile overlaps at the current position. A contact only sets
 * HitSomething; the next Update marks Destroy and emits the burst, while LateUpdate removes
 * straight shots that leave the screen.
 */
using System; 
using Quail2D;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace AstroMan
{
    public struct RedEnergyBullet : IGameObject<RedEnergyBullet>
    {
        /// <summary>
        /// Rates are per unit of Core.TimeElapsed. A straight shot starts at 400 on both axes and
        /// loses 300 of horizontal speed per unit, so its horizontal motion stops after about 1.33
        /// and then reverses.
        /// </summary>
        private const float StraightSpeed = 400.0f;
        private const float StraightHorizontalDecayRate = 300.0f;
        private const float ArcHorizontalSpeed = 500.0f;
        /// <summary>
        /// An arc shot's vertical speed falls from 450 by 1200 per unit and crosses zero after
        /// 0.375, which turns its vertical motion around to form the arc.
        /// </summary>
        private const float ArcVerticalSpeed = 450.0f;
        private const float ArcVerticalDecayRate = 1200.0f;
        /// <summary>
        /// Update emits one trail particle for each full interval accumulated in
        /// ParticleCreateTime.
        /// </summary>
        private const float TimeBetweenParticles = 0.0025f;

        private cGameObjectCollection<RedEnergyBullet> ParentCollection;
        public cLayer Layer;
        private int PrevObjectIndex;
        /// <summary>
        /// Position before the latest Update; the collision pass rewinds to it, and the per-step
        /// displacement is measured from it.
        /// </summary>
        private Vector2 OldLocation;

        public int Internal_GetPrevObjectIndex() { return PrevObjectIndex; }
        public void Internal_SetPrevObjectIndex(int PrevObjectIndex) { this.PrevObjectIndex = PrevObjectIndex; }

        /// <summary>
        /// One collision step's share of this frame's displacement; its signs decide which tile
        /// edges are tested and which way overlaps are pushed out.
        /// </summary>
        public Vector2 CollisionStepMovement;
        public bool Destroy;
        /// <summary>
        /// While true, the next UpdateWithCollisions gives zero step movement, so no sweep is made
        /// from the previous spot.
        /// </summary>
        public bool Teleport;
        public Vector2 Location;
        public BoundingBox2D BoundingBox;
        public BoundingBox2D CollisionBox;

        public bool Internal_GetDestroy() { return Destroy; }
        public bool Internal_GetTeleport() { return Teleport; }
        public void Internal_GetLocation(out Vector2 Location) { Location = this.Location; }
        public void Internal_GetBoundingBox(out BoundingBox2D BoundingBox) { BoundingBox = this.BoundingBox; }
        public void Internal_GetCollisionBox(out BoundingBox2D CollisionBox) { CollisionBox = this.CollisionBox; }
        public cGameObjectCollectionBase Internal_GetParentCollection() { return ParentCollection; }

        /// <summary>
        /// StraightShot, Direction and Location must already be set, because Initialize reads
        /// StraightShot and OldLocation copies Location.
        /// </summary>
        public void Internal_Initialize(cGameObjectCollection<RedEnergyBullet> ParentCollection, cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;
            PrevObjectIndex = -1;
            // The first UpdateWithCollisions therefore produces no sweep from the spawn point.
            Teleport = true;

            Initialize();
            
            OldLocation = Location;
        }
        public void Internal_Kill() { }

        /// <summary>
        /// Rewinds to the pre-update position so the step movements can replay the frame's motion
        /// from there.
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
        /// Shared by every bullet; it must be assigned before any bullet is initialized, because
        /// Initialize copies it into the sprite.
        /// </summary>
        public static cSpriteSheet BulletSheet;


        /// <summary>
        /// Pushes the bullet out of solid tiles and onto one-way tops, then runs checks against
        /// each object type listed by the collection.
        /// </summary>
        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            // collide with map
            var CurrentBox = new BoundingBox2D(ref CollisionBox, ref Location);
            // CurrentBox is the collision box in world coordinates and is rebuilt after every
            // push.
            if (ParentCollection.CollideWithTileMap == true && Layer.TileMap != null)
            {
                // Without movement since the last frame there is nothing new to sweep into, so
                // tile resolution is skipped.
                if (Location != OldLocation)
                {
                    var tileMap = Layer.TileMap;
                    var tileSet = tileMap.TileSet;
                    var tileWidth = tileSet.TileWidth;
                    var tileHeight = tileSet.TileHeight;
                    var collisionsResolved = false;
                    // Each pass pushes out of at most one tile, then repeats until a pass finds no
                    // overlap.
                    while (collisionsResolved == false)
                    {
                        // Gives the tile range covered by the box. For example, with 32-pixel
                        // tiles a box from X1 = 40 to X2 = 60 spans only column 1.
                        int startX = (int)CurrentBox.X1 / tileWidth;
                        int startY = (int)CurrentBox.Y1 / tileHeight;
                        int endX = (int)CurrentBox.X2 / tileWidth;
                        int endY = (int)CurrentBox.Y2 / tileHeight;

                        if (startX < 0)
                            startX = 0;
                        if (startY < 0)
                            startY = 0;

                        if (endX >= tileMap.Width)
                            endX = tileMap.Width - 1;
                        if (endY >= tileMap.Height)
                            endY = tileMap.Height - 1;
                        // A box wholly outside the map leaves an empty range, which ends the
                        // resolution.
                        if (startX > endX || startY > endY) break;

                        // The leading edges hold at most one column plus one row, so rows plus
                        // columns is enough room in the shared buffer, which only grows.
                        int numOfTilesToCheck = (endY - startY + 1) + (endX - startX + 1);
                        if (Core.TilesToCheck.Length < numOfTilesToCheck)
                            Core.TilesToCheck = new Point[numOfTilesToCheck];
                        int ttcIndex = 0;

                        // Only leading-edge tiles are tested; this first adds the column the box
                        // is moving into.
                        if (CollisionStepMovement.X > 0) // moving right
                        {
                            for (int i = startY; i <= endY; i++)
                                Core.TilesToCheck[ttcIndex++] = new Point(endX, i);
                        }
                        else if (CollisionStepMovement.X < 0) // moving left
                        {
                            for (int i = startY; i <= endY; i++)
                                Core.TilesToCheck[ttcIndex++] = new Point(startX, i);
                        }
                        
                        if (CollisionStepMovement.Y > 0)
                        {
                            // Adds the row on the leading vertical edge, skipping the corner tile
                            // the column loop already added.
                            for (int i = (CollisionStepMovement.X >= 0) ? startX : startX + 1; i <= ((CollisionStepMovement.X <= 0) ? endX : endX - 1); i++)
                                Core.TilesToCheck[ttcIndex++] = new Point(i, endY);
                        }
                        else if (CollisionStepMovement.Y < 0)
                        {
                            for (int i = (CollisionStepMovement.X >= 0) ? startX : startX + 1; i <= ((CollisionStepMovement.X <= 0) ? endX : endX - 1); i++)
                                Core.TilesToCheck[ttcIndex++] = new Point(i, startY);
                        }

                        collisionsResolved = true;
                        for (int i2 = 0; i2 < ttcIndex && collisionsResolved == true; i2++)
                        {
                            int x = Core.TilesToCheck[i2].X;
                            int y = Core.TilesToCheck[i2].Y;
                            // A TileID of ushort.MaxValue has no tile entry and is skipped.
                            if (tileMap.Map[x, y].TileID != ushort.MaxValue)
                            {
                                var solidity = tileSet.TileList[tileMap.Map[x, y].TileID].Solidity;
                                if (solidity == eTileSolidity.Solid)
                                {
                                    // The overlap is the signed distance that moves the box back
                                    // out of the tile on each axis, and it is negative when moving
                                    // in the positive direction. For example, with 32-pixel tiles,
                                    // moving right with box X2 = 70 into column 2 gives overlapX =
                                    // -(70 - 64) = -6.
                                    float overlapX;
                                    if (CollisionStepMovement.X > 0)
                                        overlapX = -(CurrentBox.X2 - (x * tileWidth));
                                    else
                                        overlapX = ((x + 1) * tileWidth) - CurrentBox.X1;
                                    float overlapY;
                                    if (CollisionStepMovement.Y > 0)
                                        overlapY = -(CurrentBox.Y2 - (y * tileHeight));
                                    else
                                        overlapY = ((y + 1) * tileHeight) - CurrentBox.Y1;

                                    // Dividing by the step expresses each overlap in steps of
                                    // motion, and the axis needing the smaller correction is taken
                                    // as the one crossed into the tile. With overlapX = -6 and a
                                    // step X of 4, xDiff is 1.5.
                                    float xDiff = (CollisionStepMovement.X == 0f) ? float.MaxValue : Math.Abs(overlapX / CollisionStepMovement.X);
                                    float yDiff = (CollisionStepMovement.Y == 0f) ? float.MaxValue : Math.Abs(overlapY / CollisionStepMovement.Y);

                                    // If the tile behind the hit face on the vertical axis is also
                                    // solid, that face is a seam inside a wall, so the vertical
                                    // push is ruled out.
                                    if (CollisionStepMovement.X != 0f)
                                    {
                                        if (CollisionStepMovement.Y > 0)
                                        {
                                            if (y - 1 >= 0 && tileMap.Map[x, y - 1].TileID != ushort.MaxValue)
                                            {
                                                var checkSolidity = tileSet.TileList[tileMap.Map[x, y - 1].TileID].Solidity;
                                                if (checkSolidity == eTileSolidity.Solid)
                                                    yDiff = float.MaxValue;
                                            }
                                        }
                                        else if (CollisionStepMovement.Y < 0)
                                        {
                                            if (y + 1 < tileMap.Height && tileMap.Map[x, y + 1].TileID != ushort.MaxValue)
                                            {
                                                var checkSolidity = tileSet.TileList[tileMap.Map[x, y + 1].TileID].Solidity;
                                                if (checkSolidity == eTileSolidity.Solid)
                                                    yDiff = float.MaxValue;
                                            }
                                        }
                                    }
                                    // Likewise, a solid neighbour behind the horizontal face rules
                                    // out the horizontal push, so a box moving along a floor is
                                    // pushed up rather than caught on tile joins.
                                    if (CollisionStepMovement.Y != 0f)
                                    {
                                        if (CollisionStepMovement.X > 0)
                                        {
                                            if (x - 1 >= 0 && tileMap.Map[x - 1, y].TileID != ushort.MaxValue)
                                            {
                                                var checkSolidity = tileSet.TileList[tileMap.Map[x - 1, y].TileID].Solidity;
                                                if (checkSolidity == eTileSolidity.Solid)
                                                    xDiff = float.MaxValue;
                                            }
                                        }
                                        else if (CollisionStepMovement.X < 0)
                                        {
                                            if (x + 1 < tileMap.Width && tileMap.Map[x + 1, y].TileID != ushort.MaxValue)
                                            {
                                                var checkSolidity = tileSet.TileList[tileMap.Map[x + 1, y].TileID].Solidity;
                                                if (checkSolidity == eTileSolidity.Solid)
                                                    xDiff = float.MaxValue;
                                            }
                                        }
                                    }

                                    // The extra 0.1 leaves a small gap so the box no longer
                                    // touches the tile, and the break restarts the pass with the
                                    // moved box.
                                    if (xDiff < yDiff)
                                        Location.X += overlapX + ((CollisionStepMovement.X > 0) ? -0.1f : 0.1f);
                                    else
                                        Location.Y += overlapY + ((CollisionStepMovement.Y > 0) ? -0.1f : 0.1f);
                                    collisionsResolved = false;
                                    break;
                                }
                                else if (solidity == eTileSolidity.OneWayTop && CollisionStepMovement.Y > 0 &&
                                    y == endY && CurrentBox.Y2 - CollisionStepMovement.Y <= (y * tileHeight))
                                {
                                    // One-way tops only stop downward motion whose box bottom was
                                    // at or above the tile top before this step. xLoc backtracks
                                    // along the step to where the bottom edge crossed the tile
                                    // top, and the bullet lands only if the box overlapped the
                                    // tile horizontally there.
                                    var xLoc = Location.X - (CollisionStepMovement.X / CollisionStepMovement.Y) * (CurrentBox.Y2 - (y * tileHeight));
                                    if (xLoc + CollisionBox.X1 < (x + 1) * tileWidth && xLoc + CollisionBox.X2 > (x) * tileWidth)
                                    {
                                        Location.Y = (y * tileHeight) - CollisionBox.Y2 - 0.1f;
                                        // Clearing collisionsResolved also ends the for loop
                                        // through its condition, so the pass restarts.
                                        collisionsResolved = false;
                                    }
                                }
                            }
                        }
                        CurrentBox.Set(ref CollisionBox, ref Location);
                    }
                }
            }

            // collide with game objects
            if (ParentCollection.CollideWithObjectTypes != null)
            {
                // Each listed collection checks this bullet, passed by reference, against its own
                // objects on this layer.
                foreach (var type in ParentCollection.CollideWithObjectTypes)
                    Core.GameObjects.GameObjectCollections[type].CollisionCheckOnLayer<RedEnergyBullet>(ref this, ObjectIndex, LayerIndex);
            }
        }



        /// <summary>
        /// Set before initialization; it selects which speed decays and whether the bullet is
        /// removed off-screen.
        /// </summary>
        public bool StraightShot;
        public Vector2 Direction;
        /// <summary>
        /// Multiplied into Direction each frame; as the speeds decay they can go negative, which
        /// reverses motion on that axis.
        /// </summary>
        float HorizontalSpeed;
        public float VerticalSpeed;
        /// <summary>
        /// Set by touching a Player or solid tiles; the next Update turns it into destruction plus
        /// a burst.
        /// </summary>
        bool HitSomething;
        /// <summary>
        /// Time not yet turned into trail particles.
        /// </summary>
        float ParticleCreateTime;
        cSprite Sprite;

        public void Internal_Update()
        {
            Update();
        }

        public void Internal_LateUpdate()
        {
            LateUpdate();
        }

        /// <summary>
        /// Records OldLocation before moving, then splits the displacement into
        /// Core.NumberOfCollisionSteps equal steps. For example, a move of (12, -6) with 3 steps
        /// gives (4, -2) per step.
        /// </summary>
        public void Internal_UpdateWithCollisions()
        {
            OldLocation = Location;
            Update();

            // A teleported bullet restarts from where Update left it, so no steps are produced.
            if (Teleport)
            {
                Teleport = false;
                OldLocation = Location;
            }
            CollisionStepMovement = (Location != OldLocation) ? (Location - OldLocation) / Core.NumberOfCollisionSteps : Vector2.Zero;
        }

        public void Internal_Draw()
        {
            Display.LocalLocation = Location;
            Draw();
        }

        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            Collide<U>(ref GameObject, ObjectIndex);
        }



        /// <summary>
        /// Sets a 20 by 20 collision box centred on Location, the sprite, and the starting speeds
        /// for the chosen shot type.
        /// </summary>
        private void Initialize()
        {
            CollisionBox = new BoundingBox2D(-10f, -10f, 10f, 10f);

            Sprite.SpriteSheet = BulletSheet;
            Sprite.TintColor = Color.White;
            Sprite.SpriteTransform = cTransform.Default;

            if (StraightShot)
            {
                HorizontalSpeed = VerticalSpeed = StraightSpeed;
            }
            else
            {
                HorizontalSpeed = ArcHorizontalSpeed;
                VerticalSpeed = ArcVerticalSpeed;
            }

            Sprite.RunAnimation(18);
        }

        private void Update()
        {
            // This frame's velocity, kept so trail particles can be placed back along the path.
            var horDir = Direction.X * HorizontalSpeed;
            var vertDir = Direction.Y * VerticalSpeed;
            Location.X += horDir * Core.TimeElapsed;
            Location.Y += vertDir * Core.TimeElapsed;
            if (StraightShot)
                HorizontalSpeed -= StraightHorizontalDecayRate * Core.TimeElapsed;
            else
                VerticalSpeed -= ArcVerticalDecayRate * Core.TimeElapsed;

            // A frame of 0.0167 adds enough for 6 particles (6 x 0.0025 = 0.015) and carries
            // 0.0017 into the next frame. Each particle is placed back along the velocity by the
            // leftover time, which spreads the trail over the distance just travelled, plus jitter
            // of -5.0 to 4.9 on each axis.
            ParticleCreateTime += Core.TimeElapsed;
            while (ParticleCreateTime > TimeBetweenParticles)
            {
                var gameObject = default(PlayerBulletParticle);
                gameObject.BulletIndex = -1;
                gameObject.ParticleAnimationIndex = 19 + Core.RandomNumberGenerator.Next(3);
                gameObject.InitialParticleLifeTime = 0.15f + (float)(Core.RandomNumberGenerator.NextDouble() * 0.1);
                gameObject.Location = new Vector2(Location.X - horDir * ParticleCreateTime + (Core.RandomNumberGenerator.Next(-50, 50) / 10.0f),
                    Location.Y - vertDir * ParticleCreateTime + (Core.RandomNumberGenerator.Next(-50, 50) / 10.0f));
                // A non-negative index means the particle was added; its Speed is then set to zero
                // through the collection's list at that index.
                int ParticleIndex = Core.GameObjects.AddGameObject<PlayerBulletParticle>(ref gameObject, Layer);
                if (ParticleIndex >= 0) (Core.GameObjects.GameObjectCollections[typeof(PlayerBulletParticle)] as cGameObjectCollection<PlayerBulletParticle>).GameObjectsList[ParticleIndex].Speed = 0.0f;
                ParticleCreateTime -= TimeBetweenParticles;
            }

            // The burst sends 18 particles in unit-length directions, one per 20-degree sector
            // with a random offset of 0 to 19 degrees. A tile overlap found below only sets
            // HitSomething, so that burst comes on the following Update.
            if (HitSomething)
            {
                Destroy = true;
                for (int i = 0; i < 18; i++)
                {
                    var angle = MathHelper.ToRadians(20 * i + Core.RandomNumberGenerator.Next(20));
                    var gameObject = default(PlayerBulletParticle);
                    gameObject.BulletIndex = -1;
                    gameObject.ParticleAnimationIndex = 19 + Core.RandomNumberGenerator.Next(3);
                    gameObject.InitialParticleLifeTime = 0.15f + (float)(Core.RandomNumberGenerator.NextDouble() * 0.05f);
                    gameObject.Direction = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
                    gameObject.Location = new Vector2(Location.X, Location.Y);
                    Core.GameObjects.AddGameObject<PlayerBulletParticle>(ref gameObject, Layer);
                }
            }
            else if (Layer.AreOverlappedTilesSolid(Location.X + CollisionBox.X1,
            Location.Y + CollisionBox.Y1, Location.X + CollisionBox.X2, Location.Y + CollisionBox.Y2, (vertDir > 0f)))
                HitSomething = true;

            Sprite.Update();
            // BoundingBox comes from the sprite, and LateUpdate's off-screen test uses it.
            Sprite.SetBoundingBox(ref BoundingBox);
        }
        private void LateUpdate()
        {
            // Only straight shots are dropped off-screen, with a margin of 50; arc shots are not
            // removed here.
            if (StraightShot && Helper.IsOffScreen(Layer, ref Location, ref BoundingBox, 50))
                Destroy = true;
        }
        private void Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            // After the first hit, further contacts change nothing.
            if (HitSomething)
                return;

            // Only Player objects count as a hit; other colliding types are ignored.
            if (typeof(U) == typeof(Player))
            {
                HitSomething = true;
            }
        }
        private void Draw()
        {
            Sprite.Draw();
        }
    }
}
