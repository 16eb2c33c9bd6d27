/*
 * Holds a transcript's report lines in insertion order, with typed wrappers over the base sorted
 * collection for adding, removing and indexing CRELine items. Find looks up a line by PGLN.
 * SetHighlighter marks a run of lines with one highlighter number, and ClearHighlighters resets
 * every line. ToXmlNode writes a Lines element with one child for each line that serialises.
 */
using System;
using System.Xml;

namespace OblaRo.Reporting
{
    public class CRELines : COCSortedCollection
    {
        public const string XML_ELEMENT_LINES = "Lines";

        public CRELines() : base()
        {
            // Sorting is off, so lines stay in the order they were added. SetHighlighter only
            // marks the intended range when that order is ascending PGLN.
            KeepSorted = false;
        }

        /// <summary>
        /// Returns the same object on success and null if the base Add throws, so callers test for
        /// null instead of catching.
        /// </summary>
        public CRELine Add(CRELine O)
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
        /// Any exception from the base Remove is swallowed.
        /// </summary>
        public void Remove(CRELine O)
        {
            try
            {
                base.Remove(O);
            }
            catch
            {
            }
        }

        public bool Contains(CRELine O)
        {
            return base.Contains(O);
        }

        /// <summary>
        /// The as cast yields null when the slot holds something other than a CRELine.
        /// </summary>
        public CRELine this[int index]
        {
            get
            {
                return GetAt(index) as CRELine;
            }
        }

        public int IndexOf(CRELine O)
        {
            return base.IndexOf(O);
        }

        /// <summary>
        /// Scans linearly and returns the first line with the given PGLN, or null when none
        /// matches. The cast throws if the collection holds an item that is not a CRELine.
        /// </summary>
        public CRELine Find(long lPGLN)
        {
            CRELine xmlLine = null;
            CRELine xmlSearch;

            foreach (object O in this)
            {
                xmlSearch = (CRELine)O;
                if (xmlSearch.PGLN == lPGLN)
                {
                    xmlLine = xmlSearch;
                    break;
                }
            }

            return xmlLine;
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
                strElementName = XML_ELEMENT_LINES;
            }

            if ((xmlElement = xmlDocument.CreateElement(strElementName)) != null)
            {
                // Runs once with no break inside, so a created element is always returned, even
                // when there are no lines.
                for (bSuccess = false; !bSuccess;)
                {
                    foreach (object O in this)
                    {
                        // Lines whose ToXmlNode returns null are skipped without notice.
                        if ((childNode = ((CRELine)O).ToXmlNode(xmlDocument)) != null)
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

        /// <summary>
        /// Skips lines below lFirstPGLN, then marks each following line until one exceeds
        /// lLastPGLN, so only one contiguous run is marked. Example: PGLNs 100, 101, 102 and 105
        /// with the range 101 to 102 mark 101 and 102 and stop at 105. Returns false only when no
        /// line reaches lFirstPGLN. It returns true even when the first such line is already past
        /// lLastPGLN and nothing is marked. Each line ignores highlighter numbers outside 1 to 8.
        /// </summary>
        public bool SetHighlighter(long lFirstPGLN, long lLastPGLN, long lHighlighter)
        {
            int iLineIndex = 0;
            bool bSuccess = false;

            while (iLineIndex < Count && !bSuccess)
            {
                if (this[iLineIndex].PGLN >= lFirstPGLN)
                {
                    while (iLineIndex < Count && this[iLineIndex].PGLN <= lLastPGLN)
                    {
                        this[iLineIndex].SetHighlighterFlag(lHighlighter, true);
                        ++iLineIndex;
                    }
                    // Stops the outer loop after the first run has been marked.
                    bSuccess = true;
                }
                else
                {
                    ++iLineIndex;
                }
            }

            return bSuccess;
        }

        /// <summary>
        /// Exceptions in the loop, such as one from an item that is not a CRELine, are swallowed.
        /// Lines before that point stay cleared and later lines are left as they were.
        /// </summary>
        public void ClearHighlighters()
        {
            try
            {
                foreach (object obj in this)
                {
                    ((CRELine)obj).ClearHighlighterFlags();
                }
            }
            catch
            {
            }
        }
    }
}
