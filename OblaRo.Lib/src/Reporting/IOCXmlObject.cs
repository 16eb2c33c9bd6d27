/*
 * Declares conversion to an XmlNode for a given XmlDocument, with an overload taking a name.
 */
using System.Xml;

namespace OblaRo.Reporting {
	public interface IOCXmlObject {
		XmlNode ToXmlNode(XmlDocument xmlDocument);
		XmlNode ToXmlNode(XmlDocument xmlDocument, string strName);
	}
}
