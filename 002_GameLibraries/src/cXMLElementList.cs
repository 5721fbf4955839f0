/*
 * Holds an element's children and finds them by name or by dotted path, taking the first match at
 * each level.
 */
using System;
using System.Collections.Generic;

namespace Quail2D
{
    public class cXMLElementList
    {
        public List<cXMLElement> Elements = new List<cXMLElement>();

        public cXMLElement this[string ElementName]
        {
            get
            {
                foreach (cXMLElement Element in Elements)
                    if (Element.Name == ElementName)
                        return Element;
                return null;
            }
        }

        /// <summary>
        /// Each dot descends one level: Level.Tiles finds the first Level, then that element's
        /// first Tiles child; any missing step gives null.
        /// </summary>
        public cXMLElement Get(string Path)
        {
            int Index = Path.IndexOf('.');
            cXMLElement CurrentElement = this[Index != -1 ? Path.Substring(0, Index) : Path];
            if (CurrentElement != null && Index != -1)
                return CurrentElement.Children.Get(Path.Substring(Index + 1));
            else
                return CurrentElement;
        }
    }
}
