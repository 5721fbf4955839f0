/*
 * Holds the engine's shared static state and drives each frame. Setup must run first: it creates
 * the camera, level, tile set and game object containers and a random generator, and sets up
 * Display from the screen settings. Load then loads the display. Update smooths the frame time and
 * updates levels and game objects between a camera status reset and a camera update, while Draw
 * clears the screen and wraps camera drawing in optional before and after hooks. The remaining
 * members load files and content, parse XML and colon-separated key files, convert strings with
 * the invariant culture and produce random values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Quail2D
{
    public class Core
    {
        private static Game fTheGame;

        //Cameras
        private static cCameras fCameras;

        //Levels
        private static cLevels fLevels;

        //Sets of tiles that can be used in tile maps
        private static cTileSets fTileSets;

        //Game objects
        private static cGameObjects fGameObjects;

        //The time of the last update
        private static GameTime fUpdateTime;
        //The time of the last draw
        private static GameTime fDrawTime;
        //The time elapsed since the last update
        private static float fTimeElapsed;

        //Random number generator
        private static Random fRandomNumberGenerator;

        /// <summary>
        /// These are passed to Display.Setup, so they must be set before Setup is called to take
        /// effect there.
        /// </summary>
        public static int ScreenWidth = 640, ScreenHeight = 480;
        public static bool FullScreen = false;
        public static int SecondaryRenderTargetBufferSize = 50;
        /// <summary>
        /// Clear color used at the start of every Draw.
        /// </summary>
        public static Color BackgroundColor = Color.Black;

        public static int NumberOfCollisionSteps = 4;
        public static Point[] TilesToCheck = new Point[20];

        public static Game TheGame { get { return fTheGame; } }

        public static cCameras Cameras { get { return fCameras; } }
        public static cLevels Levels { get { return fLevels; } }
        public static cTileSets TileSets { get { return fTileSets; } }

        public static cGameObjects GameObjects { get { return fGameObjects; } }

        public static GameTime UpdateTime { get { return fUpdateTime; } }
        public static GameTime DrawTime { get { return fDrawTime; } }
        public static float TimeElapsed { get { return fTimeElapsed; } }

        public static Random RandomNumberGenerator { get { return fRandomNumberGenerator; } }

        /// <summary>
        /// Must run before Update, Draw or any member that reads the properties above, which return
        /// null until then. Calling it again replaces every container with a new, empty one.
        /// </summary>
        public static void Setup(Game G)
        {
            fTheGame = G;

            fCameras = new cCameras();
            fLevels = new cLevels();
            fTileSets = new cTileSets();
            fGameObjects = new cGameObjects();

            fRandomNumberGenerator = new Random();

            Display.Setup(ScreenWidth, ScreenHeight, FullScreen, SecondaryRenderTargetBufferSize);
        }
        public static void Initialize()
        {
        }
        /// <summary>
        /// Call after Setup, since Setup configures Display before this loads it.
        /// </summary>
        public static void Load()
        {
            Display.Load();
        }
        public static void Unload()
        {
        }

        /// <summary>
        /// Holds up to the last 60 clamped update frame times. It briefly holds a 61st entry before
        /// the oldest is dropped, within the initial capacity of 65.
        /// </summary>
        public static Queue<float> LastUpdateFrameTimes = new Queue<float>(65);

        public static bool Paused = false;

        public static object CustomData = null;

        public static dOnDrawBefore OnDrawBefore = null;
        public static dOnDrawAfter OnDrawAfter = null;

        public static void Update(GameTime T)
        {
            // While paused or while the window is inactive, nothing is updated and no frame time
            // is recorded, so pauses do not enter the averaged time.
            if (Paused || !TheGame.IsActive)
                return;

            fUpdateTime = T;
            // Each sample is capped at 0.1 seconds so one long frame cannot make the simulation
            // jump; a 0.5 second stall is stored as 0.1.
            LastUpdateFrameTimes.Enqueue(
                Math.Min((float)T.ElapsedGameTime.TotalSeconds, 100 / 1000f));
            // Keeps a sliding window of 60 samples: the 61st enqueue drops the oldest.
            if (LastUpdateFrameTimes.Count == 61)
                LastUpdateFrameTimes.Dequeue();
            float CumulativeTimeElapsed = 0;
            foreach (float TimeElapsed in LastUpdateFrameTimes)
                CumulativeTimeElapsed += TimeElapsed;
            // TimeElapsed becomes the mean of the window. With 59 samples of 1/60 s and one capped
            // 0.1 s sample, the mean is (59/60 + 0.1) / 60, about 0.0181 s instead of 0.0167 s.
            fTimeElapsed = CumulativeTimeElapsed / LastUpdateFrameTimes.Count;

            // Camera status is reset before levels and objects move, and cameras update last so
            // they see the positions updated this frame.
            Cameras.ResetUpdateStatus();

            Levels.Update();
            GameObjects.Update();

            Cameras.Update();
        }

        /// <summary>
        /// Calls the global before-draw hook with the shared CustomData; a null hook is skipped.
        /// </summary>
        public static void DrawBefore(cTransform Transform)
        {
            if (OnDrawBefore != null)
                OnDrawBefore(Transform, CustomData);
        }
        public static void DrawAfter(cTransform Transform)
        {
            if (OnDrawAfter != null)
                OnDrawAfter(Transform, CustomData);
        }

        public static void Draw(GameTime T)
        {
            fDrawTime = T;
            // Replaces the smoothed update value with this draw's raw elapsed seconds, so code
            // reading TimeElapsed during drawing gets an unsmoothed, unclamped time.
            fTimeElapsed = (float)T.ElapsedGameTime.TotalSeconds;

            Display.Clear(BackgroundColor);

            Display.BeginDrawing();

            cTransform Transform = cTransform.Default;

            // Blend mode and clip rect are reset to the full back buffer every frame before any
            // hook or camera draws, so settings left by the previous frame do not carry over.
            Display.BlendMode = SpriteBlendMode.AlphaBlend;
            Display.ClipRect = Display.BackBufferRect;
            DrawBefore(Transform);
            Cameras.Draw(Transform);

            // Clip rect and transform are restored after the cameras draw, so the after-hook draws
            // over the whole screen with the default transform.
            Display.ClipRect = Display.BackBufferRect;
            Display.Transform = Transform;
            DrawAfter(Transform);

            Display.EndDrawing();
        }

        //Resource loading
        public static T LoadResourceFromFile<T>(string FileName)
            where T : class, IFileLoadableResource, new()
        {
            // Returns null if the file is missing or unreadable, if any exception is thrown, or if
            // the resource's LoadFromFile reports failure. A relative name is resolved against the
            // application base directory, not the working directory.
            T Resource = null;
            try
            {
                using (FileStream Stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, FileName)))
                {
                    Resource = new T();
                    if (!Resource.LoadFromFile(Stream))
                        Resource = null;
                }
            }
            catch (Exception Ex)
            {
                //Ignore
                return null;
            }
            return Resource;
        }
        
        public static T LoadResource<T>(string ResourceName)
            where T : Microsoft.Xna.Framework.Graphics.Texture2D
        {
            T newTexture = null;
            // Strips a leading Content/ prefix (8 characters) and the extension to form the
            // content name, so Content/Sprites/hero.png loads Sprites/hero. Any load failure
            // yields null.
            if (newTexture == null) try { newTexture = TheGame.Content.Load<T>(Path.ChangeExtension(ResourceName.StartsWith("Content/") ? ResourceName.Substring(8, ResourceName.Length - 8) : ResourceName, null)); } catch { }
            return newTexture;
        }

        public static T LoadCustomResource<T>(string ResourceName)
            where T : class, IFileLoadableResource, new()
        {
            T CustomResource = null;
            // Uses the same name mapping as LoadResource but goes through the content manager
            // instead of LoadFromFile, and returns null on any failure.
            if (CustomResource == null) try { CustomResource = TheGame.Content.Load<T>(Path.ChangeExtension(ResourceName.StartsWith("Content/") ? ResourceName.Substring(8, ResourceName.Length - 8) : ResourceName, null)); } catch { }
            return CustomResource;
        }

        //Static methods
        //XML parsing
        public static cXMLElement ParseXMLFile(string FileName, string RootElementName)
        {
            // Returns null when the file cannot be opened; parse failures inside the stream
            // overload also come back as null.
            cXMLElement RootElement = null;
            try
            {
                using (FileStream Stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, FileName)))
                {
                    RootElement = ParseXMLFile(Stream, RootElementName);
                }
            }
            catch (Exception Ex)
            {
                //If there's a problem opening the file, we return null
                return null;
            }
            return RootElement;
        }
        public static cXMLElement ParseXMLFile(FileStream Stream, string RootElementName)
        {
            cXMLElement RootElement;
            XmlReader Reader = null;
            try
            {
                Reader = XmlReader.Create(Stream);

                //Read until we hit the first element
                Reader.MoveToContent();
                // Skips any leading non-element nodes; a document with no element yields null.
                while (Reader.NodeType != XmlNodeType.Element)
                    if (!Reader.Read())
                        return null;

                // The first element must be named RootElementName; otherwise the whole parse
                // returns null.
                if (Reader.Name != RootElementName)
                    return null;

                // Passing no parent means text outside the root element is not collected.
                RootElement = ReadNextXmlElement(Reader, null);
            }
            catch (Exception Ex)
            {
                //Any errors and we return null
                return null;
            }
            finally
            {
                // The reader is closed on every path, including the early null returns inside the
                // try.
                if (Reader != null)
                    Reader.Close();
            }
            return RootElement;
        }
        /// <summary>
        /// Builds one element from the reader's current start tag and recurses through
        /// ReadNextXmlElement for its children. It leaves the reader at or past this element's end,
        /// so the caller's loop goes on to the next sibling.
        /// </summary>
        private static cXMLElement ParseXMLElement(XmlReader Reader)
        {
            cXMLElement NewXMLElement = new cXMLElement();

            //Setup the element name
            NewXMLElement.Name = Reader.Name;

            //Read all element attributes
            if (Reader.HasAttributes)
            {
                while (Reader.MoveToNextAttribute())
                    NewXMLElement.Attributes[Reader.Name] = Reader.Value;
                // Moves back from the attribute nodes to the element, so IsEmptyElement and the
                // subtree read below refer to the element itself.
                Reader.MoveToElement();
            }

            //If it's an empty element, we're done
            if (Reader.IsEmptyElement)
            {
                // Consumes the self-closing tag so the caller's next read starts after it.
                Reader.ReadStartElement();
                return NewXMLElement;
            }

            //Read all child elements
            XmlReader SubtreeReader = null;
            try
            {
                // The subtree reader stops at this element's end tag, so the child loop ends there
                // instead of running into siblings. Closing it moves the outer reader to that end
                // tag.
                SubtreeReader = Reader.ReadSubtree();
                // Steps past the start tag so the loop begins at the first child or text.
                SubtreeReader.ReadStartElement();
                cXMLElement Child;
                // Text between children is appended to this element's Content by
                // ReadNextXmlElement, so for <a>x<b/>y</a> the Content is xy.
                while ((Child = ReadNextXmlElement(SubtreeReader, NewXMLElement)) != null)
                    NewXMLElement.Children.Elements.Add(Child);

            }
            //Just rethrow any exception
            catch (Exception Ex)
            {
                // Exceptions propagate to ParseXMLFile, which turns them into a null result.
                throw Ex;
            }
            finally
            {
                if (SubtreeReader != null)
                    SubtreeReader.Close();
            }
            return NewXMLElement;
        }
        //Reads the next XML element it can find at the current level
        private static cXMLElement ReadNextXmlElement(XmlReader Reader, cXMLElement Parent)
        {
            //Read until we hit the first element
            while (Reader.NodeType != XmlNodeType.Element)
            {
                // Only Text nodes add to Content, so whitespace-only, CDATA and comment nodes are
                // not collected.
                if (Parent != null && Reader.NodeType == XmlNodeType.Text)
                    Parent.Content += Reader.Value;
                // Running out of nodes, including reaching the end of a subtree, returns null,
                // which ends the caller's child loop.
                if (!Reader.Read())
                    return null;
            }

            return ParseXMLElement(Reader);
        }
        
        //INI parsing
        public static Dictionary<string, string> ParseIniFile(FileStream Stream)
        {
            // Same as the two-argument overload with no required keys, so only read errors return
            // null.
            return ParseIniFile(Stream, null);
        }
        public static Dictionary<string, string> ParseIniFile(FileStream Stream, string[] RequiredKeys)
        {
            Dictionary<string, string> Result = new Dictionary<string, string>();

            //Open a reader to read each line in the file until it is passed the end
            try
            {
                // Disposing the StreamReader also closes the caller's stream, so the stream cannot
                // be reused after this call.
                using (StreamReader Reader = new StreamReader(Stream, System.Text.Encoding.ASCII))
                {
                    string Line;
                    while ((Line = Reader.ReadLine()) != null)
                    {
                        // Splits at the first colon only, so Key: a:b gives key Key and value a:b.
                        // Lines without a colon are ignored, and a repeated key keeps its last
                        // value.
                        int Index = Line.IndexOf(':');
                        if (Index != -1)
                        {
                            string Key = Line.Substring(0, Index).Trim();
                            string Value = Line.Substring(Index + 1).Trim();
                            Result[Key] = Value;
                        }
                    }

                    //We fail if a required key is not found
                    if (RequiredKeys != null)
                        foreach (string Key in RequiredKeys)
                            if (!Result.ContainsKey(Key))
                            {
                                // A single missing required key discards everything read, and the
                                // method returns null.
                                Result = null;
                                break;
                            }
                }
            }
            catch (Exception Ex)
            {
                //Any errors and we return null
                return null;
            }
            return Result;
        }

        //Parsing static methods
        public static bool ParseInt(string StringForm, out int Result)
        {
            try
            {
                // The invariant culture keeps parsing independent of the machine's locale. Any
                // failure, including null or overflow, sets Result to 0 and returns false.
                Result = int.Parse(StringForm, System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                Result = 0;
                return false;
            }
        }
        public static bool ParseFloat(string StringForm, out float Result)
        {
            try
            {
                // 1.5 parses as one and a half on every locale, while 1,5 fails and gives 0.
                Result = float.Parse(StringForm, System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                Result = 0;
                return false;
            }
        }
        public static bool ParseBool(string StringForm, out bool Result)
        {
            try
            {
                // bool.Parse accepts True or False in any letter case. A failure also leaves
                // Result false, so only the return value tells a parsed false from a failure.
                Result = bool.Parse(StringForm);
                return true;
            }
            catch
            {
                Result = false;
                return false;
            }
        }

        //Random number generator
        public static void SeedRandomGenerator()
        {
            fRandomNumberGenerator = new Random();
        }
        public static void SeedRandomGenerator(int Seed)
        {
            // Seeding replaces the generator, so the same seed makes every later random helper
            // repeat the same sequence.
            fRandomNumberGenerator = new Random(Seed);
        }

        public static bool RandomChance(float PercentChance)
        {
            // Next(100) yields 0 to 99, so a PercentChance of 25 succeeds for 25 of the 100
            // values. A chance of 0 or less never succeeds, and 100 or more always does.
            return RandomNumberGenerator.Next(100) < PercentChance;
        }
        public static bool RandomFrameChance(float PercentChance)
        {
            // Treats PercentChance as a rate per second scaled by the frame time: 60 with a
            // TimeElapsed of 1/60 gives a 1 percent chance this frame.
            return RandomChance(PercentChance * TimeElapsed);
        }
        public static float RandomFloat(float Min, float Max)
        {
            // NextDouble is in [0, 1), so the result lies in [Min, Max); Min 2 and Max 5 with 0.5
            // gives 3.5.
            float Ret = Min + ((Max - Min) * (float)RandomNumberGenerator.NextDouble());
            return Ret;
        }
        public static float RandomFloatRange(float Min, float Range)
        {
            // Takes a width instead of an upper bound: Min 2 with Range 3 covers the same [2, 5)
            // as RandomFloat(2, 5).
            float Ret = Min + (Range * (float)RandomNumberGenerator.NextDouble());
            return Ret;
        }
    }
}
