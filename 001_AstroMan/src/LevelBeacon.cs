/*
 * Drives a level beacon that the player switches on by touching it, with a state machine fed by
 * sprite animation ends. Off waits for a Player collision, which moves it to TurnOn; that starts a
 * sound and a bulb that rises over RaiseBulbLength seconds. When the Turn_On animation ends, the
 * beacon goes On and a LevelRocket is added to the layer. On counts down a random time and moves
 * to Flicker, whose animation end returns it to On. The collision plumbing (rewind, step movement,
 * tile push-out and object checks) matches the other game object structs and is driven by the
 * owning collection.
 */
namespace AstroMan
{
    using System;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Audio;
    using Microsoft.Xna.Framework.Content;
    using Microsoft.Xna.Framework.GamerServices;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;
    using Quail2D;

    /// <summary>
    /// An object which housed the light-up anchor for the level.
    /// </summary>
    public partial struct LevelBeacon : IGameObject<LevelBeacon>
    {
        #region Public Constants and Fields

        #region BulbRaise Constants

        /// <summary>
        /// The time it takes for the bulb to rise.
        /// </summary>
        public const float RaiseBulbLength = 1.5f;

        /// <summary>
        /// The start height for the bulb. This technique of managing
        /// the bottom half off stage is probably unnecessary, but it is what I have
        /// preferred to do in the past for these graphical trickeries.
        /// </summary>
        public const int BulbStartY = -111;

        /// <summary>
        /// The difference between the start height and the peek height.
        /// </summary>
        public const int BulbRaiseHeight = 165;

        #endregion

        #region IGameObject Members

        /// <summary>
        /// Owning collection; its flags decide whether tile collision runs and which object types
        /// this beacon is tested against.
        /// </summary>
        private Quail2D.cGameObjectCollection<LevelBeacon> ParentCollection;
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
        /// Location before the latest Update; the rewind target and the base for
        /// CollisionStepMovement.
        /// </summary>
        private Vector2 OldLocation;
        /// <summary>
        /// The frame's move divided by NumberOfCollisionSteps. An object that did not move gets
        /// Vector2.Zero, and that skips the tile pass.
        /// </summary>
        public Microsoft.Xna.Framework.Vector2 CollisionStepMovement;
        public bool Destroy;
        /// <summary>
        /// Set by Internal_Initialize and cleared on the first Internal_UpdateWithCollisions, which
        /// discards any movement for that frame.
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
        /// Offsets from Location, set in Initialize; the world box is built from these plus
        /// Location each check.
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
        /// Initialize runs before OldLocation is copied, and it already sets CurrentAction to Off
        /// through the property.
        /// </summary>
        public void Internal_Initialize(Quail2D.cGameObjectCollection<AstroMan.LevelBeacon> ParentCollection, Quail2D.cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;
            this.PrevObjectIndex = -1;
            this.Teleport = true;
            this.Initialize();
            this.OldLocation = this.Location;
        }

        public void Internal_Kill()
        {
        }

        public void Internal_PrepareForCollision()
        {
            // Rewinds so that NumberOfCollisionSteps calls to Internal_DoCollisionStepMovement
            // retrace the frame's move in slices.
            this.Location = this.OldLocation;
        }

        public void Internal_DoCollisionStepMovement()
        {
            this.Location += this.CollisionStepMovement;
        }

