using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Drawing;

using OblaRo.Models;

namespace OblaRo.Reporting
{
	public static class COCHelper
	{
		public const string INVALID_FILENAME_CHARACTERS = "/\\:*?\"<>|";
		public const string OBLARO_APPDATA_SUBFOLDER = "OblaRoTech\\OblaRo\\";

		public static COCXmlDeposition ToXmlDeposition(this Deposition caseRecord, bool bVideos, bool bTranscript, Case c)
		{
			Deposition indexRecord = null;
			Transcript transcript = null;
			COCXmlDeposition xmlDepo = null;

			string strFilename = "";
			
			bool bCleanupAndExit = false;
			try
			{
				indexRecord = caseRecord;

				for (; !bCleanupAndExit; bCleanupAndExit = true)
				{
					if (!(indexRecord != null))
						break;

					transcript = indexRecord.Transcript;

					if (!(transcript != null))
						break;

					strFilename = transcript.GetAbsoluteFilePath();

					if (!File.Exists(strFilename))
						break;

					xmlDepo = new COCXmlDeposition();
					xmlDepo.XPLoad(strFilename, bVideos, bTranscript);
					xmlDepo.ID = indexRecord.Id;

					if (indexRecord.Name.Length > 0)
					{
						xmlDepo.SetDeponentName(indexRecord.Name);
					}
				}
			}
			catch (Exception excep)
			{
				Log.Handle(excep, LogAspect.IO_Export);
			}

			if (!(bCleanupAndExit) && xmlDepo != null)
			{
				xmlDepo.Clear();
				xmlDepo = null;
			}

			return xmlDepo;
		}



		public static bool SetAttributes(this COCXmlLink xmlLink, Link source)
		{
			xmlLink.CaseDbID = source.DatabaseId.ToString();
			xmlLink.VideoPos = source.Start;
			xmlLink.IsTuned = source.Attributes?.IsTuned ?? false;
			xmlLink.PGLN = source.PageLine.PgLn;
			xmlLink.HideLink = source.Attributes?.Unlink ?? false;
			xmlLink.HideText = source.Attributes?.HideText ?? false;
			xmlLink.HideVideo = source.Attributes?.HideVideo ?? false;
			xmlLink.SplitScreen = source.Attributes?.IsSplitScreen ?? false;

			xmlLink.SourceDbID = source.Attachment?.DatabaseId.ToString();
			if (source.Attachment != null)
			{
				xmlLink.SourceMediaID = source.Attachment.Barcode;
			}
			else
			{
				xmlLink.SourceMediaID = xmlLink.SourceDbID;
			}
			xmlLink.Page = source.PageLine.Page;
			xmlLink.Line = source.PageLine.Line;
			return true;
		}

		
		public static bool SetAttributes(this COCXmlDesignation xmlDesignation, IClipRecord source)
		{
			Limit limit = (Limit)source.Limit;

			xmlDesignation.StartTime = limit.Start;
			xmlDesignation.StopTime = limit.Stop;
			xmlDesignation.StartTuned = limit.IsStartTuned;
			xmlDesignation.StopTuned = limit.IsStopTuned;
			xmlDesignation.FirstPGLN = limit.FirstPageLine.PgLn;
			xmlDesignation.LastPGLN = limit.LastPageLine.PgLn;
			xmlDesignation.Highlighter = limit.HighlighterId;
			xmlDesignation.Name = source.Name ?? "";
			xmlDesignation.ScrollText = source is Designation d && d.Attributes?.ScrollText == true;

			if (source is Designation)
			{
				xmlDesignation.VideoID = limit.SegmentBarcodeId.ToString();
			}
			else
			{
				xmlDesignation.VideoID = source.Parent.BarcodeId.ToString();
			}

			var media = source.Parent?.Parent;
			if (media != null)
			{
				xmlDesignation.MediaID = media.Id;
			}
			return true;
		}



