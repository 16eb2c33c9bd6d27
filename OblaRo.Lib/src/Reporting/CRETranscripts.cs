/*
 * Keeps CRETranscript items in insertion order behind typed add, remove, lookup and index methods
 * over the base sorted collection. ToXmlNode writes a Transcripts element, or one under the name
 * the caller passes, with one child per transcript that serialises.
 */
using System;
using System.Xml;

namespace OblaRo.Reporting
{
    public class CRETranscripts : COCSortedCollection
    {
        public const string XML_ELEMENT_TRANSCRIPTS = "Transcripts";

        public CRETranscripts() : base()
        {
            // Sorting is disabled, so transcripts are written in the order they were added, not by
            // the date order CRETranscript.Compare defines.
            KeepSorted = false;
        }

        /// <summary>
        /// Returns the added transcript, or null when the base Add throws.
        /// </summary>
        public CRETranscript Add(CRETranscript O)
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
        public void Remove(CRETranscript O)
        {
            try
            {
                base.Remove(O);
            }
            catch
            {
            }
        }

        public bool Contains(CRETranscript O)
        {
            return base.Contains(O);
        }

        /// <summary>
        /// The as cast returns null for an item that is not a CRETranscript.
        /// </summary>
        public CRETranscript this[int index]
        {
            get
            {
                return GetAt(index) as CRETranscript;
            }
        }

        public int IndexOf(CRETranscript O)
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
                strElementName = XML_ELEMENT_TRANSCRIPTS;
            }

            if ((xmlElement = xmlDocument.CreateElement(strElementName)) != null)
            {
                // Runs once with no break inside, so a created element is always returned, even
                // when it has no children.
                for (bSuccess = false; !bSuccess;)
                {
                    foreach (object O in this)
                    {
                        // Transcripts whose ToXmlNode returns null are skipped; the cast throws on
                        // an item of another type.
                        if ((childNode = ((CRETranscript)O).ToXmlNode(xmlDocument)) != null)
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
