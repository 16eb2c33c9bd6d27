/*
 * Models one link between a spot in a video (VideoPos, in the units COCHelper.SecondsToString
 * formats) and a transcript position given as page, line and a combined PGLN. The link also holds
 * its source IDs, source type and display flags. SetProperties fills the fields from XML
 * attributes and ToXmlNode writes them back under the same attribute names. CheckPosition and
 * CheckRange test the link against positions, and Compare orders links by VideoPos alone. PGLN
 * shares state with Page and Line: it is filled in from them on read while no positive value is
 * stored, and setting it rewrites both.
 */
using System;
using System.Xml;
using OblaRo;
using System.Xml.XPath;

namespace OblaRo.Reporting
{
	public class COCXmlLink : COCXmlBase
	{
		public const String XML_ELEMENT_LINK = "link";
		public const String XML_ATTRIBUTE_LINK_SOURCE_DB_ID = "sourceDbID";
		public const String XML_ATTRIBUTE_LINK_SOURCE_MEDIA_ID = "srcMediaID";
		public const String XML_ATTRIBUTE_LINK_VIDEO_POSITION = "videoPos";
		public const String XML_ATTRIBUTE_LINK_PAGE = "page";
		public const String XML_ATTRIBUTE_LINK_LINE = "line";
		public const String XML_ATTRIBUTE_LINK_PGLN = "pgLN";
		public const String XML_ATTRIBUTE_LINK_IS_TUNED = "isTuned";
		public const String XML_ATTRIBUTE_LINK_SPLIT_SCREEN = "splitScreen";
		public const String XML_ATTRIBUTE_LINK_HIDE_LINK = "hideLink";
		public const String XML_ATTRIBUTE_LINK_HIDE_TEXT = "hideText";
		public const String XML_ATTRIBUTE_LINK_HIDE_VIDEO = "hideVideo";
		public const String XML_ATTRIBUTE_LINK_SOURCE_TYPE = "sourceType";
		public const String XML_ATTRIBUTE_LINK_SOURCE_XML_INDEX = "sourceXmlIndex";

		/// <summary>
		/// CaseDbID is not part of the XML form here: SetProperties does not read it and ToXmlNode
		/// does not write it. Only the property and Copy set it.
		/// </summary>
		protected String m_strCaseDbID = "";
		protected String m_strSourceDbID = "";
		protected String m_strSourceMediaID = "";
		protected long m_lPage = 0;
		protected int m_iLine = 0;
		protected long m_lPGLN = 0;
		protected double m_dVideoPos = 0.0;
		protected bool m_bIsTuned = false;
		protected bool m_bHideLink = false;
		protected bool m_bHideText = false;
		protected bool m_bHideVideo = false;
		protected bool m_bSplitScreen = false;
		protected EOCMediaTypes m_eSourceType;
		/// <summary>
		/// A negative value means there is no source XML index, and ToXmlNode then leaves the
		/// attribute out.
		/// </summary>
		private int m_iSourceXmlIndex = -1;

		public COCXmlLink()
		{
		}

		/// <summary>
		/// A null source leaves every field at its default. Copy itself dereferences its argument
		/// without a check.
		/// </summary>
		public COCXmlLink(COCXmlLink O)
		{
			if (O != null)
				Copy(O);
		}

		// Methods

		public void Copy(COCXmlLink O)
		{
			// PGLN is assigned after Page and Line, so SetPGLN then overwrites them. They are
			// derived from the PGLN when it is positive and zeroed otherwise. Reading O.PGLN can
			// also cache a computed PGLN on the source object.
			base.Copy(O);
			this.CaseDbID = O.CaseDbID;
			this.SourceDbID = O.SourceDbID;
			this.SourceMediaID = O.SourceMediaID;
			this.SourceType = O.SourceType;
			this.SourceXmlIndex = O.SourceXmlIndex;
			this.Line = O.Line;
			this.Page = O.Page;
			this.PGLN = O.PGLN;
			this.VideoPos = O.VideoPos;
			this.IsTuned = O.IsTuned;
			this.HideLink = O.HideLink;
			this.HideText = O.HideText;
			this.HideVideo = O.HideVideo;
			this.SplitScreen = O.SplitScreen;
		}

		/// <summary>
		/// A negative PGLN falls back to the video time, so links without a transcript spot still
		/// get a readable label.
		/// </summary>
		public override string ToString()
		{
			if (PGLN < 0)
				return COCHelper.SecondsToString(VideoPos) + " - " + SourceMediaID;
			else
				return COCHelper.PGLNToString(PGLN) + " - " + SourceMediaID;
		}