		public static string FormatReportDate(string strDate)
		{
			string strResult = "";

			try
			{
				if (strDate.Length > 0)
				{
					strResult = FormatReportDate(Convert.ToDateTime(strDate));
				}
			}
			catch
			{
				strResult = strDate;
			}

			return strResult;
		}


		public static string FormatReportDate(DateTime dateTime)
		{
			return (string.Format("{0:00}-{1:00}-{2:0000}", dateTime.Month, dateTime.Day, dateTime.Year));
		}


		/// <summary>
		/// An unknown date gives an empty string, as an empty date string does.
		/// </summary>
		public static string FormatReportDate(DateTime? dateTime)
		{
			return dateTime.HasValue ? FormatReportDate(dateTime.Value) : "";
		}


		public static int PGLNToLine(long lPGLN)
		{
			try
			{
				return ((int) (lPGLN % 100));
			}
			catch
			{
				return -1;
			}
		}


		public static long PGLNToPage(long lPGLN)
		{
			try
			{
				return ((lPGLN - PGLNToLine(lPGLN)) / 100);
			}
			catch
			{
				return -1;
			}
		}


		public static string PGLNToString(long lPGLN)
		{
			string strResult = "";
			long lPage = PGLNToPage(lPGLN);
			int iLine = PGLNToLine(lPGLN);

			if (lPage >= 0 && iLine >= 0)
			{
				strResult = lPage.ToString() + ":" + iLine.ToString();
			}
			else
			{
				strResult = "Invalid PGLN : " + lPGLN.ToString();
			}
			return strResult;
		}


		public static long GetPGLN(long lPage, int iLine)
		{
			return (lPage * 100 + iLine);
		}



		public static string StripQuotes(string strString, bool bTrimEmbedded)
		{
			if (strString != null && strString.Length > 1 && strString.StartsWith("\"") && strString.EndsWith("\""))
			{
				strString = strString.Substring(1, strString.Length - 2);
				strString = strString.Replace("\"\"", "\"");
				if (bTrimEmbedded)
				{
					strString = strString.Trim();
				}
			}
			return strString;
		}


		public static string IncrementMediaId(string mediaId)
		{
			string strFirst = string.Empty;
			string strLast = string.Empty;
			string strBarcode = string.Empty;

			bool foundDigit = false;

			char[] digits = mediaId.ToCharArray();
			int idx = 0;
			for (var iDigit = digits.Length - 1; iDigit >= 0; iDigit--)
			{
				if (Char.IsDigit(digits[iDigit]))
				{
					if ((idx == 0 && !foundDigit) || (idx > 0 && foundDigit))
					{
						idx++;
						strBarcode = digits[iDigit] + strBarcode;
						foundDigit = true;
						continue;
					}
				}

				if (idx > 0)
				{
					foundDigit = false;
					strFirst = digits[iDigit] + strFirst;
				}
				else
				{
					strLast = digits[iDigit] + strLast;
				}
			}

			// Ah, but we need to reconstruct the barcode I think
			if (idx > 0)
			{
				strBarcode = (Convert.ToInt64(strBarcode) + 1).ToString();
				for (var i = mediaId.Length - strFirst.Length - strLast.Length - strBarcode.Length; i > 0; i--)
				{
					strBarcode = "0" + strBarcode;
				}
				strBarcode = strFirst + strBarcode + strLast;
			}
			else
			{
				// There were no numerics, lets just use the original as the base, and start at 2
				strBarcode = strLast + "2";
			}

			return strBarcode;
		}


		public static string StripQuotes(string strString)
		{
			return (StripQuotes(strString, false));
		}


		public static string GetPureSubString(ref string strString)
		{
			string strResult = "";

			while (strString.Length > 0)
			{
				// If it is the first charcter
				// or it must be a digit or non digit
				if (strResult.Length == 0 ||
					Char.IsDigit(strResult[0]) == Char.IsDigit(strString[0]))
				{
					strResult += strString[0].ToString();
					strString = strString.Remove(0, 1);
				}
				else
				{
					break;
				}
			}

			return strResult;
		}


