/*
 * Collects CRETime entries in insertion order under a title. ToXmlNode writes them as a Times
 * element that carries a title attribute followed by one child per entry. The typed add, remove,
 * index and lookup methods wrap the base sorted collection and swallow its failures.
 */
using System;
using System.Xml;

namespace OblaRo.Reporting
{
    public class CRETimes : COCSortedCollection
    {
        public const string XML_ELEMENT_TIMES = "Times";
        private const string XML_ATTRIBUTE_TIMES_TITLE = "title";

        /// <summary>
        /// Empty by default, and still written as the title attribute when empty.
        /// </summary>
        private string m_strTitle = "";

        public CRETimes() : base()
        {
            // Sorting is off, so entries keep the order in which they were added.
            KeepSorted = false;
        }

        /// <summary>
        /// Returns the added entry, or null when the base Add throws.
        /// </summary>
        public CRETime Add(CRETime O)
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
        /// Exceptions from the base Remove are ignored.
        /// </summary>
        public void Remove(CRETime O)
        {
            try
            {
                base.Remove(O);
            }
            catch
            {
            }
        }

        public bool Contains(CRETime O)
        {
            return base.Contains(O);
        }

        /// <summary>
        /// The as cast gives null when the slot does not hold a CRETime.
        /// </summary>
        public CRETime this[int index]
        {
            get
            {
                return GetAt(index) as CRETime;
            }
        }

        public int IndexOf(CRETime O)
        {
            return base.IndexOf(O);
        }

        public XmlNode ToXmlNode(XmlDocument xmlDocument, string strName)
        {
            XmlElement xmlElement = null;
            XmlNode childNode = null;
            bool bSuccess = false;
            string strElementName = "";
            // The collection reaches AddAttribute through this standalone COCXmlBase instance.
            COCXmlBase xmlBase = new COCXmlBase();

            if (strName != null && strName.Length > 0)
            {
                strElementName = strName;
            }
            else
            {
                strElementName = XML_ELEMENT_TIMES;
            }

            if ((xmlElement = xmlDocument.CreateElement(strElementName)) != null)
            {
                for (bSuccess = false; !bSuccess;)
                {
                    // If the title cannot be added, no children are written and the method returns
                    // null.
                    if (!xmlBase.AddAttribute(xmlElement, XML_ATTRIBUTE_TIMES_TITLE, Title)) break;

                    foreach (object O in this)
                    {
                        // Entries whose ToXmlNode returns null are skipped; the cast throws on an
                        // item of another type.
                        if ((childNode = ((CRETime)O).ToXmlNode(xmlDocument)) != null)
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

        public string Title
        {
            get { return m_strTitle; }
            set { m_strTitle = value; }
        }
    }
}