		public String ToDiagString(bool bPartial)
		{
			String strTemp = "";

			// In the full form each flag shows as the first letter of bool.ToString(), that is 'T'
			// or 'F'.
			if (bPartial)
				strTemp = string.Format("{0} - {1} - {2}", COCHelper.PGLNToString(PGLN), COCHelper.SecondsToString(VideoPos), SourceMediaID);
			else
				strTemp = string.Format("DbID: {0} SrcDbID: {1} SrcMediaID: {2} VideoPos: {3}  PGLN: {4} SplitScreen: {5} HideLink: {6} HideText: {7} HideVideo: {8} IsTuned: {9}",
					CaseDbID, SourceDbID, SourceMediaID, COCHelper.SecondsToString(VideoPos, 3), COCHelper.PGLNToString(PGLN), SplitScreen.ToString()[0],
					HideLink.ToString()[0], HideText.ToString()[0], HideVideo.ToString()[0], IsTuned.ToString()[0]);

			return strTemp;
		}
		/// <summary>
		/// Any value of zero or below resets PGLN, Page and Line together to 0, so there is never a
		/// half-set position.
		/// </summary>
		public void SetPGLN(long lPGLN)
		{
			if(lPGLN > 0)
			{
				m_lPGLN = lPGLN;
				m_lPage =  COCHelper.PGLNToPage(lPGLN);
				m_iLine = COCHelper.PGLNToLine(lPGLN);
			}
			else
			{
				m_lPGLN = 0;
				m_lPage = 0;
				m_iLine = 0;
			}
		}

		/// <summary>
		/// Evaluated lazily. While the stored value is not positive it is rebuilt from Page and
		/// Line and cached. Later changes to Page or Line do not refresh a positive cached value.
		/// </summary>
		public long GetPGLN()
		{
			if (m_lPGLN <= 0)
			{
				m_lPGLN = COCHelper.GetPGLN(Page, Line);
			}

			return m_lPGLN;
		}

		/// <summary>
		/// Errors, including a failure to create the navigator, are logged under IO_Export and
		/// reported as false.
		/// </summary>
		public bool SetProperties(XmlNode xmlNode)
		{
			XPathNavigator xpNavigator = null;

			try
			{
				if((xpNavigator = xmlNode.CreateNavigator()) != null)
					return(SetProperties(xpNavigator));

				return(false);
			}
			catch(Exception exX)
			{
				Log.Handle(exX, LogAspect.IO_Export, false);
				return(false);
			}
		}

		/// <summary>
		/// Each attribute is applied only when it is present and non-empty. Missing attributes keep
		/// whatever the object already holds, so this can overlay XML onto an existing link.
		/// </summary>
		public bool SetProperties(XPathNavigator xpNavigator)
		{
			String strTemp = "";
			
			try
			{					
				if((strTemp = xpNavigator.GetAttribute(XML_ATTRIBUTE_LINK_SOURCE_DB_ID, "")) != null && strTemp.Length > 0)
					m_strSourceDbID = strTemp;
				
				if((strTemp = xpNavigator.GetAttribute(XML_ATTRIBUTE_LINK_SOURCE_MEDIA_ID, "")) != null && strTemp.Length > 0)
					m_strSourceMediaID = strTemp;
				
				// Parsing uses the invariant culture, so "12.5" reads the same on every machine.
				// The integer fields use Convert's default culture.
				if((strTemp = xpNavigator.GetAttribute(XML_ATTRIBUTE_LINK_VIDEO_POSITION, "")) != null && strTemp.Length > 0)
					m_dVideoPos = Convert.ToDouble(strTemp, System.Globalization.CultureInfo.InvariantCulture);
				
				if((strTemp = xpNavigator.GetAttribute(XML_ATTRIBUTE_LINK_IS_TUNED, "")) != null && strTemp.Length > 0)
					m_bIsTuned = AsBool(strTemp);

				// The fields are set directly, bypassing SetPGLN. PGLN, Page and Line therefore
				// each come only from their own attribute and are not cross-derived here.
				if((strTemp = xpNavigator.GetAttribute(XML_ATTRIBUTE_LINK_PGLN, "")) != null && strTemp.Length > 0)
					m_lPGLN = Convert.ToInt64(strTemp);

				if((strTemp = xpNavigator.GetAttribute(XML_ATTRIBUTE_LINK_PAGE, "")) != null && strTemp.Length > 0)
					m_lPage = Convert.ToInt64(strTemp);

				if((strTemp = xpNavigator.GetAttribute(XML_ATTRIBUTE_LINK_LINE, "")) != null && strTemp.Length > 0)
					m_iLine = Convert.ToInt32(strTemp);
				
				if((strTemp = xpNavigator.GetAttribute(XML_ATTRIBUTE_LINK_SPLIT_SCREEN, "")) != null && strTemp.Length > 0)
					m_bSplitScreen = AsBool(strTemp);

				if((strTemp = xpNavigator.GetAttribute(XML_ATTRIBUTE_LINK_HIDE_LINK, "")) != null && strTemp.Length > 0)
					m_bHideLink = AsBool(strTemp);

				if((strTemp = xpNavigator.GetAttribute(XML_ATTRIBUTE_LINK_HIDE_TEXT, "")) != null && strTemp.Length > 0)
					m_bHideText = AsBool(strTemp);

				if((strTemp = xpNavigator.GetAttribute(XML_ATTRIBUTE_LINK_HIDE_VIDEO, "")) != null && strTemp.Length > 0)
					m_bHideVideo = AsBool(strTemp);

				if((strTemp = xpNavigator.GetAttribute(XML_ATTRIBUTE_LINK_SOURCE_TYPE, "")) != null && strTemp.Length > 0)
					SourceType = COCHelper.GetTypeFromString(strTemp);

				if ((strTemp = xpNavigator.GetAttribute(XML_ATTRIBUTE_LINK_SOURCE_XML_INDEX, "")) != null && strTemp.Length > 0)
					SourceXmlIndex = Convert.ToInt32(strTemp);


				return(true);
			}
			catch(Exception exX)
			{
				// A parse failure stops partway. Attributes read before the bad one stay applied.
				Log.Handle(exX, LogAspect.IO_Export, false);
				return(false);
			}
		}

