/*
 * Holds one deposition (its ID, deponent name, date, lines per page, video list and transcript
 * lines) and moves it between XML files and memory. XPLoad reads a file through XPathDocument: it
 * fills the header fields from the deposition element, then GetVideos builds the video list and
 * GetTranscript gathers every line into one transcript. Open and Save use the base class's
 * XmlDocument instead: Save moves the old file to a backup, rebuilds the tree with ToXmlNode,
 * writes it, and restores the backup if the write fails. Search, the PGLN range helpers,
 * CreateDesignations and GetTranscript(COCXmlDesignation) all work on the loaded transcript and
 * video lists, so one of the loaders must run first.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Collections;


namespace OblaRo.Reporting
{
    public class COCXmlDeposition : COCXmlFile
    {
        /// <summary>
        /// Extension and default page length for deposition files; LinesPerPage falls back to the
        /// default whenever the stored value is zero or negative.
        /// </summary>
        public const string DEPOSITION_DEFAULT_FILE_EXTENSION = "xml";
        public const int DEPOSITION_DEFAULT_LINES_PER_PAGE = 25;
        /// <summary>
        /// Element and attribute names used both when reading (XPLoad, SetProperties) and when
        /// writing (ToXmlNode), so changing one changes the file format in both directions.
        /// </summary>
        public const string XML_ROOT_NAME_DEPOSITION = "oblaRo";
        public const string XML_ELEMENT_DEPOSITION = "deposition";
        public const string XML_ATTRIBUTE_DEPOSITION_ID = "mediaId";
        public const string XML_ATTRIBUTE_DEPOSITION_DEPONENT_LAST_NAME = "depoLastName";
        public const string XML_ATTRIBUTE_DEPOSITION_DEPONENT_FIRST_NAME = "depoFirstName";
        public const string XML_ATTRIBUTE_DEPOSITION_DATE = "date";
        public const string XML_ATTRIBUTE_DEPOSITION_LINES_PER_PAGE = "linesPerPage";
        /// <summary>
        /// Message codes passed to m_errFormatter.Message; FillFormatter appends nine format
        /// strings, the same count as these constants.
        /// </summary>
        private const int EF_OPEN_EX = 8;
        private const int EF_XPLOAD_EX = 9;
        private const int EF_GET_VIDEOS_EX = 10;
        private const int EF_GET_TRANSCRIPT_EX = 11;
        private const int EF_SET_PROPERTIES_EX = 12;
        private const int EF_SEARCH_EX = 13;
        private const int EF_DEPOSITION_NODE_MISSING = 14;
        private const int EF_CREATE_DESIGNATIONS_EX = 15;
        private const int EF_GET_DESG_TRANSCRIPT_EX = 16;

        /// <summary>
        /// Copied by Copy and exposed through Imported; nothing else in this class reads or sets
        /// it.
        /// </summary>
        protected bool m_bImported = false;

        /// <summary>
        /// Both collections are created here and never replaced, so the null checks elsewhere in
        /// the class always pass.
        /// </summary>
        protected COCXmlDepoVideos m_depoVideos = new COCXmlDepoVideos();
        protected COCXmlDepoLines m_depoLines = new COCXmlDepoLines();

        /// <summary>
        /// Header fields start empty rather than null, so code such as GetDeponentName can read
        /// Length without a null check.
        /// </summary>
        protected string m_strID = "";
        protected string m_strDeponentLastName = "";
        protected string m_strDeponentFirstName = "";
        protected string m_strDate = "";
        protected int m_iLinesPerPage = DEPOSITION_DEFAULT_LINES_PER_PAGE;

        /// <summary>
        /// Gives both collections a COCXmlComparer and turns KeepSorted off, so they are sorted
        /// only by the explicit Sort calls in the loaders.
        /// </summary>
        public COCXmlDeposition()
        {
            m_strRootName = XML_ROOT_NAME_DEPOSITION;
            m_strExtension = DEPOSITION_DEFAULT_FILE_EXTENSION;
            m_depoVideos.Comparer = new COCXmlComparer();
            m_depoVideos.KeepSorted = false;
            m_depoLines.Comparer = new COCXmlComparer();
            m_depoLines.KeepSorted = false;
            FillFormatter();
        }

        /// <summary>
        /// Sets up the collections and message formats as the default constructor does, then copies
        /// the fields of O when one is given.
        /// </summary>
        public COCXmlDeposition(COCXmlDeposition O)
        {
            m_depoVideos.Comparer = new COCXmlComparer();
            m_depoVideos.KeepSorted = false;
            m_depoLines.Comparer = new COCXmlComparer();
            m_depoLines.KeepSorted = false;
            FillFormatter();
            if (O != null)
            {
                Copy(O);
            }
        }

        /// <summary>
        /// Closes through the base class; with bClear true it also empties the video list and
        /// transcript lines, which is how Open discards a failed load.
        /// </summary>
        public void Close(bool bClear)
        {
            base.Close();
            if (bClear)
            {
                Clear();
            }
        }

        /// <summary>
        /// Copies the header fields and the root name and extension from O. The lists are always
        /// emptied first, then refilled with new COCXmlDepoVideo and COCXmlDepoLine copies, so
        /// later edits to one deposition do not reach the other's lists. Transcript lines are
        /// copied whenever bTranscript is true, whatever bVideos is.
        /// </summary>
        public void Copy(COCXmlDeposition O, bool bVideos, bool bTranscript)
        {
            base.Copy(O);
            ID = O.ID;
            DeponentLastName = O.DeponentLastName;
            DeponentFirstName = O.DeponentFirstName;
            Date = O.Date;
            LinesPerPage = O.LinesPerPage;
            m_strRootName = O.RootName;
            m_strExtension = O.Extension;
            m_bImported = O.m_bImported;
            m_depoVideos.Clear();
            if (bVideos && O.Videos != null)
            {
                foreach (COCXmlDepoVideo iV in O.Videos)
                {
                    m_depoVideos.Add(new COCXmlDepoVideo(iV));
                }
            }
            m_depoLines.Clear();
            if (bTranscript)
            {
                if (bVideos)
                {
                    if (O.Transcript != null)
                    {
                        foreach (COCXmlDepoLine iT in O.Transcript)
                        {
                            m_depoLines.Add(new COCXmlDepoLine(iT));
                        }
                    }
                }
                else if (O.Transcript != null)
                {
                    foreach (COCXmlDepoLine iT in O.Transcript)
                    {
                        m_depoLines.Add(new COCXmlDepoLine(iT));
                    }
                }
            }
        }

        /// <summary>
        /// Returns -1 for any argument, so depositions carry no sort order of their own.
        /// </summary>
        public override int Compare(COCXmlBase xmlBase, long lSortOn)
        {
            return -1;
        }

        /// <summary>
        /// Returns a filter string in the pipe-separated description|pattern form used by file
        /// dialogs; bAllowAll adds an "All Files" entry.
        /// </summary>
        public static string GetFilter(bool bAllowAll)
        {
            if (bAllowAll)
            {
                return ("Depositions (*.xml)|*.xml|All Files (*.*)|*.*");
            }
            return ("Depositions (*.xml)|*.xml");
        }
        
        /// <summary>
        /// Builds "Last, First", or "Last, F" when bFirstInitialOnly is set. With no first name
        /// only the last name is returned, and with neither name the result is empty. Example: last
        /// "Doe", first "Jane" gives "Doe, J" with the flag set.
        /// </summary>
        public string GetDeponentName(bool bFirstInitialOnly)
        {
            string strName = DeponentLastName;
            if (DeponentFirstName.Length > 0)
            {
                strName += ", ";
                if (bFirstInitialOnly)
                {
                    strName += DeponentFirstName[0];
                }
                else
                {
                    strName += DeponentFirstName;
                }
            }
            return (strName);
        }

        public string GetDeponentName()
        {
            return (GetDeponentName(false));
        }

        /// <summary>
        /// Splits on commas and spaces and drops empty tokens. The first token becomes the last
        /// name, the second the first name, and from the third on the first token that starts with
        /// a digit becomes the date, with '/' turned into '-'. Example: "Doe, Jane 1/2/3" yields
        /// tokens Doe, Jane, 1/2/3, so last = Doe, first = Jane, date = 1-2-3. A null or empty
        /// input changes nothing, and fields that no token reaches keep their old values.
        /// </summary>
        public void SetDeponentName(string strName)
        {
            char[] chaTokens = { ',', ' ' };
            ArrayList L = new ArrayList();
            string strToken = "";
            if (strName != null && strName.Length > 0)
            {
                foreach (string i in strName.Split(chaTokens))
                {
                    if ((strToken = i.Trim()).Length > 0)
                    {
                        L.Add(strToken);
                    }
                }
                if (L != null && L.Count > 0)
                {
                    m_strDeponentLastName = (string)L[0];
                    if (L.Count > 1)
                    {
                        m_strDeponentFirstName = (string)L[1];
                        for (int i = 2; i < L.Count; i++)
                        {
                            // Tokens are non-empty after the filter above, so indexing [0] cannot
                            // run past the end.
                            if (Char.IsDigit(((string)L[i])[0]))
                            {
                                m_strDate = (string)L[i];
                                m_strDate = m_strDate.Replace('/', '-');
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With both names present, returns the two uppercased initials, first name first: "Ann"
        /// and "Lee" give "AL". With only one name present, the whole name is returned, not
        /// uppercased.
        /// </summary>
        public string GetDeponentInitials()
        {
            string strInitials = "";
            if (DeponentFirstName.Length > 0)
            {
                if (DeponentLastName.Length > 0)
                {
                    strInitials = String.Format("{0}{1}", DeponentFirstName[0], DeponentLastName[0]).ToUpper();
                }
                else
                {
                    strInitials = DeponentFirstName;
                }
            }
            else
            {
                strInitials = DeponentLastName;
            }
            return (strInitials);
        }

        /// <summary>
        /// If no name is set but a file path is known, the name (and maybe the date) is parsed from
        /// the file name. This changes the deponent fields as a side effect. The date is then
        /// appended with '/' turned into '-'. Example: file "Doe, Jane.xml" with Date "1/2/3" gives
        /// "Doe, Jane 1-2-3". On an exception the plain deponent name is returned.
        /// </summary>
        public string GetCaseName()
        {
            string strCaseName = "";
            try
            {
                if (GetDeponentName().Length == 0 && FileSpec.Length > 0)
                {
                    SetDeponentName(Path.GetFileNameWithoutExtension(FileSpec));
                }
                strCaseName = GetDeponentName();
                if (strCaseName.Length > 0 && Date.Length > 0)
                {
                    strCaseName += " " + Date.Replace('/', '-');
                }
            }
            catch
            {
                strCaseName = GetDeponentName();
            }
            return (strCaseName);
        }

        /// <summary>
        /// Adds to searchResults every transcript line whose text contains strSearchFor and returns
        /// how many were added. A null or empty search string finds nothing, but searchResults is
        /// still cleared when bClear is set. The line objects themselves are added, not copies.
        /// </summary>
        public int Search(COCXmlDepoLines searchResults, string strSearchFor, bool bCaseSensitive, bool bClear)
        {
            int iNumFound = 0;
            int iLeft = 0;
            string strCheck = "";
            bool bFound = false;
            if (strSearchFor != null)
            {
                iLeft = strSearchFor.Length;
            }
            if (bClear)
            {
                searchResults.Clear();
            }
            if (m_depoLines != null && m_depoLines.Count > 0 && iLeft > 0)
            {
                try
                {
                    // For a case-insensitive search, both sides are lowered, the search string
                    // once before the loop and each line's text inside it.
                    if (!bCaseSensitive)
                    {
                        strCheck = strSearchFor.ToLower();
                    }
                    foreach (COCXmlDepoLine iV in m_depoLines)
                    {
                        // A line shorter than the search string cannot contain it, so the Contains
                        // call is skipped for such lines.
                        if (iV.Text.Length >= iLeft)
                        {
                            if (bCaseSensitive)
                            {
                                bFound = iV.Text.Contains(strSearchFor);
                            }
                            else
                            {
                                bFound = iV.Text.ToLower().Contains(strCheck);
                            }
                            if (bFound)
                            {
                                searchResults.Add(iV);
                                iNumFound++;
                                bFound = false;
                            }
                        }
                    }
                }
                catch (Exception iEx)
                {
                    Log.Handle(iEx, LogAspect.IO_Export);
                }
            }
            return (iNumFound);
        }

        public int Search(COCXmlDepoLines searchResults, string strSearchFor, bool bCaseSensitive)
        {
            return (Search(searchResults, strSearchFor, bCaseSensitive, true));
        }

        public int Search(COCXmlDepoLines searchResults, string strSearchFor)
        {
            return (Search(searchResults, strSearchFor, false, true));
        }

        /// <summary>
        /// Collects into a fresh list, so there is nothing to clear and bClear is passed as false.
        /// </summary>
        public COCXmlDepoLines Search(string strSearchFor, bool bCaseSensitive)
        {
            COCXmlDepoLines L = new COCXmlDepoLines();
            Search(L, strSearchFor, bCaseSensitive, false);
            return (L);
        }

        public COCXmlDepoLines Search(string strSearchFor)
        {
            return (Search(strSearchFor, false));
        }

        /// <summary>
        /// Empties only the two lists; the header fields (ID, names, date, lines per page) are left
        /// as they are.
        /// </summary>
        public void Clear()
        {
            if (m_depoLines != null)
            {
                m_depoLines.Clear();
            }
            if (m_depoVideos != null)
            {
                m_depoVideos.Clear();
            }
        }

        /// <summary>
        /// The while loop runs at most once and uses break as an early exit. A missing deposition
        /// element is accepted when bCreate is set (an empty document being created) and logged as
        /// an error otherwise. On any failure the file is closed and the lists are cleared before
        /// false is returned.
        /// </summary>
        public override bool Open(bool bCreate)
        {
            XmlNode xmlNode = null;
            bool bSuccess = false;
            if (!base.Open(bCreate))
            {
                return false;
            }
            try
            {
                while (!bSuccess)
                {
                    if ((xmlNode = m_xmlRoot.SelectSingleNode(XML_ELEMENT_DEPOSITION)) == null)
                    {
                        if (bCreate)
                        {
                            bSuccess = true;
                            break;
                        }
                        else
                        {
                            Log.Error(m_errFormatter.Message(EF_DEPOSITION_NODE_MISSING, FileSpec), LogAspect.IO_Export);
                            break;
                        }
                    }
                    else
                    {
                        if (!SetProperties(xmlNode))
                        {
                            break;
                        }
                    }
                    bSuccess = true;
                }
            }
            catch (Exception iEx)
            {
                Log.Handle(iEx, LogAspect.IO_Export);
            }
            if (!bSuccess)
            {
                Close(true);
            }
            return (bSuccess);
        }

        /// <summary>
        /// The existing file is first renamed to a .xml_bak backup, deleting any earlier backup.
        /// Then Open(true) starts the document, the whole deposition is serialised under the root
        /// with indented output, and the file is written. After a successful write the backup is
        /// deleted and strBackup is reset, which tells the final block not to restore it.
        /// </summary>
        public override bool Save()
        {
            XmlTextWriter xmlWriter = null;
            string strBackup = "";
            XmlNode xmlNode = null;
            bool bSuccess = false;
            try
            {
                while (!bSuccess)
                {
                    if (GetFileSpec().Length == 0)
                    {
                        break;
                    }
                    // If renaming the old file fails, strBackup is emptied, so the closing restore
                    // step has nothing to move back.
                    if (File.Exists(FileSpec))
                    {
                        strBackup = Path.ChangeExtension(FileSpec, "xml_bak");
                        try
                        {
                            if (File.Exists(strBackup))
                            {
                                File.Delete(strBackup);
                            }
                            File.Move(FileSpec, strBackup);
                        }
                        catch
                        {
                            strBackup = "";
                        }
                    }
                    // Open(true) accepts a document without a deposition element, and ToXmlNode
                    // then appends a freshly built one.
                    if (!Open(true) || m_xmlDocument == null || m_xmlRoot == null)
                    {
                        break;
                    }
                    if ((xmlNode = ToXmlNode(m_xmlDocument)) == null)
                    {
                        break;
                    }
                    m_xmlRoot.AppendChild(xmlNode);
                    if ((xmlWriter = new XmlTextWriter(FileSpec, null)) == null)
                    {
                        break;
                    }
                    xmlWriter.Formatting = Formatting.Indented;
                    xmlWriter.Indentation = 4;
                    m_xmlDocument.Save(xmlWriter);
                    xmlWriter.Close();
                    Close(false);
                    if (strBackup.Length > 0)
                    {
                        try
                        {
                            File.Delete(strBackup);
                            strBackup = "";
                        }
                        catch
                        {
                        }
                    }
                    bSuccess = true;
                }
            }
            catch (Exception iEx)
            {
                Log.Handle(iEx, LogAspect.IO_Export);
            }
            // When strBackup is still non-empty here, the freshly written file (if any) is deleted
            // and the backup is moved back to the original path. Errors during this step are
            // ignored.
            if (strBackup.Length > 0)
            {
                try
                {
                    if (File.Exists(FileSpec))
                    {
                        File.Delete(FileSpec);
                    }
                    File.Move(strBackup, FileSpec);
                }
                catch
                {
                }
            }
            return (bSuccess);
        }

        /// <summary>
        /// Replaces the video list with the video elements under strDepoXPath, or under
        /// oblaRo/deposition when the path is empty. Elements that SetProperties rejects are
        /// skipped. With bTranscript set, each video loads its own lines, but m_depoLines is not
        /// touched here; XPLoad fills it afterwards through GetTranscript.
        /// </summary>
        public bool GetVideos(XPathDocument xpDocument, string strDepoXPath, bool bTranscript)
        {
            XPathNavigator xpNavigator = null;
            XPathNodeIterator xpIterator = null;
            COCXmlDepoVideo xmlDepoVideo = null;
            string strXPath = "";
            bool bSuccess = false;
            try
            {
                m_depoVideos.Clear();
                if (strDepoXPath != null && strDepoXPath.Length > 0)
                {
                    strXPath = String.Format("{0}/{1}", strDepoXPath, COCXmlDepoVideo.XML_ELEMENT_DEPO_VIDEO);
                }
                else
                {
                    strXPath = String.Format("{0}/{1}/{2}", XML_ROOT_NAME_DEPOSITION, XML_ELEMENT_DEPOSITION, COCXmlDepoVideo.XML_ELEMENT_DEPO_VIDEO);
                }
                if ((xpNavigator = xpDocument.CreateNavigator()) == null)
                {
                    return (false);
                }
                if ((xpIterator = xpNavigator.Select(strXPath)) == null)
                {
                    return (false);
                }
                while (xpIterator.MoveNext())
                {
                    xmlDepoVideo = new COCXmlDepoVideo();
                    if (!xmlDepoVideo.SetProperties(xpIterator.Current))
                    {
                        continue;
                    }
                    m_depoVideos.Add(xmlDepoVideo);
                    if (bTranscript)
                    {
                        xmlDepoVideo.GetTranscript(xpDocument, strDepoXPath);
                    }
                }
                m_depoVideos.Sort(true);
                bSuccess = true;
            }
            catch (Exception iEx)
            {
                Log.Handle(iEx, LogAspect.IO_Export);
            }
            return (bSuccess);
        }

        /// <summary>
        /// Reads videos from an iterator the caller has already positioned. With bTranscript set,
        /// each video's line elements are read from below its own node, and those same line objects
        /// are also added to m_depoLines. Both lists are then sorted.
        /// </summary>
        public bool GetVideos(XPathNodeIterator xpIterator, bool bTranscript)
        {
            XPathNodeIterator xpIt = null;
            COCXmlDepoVideo xmlDepoVideo = null;
            bool bSuccess = false;
            try
            {
                m_depoVideos.Clear();
                if (bTranscript)
                {
                    m_depoLines.Clear();
                }
                while (xpIterator.MoveNext())
                {
                    xmlDepoVideo = new COCXmlDepoVideo();
                    if (!xmlDepoVideo.SetProperties(xpIterator.Current))
                    {
                        continue;
                    }
                    m_depoVideos.Add(xmlDepoVideo);
                    if (bTranscript)
                    {
                        if ((xpIt = xpIterator.Current.Select(COCXmlDepoLine.XML_ELEMENT_DEPO_LINE)) != null)
                        {
                            xmlDepoVideo.GetTranscript(xpIt);
                        }
                        foreach (COCXmlDepoLine iL in xmlDepoVideo.Transcript)
                        {
                            m_depoLines.Add(iL);
                        }
                    }
                }
                m_depoVideos.Sort(true);
                if (bTranscript)
                {
                    m_depoLines.Sort(true);
                }
                bSuccess = true;
            }
            catch (Exception iEx)
            {
                Log.Handle(iEx, LogAspect.IO_Export);
            }
            return (bSuccess);
        }

        /// <summary>
        /// With videos loaded, the transcript is built from each video's lines, and a video whose
        /// list is empty is asked to load it from the document first. Without videos, the line
        /// elements are selected directly at &lt;deposition path&gt;/&lt;video element&gt;/&lt;line
        /// element&gt;. Either way the combined list is sorted once at the end.
        /// </summary>
        public bool GetTranscript(XPathDocument xpDocument, string strDepoXPath)
        {
            XPathNavigator xpNavigator = null;
            XPathNodeIterator xpIterator = null;
            COCXmlDepoLine xmlDepoLine = null;
            string strXPath = "";
            bool bSuccess = false;
            try
            {
                m_depoLines.Clear();
                if (m_depoVideos != null && m_depoVideos.Count > 0)
                {
                    foreach (COCXmlDepoVideo iV in m_depoVideos)
                    {
                        if (iV.Transcript == null || iV.Transcript.Count == 0)
                        {
                            iV.GetTranscript(xpDocument, strDepoXPath);
                        }
                        if (iV.Transcript != null && iV.Transcript.Count > 0)
                        {
                            foreach (COCXmlDepoLine iL in iV.Transcript)
                            {
                                m_depoLines.Add(iL);
                            }
                        }
                    }
                }
                else
                {
                    if (strDepoXPath != null && strDepoXPath.Length > 0)
                    {
                        strXPath = String.Format("{0}/{1}/{2}", strDepoXPath, COCXmlDepoVideo.XML_ELEMENT_DEPO_VIDEO, COCXmlDepoLine.XML_ELEMENT_DEPO_LINE);
                    }
                    else
                    {
                        strXPath = String.Format("{0}/{1}/{2}/{3}", XML_ROOT_NAME_DEPOSITION, XML_ELEMENT_DEPOSITION, COCXmlDepoVideo.XML_ELEMENT_DEPO_VIDEO, COCXmlDepoLine.XML_ELEMENT_DEPO_LINE);
                    }
                    if ((xpNavigator = xpDocument.CreateNavigator()) == null)
                    {
                        return (false);
                    }
                    if ((xpIterator = xpNavigator.Select(strXPath)) == null)
                    {
                        return (false);
                    }
                    while (xpIterator.MoveNext())
                    {
                        xmlDepoLine = new COCXmlDepoLine();
                        if (xmlDepoLine.SetProperties(xpIterator.Current))
                        {
                            m_depoLines.Add(xmlDepoLine);
                        }
                    }
                }
                m_depoLines.Sort();
                bSuccess = true;
            }
            catch (Exception iEx)
            {
                Log.Handle(iEx, LogAspect.IO_Export);
            }
            return (bSuccess);
        }

        /// <summary>
        /// Replaces the transcript with the lines the iterator yields; lines rejected by
        /// SetProperties are dropped, and the result is sorted.
        /// </summary>
        public bool GetTranscript(XPathNodeIterator xpIterator)
        {
            COCXmlDepoLine xmlDepoLine = null;
            bool bSuccess = false;
            try
            {
                m_depoLines.Clear();
                while (xpIterator.MoveNext())
                {
                    xmlDepoLine = new COCXmlDepoLine();
                    if (xmlDepoLine.SetProperties(xpIterator.Current))
                    {
                        m_depoLines.Add(xmlDepoLine);
                    }
                }
                m_depoLines.Sort();
                bSuccess = true;
            }
            catch (Exception iEx)
            {
                Log.Handle(iEx, LogAspect.IO_Export);
            }
            return (bSuccess);
        }

        /// <summary>
        /// Smallest FirstPGLN over all videos, or -1 when there are none. Example: videos starting
        /// at 500 and 200 give 200.
        /// </summary>
        public long GetFirstPGLN()
        {
            long lFirstPGLN = -1;
            if (m_depoVideos != null && m_depoVideos.Count > 0)
            {
                lFirstPGLN = m_depoVideos[0].FirstPGLN;
                for (int i = 1; i < m_depoVideos.Count; i++)
                {
                    if (m_depoVideos[i].FirstPGLN < lFirstPGLN)
                    {
                        lFirstPGLN = m_depoVideos[i].FirstPGLN;
                    }
                }
            }
            return (lFirstPGLN);
        }

        /// <summary>
        /// Largest LastPGLN over all videos, or -1 when there are none.
        /// </summary>
        public long GetLastPGLN()
        {
            long lLastPGLN = -1;
            if (m_depoVideos != null && m_depoVideos.Count > 0)
            {
                lLastPGLN = m_depoVideos[0].LastPGLN;
                for (int i = 1; i < m_depoVideos.Count; i++)
                {
                    if (m_depoVideos[i].LastPGLN > lLastPGLN)
                    {
                        lLastPGLN = m_depoVideos[i].LastPGLN;
                    }
                }
            }
            return (lLastPGLN);
        }

        /// <summary>
        /// Computes the minimum first and maximum last PGLN in one pass and returns true. With no
        /// videos it returns false and leaves both ref arguments unchanged, so callers should
        /// initialise them.
        /// </summary>
        public bool GetPGLNRange(ref long rlFirstPGLN, ref long rlLastPGLN)
        {
            bool bSuccess = false;
            try
            {
                if (m_depoVideos != null && m_depoVideos.Count > 0)
                {
                    rlFirstPGLN = m_depoVideos[0].FirstPGLN;
                    rlLastPGLN = m_depoVideos[0].LastPGLN;
                    for (int i = 1; i < m_depoVideos.Count; i++)
                    {
                        if (m_depoVideos[i].FirstPGLN < rlFirstPGLN)
                        {
                            rlFirstPGLN = m_depoVideos[i].FirstPGLN;
                        }
                        if (m_depoVideos[i].LastPGLN > rlLastPGLN)
                        {
                            rlLastPGLN = m_depoVideos[i].LastPGLN;
                        }
                    }
                    bSuccess = true;
                }
            }
            catch
            {
            }
            return (bSuccess);
        }

        /// <summary>
        /// Returns the first video whose ID equals strID exactly (case-sensitive), or null.
        /// </summary>
        public COCXmlDepoVideo GetVideo(string strID)
        {
            if (m_depoVideos != null && m_depoVideos.Count > 0)
            {
                for (int i = 0; i < m_depoVideos.Count; i++)
                {
                    if (m_depoVideos[i].ID == strID)
                    {
                        return (m_depoVideos[i]);
                    }
                }
            }
            return (null);
        }

        /// <summary>
        /// Only the first matching deposition element is read; its SetProperties result is not
        /// checked. Videos are loaded before the transcript so that GetTranscript can reuse each
        /// video's lines. The outcome of those two calls does not change the return value, which is
        /// true once the deposition element was found.
        /// </summary>
        public bool XPLoad(XPathDocument xpDocument, string strParentPath, bool bVideos, bool bTranscript)
        {
            XPathNavigator xpNavigator = null;
            XPathNodeIterator xpIterator = null;
            string strXPath = "";
            bool bSuccess = false;
            try
            {
                while (!bSuccess)
                {
                    if (xpDocument == null)
                    {
                        break;
                    }
                    if (strParentPath == null || strParentPath.Length == 0)
                    {
                        strXPath = String.Format("{0}/{1}", XML_ROOT_NAME_DEPOSITION, XML_ELEMENT_DEPOSITION);
                    }
                    else
                    {
                        strXPath = String.Format("{0}/{1}", strParentPath, XML_ELEMENT_DEPOSITION);
                    }
                    if ((xpNavigator = xpDocument.CreateNavigator()) == null)
                    {
                        break;
                    }
                    if ((xpIterator = xpNavigator.Select(strXPath)) == null)
                    {
                        break;
                    }
                    if (xpIterator.Count <= 0)
                    {
                        Log.Error(m_errFormatter.Message(EF_DEPOSITION_NODE_MISSING, FileSpec), LogAspect.IO_Export);
                        break;
                    }
                    xpIterator.MoveNext();
                    SetProperties(xpIterator.Current);
                    if (bVideos)
                    {
                        GetVideos(xpDocument, strXPath, bTranscript);
                    }
                    if (bTranscript)
                    {
                        GetTranscript(xpDocument, strXPath);
                    }
                    bSuccess = true;
                }
            }
            catch (Exception iEx)
            {
                Log.Handle(iEx, LogAspect.IO_Export);
            }
            return (bSuccess);
        }

        /// <summary>
        /// Parses the file with DTD processing prohibited and no XML resolver, so a file containing
        /// a DTD fails to load and its exception is logged. The file path is recorded before the
        /// document-level XPLoad runs, so messages logged there name the file. A missing file is
        /// logged with message code 2.
        /// </summary>
        public bool XPLoad(string strFileSpec, string strParentPath, bool bVideos, bool bTranscript)
        {
            XPathDocument xpDocument = null;
            bool bSuccess = false;
            try
            {
                if (File.Exists(strFileSpec))
                {
                    XmlReaderSettings xmlSettings = new XmlReaderSettings();
                    xmlSettings.DtdProcessing = DtdProcessing.Prohibit;
                    xmlSettings.XmlResolver = null;
                    using (XmlReader xmlReader = XmlReader.Create(strFileSpec, xmlSettings))
                    {
                        xpDocument = new XPathDocument(xmlReader);
                    }
                    base.SetFileSpec(strFileSpec);
                    bSuccess = XPLoad(xpDocument, strParentPath, bVideos, bTranscript);
                }
                else
                {
                    Log.Error(m_errFormatter.Message(2, strFileSpec), LogAspect.IO_Export);
                }
            }
            catch (Exception iEx)
            {
                Log.Handle(iEx, LogAspect.IO_Export);
            }
            return (bSuccess);
        }

        public bool XPLoad(string strFileSpec, bool bVideos, bool bTranscript)
        {
            return (XPLoad(strFileSpec, "", bVideos, bTranscript));
        }

        public bool XPLoad(string strFileSpec, string strParentPath)
        {
            return (XPLoad(strFileSpec, strParentPath, true, true));
        }

        public bool XPLoad(string strFileSpec)
        {
            return (XPLoad(strFileSpec, ""));
        }

        /// <summary>
        /// Builds the deposition element, named strName or "deposition" when strName is empty, with
        /// its five attributes, then appends each video's own node. Any failed attribute makes the
        /// method return null. LinesPerPage is written through its getter, so a stored zero is
        /// saved as 25. m_depoLines is not serialised here.
        /// </summary>
        public override XmlNode ToXmlNode(XmlDocument xmlDocument, string strName)
        {
            XmlElement xmlElement = null;
            XmlNode xmlNode = null;
            bool bSuccess = false;
            string strNodeName = "";
            if (strName != null && strName.Length > 0)
            {
                strNodeName = strName;
            }
            else
            {
                strNodeName = XML_ELEMENT_DEPOSITION;
            }
            while (!bSuccess)
            {
                if ((xmlElement = xmlDocument.CreateElement(strNodeName)) == null)
                {
                    break;
                }
                if (!AddAttribute(xmlElement, XML_ATTRIBUTE_DEPOSITION_ID, ID))
                {
                    break;
                }
                if (!AddAttribute(xmlElement, XML_ATTRIBUTE_DEPOSITION_DEPONENT_LAST_NAME, DeponentLastName))
                {
                    break;
                }
                if (!AddAttribute(xmlElement, XML_ATTRIBUTE_DEPOSITION_DEPONENT_FIRST_NAME, DeponentFirstName))
                {
                    break;
                }
                if (!AddAttribute(xmlElement, XML_ATTRIBUTE_DEPOSITION_DATE, Date))
                {
                    break;
                }
                if (!AddAttribute(xmlElement, XML_ATTRIBUTE_DEPOSITION_LINES_PER_PAGE, LinesPerPage))
                {
                    break;
                }
                if (Videos != null && Videos.Count > 0)
                {
                    foreach (COCXmlDepoVideo iV in Videos)
                    {
                        if ((xmlNode = iV.ToXmlNode(xmlDocument)) != null)
                        {
                            xmlElement.AppendChild(xmlNode);
                        }
                    }
                }
                bSuccess = true;
            }
            if (!bSuccess)
            {
                return (null);
            }
            return (xmlElement);
        }

        /// <summary>
        /// Copies transcript lines from lStartPL through the first line whose PGLN is at least
        /// lStopPL into xmlCreated, one designation per video. The scan relies on m_depoLines being
        /// ordered by ascending PGLN, and it returns false when the transcript is empty or lStartPL
        /// lies beyond its last line.
        /// </summary>
        public bool CreateDesignations(COCXmlDesignations xmlCreated, long lStartPL, long lStopPL, int iHighlighter)
        {
            COCXmlDesignation xmlDesignation = null;
            COCXmlDepoLine xmlDepoLine = null;
            int iStartIndex = -1;
            bool bKeepLooping = true;
            bool bNewDesignation = true;
            bool bSuccess = false;
            try
            {
                if (m_depoLines != null && m_depoLines.Count > 0)
                {
                    // Finds the start line. An exact PGLN match is used as is; otherwise the line
                    // just before the first larger PGLN is used, so a start between two lines
                    // includes the earlier one. Example: PGLNs 100, 102, 105 with lStartPL 103
                    // stop at 105 and step back to 102. If the very first line is already larger,
                    // the scan starts at index 0.
                    for (iStartIndex = 0; iStartIndex < m_depoLines.Count; iStartIndex++)
                    {
                        if (m_depoLines[iStartIndex].PGLN == lStartPL)
                        {
                            break;
                        }
                        if (m_depoLines[iStartIndex].PGLN > lStartPL)
                        {
                            if (iStartIndex <= 0)
                            {
                                break;
                            }
                            iStartIndex--;
                            break;
                        }
                    }
                }
                if (iStartIndex >= 0 && iStartIndex < m_depoLines.Count)
                {
                    for (; iStartIndex < m_depoLines.Count && bKeepLooping != false; iStartIndex++)
                    {
                        if (m_depoLines[iStartIndex].PGLN >= lStopPL)
                        {
                            bKeepLooping = false;
                        }
                        // A new designation is looked up whenever the VideoID changes (compared
                        // case-insensitively). An existing designation for that video in
                        // xmlCreated is reused; otherwise a new one is created with this
                        // deposition's ID and the given highlighter.
                        if (xmlDesignation == null)
                        {
                            bNewDesignation = true;
                        }
                        else if (String.Compare(xmlDesignation.VideoID, m_depoLines[iStartIndex].VideoID, true) != 0)
                        {
                            bNewDesignation = true;
                        }
                        else
                        {
                            bNewDesignation = false;
                        }
                        if (bNewDesignation)
                        {
                            if ((xmlDesignation = xmlCreated.SearchForVideoID(m_depoLines[iStartIndex].VideoID)) == null)
                            {
                                xmlDesignation = new COCXmlDesignation();
                                xmlDesignation.VideoID = m_depoLines[iStartIndex].VideoID;
                                xmlDesignation.Highlighter = iHighlighter;
                                xmlDesignation.MediaID = ID;
                                xmlCreated.Add(xmlDesignation);
                            }
                        }
                        xmlDepoLine = new COCXmlDepoLine(m_depoLines[iStartIndex]);
                        xmlDesignation.Transcript.Add(xmlDepoLine);
                    }
                    // Every designation in xmlCreated gets the flags and recomputed extents and
                    // name, including any that were already in the list before this call.
                    foreach (COCXmlDesignation iD in xmlCreated)
                    {
                        iD.HasText = true;
                        iD.ScrollText = true;
                        iD.NoScene = false;
                        iD.SetExtents();
                        iD.SetNameFromExtents(this);
                    }
                    bSuccess = true;
                }
            }
            catch (Exception iEx)
            {
                Log.Handle(iEx, LogAspect.IO_Export);
            }
            return (bSuccess);
        }

        /// <summary>
        /// Fills a designation's transcript from its FirstPGLN to LastPGLN, choosing the start and
        /// inclusive end line exactly as CreateDesignations does. Lines are appended as copies,
        /// without first clearing the designation's existing transcript.
        /// </summary>
        public bool GetTranscript(COCXmlDesignation xmlDesignation)
        {
            COCXmlDepoLine xmlDepoLine = null;
            bool bKeepLooping = true;
            bool bSuccess = false;
            int iStartIndex = -1;
            try
            {
                if (m_depoLines != null && m_depoLines.Count > 0)
                {
                    for (iStartIndex = 0; iStartIndex < m_depoLines.Count; iStartIndex++)
                    {
                        if (m_depoLines[iStartIndex].PGLN == xmlDesignation.FirstPGLN)
                        {
                            break;
                        }
                        if (m_depoLines[iStartIndex].PGLN > xmlDesignation.FirstPGLN)
                        {
                            if (iStartIndex <= 0)
                            {
                                break;
                            }
                            iStartIndex--;
                            break;
                        }
                    }
                }
                if (iStartIndex >= 0 && iStartIndex < m_depoLines.Count)
                {
                    for (; iStartIndex < m_depoLines.Count && bKeepLooping != false; iStartIndex++)
                    {
                        if (m_depoLines[iStartIndex].PGLN >= xmlDesignation.LastPGLN)
                        {
                            bKeepLooping = false;
                        }
                        xmlDepoLine = new COCXmlDepoLine(m_depoLines[iStartIndex]);
                        xmlDesignation.Transcript.Add(xmlDepoLine);
                    }
                    bSuccess = true;
                }
            }
            catch (Exception iEx)
            {
                Log.Handle(iEx, LogAspect.IO_Export);
            }
            return (bSuccess);
        }
        
        /// <summary>
        /// Only non-empty attributes overwrite fields, so missing ones keep the current values. A
        /// non-numeric linesPerPage makes Convert.ToInt32 throw; the exception is logged and false
        /// is returned, with the fields read before it already changed. If both name attributes are
        /// empty, a "name" attribute is parsed with SetDeponentName instead, which can also set the
        /// date.
        /// </summary>
        public bool SetProperties(XPathNavigator xpNavigator)
        {
            string strValue = "";
            if (xpNavigator == null)
            {
                return (false);
            }
            try
            {
                strValue = xpNavigator.GetAttribute(XML_ATTRIBUTE_DEPOSITION_ID, "");
                if (strValue != null && strValue.Length > 0)
                {
                    m_strID = strValue;
                }
                strValue = xpNavigator.GetAttribute(XML_ATTRIBUTE_DEPOSITION_DEPONENT_LAST_NAME, "");
                if (strValue != null && strValue.Length > 0)
                {
                    m_strDeponentLastName = strValue;
                }
                strValue = xpNavigator.GetAttribute(XML_ATTRIBUTE_DEPOSITION_DEPONENT_FIRST_NAME, "");
                if (strValue != null && strValue.Length > 0)
                {
                    m_strDeponentFirstName = strValue;
                }
                strValue = xpNavigator.GetAttribute(XML_ATTRIBUTE_DEPOSITION_DATE, "");
                if (strValue != null && strValue.Length > 0)
                {
                    m_strDate = strValue;
                }
                strValue = xpNavigator.GetAttribute(XML_ATTRIBUTE_DEPOSITION_LINES_PER_PAGE, "");
                if (strValue != null && strValue.Length > 0)
                {
                    m_iLinesPerPage = Convert.ToInt32(strValue);
                }
                if (m_strDeponentLastName.Length == 0 && m_strDeponentFirstName.Length == 0)
                {
                    strValue = xpNavigator.GetAttribute("name", "");
                    if (strValue != null && strValue.Length > 0)
                    {
                        SetDeponentName(strValue);
                    }
                }
                return (true);
            }
            catch (Exception iEx)
            {
                Log.Handle(iEx, LogAspect.IO_Export);
                return (false);
            }
        }

        /// <summary>
        /// Wraps an XmlNode in a navigator so that both Open and XPLoad share one attribute reader.
        /// </summary>
        public bool SetProperties(XmlNode xmlNode)
        {
            XPathNavigator xpNavigator = null;
            bool bSuccess = false;
            try
            {
                if ((xpNavigator = xmlNode.CreateNavigator()) != null)
                {
                    bSuccess = SetProperties(xpNavigator);
                }
            }
            catch (Exception iEx)
            {
                Log.Handle(iEx, LogAspect.IO_Export);
            }
            return (bSuccess);
        }

        /// <summary>
        /// Appends this class's message texts after those added by the base class; %1 and %2 are
        /// the placeholders the formatter fills in.
        /// </summary>
        protected override void FillFormatter()
        {
            ArrayList arrFormats = null;
            base.FillFormatter();
            if (m_errFormatter != null)
            {
                arrFormats = m_errFormatter.FormatStrings;
            }
            if (arrFormats != null)
            {
                arrFormats.Add("Exception raised while opening the deposition: filename = %1");
                arrFormats.Add("Exception raised while loading the deposition: filename = %1");
                arrFormats.Add("Exception raised while attempting to retrieve the deposition videos");
                arrFormats.Add("Exception raised while attempting to retrieve the transcript text");
                arrFormats.Add("Exception raised while attempting to set the deposition properties");
                arrFormats.Add("Exception raised while attempting to search for: %1");
                arrFormats.Add("Unable to locate the deposition node: filename = %1");
                arrFormats.Add("Exception raised while creating new designations: startPL = %1 stopPL = %2");
                arrFormats.Add("Exception raised while retrieving the designation's text: Name = %1");
            }
        }

        public string ID
        {
            get { return m_strID; }
            set { m_strID = value; }
        }

        public string DeponentLastName
        {
            get { return (m_strDeponentLastName); }
            set { m_strDeponentLastName = value; }
        }

        public string DeponentFirstName
        {
            get { return (m_strDeponentFirstName); }
            set { m_strDeponentFirstName = value; }
        }

        /// <summary>
        /// Reading joins the name as "Last, First"; writing parses through SetDeponentName, so it
        /// can also set Date.
        /// </summary>
        public string DeponentName
        {
            get { return (GetDeponentName()); }
            set { SetDeponentName(value); }
        }

        public string DeponentInitials
        {
            get { return (GetDeponentInitials()); }
        }

        public string Date
        {
            get { return (m_strDate); }
            set { m_strDate = value; }
        }

        /// <summary>
        /// Both collections are returned without copying, so changes made by callers affect this
        /// deposition directly.
        /// </summary>
        public COCXmlDepoVideos Videos
        {
            get { return (m_depoVideos); }
        }

        public COCXmlDepoLines Transcript
        {
            get { return (m_depoLines); }
        }

        /// <summary>
        /// The getter substitutes the default of 25 for a stored zero or negative value, but the
        /// field keeps what was set.
        /// </summary>
        public int LinesPerPage
        {
            get { if (m_iLinesPerPage <= 0) return (DEPOSITION_DEFAULT_LINES_PER_PAGE); else return (m_iLinesPerPage); }
            set { m_iLinesPerPage = value; }
        }
        
        public bool Imported
        {
            get { return m_bImported; }
            set { m_bImported = value; }
        }
    }
}
