/*
 * Carries one case's properties between a CaseProperties object and an XML element with name,
 * dbID, ver and briefName attributes. The Name, BriefName, ID and Version properties all forward
 * to Case, whose getter creates an empty CaseProperties on first use, so they work on a freshly
 * built instance. SetProperties reads attributes from a node into those properties, and ToXmlNode
 * writes them out as a new element. Errors while reading are logged and reported as false.
 */
namespace OblaRo.Reporting
{

    using OblaRo.Models;
    using System;
    using System.Xml;

    public class COCXmlCase : COCXmlBase
    {
        private const string XML_ELEMENT_CASE = "case";
        private const string XML_ATTRIBUTE_CASE_DATABASE_ID = "dbID";
        private const string XML_ATTRIBUTE_CASE_VERSION = "ver";
        private const string XML_ATTRIBUTE_CASE_PATH = "path";
        private const string XML_ATTRIBUTE_CASE_NAME = "name";
        private const string XML_ATTRIBUTE_CASE_BRIEF_NAME = "briefName";

        /// <summary>
        /// Backing store for Case. It may be null until the first read, because GetCase fills it
        /// lazily, and setting Case to null makes the next read create a fresh empty one.
        /// </summary>
        private CaseProperties m_Case;

        public CaseProperties Case
        {
            get { return GetCase(); }
            set { m_Case = value; }
        }

        public string Name
        {
            get { return Case.Name; }
            set { Case.Name = value; }
        }

        public string BriefName
        {
            get { return Case.BriefName; }
            set { Case.BriefName = value; }
        }

        public string ID
        {
            get { return Case.Id; }
            set { Case.Id = value; }
        }

        public string Version
        {
            get { return Case.Version; }
            set { Case.Version = value; }
        }

        public COCXmlCase()
        {
        }

        public COCXmlCase(CaseProperties ocCase)
        {
            Case = ocCase;
        }
        /// <summary>
        /// Copy constructor. A null source leaves the instance with its defaults and a lazily
        /// created empty case.
        /// </summary>
        public COCXmlCase(COCXmlCase O)
        {
            if (O != null)
            {
                Copy(O);
            }
        }

        /// <summary>
        /// Copies base state first, then copies the source case's properties into this instance's
        /// own Case object, which is created here if it is still null.
        /// </summary>
        public void Copy(COCXmlCase O)
        {
            base.Copy(O);
            O.Case.CopyTo(Case, false);
        }

        public CaseProperties GetCase()
        {
            if (m_Case == null)
            {
                m_Case = new CaseProperties(null);
            }
            return m_Case;
        }

        /// <summary>
        /// Wraps the node in an XPath navigator and delegates. A null node makes CreateNavigator
        /// throw inside the try, which is logged and returned as false.
        /// </summary>
        public bool SetProperties(XmlNode xmlNode)
        {
            System.Xml.XPath.XPathNavigator Nav = null;
            try
            {
                if ((Nav = xmlNode.CreateNavigator()) != null)
                {
                    return SetProperties(Nav);
                }
                return (false);
            }
            catch (Exception e)
            {
                Log.Handle(e, LogAspect.IO_Export, memberName: "SetProperties");
                return (false);
            }
        }
        /// <summary>
        /// Only non-empty attributes overwrite current values. GetAttribute returns an empty string
        /// for a missing attribute, which leaves that property untouched, so reading onto a
        /// populated case merges rather than replaces. Returns false only when an exception is
        /// caught and logged.
        /// </summary>
        public bool SetProperties(System.Xml.XPath.XPathNavigator xpNavigator)
        {
            string strTmp = "";
            try
            {
                if ((strTmp = xpNavigator.GetAttribute(XML_ATTRIBUTE_CASE_DATABASE_ID, "")) != null && strTmp.Length > 0)
                {
                    ID = strTmp;
                }
                if ((strTmp = xpNavigator.GetAttribute(XML_ATTRIBUTE_CASE_VERSION, "")) != null && strTmp.Length > 0)
                {
                    Version = strTmp;
                }
                if ((strTmp = xpNavigator.GetAttribute(XML_ATTRIBUTE_CASE_BRIEF_NAME, "")) != null && strTmp.Length > 0)
                {
                    BriefName = strTmp;
                }
                if ((strTmp = xpNavigator.GetAttribute(XML_ATTRIBUTE_CASE_NAME, "")) != null && strTmp.Length > 0)
                {
                    Name = strTmp;
                }
                return (true);
            }
            catch (Exception e)
            {
                Log.Handle(e, LogAspect.IO_Export, memberName: "SetProperties");
                return (false);
            }
        }

        /// <summary>
        /// Builds an element named strName, or "case" when strName is null or empty, with
        /// attributes in the order name, dbID, ver, briefName. The loop body runs once: any
        /// AddAttribute failure breaks out and null is returned instead of a partly filled element.
        /// The element is created but not appended, so the caller must place it in the document.
        /// </summary>
        public override System.Xml.XmlNode ToXmlNode(System.Xml.XmlDocument xmlDocument, string strName)
        {
            XmlElement xmlCaseTmp = null;
            bool bSuccess = false;
            string strTag = "";

            if (strName != null && strName.Length > 0)
            {
                strTag = strName;
            }
            else
            {
                strTag = XML_ELEMENT_CASE;
            }
            if ((xmlCaseTmp = xmlDocument.CreateElement(strTag)) != null)
            {
                while (!bSuccess)
                {
                    if (!AddAttribute(xmlCaseTmp, XML_ATTRIBUTE_CASE_NAME, Name) ||
                        !AddAttribute(xmlCaseTmp, XML_ATTRIBUTE_CASE_DATABASE_ID, ID) ||
                        !AddAttribute(xmlCaseTmp, XML_ATTRIBUTE_CASE_VERSION, Version) ||
                        !AddAttribute(xmlCaseTmp, XML_ATTRIBUTE_CASE_BRIEF_NAME, BriefName))
                    {
                        break;
                    }
                    else
                    {
                        bSuccess = true;
                    }
                }
            }
            if (!bSuccess)
            {
                return (null);
            }
            return (xmlCaseTmp);
        }
    }
}