		/// <summary>
		/// With no name given, the element is called "link". Returns null if creating the element
		/// or any required attribute fails.
		/// </summary>
		public override XmlNode ToXmlNode(XmlDocument xmlDocument, String strName)
		{
			XmlElement node = null;
			bool bSuccess = false;
			String strXMLName = "";

			if (strName != null && strName.Length > 0)
				strXMLName = strName;
			else
				strXMLName = XML_ELEMENT_LINK;

			if ((node = xmlDocument.CreateElement(strXMLName)) != null)
			{
				// The loop runs once and serves as a block: any break skips the remaining
				// attributes and leaves bSuccess false.
				while (!bSuccess)
				{
					if (!AddAttribute(node, XML_ATTRIBUTE_LINK_SOURCE_DB_ID, SourceDbID))
						break;
					if (!AddAttribute(node, XML_ATTRIBUTE_LINK_SOURCE_MEDIA_ID, SourceMediaID))
						break;
					if (!AddAttribute(node, XML_ATTRIBUTE_LINK_VIDEO_POSITION, COCXmlBase.XmlConvert(VideoPos)))
						break;
					if (!AddAttribute(node, XML_ATTRIBUTE_LINK_IS_TUNED, COCXmlBase.XmlConvert(IsTuned)))
						break;
					// Page and Line are written before PGLN. Reading PGLN may compute and cache it
					// from them.
					if (!AddAttribute(node, XML_ATTRIBUTE_LINK_PAGE, Page))
						break;
					if (!AddAttribute(node, XML_ATTRIBUTE_LINK_LINE, Line))
						break;
					if (!AddAttribute(node, XML_ATTRIBUTE_LINK_PGLN, PGLN))
						break;
					if (!AddAttribute(node, XML_ATTRIBUTE_LINK_HIDE_LINK, COCXmlBase.XmlConvert(HideLink)))
						break;
					if (!AddAttribute(node, XML_ATTRIBUTE_LINK_HIDE_TEXT, COCXmlBase.XmlConvert(HideText)))
						break;
					if (!AddAttribute(node, XML_ATTRIBUTE_LINK_HIDE_VIDEO, COCXmlBase.XmlConvert(HideVideo)))
						break;
					if (!AddAttribute(node, XML_ATTRIBUTE_LINK_SPLIT_SCREEN, COCXmlBase.XmlConvert(SplitScreen)))
						break;
					if (!AddAttribute(node, XML_ATTRIBUTE_LINK_SOURCE_TYPE, SourceType.ToString()))
						break;
					// This optional attribute's result is not checked, so it cannot fail the node.
					if (SourceXmlIndex >= 0)
						AddAttribute(node, XML_ATTRIBUTE_LINK_SOURCE_XML_INDEX, SourceXmlIndex);

					bSuccess = true;
				}
			}

			if (!bSuccess)
				return null;

			return node;
		}

