/*
 * Keeps CREPresentation items in insertion order behind typed add, remove, lookup and index
 * methods over the base sorted collection. ToXmlNode writes them as a Presentations element with
 * one child per item, or uses the element name the caller passes.
 */
using System;
using System.Xml;

namespace OblaRo.Reporting
{
    public class CREPresentations : COCSortedCollection
    {
        public const string XML_ELEMENT_PRESENTATIONS = "Presentations";

        public CREPresentations() : base()
        {
            // Sorting is disabled, so the XML output follows the order in which items were added.
            KeepSorted = false;
        }

        /// <summary>
        /// Returns the added item, or null instead of throwing when the base Add fails.
        /// </summary>
        public CREPresentation Add(CREPresentation O)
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
        /// Exceptions from the base Remove are ignored, so removing an item that cannot be removed
        /// is silent.
        /// </summary>
        public void Remove(CREPresentation O)
        {
            try
            {
                base.Remove(O);
            }
            catch
            {
            }
        }

        public bool Contains(CREPresentation O)
        {
            return base.Contains(O);
        }

        /// <summary>
        /// Returns null if the item at index is not a CREPresentation.
        /// </summary>
        public CREPresentation this[int index]
        {
            get
            {
                return GetAt(index) as CREPresentation;
            }
        }

        public int IndexOf(CREPresentation O)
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
                strElementName = XML_ELEMENT_PRESENTATIONS;
            }

            if ((xmlElement = xmlDocument.CreateElement(strElementName)) != null)
            {
                // Runs once with no break inside, so a created element is always returned, and it
                // is empty when there are no items.
                for (bSuccess = false; !bSuccess;)
                {
                    foreach (object O in this)
                    {
                        // Items whose ToXmlNode returns null are left out; the cast throws on an
                        // item of another type.
                        if ((childNode = ((CREPresentation)O).ToXmlNode(xmlDocument)) != null)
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
