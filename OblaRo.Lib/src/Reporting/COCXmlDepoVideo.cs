/*
 * Holds one deposition video segment (ID, file name, start and stop times with their tuned flags,
 * and a first/last page-line range) together with the transcript lines tied to it, and moves it to
 * and from XML. Reading is two steps: SetProperties fills the scalar fields from a depoVideo
 * element's attributes, then GetTranscript fills the line collection by selecting depoLine
 * elements whose videoID equals this ID, so ID must be set before the transcript is loaded.
 * ToXmlNode writes the fields back as attributes and nests each line as a child element. Compare
 * orders videos by first page-line, and Copy duplicates a video with or without its lines.
 */
using System.Xml;
using System.Xml.XPath;

namespace OblaRo.Reporting
{
	public class COCXmlDepoVideo: COCXmlBase
	{
#region Constants -----------------------------------------------------------------------
		public const string XML_ELEMENT_DEPO_VIDEO				= "depoVideo";
		public const string XML_ATTRIBUTE_DEPO_VIDEO_ID			= "ID";
		public const string XML_ATTRIBUTE_DEPO_VIDEO_FILENAME	= "filename";
		public const string XML_ATTRIBUTE_DEPO_VIDEO_START_TIME	= "startTime";
		public const string XML_ATTRIBUTE_DEPO_VIDEO_STOP_TIME	= "stopTime";
		public const string XML_ATTRIBUTE_DEPO_VIDEO_FIRST_PGLN	= "firstPGLN";
		public const string XML_ATTRIBUTE_DEPO_VIDEO_LAST_PGLN	= "lastPGLN";
		public const string XML_ATTRIBUTE_DEPO_VIDEO_START_TIME_TUNED = "startTuned";
		public const string XML_ATTRIBUTE_DEPO_VIDEO_STOP_TIME_TUNED  = "stopTuned";
#endregion
		
#region Variables -----------------------------------------------------------------------
		protected double m_dStopTime;
		protected bool m_bStartTuned;
		protected bool m_bStopTuned;
		protected double m_dStartTime;
		protected COCXmlDepoLines m_depoLines = new COCXmlDepoLines();
		protected string m_strID = "0";
		protected string m_strFilename = "";
		/// <summary>
		/// -1 means no page-line range; Compare and ToString test FirstPGLN &gt;= 0 to choose
		/// between page-lines and times.
		/// </summary>
		protected long m_lFirstPGLN = -1L;
		protected long m_lLastPGLN = -1L;
#endregion
		
#region Constructors --------------------------------------------------------------------
		public COCXmlDepoVideo()
		{
			// KeepSorted is off, so lines are not ordered as they are added; GetTranscript sorts
			// once with this comparer after all lines are in.
			m_depoLines.Comparer = new COCXmlComparer();
			m_depoLines.KeepSorted = false;
		}
		public COCXmlDepoVideo(COCXmlDepoVideo O)
		{
			m_depoLines.Comparer = new COCXmlComparer();
			m_depoLines.KeepSorted = false;
			// A null source keeps the defaults, since Copy reads O's members without checking for
			// null.
			if (O != null)
			{
				Copy(O);
			}
		}
#endregion
		
#region Methods -------------------------------------------------------------------------
		public void Copy(COCXmlDepoVideo O)
		{
			Copy(O,true);
		}
		public void Copy(COCXmlDepoVideo O,bool bTranscript)
		{
			// Base state is copied first, then each field. The transcript is always cleared; with
			// bTranscript true each source line is added as a new COCXmlDepoLine built from it, so
			// the two videos hold separate line objects, and with false the copy ends up with no
			// lines.
			base.Copy(O);
			ID				= O.ID;
			m_strFilename	= O.m_strFilename;
			
			m_lFirstPGLN	= O.m_lFirstPGLN;
			m_lLastPGLN		= O.m_lLastPGLN;

			m_dStartTime	= O.m_dStartTime;
			m_bStartTuned	= O.m_bStartTuned;

			m_dStopTime		= O.m_dStopTime;
			m_bStopTuned	= O.m_bStopTuned;
			
			m_depoLines.Clear();
			if (bTranscript && O.Transcript != null)
			{
				foreach (COCXmlDepoLine oDepoLine in O.Transcript)
				{
					m_depoLines.Add(new COCXmlDepoLine(oDepoLine));
				}
			}
		}
		public void Clear()
		{
			// Only the transcript is emptied; ID, file name, times and page-lines keep their
			// values. The collection classes call this on each video before clearing themselves.
			m_depoLines.Clear();
		}
		public override int Compare(COCXmlBase O,long lSortOn)
		{
			// Orders by FirstPGLN; lSortOn is not consulted. Starting from -1, the result stays -1
			// when this video has a negative FirstPGLN, when its value is lower, or when O is not
			// a COCXmlDepoVideo (the cast throws and the catch swallows it). Example: 120 vs 120
			// gives 0, 245 vs 120 gives 1, 120 vs 245 gives -1.
			int iResult = -1;
			try
			{
				if (FirstPGLN >= 0)
				{
					if (FirstPGLN == ((COCXmlDepoVideo)O).FirstPGLN)
					{
						iResult = 0;
					}
					else if (FirstPGLN > ((COCXmlDepoVideo)O).FirstPGLN)
					{
						iResult = 1;
					}
				}
			}
			catch
			{
			}
			return iResult;
		}
		public bool SetProperties(XmlNode xmlNode)
		{
			XPathNavigator xpNavigator = null;
			try
			{
				// A null node throws here; the catch logs under IO_Export and returns false.
				xpNavigator = xmlNode.CreateNavigator();
				return (xpNavigator != null) ? SetProperties(xpNavigator) : false;
			}
			catch (System.Exception e)
			{
				Log.Handle(e, LogAspect.IO_Export, false);
				return false;
			}
		}
		/// <summary>
		/// Missing or empty attributes leave the current field values in place, so defaults ("0"
		/// ID, -1 page-lines) survive partial XML. Times are parsed with the invariant culture,
		/// matching ToXmlNode; any conversion error logs and returns
		/// false, with earlier attributes already applied.
		/// </summary>
		public bool SetProperties(XPathNavigator xpNavigator)
		{
			string strVal = "";
			try
			{
				strVal = xpNavigator.GetAttribute(XML_ATTRIBUTE_DEPO_VIDEO_ID,"");
				if (strVal != null && strVal.Length > 0)
				{
					m_strID = strVal;
				}
				strVal = xpNavigator.GetAttribute(XML_ATTRIBUTE_DEPO_VIDEO_FILENAME,"");
				if (strVal != null && strVal.Length > 0)
				{
					m_strFilename = strVal;
				}
				strVal = xpNavigator.GetAttribute(XML_ATTRIBUTE_DEPO_VIDEO_START_TIME,"");
				if (strVal != null && strVal.Length > 0)
				{
					m_dStartTime = System.Convert.ToDouble(strVal, System.Globalization.CultureInfo.InvariantCulture);
				}
				strVal = xpNavigator.GetAttribute(XML_ATTRIBUTE_DEPO_VIDEO_STOP_TIME,"");
				if (strVal != null && strVal.Length > 0)
				{
					m_dStopTime = System.Convert.ToDouble(strVal, System.Globalization.CultureInfo.InvariantCulture);
				}
				strVal = xpNavigator.GetAttribute(XML_ATTRIBUTE_DEPO_VIDEO_FIRST_PGLN,"");
				if (strVal != null && strVal.Length > 0)
				{
					// Page-line values go through Convert.ToInt64 with no culture argument, unlike
					// the times above.
					m_lFirstPGLN = System.Convert.ToInt64(strVal);
				}
				strVal = xpNavigator.GetAttribute(XML_ATTRIBUTE_DEPO_VIDEO_LAST_PGLN,"");
				if (strVal != null && strVal.Length > 0)
				{
					m_lLastPGLN = System.Convert.ToInt64(strVal);
				}
				strVal = xpNavigator.GetAttribute(XML_ATTRIBUTE_DEPO_VIDEO_START_TIME_TUNED,"");
				if (strVal != null && strVal.Length > 0)
				{
					m_bStartTuned = AsBool(strVal);
				}
				strVal = xpNavigator.GetAttribute(XML_ATTRIBUTE_DEPO_VIDEO_STOP_TIME_TUNED,"");
				if (strVal != null && strVal.Length > 0)
				{
					m_bStopTuned = AsBool(strVal);
				}
				return true;
			}
			catch (System.Exception e)
			{
				Log.Handle(e, LogAspect.IO_Export, false);
				return false;
			}
		}
		/// <summary>
		/// Selects depoLine elements whose videoID attribute matches this video's ID. With a parent
		/// path, lines are looked for under parent/depoVideo; without one, the fixed root
		/// oblaRo/deposition/depoVideo is used. The ID is placed inside double quotes unescaped,
		/// so an ID containing a double quote yields an invalid XPath and the method logs and
		/// returns false.
		/// </summary>
		public bool GetTranscript(XPathDocument xpDocument,string strParentPath)
		{
			XPathNodeIterator	xpIterator = null;
			XPathNavigator		xpNavigator = null;
			string strXPath = "";
			try
			{
				// The transcript is emptied first, so a failed lookup leaves the video with no
				// lines rather than stale ones.
				m_depoLines.Clear();
				if (strParentPath != null && strParentPath.Length > 0)
				{
					// Example: parent "root" and ID "7" give
					// root/depoVideo/depoLine[@videoID="7"].
					strXPath = string.Format("{0}/{1}/{2}[@{3}=\"{4}\"]",strParentPath,XML_ELEMENT_DEPO_VIDEO,
																		 "depoLine",
																		 "videoID",
																		 m_strID);
				}
				else
				{
					// With ID "7" this yields oblaRo/deposition/depoVideo/depoLine[@videoID="7"].
					strXPath = string.Format("{0}/{1}/{2}/{3}[@{4}=\"{5}\"]","oblaRo","deposition",XML_ELEMENT_DEPO_VIDEO,
																			 "depoLine",
																			 "videoID",
																			 m_strID);
				}
				if ((xpNavigator = xpDocument.CreateNavigator()) == null)
				{
					return false;
				}
				if ((xpIterator = xpNavigator.Select(strXPath)) == null)
				{
					return false;
				}
				return GetTranscript(xpIterator);
			}
			catch (System.Exception e)
			{
				Log.Handle(e, LogAspect.IO_Export, false);
				return false;
			}
		}
		public bool GetTranscript(XPathNodeIterator xpIterator)
		{
			COCXmlDepoLine oDepoLine = null;
			try
			{
				m_depoLines.Clear();
				// Each matched node becomes a new line; nodes whose SetProperties returns false
				// are dropped without stopping the loop.
				while(xpIterator.MoveNext())
				{
					oDepoLine = new COCXmlDepoLine();
					if (oDepoLine.SetProperties(xpIterator.Current))
					{
						m_depoLines.Add(oDepoLine);
					}
				}
				// One sort after loading, using the comparer set in the constructor. An exception
				// before this point keeps the lines added so far and returns false.
				m_depoLines.Sort();
				return true;
			}
			catch (System.Exception e)
			{
				Log.Handle(e, LogAspect.IO_Export, false);
				return false;
			}
		}
		public override string ToString()
		{
			string strResult = "";

			if (Filename.Length > 0)
			{
				strResult = Filename + " ";
			}
			if (FirstPGLN >= 0)
			{
				strResult += FirstPGLN.ToString() + " - " + LastPGLN.ToString();
			}
			else
			{
				strResult += COCHelper.SecondsToString(StartTime) + " - " + COCHelper.SecondsToString(StopTime);
			}
			return strResult;
		}
		public override XmlNode ToXmlNode(XmlDocument xmlDocument,string strName)
		{
			XmlElement	xeNode		= null;
			XmlNode		xnSub		= null;
			bool		bNoErrors	= false;
			string		strElement	= "";
			
			// A null or empty name falls back to depoVideo.
			if (strName != null && strName.Length > 0)
			{
				strElement = strName;
			}
			else
			{
				strElement = XML_ELEMENT_DEPO_VIDEO;
			}
			if ((xeNode = xmlDocument.CreateElement(strElement)) != null)
			{
				// The body runs once: a break on a failed attribute skips the increment, so
				// bNoErrors stays false and null is returned; finishing the body sets it true and
				// ends the loop.
				for (;!bNoErrors;bNoErrors = true)
				{
					// Attributes are written in this fixed order and the first failure stops the
					// rest; times and tuned flags pass through XmlConvert first.
					if (!AddAttribute(xeNode,XML_ATTRIBUTE_DEPO_VIDEO_ID,			ID) ||
						!AddAttribute(xeNode,XML_ATTRIBUTE_DEPO_VIDEO_FILENAME,		Filename) ||
						!AddAttribute(xeNode,XML_ATTRIBUTE_DEPO_VIDEO_START_TIME,	XmlConvert(StartTime)) ||
						!AddAttribute(xeNode,XML_ATTRIBUTE_DEPO_VIDEO_STOP_TIME,	XmlConvert(StopTime)) ||
						!AddAttribute(xeNode,XML_ATTRIBUTE_DEPO_VIDEO_FIRST_PGLN,	    FirstPGLN) ||
						!AddAttribute(xeNode,XML_ATTRIBUTE_DEPO_VIDEO_LAST_PGLN,	    LastPGLN) ||
						!AddAttribute(xeNode,XML_ATTRIBUTE_DEPO_VIDEO_START_TIME_TUNED,	XmlConvert(StartTuned)) ||
						!AddAttribute(xeNode,XML_ATTRIBUTE_DEPO_VIDEO_STOP_TIME_TUNED,	XmlConvert(StopTuned)))
					{
						break;
					}
					if (m_depoLines != null && m_depoLines.Count > 0)
					{
						foreach (COCXmlDepoLine oDepoLine in m_depoLines)
						{
							// Lines whose ToXmlNode returns null are left out without failing the
							// element.
							if ((xnSub = oDepoLine.ToXmlNode(xmlDocument)) != null)
							{
								xeNode.AppendChild(xnSub);
							}
						}
					}
				}
			}
			return bNoErrors ? xeNode : null;
		}
#endregion
		
#region Properties ----------------------------------------------------------------------
		public string ID
		{
			get { return m_strID; }
			set { m_strID = value; }
		}
		public string Filename
		{
			get { return m_strFilename; }
			set { m_strFilename = value; }
		}
		public COCXmlDepoLines Transcript
		{
			// Returns the field itself, so callers work directly on this video's lines.
			get { return m_depoLines; }
		}
		public long FirstPGLN
		{
			get { return m_lFirstPGLN; }
			set { m_lFirstPGLN = value; }
		}
		public long LastPGLN
		{
			get { return m_lLastPGLN; }
			set { m_lLastPGLN = value; }
		}
		public double StartTime
		{
			get { return m_dStartTime; }
			set { m_dStartTime = value; }
		}
		public double StopTime
		{
			get { return m_dStopTime; }
			set { m_dStopTime = value; }
		}
		public bool StartTuned
		{
			get { return m_bStartTuned; }
			set { m_bStartTuned = value; }
		}
		public bool StopTuned
		{
			get { return m_bStopTuned; }
			set { m_bStopTuned = value; }
		}
#endregion

	}
}