		/// <summary>
		/// Both bounds are inclusive. Otherwise the result is a signed offset that is positive when
		/// the position lies after the link. Example: VideoPos 10.0 with tolerance 0.03333 gives 0
		/// for 10.02 and 0.5 for 10.5.
		/// </summary>
		public double CheckPosition(double dPosition, double dTolerance)
		{
			if (dPosition >= (m_dVideoPos - dTolerance) && dPosition <= (m_dVideoPos + dTolerance))
				return 0.0;	// strong match

			// return offset from given position
			return (dPosition - m_dVideoPos);
		}
		/// <summary>
		/// Uses the same default tolerance as the Find overloads in COCXmlLinks.
		/// </summary>
		public double CheckPosition(double dPosition)
		{
			return CheckPosition(dPosition, 0.03333);
		}

		/// <summary>
		/// Tests whether the link's own position falls in [start − tolerance, stop + tolerance],
		/// with inclusive ends.
		/// </summary>
		public bool CheckRange(double dStartPos, double dStopPos, double dTolerance)
		{
			if (m_dVideoPos >= (dStartPos - dTolerance) && m_dVideoPos <= (dStopPos + dTolerance))
				return true;

			return false;
		}
		public bool CheckRange(double dStartPos, double dStopPos)
		{
			return CheckRange(dStartPos, dStopPos, 0.0);
		}


		/// <summary>
		/// Orders by VideoPos alone and ignores lSortOn. A NaN position fails all three comparisons
		/// and falls through to -1.
		/// </summary>
		public override int Compare(COCXmlBase O, long lSortOn)
		{
			try
			{
				if (this.VideoPos == ((COCXmlLink)O).VideoPos)
					return (0); //equal
				else if (this.VideoPos > ((COCXmlLink)O).VideoPos)
					return (1); //greater than
				else if (this.VideoPos < ((COCXmlLink)O).VideoPos)
					return (-1); //less than
				else
					return (-1); //should not happen
			}
			catch{}
			// A cast failure (for example O is not a COCXmlLink) is caught and also yields -1.
			return (-1); //this is only when there is an exception.
		}


		// Properties

		public String CaseDbID
		{
			get
			{
				return m_strCaseDbID;
			}
			set
			{
				m_strCaseDbID = value;
			}
		}
		
		public String SourceDbID
		{
			get
			{
				return m_strSourceDbID;
			}
			set
			{
				m_strSourceDbID = value;
			}
		}
		
		public String SourceMediaID
		{
			get
			{
				return m_strSourceMediaID;
			}
			set
			{
				m_strSourceMediaID = value;
			}
		}

		public EOCMediaTypes SourceType
		{
			get
			{
				return m_eSourceType;
			}
			set
			{
				m_eSourceType = value;
			}
		}

		public int SourceXmlIndex
		{
			get
			{
				return m_iSourceXmlIndex;
			}
			set
			{
				m_iSourceXmlIndex = value;
			}
		}

		/// <summary>
		/// Reads and writes go through GetPGLN and SetPGLN, so Page and Line change with it.
		/// </summary>
		public long PGLN
		{
			get
			{
				return GetPGLN();
			}
			set
			{
				SetPGLN(value);
			}
		}
		
		/// <summary>
		/// Setting Page or Line leaves a positive stored PGLN unchanged.
		/// </summary>
		public long Page
		{
			get
			{
				return m_lPage;
			}
			set
			{
				m_lPage = value;
			}
		}
		
		public int Line
		{
			get
			{
				return m_iLine;
			}
			set
			{
				m_iLine = value;
			}
		}
		
		public double VideoPos
		{
			get
			{
				return m_dVideoPos;
			}
			set
			{
				m_dVideoPos = value;
			}
		}
		
		public bool IsTuned
		{
			get
			{
				return m_bIsTuned;
			}
			set
			{
				m_bIsTuned = value;
			}
		}
		
		public bool HideLink
		{
			get
			{
				return m_bHideLink;
			}
			set
			{
				m_bHideLink = value;
			}
		}
		
		public bool HideText
		{
			get
			{
				return m_bHideText;
			}
			set
			{
				m_bHideText = value;
			}
		}
		
		public bool HideVideo
		{
			get
			{
				return m_bHideVideo;
			}
			set
			{
				m_bHideVideo = value;
			}
		}
		
		
		public bool SplitScreen
		{
			get
			{
				return m_bSplitScreen;
			}
			set
			{
				m_bSplitScreen = value;
			}
		}
	}
}
