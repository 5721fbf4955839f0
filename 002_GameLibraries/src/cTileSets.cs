/*
 * A generic cache maps resource names to loaded resources, loads each through Core on first
 * request and removes one only when the resource's own Unload agrees. cTileSets adds a reference
 * count: every Load increments it and every Unload decrements it, so the tile set stays cached
 * until Unload calls equal Load calls. cTileSet parses its XML and checks that the atlas is large
 * enough. It then lays tiles out row-major in padded cells, recording pixel and UV positions, and
 * assigns each tile a solidity from its element.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Quail2D {
    public class EncapsulateResourceDictionary<T> where T : class, IFileLoadableResource, new() {
        protected Dictionary<string, T> ItemDictionary = new Dictionary<string, T>();

        public T this[int Index] { get { return GetItem(Index); } }
        public int NumberOfItems { get { return ItemDictionary.Count; } }

        /// <summary>
        /// Positional access walks the dictionary's enumeration order each time. Out-of-range
        /// indices return null.
        /// </summary>
        public T GetItem( int Index ) {
            if (Index < 0 || Index >= ItemDictionary.Count)
                return null;
            return ItemDictionary.ElementAt(Index).Value;
        }

        public virtual T GetItem( string ResourceName ) {
            if (!ItemDictionary.ContainsKey(ResourceName))
                return null;
            return ItemDictionary[ResourceName];
        }

        /// <summary>
        /// A linear scan by reference. It returns null if the item is not cached.
        /// </summary>
        public string GetResourceName( T ItemToLookup ) {
            foreach (KeyValuePair<string, T> Pair in ItemDictionary) {
                if (Pair.Value == ItemToLookup)
                    return Pair.Key;
            }
            return null;
        }

        /// <summary>
        /// Returns null if the name is already taken. Otherwise it caches a default-constructed
        /// resource that has not been loaded from any file.
        /// </summary>
        public virtual T New( string ResourceName ) {
            if (GetItem(ResourceName) != null)
                return null;
            T NewResource = new T();
            ItemDictionary[ResourceName] = NewResource;
            return NewResource;
        }

        /// <summary>
        /// The result is stored even if it is null. Since GetItem then returns null again, a failed
        /// load is retried on the next call.
        /// </summary>
        public virtual T Load( string ResourceName ) {
            T Resource = GetItem(ResourceName);
            if (Resource == null) {
                Resource = Core.LoadResourceFromFile<T>(ResourceName);
                ItemDictionary[ResourceName] = Resource;
            }
            return Resource;
        }

        /// <summary>
        /// ResourceName is the cache key and Resource is the file path, so a path other than the
        /// name can be cached under a short key.
        /// </summary>
        public T Load( string ResourceName, string Resource ) {
            T NewResource = GetItem(ResourceName);
            if (NewResource == null) {
                NewResource = Core.LoadResourceFromFile<T>(Resource);
                ItemDictionary[ResourceName] = NewResource;
            }
            return NewResource;
        }

        /// <summary>
        /// The entry stays cached when the resource's Unload returns false.
        /// </summary>
        public virtual void Unload( string ResourceName ) {
            if (ItemDictionary.ContainsKey(ResourceName)) {
                T Resource = ItemDictionary[ResourceName];
                if (Resource.Unload())
                    ItemDictionary.Remove(ResourceName);
            }
        }
    }

    public class cTileSets : EncapsulateResourceDictionary<cTileSet> {
        /// <summary>
        /// Counts every call, including cache hits. After two Loads, the first Unload leaves the
        /// count at 1 and the set cached, and the second brings it to 0 and removes it.
        /// </summary>
        public override cTileSet Load( string ResourceName ) {
            cTileSet TileSet = Load(ResourceName, "Resources/TileSets/" + ResourceName + ".xml");
            if (TileSet != null)
                TileSet.ReferenceCounter++;
            return TileSet;
        }
    }

    public class cTileSet : IFileLoadableResource {
        public int ReferenceCounter;
        public Texture2D Atlas;
        public int TileWidth, TileHeight;
        public float TileUWidth, TileVHeight;
        public cTile[] TileList;

        /// <summary>
        /// Fails when the root, Texture, TileWidth, TileHeight or Tiles element is missing, or when
        /// a tile dimension is below 1. It also fails when the texture does not load or the atlas
        /// cannot fit one padded cell across or enough rows down.
        /// </summary>
        public bool LoadFromFile( FileStream Stream ) {
            cXMLElement Root = Core.ParseXMLFile(Stream, "TileSet");
            if (Root == null)
                return false;

            string TextureName = Root.GetAttribute("Texture");
            int? TileWidth = Root.GetAttributeAsInt("TileWidth");
            int? TileHeight = Root.GetAttributeAsInt("TileHeight");
            int? Padding = Root.GetAttributeAsInt("Padding");
            if (TextureName == null || TileWidth == null || TileHeight == null)
                return false;

            cXMLElement TileList = Root.Children["Tiles"];
            if (TileList == null)
                return false;
            // The Tile elements are counted first so the array matches the solidity pass below
            // one-to-one.
            int NumberOfTiles = 0;
            for (int i = 0; i < TileList.Children.Elements.Count; i++) {
                if (TileList.Children.Elements[i].Name == "Tile")
                    NumberOfTiles++;
            }

            int FinalPadding = Padding == null ? 0 : Padding.Value;
            this.TileWidth = TileWidth.Value;
            this.TileHeight = TileHeight.Value;
            if (this.TileWidth < 1 || this.TileHeight < 1)
                return false;

            if ((Atlas = Core.LoadResource<Texture2D>("Content/Generated/TileSets/" + TextureName + ".png")) == null)
                return false;
            // Padding surrounds each tile on both sides. Width 16 with padding 1 gives 18-pixel
            // cells, and a 128-pixel atlas fits 7 per row.
            int FullTileWidth = this.TileWidth + FinalPadding * 2;
            int FullTileHeight = this.TileHeight + FinalPadding * 2;
            int TilesPerRow = Atlas.Width / FullTileWidth;
            if (TilesPerRow < 1)
                return false;
            // Ceiling division. 15 tiles at 7 per row gives 14/7+1 = 3 rows, and zero tiles still
            // need one row of height.
            int FullRows = (NumberOfTiles - 1) / TilesPerRow + 1;
            if (FullRows * FullTileHeight > Atlas.Height)
                return false;

            // Size of the unpadded tile as a fraction of the atlas, used as the width and height
            // of each tile's texture region.
            TileUWidth = (float)this.TileWidth / (float)Atlas.Width;
            TileVHeight = (float)this.TileHeight / (float)Atlas.Height;
            float PaddingU = (float)FinalPadding / (float)Atlas.Width;
            float PaddingV = (float)FinalPadding / (float)Atlas.Height;
            float FullTileUWidth = TileUWidth + PaddingU * 2;
            float FullTileVHeight = TileVHeight + PaddingV * 2;
            this.TileList = new cTile[NumberOfTiles];

            // Fills cells left to right and top to bottom. Each tile starts one padding inside its
            // cell, so with padding 1 and 18-pixel cells, tile 0 is at x=1 and tile 1 at x=19.
            int TileUIndex = 0;
            // TileV and TileY start at the padding once and advance per row, while TileU and TileX
            // are reset at the start of each row.
            float TileU, TileV = PaddingV;
            int TileX, TileY = FinalPadding;
            while (TileUIndex < NumberOfTiles) {
                int TileXIndex = 0;
                TileX = FinalPadding;
                TileU = PaddingU;
                while (TileXIndex < TilesPerRow && TileUIndex < NumberOfTiles) {
                    this.TileList[TileUIndex].U = TileU;
                    this.TileList[TileUIndex].V = TileV;
                    this.TileList[TileUIndex].X = TileX;
                    this.TileList[TileUIndex].Y = TileY;
                    TileXIndex++;
                    TileX += FullTileWidth;
                    TileU += FullTileUWidth;
                    TileUIndex++;
                }
                TileY += FullTileHeight;
                TileV += FullTileVHeight;
            }

            // The order of the Tile elements gives the tile index. Solidity is matched
            // case-insensitively, and an absent or unknown value leaves None.
            int TileIndex = 0;
            for (int i = 0; i < TileList.Children.Elements.Count; i++) {
                cXMLElement Element = TileList.Children.Elements[i];
                if (Element.Name != "Tile")
                    continue;
                string SolidityString = Element.GetAttribute("Solidity");
                eTileSolidity Solidity = eTileSolidity.None;
                if (SolidityString != null) {
                    if (SolidityString.Equals("Solid", StringComparison.OrdinalIgnoreCase))
                        Solidity = eTileSolidity.Solid;
                    if (SolidityString.Equals("OneWayTop", StringComparison.OrdinalIgnoreCase))
                        Solidity = eTileSolidity.OneWayTop;
                }
                this.TileList[TileIndex++].Solidity = Solidity;
            }

            return true;
        }

        /// <summary>
        /// Returns true only when the count reaches exactly zero, which is what lets the dictionary
        /// drop the entry.
        /// </summary>
        public bool Unload() {
            ReferenceCounter--;
            return ReferenceCounter == 0;
        }

        /// <summary>
        /// Out-of-range indices are ignored.
        /// </summary>
        public void SetSolidity( int TileIndex, eTileSolidity Solidity ) {
            if (TileIndex < 0 || TileIndex >= TileList.Length)
                return;
            TileList[TileIndex].Solidity = Solidity;
        }

        /// <summary>
        /// The range includes both ends. An invalid range changes nothing, not even the valid part.
        /// </summary>
        public void SetSolidity( int FirstTileIndex, int LastTileIndex, eTileSolidity Solidity ) {
            if (FirstTileIndex > LastTileIndex || FirstTileIndex < 0 || LastTileIndex >= TileList.Length)
                return;
            for (int i = FirstTileIndex; i <= LastTileIndex; i++)
                TileList[i].Solidity = Solidity;
        }
    }
}
