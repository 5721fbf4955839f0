/*
 * Builds a level's layers, either from an XML file or as empty object layers, and releases what a
 * level loaded. Each file layer gets a tile map from a named tile set loaded through
 * Core.TileSets. The map is first filled with blank tiles, then with rectangles of tiles from its
 * Tiles elements. The tile set names are kept so that Unload can release them, and one malformed
 * layer fails the whole load. cLevels loads levels by name from Resources/Levels and updates the
 * layers of each loaded level.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;

namespace Quail2D
{
    public class cLevel : IFileLoadableResource
    {
        #region Fields

        public cLayers Layers;
        private List<string> fTileSetNames = new List<string>();

        #endregion

        #region Methods

        public cLevel()
        {
            Layers = new cLayers(this);
        }

        /// <summary>
        /// Width and Height become the layer's Size directly, with no tile map. The layer is added
        /// last, so cCamera draws it behind the others.
        /// </summary>
        public cLayer CreateNewObjectLayer(int Width, int Height, bool RepeatX, bool RepeatY)
        {
            cLayer Layer = new cLayer();
            Layer.Size = new Point(Width, Height);
            Layer.RepeatX = RepeatX;
            Layer.RepeatY = RepeatY;
            Layer.AllowObjectsOnLayer();
            Layers.Add(Layer);
            return Layer;
        }

        // <Level><Layer TileSet Width Height [AllowObjects Visible ScrollRate Position RepeatX RepeatY]>
        //   <Tiles ID Area="x,y,w,h" [HorzFlip VertFlip]/>... </Layer>... </Level>
        public bool LoadFromFile(FileStream Stream)
        {
            cXMLElement Root = Core.ParseXMLFile(Stream, "Level");
            if (Root == null)
                return false;

            foreach (cXMLElement Element in Root.Children.Elements)
            {
                if (Element.Name != "Layer")
                    continue;
                cLayer Layer = LoadLayer(Element);
                // A bad layer fails the whole load once Unload has released the tile sets loaded
                // so far.
                if (Layer == null)
                {
                    Unload();
                    return false;
                }
                Layers.Add(Layer);
            }

            return true;
        }
        private cLayer LoadLayer(cXMLElement Element)
        {
            string TileSetName = Element.GetAttribute("TileSet");
            int? Width = Element.GetAttributeAsInt("Width");
            int? Height = Element.GetAttributeAsInt("Height");
            if (TileSetName == null || Width == null || Height == null)
                return null;

            cTileSet TileSet = Core.TileSets.Load(TileSetName);
            if (TileSet == null)
                return null;
            // The name is recorded right after loading, so if this layer's Tiles elements later
            // prove bad, Unload still releases the tile set.
            fTileSetNames.Add(TileSetName);

            cLayer Layer = new cLayer();
            Layer.TileMap = new cTileMap();
            Layer.TileMap.Layer = Layer;
            Layer.TileMap.TileSet = TileSet;
            Layer.TileMap.Map = new cTileMapTile[Width.Value, Height.Value];
            for (int x = 0; x < Width.Value; x++)
                for (int y = 0; y < Height.Value; y++)
                    Layer.TileMap.Map[x, y] = cTileMapTile.Blank;

            foreach (cXMLElement TilesElement in Element.Children.Elements)
            {
                if (TilesElement.Name != "Tiles")
                    continue;
                int? TileID = TilesElement.GetAttributeAsInt("ID");
                Rectangle? Area = TilesElement.GetAttributeAsRectangle("Area");
                // A Tiles element that lacks ID or Area fails the layer.
                if (TileID == null || Area == null)
                    return null;

                cTileMapTile Tile = new cTileMapTile((ushort)TileID.Value);
                Tile.HorzFlip = TilesElement.GetAttributeAsBool("HorzFlip") ?? false;
                Tile.VertFlip = TilesElement.GetAttributeAsBool("VertFlip") ?? false;
                // Area is in tiles and is cut to the map. On a 10-wide map, Area 8,0,5,2 fills
                // columns 8 and 9 of rows 0 and 1. Later elements overwrite earlier ones where
                // they overlap.
                Rectangle Clipped = Rectangle.Intersect(Area.Value, new Rectangle(0, 0, Width.Value, Height.Value));
                for (int x = Clipped.Left; x < Clipped.Right; x++)
                    for (int y = Clipped.Top; y < Clipped.Bottom; y++)
                        Layer.TileMap.Map[x, y] = Tile;
            }

            // Size is in pixels: 20 tiles of a 16-pixel tile set give 320.
            Layer.Size = new Point(Width.Value * TileSet.TileWidth, Height.Value * TileSet.TileHeight);
            Layer.Visible = Element.GetAttributeAsBool("Visible") ?? true;
            Layer.LayerScrollRate = Element.GetAttributeAsVector2("ScrollRate") ?? Vector2.One;
            Layer.LayerPosition = Element.GetAttributeAsVector2("Position") ?? Vector2.Zero;
            Layer.RepeatX = Element.GetAttributeAsBool("RepeatX") ?? false;
            Layer.RepeatY = Element.GetAttributeAsBool("RepeatY") ?? false;
            // Objects are allowed only when AllowObjects is present and true.
            if (Element.GetAttributeAsBool("AllowObjects") == true)
                Layer.AllowObjectsOnLayer();
            return Layer;
        }

        // Removes the level's game objects and releases its tile sets
        public bool Unload()
        {
            Core.GameObjects.LevelUnloaded(this);
            foreach (string TileSetName in fTileSetNames)
                Core.TileSets.Unload(TileSetName);
            fTileSetNames.Clear();
            return true;
        }

        #endregion
    }

    public class cLevels : EncapsulateResourceDictionary<cLevel>
    {
        public override cLevel Load(string ResourceName)
        {
            return Load(ResourceName, "Resources/Levels/" + ResourceName + ".xml");
        }

        public void Update()
        {
            foreach (cLevel Level in ItemDictionary.Values)
                if (Level != null)
                    Level.Layers.Update();
        }
    }

    public class cLayers : EncapsulateSimpleList<cLayer>
    {
        public cLevel Level;

        public cLayers(cLevel Level)
        {
            this.Level = Level;
        }
    }
}
