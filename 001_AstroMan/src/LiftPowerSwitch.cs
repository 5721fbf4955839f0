/*
 * Places a stationary switch that powers moon lifts once it is shot. Its first collision turns on
 * every lift in the layer-0 chain whose PowerSwitchIndex equals this collection's UpdateIndex. It
 * also switches to animation 34 and calls Hit on the player bullet at ObjectIndex; later
 * collisions do nothing. Update only advances the sprite. The Internal_ hooks split any movement
 * into collision steps that PrepareForCollision, DoCollisionStepMovement and CheckForCollisions
 * replay against tiles and other object types.
 */
namespace AstroMan
{
    using System;
    using Quail2D;
    using Microsoft.Xna.Framework;

    public struct LiftPowerSwitch : IGameObject<LiftPowerSwitch>
    {
        /// <summary>
        /// Shared by every switch, and must be assigned before any instance is initialized, because
        /// Initialize hands it to Sprite.Init.
        /// </summary>
        public static cSpriteSheet LiftPowerSwitchSheet;

        private cSprite Sprite;
        /// <summary>
        /// Makes the switch one-shot, so lifts are powered and the bullet is hit only on the first
        /// collision.
        /// </summary>
        private bool TurnedOn;

        private cGameObjectCollection<LiftPowerSwitch> ParentCollection;
        public cLayer Layer;
        /// <summary>
        /// Index of the previous object on this layer in the collection's chain; -1 ends it.
        /// </summary>
        private int PrevObjectIndex;
        /// <summary>
        /// Position before this update, the start point for replaying collision steps.
        /// </summary>
        private Vector2 OldLocation;
        /// <summary>
        /// One collision step's share of this update's movement, or zero when nothing moved.
        /// </summary>
        public Vector2 CollisionStepMovement;
        public bool Destroy;
        public bool Teleport;
        public Vector2 Location;
        public BoundingBox2D BoundingBox;
        public BoundingBox2D CollisionBox;

        private void Initialize()
        {
            // A 48 by 48 box centred on Location.
            CollisionBox = new BoundingBox2D(-24, -24, 24, 24);
            Sprite.Init(LiftPowerSwitchSheet, 0, 0, 33);
            // Computed once here; Update never refreshes it.
            Sprite.SetBoundingBox(ref BoundingBox);
        }

        private void Update()
        {
            Sprite.Update();
        }

        /// <summary>
        /// Treats ObjectIndex as an index into PlayerBulletCollection whatever type U is, and
        /// ignores GameObject itself.
        /// </summary>
        private void Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            if (!TurnedOn)
            {
                // Walks the layer-0 lift chain backwards from its last lift, following
                // PrevObjectIndex until it turns negative.
                int LiftIndex = Main.MoonLiftCollection.LastObjectOnLayer[0].Value;
                while (LiftIndex >= 0)
                {
                    if (Main.MoonLiftCollection.GameObjectsList[LiftIndex].PowerSwitchIndex == this.ParentCollection.UpdateIndex)
                    {
                        // Every matching lift is powered, so one switch can drive several lifts.
                        Main.MoonLiftCollection.GameObjectsList[LiftIndex].TurnedOn = true;
                    }
                    LiftIndex = Main.MoonLiftCollection.GameObjectsList[LiftIndex].Internal_GetPrevObjectIndex();
                }
                // Set after the lifts are powered; the animation change and the bullet's Hit then
                // happen this once.
                TurnedOn = true;
                Sprite.RunAnimation(34);
                Main.PlayerBulletCollection.GameObjectsList[ObjectIndex].Hit();
            }
        }

        private void Draw()
        {
            Sprite.Draw();
        }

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
        /// Must run before any update. It links the switch to its collection and layer and sets
        /// Teleport so the first update doesn't sweep from the default position. It then sets
        /// OldLocation to the spawn point.
        /// </summary>
        public void Internal_Initialize(cGameObjectCollection<LiftPowerSwitch> ParentCollection, cLayer Layer)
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
        /// Rewinds to the pre-update position so the steps replay the whole move.
        /// </summary>
        public void Internal_PrepareForCollision()
        {
            Location = OldLocation;
        }

        /// <summary>
        /// One step forward; CheckForCollisions corrects the position before the next.
        /// </summary>
        public void Internal_DoCollisionStepMovement()
        {
            Location += CollisionStepMovement;
        }

