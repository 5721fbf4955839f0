using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Quail2D;

namespace AstroMan
{
  /// <summary>
  /// A stationary wreck, either an escape pod or a rocket, that draws one sprite and keeps emitting
  /// smoke particles. As a struct it is passed by ref to the engine calls below, so their changes
  /// land on this instance and not on a copy.
  /// </summary>
  public struct CrashedShip : IGameObject<CrashedShip>
  {
    //// Constants ////////////////////////////////////////////////////////////////////////////

    // Smoke particles are created every time the time elapsed exceeds a given constant.  The
    // following are constants that describe how many smoke particles are created every second.
    public const float EscapePodTimeBetweenSmokeParticles = 1 / 50.0f;
    /// <summary>
    /// Both intervals are 0.02 seconds, so either kind of wreck emits 50 smoke particles per second
    /// of game time.
    /// </summary>
    public const float RocketTimeBetweenSmokeParticles = 1 / 50.0f;

    //// Members & Setup/Teardown /////////////////////////////////////////////////////////////

    // Crashed ship sprite state
    public static cSpriteSheet CrashedShipSheet;
    cSprite Sprite;

    // Determines whether the crashed ship is an escape pod rather than a rocket
    public bool EscapePod;

    // Time accumulated toward the next smoke particle.
    float SmokeParticleTime;

    /// <summary>
    /// Data needed by the IGameObject
    /// </summary>
    cGameObjectCollection<CrashedShip> ParentCollection;
    /// <summary>
    /// The GameObjects and Core use this to determine which layer this GameObject belongs to.
    /// The user can change this to move the GameObject from one layer to the other.
    /// </summary>
    public cLayer Layer;
    /// <summary>
    /// This is a fancy optimization.  When objects call Core.GameObjects.AddGameObject(),
    /// a new Object is added to the GameObjectCollection, and then Object.Internal_Initialize()
    /// is called.  Thus we have to remember where in the GameObjectCollection this object is
    /// going to be placed, so Internal_Initialize() can know.  This is what this is for.
    /// </summary>
    int PrevObjectIndex;
    /// <summary>
    /// This holds the location of the sprite for last update/draw, which, during
    /// Initialize/Update/Draw, is still the current location.  I.e.,
    /// If(PrevLocation == Location) { Nothing moved }
    /// </summary>
    Vector2 OldLocation;
    /// <summary>
    /// The distance this object moved each collision step.  If no collisions occured, then this
    /// is the OldLocation-Location divided by the number of collision steps.  If collisions
    /// occured, this number would be adjusted for each collision step.
    /// </summary>
    public Vector2 CollisionStepMovement;
    /// <summary>
    /// Setting this to true will destroy this sprite.  Please set it to true in Update() instead
    /// of Draw().
    /// </summary>
    public bool Destroy;
    /// <summary>
    /// If this is true, OldLocation will be set equal to Location.  This is useful for
    /// initialization when certain routines are only performed if Location changed, but
    /// initially you want that routine to be done even though Location's initial value is
    /// different from OldLocation's default value.  After Internal_UpdateWithCollisions, this
    /// member will be set to false.
    /// </summary>
    public bool Teleport;

    /// <summary>
    /// This object's location.  This is the point in the center of the sprite.
    /// </summary>
    public Vector2 Location;
    /// <summary>
    /// The bounding box of a sprite is 0 by deafult.  It has to be set manually.
    ///
    /// If you use a CollisionBox, only make it as big as you need it to be for collisions.
    /// </summary>
    public BoundingBox2D BoundingBox, CollisionBox;


    //// Initialization and Update ////////////////////////////////////////////////////////////

    /// <summary>
    /// Called when the GameObject is added to the list of GameObjects (via the Core's
    /// GameObjects collection).
    /// </summary>
    void Initialize()
    {
      // Only the last argument differs by kind: 1 for an escape pod, 0 for a rocket.
      Sprite.Init(CrashedShipSheet, 0, 0, EscapePod ? 1 : 0);
      // Taken right after Init so the box matches the sprite chosen for this kind.
      Sprite.SetBoundingBox(ref BoundingBox);

      // Raises the given spot by 85 for a pod or 65 for a rocket. Internal_Initialize copies
      // Location into OldLocation after this runs, so the shift never counts as movement.
      Location.Y -= EscapePod ? 85 : 65;

      // Starting at 3 seconds makes the first Update emit about 150 back-dated particles, as if
      // the smoke had already been rising for three seconds.
      SmokeParticleTime = 3.0f;
    }


