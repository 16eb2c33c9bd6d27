/*
 * Base for reports loaded from an XML file. The file name without its extension becomes both
 * ReportName and FilenameWithoutExtension.
 */
using System.IO;

namespace OblaRo.Reporting
{
    public abstract class LegacyReport : Report
    {
        protected LegacyReport(string xmlPath)
            : base(null)
        {
            ReportName = FilenameWithoutExtension = Path.GetFileNameWithoutExtension(xmlPath);
            XmlPath = xmlPath;
        }

        /// <summary>
        /// Disposing deletes the XML file, and an IOException from the delete is swallowed so
        /// disposal still completes.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed && disposing)
            {
                try
                {
                    File.Delete(XmlPath);
                }
                catch (IOException)
                {
                }
            }
        }

        public string XmlPath { get; }
    }
}
