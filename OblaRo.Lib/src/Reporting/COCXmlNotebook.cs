/*
 * Reads and writes a tree of notebook objects as an XML file whose root element is "oblaRo",
 * building on the file handling of COCXmlFile. Load opens the file, turns each top-level
 * "notebook" element into a COCNotebookObject through SetProperties, and fills the collection that
 * Notebooks returns. Save does the reverse: it writes one element per object through ToXmlNode,
 * replacing the old file on disk. SetProperties and ToXmlNode both recurse through child objects,
 * but only for objects whose IsMedia is false. The collection is held in m_notebookObjects, which
 * Clear, Load, Save and the Notebooks property all share.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using System.Collections;

namespace OblaRo.Reporting
{
    public class COCXmlNotebook : COCXmlFile
    {
        /// <summary>
        /// The extension has no leading dot, and the "*.xml" patterns in GetFilter match it.
        /// </summary>
        public const string NOTEBOOK_DEFAULT_FILE_EXTENSION = "xml";
        public const string XML_ROOT_NAME_NOTEBOOK = "oblaRo";
        public const string XML_ELEMENT_NOTEBOOK = "notebook";

        private const string XML_ATTRIBUTE_NOTEBOOK_NAME = "name";
        private const string XML_ATTRIBUTE_NOTEBOOK_MEDIA_ID = "mediaID";
        private const string XML_ATTRIBUTE_NOTEBOOK_DISPLAY_ORDER = "displayOrder";
        private const string XML_ATTRIBUTE_NOTEBOOK_FLAGS = "flags";

        /// <summary>
        /// Error format numbers passed to m_errFormatter. They follow the order in which
        /// FillFormatter adds its three messages.
        /// </summary>
        private const int EF_LOAD_NOTEBOOK_EX = 8;
        private const int EF_NO_NOTEBOOK_NODES = 9;
        private const int EF_SET_PROPERTIES_EX = 10;

        /// <summary>
        /// Stays null until GetNotebooks creates it or the Notebooks setter assigns it.
        /// </summary>
        private COCNotebookObjects m_notebookObjects = null;
        public COCNotebookObjects Notebooks
        {
            get
            {
                return this.GetNotebooks();
            }
            // Replaces the collection without clearing the old one.
            set
            {
                m_notebookObjects = value;
            }
        }

        public COCXmlNotebook()
        {
            // The base class uses m_strRootName as the name of the document's root element.
            m_strRootName = XML_ROOT_NAME_NOTEBOOK;
            this.Extension = COCXmlNotebook.GetExtension();
        }

        /// <summary>
        /// Returns a file-dialog filter made of description|pattern pairs. With bAllowAll true, a
        /// second "All Files" pair follows the notebook pair.
        /// </summary>
        public static string GetFilter(bool bAllowAll)
        {
            if (bAllowAll)
            {
                return "Notebooks (*.xml)|*.xml|All Files (*.*)|*.*";
            }
            else
            {
                return "Notebooks (*.xml)|*.xml";
            }
        }

        public static string GetExtension()
        {
            return COCXmlNotebook.NOTEBOOK_DEFAULT_FILE_EXTENSION;
        }

        public void Clear()
        {
            if (m_notebookObjects != null)
            {
                // Clears the collection before dropping it. After this, the next read of Notebooks
                // creates a new, empty collection.
                m_notebookObjects.Clear(true);
                m_notebookObjects = null;
            }
        }

        /// <summary>
        /// With bClear false, the notebook objects stay in memory after the file is closed, as Save
        /// does.
        /// </summary>
        public void Close(bool bClear)
        {
            base.Close();
            if (bClear)
            {
                this.Clear();
            }
        }

        public override bool Save()
        {
            XmlTextWriter xmlTextWriter = null;
            XmlNode xmlNode = null;
            byte[] abOldFile = null;

            // GetFileSpec is called first so that the FileSpec check below sees its result.
            this.GetFileSpec();
            if (this.FileSpec.Length == 0)
            {
                return false;
            }

            if (m_notebookObjects == null)
            {
                return false;
            }

            // The current file is read into memory and then deleted, so Open(true) starts a new
            // document. The copy is used to restore the file only if that Open fails. Both steps
            // ignore their own failures.
            if (System.IO.File.Exists(this.FileSpec))
            {
                try
                {
                    abOldFile = System.IO.File.ReadAllBytes(this.FileSpec);
                }
                catch
                {
                }
                try
                {
                    System.IO.File.Delete(this.FileSpec);
                }
                catch
                {
                }
            }

            try
            {
                if (!Open(true))
                {
                    if (abOldFile != null)
                    {
                        System.IO.File.WriteAllBytes(this.FileSpec, abOldFile);
                    }
                    return false;
                }
                // Checked a second time, after the file has already been deleted and reopened.
                if (m_notebookObjects == null)
                {
                    return false;
                }
                // Top-level objects go directly under the root. An object for which ToXmlNode
                // returns null is left out, together with its children.
                foreach (COCNotebookObject notebookObject in m_notebookObjects)
                {
                    if ((xmlNode = this.ToXmlNode(m_xmlDocument, notebookObject)) != null)
                    {
                        m_xmlRoot.AppendChild(xmlNode);
                    }
                }

                // A null encoding makes XmlTextWriter write UTF-8. Output is indented by four
                // spaces per level.
                if ((xmlTextWriter = new XmlTextWriter(this.FileSpec, null)) != null)
                {
                    xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
                    xmlTextWriter.Indentation = 4;
                    m_xmlDocument.Save(xmlTextWriter);
                    xmlTextWriter.Close();
                    this.Close(false);
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Handle(e, LogAspect.IO_Export, false,
                           "Save",
                           "C:\\Users\\Builder\\Projects\\OblaRo\\TelveDex\\Reporting\\Legacy\\OCXmlNotebook.cs", 142);
            }

            return false;
        }

        /// <summary>
        /// Fills the object from the element's attributes, then adds one child object for each
        /// child node when the object is not media. A child is added only if its own call succeeds,
        /// so children that fail are dropped while their parent is kept. Returns true once the
        /// parent's attributes are set, whatever happens to its children.
        /// </summary>
        public bool SetProperties(COCNotebookObject notebookObject, XmlNode xmlNode)
        {
            XPathNavigator xpNavigator = null;
            bool bRval = false;
            COCNotebookObject childNotebookObject = null;

            try
            {
                if ((xpNavigator = xmlNode.CreateNavigator()) != null)
                {
                    if (this.SetProperties(notebookObject, xpNavigator))
                    {
                        bRval = true;

                        // get child notebook objects
                        if (!notebookObject.IsMedia)
                        {
                            if (notebookObject.Children != null)
                            {
                                if (xmlNode.ChildNodes != null)
                                {
                                    foreach (XmlNode childNode in xmlNode.ChildNodes)
                                    {
                                        childNotebookObject = new COCNotebookObject();
                                        if (this.SetProperties(childNotebookObject, childNode))
                                        {
                                            notebookObject.Children.Add(childNotebookObject);
                                        }
                                    }
                                }
                            }
                        }

                    }
                }
            }

            catch (Exception e)
            {
                Log.Handle(e, LogAspect.IO_Export, false,
                           "SetProperties",
                           "C:\\Users\\Builder\\Projects\\OblaRo\\TelveDex\\Reporting\\Legacy\\OCXmlNotebook.cs", 192);
            }


            return bRval;
        }

        /// <summary>
        /// An attribute that is missing or empty leaves the matching property as it was. A
        /// displayOrder or flags value that is not an integer makes Convert.ToInt32 throw, and the
        /// method returns false. Properties set before that point keep their new values. For
        /// example, displayOrder="3" sets DisplayOrder to 3, while displayOrder="abc" returns false
        /// after MediaID and Name have been set.
        /// </summary>
        public bool SetProperties(COCNotebookObject notebookObject, XPathNavigator xpNavigator)
        {
            string str = "";

            try
            {

                // XPathNavigator.GetAttribute returns an empty string when the attribute is
                // absent, so the Length check covers both cases.
                str = xpNavigator.GetAttribute(XML_ATTRIBUTE_NOTEBOOK_MEDIA_ID, "");
                if (str != null && str.Length > 0)
                {
                    notebookObject.MediaID = str;
                }

                str = xpNavigator.GetAttribute(XML_ATTRIBUTE_NOTEBOOK_NAME, "");
                if (str != null && str.Length > 0)
                {
                    notebookObject.Name = str;
                }

                str = xpNavigator.GetAttribute(XML_ATTRIBUTE_NOTEBOOK_DISPLAY_ORDER, "");
                if (str != null && str.Length > 0)
                {
                    notebookObject.DisplayOrder = Convert.ToInt32(str);
                }

                str = xpNavigator.GetAttribute(XML_ATTRIBUTE_NOTEBOOK_FLAGS, "");
                if (str != null && str.Length > 0)
                {
                    notebookObject.Flags = Convert.ToInt32(str);
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Handle(e, LogAspect.IO_Export, false,
                           "SetProperties",
                           "C:\\Users\\Builder\\Projects\\OblaRo\\TelveDex\\Reporting\\Legacy\\OCXmlNotebook.cs", 232);
            }

            return false;
        }

        /// <summary>
        /// Loading always starts by clearing any objects held from before. A false return means the
        /// file could not be opened, held no notebook node list, or threw while being read. In the
        /// last two cases the file is also closed and the collection cleared.
        /// </summary>
        public bool Load(string strFileSpec, bool bCreate)
        {
            XmlNodeList notebookNodeList = null;
            COCNotebookObject notebookObject = null;
            bool bLoop = false;

            this.Clear();

            if (!this.Open(strFileSpec, bCreate))
            {
                return false;
            }

            try
            {
                // The loop body runs at most once, and break leaves it early. A break skips the
                // step that sets bLoop, so bLoop ends up true only when the body finishes or the
                // bCreate branch sets it. The check after the try uses bLoop as the success flag.
                for (; !bLoop; bLoop = true)
                {
                    // Only direct "notebook" children of the root are selected. Nested notebook
                    // elements are read by the recursion in SetProperties.
                    if ((notebookNodeList = m_xmlRoot.SelectNodes(XML_ELEMENT_NOTEBOOK)) == null)
                    {
                        if (bCreate)
                        {
                            bLoop = true;
                            break;
                        }
                        else
                        {
                            Log.Error(m_errFormatter.Message(
                                      COCXmlNotebook.EF_NO_NOTEBOOK_NODES,
                                      this.FileSpec), LogAspect.IO_Export, null,
                                      "Load", "C:\\Users\\Builder\\Projects\\OblaRo\\TelveDex\\Reporting\\Legacy\\OCXmlNotebook.cs", 272);
                            break;
                        }
                    }

                    foreach (XmlNode node in notebookNodeList)
                    {
                        notebookObject = new COCNotebookObject();
                        if (this.SetProperties(notebookObject, node))
                        {
                            // Notebooks is used here rather than the field, so the collection is
                            // created on the first add.
                            this.Notebooks.Add(notebookObject);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Handle(e, LogAspect.IO_Export, false,
                           "Load",
                           "C:\\Users\\Builder\\Projects\\OblaRo\\TelveDex\\Reporting\\Legacy\\OCXmlNotebook.cs", 298);
            }

            if (!bLoop)
            {
                this.Close(true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates the collection on first use, so this never returns null.
        /// </summary>
        public COCNotebookObjects GetNotebooks()
        {
            if (m_notebookObjects == null)
            {
                m_notebookObjects = new COCNotebookObjects();
            }
            return m_notebookObjects;
        }

        /// <summary>
        /// The base messages are added first and these three follow them. %1 in the second message
        /// is filled with the file spec that Load passes.
        /// </summary>
        protected override void FillFormatter()
        {
            ArrayList strings = null;

            base.FillFormatter();

            if (m_errFormatter != null)
            {
                strings = m_errFormatter.FormatStrings;
            }

            if (strings != null)
            {
                strings.Add(
                    "An exception was raised while attempting to load the XML notebook: filename = %1");

                strings.Add(
                    "%1 is not a valid XML notebook. It does not contain any valid notebook nodes.");

                strings.Add(
                    "An exception was raised while attempting to set the XML notebook properties");
            }
        }

        /// <summary>
        /// Builds one "notebook" element, together with its child elements, for the given object.
        /// Returns null if any attribute fails to be added, and the partly built element is then
        /// thrown away.
        /// </summary>
        public XmlNode ToXmlNode(XmlDocument xmlDocument, COCNotebookObject notebookObject)
        {
            XmlElement xmlElement = null;
            XmlNode childNode = null;
            bool bLoop = false;
            string str = "";

            str = COCXmlNotebook.XML_ELEMENT_NOTEBOOK;
            if ((xmlElement = xmlDocument.CreateElement(str)) != null)
            {
                // The loop runs once. A break on a failed attribute leaves bLoop false, which
                // makes the method return null.
                for (; !bLoop; bLoop = true)
                {
                    // A media object writes mediaID but not name, and any other object writes name
                    // but not mediaID. Both kinds write displayOrder and flags. Evaluation stops
                    // at the first attribute that fails.
                    if ((notebookObject.IsMedia &&
                         !this.AddAttribute(xmlElement, XML_ATTRIBUTE_NOTEBOOK_MEDIA_ID, notebookObject.MediaID)) ||
                        (!notebookObject.IsMedia &&
                         !this.AddAttribute(xmlElement, XML_ATTRIBUTE_NOTEBOOK_NAME, notebookObject.Name)) ||
                         !this.AddAttribute(xmlElement, XML_ATTRIBUTE_NOTEBOOK_DISPLAY_ORDER, notebookObject.DisplayOrder) ||
                         !this.AddAttribute(xmlElement, XML_ATTRIBUTE_NOTEBOOK_FLAGS, notebookObject.Flags))
                    {
                        break;
                    }

                    if (!notebookObject.IsMedia)
                    {
                        if (notebookObject.Children != null)
                        {
                            // A child whose element comes back null is skipped, and the parent
                            // element is still returned without it.
                            foreach (COCNotebookObject childNotebookObject in notebookObject.Children)
                            {
                                if ((childNode = this.ToXmlNode(xmlDocument, childNotebookObject)) != null)
                                {
                                    xmlElement.AppendChild(childNode);
                                }
                            }
                        }
                    }
                }
            }

            if (!bLoop)
            {
                return null;
            }

            return xmlElement;
        }
    }
}
