using System;
using System.Globalization;
using System.Xml;

namespace OblaRo.Reporting
{
    /// <summary>
    /// Base of the items written to and read from the legacy report XML: attribute writing and
    /// value conversion helpers, and the item order used by the sorted collections.
    /// </summary>
    public class COCXmlBase : IOCXmlObject, IOCComparable
    {
        public COCXmlBase()
        {
        }

        /// <summary>
        /// The base holds no data of its own; it only checks that there is a source to copy.
        /// </summary>
        public void Copy(COCXmlBase O)
        {
            Guard.IsNotNull(O, nameof(O));
        }

        /// <summary>
        /// The element for this item, named after <paramref name="strName"/> or, when that is
        /// empty, after the item's own element name.
        /// </summary>
        public virtual XmlNode ToXmlNode(XmlDocument xmlDocument, string strName)
        {
            return xmlDocument.CreateElement(string.IsNullOrEmpty(strName) ? GetType().Name : strName);
        }

        /// <summary>
        /// The element under the item's own element name.
        /// </summary>
        public XmlNode ToXmlNode(XmlDocument xmlDocument)
        {
            return ToXmlNode(xmlDocument, null);
        }

        /// <summary>
        /// Items without an order of their own keep the order they were added in.
        /// </summary>
        public virtual int Compare(COCXmlBase xmlBase, long lSortOn)
        {
            return 0;
        }

        int IOCComparable.Compare(IOCComparable O, long lSortOn)
        {
            return Compare(O as COCXmlBase, lSortOn);
        }

        /// <summary>
        /// Sets the attribute to the value written in the invariant culture (bools as "true" or
        /// "false", a null value as an empty string); false when there is no element or name.
        /// </summary>
        public bool AddAttribute(XmlElement xmlElement, string strName, object value)
        {
            if (xmlElement == null || string.IsNullOrEmpty(strName))
            {
                return false;
            }

            string strValue = value switch
            {
                null => string.Empty,
                bool b => XmlConvert(b),
                double d => XmlConvert(d),
                float f => System.Xml.XmlConvert.ToString(f),
                IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString(),
            };

            xmlElement.SetAttribute(strName, strValue);
            return true;
        }

        /// <summary>
        /// "true", "yes" and "1" (in any case) read as true; anything else as false.
        /// </summary>
        protected static bool AsBool(string strValue)
        {
            var value = strValue?.Trim();
            return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
                || value == "1";
        }

        protected static string XmlConvert(bool bValue)
        {
            return System.Xml.XmlConvert.ToString(bValue);
        }

        protected static string XmlConvert(double dValue)
        {
            return System.Xml.XmlConvert.ToString(dValue);
        }
    }
}