		public static string ExtractNumeric(ref string strString, bool bInteger)
		{
			string strResult = "";

			while (strString.Length > 0)
			{
				if (Char.IsDigit(strString[0]))
				{
					strResult += strString[0].ToString();
				}
				else if (strString[0] == '.' && !bInteger)
				{
					if (strResult.Length > 0)
					{
						if (strString.Length > 1 && Char.IsDigit(strString[1]))
						{
							strResult += strString[0].ToString();
						}
						else
						{
							break;
						}
					}
				}
				else if (strResult.Length > 0)
				{
					break;
				}
				strString = strString.Remove(0, 1);
			}

			return strResult;
		}


		public static string ExtractNumeric(ref string strString)
		{
			return (ExtractNumeric(ref strString, true));
		}


		public static string ExtractDate(string strString)
		{
			DateTime tmpDate = new DateTime();
			char[] pSplitChars = {' ', '\t'};

			if (strString == null || strString.Length == 0)
			{
				return "";
			}

			string[] pStrings = strString.Split(pSplitChars);

			if (pStrings != null && pStrings.GetUpperBound(0) >= 0)
			{
				foreach (string strPart in pStrings)
				{
					try
					{
						tmpDate = Convert.ToDateTime(strPart);
						return (strPart);
					}
					catch { }
				}
			}
			return "";
		}


		public static string StripLeadZeros(string strString, bool bAllInstances)
		{
			string strPart = "";
			string strResult = "";
			long lTemp = 0;

			while (strString.Length > 0)
			{
				strPart = GetPureSubString(ref strString);
				if (Char.IsDigit(strPart[0]))
				{
					try
					{
						lTemp = Convert.ToInt64(strPart);
						if (lTemp != 0)
						{
							strResult += lTemp.ToString();
						}
					}
					catch
					{
						strResult += strPart;
					}
				}
				else
				{
					strResult += strPart;
				}

				if (!bAllInstances)
				{
					strResult += strString;
					break;
				}
			}

			return strResult;
		}


		public static string GetExtension(EOCVideoFormats eFormat)
		{
			string strResult = "";
			if (eFormat == EOCVideoFormats.WMV)
			{
				strResult = "wmv";
			}
			else if (eFormat == EOCVideoFormats.MPEG1)
			{
				strResult = "mpg";
			}
			else if (eFormat == EOCVideoFormats.MP4)
			{
				strResult = "mp4";
			}
			else if (eFormat == EOCVideoFormats.AVI)
			{
				strResult = "avi";
			}
			else
			{
				strResult = GetExtension(EOCVideoFormats.WMV);
			}

			return strResult;
		}


		public static string GetFilter(EOCVideoFormats eFormat)
		{
			string strResult = "";
			if (eFormat == EOCVideoFormats.WMV)
			{
				strResult = "WMV Files (*.wmv)|*.wmv|All Files (*.*)|*.*";
			}
			else if (eFormat == EOCVideoFormats.MPEG1)
			{
				strResult = "MPG Files (*.mpg)|*.mpg|All Files (*.*)|*.*";
			}
			else if (eFormat == EOCVideoFormats.MP4)
			{
				strResult = "MP4 Files (*.mp4)|*.mp4|All Files (*.*)|*.*";
			}
			else if (eFormat == EOCVideoFormats.AVI)
			{
				strResult = "AVI Files (*.avi)|*.avi|All Files (*.*)|*.*";
			}
			else
			{
				strResult = GetExtension(EOCVideoFormats.WMV);
			}

			return strResult;
		}


		public static string GetApplicationFolder()
		{
			try
			{
				return (Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName));
			}
			catch
			{
			}

			return "";
		}

