/*
 * Keeps CREScene items in insertion order behind typed add, remove, lookup and index methods over
 * the base sorted collection. ToXmlNode writes them as a Scenes element, or under the name the
 * caller gives, with one child per scene that serialises.
 */
using System;
using System.Xml;

namespace OblaRo.Reporting
{
    public class CREScenes : COCSortedCollection
    {
        public const string XML_ELEMENT_SCENES = "Scenes";

        public CREScenes() : base()
        {
            // Sorting is disabled, so scenes appear in the XML in the order they were added.
            KeepSorted = false;
        }

        /// <summary>
        /// Returns the added scene, or null when the base Add throws.
        /// </summary>
        public CREScene Add(CREScene O)
        {
            try
            {
                base.Add(O);
                return O;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Exceptions from the base Remove are swallowed.
        /// </summary>
        public void Remove(CREScene O)
        {
            try
            {
                base.Remove(O);
            }
            catch
            {
            }
        }

        public bool Contains(CREScene O)
        {
            return base.Contains(O);
        }

        /// <summary>
        /// The as cast gives null for an item that is not a CREScene.
        /// </summary>
        public CREScene this[int index]
        {
            get
            {
                return GetAt(index) as CREScene;
            }
        }

        public int IndexOf(CREScene O)
        {
            return base.IndexOf(O);
        }

        public XmlNode ToXmlNode(XmlDocument xmlDocument, string strName)
        {
            XmlElement xmlElement = null;
            XmlNode childNode = null;
            bool bSuccess = false;
            string strElementName = "";

            if (strName != null && strName.Length > 0)
            {
                strElementName = strName;
            }
            else
            {
                strElementName = XML_ELEMENT_SCENES;
            }

            if ((xmlElement = xmlDocument.CreateElement(strElementName)) != null)
            {
                // Runs once with no break inside, so an empty collection still produces an empty
                // element rather than null.
                for (bSuccess = false; !bSuccess;)
                {
                    foreach (object O in this)
                    {
                        // Scenes whose ToXmlNode returns null are skipped; the cast throws on an
                        // item of another type.
                        if ((childNode = ((CREScene)O).ToXmlNode(xmlDocument)) != null)
                        {
                            xmlElement.AppendChild(childNode);
                        }
                    }

                    bSuccess = true;
                }
            }

            if (!bSuccess)
            {
                return null;
            }

            return xmlElement;
        }
    }
}
