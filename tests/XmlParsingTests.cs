/*
 * Checks Core.ParseXMLFile on small documents: a valid one is read into attributes, children and
 * text, while a wrong root element or malformed XML yields null.
 */
using System.IO;
using Quail2D;
using Xunit;

namespace Tests
{
    public class XmlParsingTests
    {
        /// <summary>
        /// Writes the XML to a temporary file and parses it from a stream, naming the root element
        /// that is required.
        /// </summary>
        static cXMLElement Parse(string Xml, string Root)
        {
            string FileName = Path.GetTempFileName();
            File.WriteAllText(FileName, Xml);
            using (FileStream Stream = File.OpenRead(FileName))
                return Core.ParseXMLFile(Stream, Root);
        }

        [Fact]
        public void ParseXMLFileReadsAttributesChildrenAndText()
        {
            cXMLElement Root = Parse("<Level A=\"1,2\"><Layer Width=\"3\">text</Layer><Other/></Level>", "Level");
            Assert.Equal(new Microsoft.Xna.Framework.Vector2(1, 2), Root.GetAttributeAsVector2("A"));
            Assert.Equal(3, Root.Children["Layer"].GetAttributeAsInt("Width"));
            Assert.Equal("text", Root.Children["Layer"].Content);
            // Children.Elements holds both Layer and Other, giving 2.
            Assert.Equal(2, Root.Children.Elements.Count);
        }

        [Fact]
        public void ParseXMLFileRejectsAWrongRootAndMalformedXml()
        {
            Assert.Null(Parse("<TileSet/>", "Level"));
            Assert.Null(Parse("<Level><Layer></Level>", "Level"));
        }
    }
}