		public static string GetApplicationDataFolder()
		{
			try
			{
				return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			}
			catch
			{
			}

			return "";
		}

		public static string GetOblaRoDataFolder()
		{
			string strAppData = "";
			try
			{
				strAppData = GetApplicationDataFolder();

				if (!strAppData.EndsWith("\\"))
				{
					strAppData += "\\";
				}

				strAppData += OBLARO_APPDATA_SUBFOLDER;
			}
			catch
			{
				strAppData = "";
			}

			return strAppData;
		}

		public static string GetParentFolder(string strPath)
		{
			char[] PATH_SEPS = { '\\', '/' };
			string strResult = "";
			bool bNetwork = false;

			if (strPath != null && strPath.Length > 0)
			{
				strPath = strPath.TrimEnd(PATH_SEPS);
				if (strPath.StartsWith("\\\\") || strPath.StartsWith("//"))
				{
					bNetwork = true;
				}

				string[] pStrings = strPath.Split(PATH_SEPS);

				if (pStrings != null && pStrings.GetUpperBound(0) >= 0)
				{
					for (int x = 0; x < pStrings.GetUpperBound(0); x++)
					{
						strResult += pStrings[x];
						if (!strResult.EndsWith("\\") &&
							!strResult.EndsWith("/"))
						{
							strResult += "\\";
						}
					}
				}

				if (bNetwork && !strResult.StartsWith("\\\\"))
				{
					if (strResult.StartsWith("\\"))
					{
						strResult = "\\" + strResult;
					}
					else
					{
						strResult = "\\\\" + strResult;
					}
				}
			}

			return strResult;
		}

		public static bool GetRelativePath(string strParentFolder, string strFolder, ref string strRelative)
		{
			bool bResult = false;
			string strParent = "";

			strFolder = strFolder.ToLower();
			if (!strFolder.EndsWith("\\"))
			{
				strFolder += "\\";
			}
			strParent = strParentFolder.ToLower();
			if (!strParent.EndsWith("\\"))
			{
				strParent += "\\";
			}

			if (string.Compare(strFolder, strParent, true) == 0)
			{
				bResult = true;
				strRelative = "";
			}
			else if (strFolder.StartsWith(strParent))
			{
				bResult = true;
				strRelative = strFolder.Substring(strParent.Length);
				if (!strRelative.EndsWith("\\"))
				{
					strRelative += "\\";
				}
			}

			return bResult;
		}

		public static string GetDrive(string strPath)
		{
			string strResult = "";

			if (strPath != null && strPath.Length > 0 )
			{
				if (Path.IsPathRooted(strPath))
				{
					strResult = Path.GetPathRoot(strPath);
					if (strResult.Length > 0 && !strResult.EndsWith("\\"))
					{
						strResult += "\\";
					}
				}
			}

			return strResult;
		}


		public static string GetCaseFileSpec(string strCaseFolder)
		{
			string strResult = "";

			if (strCaseFolder != null && strCaseFolder.Length > 0)
			{
				strResult = strCaseFolder;
			}
			else
			{
				strResult = Environment.CurrentDirectory;
			}

			if (!strResult.EndsWith("\\"))
			{
				strResult += "\\";
			}
			strResult += "oc_dbase.mdb";

			return strResult;
		}

		public static bool CaseExists(string strCaseFolder)
		{
			return File.Exists(GetCaseFileSpec(strCaseFolder));
		}

		public static string BoolToString(bool bValue)
		{
			return (bValue.ToString().ToLower());
		}


		public static bool StringToBool(string strValue, ref bool bIsBoolean)
		{
			bool bResult = false;

			switch (strValue.ToLower())
			{
				case "true":
				case "yes":
				case "1":
				case "-1":
					bIsBoolean = true;
					bResult = true;
					break;
				case "false":
				case "no":
				case "0":
					bIsBoolean = true;
					bResult = false;
					break;
				default:
					bIsBoolean = false;
					bResult = false;
					break;
			}

			return bResult;
		}

