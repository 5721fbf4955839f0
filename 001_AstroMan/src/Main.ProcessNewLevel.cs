/*
 * Builds the scene for the level selected by CurrentLevelIndex. A negative index builds a special
 * scene entirely in code: title, star map, end boss or ending. An index of zero or more turns an
 * already loaded tile-map level into a playable one: marker tiles on one difficulty layer become
 * game objects on layer 3, pickups already spent are skipped, and moon lifts are linked to power
 * switches by a flood fill over background tiles. Empty cells in moon or fire maps are then
 * rewritten into connecting edge pieces, world-specific draw callbacks and music are hooked up,
 * the player or the arrival rocket and the camera are placed, and PlayerStats and the Respawn flag
 * are updated last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Quail2D;

namespace AstroMan
{
    public partial class Main : Game
    {
        /// <summary>
        /// Expects CurrentLevelIndex to be set. For indices of zero and up it also expects
        /// CurrentLevel to be loaded already with at least six layers, because layers 0 to 5 are
        /// read by fixed index. Per-level textures, UI timers and pause are reset first so nothing
        /// from the previous level carries over.
        /// </summary>
        protected void ProcessNewLevel()
        {
            // clear texture resources held by the previous level
            MoonStarField = null;
            PurpleStarField = null;
            LightSourceTexture = null;
            FireStarField = null;
            TitleScreenAtmosphere = null;
            TitleScreenNebula = null;
            TitleScreenStarField = null;
            TitleScreenPlanet = null;
            TitleScreenTitle = null;
            MapStarField = null;
            MapNebula = null;

            // Only the title branch below turns the menu back on; every other path leaves it
            // hidden.
            ShowMainMenu = false;

            // Zeroing these timers stops advice, demo-mode and intro text from the previous level
            // from still showing. The intro timer may be set again near the end for the first
            // level.
            PlayerAdviceTime = 0;
            DemoModeTextTime = 0;
            ShowIntroMessageTime = 0;

            Core.Paused = false;

            // Negative indices name scenes built in code rather than from a tile map. Each branch
            // creates its own level and single object layer, and the block always returns. A
            // negative index that matches no branch leaves only the resets above in effect.
            if (CurrentLevelIndex < 0)
            {
                if(CurrentLevelIndex == -1)
                {
                    // Title textures are loaded only here. The nulling at the top of the next call
                    // drops these references again.
                    TitleScreenAtmosphere = Core.LoadResource <Texture2D>("title_atmosphere.png");
                    TitleScreenNebula = Core.LoadResource<Texture2D>("title_planet_nebula.png");
                    TitleScreenStarField = Core.LoadResource<Texture2D>("title_stars.png");
                    TitleScreenPlanet = Core.LoadResource<Texture2D>("title_planet.png");
                    TitleScreenTitle = Core.LoadResource<Texture2D>("logo.png");

                    // The 1280 by 720 layer is one screen in size, so the camera is pinned at the
                    // origin instead of following anything.
                    MainCamera.CameraPosition = Vector2.Zero;
                    CurrentLevel = Core.Levels.New("Title");
                    PrimaryLayer = CurrentLevel.CreateNewObjectLayer(1280, 720, false, false);
                    PrimaryLayer.OnDrawBefore = DrawTitleBackground;
                    PrimaryLayer.OnDrawAfter = DrawTitleForeground;

                    // The ship is the only object placed in the title layer. The menu state that
                    // follows starts with the first item selected.
                    TitleScreenShip shp = new TitleScreenShip();
                    Core.GameObjects.AddGameObject(ref shp, PrimaryLayer);

                    ShowMainMenu = true;
                    MainMenuActive = true;
                    SelectedMainMenuItem = 0;

                    Songs.Play(Songs.MainMenu);
                }
                else if(CurrentLevelIndex == -2)
                {
                    // Entering the map discards checkpoint progress. The index is reset and every
                    // CheckPoint spent item is removed, so the next planet level starts from its
                    // start tile with checkpoints inactive. RemoveAt(i--) steps back after each
                    // removal so the item shifted into slot i is still checked: for types
                    // [CheckPoint, CheckPoint, Heart] it removes index 0, re-checks index 0,
                    // removes it again, then keeps the Heart.
                    PlayerStats.LastCheckPointIndex = -1;

                    // clear out check point spent items
                    for (int i = 0; i < PlayerStats.SpentItemList.Count; i++)
                        if (PlayerStats.SpentItemList[i].Type == eSpentItemType.CheckPoint)
                            PlayerStats.SpentItemList.RemoveAt(i--);

                    MapStarField = Core.LoadResource<Texture2D>("MapStarField.png");
                    MapNebula = Core.LoadResource<Texture2D>("MapNebula.png");
                    CurrentLevel = Core.Levels.New("Map");
                    // The map layer is 5120 pixels square, so center below is (2560, 2560), and
                    // every planet and asteroid orbits around that point.
                    PrimaryLayer = CurrentLevel.CreateNewObjectLayer(5120, 5120, false, false);
                    PrimaryLayer.OnDrawBefore = DrawMapStarField;
                    PrimaryLayer.OnDrawAfter = DrawMapGravityField;

                    Vector2 center = new Vector2(PrimaryLayer.Size.X / 2f, PrimaryLayer.Size.Y / 2f);

                    // build planets
                    float startDeg = 0;
                    // Nine planets are read from LevelNames entries 0 to 8, so LevelNames must
                    // hold at least nine names. They come in three groups of three. startDeg is
                    // re-rolled at i = 0, 3 and 6 so each group gets its own random base angle,
                    // and its members are spread around it by (i % 3) * 120.
                    for(int i = 0; i < 9; i++)
                    {
                        if (i % 3 == 0)
                            startDeg = Core.RandomNumberGenerator.Next(360); // initial angle

                        MapPlanet plan = new MapPlanet();

                        plan.PlanetNumber = i;
                        // Radius grows by 150 per planet plus 200 per completed group of three. i
                        // = 0 gives 150, and i = 4 gives 5 * 150 + 1 * 200 = 950. Speed scales
                        // inversely as 5 * 150 / radius, so i = 0 moves at 5 and i = 4 at about
                        // 0.79; outer planets orbit more slowly.
                        plan.OrbitRadius = (i + 1) * 150 + (i / 3) * 200; // 150, 300, 450; 650, 850, 1050; 1250, 1450, 1650
                        plan.OrbitSpeed = 5 * (150f / plan.OrbitRadius);

                        // vary the orbital degree +/- 15 deg to produce
                        // 120 deg separation and vary the initial degree
                        plan.OrbitDegrees = (((i % 3) * 120 + 
                            Core.RandomFloatRange(-15,30) + startDeg) % 360);

                        // The planet type comes from the prefix of the level name, ignoring case.
                        // A name starting with none of moon, night or fire leaves PlanetType at
                        // its default value.
                        if (LevelNames[i].StartsWith("moon", StringComparison.InvariantCultureIgnoreCase))
                            plan.PlanetType = ePlanetType.Moon;
                        else if (LevelNames[i].StartsWith("night", StringComparison.InvariantCultureIgnoreCase))
                            plan.PlanetType = ePlanetType.Night;
                        else if (LevelNames[i].StartsWith("fire", StringComparison.InvariantCultureIgnoreCase))
                            plan.PlanetType = ePlanetType.Fire;

                        Core.GameObjects.AddGameObject(ref plan, PrimaryLayer);
                    }

                    // build asteroids
                    Queue<int> lastAsterdIndex = new Queue<int>(2); // the last two added indices
                    // The fixed seed here and the parameterless reseed after the three asteroid
                    // loops bracket all asteroid placement. The draws for the belts therefore
                    // start from the same seed on each map build, while the planet angles above
                    // are drawn before it and still vary.
                    Core.SeedRandomGenerator(0); // so we don't screw up future random number sequences
                    BoundingBox2D bbox = new BoundingBox2D();
                    BoundingBox2D bbox2 = new BoundingBox2D();
                    float maxRadius;
                    // The inner belt places one asteroid per 5 degrees, 72 in all. Each gets a
                    // first SetInitial argument of 4 to 7 and a last of 15 to 175. The orbit
                    // radius stays within 525 to 724 because Next(-100, 100) excludes 100.
                    for (int j = 0; j < 360; j+=5) // every 5 degrees
                    {
                        MapAsteroid ast = new MapAsteroid();
                        ast.SetInitial(4 + Core.RandomNumberGenerator.Next(4), ref center, 
                            (15 + 160 * (float)Core.RandomNumberGenerator.NextDouble()));

                        maxRadius = ast.MaxRadius;
                        // The square box of half-size MaxRadius is built around the origin. Each
                        // retry copies it and offsets the copy by the candidate location, so this
                        // box stays centred for the next attempt.
                        bbox = new BoundingBox2D(-maxRadius, -maxRadius, maxRadius, maxRadius); // a square

                        bool NoCollision = false;
                        // This is rejection sampling: a new angle within about 2.5 degrees of j
                        // and a new radius are drawn until the asteroid's box no longer tests as
                        // within the boxes of the two most recently placed asteroids. Only those
                        // two are checked, so overlap with older belt asteroids, the scattered
                        // ones or the ring is not tested.
                        while (!NoCollision)
                        {
                            // Next(-250, 250) / 100f gives an offset from -2.5 up to 2.49 degrees
                            // in steps of 0.01.
                            ast.OrbitDegrees = j + Core.RandomNumberGenerator.Next(-250, 250) / 100f;
                            ast.OrbitRadius = 625 + Core.RandomNumberGenerator.Next(-100, 100);
                            // Location has to be recomputed from the new orbit values before the
                            // box is offset; otherwise the test would use the previous attempt's
                            // position.
                            ast.UpdateLocation();

                            // get our current bbox in world space
                            bbox2 = bbox;
                            bbox2.Add(ref ast.Location);

                            // cannot collide with the last two asteroids added
                            NoCollision = true;
                            // The queue holds values returned by AddGameObject, used directly as
                            // indices into MapAsteroidCollection.GameObjectsList. On the first
                            // pass the queue is empty, so the first asteroid is accepted at once.
                            foreach (int i in lastAsterdIndex)
                            {
                                maxRadius = MapAsteroidCollection.GameObjectsList[i].MaxRadius;

                                BoundingBox2D bbox3 = new BoundingBox2D(-maxRadius, -maxRadius, maxRadius, maxRadius); // a square
                                bbox3.Add(ref MapAsteroidCollection.GameObjectsList[i].Location);

                                if (bbox2.WithinBounds(ref bbox3))
                                {
                                    NoCollision = false;
                                    break;
                                }
                            }
                        }

                        // Dropping the oldest entry before enqueuing keeps at most two indices:
                        // the asteroids placed at the two previous angles.
                        if (lastAsterdIndex.Count >= 2)
                            lastAsterdIndex.Dequeue();

                        lastAsterdIndex.Enqueue(Core.GameObjects.AddGameObject(ref ast, PrimaryLayer));
                    }

                    // build scattered asteroids
                    for (int j = 0; j < 128; j ++)
                    {
                        // 128 loose asteroids are scattered at any angle in the same 525 to 724
                        // radius band, with no overlap test. Their first SetInitial argument is 0
                        // to 3, below the belt's 4 to 7. Next(3600) / 10f gives angles from 0.0 to
                        // 359.9 in tenths of a degree.
                        MapAsteroid ast = new MapAsteroid();
                        ast.SetInitial(Core.RandomNumberGenerator.Next(4), ref center,
                            (15 + 160 * (float)Core.RandomNumberGenerator.NextDouble()));

                        ast.OrbitDegrees = Core.RandomNumberGenerator.Next(3600) / 10f;
                        ast.OrbitRadius = 625 + Core.RandomNumberGenerator.Next(-100, 100);

                        Core.GameObjects.AddGameObject(ref ast, PrimaryLayer);
                    }

                    // build ring of scattered asteroids
                    for (int j = 0; j < 360; j += 15)
                    {
                        // The outer ring places 24 asteroids, one per 15 degrees, at radius 1175
                        // to 1274. Each is jittered in angle by RandomFloatRange(-6, 12) and
                        // placed without collision tests.
                        MapAsteroid ast = new MapAsteroid();
                        ast.SetInitial(Core.RandomNumberGenerator.Next(4), ref center,
                            (15 + 160 * (float)Core.RandomNumberGenerator.NextDouble()));

                        ast.OrbitDegrees = j + Core.RandomFloatRange(-6, 12);
                        ast.OrbitRadius = 1275 + Core.RandomNumberGenerator.Next(-100, 100);

                        Core.GameObjects.AddGameObject(ref ast, PrimaryLayer);
                    }

                    // Reseeding without a fixed value means random numbers used after the map
                    // build no longer follow the seed-0 sequence.
                    Core.SeedRandomGenerator();

                    SpawnMapRocket();

                    Songs.Play(Songs.Map);
                }
                else if (CurrentLevelIndex == -4)
                {
                    // The end boss scene reuses the map textures on a 2560-pixel square layer that
                    // draws its own starfield before the objects.
                    MapStarField = Core.LoadResource<Texture2D>("MapStarField.png");
                    MapNebula = Core.LoadResource<Texture2D>("MapNebula.png");
                    CurrentLevel = Core.Levels.New("EndBoss");
                    PrimaryLayer = CurrentLevel.CreateNewObjectLayer(2560, 2560, false, false);
                    PrimaryLayer.OnDrawBefore = DrawEndBossStarField;

                    // place endboss planet
                    EndBoss endBoss = new EndBoss();
                    // The boss planet sits 400 pixels above the layer centre, at (1280, 880).
                    endBoss.Location = new Vector2(PrimaryLayer.Size.X / 2, PrimaryLayer.Size.Y / 2 - 400);

                    Core.GameObjects.AddGameObject(ref endBoss, PrimaryLayer);

                    // The rocket created by SpawnMapRocket is expected at index 0 of
                    // MapRocketCollection, since that slot is read two lines down to block player
                    // input during the boss scene.
                    SpawnMapRocket();

                    FadeToBlackMode = 0;
                    MapRocketCollection.GameObjectsList[0].AllowInput = false;

                    Songs.Play(Songs.EndBoss);

                    // Health is refilled before the fight. Each heart is four quarters, so 3
                    // hearts give 12.
                    PlayerStats.QuarterHealth = PlayerStats.Hearts * 4;
                }

                else if (CurrentLevelIndex == -5)
                {
                    MapStarField = Core.LoadResource<Texture2D>("MapStarField.png");
                    MapNebula = Core.LoadResource<Texture2D>("MapNebula.png");
                    // The ending is a one-screen layer with the map starfield behind it and the
                    // camera fixed at the origin.
                    CurrentLevel = Core.Levels.New("End");
                    PrimaryLayer = CurrentLevel.CreateNewObjectLayer(1280, 720, false, false);
                    PrimaryLayer.OnDrawBefore = DrawMapStarField;

                    MainCamera.CameraPosition = Vector2.Zero;

                    EndingShip endShip = new EndingShip();
                    Core.GameObjects.AddGameObject(ref endShip, PrimaryLayer);

                    Songs.Play(Songs.Ending, false);
                    // This is the only special scene that fades in here; the title, map and boss
                    // branches make no FadeFromBlack call.
                    FadeFromBlack(1, null);
                }

                // Returning here skips the tile-map processing, player placement and final stat
                // updates below. None of the special scenes changes PlayerStats.CurrentLevelIndex,
                // OldPlayerStats or Respawn.
                return;
            }

            // The difficulty value is used as a layer index, selecting which of layers 0 to 2
            // supplies the object markers.
            int difficulty = (int)PlayerStats.GameDifficulty;

            #region get common game objects
            // Layer 3 receives every object created below. Its tile set also decides which
            // world-specific processing runs later.
            PrimaryLayer = CurrentLevel.Layers[3]; // create local pointer for laziness
            // fire is true when layer 3 uses the tile set registered as fire. It selects the
            // background layer, marks lifts as lava lifts, and matches the fire branch later on.
            bool fire = PrimaryLayer.TileMap.TileSet == Core.TileSets.GetItem("fire");

            // easy = 0 => no buttons
            // normal = 1 => yes buttons
            cLayer fgLayer = CurrentLevel.Layers[difficulty];

            // use hard layers for fire world
            cLayer bgLayer = CurrentLevel.Layers[fire ? 5 : 4];

            // The reset means a marker layer with no tile 0 leaves the start at the origin rather
            // than at the previous level's spot.
            PlayerStartPosition = Vector2.Zero;

            {
                // Only the chosen difficulty layer is scanned; markers on the other two object
                // layers are ignored.
                cTileMap tmap = fgLayer.TileMap;

                // x and y are tile indices, while X and Y advance alongside them as the pixel
                // position of the tile's top-left corner. With 32-pixel tiles, tile (3, 2) has X =
                // 96 and Y = 64, so the common bottom-centre spawn point is (112, 95.9).
                for (int y = 0, Y = 0; y < tmap.Height; y++, Y += tmap.TileSet.TileHeight)
                {
                    for (int x = 0, X = 0; x < tmap.Width; x++, X += tmap.TileSet.TileWidth)
                    {
                        // The tile ID picks the object type. IDs with no case, such as 4 or 32,
                        // fall to default and place nothing.
                        switch (tmap.Map[x, y].TileID)
                        {
                            case 0: // Player start position

                                // The start point is the exact bottom centre of the tile, without
                                // the 0.1 lift used for enemies; the player spawn later subtracts
                                // 0.001 instead. If several tile 0 markers exist, the last one
                                // scanned wins, and rows are scanned top to bottom.
                                PlayerStartPosition = new Vector2(X + tmap.TileSet.TileWidth / 2,
                                    Y + tmap.TileSet.TileHeight);
                                break;

                            case 1: // Green nose

                                GreenNose gn = new GreenNose();
                                // Ground enemies sit 0.1 pixel above the tile's bottom edge, so
                                // their position stays inside the marker's own row. A marker with
                                // no horizontal flip faces left.
                                gn.Location = new Vector2(X + tmap.TileSet.TileWidth / 2, Y + tmap.TileSet.TileHeight - 0.1f);
                                gn.FacingLeft = !tmap.Map[x, y].HorzFlip;
                                Core.GameObjects.AddGameObject(ref gn, PrimaryLayer);

                                break;

                            case 2: // Rocco

                                Rocco ro = new Rocco();
                                ro.Location = new Vector2(X + tmap.TileSet.TileWidth / 2, Y + tmap.TileSet.TileHeight - 0.1f);
                                ro.FacingLeft = !tmap.Map[x, y].HorzFlip;
                                Core.GameObjects.AddGameObject(ref ro, PrimaryLayer);

                                break;

                            case 3: // Crab

                                Crab cr = new Crab();
                                // The crab ignores flip flags. It always faces left and sits a
                                // fixed 58 pixels below the tile's top instead of using the tile
                                // height.
                                cr.Location = new Vector2(X + tmap.TileSet.TileWidth / 2, Y + 58);
                                cr.FacingLeft = true;
                                Core.GameObjects.AddGameObject(ref cr, PrimaryLayer);

                                break;

                            case 5: // Charger

                                Charger ch = new Charger();
                                ch.Location = new Vector2(X + tmap.TileSet.TileWidth / 2, Y + tmap.TileSet.TileHeight - 0.1f);
                                ch.FacingLeft = !tmap.Map[x, y].HorzFlip;
                                Core.GameObjects.AddGameObject(ref ch, PrimaryLayer);

                                break;

                            case 6: // Jumbo floater

                                JumboFloater jumbo = new JumboFloater();
                                // Floaters are centred in the tile. Unlike the ground enemies, a
                                // horizontal flip makes them face left.
                                jumbo.Location = new Vector2(X + tmap.TileSet.TileWidth / 2, Y + tmap.TileSet.TileHeight / 2);
                                jumbo.FacingLeft = tmap.Map[x, y].HorzFlip;
                                Core.GameObjects.AddGameObject(ref jumbo, PrimaryLayer);
                                break;

                            case 7: // Wall bug (ground/pos) (HZ)
                            case 8: // Wall bug (ground/neg) (HZ)
                            case 17: // Wall bug (ceiling/pos) (VT)
                            case 18: // Wall bug (ceiling/neg) (VT)

                                // some of this code is based off my tile set arrangement
                                bool Vertical = tmap.Map[x, y].TileID == 7 || tmap.Map[x, y].TileID == 17;

                                // Vertical is true for IDs 7 and 17, and the flips are read
                                // differently for each pair. An unflipped ID 8 tile gives
                                // Direction Up and Facing Left, with the bug at the tile's right
                                // edge, X + TileWidth - 1, halfway down. An ID 7 tile flipped
                                // horizontally gives Direction Left and is centred horizontally on
                                // the tile's bottom pixel row. Type is 0 for 7 and 8, and 1 for 17
                                // and 18.
                                WallBug wb = new WallBug();
                                wb.Direction = Vertical ? (tmap.Map[x, y].HorzFlip ? eWallBugOrientation.Left : eWallBugOrientation.Right) 
                                    : (tmap.Map[x, y].VertFlip ? eWallBugOrientation.Down : eWallBugOrientation.Up);
                                wb.Facing = Vertical ? (tmap.Map[x, y].VertFlip ? eWallBugOrientation.Down : eWallBugOrientation.Up) 
                                    : (tmap.Map[x, y].HorzFlip ? eWallBugOrientation.Right : eWallBugOrientation.Left);
                                wb.LocationX = Vertical ? X + tmap.TileSet.TileWidth / 2 
                                    : (tmap.Map[x, y].HorzFlip ? X : X + tmap.TileSet.TileWidth - 1);
                                wb.LocationY = Vertical ? (tmap.Map[x, y].VertFlip ? Y : Y + tmap.TileSet.TileHeight - 1)
                                    : Y + tmap.TileSet.TileHeight / 2;
                                wb.Type = (tmap.Map[x, y].TileID == 7 || tmap.Map[x, y].TileID == 8 ? 0 : 1);

                                Core.GameObjects.AddGameObject(ref wb, PrimaryLayer);
                                break;

                            case 9: // caterpillar

                                Caterpillar cat = new Caterpillar();
                                cat.FacingLeft = !tmap.Map[x, y].HorzFlip;
                                cat.Location = new Vector2(X + tmap.TileSet.TileWidth / 2, Y + tmap.TileSet.TileHeight - 0.1f);
                                Core.GameObjects.AddGameObject(ref cat, PrimaryLayer);
                                break;

                            case 10: // lamprey

                                Lamprey lamp = new Lamprey();
                                lamp.FacingLeft = !tmap.Map[x, y].HorzFlip;
                                lamp.Location = new Vector2(X + tmap.TileSet.TileWidth / 2, Y + tmap.TileSet.TileHeight - 0.1f);
                                Core.GameObjects.AddGameObject(ref lamp, PrimaryLayer);
                                break;

                            case 11: // mini float

                                MiniFloat mfl = new MiniFloat();
                                mfl.Location = new Vector2(X + tmap.TileSet.TileWidth / 2, Y + tmap.TileSet.TileHeight / 2);
                                mfl.FacingLeft = tmap.Map[x, y].HorzFlip;
                                Core.GameObjects.AddGameObject(ref mfl, PrimaryLayer);
                                break;

                            case 12: // Swooper normal
                            case 13: // Swooper fast
                            case 14: // Swooper medium

                                Swooper swo = new Swooper();
                                swo.Location = new Vector2(X + tmap.TileSet.TileWidth / 2, Y + tmap.TileSet.TileHeight / 2);
                                swo.FacingDown = !tmap.Map[x, y].VertFlip;
                                // Type is the offset from 12, so IDs 12, 13 and 14 give types 0, 1
                                // and 2. A tile without a vertical flip makes the swooper face
                                // down.
                                swo.Type = tmap.Map[x, y].TileID - 12;

                                Core.GameObjects.AddGameObject(ref swo, PrimaryLayer);
                                break;

                            case 15: // Thwomp worm Vertical
                            case 16: // Thwomp worm Horizontal

                                ThwompWorm tw = new ThwompWorm();
                                // ID 16 is horizontal. Flipped reads the flag along the worm's own
                                // axis, and the anchor moves to the matching tile edge. A
                                // horizontal worm sits on the bottom edge at the left corner, or
                                // the right corner if flipped. A vertical worm sits on the right
                                // edge at the bottom, or the top if flipped.
                                tw.Horizontal = (tmap.Map[x, y].TileID == 16);
                                tw.Flipped = tw.Horizontal ? tmap.Map[x, y].HorzFlip : tmap.Map[x, y].VertFlip;
                                tw.Location = (tw.Horizontal ? new Vector2(tw.Flipped ? X + tmap.TileSet.TileWidth :
                                    X, Y + tmap.TileSet.TileHeight) : new Vector2(X + tmap.TileSet.TileWidth,
                                    tw.Flipped ? Y : Y + tmap.TileSet.TileHeight));

                                Core.GameObjects.AddGameObject(ref tw, PrimaryLayer);
                                break;

                            case 19: // Turret bug

                                TurretBug tbug = new TurretBug();
                                tbug.FacingLeft = !tmap.Map[x, y].HorzFlip;
                                tbug.Location = new Vector2(X + tmap.TileSet.TileWidth / 2, Y + tmap.TileSet.TileHeight - 0.1f);
                                Core.GameObjects.AddGameObject(ref tbug, PrimaryLayer);
                                break;

                            case 20: // Shark

                                Shark shk = new Shark();
                                shk.Location = new Vector2(X + tmap.TileSet.TileWidth / 2, Y + tmap.TileSet.TileHeight - 0.1f);
                                shk.FacingLeft = !tmap.Map[x, y].HorzFlip;
                                Core.GameObjects.AddGameObject(ref shk, PrimaryLayer);
                                break;

                            case 21: // Lava Burst Emitter

                                LavaBurstEmitter lbe = new LavaBurstEmitter();
                                lbe.Location = new Vector2(X + tmap.TileSet.TileWidth / 2, Y + tmap.TileSet.TileHeight / 2);
                                Core.GameObjects.AddGameObject(ref lbe, PrimaryLayer);
                                break;

                            // Ship parts
                            case 27:
                            case 28:
                            case 45:
                            case 46:
                            case 47:
                                // The ID-to-part table is rebuilt for every ship part tile. Only
                                // its five keys reach this case, so the lookup below always finds
                                // the ID.
                                Dictionary<ushort, eShipPart> dct = new Dictionary<ushort, eShipPart>();
                                dct.Add(27, eShipPart.WarpDriveA);
                                dct.Add(28, eShipPart.WarpDriveB);
                                dct.Add(45, eShipPart.Thruster);
                                dct.Add(46, eShipPart.Gun);
                                dct.Add(47, eShipPart.Scanner);

                                ShipPart sp = new ShipPart();
                                sp.Location = new Vector2(X + tmap.TileSet.TileWidth / 2, Y + 24f);
                                sp.ShipPartType = dct[tmap.Map[x, y].TileID];
                                // These tile coordinates are the same values compared against
                                // SpentItemList just below.
                                sp.TileX = (ushort)x;
                                sp.TileY = (ushort)y;

                                // Any spent item at this level and tile hides the part, whatever
                                // its Type. The break on FoundPart leaves the switch, so the part
                                // is never added.
                                bool FoundPart = false;
                                foreach (SpentItem item in PlayerStats.SpentItemList)
                                {
                                    if (item.LevelIndex == CurrentLevelIndex && item.X == x && item.Y == y)
                                    {
                                        FoundPart = true;
                                        break;
                                    }
                                }

                                if (FoundPart)
                                    break;

                                Core.GameObjects.AddGameObject(ref sp, PrimaryLayer);
                                break;
                            // end ship parts


                            #region Moon lifts
                            case 29: // Horizontal
                            case 30: // Vertical
                            case 31: // Long Vertical
                            case 33: // Automated Horz
                            case 34: // Automated Vert
                            case 35: // Automated Long Vert
                            case 36: // Long Horz
                                    {
                                        // The lift's axis comes from the background tile in the
                                        // same cell. IDs 108 to 110 or 216 to 218 make it
                                        // vertical: Up when the marker is flipped horizontally,
                                        // Down otherwise. Any other ID makes it horizontal: Right
                                        // when flipped, Left otherwise.
                                        Quail2D.cTileMapTile W = bgLayer.TileMap.Map[x, y];

                                        MoonLift ml = new MoonLift();
                                        ml.LocationX = X + tmap.TileSet.TileWidth / 2;
                                        ml.LocationY = Y + tmap.TileSet.TileHeight / 2;
                                        if ((W.TileID >= 108 && W.TileID <= 110) || (W.TileID >= 216 && W.TileID <= 218))
                                            ml.Direction = tmap.Map[x, y].HorzFlip ? eLiftDirection.Up : eLiftDirection.Down;
                                        else
                                            ml.Direction = tmap.Map[x, y].HorzFlip ? eLiftDirection.Right : eLiftDirection.Left;
                                        ml.Lava = fire;
                                        // These flags come from the marker ID alone. Automated is
                                        // false only for 33; Long is true for 31 and 36; Hazard
                                        // for 29 and 34; Fast for 29, 30 and 31. For example, ID
                                        // 34 gives an automated hazard lift that is neither long
                                        // nor fast. Lava copies the fire-world flag.
                                        ml.Automated = !(tmap.Map[x, y].TileID == 33);
                                        ml.Long = tmap.Map[x, y].TileID == 36 || tmap.Map[x, y].TileID == 31;
                                        ml.Hazard = tmap.Map[x, y].TileID == 34 || tmap.Map[x, y].TileID == 29;
                                        ml.Fast = tmap.Map[x, y].TileID <= 31;

                                        Core.GameObjects.AddGameObject(ref ml, PrimaryLayer);
                                        break;
                                    }
                            #endregion

                            case 37: // Heart
                            case 38: // health
                            case 39: // meter top
                            case 40: // spring
                            case 41: // hover
                // The array is ordered so that TileID - 37 indexes it: 37 Heart, 38 Health, 39
                // Energy, 40 Spring, 41 Hover.
                ePowerUp[] pwrs = new ePowerUp[] { ePowerUp.Heart, ePowerUp.Health, ePowerUp.Energy, ePowerUp.Spring, ePowerUp.Hover };
                                PowerUp pw = new PowerUp();
                                pw.Location = new Vector2(X + tmap.TileSet.TileWidth / 2, Y + 24);
                                pw.PowerUpType = pwrs[tmap.Map[x, y].TileID - 37];
                                pw.TileX = (ushort)x;
                                pw.TileY = (ushort)y;

                                // skip adding them if the player already got them

                                bool GotAll = false;

                                // Hover is skipped once owned. Spring is skipped once two are
                                // owned. Spring and Heart are also skipped when a spent item
                                // exists at this level and tile. Health and Energy fall to default
                                // and are always placed. Inside the Spring check, break leaves the
                                // switch; inside the foreach, break only ends the loop.
                                switch (pw.PowerUpType) 
                                {
                                    case ePowerUp.Hover: if (PlayerStats.HoverPowerup == true) GotAll = true; break;
                                    case ePowerUp.Spring:
                                    case ePowerUp.Heart:
                                        if (pw.PowerUpType == ePowerUp.Spring && PlayerStats.SpringPowerups >= 2) { GotAll = true; break; }
                                        foreach (SpentItem item in PlayerStats.SpentItemList)
                                            if (item.LevelIndex == CurrentLevelIndex && item.X == x && item.Y == y) { GotAll = true; break; }
                                        break;
                                    default: break;
                                }

                                if (GotAll) break;

                                Core.GameObjects.AddGameObject(ref pw, PrimaryLayer);
                                break;

                            case 42: // Lift Power Switch

                                LiftPowerSwitch lps = new LiftPowerSwitch();
                                lps.Location = new Vector2(X + tmap.TileSet.TileWidth / 2, Y + tmap.TileSet.TileHeight / 2);
                                Core.GameObjects.AddGameObject(ref lps, PrimaryLayer);
                                break;

                            case 43: // check point

                                // A checkpoint is created on every load but starts activated when
                                // a CheckPoint spent item matches this level and tile. The map
                                // branch clears those items, so activation lasts only until the
                                // player returns to the map.
                                CheckPoint cp = new CheckPoint();
                                cp.Location = new Vector2(X + tmap.TileSet.TileWidth / 2, Y + tmap.TileSet.TileHeight - 0.1f);
                                cp.TileX = (ushort)x;
                                cp.TileY = (ushort)y;

                                foreach (SpentItem item in PlayerStats.SpentItemList)
                                    if (item.Type == eSpentItemType.CheckPoint &&
                                        item.LevelIndex == CurrentLevelIndex && item.X == x && item.Y == y)
                                    {
                                        cp.Activated = true;
                                        break;
                                    }

                                Core.GameObjects.AddGameObject(ref cp, PrimaryLayer);
                                break;

                            case 44: // level beacon

                                // With the rocket, the marker becomes a beacon. Without it, a
                                // wreck is built: the ship on the background layer, its collider
                                // on the primary layer, and 30 pieces of debris around the same
                                // point.
                                if (PlayerStats.Rocket)
                                {
                                    LevelBeacon bea = new LevelBeacon();
                                    bea.Location = new Vector2(X + tmap.TileSet.TileWidth / 2, Y + tmap.TileSet.TileHeight - 0.1f);
                                    Core.GameObjects.AddGameObject(ref bea, PrimaryLayer);
                                }
                                else
                                {
                                    CrashedShip cps = new CrashedShip();
                                    cps.Location = new Vector2(X + tmap.TileSet.TileWidth / 2, Y + tmap.TileSet.TileHeight);
                                    Core.GameObjects.AddGameObject(ref cps, bgLayer);

                                    CrashedRocketCollider crc = new CrashedRocketCollider();
                                    crc.Location = new Vector2(X + tmap.TileSet.TileWidth / 2, Y + tmap.TileSet.TileHeight);
                                    Core.GameObjects.AddGameObject(ref crc, PrimaryLayer);

                                    PlaceDebris(30, new Vector2(X + tmap.TileSet.TileWidth / 2, Y + tmap.TileSet.TileHeight), -1440, 480);
                                }

                                break;

                            default: break;
                        }
                    }
                }
            }
            // make the tile sets invisible because they were drawn to the back buffer
            CurrentLevel.Layers[0].Visible = false;
            CurrentLevel.Layers[1].Visible = false;
            CurrentLevel.Layers[2].Visible = false;
            #endregion

            #region Internet Algorithm candy

            // lift lights
            cGameObjectCollection<LiftPowerSwitch> LiftPowerSwitchCollection = Core.GameObjects.GameObjectCollections[typeof(LiftPowerSwitch)]
                as cGameObjectCollection<LiftPowerSwitch>;

            // from http://en.wikipedia.org/wiki/Flood_fill
            // simple fill algorighm; once hits the the solid boundary
            // then we can get the lamp this lift should be associated
            // with automatically from the fill position :)
            bool[,] filled = new bool[bgLayer.TileMap.Width, bgLayer.TileMap.Height];
            // filled spans the whole background map and is shared by every switch. A tile reached
            // from one switch is never revisited from another, so a lift claimed first keeps that
            // switch's index.
            Stack<Point> work = new Stack<Point>();

            // Switches are walked from the last one on layer 0 back through
            // Internal_GetPrevObjectIndex until the index goes negative. Moon lifts are walked the
            // same way below.
            int globLiftIndex = LiftPowerSwitchCollection.LastObjectOnLayer[0].Value;
            while (globLiftIndex >= 0)
            {
                // globLiftIndex is tied to a light
                // all lifts we find scan should be set
                // to have this turned on
                Vector2 liftPosition = LiftPowerSwitchCollection.GameObjectsList[globLiftIndex].Location;
                // The switch's pixel location becomes tile coordinates by integer division. The
                // switch's own tile is not marked; its four neighbours are pushed whatever their
                // tile IDs.
                Point p = new Point((int)(liftPosition.X / PrimaryLayer.TileMap.TileSet.TileWidth),
                    (int)(liftPosition.Y / PrimaryLayer.TileMap.TileSet.TileHeight));
                work.Push(new Point(p.X, p.Y + 1)); // push four neighbors
                work.Push(new Point(p.X - 1, p.Y));
                work.Push(new Point(p.X + 1, p.Y));
                work.Push(new Point(p.X, p.Y - 1));

                while (work.Count > 0)
                {
                    p = work.Pop();

                    // Each tile is handled once: it is marked, checked for lifts, and then
                    // expanded only in the directions its background tile ID connects.
                    if (!filled[p.X, p.Y])
                    {
                        filled[p.X, p.Y] = true;

                        // we expect here to find a lift
                        int l = MoonLiftCollection.LastObjectOnLayer[0].Value;
                        // Every moon lift is tested against the popped tile by converting its
                        // pixel centre to tile coordinates. A match receives this switch's index
                        // and starts switched off.
                        while (l >= 0)
                        {
                            int lX = MoonLiftCollection.GameObjectsList[l].LocationX;
                            int lY = MoonLiftCollection.GameObjectsList[l].LocationY;

                            if (lX / PrimaryLayer.TileMap.TileSet.TileWidth == p.X &&
                                lY / PrimaryLayer.TileMap.TileSet.TileHeight == p.Y)
                            {
                                MoonLiftCollection.GameObjectsList[l].PowerSwitchIndex = globLiftIndex;
                                MoonLiftCollection.GameObjectsList[l].TurnedOn = false;
                            }

                            l = MoonLiftCollection.GameObjectsList[l].Internal_GetPrevObjectIndex();
                        }
                        // done doing the setup


                        // neighbor: up and down
                        bool nbrUp = false;
                        bool nbrDown = false;

                        // neighbor: left and right
                        bool nbrLeft = false;
                        bool nbrRight = false;

                        // Unhandled IDs and the listed terminal IDs push no neighbours, so the
                        // fill stops there. For example, ID 109 pushes the tiles above and below,
                        // and ID 119 pushes the tiles below and to the right.
                        switch (bgLayer.TileMap.Map[p.X, p.Y].TileID)
                        {
                            #region bulk of it
                            // verts up
                            case 109:
                            case 217:
                                nbrUp = true;
                                nbrDown = true;
                                break;

                            // RT-TB horz left
                            case 112:
                            case 220:

                                nbrLeft = true;
                                nbrRight = true;
                                break;

                            // fat corner - (up & left) 
                            case 114:
                            case 222:
                                nbrUp = true;
                                nbrDown = true;
                                nbrLeft = true;
                                nbrRight = true;
                                break;

                            // fat corner - (up & right) 
                            case 115:
                            case 223:
                                nbrUp = true;
                                nbrDown = true;
                                nbrRight = true;
                                break;

                            // fat corner - (down & left) 
                            case 116:
                            case 224:
                                nbrUp = true;
                                nbrDown = true;
                                nbrLeft = true;
                                break;

                            // fat corner - (down & right) 
                            case 117:
                            case 225:
                                nbrUp = true;
                                nbrLeft = true;
                                nbrRight = true;
                                break;

                            // fat corner - (up & right) 
                            case 118:
                            case 226:
                                nbrDown = true;
                                nbrLeft = true;
                                nbrRight = true;
                                break;

                            // thin corner - (up & left) 
                            case 119:
                            case 227:
                                nbrDown = true;
                                nbrRight = true;
                                break;

                            // thin corner - (down & left) 
                            case 120:
                            case 228:
                                nbrDown = true;
                                nbrLeft = true;
                                break;

                            // thin corner - (up & right) 
                            case 121:
                            case 229:
                                nbrUp = true;
                                nbrRight = true;
                                break;

                            // thin corner - (down & right) 
                            case 122:
                            case 230:

                                nbrUp = true;
                                nbrLeft = true;
                                break;

                            // vert only all over CB 
                            case 110:
                                break;

                            // horz only all over CB 
                            case 111:
                                break;

                            // everything else from row CB on...
                            // terminal - only one connecting route (CD)
                            case 113:
                                break;
                            case 218:
                                break;
                            case 219:
                                break;
                            case 221:
                                break;
                                #endregion

                        }

                        // set up
                        if (nbrUp)
                            work.Push(new Point(p.X, p.Y - 1));
                        if (nbrDown)
                            work.Push(new Point(p.X, p.Y + 1));
                        if (nbrLeft)
                            work.Push(new Point(p.X - 1, p.Y));
                        if (nbrRight)
                            work.Push(new Point(p.X + 1, p.Y));
                    }
                }

                // When one switch's fill ends, the walk moves to the previous switch. filled is
                // not cleared between switches.
                globLiftIndex = LiftPowerSwitchCollection.GameObjectsList[globLiftIndex].Internal_GetPrevObjectIndex();
            }

            // layer 4 is the "hard" layer
            // if slate is moon then overwrite
            if (PrimaryLayer.TileMap.TileSet == Core.TileSets.GetItem("Moon"))
            {
                // In the moon world, every empty cell of layer 3, marked by ushort.MaxValue, is
                // replaced by an edge piece chosen from its four neighbours. Each neighbour is
                // graded: -1 or -2 for certain solid ID groups, 0, 1 or 2 for specific edge IDs,
                // and -3 for anything else. A grade of -2 or more counts as a connection on that
                // side.
                Quail2D.cTileMap tmap = PrimaryLayer.TileMap;

                for (int y = 0; y < tmap.Height; y++)
                {
                    for (int x = 0; x < tmap.Width; x++)
                    {
                        // The scan runs row by row, left to right, and writes in place. By the
                        // time a cell reads its west and north neighbours, those have already been
                        // rewritten, and their new IDs are what get graded.
                        if (tmap.Map[x, y].TileID == ushort.MaxValue)
                        {
                            ushort TileID;

                            // visit east node
                            TileID = tmap.GetTile(x + 1, y).TileID;

                            // For example, an east tile of ID 19 grades 1; ID 22 or 25 grades 2;
                            // ID 16 or 28 grades 0; ID 3 grades -1; ID 6 grades -2.
                            int east = TileID < 5 ? -1 : TileID < 8 ? -2 :
                                TileID == 16 || TileID == 28 ? 0 :
                                TileID == 50 || TileID == 52 || TileID == 56 || TileID == 58 ? -1 :
                                TileID == 22 || TileID == 25 ? 2 : TileID == 19 ? 1 : -3;

                            // visit west node
                            TileID = tmap.GetTile(x - 1, y).TileID;

                            int west = TileID < 5 ? -1 : TileID < 8 ? -2 :
                                TileID == 18 || TileID == 30 ? 0 :
                                TileID == 50 || TileID == 52 || TileID == 56 || TileID == 58 ? -1 :
                                TileID == 24 || TileID == 27 ? 2 : TileID == 21 ? 1 : -3;

                            // visit north node
                            TileID = tmap.GetTile(x, y - 1).TileID;

                            int north = TileID < 5 ? -1 : TileID < 8 ? -2 :
                                TileID == 22 || TileID == 36 ? 0 :
                                TileID == 50 || TileID == 52 || TileID == 56 || TileID == 58 ? -1 :
                                TileID == 24 || TileID == 35 ? 2 : TileID == 23 ? 1 : -3;

                            // visit south node
                            TileID = tmap.GetTile(x, y + 1).TileID;

                            int south = TileID < 5 ? -1 : TileID < 8 ? -2 :
                                TileID == 16 || TileID == 32 ? 0 :
                                TileID == 50 || TileID == 52 || TileID == 56 || TileID == 58 ? -1 :
                                TileID == 18 || TileID == 31 ? 2 : TileID == 17 ? 1 : -3;

                            // With east and west both connected, the piece is 209 if north also
                            // connects, 211 if south does, and 208 otherwise. East with south
                            // gives 49, and east with north gives 55. East alone maps its grade:
                            // -2 to 12, -1 to 8, and 0 to 2 onto 40 to 42, so a cell whose only
                            // connection is an east tile of ID 19 becomes 41. With no side
                            // connected, the cell stays empty.
                            if (east >= -2)
                            {
                                if (west >= -2)
                                    tmap.Map[x, y] = new cTileMapTile((ushort)(north >= -2 ? 209 : south >= -2 ? 211 : 208));
                                else if (south >= -2)
                                    tmap.Map[x, y] = new cTileMapTile(49);
                                else if (north >= -2)
                                    tmap.Map[x, y] = new cTileMapTile(55);
                                else
                                    tmap.Map[x, y] = new cTileMapTile((ushort)(east == -2 ? 12 :
                                        east == -1 ? 8 : 40 + east)); // straight parts
                            }
                            else if (west >= -2)
                            {
                                // West alone maps -2 to 14, -1 to 10, and 0 to 2 onto 46 to 48.
                                // West with south gives 53, and west with north gives 59.
                                if (south >= -2)
                                    tmap.Map[x, y] = new cTileMapTile(53);
                                else if (north >= -2)
                                    tmap.Map[x, y] = new cTileMapTile(59);
                                else
                                    tmap.Map[x, y] = new cTileMapTile((ushort)(west == -2 ? 14 :
                                        west == -1 ? 10 : 46 + west)); // straight parts
                            }
                            else if (north >= -2)
                            {
                                // North with south gives 207. North alone gives 15, 11 or 43 to
                                // 45. South alone, in the branch below, gives 13, 9 or 37 to 39.
                                if (south >= -2)
                                    tmap.Map[x, y] = new cTileMapTile(207);
                                else
                                    tmap.Map[x, y] = new cTileMapTile((ushort)(north == -2 ? 15 :
                                        north == -1 ? 11 : 43 + north)); // straight parts
                            }
                            else if (south >= -2)
                            {
                                tmap.Map[x, y] = new cTileMapTile((ushort)(south == -2 ? 13 :
                                    south == -1 ? 9 : 37 + south)); // straight parts
                            }
                        }
                    }
                }

                // The last layer gets the atmosphere effect plus the before and after callbacks
                // that draw the moon backdrop and starfield.
                MoonStarField = Core.LoadResource<Texture2D>("MoonStarField.png");
                CurrentLevel.Layers[CurrentLevel.Layers.GetNumberOfItems() - 1].TileMap.CustomEffect = MoonAtmosphereEffect;
                CurrentLevel.Layers[CurrentLevel.Layers.GetNumberOfItems() - 1].OnDrawBefore = DrawMoonBeforeAtmosphere;
                CurrentLevel.Layers[CurrentLevel.Layers.GetNumberOfItems() - 1].OnDrawAfter = DrawMoonStarField;
                Songs.Play(Songs.Moon);
            }
            else if (PrimaryLayer.TileMap.TileSet == Core.TileSets.GetItem("Night"))
            {
                // Night levels reuse the moon atmosphere effect and pre-draw callback but swap in
                // the purple starfield. They also load the light source texture and add a darkness
                // pass drawn after layer 3.
                PurpleStarField = Core.LoadResource<Texture2D>("purpstars2.png");
                LightSourceTexture = Core.LoadResource<Texture2D>("shadowboxes.png");
                CurrentLevel.Layers[3].OnDrawAfter = DrawNightDarkness;
                CurrentLevel.Layers[CurrentLevel.Layers.GetNumberOfItems() - 1].TileMap.CustomEffect = MoonAtmosphereEffect;
                CurrentLevel.Layers[CurrentLevel.Layers.GetNumberOfItems() - 1].OnDrawBefore = DrawMoonBeforeAtmosphere;
                CurrentLevel.Layers[CurrentLevel.Layers.GetNumberOfItems() - 1].OnDrawAfter = DrawPurpleStarField;
                Songs.Play(Songs.Night);
            }
            else if (PrimaryLayer.TileMap.TileSet == Core.TileSets.GetItem("fire"))
            {
                // Fire levels autotile two maps: first the empty cells of layer 3, then the empty
                // cells of the background layer, which is layer 5 here because fire is true.
                Quail2D.cTileMap topTmap = PrimaryLayer.TileMap;
                Quail2D.cTileMap botTmap = bgLayer.TileMap;

                for (int y = 0; y < topTmap.Height; y++)
                {
                    for (int x = 0; x < topTmap.Width; x++)
                    {
                        if (topTmap.Map[x, y].TileID == ushort.MaxValue)
                        {
                            // skip it where the bottom tile is
                            // one of tiles 144-154 or 212-215
                            ushort TileID = botTmap.GetTile(x, y).TileID;

                            // A top-map cell is left empty where the background cell in the same
                            // place holds an ID from 144 to 154 or 212 to 215.
                            if ((TileID < 144 || TileID > 154) && (TileID < 212 || TileID > 215))
                            {
                                // visit east node
                                TileID = topTmap.GetTile(x + 1, y).TileID;

                                // An ID of 3 or less, or 155, grades -1. IDs 4 to 11 in the listed
                                // pairs grade 0 or 1. Everything else, empty cells included,
                                // grades -3. A side connects at -1 or more; for example, an east
                                // ID of 6 grades 1.
                                int east = (TileID > 3 && TileID != 155) ? (TileID == 4 || TileID == 8 ? 0 : TileID == 6 || TileID == 10 ? 1 : -3) : -1;

                                // visit west node
                                TileID = topTmap.GetTile(x - 1, y).TileID;

                                int west = (TileID > 3 && TileID != 155) ? (TileID == 5 || TileID == 9 ? 0 : TileID == 7 || TileID == 11 ? 1 : -3) : -1;

                                // visit north node
                                TileID = topTmap.GetTile(x, y - 1).TileID;

                                int north = (TileID > 3 && TileID != 155) ? (TileID == 6 || TileID == 10 ? 0 : TileID == 7 || TileID == 11 ? 1 : -3) : -1;

                                // visit south node
                                TileID = topTmap.GetTile(x, y + 1).TileID;

                                int south = (TileID > 3 && TileID != 155) ? (TileID == 4 || TileID == 8 ? 0 : TileID == 5 || TileID == 9 ? 1 : -3) : -1;

                                // East and west give 254, 256 or 253, depending on whether north
                                // and then south also connect. The east corners are 170 and 171.
                                // East alone gives 158 for -1, or 164 plus its grade. West alone
                                // gives 156 or 160 plus its grade, north alone 159 or 162 plus its
                                // grade, south alone 157 or 166 plus its grade, and north with
                                // south gives 252. For example, an east grade of 1 alone gives
                                // 165.
                                if (east >= -1)
                                {
                                    if (west >= -1)
                                        topTmap.Map[x, y] = new cTileMapTile((ushort)(north >= -1 ? 254 : south >= -1 ? 256 : 253));
                                    else if (south >= -1)
                                        topTmap.Map[x, y] = new cTileMapTile(170);
                                    else if (north >= -1)
                                        topTmap.Map[x, y] = new cTileMapTile(171);
                                    else
                                        topTmap.Map[x, y] = new cTileMapTile((ushort)(east == -1 ? 158 :
                                            164 + east)); // straight parts
                                }
                                else if (west >= -1)
                                {
                                    if (south >= -1)
                                        topTmap.Map[x, y] = new cTileMapTile(168);
                                    else if (north >= -1)
                                        topTmap.Map[x, y] = new cTileMapTile(169);
                                    else
                                        topTmap.Map[x, y] = new cTileMapTile((ushort)(west == -1 ? 156 :
                                            160 + west)); // straight parts
                                }
                                else if (north >= -1)
                                {
                                    if (south >= -1)
                                        topTmap.Map[x, y] = new cTileMapTile(252);
                                    else
                                        topTmap.Map[x, y] = new cTileMapTile((ushort)(north == -1 ? 159 :
                                            162 + north)); // straight parts
                                }
                                else if (south >= -1)
                                {
                                    topTmap.Map[x, y] = new cTileMapTile((ushort)(south == -1 ? 157 :
                                        166 + south)); // straight parts
                                }
                            }
                        }
                    }
                }


                // The background pass reuses the same piece IDs but grades neighbours by ID range
                // only. IDs in 144 to 154, 172 to 180, 185 to 188, 212 to 215 or 258 to 261
                // connect as -1, and anything else is -3, so lone sides always use 156 to 159.
                // Because this pass runs after the top pass, the top pass saw the background's
                // cells before this rewrite.
                for (int y = 0; y < botTmap.Height; y++)
                {
                    for (int x = 0; x < botTmap.Width; x++)
                    {
                        if (botTmap.Map[x, y].TileID == ushort.MaxValue)
                        {
                            ushort TileID;

                            // visit east node
                            TileID = botTmap.GetTile(x + 1, y).TileID;

                            int east = (TileID >= 144 && TileID <= 154) || (TileID >= 172 && TileID <= 180) ||
                                (TileID >= 185 && TileID <= 188) || (TileID >= 212 && TileID <= 215) ||
                                (TileID >= 258 && TileID <= 261) ? -1 : -3;

                            TileID = botTmap.GetTile(x - 1, y).TileID;

                            int west = (TileID >= 144 && TileID <= 154) || (TileID >= 172 && TileID <= 180) ||
                                (TileID >= 185 && TileID <= 188) || (TileID >= 212 && TileID <= 215) ||
                                (TileID >= 258 && TileID <= 261) ? -1 : -3;

                            TileID = botTmap.GetTile(x, y - 1).TileID;

                            int north = (TileID >= 144 && TileID <= 154) || (TileID >= 172 && TileID <= 180) ||
                                (TileID >= 185 && TileID <= 188) || (TileID >= 212 && TileID <= 215) ||
                                (TileID >= 258 && TileID <= 261) ? -1 : -3;

                            TileID = botTmap.GetTile(x, y + 1).TileID;

                            int south = (TileID >= 144 && TileID <= 154) || (TileID >= 172 && TileID <= 180) ||
                                (TileID >= 185 && TileID <= 188) || (TileID >= 212 && TileID <= 215) ||
                                (TileID >= 258 && TileID <= 261) ? -1 : -3;

                            if (east >= -1)
                            {
                                if (west >= -1)
                                    botTmap.Map[x, y] = new cTileMapTile((ushort)(north >= -1 ? 254 : south >= -1 ? 256 : 253));
                                else if (south >= -1)
                                    botTmap.Map[x, y] = new cTileMapTile(170);
                                else if (north >= -1)
                                    botTmap.Map[x, y] = new cTileMapTile(171);
                                else
                                    botTmap.Map[x, y] = new cTileMapTile(158); // straight parts
                            }
                            else if (west >= -1)
                            {
                                if (south >= -1)
                                    botTmap.Map[x, y] = new cTileMapTile(168);
                                else if (north >= -1)
                                    botTmap.Map[x, y] = new cTileMapTile(169);
                                else
                                    botTmap.Map[x, y] = new cTileMapTile(156); // straight parts
                            }
                            else if (north >= -1)
                            {
                                if (south >= -1)
                                    botTmap.Map[x, y] = new cTileMapTile(252);
                                else
                                    botTmap.Map[x, y] = new cTileMapTile(159); // straight parts
                            }
                            else if (south >= -1)
                            {
                                botTmap.Map[x, y] = new cTileMapTile(157); // straight parts
                            }
                        }
                    }
                }

                // Fire puts its atmosphere effect on the second-to-last layer and its starfield
                // after the last layer, whereas moon and night hook only the last layer.
                FireStarField = Core.LoadResource<Texture2D>("firestars_narrow.png");
                CurrentLevel.Layers[CurrentLevel.Layers.GetNumberOfItems() - 2].TileMap.CustomEffect = FireAtmosphereEffect;
                CurrentLevel.Layers[CurrentLevel.Layers.GetNumberOfItems() - 2].OnDrawBefore = DrawBeforeFireAtmosphere;
                CurrentLevel.Layers[CurrentLevel.Layers.GetNumberOfItems() - 1].OnDrawAfter = DrawFireStarField;

                // visualizations similar to the night level
                // make the main tile set render last
                // apply lava specific shaders to its parents background
                PrimaryLayer.DrawObjectsBeforeTileMap = true;
                // Layer 3 draws its objects before its tile map, and the tile map draws lava
                // first. Layer 4 gets the lava effect and pre-draw callback, with back buffer
                // rendering turned off for its tile map.
                PrimaryLayer.TileMap.OnDrawBefore = DrawLava;
                CurrentLevel.Layers[4].TileMap.CustomEffect = LavaEffect;
                CurrentLevel.Layers[4].OnDrawBefore = DrawBeforeLava;
                CurrentLevel.Layers[4].TileMap.RenderToBackBuffer = false;


                Songs.Play(Songs.Fire);
            }
            #endregion

            #region check to make the player and set camera

            // The player is created here when respawning or when no rocket is owned; otherwise a
            // rocket arrives with the player on board. With a recorded checkpoint, the player
            // spawns at that entry of CheckPointCollection, which was filled by the scan above.
            if (Respawn || !PlayerStats.Rocket) // respawning (or just in the regular level)
            {
                if (PlayerStats.LastCheckPointIndex != -1)
                {
                    Player p = new Player();
                    p.Location = CheckPointCollection.GameObjectsList[PlayerStats.LastCheckPointIndex].Location;
                    Core.GameObjects.AddGameObject(ref p, PrimaryLayer);

                    // The camera is centred on the player and then raised by 168 pixels. With a
                    // 1280 by 720 screen and the player at (2000, 1000), this gives (1360, 472).
                    // This path does no clamping, unlike the rocket path below.
                    MainCamera.CameraPosition = new Vector2(p.Location.X - MainCamera.ScreenRect.Width / 2,
                        p.Location.Y - 168 - MainCamera.ScreenRect.Height / 2);
                }
                else
                {
                    Player p = new Player();
                    p.Location = new Vector2(PlayerStartPosition.X, PlayerStartPosition.Y - 0.001f); // just guarantee not on the floorss
                    Core.GameObjects.AddGameObject(ref p, PrimaryLayer);

                    MainCamera.CameraPosition = new Vector2(p.Location.X - MainCamera.ScreenRect.Width / 2,
                        p.Location.Y - 168 - MainCamera.ScreenRect.Height / 2);

                    // Without a rocket, the level opens beside an escape-pod wreck 144 pixels left
                    // of the start, placed on the background layer with 10 pieces of debris.
                    if (!PlayerStats.Rocket)
                    {
                        CrashedShip cs2 = new CrashedShip();
                        cs2.EscapePod = true;
                        cs2.Location = new Vector2(PlayerStartPosition.X - 144, PlayerStartPosition.Y);
                        Core.GameObjects.AddGameObject(ref cs2, bgLayer);
                        PlaceDebris(10, new Vector2(cs2.Location.X, PlayerStartPosition.Y), -320, 320);
                    }
                }
            }
            else // starting new level
            {
                // This path expects a Player to exist already at index 0 of PlayerCollection. It
                // is moved far outside the level so it stays out of view while the rocket with
                // PlayerStartsOnBoard descends.
                PlayerCollection.GameObjectsList[0].Location = new Vector2(-10000, -10000); // dont see player

                LevelRocket rckt = new LevelRocket();
                // The rocket starts 1500 pixels above the start point, and the start's Y is its
                // target.
                rckt.Location = new Vector2(PlayerStartPosition.X, PlayerStartPosition.Y - 1500);
                rckt.TargetY = PlayerStartPosition.Y;
                rckt.PlayerStartsOnBoard = true;
                Core.GameObjects.AddGameObject(ref rckt, PrimaryLayer);

                cCamera cam = MainCamera;
                cam.CameraPosition = new Vector2(PlayerStartPosition.X - cam.ScreenRect.Width / 2,
                    PlayerStartPosition.Y - 168 - cam.ScreenRect.Height / 2);
                // Clamping keeps the view inside the layer. The far-edge checks run after the
                // near-edge ones, so they take precedence when both apply.
                if (cam.CameraPosition.X < 0)
                    cam.CameraPosition.X = 0;
                if (cam.CameraPosition.Y < 0)
                    cam.CameraPosition.Y = 0;

                if (cam.CameraPosition.X + cam.ScreenRect.Width > PrimaryLayer.Size.X)
                    cam.CameraPosition.X = PrimaryLayer.Size.X - cam.ScreenRect.Width;
                if (cam.CameraPosition.Y + cam.ScreenRect.Height > PrimaryLayer.Size.Y)
                    cam.CameraPosition.Y = PrimaryLayer.Size.Y - cam.ScreenRect.Height;
            }
            #endregion

            // The intro message shows on level 0 only when the stats still record a different
            // level and no rocket is owned. This comparison must run before
            // PlayerStats.CurrentLevelIndex is overwritten a few lines down. That case also uses a
            // fade argument of 3 instead of 1.
            if (CurrentLevelIndex == 0 && PlayerStats.CurrentLevelIndex != 0 && !PlayerStats.Rocket)
            {
                ShowIntroMessageTime = 30f;
                FadeFromBlack(3, null);
            }
            else
                FadeFromBlack(1, null);

            // Energy is raised to at least 30, and health is refilled to Hearts times 4 quarters,
            // on every entry, respawns included.
            PlayerStats.Energy = Math.Max(30, PlayerStats.Energy);

            PlayerStats.QuarterHealth = PlayerStats.Hearts * 4;
            PlayerStats.CurrentLevelIndex = CurrentLevelIndex;

            // OldPlayerStats is a snapshot taken only on a fresh entry, so respawning within a
            // level keeps the snapshot from when the level was entered. LevelBossDefeated is reset
            // only then as well.
            if (!Respawn)
            {
                LevelBossDefeated = false;
                OldPlayerStats = PlayerStats.Copy();
            }
            // Respawn is consumed here, so the next call treats the level as freshly entered
            // unless the flag is set again.
            Respawn = false;
        }
    }
}
