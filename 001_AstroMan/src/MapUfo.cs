/*
 * A map enemy that travels along one axis while weaving back and forth across it, fires at the
 * first map rocket on a timer, and explodes after two hits from rocket bullets. Update moves the
 * enemy, fires, advances the animation and removes it once it leaves the level. Collide counts
 * hits and starts a flash timer, which Update later turns into the explosion. The Internal_
 * methods expose the position and flags to the Quail2D collection. Internal_Initialize records the
 * start position, Internal_UpdateWithCollisions splits each frame's movement into steps, and
 * Internal_CheckForCollisions pushes the box out of solid tiles and then checks the other object
 * collections.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

using Quail2D;

namespace AstroMan
{
    public struct MapUfo : IGameObject<MapUfo>
    {
        /// <summary>
        /// Main-axis speed when Main.CurrentLevelIndex is -2; Update uses 150 per second for every
        /// other level.
        /// </summary>
        const float MoveSpeed = 225f;
        const float TimeBetweenShots = 1.5f;
        /// <summary>
        /// Half-width of the weaving band: the perpendicular coordinate may drift about 75 units
        /// either side of OriginalLocation before it is steered back.
        /// </summary>
        const float MaxDistanceFromOriginalLocation = 75f;
        const float MaxPerpSpeed = 100f;
        /// <summary>
        /// Perpendicular acceleration in units per second squared, so a full swing from +100 to
        /// -100 takes one second.
        /// </summary>
        const float PerpSpeedChangeRate = 200f;

        /// <summary>
        /// Shared by every instance and read by Initialize through Sprite.Init, so it must be
        /// assigned before the first UFO is created.
        /// </summary>
        public static cSpriteSheet MapUfoSheet;

        cSprite Sprite;
        eMapUfoAction fCurrentAction;
        /// <summary>
        /// Assigning this goes through ChangeCurrentAction, which starts the matching animation
        /// sequence before storing the value.
        /// </summary>
        public eMapUfoAction CurrentAction { get { return fCurrentAction; } set { ChangeCurrentAction(value); } }
        
        /// <summary>
        /// Started as a looping sound in Initialize; Kill stops it, disposes it and clears the
        /// reference.
        /// </summary>
        SoundEffectInstance UfoSound;

        /// <summary>
        /// True means the UFO travels along X and weaves on Y; false swaps the axes. Initialize
        /// reads this, so it must be set before the object is added.
        /// </summary>
        public bool Horizontal;
        /// <summary>
        /// Multiplies the main-axis speed, so its sign picks the travel direction.
        /// </summary>
        public int Direction;
        /// <summary>
        /// Makes the first perpendicular swing start at -MaxPerpSpeed instead of +MaxPerpSpeed.
        /// </summary>
        public bool ReversePerp;
        
        /// <summary>
        /// The perpendicular coordinate at spawn (Y when Horizontal, X otherwise), the centre of
        /// the weaving band.
        /// </summary>
        float OriginalLocation;
        float PerpSpeed;
        /// <summary>
        /// Seconds left until the next shot; it counts down in Update and resets to
        /// TimeBetweenShots after each shot.
        /// </summary>
        float ShootTime;

        int LastAnimationFrame;

        int HitPoints;

        /// <summary>
        /// Seconds of hit flash remaining. When Die is set it is only a short delay before the
        /// explosion.
        /// </summary>
        float FlashTime;

        int InvulnerabilityFrameCounter;

        bool Die;

        /// <summary>
        /// Uses Location and the public flags as they were set before the object was added. The
        /// collision box is 80 by 36, centred on Location.
        /// </summary>
        void Initialize()
        {
            CollisionBox = new BoundingBox2D(-40, -18, 40, 18);
            
            Sprite.Init(MapUfoSheet);

            CurrentAction = eMapUfoAction.Spin;

            HitPoints = 2;

            ShootTime = TimeBetweenShots;
            PerpSpeed = ReversePerp ? -MaxPerpSpeed : MaxPerpSpeed;
            OriginalLocation = Horizontal ? Location.Y : Location.X;

            // The returned instance is kept so Kill can stop this UFO's own loop.
            UfoSound = Main.SoundEffects.PlayLooping(Main.SoundEffects.Ufo, 1f);
        }

        /// <summary>
        /// Clearing the field after Dispose means the disposed sound instance is not reached
        /// through it again.
        /// </summary>
        void Kill()
        {
            UfoSound.Stop();
            UfoSound.Dispose();
            UfoSound = null;            
        }

        void Update()
        {
            // Counts down by one per Update and stops at zero.
            InvulnerabilityFrameCounter -= InvulnerabilityFrameCounter > 0 ? 1 : 0;

            // When the flash timer expires on a dying UFO, it spawns the explosion at the sprite
            // origin and flags the object for destruction. Since Collide sets FlashTime to 0.001
            // on the killing hit, this usually happens on the next Update.
            if (FlashTime > 0f)
            {
                FlashTime -= Core.TimeElapsed;
                if (FlashTime <= 0f)
                {
                    FlashTime = 0f;

                    if (Die)
                    {
                        Main.EnemyExplode(Location + Sprite.SpriteTransform.Origin);
                        Destroy = true;
                        Main.SoundEffects.Play(Main.SoundEffects.AsteroidExplode);
                    }                    
                }
            }

            // Signed distance of the perpendicular coordinate from OriginalLocation; positive
            // means past the centre on the + side.
            float PerpBoundsCheckValue = 0f;

            if (Horizontal)
            {
                Location.X += (Main.CurrentLevelIndex == -2 ? MoveSpeed : 150f) * Direction * Core.TimeElapsed;
                Location.Y += PerpSpeed * Core.TimeElapsed;
                PerpBoundsCheckValue = Location.Y - OriginalLocation;
            }
            else
            {
                Location.Y += (Main.CurrentLevelIndex == -2 ? MoveSpeed : 150f) * Direction * Core.TimeElapsed;
                Location.X += PerpSpeed * Core.TimeElapsed;
                PerpBoundsCheckValue = Location.X - OriginalLocation;
            }

            // Outside the band, PerpSpeed is pushed back toward the centre. For example, at offset
            // +80 it loses 200 per second. Inside the band, a speed below 100 in magnitude grows
            // in its current direction, and a speed of exactly zero is treated as negative.
            if (Math.Abs(PerpBoundsCheckValue) >= MaxDistanceFromOriginalLocation)
            {
                PerpSpeed += PerpSpeedChangeRate * (PerpBoundsCheckValue > 0f ? -1 : 1) * Core.TimeElapsed;
            }
            else if (Math.Abs(PerpSpeed) < MaxPerpSpeed)
            {
                PerpSpeed += PerpSpeedChangeRate * (PerpSpeed > 0f ? 1 : -1) * Core.TimeElapsed;
            }

            // Only the positive limit is clamped here.
            if (PerpSpeed > MaxPerpSpeed)
            {
                PerpSpeed = MaxPerpSpeed;
            }

            // Aims at element 0 of MapRocketCollection, so that list must hold at least one rocket
            // whenever a shot is due. The bullet flies at 300 units per second along the
            // normalised direction.
            ShootTime -= Core.TimeElapsed;
            if (ShootTime <= 0f)
            {
                Vector2 Direction = Main.MapRocketCollection.GameObjectsList[0].Location - Location;
                Direction.Normalize();

                MapUfoBullet TempMapUfoBullet = new MapUfoBullet();
                TempMapUfoBullet.Speed = Direction * 300f;
                TempMapUfoBullet.Location = Location;

                // The bullet is added to the UFO's own layer.
                Core.GameObjects.AddGameObject(ref TempMapUfoBullet, Layer);

                Main.SoundEffects.Play(Main.SoundEffects.UfoFire);

                ShootTime = TimeBetweenShots;
            }

            {
                // The sprite may advance several frames in one Update. Each ended sequence is
                // handled inside the loop, so a Tilt ending switches to FinishTilt before the next
                // frame step.
                cSpriteUpdateResult TempSpriteUpdateResult = Sprite.IncrementalUpdateInit();
                do
                {
                    Sprite.IncrementalUpdate(ref TempSpriteUpdateResult);

                    LastAnimationFrame = Sprite.AnimationFrame; //Save it in case a two collections use this code... I know, it's weird because I can't set LastAnimationFrame = 0 when a sequence ends.

                    if (TempSpriteUpdateResult.AnimationSequenceEnded)
                    {
                        AnimationSequenceEnded(Sprite.AnimationSequence);
                    }
                }
                while (!TempSpriteUpdateResult.Done);
            }

            // Refreshes BoundingBox from the current sprite frame; the off-screen test below
            // depends on it.
            Sprite.SetBoundingBox(ref BoundingBox);

            // On level -2 the UFO is removed only when it is more than the margin of 100 off
            // screen. On other levels it is removed as soon as Location leaves the layer's bounds.
            if (Main.CurrentLevelIndex == -2)
            {
                if (Helper.IsOffScreen(Layer, ref Location, ref BoundingBox, 100))
                {
                    Destroy = true;
                    return;
                }
            }
            else
            {
                if (Location.X < 0f || Location.Y < 0f || Location.X > Layer.Size.X || Location.Y > Layer.Size.Y)
                {
                    Destroy = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Spin plays the NoFlip sequence. Values without a case start no animation but are still
        /// stored.
        /// </summary>
        private void ChangeCurrentAction(eMapUfoAction NewAction)
        {
            switch (NewAction)
            {
                case eMapUfoAction.Spin:
                    Sprite.RunAnimation((int)cMapUfoSheet.eAnimationSequence.NoFlip);
                    break;
                case eMapUfoAction.Tilt:
                    Sprite.RunAnimation((int)cMapUfoSheet.eAnimationSequence.Tilt);
                    break;
                case eMapUfoAction.FinishTilt:
                    Sprite.RunAnimation((int)cMapUfoSheet.eAnimationSequence.FinishTilt);
                    break;
            }

            fCurrentAction = NewAction;
        }

        /// <summary>
        /// Chains Tilt into FinishTilt and FinishTilt back to Spin. The end of the Spin sequence
        /// has no case, so the action stays Spin.
        /// </summary>
        void AnimationSequenceEnded(int AnimationSequenceIndex)
        {
            switch (AnimationSequenceIndex)
            {
                case (int)cMapUfoSheet.eAnimationSequence.Tilt:
                    CurrentAction = eMapUfoAction.FinishTilt;
                    break;
                case (int)cMapUfoSheet.eAnimationSequence.FinishTilt:
                    CurrentAction = eMapUfoAction.Spin;
                    break;
            }
        }

        /// <summary>
        /// Only MapRocketBullet reacts. The bullet is read and flagged through
        /// MapRocketBulletCollection at ObjectIndex rather than through the ref parameter. The
        /// Destroy check stops one bullet from counting twice, and the Die check ignores hits once
        /// death has started.
        /// </summary>
        void Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            if (Die)
            {
                return;
            }

            if (typeof(U) == typeof(MapRocketBullet))
            {
                if (Main.MapRocketBulletCollection.GameObjectsList[ObjectIndex].Destroy)
                {
                    return;
                }

                Main.MapRocketBulletCollection.GameObjectsList[ObjectIndex].Destroy = true;

                InvulnerabilityFrameCounter = 2;

                // With 2 hit points, the first hit only flashes for Main.EnemyFlashLength. The
                // second sets Die and shortens the timer to 0.001 so Update explodes the UFO
                // almost at once.
                FlashTime = Main.EnemyFlashLength;
                HitPoints--;
                if (HitPoints == 0)
                {
                    Die = true;
                    FlashTime = 0.001f;
                }
            }
        }

        void Draw()
        {
            // For a normal hit the flash alpha is |sin(FlashTime/0.2·π)|·0.75, which pulses every
            // 0.2 s. For example, FlashTime 0.1 gives 0.75. When dying, the formula is |cos| of a
            // small angle, so alpha stays near 1 for the brief death delay.
            Sprite.TintColor = FlashTime > 0f ? 
                new Color(1f, 1f, 1f, Die ? (float)Math.Abs(Math.Sin((FlashTime / 0.4f) * MathHelper.PiOver2 + MathHelper.PiOver2)) : (float)Math.Abs(Math.Sin((FlashTime / 0.2f) * Math.PI)) * 0.75f) : Color.White;
            // Main.FlashEffect is applied only while the flash timer runs.
            Sprite.CustomEffect = FlashTime > 0f ? Main.FlashEffect : null;
            Sprite.Draw();
        }

        #region Internal Code

        //Any code entities that implemtent IGameObject will need to implement all of the code below to be compatable with the engine.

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

        private int PrevObjectIndex;
        public bool Destroy;
        public bool Teleport;
        public Vector2 Location;
        public BoundingBox2D BoundingBox;
        public BoundingBox2D CollisionBox;
        cGameObjectCollection<MapUfo> ParentCollection;
        public cLayer Layer;

        /// <summary>
        /// Position at the start of the current frame; collision steps replay movement from here.
        /// </summary>
        Vector2 OldLocation;
        /// <summary>
        /// One step's share of this frame's movement, set in Internal_UpdateWithCollisions.
        /// </summary>
        public Vector2 CollisionStepMovement;

        /// <summary>
        /// OldLocation is taken after Initialize so it matches the spawn position. Teleport makes
        /// the first frame skip sweeping from it.
        /// </summary>
        public void Internal_Initialize(cGameObjectCollection<MapUfo> ParentCollection, cLayer Layer)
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
            Kill();
        }

        /// <summary>
        /// Rewinds to the frame's start so the collision steps can replay the movement one step at
        /// a time.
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
        /// For tile collisions, the box is repeatedly pushed out of the first solid tile found on
        /// its leading edges until a pass finds none. It runs only when the collection enables tile
        /// collision, the layer has a tile map, and the object moved this frame.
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

                bool CollisionStepMovementPossible = false;
                while (!CollisionStepMovementPossible)
                {
                    // Tile range covered by the box, clamped to the map below; if clamping leaves
                    // an empty range, the tile pass stops.
                    int X1 = (int)TempCollisionBox.X1 / TileWidth;
                    int Y1 = (int)TempCollisionBox.Y1 / TileHeight;
                    int X2 = (int)TempCollisionBox.X2 / TileWidth;
                    int Y2 = (int)TempCollisionBox.Y2 / TileHeight;

                    if (X1 < 0)
                    {
                        X1 = 0;
                    }
                    if (Y1 < 0)
                    {
                        Y1 = 0;
                    }
                    if (X2 >= TileMap.Width)
                    {
                        X2 = TileMap.Width - 1;
                    }
                    if (Y2 >= TileMap.Height)
                    {
                        Y2 = TileMap.Height - 1;
                    }
                    if (X1 > X2 || Y1 > Y2) break;

                    // Leading column plus leading row, with the shared corner counted once. For a
                    // box spanning tiles X 2..4, Y 5..6: 2 + 3 - 1 = 4. Core.TilesToCheck is a
                    // shared buffer that only grows.
                    int NumberOfTilesToCheck = (Y2 - Y1 + 1) + (X2 - X1 + 1) - 1;
                    if (Core.TilesToCheck.Length < NumberOfTilesToCheck)
                    {
                        Core.TilesToCheck = new Point[NumberOfTilesToCheck];
                    }

                    int TilesToCheckIndex = 0;

                    if (CollisionStepMovement.X > 0)
                    {
                        for (int TileY = Y1; TileY <= Y2; TileY++)
                        {
                            Core.TilesToCheck[TilesToCheckIndex++] = new Point(X2, TileY);
                        }
                    }
                    else if (CollisionStepMovement.X < 0)
                    {
                        for (int TileY = Y1; TileY <= Y2; TileY++)
                        {
                            Core.TilesToCheck[TilesToCheckIndex++] = new Point(X1, TileY);
                        }
                    }

                    if (CollisionStepMovement.Y > 0)
                    {
                        // When moving on both axes, the row skips the corner tile that the column
                        // loop already listed.
                        for (int TileX = (CollisionStepMovement.X >= 0 ? X1 : X1 + 1); TileX <= (CollisionStepMovement.X <= 0 ? X2 : X2 - 1); TileX++)
                        {
                            Core.TilesToCheck[TilesToCheckIndex++] = new Point(TileX, Y2);
                        }
                    }
                    else if (CollisionStepMovement.Y < 0)
                    {
                        for (int TileX = (CollisionStepMovement.X >= 0 ? X1 : X1 + 1); TileX <= (CollisionStepMovement.X <= 0 ? X2 : X2 - 1); TileX++)
                        {
                            Core.TilesToCheck[TilesToCheckIndex++] = new Point(TileX, Y1);
                        }
                    }

                    CollisionStepMovementPossible = true;
                    for (int TilesToCheckNumber = 0; TilesToCheckNumber < TilesToCheckIndex && CollisionStepMovementPossible != false; TilesToCheckNumber++)
                    {
                        int TileX = Core.TilesToCheck[TilesToCheckNumber].X;
                        int TileY = Core.TilesToCheck[TilesToCheckNumber].Y;

                        // A TileID of ushort.MaxValue marks an empty cell and is skipped.
                        if (TileMap.Map[TileX, TileY].TileID != ushort.MaxValue)
                        {
                            eTileSolidity Solidity = TileSet.TileList[TileMap.Map[TileX, TileY].TileID].Solidity;

                            if (Solidity == eTileSolidity.Solid)
                            {
                                // Each overlap is the signed distance that moves the box back out
                                // of the tile against the motion on that axis.
                                float TempOverlapX;

                                if (CollisionStepMovement.X > 0)
                                {
                                    TempOverlapX = -(TempCollisionBox.X2 - TileX * TileWidth);
                                }
                                else
                                {
                                    TempOverlapX = (TileX + 1) * TileWidth - TempCollisionBox.X1;
                                }

                                float TempOverlapY;

                                if (CollisionStepMovement.Y > 0)
                                {
                                    TempOverlapY = -(TempCollisionBox.Y2 - TileY * TileHeight);
                                }
                                else
                                {
                                    TempOverlapY = (TileY + 1) * TileHeight - TempCollisionBox.Y1;
                                }

                                // Overlap divided by step speed estimates how long ago each edge
                                // was crossed. An axis that did not move gets float.MaxValue, so
                                // it is not chosen while the other axis moved.
                                float TempTimeOverlapX = CollisionStepMovement.X == 0 ? float.MaxValue : Math.Abs(TempOverlapX / CollisionStepMovement.X);
                                float TempTimeOverlapY = CollisionStepMovement.Y == 0 ? float.MaxValue : Math.Abs(TempOverlapY / CollisionStepMovement.Y);

                                // If the neighbouring tile back along the vertical motion is also
                                // solid, this tile is inside a wall column. The Y push-out is then
                                // ruled out so the box does not catch on seams between stacked
                                // tiles. The block below does the same for X.
                                if (CollisionStepMovement.X != 0)
                                {
                                    if (CollisionStepMovement.Y > 0)
                                    {
                                        if (TileY - 1 >= 0 && TileMap.Map[TileX, TileY - 1].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity TempSolidity = TileSet.TileList[TileMap.Map[TileX, TileY - 1].TileID].Solidity;
                                            if (TempSolidity == eTileSolidity.Solid)
                                            {
                                                TempTimeOverlapY = float.MaxValue;
                                            }
                                        }
                                    }
                                    else if (CollisionStepMovement.Y < 0)
                                    {
                                        if (TileY + 1 < TileMap.Height && TileMap.Map[TileX, TileY + 1].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity TempSolidity = TileSet.TileList[TileMap.Map[TileX, TileY + 1].TileID].Solidity;
                                            if (TempSolidity == eTileSolidity.Solid)
                                            {
                                                TempTimeOverlapY = float.MaxValue;
                                            }
                                        }
                                    }
                                }
                                if (CollisionStepMovement.Y != 0)
                                {
                                    if (CollisionStepMovement.X > 0)
                                    {
                                        if (TileX - 1 >= 0 && TileMap.Map[TileX - 1, TileY].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity TempSolidity = TileSet.TileList[TileMap.Map[TileX - 1, TileY].TileID].Solidity;
                                            if (TempSolidity == eTileSolidity.Solid)
                                            {
                                                TempTimeOverlapX = float.MaxValue;
                                            }
                                        }
                                    }
                                    else if (CollisionStepMovement.X < 0)
                                    {
                                        if (TileX + 1 < TileMap.Width && TileMap.Map[TileX + 1, TileY].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity TempSolidity = TileSet.TileList[TileMap.Map[TileX + 1, TileY].TileID].Solidity;
                                            if (TempSolidity == eTileSolidity.Solid)
                                            {
                                                TempTimeOverlapX = float.MaxValue;
                                            }
                                        }
                                    }
                                }

                                // Push out along the axis with the smaller time, plus 0.1 so the
                                // box ends just clear of the tile edge.
                                if (TempTimeOverlapX < TempTimeOverlapY)
                                {
                                    Location.X += TempOverlapX + (CollisionStepMovement.X > 0 ? -.1f : .1f);
                                }
                                else
                                {
                                    Location.Y += TempOverlapY + (CollisionStepMovement.Y > 0 ? -.1f : .1f);
                                }

                                // After any push, the range is recomputed from the new position
                                // and the pass runs again.
                                CollisionStepMovementPossible = false;
                                break;
                            }
                            else if (Solidity == eTileSolidity.OneWayTop)
                            {
                                // A one-way tile blocks only downward motion into the bottom row,
                                // and only if the box bottom was at or above the tile top before
                                // this step.
                                if (CollisionStepMovement.Y > 0 && TileY == Y2 && !(TempCollisionBox.Y2 - CollisionStepMovement.Y > TileY * TileHeight))
                                {
                                    // Traces back to the X where the box bottom met the tile top.
                                    // It lands only if the box overlapped the tile horizontally
                                    // there, and is then placed 0.1 above it.
                                    float TempTileStepOnX = Location.X - (CollisionStepMovement.X / CollisionStepMovement.Y * (TempCollisionBox.Y2 - TileY * TileHeight));
                                    if (TempTileStepOnX + CollisionBox.X1 < (TileX + 1) * TileWidth && TempTileStepOnX + CollisionBox.X2 > TileX * TileWidth)
                                    {
                                        Location.Y = TileY * TileHeight - CollisionBox.Y2 - .1f;
                                        CollisionStepMovementPossible = false;
                                    }
                                }
                            }
                        }
                    }

                    // Rebuilds the world-space box from the possibly adjusted Location for the
                    // next pass.
                    TempCollisionBox.Set(ref CollisionBox, ref Location);
                }
            }

            // Each listed type's collection tests this object against its own members on this
            // layer; hits come back through Internal_Collide.
            if (ParentCollection.CollideWithObjectTypes != null)
            {
                foreach (Type ObjectType in ParentCollection.CollideWithObjectTypes)
                {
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

        }

        /// <summary>
        /// The movement from this Update is split into Core.NumberOfCollisionSteps equal parts. For
        /// example, a move of (30, 0) over 3 steps gives (10, 0) per step. After a teleport,
        /// OldLocation is moved to the new spot so the jump is not swept.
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

            CollisionStepMovement = Location != OldLocation ? (Location - OldLocation) / (float)Core.NumberOfCollisionSteps : Vector2.Zero;
        }

        public void Internal_Draw()
        {
            // Sets the display origin to this object's location before the sprite draws.
            Display.LocalLocation = Location;
            Draw();
        }

        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
        {
            this.Collide(ref GameObject, ObjectIndex);
        }

        #endregion Internal Code
    }
}