		public static bool StringToBool(string strValue)
		{
			bool bDummy = true;

			return (StringToBool(strValue, ref bDummy));
		}

		public static bool IsBoolean(string strValue)
		{
			bool bIsBoolean = true;
			bool bDummy = StringToBool(strValue, ref bIsBoolean);

			return bIsBoolean;
		}


		public static string SQLEncode(string strSQL)
		{
			return (strSQL.Replace("\'", "\'\'"));
		}


		public static string BoolToSQL(bool bValue)
		{
			if (!bValue)
			{
				return "0";
			}
			return "-1";
		}

		public static EOCMediaTypes GetTypeFromString(string strType)
		{
			EOCMediaTypes eResult = EOCMediaTypes.Unknown;

			try
			{
				if (strType != null && strType.Length > 0)
				{
					foreach (EOCMediaTypes theType in Enum.GetValues(typeof(EOCMediaTypes)))
					{
						if (string.Compare(theType.ToString(), strType, true) == 0)
						{
							eResult = theType;
							break;
						}
					}
				}
			}
			catch
			{
			}
			return eResult;
		}

		/*** Color Conversion Functions ***/

		public static string ColorToString(string strPrefix, Color sysColor, string strSuffix)
		{
			string strResult = "";
			try
			{
				strResult = strPrefix + sysColor.R.ToString("x2") + sysColor.G.ToString("x2") + sysColor.B.ToString("x2") + strSuffix;
			}
			catch
			{
				strResult = strPrefix + "000000" + strSuffix;
			}
			return strResult;
		}

		public static string ColorToString(string strPrefix, Color sysColor) 
		{ 
			return (ColorToString(strPrefix, sysColor, "")); 
		}

		public static string ColorToString(Color sysColor) 
		{ 
			return (ColorToString("0x", sysColor, "")); 
		}

		public static string ColorToString(int iRGBColor) 
		{ 
			return (ColorToString(Color.FromArgb(iRGBColor))); 
		}

		public static int StringToRGBColor(string strRGBColor)
		{
			int nResult = 0;

			try
			{
				if (strRGBColor.StartsWith("0X") || strRGBColor.StartsWith("0x") || strRGBColor.StartsWith("ox"))
				{
					strRGBColor = strRGBColor.Substring(2);
				}

				nResult = int.Parse(strRGBColor, System.Globalization.NumberStyles.HexNumber);
			}
			catch
			{
			}

			return nResult;
		}

		public static Color StringToSysColor(string strRGBColor)
		{
			return (Color.FromArgb(StringToRGBColor(strRGBColor)));
		}

