/*
 * Loads a sprite sheet from XML: a texture, a list of source sections, each a rect with an origin,
 * and animation sequences whose frames name a section index and a duration. Entries missing a
 * required attribute are skipped silently, so sections and animations are numbered by the entries
 * kept, not by their position in the XML. cSprite reads these lists by index to choose and time
 * its frames.
 */
using System.IO;
using System.Collections.Generic;
using Microsoft.Xna;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Quail2D {
    public class cSpriteSheet : IFileLoadableResource {
        /// <summary>
        /// Resolves a bare name to its XML path under Resources/SpriteSheets.
        /// </summary>
        public static cSpriteSheet Load( string ResourceName ) {
            return Core.LoadResourceFromFile<cSpriteSheet>("Resources/SpriteSheets/" + ResourceName + ".xml");
        }

        public List<cSpriteSection> SpriteSectionList = new List<cSpriteSection>();
        public List<cSpriteAnimationSequence> SpriteAnimationList = new List<cSpriteAnimationSequence>();
        public Texture2D SheetTexture;

        /// <summary>
        /// Returns false only when the root element, the Texture attribute or the texture itself is
        /// missing. Files without Sprites or Animations sections still load.
        /// </summary>
        public bool LoadFromFile( FileStream Stream ) {
            cXMLElement Root = Core.ParseXMLFile(Stream, "SpriteSheet");
            if (Root == null)
                return false;

            string TextureName = Root.GetAttribute("Texture");
            if (TextureName == null)
                return false;
            SheetTexture = Core.LoadResource<Texture2D>("Content/Generated/SpriteSheets/" + TextureName + ".png");
            if (SheetTexture == null)
                return false;

            cXMLElement SpriteListElement = Root.Children["Sprites"];
            if (SpriteListElement != null) {
                foreach (cXMLElement Element in SpriteListElement.Children.Elements) {
                    if (Element.Name != "Sprite")
                        continue;
                    Rectangle? SourceRect = Element.GetAttributeAsRectangle("Rect");
                    Vector2? Origin = Element.GetAttributeAsVector2("Origin");
                    // Only sections with both attributes are added, so frame indices count the
                    // kept sections.
                    if (SourceRect != null && Origin != null)
                        SpriteSectionList.Add(new cSpriteSection(SourceRect.Value, Origin.Value));
                }
            }

            cXMLElement AnimationListElement = Root.Children["Animations"];
            if (AnimationListElement != null) {
                foreach (cXMLElement Element in AnimationListElement.Children.Elements) {
                    if (Element.Name != "Animation")
                        continue;
                    bool? Loop = Element.GetAttributeAsBool("Loop");
                    // Loop defaults to false when the attribute yields no value.
                    cSpriteAnimationSequence AnimationSequence = new cSpriteAnimationSequence(Loop == null?false:Loop.Value);
                    foreach (cXMLElement FrameElement in Element.Children.Elements) {
                        if (FrameElement.Name != "Frame")
                            continue;
                        int? SpriteIndex = FrameElement.GetAttributeAsInt("Sprite");
                        float? Duration = FrameElement.GetAttributeAsFloat("Duration");
                        if (SpriteIndex != null && Duration != null)
                            AnimationSequence.AnimationFrameList.Add(new cSpriteAnimationFrame(SpriteIndex.Value, Duration.Value));
                    }
                    // Sequences with no valid frames are dropped, so every stored sequence has at
                    // least one frame for the code that indexes into its frames. Later sequences
                    // shift down one index as a result.
                    if (AnimationSequence.AnimationFrameList.Count > 0)
                        SpriteAnimationList.Add(AnimationSequence);
                }
            }

            return true;
        }

        /// <summary>
        /// Always reports success, so a resource dictionary holding a sheet removes it on the first
        /// Unload.
        /// </summary>
        public bool Unload() {
            return true;
        }
    }

    public struct cSpriteSection {
        public Rectangle SourceRect;
        public Vector2 Origin;

        public cSpriteSection( Rectangle SourceRect, Vector2 Origin ) {
            this.SourceRect = SourceRect;
            this.Origin = Origin;
        }
    }

    public class cSpriteAnimationSequence {
        public bool Loop;
        public List<cSpriteAnimationFrame> AnimationFrameList = new List<cSpriteAnimationFrame>();

        public cSpriteAnimationSequence( bool Loop ) {
            this.Loop = Loop;
        }

        /// <summary>
        /// Sum of the frame durations. For example, 0.1+0.2+0.3 gives 0.6, which ForceAnimationTime
        /// uses to wrap or clamp.
        /// </summary>
        public float GetTotalTime() {
            float TotalTime = 0;
            for (int i = 0; i < AnimationFrameList.Count; i++)
                TotalTime += AnimationFrameList[i].Duration;
            return TotalTime;
        }
    }

    public struct cSpriteAnimationFrame {
        /// <summary>
        /// Index into the sheet's SpriteSectionList.
        /// </summary>
        public int SpriteSectionIndex;
        public float Duration;

        public cSpriteAnimationFrame( int SpriteSectionIndex, float Duration ) {
            this.SpriteSectionIndex = SpriteSectionIndex;
            this.Duration = Duration;
        }
    }
}
