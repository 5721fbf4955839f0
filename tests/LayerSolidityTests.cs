/*
 * Checks the tile solidity queries of cLayer on a small hand-built map, without files and outside
 * the shared "Game" collection. Each test builds its own layer, then probes pixel points, rows,
 * columns and boxes against the expected solid, one-way and open tiles.
 */
using Quail2D;
using Xunit;

namespace Tests
{
    public class LayerSolidityTests
    {
        // 3x2 map of 48x48 tiles; bottom row: a tile without solidity, a Solid tile, a OneWayTop tile
        static cLayer BuildLayer()
        {
            // TileList gets three default entries; entry 0 keeps the default solidity, which the
            // asserts treat as not solid.
            cTileSet TileSet = new cTileSet { TileWidth = 48, TileHeight = 48, TileList = new cTile[3] };
            TileSet.TileList[1].Solidity = eTileSolidity.Solid;
            TileSet.TileList[2].Solidity = eTileSolidity.OneWayTop;
            cLayer Layer = new cLayer();
            Layer.TileMap = new cTileMap { Layer = Layer, TileSet = TileSet, Map = new cTileMapTile[3, 2] };
            for (int x = 0; x < 3; x++)
            {
                // Row 0 is blank and row 1 holds tile IDs 0, 1 and 2 from left to right. The Solid
                // tile covers x 48..95 and the OneWayTop tile covers x 96..143, both at y 48..95.
                Layer.TileMap.Map[x, 0] = cTileMapTile.Blank;
                Layer.TileMap.Map[x, 1] = new cTileMapTile((ushort)x);
            }
            return Layer;
        }

        [Fact]
        public void SolidTilesBlockFromEverySideAndTheOutsideOfTheMapIsSolid()
        {
            cLayer Layer = BuildLayer();
            // (60, 90) lands in the Solid tile, while (10, 60) in tile 0 and (60, 10) in a blank
            // tile are open. A negative X and a Y of 100, below the two rows, fall outside the map
            // and count as solid.
            Assert.True(Layer.IsTileSolid(60, 90, false));
            Assert.False(Layer.IsTileSolid(10, 60, true));
            Assert.False(Layer.IsTileSolid(60, 10, true));
            Assert.True(Layer.IsTileSolid(-60, 10, false));
            Assert.True(Layer.IsTileSolid(10, 100, false));

            // Row and box spans reaching into the Solid tile, or out of the map, are solid. The
            // column at x 100 from y 0 to 95 passes only the one-way tile and is not.
            Assert.True(Layer.IsTileRowSolid(60, 0, 200, false));
            Assert.True(Layer.IsTileColumnSolid(60, -100, 200));
            Assert.False(Layer.IsTileColumnSolid(100, 0, 95));
            Assert.True(Layer.AreOverlappedTilesSolid(40, 40, 50, 50));
        }

        [Fact]
        public void OneWayTopTilesAreSolidOnlyFromAboveAtTheirTopEdge()
        {
            cLayer Layer = BuildLayer();
            // The one-way tile's top edge is y 48. With the from-above flag y 49 is solid but y 50
            // is not. Without the flag even y 48 is open.
            Assert.True(Layer.IsTileSolid(100, 49, true));
            Assert.False(Layer.IsTileSolid(100, 50, true));
            Assert.False(Layer.IsTileSolid(100, 48, false));

            // Row 48 over x 100..110 is solid only with the flag, while IsTileRowSolidAtAll
            // reports the one-way tile at y 60 with no flag.
            Assert.True(Layer.IsTileRowSolid(48, 100, 110, true));
            Assert.False(Layer.IsTileRowSolid(48, 100, 110, false));
            Assert.True(Layer.IsTileRowSolidAtAll(60, 100, 110));

            // A box from y 40 crosses the top edge and is solid with the flag. The same box
            // starting at y 50 is below that band and is not, and without the flag the box from y
            // 40 is open.
            Assert.True(Layer.AreOverlappedTilesSolid(100, 40, 110, 60, true));
            Assert.False(Layer.AreOverlappedTilesSolid(100, 50, 110, 60, true));
            Assert.False(Layer.AreOverlappedTilesSolid(100, 40, 110, 60));
        }
    }
}