		/*** These functions are used to compare strings for complex sorts **/
		public static int StrCompare(string strString1, string strString2, bool bIgnoreCase)
		{
			bool bNumeric1 = false;
			bool bNumeric2 = false;
			bool bAlpha1 = false;
			bool bAlpha2 = false;
			bool bAlnum1 = false;
			bool bAlnum2 = false;
			int iIdx1 = -1;
			int iIdx2 = -1;
			int iResult = 0;

			// Can't deal with null strings
			if (strString1 == null && strString2 == null)
			{
				return (0);
			}
			else if (strString1 == null)
			{
				return (-1);
			}
			else if (strString2 == null)
			{
				return (1);
			}

			// Can't deal with empty strings either
			if (strString1.Equals(string.Empty) && strString2.Equals(string.Empty))
			{
				return (0);
			}
			else if (strString1.Equals(string.Empty))
			{
				return (-1);
			}
			else if (strString2.Equals(string.Empty))
			{
				return (1);
			}

			// Punctuation precedes alphanumerics alpha-numerics
			bAlnum1 = Char.IsLetterOrDigit(strString1, 0);
			bAlnum2 = Char.IsLetterOrDigit(strString2, 0);

			if (bAlnum1 && !bAlnum2)
			{
				return (1);
			}
			else if (!bAlnum1 && bAlnum2)
			{
				return (-1);
			}
			// If both are non alpha-numeric fall into comaprison loop

			iIdx1 = 0;
			iIdx2 = 0;
			while (true)
			{
				bNumeric1 = Char.IsDigit(strString1, iIdx1);
				bNumeric2 = Char.IsDigit(strString2, iIdx2);

				// characters are both alphabetic
				if (!bNumeric1 && !bNumeric2)
				{
					bAlpha1 = Char.IsLetter(strString1, iIdx1);
					bAlpha2 = Char.IsLetter(strString2, iIdx2);

					// check that characters are both alphabetic or both non-alphabetic
					if ((bAlpha1 && bAlpha2) || (!bAlpha1 && !bAlpha2))
					{
						if (bAlpha1 && bAlpha2)
						{
							if (bIgnoreCase)
							{
								iResult = (Char.ToLower(strString1[iIdx1])).CompareTo(Char.ToLower(strString2[iIdx2]));
							}
							else
							{
								iResult = (strString1[iIdx1]).CompareTo(strString2[iIdx2]);
							}
						}
						else
						{
							// This should just put punctuation before everything else
							iResult = (strString1[iIdx1]).CompareTo(strString2[iIdx2]);
						}

						if (iResult != 0)
						{
							return (iResult);
						}
					}
					else
					{
						// punctuation precedes alphanumerics
						if (!bAlpha1 && bAlpha2)
						{
							return (-1);
						}
						else if (bAlpha1 && !bAlpha2)
						{
							return (1);
						}
					}
				}
				else if (bNumeric1 && bNumeric2)
				{
					// Here we need to find entire numeric and compare values
					iResult = StrNumCompare(strString1, ref iIdx1, strString2, ref iIdx2);
					if (iResult != 0)
					{
						return (iResult);
					}
				}
				else
				{
					if (bNumeric1)
					{
						return (-1);
					}
					else if (bNumeric2)
					{
						return (1);
					}
				}

				iIdx1++;
				iIdx2++;
				if (iIdx1 >= strString1.Length && iIdx2 >= strString2.Length)
				{
					return (0);
				}
				else if (iIdx1 >= strString1.Length)
				{
					return (-1);
				}
				else if (iIdx2 >= strString2.Length)
				{
					return (1);
				}
			}
		}


		public static int StrNumCompare(string strString1, ref int iIdx1, string strString2, ref int iIdx2)
		{
			int iTemp1 = iIdx1;
			int iTemp2 = iIdx2;
			int iStart1 = iIdx1;
			int iStart2 = iIdx2;
			int iEnd1 = -1;
			int iEnd2 = -1;
			int iLen1 = 0;
			int iLen2 = 0;
			int iResult = -1;
			int idx1 = 0;
			int idx2 = 0;

			FindDigits(strString1, iIdx1, ref iStart1, ref iTemp1);
			FindDigits(strString2, iIdx2, ref iStart2, ref iTemp2);

			// range that will be compared
			iEnd1 = iIdx1;
			iEnd2 = iIdx2;
			// Increment where we are in comparison
			iIdx1 = iStart1 - 1;
			iIdx2 = iStart2 - 1;

			// what we will be comparing
			iLen1 = iStart1 - iTemp1;
			iLen2 = iStart2 - iTemp2;

			if (iLen1 < iLen2)
			{
				iResult = -1;
			}
			else if (iLen1 > iLen2)
			{
				iResult = 1;
			}
			else
			{
				idx1 = iTemp1;
				idx2 = iTemp2;

				while (idx1 <= iIdx1)
				{
					iResult = strString1[idx1].CompareTo(strString2[idx2]);
					if (iResult != 0)
					{
						break;
					}
					idx1++;
					idx2++;
				}
				// Though this means it matches, we may need to add more zeros
				if (iResult == 0)
				{
					iLen1 = iStart1 - iEnd1;
					iLen2 = iStart2 - iEnd2;
					if (iLen1 > iLen2)
					{
						iResult = -1;
					}
					else if (iLen1 < iLen2)
					{
						iResult = 1;
					}
					else
					{
						iResult = 0;
					}
				}
			}
			return (iResult);
		}


