/*
 * Stores one parsed XML element: its name, collected text, attributes and child list. Typed
 * getters convert attribute strings, trimming the text and parsing numbers with the invariant
 * culture through Core. Each returns null when the attribute is missing, has the wrong number of
 * parts, or any part fails to parse.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;

namespace Quail2D
{
    public class cXMLElement
    {
        public string Name;

        /// <summary>
        /// Attribute names are matched exactly, including letter case.
        /// </summary>
        public string GetAttribute(string AttributeName)
        {
            string value;
            if (Attributes.TryGetValue(AttributeName, out value))
                return value;
            else
                return null;
        }
        public int? GetAttributeAsInt(string AttributeName)
        {
            string StringValue = GetAttribute(AttributeName);
            int Value;
            if (StringValue != null && Core.ParseInt(StringValue.Trim(), out Value))
                return Value;
            else
                return null;
        }
        public float? GetAttributeAsFloat(string AttributeName)
        {
            string StringValue = GetAttribute(AttributeName);
            float Value;
            if (StringValue != null && Core.ParseFloat(StringValue.Trim(), out Value))
                return Value;
            else
                return null;
        }
        public bool? GetAttributeAsBool(string AttributeName)
        {
            string StringValue = GetAttribute(AttributeName);
            bool Value;
            if (StringValue != null && Core.ParseBool(StringValue.Trim(), out Value))
                return Value;
            else
                return null;
        }
        public Vector2? GetAttributeAsVector2(string AttributeName)
        {
            string StringValue = GetAttribute(AttributeName);
            if (StringValue != null)
            {
                // Exactly two comma-separated parts are required: 1.5, 2 gives (1.5, 2), while
                // 1,2,3 gives null.
                string[] Values = StringValue.Split(',');
                if (Values.Length == 2)
                {
                    Vector2 Value = Vector2.Zero;
                    if (Core.ParseFloat(Values[0].Trim(), out Value.X) && Core.ParseFloat(Values[1].Trim(), out Value.Y))
                        return Value;
                }
            }
            return null;
        }
        public Point? GetAttributeAsPoint(string AttributeName)
        {
            string StringValue = GetAttribute(AttributeName);
            if (StringValue != null)
            {
                string[] Values = StringValue.Split(',');
                if (Values.Length == 2)
                {
                    Point Value = Point.Zero;
                    if (Core.ParseInt(Values[0].Trim(), out Value.X) && Core.ParseInt(Values[1].Trim(), out Value.Y))
                        return Value;
                }
            }
            return null;
        }
        //Assumes a left, bottom, right, top order for x, y, width, height
        public Rectangle? GetAttributeAsRectangle(string AttributeName)
        {
            string StringValue = GetAttribute(AttributeName);
            if (StringValue != null)
            {
                // A leading P marks the four values as inclusive corner coordinates and converts
                // them to a size. P2,3,5,7 gives X 2, Y 3, width 5 - 2 + 1 = 4 and height 7 - 3 +
                // 1 = 5, while 2,3,5,7 is taken directly as X, Y, width and height.
                bool EndInclusive = StringValue.Length > 0 && StringValue[0] == 'P';
                string[] Values = (EndInclusive ? StringValue.Substring(1) : StringValue).Split(',');
                if (Values.Length == 4)
                {
                    Rectangle Value = Rectangle.Empty;
                    if (Core.ParseInt(Values[0].Trim(), out Value.X) && Core.ParseInt(Values[1].Trim(), out Value.Y)
                        && Core.ParseInt(Values[2].Trim(), out Value.Width) && Core.ParseInt(Values[3].Trim(), out Value.Height))
                        return EndInclusive ? new Rectangle(Value.X, Value.Y, Value.Width - Value.X + 1, Value.Height - Value.Y + 1) : Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Text from the element's direct text nodes, appended in document order by the parser.
        /// </summary>
        public string Content = "";
        public Dictionary<string, string> Attributes = new Dictionary<string, string>();
        public cXMLElementList Children = new cXMLElementList();
    }
}