        /// <summary>
        /// Pushes the box out of blocking tiles until a pass needs no correction, then lets each
        /// collection in CollideWithObjectTypes test this switch.
        /// </summary>
        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            BoundingBox2D WorldBox = new BoundingBox2D(ref CollisionBox, ref Location);
            // No tile work when Location equals OldLocation, as it does for a switch that never
            // moves.
            if (ParentCollection.CollideWithTileMap && Layer.TileMap != null && Location != OldLocation)
            {
                cTileMap TileMap = Layer.TileMap;
                cTileSet TileSet = TileMap.TileSet;
                int TileWidth = TileSet.TileWidth;
                int TileHeight = TileSet.TileHeight;
                bool Resolved = false;
                while (!Resolved)
                {
                    // Integer tile indices of the box edges. With 48-unit tiles, a box from Y 30
                    // to 78 covers rows 0 to 1. The span is clamped to the map.
                    int Left = (int)WorldBox.X1 / TileWidth;
                    int Top = (int)WorldBox.Y1 / TileHeight;
                    int Right = (int)WorldBox.X2 / TileWidth;
                    int Bottom = (int)WorldBox.Y2 / TileHeight;
                    if (Left < 0)
                    {
                        Left = 0;
                    }
                    if (Top < 0)
                    {
                        Top = 0;
                    }
                    if (Right >= TileMap.Width)
                    {
                        Right = TileMap.Width - 1;
                    }
                    if (Bottom >= TileMap.Height)
                    {
                        Bottom = TileMap.Height - 1;
                    }
                    if (Left > Right || Top > Bottom) break;

                    // A leading column and a leading row never need more than rows plus columns
                    // entries.
                    int MaxTiles = (Bottom - Top + 1) + (Right - Left + 1);
                    if (Core.TilesToCheck.Length < MaxTiles)
                    {
                        Core.TilesToCheck = new Point[MaxTiles];
                    }

                    // Gather the leading column and row of tiles in the direction of movement.
                    int TileCount = 0;
                    if (CollisionStepMovement.X > 0)
                    {
                        for (int Row = Top; Row <= Bottom; Row++)
                        {
                            Core.TilesToCheck[TileCount++] = new Point(Right, Row);
                        }
                    }
                    else if (CollisionStepMovement.X < 0)
                    {
                        for (int Row = Top; Row <= Bottom; Row++)
                        {
                            Core.TilesToCheck[TileCount++] = new Point(Left, Row);
                        }
                    }
                    // Drops the corner the column pass already added.
                    int FirstColumn = (CollisionStepMovement.X >= 0 ? Left : Left + 1);
                    int LastColumn = (CollisionStepMovement.X <= 0 ? Right : Right - 1);
                    if (CollisionStepMovement.Y > 0)
                    {
                        for (int Column = FirstColumn; Column <= LastColumn; Column++)
                        {
                            Core.TilesToCheck[TileCount++] = new Point(Column, Bottom);
                        }
                    }
                    else if (CollisionStepMovement.Y < 0)
                    {
                        for (int Column = FirstColumn; Column <= LastColumn; Column++)
                        {
                            Core.TilesToCheck[TileCount++] = new Point(Column, Top);
                        }
                    }

                    Resolved = true;
                    for (int TileIndex = 0; TileIndex < TileCount && Resolved; TileIndex++)
                    {
                        int TileX = Core.TilesToCheck[TileIndex].X;
                        int TileY = Core.TilesToCheck[TileIndex].Y;
                        if (TileMap.Map[TileX, TileY].TileID == ushort.MaxValue)
                        {
                            continue;
                        }
                        eTileSolidity Solidity = TileSet.TileList[TileMap.Map[TileX, TileY].TileID].Solidity;
                        if (Solidity == eTileSolidity.Solid)
                        {
                            // The overlap back to the tile's near face on each axis, and that
                            // overlap as a fraction of one step. A zero step on an axis makes its
                            // fraction float.MaxValue.
                            float PushX = (CollisionStepMovement.X > 0 ? -(WorldBox.X2 - TileX * TileWidth) : (TileX + 1) * TileWidth - WorldBox.X1);
                            float PushY = (CollisionStepMovement.Y > 0 ? -(WorldBox.Y2 - TileY * TileHeight) : (TileY + 1) * TileHeight - WorldBox.Y1);
                            float TimeX = (CollisionStepMovement.X == 0 ? float.MaxValue : Math.Abs(PushX / CollisionStepMovement.X));
                            float TimeY = (CollisionStepMovement.Y == 0 ? float.MaxValue : Math.Abs(PushY / CollisionStepMovement.Y));

                            // A solid neighbour means this edge is inside a wall or floor, so don't push out through it.
                            if (CollisionStepMovement.X != 0)
                            {
                                // Moving sideways and vertically: if the neighbour on the vertical
                                // exit side is solid, that face is buried, so the vertical push is
                                // ruled out.
                                if (CollisionStepMovement.Y > 0)
                                {
                                    if (TileY - 1 >= 0 && TileMap.Map[TileX, TileY - 1].TileID != ushort.MaxValue
                                        && TileSet.TileList[TileMap.Map[TileX, TileY - 1].TileID].Solidity == eTileSolidity.Solid)
                                    {
                                        TimeY = float.MaxValue;
                                    }
                                }
                                else if (CollisionStepMovement.Y < 0)
                                {
                                    if (TileY + 1 < TileMap.Height && TileMap.Map[TileX, TileY + 1].TileID != ushort.MaxValue
                                        && TileSet.TileList[TileMap.Map[TileX, TileY + 1].TileID].Solidity == eTileSolidity.Solid)
                                    {
                                        TimeY = float.MaxValue;
                                    }
                                }
                            }
                            if (CollisionStepMovement.Y != 0)
                            {
                                // The same rule for the horizontal exit side.
                                if (CollisionStepMovement.X > 0)
                                {
                                    if (TileX - 1 >= 0 && TileMap.Map[TileX - 1, TileY].TileID != ushort.MaxValue
                                        && TileSet.TileList[TileMap.Map[TileX - 1, TileY].TileID].Solidity == eTileSolidity.Solid)
                                    {
                                        TimeX = float.MaxValue;
                                    }
                                }
                                else if (CollisionStepMovement.X < 0)
                                {
                                    if (TileX + 1 < TileMap.Width && TileMap.Map[TileX + 1, TileY].TileID != ushort.MaxValue
                                        && TileSet.TileList[TileMap.Map[TileX + 1, TileY].TileID].Solidity == eTileSolidity.Solid)
                                    {
                                        TimeX = float.MaxValue;
                                    }
                                }
                            }

                            // Pushes along the axis with the smaller fraction, adding 0.1 so the
                            // box clears the face.
                            if (TimeX < TimeY)
                            {
                                Location.X += PushX + (CollisionStepMovement.X > 0 ? -0.1f : 0.1f);
                            }
                            else
                            {
                                Location.Y += PushY + (CollisionStepMovement.Y > 0 ? -0.1f : 0.1f);
                            }
                            // Leaves this pass early; the outer loop rebuilds the span from the
                            // moved box.
                            Resolved = false;
                            break;
                        }
                        // One-way tiles block only when moving down into the bottom row from at or
                        // above their top edge.
                        if (Solidity == eTileSolidity.OneWayTop && CollisionStepMovement.Y > 0 && TileY == Bottom
                            && WorldBox.Y2 - CollisionStepMovement.Y <= TileY * TileHeight)
                        {
                            // Traces back to the X where the bottom edge crossed the tile top. If
                            // the box overlaps the tile there, it lands 0.1 above the top and the
                            // check repeats.
                            float CrossingX = Location.X - CollisionStepMovement.X / CollisionStepMovement.Y * (WorldBox.Y2 - TileY * TileHeight);
                            if (CrossingX + CollisionBox.X1 < (TileX + 1) * TileWidth && CrossingX + CollisionBox.X2 > TileX * TileWidth)
                            {
                                Location.Y = TileY * TileHeight - CollisionBox.Y2 - 0.1f;
                                Resolved = false;
                            }
                        }
                    }
                    // The world box follows the corrected Location into the next pass.
                    WorldBox.Set(ref CollisionBox, ref Location);
                }
            }
            if (ParentCollection.CollideWithObjectTypes != null)
            {
                foreach (Type ObjectType in ParentCollection.CollideWithObjectTypes)
                {
                    // Passes this switch by reference, with its index and layer, to each listed
                    // type's collection.
                    Core.GameObjects.GameObjectCollections[ObjectType].CollisionCheckOnLayer<LiftPowerSwitch>(ref this, ObjectIndex, LayerIndex);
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
        /// Splits this update's movement into Core.NumberOfCollisionSteps equal steps. On a
        /// Teleport update the start moves to the new Location, so the step is zero.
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
            CollisionStepMovement = (Location != OldLocation ? (Location - OldLocation) / Core.NumberOfCollisionSteps : Vector2.Zero);
        }

        public void Internal_Draw()
        {
            // The sprite draws relative to Display.LocalLocation, so it is set first.
            Display.LocalLocation = Location;
            Draw();
        }

        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            Collide<U>(ref GameObject, ObjectIndex);
        }
    }
}