		public static void FindDigits(string strString, int iStartIdx, ref int rEndIdx, ref int rNonZero)
		{
			bool bNonZeroSet = false;

			rNonZero = iStartIdx;
			rEndIdx = iStartIdx;
			while (Char.IsDigit(strString[rEndIdx]))
			{
				if (!bNonZeroSet && strString[rEndIdx] == '0')
				{
					rNonZero += 1;
				}
				else
				{
					bNonZeroSet = true;
				}
				rEndIdx += 1;
				if (rEndIdx >= strString.Length)
				{
					break;
				}
			}
		}


		public static string SecondsToString(double dSeconds, int iPrecision)
		{
			string strResult = "";
			string strPart = "";
			int iIdx = 0;

			try
			{
				dSeconds = Math.Round(dSeconds, iPrecision);

				TimeSpan t = TimeSpan.FromSeconds(dSeconds);

				strResult = string.Format("{0:00}:{1:00}:{2:00}",
								t.Hours + t.Days * 24,
								t.Minutes,
								t.Seconds);

				if (iPrecision > 0 && t.Milliseconds > 0)
				{
					strPart = (((double)t.Milliseconds) / 1000).ToString();
					iIdx = strPart.IndexOf('.');
					if (iIdx >= 0)
					{
						strPart = strPart.Substring(iIdx + 1);
					}
					while (strPart.Length < iPrecision)
					{
						strPart += "0";
					}
					if (strPart.Length > iPrecision)
					{ 
						strPart = strPart.Substring(0, iPrecision);
					}

					strResult = strResult + "." + strPart;
				}
			}
			catch
			{
				strResult = dSeconds.ToString();
			}
			return (strResult);
		}

		public static string SecondsToString(double dSeconds)
		{ 
			return (SecondsToString(dSeconds, 1));
		}

		public static string GetWinFolder()
		{
			string strResult = Environment.GetEnvironmentVariable("windir");

			// We should always get something here
			// Was using c:\windows, but mnay people straight upgraded to windows 8 with out reboot
			if (string.IsNullOrEmpty(strResult.Trim()))
			{
				strResult = "c:\\";
			}

			if (!strResult.EndsWith("\\"))
			{
				strResult += "\\";
			}

			return (strResult);
		}

		public static bool OpenWinFileExplorer(string strSelection)
		{
			string strArgs = string.Format("/select,\"{0}\"", strSelection);
			ProcessStartInfo pInfo = new ProcessStartInfo(COCHelper.GetWinFolder() + "explorer.exe");

			pInfo.Arguments = strArgs;
			pInfo.WindowStyle = ProcessWindowStyle.Normal;
			pInfo.UseShellExecute = true;
			Process.Start(pInfo);
			return (true);
		}

		public static bool IsNumeric(string asciiString)
		{
			bool bResult = (asciiString.Length > 0);

			try
			{
				for (int i = 0; i < asciiString.Length; i++)
				{
					if (!char.IsDigit(asciiString[i]))
					{
						bResult = false;
						break;
					}
				}
			}
			catch
			{
			}

			return bResult;
		}

		public static bool IsNetworkConnected()
		{
			// 1) Get all Netowrk interfaces
			System.Net.NetworkInformation.NetworkInterface[] niInterfaces
				= System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();

			bool bResult = false;

			foreach (System.Net.NetworkInformation.NetworkInterface niInt in niInterfaces)
			{
				if (niInt.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback
					&& niInt.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Tunnel
					&& niInt.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
				{
					bResult = true;
				}
			}

			return bResult;
		}
	}
}
