/*
 * Checks how tile sets, sprite sheets and levels load from XML that the tests write into the
 * Resources folder under the output directory. Write creates each file, and
 * Core.LoadResourceFromFile, cSpriteSheet.Load or Core.Levels.Load reads it back by name. The
 * asserts check the built objects, or a null result for bad input. Textures named TestAtlas and
 * TestSheet are expected beside the output, and TestNoSuch names are expected to be missing. The
 * level tests also check that a tile set loaded for a level leaves Core.TileSets when the level is
 * unloaded or fails to load.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Quail2D;
using Xunit;

namespace Tests
{
    [Collection("Game")]
    public class ResourceLoadingTests
    {
        // Writes Resources/<Kind>/<Name>.xml in the output folder and returns its relative path
        static string Write(string Kind, string Name, string Xml)
        {
            // The returned path is relative, for the loader to resolve. The disk copy goes under
            // AppContext.BaseDirectory and replaces any earlier file of that name.
            string FileName = "Resources/" + Kind + "/" + Name + ".xml";
            Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Resources", Kind));
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, FileName), Xml);
            return FileName;
        }

        /// <summary>
        /// Writes Tiles entries: the first Solid, the second OneWayTop, the rest with no solidity.
        /// Two entries are always written, even when Tiles is below 2.
        /// </summary>
        static cTileSet LoadTileSet(string Texture, int TileSize, int Padding, int Tiles)
        {
            string Xml = "<TileSet Texture=\"" + Texture + "\" TileWidth=\"" + TileSize + "\" TileHeight=\"" + TileSize +
                "\" Padding=\"" + Padding + "\"><Tiles><Tile Solidity=\"Solid\"/><Tile Solidity=\"OneWayTop\"/>";
            for (int i = 2; i < Tiles; i++)
                Xml += "<Tile/>";
            return Core.LoadResourceFromFile<cTileSet>(Write("TileSets", "TestLoad", Xml + "</Tiles></TileSet>"));
        }

        [Fact]
        public void TileSetPlacesPaddedTilesRowByRowInItsAtlasWithTheirSolidity()
        {
            // 96x96 atlas, 46x46 tiles padded by 1: two 48x48 cells per row
            cTileSet TileSet = LoadTileSet("TestAtlas", 46, 1, 3);
            // Each cell is 46 + 2 × 1 = 48 wide. Tile 1 therefore sits at (48 + 1, 0 + 1) = (49,
            // 1), and tile 2 wraps to the next row at (1, 49).
            Assert.Equal(3, TileSet.TileList.Length);
            Assert.Equal(new Point(49, 1), new Point(TileSet.TileList[1].X, TileSet.TileList[1].Y));
            Assert.Equal(new Point(1, 49), new Point(TileSet.TileList[2].X, TileSet.TileList[2].Y));
            Assert.Equal(new[] { eTileSolidity.Solid, eTileSolidity.OneWayTop, eTileSolidity.None },
                Array.ConvertAll(TileSet.TileList, Tile => Tile.Solidity));
        }

        [Fact]
        public void TileSetWithAMissingTextureOrAnAtlasTooSmallForItsTilesFailsToLoad()
        {
            // A missing texture fails. Five 48-pixel tiles do not fit the 96x96 atlas, which holds
            // four. A 100-pixel tile is larger than the atlas itself.
            Assert.Null(LoadTileSet("TestNoSuchAtlas", 48, 0, 2));
            Assert.Null(LoadTileSet("TestAtlas", 48, 0, 5));
            Assert.Null(LoadTileSet("TestAtlas", 100, 0, 2));
        }

        [Fact]
        public void SpriteSheetKeepsOnlySpritesAndFramesThatAreValidAndNeedsItsTexture()
        {
            // Of three sprites, the 8x8 one without an Origin is dropped, leaving source X 0 and
            // 16 on a texture expected to be 32 wide. The first animation loses its frame without
            // a Sprite, leaving indexes 0 and 1. The animation without a Duration is dropped
            // entirely, so the 0.5 s animation becomes index 1.
            Write("SpriteSheets", "TestSheet",
                "<SpriteSheet Texture=\"TestSheet\"><Sprites>" +
                "<Sprite Rect=\"0,0,16,16\" Origin=\"8,16\"/><Sprite Rect=\"0,0,8,8\"/><Sprite Rect=\"16,0,16,16\" Origin=\"8,16\"/>" +
                "</Sprites><Animations>" +
                "<Animation Loop=\"true\"><Frame Sprite=\"0\" Duration=\"0.1\"/><Frame Duration=\"0.1\"/><Frame Sprite=\"1\" Duration=\"0.2\"/></Animation>" +
                "<Animation><Frame Sprite=\"1\"/></Animation>" +
                "<Animation><Frame Sprite=\"1\" Duration=\"0.5\"/></Animation>" +
                "</Animations></SpriteSheet>");
            cSpriteSheet Sheet = cSpriteSheet.Load("TestSheet");
            Assert.Equal(32, Sheet.SheetTexture.Width);
            Assert.Equal(new[] { 0, 16 }, Sheet.SpriteSectionList.ConvertAll(Section => Section.SourceRect.X));
            Assert.Equal(2, Sheet.SpriteAnimationList.Count);
            Assert.True(Sheet.SpriteAnimationList[0].Loop);
            Assert.Equal(new[] { 0, 1 }, Sheet.SpriteAnimationList[0].AnimationFrameList.ConvertAll(Frame => Frame.SpriteSectionIndex));
            Assert.False(Sheet.SpriteAnimationList[1].Loop);
            Assert.Equal(0.5f, Sheet.SpriteAnimationList[1].GetTotalTime());

            // A sheet whose texture cannot be found loads as null.
            Write("SpriteSheets", "TestSheetNoTexture", "<SpriteSheet Texture=\"TestNoSuchSheet\"/>");
            Assert.Null(cSpriteSheet.Load("TestSheetNoTexture"));
        }

        static void WriteTileSet()
        {
            // Two 48x48 tiles over TestAtlas, ID 0 Solid and ID 1 OneWayTop, shared by both level
            // tests.
            Write("TileSets", "TestTiles", "<TileSet Texture=\"TestAtlas\" TileWidth=\"48\" TileHeight=\"48\">" +
                "<Tiles><Tile Solidity=\"Solid\"/><Tile Solidity=\"OneWayTop\"/></Tiles></TileSet>");
        }

        [Fact]
        public void LevelBuildsItsLayersFromTheFileAndReleasesItsTileSetOnUnload()
        {
            WriteTileSet();
            // The first layer is 4x3 tiles, with Area read as x, y, width, height. ID 0 fills row
            // 2. ID 1 gets 2,1,5,5, which runs past the map, so only columns 2..3 of rows 1..2
            // take it, flipped; every other cell stays 65535.
            Write("Levels", "TestLevel",
                "<Level><Layer TileSet=\"TestTiles\" Width=\"4\" Height=\"3\" AllowObjects=\"true\">" +
                "<Tiles ID=\"0\" Area=\"0,2,4,1\"/><Tiles ID=\"1\" Area=\"2,1,5,5\" HorzFlip=\"true\"/></Layer>" +
                "<Layer TileSet=\"TestTiles\" Width=\"2\" Height=\"2\" Visible=\"false\" ScrollRate=\"0.5,0.25\" Position=\"10,20\" RepeatX=\"true\"/>" +
                "</Level>");
            cLevel Level = Core.Levels.Load("TestLevel");
            cLayer Layer = Level.Layers[0], Background = Level.Layers[1];
            Assert.Equal(2, Level.Layers.NumberOfItems);

            Assert.True(Layer.ObjectsAllowed());
            // Size is in pixels: 4 × 48 by 3 × 48 gives 192x144.
            Assert.Equal(new Point(192, 144), Layer.Size);
            Assert.Same(Layer, Layer.TileMap.Layer);
            Assert.Same(Core.TileSets.GetItem("TestTiles"), Layer.TileMap.TileSet);
            // Both layers hold the same tile set instance that Core.TileSets returns for
            // TestTiles.
            Assert.Same(Layer.TileMap.TileSet, Background.TileMap.TileSet);
            ushort[,] Ids = new ushort[4, 3];
            for (int x = 0; x < 4; x++)
                for (int y = 0; y < 3; y++)
                    Ids[x, y] = Layer.TileMap.Map[x, y].TileID;
            Assert.Equal(new ushort[,] { { 65535, 65535, 0 }, { 65535, 65535, 0 }, { 65535, 1, 1 }, { 65535, 1, 1 } }, Ids);
            Assert.True(Layer.TileMap.Map[2, 2].HorzFlip);
            Assert.False(Layer.TileMap.Map[1, 2].HorzFlip);

            // The background sets Visible false and RepeatX. It leaves out AllowObjects and
            // RepeatY, which must come out false.
            Assert.False(Background.Visible || Background.ObjectsAllowed() || Background.RepeatY);
            Assert.True(Background.RepeatX);
            Assert.Equal(new Vector2(0.5f, 0.25f), Background.LayerScrollRate);
            Assert.Equal(new Vector2(10, 20), Background.LayerPosition);

            // Unloading the level removes both it and TestTiles from their registries.
            Core.Levels.Unload("TestLevel");
            Assert.Null(Core.Levels.GetItem("TestLevel"));
            Assert.Null(Core.TileSets.GetItem("TestTiles"));
        }

        [Fact]
        public void LevelWithAMissingTileSetOrAnIncompleteLayerFailsToLoad()
        {
            WriteTileSet();
            // One level names a tile set with no file; the other has a second layer without
            // Height. Both loads must return null, and TestTiles must not remain in Core.TileSets
            // afterwards.
            Write("Levels", "TestLevelMissingTileSet", "<Level><Layer TileSet=\"TestNoSuchTileSet\" Width=\"2\" Height=\"2\"/></Level>");
            Write("Levels", "TestLevelIncomplete", "<Level><Layer TileSet=\"TestTiles\" Width=\"2\" Height=\"2\"/><Layer TileSet=\"TestTiles\" Width=\"2\"/></Level>");
            Assert.Null(Core.Levels.Load("TestLevelMissingTileSet"));
            Assert.Null(Core.Levels.Load("TestLevelIncomplete"));
            Assert.Null(Core.TileSets.GetItem("TestTiles"));
        }
    }
}