    /// <summary>
    /// Called when the Game time elapsed is nonzero, and before any drawing is done.
    /// </summary>
    void Update()
    {
      float TimePerSmokeParticle =
        EscapePod ? EscapePodTimeBetweenSmokeParticles : RocketTimeBetweenSmokeParticles;
      SmokeParticleTime += Core.TimeElapsed;
      // Emits one particle per whole interval built up. With 0.005 carried and a 0.05 second
      // frame, the total of 0.055 yields two particles, due 0.055 and 0.035 ago, and leaves 0.015.
      while(SmokeParticleTime >= TimePerSmokeParticle)
      {
        LevelRocketThrustSecondary Particle = new LevelRocketThrustSecondary();
        Particle.Smoke = true;
        Particle.Tint = new Color(104, 88, 68);
        // Pod smoke scales from 0.25 to 1.0, rocket smoke from 0.75 to 1.5.
        Particle.Scale =
          (EscapePod ? 0.25f : 0.75f) +
          0.75f * (float)Core.RandomNumberGenerator.NextDouble();
        Particle.Speed = new Vector2(-10, -50);
        Particle.InitialParticleLifeTime =
          (EscapePod ? 2.5f : 4.5f) +
          1.5f * (float)Core.RandomNumberGenerator.NextDouble();
        // Jitters the remaining life by up to 0.25 either way, then ages the particle by how long
        // ago it was due, so particles made in one frame do not expire together.
        Particle.ParticleLifeTime =
          Particle.InitialParticleLifeTime - 0.25f +
          0.5f * (float)Core.RandomNumberGenerator.NextDouble() -
          SmokeParticleTime;
        // Pod smoke starts 30 left of center, rocket smoke 75 right of it. Next(-200, 200) returns
        // -200 to 199, a spread of about ±20 for a pod and ±26.7 for a rocket. Y is advanced along
        // Speed.Y by the particle's age; X is not.
        Particle.Location = new Vector2(Location.X -
                                          (EscapePod ? 30 : -75) +
                                          Core.RandomNumberGenerator.Next(-200, 200)/
                                          (EscapePod ? 10.0f : 7.5f),
                                        Location.Y + Particle.Speed.Y * SmokeParticleTime);
        Core.GameObjects.AddGameObject(ref Particle, Layer);

        // Subtracting instead of zeroing keeps the remainder, so the rate holds when frame times
        // are not a multiple of the interval.
        SmokeParticleTime -= TimePerSmokeParticle;
      }
    }

    /// <summary>
    /// Called when game time moves, and after Update(), but before drawing.  Use this instead of
    /// drawing in Update().  When there is no time elapsed, this function is not called.
    /// </summary>
    void Draw()
    {
      Sprite.Draw();
    }


    //// Collision ////////////////////////////////////////////////////////////////////////////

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

    public void Internal_Initialize(cGameObjectCollection<CrashedShip> ParentCollection,
                                    cLayer Layer)
    {
      this.ParentCollection = ParentCollection;
      this.Layer = Layer;
      // -1 stays until the collection calls Internal_SetPrevObjectIndex.
      PrevObjectIndex = -1;
      // Makes the first Internal_UpdateWithCollisions treat the starting spot as a jump, not as
      // motion to sweep.
      Teleport = true;

      Initialize();
      // Must follow Initialize so the offset applied there is already part of OldLocation.
      OldLocation = Location;
    }

    public void Internal_Kill()
    {
    }

    public void Internal_PrepareForCollision()
    {
      // Rewinds to the pre-update spot so the move can be replayed in NumberOfCollisionSteps
      // slices.
      Location = OldLocation;
    }

    public void Internal_DoCollisionStepMovement()
    {
      Location += CollisionStepMovement;
    }