        /// <summary>
        /// Resolves tile overlaps from the world-space box, then passes this struct by ref to each
        /// listed collection. Because the struct is passed by ref, a state change from a collision
        /// lands on this instance.
        /// </summary>
        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            // Create the collision box with the updated location.
            var CollisionBox = new Quail2D.BoundingBox2D(ref this.CollisionBox, ref this.Location);
            // Nothing in this struct changes Location, so for a beacon left in place this test
            // fails and only the object-type checks run.
            if (this.ParentCollection.CollideWithTileMap && this.Layer.TileMap != null && this.Location != this.OldLocation)
            {
                // The collection collides with the tile map, and the layer of the collection has a tile map.
                Quail2D.cTileMap tileMap = this.Layer.TileMap;
                Quail2D.cTileSet tileSet = tileMap.TileSet;

                int tileWidth = tileSet.TileWidth;
                int tileHeight = tileSet.TileHeight;

                // Test if we have any collisions.
                bool TestedAllTiles = false;
                // Repeats after every push-out until a pass over the candidate tiles finds nothing
                // to fix.
                while (!TestedAllTiles)
                {

                    // First determine the number of tiles we need to check against.
                    int minTileX = (int)CollisionBox.X1 / tileWidth;
                    // Truncating division maps world coordinates to tile indices. Y1 of 70 with
                    // 32-pixel tiles gives row 2; the clamps below keep indices on the map.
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
                    // An empty range after clamping means the box is off the map; breaking skips
                    // all tile work.
                    if (minTileX > maxTileX || minTileY > maxTileY) break;

                    // We then do a different number of checks depending on our movement.
                    int tx;
                    int ty;
                    // Room for one column plus one row of tiles, the most the two loops below can
                    // add.
                    int tilesToCheck = ((maxTileY - minTileY + 1) + (maxTileX - minTileX + 1));

                    // First check to see if we need to allocate more memory.
                    if (Core.TilesToCheck.Length < tilesToCheck)
                    {
                        // Shared static buffer, replaced with a larger one only when this box
                        // needs more room.
                        Core.TilesToCheck = new Point[tilesToCheck];
                    }

                    // Populate the array of points.
                    int TileArrayLength = 0;

                    // Horizontal tiles to check
                    if (this.CollisionStepMovement.X > 0f)
                    {
                        // Only the leading column in the direction of sideways movement is
                        // scanned.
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
                        // The leading row, excluding the corner tile already taken by the column
                        // loop when there is sideways movement.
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

                    // Cleared by the first overlapping tile, which also ends the for loop.
                    TestedAllTiles = true; // If this is first true, we have no collision.

                    // Check against the tiles.
                    for (int t = 0; t < TileArrayLength && TestedAllTiles != false; t++)
                    {
                        int tileX = Core.TilesToCheck[t].X;
                        int tileY = Core.TilesToCheck[t].Y;
                        // ushort.MaxValue marks an empty cell and is never looked up in TileList.
                        if (tileMap.Map[tileX, tileY].TileID != ushort.MaxValue)
                        {
                            eTileSolidity solidity =
                                tileSet.TileList[tileMap.Map[tileX, tileY].TileID].Solidity;
                            if (solidity == eTileSolidity.Solid)
                            {
                                float penetrationX;
                                if (CollisionStepMovement.X > 0f)
                                {
                                    // Pushes left to the tile's left edge when moving right;
                                    // otherwise pushes right to the tile's right edge.
                                    penetrationX = -(CollisionBox.X2 - (tileX * tileWidth));
                                }
                                else
                                {
                                    penetrationX = ((tileX + 1) * tileWidth) - CollisionBox.X1;
                                }

                                float penetrationY;
                                if (CollisionStepMovement.Y > 0f)
                                {
                                    // The vertical push. Moving down with Y2 165 against tileY 5
                                    // at 32 pixels gives -(165 - 160) = -5. Moving up with Y1 190
                                    // gives 192 - 190 = 2.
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
                                    // Steps of movement the push undoes. A push of -4 with step X
                                    // of 2 is 2 steps, and a push of -6 with step Y of 1 is 6
                                    // steps, so X is corrected.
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
                                    // With diagonal movement, an upward push while falling would
                                    // run into a solid tile above, so Y is disqualified. Rising
                                    // checks the tile below instead.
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
                                    // Likewise a leftward push while moving right is disqualified
                                    // when the left neighbour is solid, and the right neighbour
                                    // when moving left.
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
                                    // Applies the smaller correction, with ties going to Y, plus
                                    // 0.1 so the box ends just clear of the tile edge.
                                    Location.X += (penetrationX +
                                        (CollisionStepMovement.X > 0f ? -0.1f : 0.1f));
                                }
                                else
                                {
                                    Location.Y += penetrationY +
                                        (CollisionStepMovement.Y > 0f ? -0.1f : 0.1f);
                                }

                                TestedAllTiles = false; // If we were in motion, we collided with something.
                                // Exits the tile scan only; the while loop rebuilds the box and
                                // scans again.
                                break;
                            }
                            else if (solidity == eTileSolidity.OneWayTop)
                            {
                                // A one-way tile stops only a downward move whose bottom edge was
                                // at or above the tile top before this step, and only on the
                                // bottom row of covered tiles.
                                if (CollisionStepMovement.Y > 0f &&
                                    tileY == maxTileY &&
                                    !(CollisionBox.Y2 - CollisionStepMovement.Y > tileY * tileHeight))
                                {
                                    // Igonore if this is not a collision.

                                    // Calculate the amount of penetration both x and y.
                                    float penX = (Location.X - (CollisionStepMovement.X / CollisionStepMovement.Y) * (CollisionBox.Y2 - (tileY * tileHeight)));
                                    // penX is the X position traced back to where the bottom edge
                                    // reached the tile top. The offsets then test whether the box
                                    // spanned the tile horizontally at that moment.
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

                    // The box is rebuilt from the corrected Location for the next pass and for the
                    // object checks.
                    CollisionBox.Set(ref this.CollisionBox, ref this.Location);
                }
            }

            //Create a list of all the collidable types of objects.
            if (this.ParentCollection.CollideWithObjectTypes != null)
            {
                // Each listed collection tests this beacon against its own objects on this layer.
                foreach (var objectType in this.ParentCollection.CollideWithObjectTypes)
                {
                    Core.GameObjects.GameObjectCollections[objectType].CollisionCheckOnLayer<LevelBeacon>(ref this, ObjectIndex, LayerIndex);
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
            // Taken before Update so the difference afterwards is this frame's move only.
            this.OldLocation = this.Location;
            this.Update();

            // Check to see if this object has been updated for the first time.
            // If true, don't update the collision step movement.
            if (this.Teleport)
            {
                // The first update after initialization contributes no movement to the collision
                // steps.
                this.Teleport = false;
                this.OldLocation = this.Location;
            }

            // Zero when Update left Location unchanged, which is the case for this beacon's own
            // Update.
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
        /// Both sheets must be assigned before any beacon is initialized, since Initialize loads
        /// its sprites from them.
        /// </summary>
        public static cSpriteSheet LevelBeaconSheet;
        public static cSpriteSheet BeaconBulbSheet;

        #endregion

        #region Private Fields

        private cSprite BeaconSprite;
        private cSprite BulbSprite;
        /// <summary>
        /// Backing field for CurrentAction, written only at the end of ChangeCurrentAction.
        /// </summary>
        private eLevelBeaconAction fCurrentAction;
        /// <summary>
        /// Seconds left in the On state before switching to Flicker; set fresh each time On is
        /// entered.
        /// </summary>
        private float FlickerTime;
        /// <summary>
        /// Seconds left in the bulb rise; greater than zero only while rising, and clamped to zero
        /// at the end.
        /// </summary>
        private float BulbTime;

        #endregion

        #region Public Properties

        /// <summary>
        /// Assigning runs ChangeCurrentAction, which starts animations, even when the value is
        /// unchanged.
        /// </summary>
        public eLevelBeaconAction CurrentAction
        {
            get { return this.fCurrentAction; }
            set { this.ChangeCurrentAction(value); }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Initializes object values.
        /// </summary>
        private void Initialize()
        {
            // Initialize fields.
            this.CollisionBox = new BoundingBox2D(-56, -98, 56, 0);

            // The collision box set above spans 112 wide and 98 tall, with its bottom edge at
            // Location.Y. Both sprites are initialized before CurrentAction is assigned below,
            // because the setter starts animations on them.
            this.BeaconSprite.Init(LevelBeaconSheet);
            this.BeaconSprite.SpriteTransform.Origin = new Vector2(0, -156);

            this.BulbSprite.Init(BeaconBulbSheet);
            // The bulb starts at BulbStartY; Update moves its origin by up to BulbRaiseHeight
            // during the rise.
            this.BulbSprite.SpriteTransform.Origin = new Vector2(0, BulbStartY);

            // Assigned through the property so the off animations actually start on both sprites.
            this.CurrentAction = eLevelBeaconAction.Off;
        }

        private void Update()
        {
            // Only the On state counts down; when the time runs out the beacon moves to Flicker.
            if (this.CurrentAction == eLevelBeaconAction.On)
            {
                this.FlickerTime -= Core.TimeElapsed;
                if (this.FlickerTime <= 0)
                {
                    this.CurrentAction = eLevelBeaconAction.Flicker;
                }
            }

            // The rise runs only while BulbTime is positive. Once it reaches zero this block stops
            // and the bulb stays at its last origin.
            if (this.BulbTime > 0)
            {
                this.BulbTime -= Core.TimeElapsed;
                if (this.BulbTime < 0)
                    this.BulbTime = 0;

                // Grows linearly from 0 to BulbRaiseHeight as BulbTime falls from RaiseBulbLength
                // to 0. At 0.75 seconds left it is 82.5, giving an origin Y of -193.5; at the end
                // the origin is -276.
                float raiseAmount =
                    (1f - this.BulbTime / RaiseBulbLength) * BulbRaiseHeight;
                // Reached once BulbTime drops to about 1.064, roughly 0.44 seconds into the rise;
                // from then on animation 0 is requested every frame of the rise.
                if (raiseAmount >= 48f)
                {
                    this.BulbSprite.RunAnimation(0);
                }

                this.BulbSprite.SpriteTransform.Origin = new Vector2(0, BulbStartY - raiseAmount);
            }

            // The beacon sprite is advanced in pieces so that each finished sequence is reported.
            // The handler may start a new sequence before the loop continues with the rest of the
            // frame.
            cSpriteUpdateResult updateResult = this.BeaconSprite.IncrementalUpdateInit();
            do
            {
                this.BeaconSprite.IncrementalUpdate(ref updateResult);
                if (updateResult.AnimationSequenceEnded)
                    this.AnimationSequenceEnded(this.BeaconSprite.AnimationSequence);
            }
            while (!updateResult.Done);

            // Do the bulb sprite completely.
            this.BulbSprite.Update();

            // The box is set from the beacon sprite, then widened to include the bulb, so it
            // covers both.
            this.BeaconSprite.SetBoundingBox(ref this.BoundingBox);
            this.BulbSprite.ExpandBoundingBox(ref this.BoundingBox);
        }


        /// <summary>
        /// Starts the animations for the new action and sets up its timers, then stores the action.
        /// TurnOn leaves the bulb animation to Update.
        /// </summary>
        private void ChangeCurrentAction(eLevelBeaconAction NewAction)
        {
            switch (NewAction)
            {
                case eLevelBeaconAction.Off:
                    this.BeaconSprite.RunAnimation((Int32)eLevelBeaconAnimations.Static_Off);
                    this.BulbSprite.RunAnimation((Int32)eLevelBeaconAnimations.Bulb_Off);
                    break;
                case eLevelBeaconAction.TurnOn:
                    this.BeaconSprite.RunAnimation((Int32)eLevelBeaconAnimations.Turn_On);
                    // Starts the bulb rise that Update plays out over RaiseBulbLength seconds.
                    this.BulbTime = RaiseBulbLength;
                    Main.SoundEffects.Play(Main.SoundEffects.ActivateLevelBeacon);
                    break;
                case eLevelBeaconAction.On:
                    this.BeaconSprite.RunAnimation((Int32)eLevelBeaconAnimations.Static_On);
                    // A random On duration from 0.5 seconds up to just under 2.0 seconds.
                    this.FlickerTime = 0.5f + (float)Core.RandomNumberGenerator.NextDouble() * RaiseBulbLength;
                    break;
                case eLevelBeaconAction.Flicker:
                    this.BeaconSprite.RunAnimation((Int32)eLevelBeaconAnimations.Static_Flicker);
                    break;
            }

            // Stored last, so during the switch CurrentAction still reports the previous action.
            this.fCurrentAction = NewAction;
        }

        private void AnimationSequenceEnded(Int32 AnimationSequenceIndex)
        {
            // Both the end of switching on and the end of a flicker return the beacon to On, which
            // restarts the flicker countdown.
            if (AnimationSequenceIndex == (Int32)eLevelBeaconAnimations.Turn_On ||
                AnimationSequenceIndex == (Int32)eLevelBeaconAnimations.Static_Flicker)
            {
                this.CurrentAction = eLevelBeaconAction.On;
            }

            if (AnimationSequenceIndex == (Int32)eLevelBeaconAnimations.Turn_On)
            {
                // Only the end of Turn_On spawns a rocket. It is placed 200 units left of the
                // beacon, at 500 units less than the Y of the camera's bounds for this layer, with
                // TargetY set to the beacon's Y.
                var newLevelRocket = new LevelRocket();
                newLevelRocket.Location = new Vector2(this.Location.X - 200f,
                    Main.MainCamera.LayerSpaceBounds[this.Layer.ItemIndex].Y - 500f);
                newLevelRocket.TargetY = this.Location.Y;
                Core.GameObjects.AddGameObject(ref newLevelRocket, this.Layer);
            }
        }

        #endregion

        #region Private Methods

        private void Collide<U>(ref U GameObject, Int32 ObjectIndex)
            where U : struct, IGameObject<U>
        {
            // If on, ignore collisions.
            if (this.CurrentAction != eLevelBeaconAction.Off)
                return;

            // GetType on the generic struct gives its runtime type, so only a Player collision
            // starts the switch-on. Nothing in this struct sets the action back to Off after
            // Initialize, so the switch-on happens once.
            if (GameObject.GetType() == typeof(Player))
            {
                // Player turn on.
                this.CurrentAction = eLevelBeaconAction.TurnOn;
            }
        }

        private void Draw()
        {
            // The beacon body is drawn first, then the bulb.
            this.BeaconSprite.Draw();
            this.BulbSprite.Draw();
        }

        #endregion
    }
}
