using System;
using System.IO;
using System.Xml;

namespace OblaRo.Reporting
{
    /// <summary>
    /// Base of the legacy XML files (depositions, designations, notebooks, reports): the file
    /// path, the open document and its root element, named by <see cref="RootName"/>.
    /// </summary>
    public class COCXmlFile : COCXmlBase
    {
        // Error codes of this class; subclasses append theirs from 8 on (FillFormatter).
        protected const int EF_UNKNOWN = 0;
        protected const int EF_OPEN_FILE_EX = 1;
        protected const int EF_FILE_NOT_FOUND = 2;
        protected const int EF_NO_FILE_SPEC = 3;
        protected const int EF_WRONG_ROOT = 4;
        protected const int EF_SAVE_FILE_EX = 5;
        protected const int EF_NOT_OPEN = 6;
        protected const int EF_CREATE_FILE_EX = 7;

        protected XmlDocument m_xmlDocument;
        protected XmlElement m_xmlRoot;
        protected string m_strRootName = "";
        protected string m_strExtension = "";
        protected COCErrorFormatter m_errFormatter;

        private string m_strFileSpec = "";

        public COCXmlFile()
        {
        }

        /// <summary>
        /// The path of the file.
        /// </summary>
        public string FileSpec
        {
            get => m_strFileSpec;
            set => m_strFileSpec = value ?? "";
        }

        /// <summary>
        /// The extension (without its dot) given to a file path that has none.
        /// </summary>
        public string Extension
        {
            get => m_strExtension;
            set => m_strExtension = value ?? "";
        }

        /// <summary>
        /// The name of the document's root element.
        /// </summary>
        public string RootName => m_strRootName;

        public XmlDocument XmlDocument => m_xmlDocument;

        public XmlElement XmlRoot => m_xmlRoot;

        public void SetFileSpec(string strFileSpec)
        {
            FileSpec = strFileSpec;
        }

        /// <summary>
        /// The file path, given the default extension when it has none.
        /// </summary>
        public string GetFileSpec()
        {
            if (FileSpec.Length > 0 && Extension.Length > 0 && !Path.HasExtension(FileSpec))
            {
                FileSpec = Path.ChangeExtension(FileSpec, Extension);
            }

            return FileSpec;
        }

        public void Copy(COCXmlFile O)
        {
            base.Copy(O);
            FileSpec = O.FileSpec;
        }

        public bool Open(string strFileSpec, bool bCreate)
        {
            FileSpec = strFileSpec;
            return Open(bCreate);
        }

        /// <summary>
        /// Loads the file into a document whose root element must be <see cref="RootName"/>. A
        /// missing file fails unless <paramref name="bCreate"/> is set, which starts an empty
        /// document instead.
        /// </summary>
        public virtual bool Open(bool bCreate)
        {
            Close();

            try
            {
                if (GetFileSpec().Length == 0)
                {
                    Log.Error(m_errFormatter?.Message(EF_NO_FILE_SPEC) ?? "No file name.", LogAspect.IO_Export);
                    return false;
                }

                var document = new XmlDocument();
                if (File.Exists(FileSpec) && new FileInfo(FileSpec).Length > 0)
                {
                    var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                    using (var reader = XmlReader.Create(FileSpec, settings))
                    {
                        document.Load(reader);
                    }

                    if (document.DocumentElement == null || (m_strRootName.Length > 0 && document.DocumentElement.Name != m_strRootName))
                    {
                        Log.Error(m_errFormatter?.Message(EF_WRONG_ROOT, FileSpec, m_strRootName) ?? FileSpec, LogAspect.IO_Export);
                        return false;
                    }
                }
                else if (bCreate)
                {
                    document.AppendChild(document.CreateXmlDeclaration("1.0", "utf-8", null));
                    document.AppendChild(document.CreateElement(m_strRootName.Length > 0 ? m_strRootName : "root"));
                }
                else
                {
                    Log.Error(m_errFormatter?.Message(EF_FILE_NOT_FOUND, FileSpec) ?? FileSpec, LogAspect.IO_Export);
                    return false;
                }

                m_xmlDocument = document;
                m_xmlRoot = document.DocumentElement;
                return true;
            }
            catch (Exception e)
            {
                Log.Handle(e, LogAspect.IO_Export);
                Close();
                return false;
            }
        }

        /// <summary>
        /// Drops the open document; the file itself is written by <see cref="Save()"/>.
        /// </summary>
        public void Close()
        {
            m_xmlDocument = null;
            m_xmlRoot = null;
        }

        /// <summary>
        /// Writes this object as the only element under a new root into <see cref="FileSpec"/>.
        /// </summary>
        public virtual bool Save()
        {
            try
            {
                if (GetFileSpec().Length == 0)
                {
                    return false;
                }

                if (File.Exists(FileSpec))
                {
                    File.Delete(FileSpec);
                }

                if (!Open(true))
                {
                    return false;
                }

                var node = ToXmlNode(m_xmlDocument);
                if (node == null)
                {
                    return false;
                }

                m_xmlRoot.AppendChild(node);
                m_xmlDocument.Save(FileSpec);
                Close();
                return true;
            }
            catch (Exception e)
            {
                Log.Handle(e, LogAspect.IO_Export);
                return false;
            }
        }

        public bool Save(string strFileSpec)
        {
            FileSpec = strFileSpec;
            return Save();
        }

        /// <summary>
        /// Fills the messages of this class's error codes (0 to 7); subclasses add theirs after
        /// calling this.
        /// </summary>
        protected virtual void FillFormatter()
        {
            m_errFormatter ??= new COCErrorFormatter();
            var strings = m_errFormatter.FormatStrings;
            strings.Clear();
            strings.Add("Unknown error");
            strings.Add("Exception raised while opening the XML file: filename = %1");
            strings.Add("Unable to locate the file: filename = %1");
            strings.Add("No file name was given");
            strings.Add("%1 is not a valid XML file. Its root node is not %2.");
            strings.Add("Exception raised while saving the XML file: filename = %1");
            strings.Add("The XML file is not open: filename = %1");
            strings.Add("Unable to create the XML file: filename = %1");
        }
    }
}
