/*
 * Moves a straight-flying projectile that leaves a particle trail and bursts into a ring of
 * particles when it touches something. Update moves Location by Speed, optionally shrinks the
 * sprite, and emits trail particles at a fixed interval measured by ParticleCreateTime. Collide
 * only sets HitSomething; the next Update then sets Destroy and spawns the ring. LateUpdate also
 * destroys the bullet once Helper.IsOffScreen reports it off screen with a margin of 50. The
 * Internal_ members carry the engine's per-frame order: rewind, stepped movement, tile and object
 * checks, then drawing.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Quail2D;

namespace AstroMan
{
    public struct MapUfoBullet : IGameObject<MapUfoBullet>
    {
        /// <summary>
        /// 20e-3 is 0.02 seconds, so about 50 trail particles are made per second of flight.
        /// </summary>
        private const float TimeBetweenParticles = 20e-3f;

        #region IGameObject Interface Members for MapUfoBullet && Variables

        private cGameObjectCollection<MapUfoBullet> ParentCollection;
        public cLayer Layer;
        private int PrevObjectIndex;
        /// <summary>
        /// Position at the start of the frame; the collision phase rewinds to it and replays the
        /// move in steps.
        /// </summary>
        private Vector2 OldLocation;
        /// <summary>
        /// One collision step's share of the frame's movement.
        /// </summary>
        public Vector2 CollisionStepMovement;
        public bool Destroy;
        /// <summary>
        /// When set, the next frame's move counts as a jump with zero step movement;
        /// Internal_Initialize sets it.
        /// </summary>
        public bool Teleport;
        public Vector2 Location;
        public BoundingBox2D BoundingBox;
        public BoundingBox2D CollisionBox;
        public int Internal_GetPrevObjectIndex() { return PrevObjectIndex; }
        public void Internal_SetPrevObjectIndex(int PrevObjectIndex) { this.PrevObjectIndex = PrevObjectIndex; }
        public bool Internal_GetDestroy() { return Destroy; }
        public bool Internal_GetTeleport() { return Teleport; }
        public void Internal_GetLocation(out Vector2 Location) { Location = this.Location; }
        public void Internal_GetBoundingBox(out BoundingBox2D BoundingBox) { BoundingBox = this.BoundingBox; }
        public void Internal_GetCollisionBox(out BoundingBox2D CollisionBox) { CollisionBox = this.CollisionBox; }
        public cGameObjectCollectionBase Internal_GetParentCollection() { return ParentCollection; }
        /// <summary>
        /// Layer and collection are stored before Initialize, and OldLocation is copied afterwards
        /// to match the starting position.
        /// </summary>
        public void Internal_Initialize(cGameObjectCollection<MapUfoBullet> ParentCollection, cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;
            PrevObjectIndex = -1;
            Teleport = true;
            Initialize();
            OldLocation = Location;
        }
        public void Internal_Kill() {}
        /// <summary>
        /// Rewinds to the pre-Update position before the stepped replay.
        /// </summary>
        public void Internal_PrepareForCollision() { Location = OldLocation; }
        public void Internal_DoCollisionStepMovement() { Location += CollisionStepMovement; }
        /// <summary>
        /// Pushes the box out of solid tiles and onto one-way tops, repeating until a pass moves
        /// nothing, then lets each listed object type's collection test this bullet.
        /// </summary>
        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            BoundingBox2D CollisionBox = new BoundingBox2D(ref this.CollisionBox, ref Location);
            if (ParentCollection.CollideWithTileMap && Layer.TileMap != null)
            {
                // Skipped entirely while the bullet has not moved this frame.
                if (Location != OldLocation)
                {
                    #region Tile Collision

                    cTileMap TileMap = Layer.TileMap;
                    cTileSet TileSet = TileMap.TileSet;
                    int TileWidth = TileSet.TileWidth;
                    int TileHeight = TileSet.TileHeight;

                    // Perform tile map collision detection:

                    // 1. Collect the tiles that need to be checked
                    bool Done = false;
                    while (!Done)
                    {
                        // The truncating casts give tile indices, for example X1 at 70 with
                        // 32-unit tiles is column 2; the clamps keep indices inside the map.
                        int StartX = (int)CollisionBox.X1 / TileWidth;
                        int StartY = (int)CollisionBox.Y1 / TileHeight;

                        int EndX = (int)CollisionBox.X2 / TileWidth;
                        int EndY = (int)CollisionBox.Y2 / TileHeight;

                        if (StartX < 0)
                            StartX = 0;
                        if (StartY < 0)
                            StartY = 0;

                        if (EndX >= TileMap.Width)
                            EndX = TileMap.Width - 1;
                        if (EndY >= TileMap.Height)
                            EndY = TileMap.Height - 1;
                        // A box wholly outside the map has no tiles to test.
                        if (StartX > EndX || StartY > EndY) break;

                        // Space for one column plus one row, the most the collection below can
                        // list.
                        int ArraySize = (EndY - StartY + 1) + (EndX - StartX + 1);

                        if (Core.TilesToCheck.Length < ArraySize)
                            Core.TilesToCheck = new Point[ArraySize];

                        int Index = 0;

                        // Only the column on the side the step moves towards is listed.
                        if (CollisionStepMovement.X > 0)
                        {
                            for (int Y = StartY; Y <= EndY; Y++)
                            {
                                Core.TilesToCheck[Index++] = new Point(EndX, Y);
                            }
                        }
                        else if (CollisionStepMovement.X < 0)
                        {
                            for (int Y = StartY; Y <= EndY; Y++)
                            {
                                Core.TilesToCheck[Index++] = new Point(StartX, Y);
                            }
                        }

                        if (CollisionStepMovement.Y > 0)
                        {
                            // The row skips the corner tile the column already holds.
                            for (int X = CollisionStepMovement.X >= 0 ? StartX : StartX + 1; X <= (CollisionStepMovement.X <= 0 ? EndX : EndX - 1); X++)
                            {
                                Core.TilesToCheck[Index++] = new Point(X, EndY);
                            }
                        }
                        else if (CollisionStepMovement.Y < 0)
                        {
                            for (int X = CollisionStepMovement.X >= 0 ? StartX : StartX + 1; X <= (CollisionStepMovement.X <= 0 ? EndX : EndX - 1); X++)
                            {
                                Core.TilesToCheck[Index++] = new Point(X, StartY);
                            }
                        }

                        // 2. Check tiles
                        Done = true;
                        // Ends at the first push, since the world box is stale until it is rebuilt
                        // below.
                        for (int TileIndex = 0; TileIndex < Index && Done != false; TileIndex++)
                        {
                            int X = Core.TilesToCheck[TileIndex].X;
                            int Y = Core.TilesToCheck[TileIndex].Y;

                            // Empty cells hold ushort.MaxValue and are skipped.
                            if (TileMap.Map[X, Y].TileID != ushort.MaxValue)
                            {
                                eTileSolidity Solidity = TileSet.TileList[TileMap.Map[X, Y].TileID].Solidity;
                                if (Solidity == eTileSolidity.Solid)
                                {
                                    // Push the obect out using smallest movement
                                    // Determine distance to move in the x and y directions
                                    float MoveX;
                                    // Distance to put the box edge flush with the tile; for a
                                    // leftward step with X1 at 95 against column 2 of 32-unit
                                    // tiles, MoveX = 96 - 95 = 1.
                                    if (CollisionStepMovement.X > 0)
                                        MoveX = -(CollisionBox.X2 - (X * TileWidth));
                                    else
                                        MoveX = (X + 1) * TileWidth - CollisionBox.X1;

                                    float MoveY;
                                    if (CollisionStepMovement.Y > 0)
                                        MoveY = -(CollisionBox.Y2 - (Y * TileHeight));
                                    else
                                        MoveY = (Y + 1) * TileHeight - CollisionBox.Y1;

                                    // Determine time it takes to resolve collision in the x and y directions
                                    float XTime = CollisionStepMovement.X == 0 ? float.MaxValue : Math.Abs(MoveX / CollisionStepMovement.X);
                                    // The axis needing the smaller fraction of a step wins; a zero
                                    // step on an axis makes that axis ineligible through
                                    // float.MaxValue.
                                    float YTime = CollisionStepMovement.Y == 0 ? float.MaxValue : Math.Abs(MoveY / CollisionStepMovement.Y);

                                    // On a diagonal step, an axis whose push would enter a
                                    // neighbouring solid tile is ruled out, so the bullet slides
                                    // along walls and floors instead of catching on seams.
                                    if (CollisionStepMovement.X != 0)
                                    {
                                        if (CollisionStepMovement.Y > 0)
                                        {
                                            if (Y - 1 >= 0)
                                            {
                                                if (TileMap.Map[X, Y - 1].TileID != ushort.MaxValue)
                                                {
                                                    eTileSolidity UpSolidity = TileSet.TileList[TileMap.Map[X, Y - 1].TileID].Solidity;
                                                    if (UpSolidity == eTileSolidity.Solid)
                                                        YTime = float.MaxValue; // Don't deal with the new new collision
                                                }
                                            }
                                        }
                                        else if (CollisionStepMovement.Y < 0)
                                        {
                                            if (Y + 1 < TileMap.Height)
                                            {
                                                if (TileMap.Map[X, Y + 1].TileID != ushort.MaxValue)
                                                {
                                                    eTileSolidity UpSolidity = TileSet.TileList[TileMap.Map[X, Y + 1].TileID].Solidity;
                                                    if (UpSolidity == eTileSolidity.Solid)
                                                        YTime = float.MaxValue; // Don't deal with the new new collision
                                                }
                                            }
                                        }
                                    }
                                    if (CollisionStepMovement.Y != 0)
                                    {
                                        if (CollisionStepMovement.X > 0)
                                        {
                                            if (X - 1 >= 0)
                                            {
                                                if (TileMap.Map[X - 1, Y].TileID != ushort.MaxValue)
                                                {
                                                    eTileSolidity SideSolidity = TileSet.TileList[TileMap.Map[X - 1, Y].TileID].Solidity;
                                                    if (SideSolidity == eTileSolidity.Solid)
                                                        XTime = float.MaxValue; // Don't deal with the new new collision
                                                }
                                            }
                                        }
                                        else if (CollisionStepMovement.X < 0)
                                        {
                                            if (X + 1 < TileMap.Width)
                                            {
                                                if (TileMap.Map[X + 1, Y].TileID != ushort.MaxValue)
                                                {
                                                    eTileSolidity SideSolidity = TileSet.TileList[TileMap.Map[X + 1, Y].TileID].Solidity;
                                                    if (SideSolidity == eTileSolidity.Solid)
                                                        XTime = float.MaxValue; // Don't deal with the new new collision
                                                }
                                            }
                                        }
                                    }

                                    // The 0.1 margin keeps the box clear of the tile on the next
                                    // pass.
                                    if (XTime < YTime)
                                        Location.X += MoveX + (CollisionStepMovement.X > 0 ? -0.1f : 0.1f);
                                    else
                                        Location.Y += MoveY + (CollisionStepMovement.Y > 0 ? -0.1f : 0.1f);

                                    Done = false;
                                    break;
                                }

                                else if (Solidity == eTileSolidity.OneWayTop)
                                {
                                    // A soft tile allows movement up, but not down
                                    if (CollisionStepMovement.Y > 0 && Y == EndY && CollisionBox.Y2 - CollisionStepMovement.Y <= Y * TileHeight)
                                    {
                                        // Falling onto a soft tile!
                                        // Determine collision point in old location
                                        float CollisionPoint = (Location.X - (CollisionStepMovement.X / CollisionStepMovement.Y) * (CollisionBox.Y2 - Y * TileHeight));

                                        // Determine if valid collision
                                        if (CollisionPoint + this.CollisionBox.X1 < (X + 1) * TileWidth && CollisionPoint + this.CollisionBox.X2 > X * TileWidth)
                                        {
                                            // Resolve collision
                                            Location.Y = Y * TileHeight - this.CollisionBox.Y2 - 0.1f;
                                            // Landing on a one-way top happens only when the box
                                            // was above it before this step and overlapped it
                                            // horizontally at the traced contact point; clearing
                                            // Done stops the for loop and repeats the while.
                                            Done = false;
                                        }
                                    }
                                }
                            }
                        }
                        // Recomputes the world box at the new Location for the next pass.
                        CollisionBox.Set(ref this.CollisionBox, ref Location);
                    }

                    #endregion
                }
            }
            // Passes this bullet by reference so the other collection's check acts on this
            // instance.
            if (ParentCollection.CollideWithObjectTypes != null)
            {
                foreach (Type ObjectType in ParentCollection.CollideWithObjectTypes)
                {
                    Core.GameObjects.GameObjectCollections[ObjectType].CollisionCheckOnLayer(ref this, ObjectIndex, LayerIndex);
                }
            }
        }
        public void Internal_Update() { Update(); }
        public void Internal_LateUpdate() { LateUpdate(); }
        /// <summary>
        /// Splits the frame's move into Core.NumberOfCollisionSteps equal parts: a move of (10, -5)
        /// over 5 steps gives (2, -1) per step; Teleport turns the first move into zero steps.
        /// </summary>
        public void Internal_UpdateWithCollisions()
        {
            OldLocation = Location;

            Update();

            if (Teleport)
            {
                Teleport = false;
                OldLocation = Location;
            }

            CollisionStepMovement = ((Location != OldLocation) ? (Location - OldLocation) / Core.NumberOfCollisionSteps : Vector2.Zero);
        }
        public void Internal_Draw()
        {
            // Sets the draw position for the sprite.
            Display.LocalLocation = Location;
            Draw();
        }
        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U> { Collide<U>(ref GameObject, ObjectIndex); } 

        #endregion
        /// <summary>
        /// BulletSheet must be assigned before the first bullet is created; the 10 by 10 box is
        /// centred on Location and the sprite is drawn at half size.
        /// </summary>
        private void Initialize()
        {
            this.CollisionBox = new BoundingBox2D(-5, -5, 5, 5);
            this.Sprite.Init(MapUfoBullet.BulletSheet);
            this.Sprite.SpriteTransform.Scale = new Vector2(0.5f);
            this.Sprite.RunAnimation(AnimationSequenceIndex);
        }
        private void Update()
        {
            // Speed is in units per second; a Speed of (300, 0) at 0.02 seconds per frame moves 6
            // units.
            this.Location += this.Speed * Core.TimeElapsed;
            if (Shrinking)
            {
                // Scale drops by 0.25 per second, so from 0.5 it reaches 0 after 2 seconds.
                this.Sprite.SpriteTransform.Scale -= new Vector2(0.25f * Core.TimeElapsed);
            }

            // Create particles
            this.ParticleCreateTime += Core.TimeElapsed;
            // More than one particle can appear per frame: with 0.05 seconds elapsed, particles
            // come out at 0.05 and 0.03, leaving 0.01 for the next frame.
            while (this.ParticleCreateTime > MapUfoBullet.TimeBetweenParticles)
            {
                GenericParticle NewParticle = new GenericParticle();
                // Next(3) returns 0 to 2, so trail particles use sequences 19 to 21.
                NewParticle.ParticleAnimationIndex = AnimationSequenceIndex + 1 + Core.RandomNumberGenerator.Next(3);
                // Lifetimes range from 0.15 to just under 0.25 seconds.
                NewParticle.InitialParticleLifeTime = 0.15f + (float)(Core.RandomNumberGenerator.NextDouble() * 0.1d);
                NewParticle.Speed = Vector2.Zero;
                NewParticle.Scale = new Vector2(0.75f);
                // Each particle is set back along the path by the time it was overdue, so the
                // trail stays evenly spaced; the jitter is -2.5 to 2.4 units on each axis.
                NewParticle.Location = new Vector2(this.Location.X - this.Speed.X * ParticleCreateTime + Core.RandomNumberGenerator.Next(-25, 25) / 10f,
                                                    this.Location.Y - this.Speed.Y * ParticleCreateTime + Core.RandomNumberGenerator.Next(-25, 25) / 10f);
                Core.GameObjects.AddGameObject(ref NewParticle, Layer);
                ParticleCreateTime -= TimeBetweenParticles;
            }

            // The flag set by Collide is handled here, on the Update after the hit.
            if (this.HitSomething)
            {
                this.Destroy = true;
                for (int i = 0; i < 18; i++)
                {
                    // Eighteen particles 20 degrees apart, each turned by 0 to 19 more degrees,
                    // cover the whole circle.
                    float ParticleAngle = MathHelper.ToRadians(20 * i + Core.RandomNumberGenerator.Next(20));
                    PlayerBulletParticle NewParticle = new PlayerBulletParticle();
                    NewParticle.BulletIndex = -1;
                    NewParticle.ParticleAnimationIndex = AnimationSequenceIndex + 1 + Core.RandomNumberGenerator.Next(3);
                    // Burst particles live 0.15 to just under 0.2 seconds.
                    NewParticle.InitialParticleLifeTime = 0.15f + (float)(Core.RandomNumberGenerator.NextDouble() * 0.05f);
                    NewParticle.Direction = new Vector2((float)Math.Cos(ParticleAngle), (float)Math.Sin(ParticleAngle));
                    NewParticle.Location = new Vector2(this.Location.X, this.Location.Y);
                    Core.GameObjects.AddGameObject(ref NewParticle, Layer);
                }
            }

            Sprite.Update();
            Sprite.SetBoundingBox(ref BoundingBox);
        }
        private void LateUpdate()
        {
            // Destroy is set after Update has moved the bullet for the frame.
            if (Helper.IsOffScreen(Layer, ref Location, ref BoundingBox, 50))
                Destroy = true;
        }
        /// <summary>
        /// Reacts to any object type; only the first contact counts, later ones return at once.
        /// </summary>
        private void Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            if (this.HitSomething)
                return;

            this.HitSomething = true;
        }
        private void Draw()
        {
            Sprite.Draw();
        }

        public static cSpriteSheet BulletSheet;

        private cSprite Sprite;

        public Vector2 Speed;
        public bool Shrinking;

        /// <summary>
        /// Set by Collide; the next Update turns it into Destroy and the particle ring.
        /// </summary>
        private bool HitSomething;
        /// <summary>
        /// Time accumulated towards the next trail particle, always kept at or below
        /// TimeBetweenParticles after Update.
        /// </summary>
        private float ParticleCreateTime;

        // The animation sequence to run
        private const int AnimationSequenceIndex = 18;
    }
}