    /// <summary>
    /// This function is called when an IGameObject has actually moved.  Add code here that
    /// adjusts Location appropriately (as well as any other relevant members).
    /// </summary>
    public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
    {
      // CollisionBox is relative to Location; this is the world-space copy, rebuilt after every
      // correction pass.
      BoundingBox2D CollisionBox = new BoundingBox2D(ref this.CollisionBox, ref Location);

      // See if we need to collide with the tile map
      if(ParentCollection.CollideWithTileMap && Layer.TileMap != null && Location != OldLocation)
      {
        cTileMap TileMap = Layer.TileMap;
        cTileSet TileSet = TileMap.TileSet;
        int Width = TileSet.TileWidth, Height = TileSet.TileHeight;

        // Collision iteration loop
        bool Finished = false;
        while(!Finished)
        {
          // Get the tiles to look at for collision
          int x1 = (int)CollisionBox.X1/Width, y1 = (int)CollisionBox.Y1/Height,
              x2 = (int)CollisionBox.X2/Width, y2 = (int)CollisionBox.Y2/Height;
          // The cast and integer division truncate toward zero, so coordinates between -Width and
          // 0 still give tile 0; these clamps keep every index inside the map.
          if(x1 < 0) x1 = 0;
          if(y1 < 0) y1 = 0;
          if(x2 >= TileMap.Width) x2 = TileMap.Width - 1;
          if(y2 >= TileMap.Height) y2 = TileMap.Height - 1;
          if(x1 > x2 || y1 > y2) break;

          // Only the leading column and row are scanned, so a box spanning 3 columns and 4 rows
          // needs at most 7 entries. The shared buffer only grows.
          int TileNum = ((y2 - y1 + 1) + (x2 - x1 + 1));
          if(Core.TilesToCheck.Length < TileNum)
            Core.TilesToCheck = new Point[TileNum];

          // For Each Tile that this bounding box might touch:
          int i = 0;
          if(CollisionStepMovement.X > 0)
            for(int y = y1; y <= y2; y++)
              Core.TilesToCheck[i++] = new Point(x2, y);
          else if(CollisionStepMovement.X < 0)
            for(int y = y1; y <= y2; y++)
              Core.TilesToCheck[i++] = new Point(x1, y);

          // When X is also moving, the corner tile is already in the column list, so the row skips
          // that end: moving right and down, x runs from x1 to x2 - 1.
          if(CollisionStepMovement.Y > 0)
            for(int x = (CollisionStepMovement.X >= 0 ? x1 : x1 + 1);
                x <= (CollisionStepMovement.X <= 0 ? x2 : x2 - 1); x++)
              Core.TilesToCheck[i++] = new Point(x, y2);
          else if(CollisionStepMovement.Y < 0)
            for(int x = (CollisionStepMovement.X >= 0 ? x1 : x1 + 1);
                x <= (CollisionStepMovement.X <= 0 ? x2 : x2 - 1); x++)
              Core.TilesToCheck[i++] = new Point(x, y1);

          // Stays true only if no tile moves the box. Clearing it also ends the scan through the
          // for condition, and the outer loop runs again.
          Finished = true;
          for(int t = 0; t < i && Finished != false; t++)
          {
            int x = Core.TilesToCheck[t].X, y = Core.TilesToCheck[t].Y;
            // ushort.MaxValue marks an empty cell.
            if(TileMap.Map[x, y].TileID == ushort.MaxValue) continue;
            eTileSolidity Solidity = TileSet.TileList[TileMap.Map[x, y].TileID].Solidity;

            if(Solidity == eTileSolidity.Solid)
            {
              // Signed distance that puts the leading face flush with the tile; negative when
              // moving right into it.
              float SideDifference =
                CollisionStepMovement.X > 0 ?
                -(CollisionBox.X2 - x*Width) :
                ((x + 1)*Width - CollisionBox.X1);
              float TopDifference =
                CollisionStepMovement.Y > 0 ?
                -(CollisionBox.Y2 - y*Height) :
                ((y + 1)*Height - CollisionBox.Y1);

              // Overlap measured in step lengths. A step of (2, 2) with 1.0 of X overlap and 0.5
              // of Y overlap gives 0.5 and 0.25, so the box is pushed out vertically.
              float SideTime = CollisionStepMovement.X == 0 ?
                               float.MaxValue :
                               Math.Abs(SideDifference/CollisionStepMovement.X);
              float TopTime = CollisionStepMovement.Y == 0 ?
                              float.MaxValue :
                              Math.Abs(TopDifference/CollisionStepMovement.Y);

              // Adjust for if there's another solid tile nearby to collide with first
              if(CollisionStepMovement.X != 0) // Let's see if the top hits first
              {
                // Moving down, a solid tile above this one means its top edge is buried in a wall
                // and cannot be what was hit, so a box sliding along a wall does not snag on tile
                // seams.
                if(CollisionStepMovement.Y > 0)
                {
                  if(y - 1 >= 0 &&
                     TileMap.Map[x, y - 1].TileID != ushort.MaxValue)
                  {
                    eTileSolidity TDSolidity = TileSet.TileList[TileMap.Map[x, y - 1].TileID].Solidity;
                    if(TDSolidity == eTileSolidity.Solid)
                      TopTime = float.MaxValue;
                  }
                }
                else if(CollisionStepMovement.Y < 0)
                {
                  if(y + 1 < TileMap.Height &&
                     TileMap.Map[x, y + 1].TileID != ushort.MaxValue)
                  {
                    eTileSolidity TUSolidity = TileSet.TileList[TileMap.Map[x, y + 1].TileID].Solidity;
                    if(TUSolidity == eTileSolidity.Solid)
                      TopTime = float.MaxValue;
                  }
                }
              }
              // The same test sideways, so a box moving along a floor is not pushed back by the
              // joint between two floor tiles.
              if(CollisionStepMovement.Y != 0) // Let's see if the side hits first
              {
                if(CollisionStepMovement.X > 0)
                {
                  if(x - 1 >= 0 &&
                     TileMap.Map[x - 1, y].TileID != ushort.MaxValue)
                  {
                    eTileSolidity SDSolidity = TileSet.TileList[TileMap.Map[x - 1, y].TileID].Solidity;
                    if(SDSolidity == eTileSolidity.Solid)
                      SideTime = float.MaxValue;
                  }
                }
                else if(CollisionStepMovement.X < 0)
                {
                  if(x + 1 < TileMap.Width &&
                     TileMap.Map[x + 1, y].TileID != ushort.MaxValue)
                  {
                    eTileSolidity SUSolidity = TileSet.TileList[TileMap.Map[x + 1, y].TileID].Solidity;
                    if(SUSolidity == eTileSolidity.Solid)
                      SideTime = float.MaxValue;
                  }
                }
              }

              // The axis with the smaller time is corrected, ties going to Y. The extra 0.1 keeps
              // the next pass from finding the box touching the same tile.
              if(SideTime < TopTime)
                Location.X += SideDifference +
                              (CollisionStepMovement.X > 0 ? -0.1f : 0.1f);
              else
                Location.Y += TopDifference +
                              (CollisionStepMovement.Y > 0 ? -0.1f : 0.1f);

              Finished = false;
              // One solid tile per pass, because the push changes which tiles lie on the leading
              // edges.
              break;
            }
            else if(Solidity == eTileSolidity.OneWayTop)
            {
              // Blocks only downward motion, only in the bottom row, and only if the bottom was at
              // or above the tile's top before this step, so a box rising through passes.
              if(CollisionStepMovement.Y > 0 && y == y2 &&
                 !(CollisionBox.Y2 - CollisionStepMovement.Y > y*Height))
              {
                // Backs Location.X along the step to when the bottom reached the tile's top: a
                // step of (4, 8) with 2 of overlap gives Location.X - 1.
                float NewX = Location.X - CollisionStepMovement.X/
                                          CollisionStepMovement.Y*
                                          (CollisionBox.Y2 - y*Height);
                // Land only if the box overlapped the tile horizontally at that moment.
                if(NewX + this.CollisionBox.X1 < (x + 1)*Width &&
                   NewX + this.CollisionBox.X2 > x*Width)
                {
                  Location.Y = y*Height - this.CollisionBox.Y2 - 0.1f;

                  Finished = false;
                }
              }
            }
          }

          CollisionBox.Set(ref this.CollisionBox, ref Location);
        }
      }

      // See if we need to collide with objects
      if(ParentCollection.CollideWithObjectTypes != null)
        foreach(Type t in ParentCollection.CollideWithObjectTypes)
          Core.GameObjects.GameObjectCollections[t].CollisionCheckOnLayer(ref this, ObjectIndex,
                                                                          LayerIndex);
    }

    public void Internal_Update()
    {
      Update();
    }

    public void Internal_LateUpdate()
    {
    }

    public void Internal_UpdateWithCollisions()
    {
      // Recorded before Update so whatever Update does to Location becomes this frame's movement.
      OldLocation = Location;
      Update();

      // A teleport zeroes the movement, so a jump is never swept through the tiles it skips.
      if(Teleport)
      {
        Teleport = false;
        OldLocation = Location;
      }
      // Moving (12, -6) with 3 collision steps gives (4, -2) per step.
      CollisionStepMovement = Location != OldLocation ?
                              (Location - OldLocation)/Core.NumberOfCollisionSteps :
                              Vector2.Zero;
    }

    public void Internal_Draw()
    {
      // Set before Draw; the sprite is drawn relative to this position.
      Display.LocalLocation = Location;
      Draw();
    }

    public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
    {
    }
  }
}
