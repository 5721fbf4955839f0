/*
 * Defines a collectible ship part that bobs around its spawn height and gives off rising particles
 * until a player touches it. On contact it tells that player which part was collected. It then
 * flies for FlashDuration seconds toward a point above the first player, spinning faster,
 * shrinking and flashing, and marks itself for removal at the end. Internal_UpdateWithCollisions
 * splits each frame's movement into collision steps. Internal_CheckForCollisions resolves tile
 * overlap and asks the listed object types to check against the part.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Quail2D;

namespace AstroMan
{
    /// <summary>
    /// A value type; its state lives in the instance its collection stores.
    /// </summary>
    public struct ShipPart : IGameObject<ShipPart>
    {
        /// <summary>
        /// Added to Speed each second during the pickup flight, so the part speeds up toward the
        /// player.
        /// </summary>
        private const float AccelerationRate = 2000;
        /// <summary>
        /// How fast RotationRate grows each second during the flight.
        /// </summary>
        private const float RotationAccelerationRate = 720;
        /// <summary>
        /// Seconds between trail particles while idle.
        /// </summary>
        private const float TimeBetweenParticles = 0.1f;

        /// <summary>
        /// Length of the pickup flight and flash; Update and Draw divide FlashTime by it.
        /// </summary>
        public const float FlashDuration = 0.5f;

        /// <summary>
        /// Must be assigned before any part initializes.
        /// </summary>
        public static cSpriteSheet ShipPartSheet;
        public static Effect FlashEffect;

        /// <summary>
        /// Passed to Sprite.Init as an int and handed to the player on pickup.
        /// </summary>
        public eShipPart ShipPartType;

        public ushort TileX;
        public ushort TileY;

        private cSprite Sprite;

        /// <summary>
        /// Reference height for the bob, taken from Location in Initialize, so Location must be set
        /// before the part is initialized.
        /// </summary>
        private float InitialLocationY;

        /// <summary>
        /// Accumulates frame time and is used up in TimeBetweenParticles chunks.
        /// </summary>
        private float ParticleTime;
        
        /// <summary>
        /// Seconds left of the pickup flight; positive only after pickup.
        /// </summary>
        private float FlashTime;
        /// <summary>
        /// Prevents a second pickup.
        /// </summary>
        private bool PickedUp;
        private float Speed;
        private float RotationRate;

        /// <summary>
        /// The box reaches 20 units to each side of Location and 24 units past it on Y.
        /// </summary>
        private void Initialize()
        {
            CollisionBox = new BoundingBox2D(-20, 0, 20, 24);

            InitialLocationY = Location.Y;

            Sprite.Init(ShipPartSheet, 0, 0, (int)ShipPartType);
        }

        private void Update()
        {
            if (FlashTime > 0)
            {
                // On the frame FlashTime reaches zero, the part is marked for removal but still
                // moves and updates its sprite this frame.
                FlashTime -= Core.TimeElapsed;

                if (FlashTime <= 0)
                {
                    FlashTime = 0;
                    Destroy = true;
                }

                // Starts from 0 at pickup, so after 0.25 s Speed is 500.
                Speed += AccelerationRate * Core.TimeElapsed;

                // Scale = 1 − (1 − FlashTime/FlashDuration)², which is 1 at pickup, 0.75 at
                // FlashTime 0.25 and 0 at the end.
                Sprite.SpriteTransform.Scale = Vector2.One * (float)(1 - Math.Pow(1 - FlashTime / FlashDuration, 2));

                // Rotation uses the rate before this frame's increase, then the rate grows by 720
                // per second.
                Sprite.SpriteTransform.Rotation += RotationRate * Core.TimeElapsed;
                RotationRate += RotationAccelerationRate * Core.TimeElapsed;

                // The target is 50 units above the first player's Location.
                Vector2 VecToPlayer = Main.PlayerCollection.GameObjectsList[0].Location - new Vector2(0, 50) - Location;

                // The step is capped at the remaining distance, so the part does not overshoot the
                // target.
                Location += Vector2.Normalize(VecToPlayer) * Math.Min(Speed * Core.TimeElapsed,
                    VecToPlayer.Length());
            }
            else
            {
                // Idle bob: Y moves between InitialLocationY − 20 and InitialLocationY over 2π
                // seconds, driven by total game time, so all parts bob in phase.
                Location = new Vector2(Location.X, InitialLocationY - 10 + ((float)Math.Sin(Core.UpdateTime.TotalGameTime.TotalSeconds) * 10));
                
                ParticleTime += Core.TimeElapsed;

                // A while loop, so a long frame emits several particles: with 0.25 s accumulated,
                // two are spawned and 0.05 s carries over.
                while (ParticleTime >= TimeBetweenParticles)
                {
                    GenericParticle NewParticle = new GenericParticle();

                    // Next(2) yields 0 or 1, choosing animation 36 or 37.
                    NewParticle.ParticleAnimationIndex = 36 + Core.RandomNumberGenerator.Next(2);
                    // Upward speed of 50 to 74 per second.
                    NewParticle.Speed = new Vector2(0, -(50 + Core.RandomNumberGenerator.Next(25)));
                    NewParticle.RotationRate = Core.RandomFloatRange(-270, 540);
                    NewParticle.InitialParticleLifeTime = Core.RandomFloatRange(0.5f, 0.25f);
                    // Starts one emission interval of travel above Location, which is 5 to 7.4
                    // units higher.
                    NewParticle.Location = new Vector2(Location.X + Core.RandomFloatRange(-30, 60),
                        Location.Y + NewParticle.Speed.Y * TimeBetweenParticles);

                    // Added to the part's own layer.
                    Core.GameObjects.AddGameObject<GenericParticle>(ref NewParticle, Layer);

                    ParticleTime -= TimeBetweenParticles;
                }
            }

            Sprite.Update();
            Sprite.SetBoundingBox(ref BoundingBox);
        }

        /// <summary>
        /// Only a Player touch counts, and only once.
        /// </summary>
        private void Collide<T>(ref T GameObject, int ObjectIndex) where T : struct, IGameObject<T>
        {
            if (PickedUp)
                return;

            if (typeof(T) == typeof(Player))
            {
                PickedUp = true;
                FlashTime = FlashDuration;

                // ObjectIndex indexes the player collection, so the touching player is notified;
                // the collection's UpdateIndex is passed along with the part type.
                Main.PlayerCollection.GameObjectsList[ObjectIndex].PickupShipPart(ShipPartType,
                    ParentCollection.UpdateIndex);
            }
        }

        /// <summary>
        /// During the flight the tint alpha is |sin(FlashTime/FlashDuration·π/2 + π/2)|: 0 at
        /// pickup, about 0.71 halfway and 1 at the end. Main.FlashEffect is applied only during
        /// this time.
        /// </summary>
        private void Draw()
        {
            Sprite.TintColor = FlashTime > 0 ?
                new Color(1, 1, 1, Math.Abs((float)Math.Sin(FlashTime / FlashDuration * MathHelper.PiOver2 + MathHelper.PiOver2)))
                : Color.White;
            Sprite.CustomEffect = FlashTime > 0 ? Main.FlashEffect : null;

            Sprite.Draw();
        }


        #region IGameObject Members

        /// <summary>
        /// Collection bookkeeping; -1 until the collection assigns one.
        /// </summary>
        private int PrevObjectIndex;
        /// <summary>
        /// Frame-start position used to rewind for collision stepping.
        /// </summary>
        private Vector2 OldLocation;
        /// <summary>
        /// Per-step share of this frame's movement.
        /// </summary>
        public Vector2 CollisionStepMovement;

        public int Internal_GetPrevObjectIndex()
        {
            return PrevObjectIndex;
        }
        public void Internal_SetPrevObjectIndex(int PrevObjectIndex)
        {
            this.PrevObjectIndex = PrevObjectIndex;
        }

        /// <summary>
        /// Set when the pickup flight ends and exposed through Internal_GetDestroy.
        /// </summary>
        public bool Destroy;
        public bool Internal_GetDestroy()
        {
            return Destroy;
        }

        /// <summary>
        /// True after Internal_Initialize, so the first update produces no swept movement.
        /// </summary>
        public bool Teleport;
        public bool Internal_GetTeleport()
        {
            return Teleport;
        }

        /// <summary>
        /// Sits on the box's Y1 edge, centred horizontally in the 40 × 24 box.
        /// </summary>
        public Vector2 Location;
        public void Internal_GetLocation(out Vector2 Location)
        {
            Location = this.Location;
        }

        /// <summary>
        /// Sprite bounds, refreshed at the end of each Update.
        /// </summary>
        public BoundingBox2D BoundingBox;
        public void Internal_GetBoundingBox(out BoundingBox2D BoundingBox)
        {
            BoundingBox = this.BoundingBox;
        }

        public BoundingBox2D CollisionBox;
        public void Internal_GetCollisionBox(out BoundingBox2D CollisionBox)
        {
            CollisionBox = this.CollisionBox;
        }

        private cGameObjectCollection<ShipPart> ParentCollection;
        public cGameObjectCollectionBase Internal_GetParentCollection()
        {
            return ParentCollection;
        }

        public cLayer Layer;

        /// <summary>
        /// Stores the collection and layer before Initialize, then matches OldLocation to the
        /// starting Location.
        /// </summary>
        public void Internal_Initialize(cGameObjectCollection<ShipPart> ParentCollection, cLayer Layer)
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
        /// The caller restores the frame start here, then replays CollisionStepMovement once per
        /// step, checking after each.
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
        /// Tile resolution needs collection permission, a tile map and movement this frame; object
        /// checks follow for each listed type.
        /// </summary>
        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            BoundingBox2D TempCollisionBox = new BoundingBox2D(ref CollisionBox, ref Location);

            if (ParentCollection.CollideWithTileMap && Layer.TileMap != null && Location != OldLocation)
            {
                cTileMap TileMap = Layer.TileMap;
                cTileSet TileSet = TileMap.TileSet;
                int TileWidth = TileSet.TileWidth;
                int TileHeight = TileSet.TileHeight;

                // Loops because each push may leave the box in another solid tile.
                bool Done = false;
                while (!Done)
                {
                    // Tile indices under the box, clamped to the map; an empty range means the box
                    // is off the map.
                    int LeftTile = (int)TempCollisionBox.X1 / TileWidth;
                    int TopTile = (int)TempCollisionBox.Y1 / TileHeight;
                    int RightTile = (int)TempCollisionBox.X2 / TileWidth;
                    int BottomTile = (int)TempCollisionBox.Y2 / TileHeight;

                    if (LeftTile < 0)
                        LeftTile = 0;

                    if (TopTile < 0)
                        TopTile = 0;

                    if (RightTile >= TileMap.Width)
                        RightTile = TileMap.Width - 1;

                    if (BottomTile >= TileMap.Height)
                        BottomTile = TileMap.Height - 1;

                    if (LeftTile > RightTile || TopTile > BottomTile) break;
                    int TilesToCheckLength = (BottomTile - TopTile + 1) + (RightTile - LeftTile + 1);

                    // Shared scratch array sized for one leading column plus one leading row.
                    if (Core.TilesToCheck.Length < (BottomTile - TopTile + 1) + (RightTile - LeftTile + 1))
                        Core.TilesToCheck = new Point[TilesToCheckLength];

                    int TilesToCheckIndex = 0;

                    if (CollisionStepMovement.X > 0)
                    {
                        for (int y = TopTile; y <= BottomTile; y++)
                            Core.TilesToCheck[TilesToCheckIndex++] = new Point(RightTile, y);
                    }
                    else if (CollisionStepMovement.X < 0)
                    {
                        for (int y = TopTile; y <= BottomTile; y++)
                            Core.TilesToCheck[TilesToCheckIndex++] = new Point(LeftTile, y);
                    }

                    if (CollisionStepMovement.Y > 0)
                    {
                        // The row scan skips the column already covered: moving left it starts at
                        // LeftTile + 1, moving right it stops at RightTile − 1.
                        for (int x = CollisionStepMovement.X >= 0 ? LeftTile : LeftTile + 1; 
                            x <= (CollisionStepMovement.X <= 0 ? RightTile : RightTile - 1); 
                            x++)
                            Core.TilesToCheck[TilesToCheckIndex++] = new Point(x, BottomTile);
                    }
                    else if (CollisionStepMovement.Y < 0)
                    {
                        for (int x = CollisionStepMovement.X >= 0 ? LeftTile : LeftTile + 1;
                            x <= (CollisionStepMovement.X <= 0 ? RightTile : RightTile - 1);
                            x++)
                            Core.TilesToCheck[TilesToCheckIndex++] = new Point(x, TopTile);
                    }

                    Done = true;

                    for (int CollisionCheckTileIndex = 0; CollisionCheckTileIndex < TilesToCheckIndex && Done != false; CollisionCheckTileIndex++)
                    {
                        int X = Core.TilesToCheck[CollisionCheckTileIndex].X;
                        int Y = Core.TilesToCheck[CollisionCheckTileIndex].Y;

                        // Empty cells hold ushort.MaxValue.
                        if (TileMap.Map[X, Y].TileID != ushort.MaxValue)
                        {
                            eTileSolidity TileSolidity = TileSet.TileList[TileMap.Map[X, Y].TileID].Solidity;
                            if (TileSolidity == eTileSolidity.Solid)
                            {
                                // Distance that carries the box edge back out of the tile, signed
                                // against the motion.
                                float LengthOfOneX;

                                if (CollisionStepMovement.X > 0)
                                    LengthOfOneX = -(TempCollisionBox.X2 - X * TileWidth);
                                else
                                    LengthOfOneX = (X + 1) * TileWidth - TempCollisionBox.X1;

                                float LengthOfOneY;

                                if (CollisionStepMovement.Y > 0)
                                    LengthOfOneY = -(TempCollisionBox.Y2 - Y * TileHeight);
                                else
                                    LengthOfOneY = (Y + 1) * TileHeight - TempCollisionBox.Y1;

                                // Overlap measured in steps; an axis with no motion gets
                                // float.MaxValue.
                                float TimeToTravelOneXLength = CollisionStepMovement.X == 0
                                    ? float.MaxValue : Math.Abs(LengthOfOneX / CollisionStepMovement.X);
                                float TimeToTravelOneYLength = CollisionStepMovement.Y == 0
                                    ? float.MaxValue : Math.Abs(LengthOfOneY / CollisionStepMovement.Y);

                                // A solid neighbour on the side the push would exit through means
                                // that face is buried, so that axis is not used.
                                if (CollisionStepMovement.X != 0)
                                {
                                    if (CollisionStepMovement.Y > 0)
                                    {
                                        if (Y - 1 >= 0)
                                        {
                                            if(TileMap.Map[X, Y - 1].TileID != ushort.MaxValue)
                                            {
                                                eTileSolidity Solidity = TileSet.TileList[TileMap.Map[X, Y - 1].TileID].Solidity;

                                                if (Solidity == eTileSolidity.Solid)
                                                { 
                                                    TimeToTravelOneYLength = float.MaxValue;
                                                }
                                            }
                                        }
                                    }
                                    else if (CollisionStepMovement.Y < 0)
                                    {
                                        if (Y + 1 < TileMap.Height)
                                        {
                                            if (TileMap.Map[X, Y + 1].TileID != ushort.MaxValue)
                                            {
                                                eTileSolidity Solidity = TileSet.TileList[TileMap.Map[X, Y + 1].TileID].Solidity;

                                                if (Solidity == eTileSolidity.Solid)
                                                {
                                                    TimeToTravelOneYLength = float.MaxValue;
                                                }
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
                                                eTileSolidity Solidity = TileSet.TileList[TileMap.Map[X - 1, Y].TileID].Solidity;

                                                if (Solidity == eTileSolidity.Solid)
                                                {
                                                    TimeToTravelOneXLength = float.MaxValue;
                                                }
                                            }
                                        }
                                    }
                                    else if (CollisionStepMovement.X < 0)
                                    {
                                        if (X + 1 < TileMap.Width)
                                        {
                                            if (TileMap.Map[X + 1, Y].TileID != ushort.MaxValue)
                                            {
                                                eTileSolidity Solidity = TileSet.TileList[TileMap.Map[X + 1, Y].TileID].Solidity;

                                                if (Solidity == eTileSolidity.Solid)
                                                {
                                                    TimeToTravelOneXLength = float.MaxValue;
                                                }
                                            }
                                        }
                                    }
                                }

                                // Pushes along the axis with fewer steps of overlap, adding 0.1
                                // clearance; ties and double exclusions go to Y.
                                if (TimeToTravelOneXLength < TimeToTravelOneYLength)
                                {
                                    Location.X += (LengthOfOneX + ((CollisionStepMovement.X > 0) ? -0.1f : 0.1f));
                                }
                                else
                                {
                                    Location.Y += (LengthOfOneY + ((CollisionStepMovement.Y > 0) ? -0.1f : 0.1f));
                                }

                                // Any push restarts the scan.
                                Done = false;
                                break;
                            }
                            else if (TileSolidity == eTileSolidity.OneWayTop &&
                                CollisionStepMovement.Y > 0 &&
                                Y == BottomTile &&
                                !(TempCollisionBox.Y2 - CollisionStepMovement.Y > Y * TileHeight))
                            {
                                // One-way top, checked only while falling, on the bottom row, when
                                // the bottom started this step at or above the tile top. X is
                                // traced back to the crossing point before the overlap test, and a
                                // hit places the bottom 0.1 above the top.
                                float PlatformCollisionX = Location.X - CollisionStepMovement.X / CollisionStepMovement.Y *
                                        (TempCollisionBox.Y2 - Y * TileHeight);

                                if (PlatformCollisionX + CollisionBox.X1 < (X + 1) * TileWidth &&
                                    PlatformCollisionX + CollisionBox.X2 > X * TileWidth)
                                {
                                    Location.Y = Y * TileHeight - CollisionBox.Y2 - 0.1f;
                                    Done = false;
                                }
                                // Leaves the tile list after the first one-way tile either way.
                                break;
                            }
                        }
                    }

                    // Refreshes the world box for the next pass.
                    TempCollisionBox.Set(ref CollisionBox, ref Location);
                }
            }

            if (ParentCollection.CollideWithObjectTypes != null)
            {
                foreach (Type Type in ParentCollection.CollideWithObjectTypes)
                {
                    // Passes this struct by reference so changes from the check apply to the
                    // stored part.
                    Core.GameObjects.GameObjectCollections[Type].CollisionCheckOnLayer(ref this,
                        ObjectIndex, LayerIndex);
                }
            }
        }

        public void Internal_Update()
        {
            Update();
        }
        public void Internal_LateUpdate()
        {
        }
        /// <summary>
        /// Location before Update becomes OldLocation. Unless Teleport was pending, the difference
        /// is split into Core.NumberOfCollisionSteps equal steps.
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

            CollisionStepMovement = Location != OldLocation 
                ? (Location - OldLocation) / Core.NumberOfCollisionSteps 
                : Vector2.Zero;
        }

        public void Internal_Draw()
        {
            // Display.LocalLocation is set for each object right before it is drawn.
            Display.LocalLocation = Location;
            Draw();
        }

        public void Internal_Collide<T>(ref T GameObject, int ObjectIndex) where T : struct, IGameObject<T>
        {
            Collide(ref GameObject, ObjectIndex);
        }

        #endregion
    }
}
