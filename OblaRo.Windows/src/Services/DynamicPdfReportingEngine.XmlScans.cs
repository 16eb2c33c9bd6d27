/*
 * Reads report settings, transcript line limits, scene ranges and transcript names out of XML
 * report definitions into fields of the enclosing report object, and also builds transcript pages
 * with DynamicPDF tables. Each reclusive* method walks the element tree depth-first through
 * FirstChild/NextSibling and ignores non-element nodes, so text and comments never match. Element
 * and attribute names are compared in lower case, so matching is case-insensitive. The scene-range
 * walk fills firstSeneDesignation and lastSeneDesignation, which addTimes later uses to label the
 * scene row if seneDesignation is still empty. addTimes shares tblInner, tblInner2, page and
 * prLines with its callers and replaces them whenever a page fills.
 */
using ceTe.DynamicPDF;
using ceTe.DynamicPDF.PageElements;
using OblaRo.Services;
using OblaRo.Extensions;
using System;
using System.Xml;

namespace OblaRo.Windows.Services
{
	public partial class DynamicPdfReportingEngine : ServiceBase, ILegacyPdfReportingEngine
	{
		private partial class DynamicPdfReport
		{
			/// <summary>
			/// Copies every recognised attribute of each "report" element into the matching field,
			/// then recurses into the children of every element, including the report element
			/// itself. With several report elements, a later one overwrites values set by an
			/// earlier one.
			/// </summary>
			private void reclusiveFormat(XmlNode xnod)
			{
				if ( xnod.NodeType == XmlNodeType.Element )
				{
					XmlNode vcSibling;
					XmlNamedNodeMap defAttributes = xnod.Attributes;
					if ( xnod.Name.ToLower() == "report" )
					{
						foreach ( XmlNode attribute in defAttributes )
						{
							if ( attribute.Name.ToLower() == "type" )
							{
								m_reportType = attribute.Value;
							}
							else if ( attribute.Name.ToLower() == "format" )
							{
								m_reportFormat = attribute.Value;
							}
							else if ( attribute.Name.ToLower() == "imageurl" )
							{
								m_ImageUrl = attribute.Value;
							}
							else if ( attribute.Name.ToLower() == "printcolorkey" )
							{
								m_printColorKey = attribute.Value;
							}
							else if ( attribute.Name.ToLower() == "includecoverpage" )
							{
								// Any value other than "no" in any letter case, including an empty
								// string, turns the cover page on.
								m_includeCoverPage = ( ( attribute.Value.ToLower() == "no" ) ? false : true );
							}
							else if ( attribute.Name.ToLower() == "firstpagefull" )
							{
								m_firstPageFull = attribute.Value;
							}
							else if ( attribute.Name.ToLower() == "fontname" )
							{
								string strFont = attribute.Value.ToLower();
								// The name is lowered before the switch, so the default branch
								// asks System.Drawing for the lowered name, such as "arial"; both
								// regular and bold are loaded at size 12.
								switch ( strFont )
								{
									case "courier":
										m_UserFontName = Font.Courier;
										m_UserBFontName = Font.CourierBold;
										break;
									case "helvetica":
										m_UserFontName = Font.Helvetica;
										m_UserBFontName = Font.HelveticaBold;
										break;
									case "timesroman":
									case "times new roman":
									case "times":
									case "roman":
										m_UserFontName = Font.TimesRoman;
										m_UserBFontName = Font.TimesBold;
										break;
									case "ms sans serif":
									case "microsoft sans serif":
									case "sans serif":
										// Uses the platform's generic sans-serif family name
										// rather than the attribute text.
										m_UserFontName = Font.LoadSystemFont( new System.Drawing.Font( System.Drawing.FontFamily.GenericSansSerif.Name, 12 ) );
										m_UserBFontName = Font.LoadSystemFont( new System.Drawing.Font( System.Drawing.FontFamily.GenericSansSerif.Name, 12, System.Drawing.FontStyle.Bold ) );
										break;
									default:
										m_UserFontName = Font.LoadSystemFont( new System.Drawing.Font( strFont, 12 ) );
										m_UserBFontName = Font.LoadSystemFont( new System.Drawing.Font( strFont, 12, System.Drawing.FontStyle.Bold ) );
										break;
								}
							}
							else if ( attribute.Name.ToLower() == "fontsize" )
							{
								m_UserFontSize = attribute.Value;
								// An empty value becomes 12. Any other text that is not a float
								// makes float.Parse throw, and nothing here catches it.
								m_UFontSize = float.Parse( ( m_UserFontSize == null || m_UserFontSize == string.Empty ) ? "12" : m_UserFontSize );
							}
							else if ( attribute.Name.ToLower() == "wordwrapenabled" )
							{
								m_UserwordWrapEnabled = attribute.Value;
							}
							else if ( attribute.Name.ToLower() == "condensedfontname" )
							{
								string strFont = attribute.Value;
								// Only the switch key is lowered; the default branch passes the
								// attribute text with its case unchanged.
								switch ( strFont.ToLower() )
								{
									case "courier":
										m_UserFontName_C = Font.Courier;
										m_UserBFontName_C = Font.CourierBold;
										break;
									case "helvetica":
										m_UserFontName_C = Font.Helvetica;
										m_UserBFontName_C = Font.HelveticaBold;
										break;
									case "timesroman":
									case "times new roman":
									case "times":
									case "roman":
										m_UserFontName_C = Font.TimesRoman;
										m_UserBFontName_C = Font.TimesBold;
										break;
									case "ms sans serif":
									case "microsoft sans serif":
									case "sans serif":
										m_UserFontName_C = Font.LoadSystemFont( new System.Drawing.Font( System.Drawing.FontFamily.GenericSansSerif.Name, 12 ) );
										m_UserBFontName_C = Font.LoadSystemFont( new System.Drawing.Font( System.Drawing.FontFamily.GenericSansSerif.Name, 12, System.Drawing.FontStyle.Bold ) );
										break;
									default:
										m_UserFontName_C = Font.LoadSystemFont( new System.Drawing.Font( strFont, 12 ) );
										m_UserBFontName_C = Font.LoadSystemFont( new System.Drawing.Font( strFont, 12, System.Drawing.FontStyle.Bold ) );
										break;
								}
							}
							else if ( attribute.Name.ToLower() == "condensedfontsize" )
							{
								string strFontSize = attribute.Value;
								try
								{
									// Empty text gives 6, and unparsable text also lands on 6
									// through the catch, so this attribute never throws.
									m_UFontSize_C = float.Parse( ( strFontSize == null || strFontSize == string.Empty ) ? "6" : strFontSize );
								}
								catch
								{
									m_UFontSize_C = 6;
								}
							}
							else if ( attribute.Name.ToLower() == "minhighlightlightness" )
							{
								double dLightness = 0;
								// On a failed parse the earlier lightness value stays as it was.
								if ( Double.TryParse( attribute.Value, out dLightness ) )
								{
									m_dUserMinHighlightLightness = dLightness;
								}
							}
							else if ( attribute.Name.ToLower() == "highlighttranscripttext" )
							{
								// Only "yes", in any case, turns highlighting on; every other
								// value turns it off.
								m_bUserHighlightTranscriptText = attribute.Value != null && attribute.Value.ToLower() == "yes";
							}
						}
					}
					// Children are walked for every element, so report elements nested at any
					// depth are found.
					if ( xnod.HasChildNodes )
					{
						vcSibling = xnod.FirstChild;
						while ( vcSibling != null )
						{
							reclusiveFormat( vcSibling );
							vcSibling = vcSibling.NextSibling;
						}
					}
				}
			}

			/// <summary>
			/// Takes linesperpage and maxlinelength from "transcript" elements, but only while the
			/// field still holds "0". The first transcript that supplies a non-zero value therefore
			/// wins, for example "55" then "60" leaves "55".
			/// </summary>
			private void reclusiveLength( XmlNode xnod )
			{
				if ( xnod.NodeType == XmlNodeType.Element )
				{
					XmlNode vcSibling;
					XmlNamedNodeMap defAttributes = xnod.Attributes;
					if ( xnod.Name.ToLower() == "transcript" )
					{
						foreach ( XmlNode attribute in defAttributes )
						{
							if ( attribute.Name.ToLower() == "linesperpage" )
							{
								if ( m_linePerPage == "0" )
								{
									m_linePerPage = attribute.Value;
								}
							}
							else if ( attribute.Name.ToLower() == "maxlinelength" )
							{
								if ( m_maxLineLength == "0" )
								{
									m_maxLineLength = attribute.Value;
								}
							}
						}
					}
					if ( xnod.HasChildNodes )
					{
						vcSibling = xnod.FirstChild;
						while ( vcSibling != null )
						{
							reclusiveLength( vcSibling );
							vcSibling = vcSibling.NextSibling;
						}
					}
				}
			}


			/// <summary>
			/// Records the page:number of the first "line" element as firstSeneDesignation and
			/// keeps overwriting lastSeneDesignation with later ones. It stops descending into any
			/// non-line element once both ends are known.
			/// </summary>
			private void reclusiveSeneDesignation( XmlNode xnod )
			{
				if ( xnod.NodeType == XmlNodeType.Element )
				{
					XmlNode vcSibling;
					XmlNamedNodeMap defAttributes = xnod.Attributes;
					if ( xnod.Name.ToLower() == "line" )
					{
						string pageNumber = null;
						string senenNumber = null;
						foreach ( XmlNode attribute in defAttributes )
						{
							if ( attribute.Name.ToLower() == "page" )
							{
								pageNumber = attribute.Value;
							}
							else if ( attribute.Name.ToLower() == "number" )
							{
								senenNumber = attribute.Value;
							}
							// Checked after each attribute. For page="3" number="7", "3:7" is
							// stored once the second of the two has been read; later lines, such
							// as page="3" number="9", go to the else branch and set the last value
							// to "3:9".
							if ( firstSeneDesignation == null || firstSeneDesignation == string.Empty )
							{
								if ( pageNumber != null && senenNumber != null )
								{
									firstSeneDesignation = pageNumber + ":" + senenNumber;
								}
							}
							else
							{
								if ( pageNumber != null && senenNumber != null )

									lastSeneDesignation = pageNumber + ":" + senenNumber;
							}
						}
						if ( xnod.HasChildNodes )
						{
							vcSibling = xnod.FirstChild;
							while ( vcSibling != null )
							{
								reclusiveSeneDesignation( vcSibling );
								vcSibling = vcSibling.NextSibling;
							}
						}
					}
					else
					{
						// After both ends are found, the next non-line element composes the range,
						// e.g. "3:7-3:9", and its own subtree is skipped. If no such element is
						// reached, seneDesignation stays unset here and addTimes fills it in.
						if ( firstSeneDesignation != null && firstSeneDesignation != string.Empty && lastSeneDesignation != null && lastSeneDesignation != string.Empty )
						{
							seneDesignation = firstSeneDesignation + "-" + lastSeneDesignation;
						}
						else
						{
							if ( xnod.HasChildNodes )
							{
								vcSibling = xnod.FirstChild;
								while ( vcSibling != null )
								{
									reclusiveSeneDesignation( vcSibling );
									vcSibling = vcSibling.NextSibling;
								}
							}
						}
					}

				}
			}

			/// <summary>
			/// Parses the whole file into an XmlDocument and returns m_TranscriptName. The field is
			/// not cleared first, so names gathered before this call stay at the front of the
			/// result.
			/// </summary>
			private string getTranscriptNames( string xmlFileName )
			{
				XmlTextReader xmlR = new XmlTextReader( xmlFileName );
				xmlR.WhitespaceHandling = WhitespaceHandling.None;
				// With no resolver, external entities and DTDs referenced by the file are not
				// fetched.
				xmlR.XmlResolver = null;
				XmlDocument xmlD = new XmlDocument();
				xmlD.Load( xmlR );
				xmlR.Close();
				XmlNode root = xmlD.DocumentElement;
				reclusiveTranscriptNames( root );
				return m_TranscriptName;
			}

			/// <summary>
			/// Collects the name attribute of each "transcript" element. It does not descend into a
			/// transcript, so transcripts nested inside another transcript are not seen.
			/// </summary>
			private void reclusiveTranscriptNames( XmlNode xnod )
			{
				XmlNode vcSibling;
				if ( xnod.NodeType == XmlNodeType.Element )
				{
					XmlNamedNodeMap defAttributes = xnod.Attributes;
					if ( xnod.Name.ToLower() == "transcript" )
					{
						foreach ( XmlNode attribute in defAttributes )
						{
							if ( attribute.Name.ToLower() == "name" )
							{
								// Names are joined with ";", so transcripts "A" and "B" give
								// "A;B". The first name is appended to null or empty, which yields
								// just "A".
								if ( m_TranscriptName != null && m_TranscriptName != string.Empty )
								{
									m_TranscriptName = m_TranscriptName + ";" + attribute.Value;
								}
								else
								{
									m_TranscriptName += attribute.Value;
								}
							}
						}
					}
					else
					{
						if ( xnod.HasChildNodes )
						{
							vcSibling = xnod.FirstChild;
							while ( vcSibling != null )
							{
								reclusiveTranscriptNames( vcSibling );
								vcSibling = vcSibling.NextSibling;
							}
						}
					}
				}
			}

			/// <summary>
			/// Shrinks the size in 0.5-point steps until GetTextSize reports a width no wider than
			/// cellWidth. The do-while always takes at least one step, so text that already fits at
			/// 9 still comes back as 8.5. Null or empty text returns the size unchanged.
			/// </summary>
			private float getFontSize( string text, string fontName, float fontSize, float cellWidth )
			{
				if ( text != null && text != string.Empty )
				{
					System.Drawing.SizeF sFSize = GetTextSize( text, fontName, fontSize );
					do
					{
						fontSize -= 0.5f;
						sFSize = GetTextSize( text, fontName, fontSize );
					}
					while ( sFSize.Width > cellWidth );
				}

				return fontSize;
			}

			/// <summary>
			/// Drops one trailing character at a time until the measured width fits maxWidth,
			/// keeping the font size fixed. Null or empty text is returned as given.
			/// </summary>
			private string clipText( string text, string fontName, float fontSize, float maxWidth )
			{
				System.Drawing.SizeF sFSize = System.Drawing.SizeF.Empty;
				if ( text != null && text != string.Empty )
				{
					sFSize = GetTextSize( text, fontName, fontSize );
					while ( sFSize.Width > maxWidth )
					{
						text = text.Substring( 0, text.Length - 1 );
						sFSize = GetTextSize( text, fontName, fontSize );
					}
				}
				return text;
			}

			/// <summary>
			/// Appends a separator rule and the "title" attribute of timesNode to the current inner
			/// table, starting a fresh framed page with new tables when the line count reaches 38.
			/// tblInner2 must already exist, because rows are added to it outside the guarded
			/// block.
			/// </summary>
			private void addTimes( ceTe.DynamicPDF.Document document, System.Xml.XmlNode timesNode )
			{
				System.Xml.XmlNamedNodeMap lineAttribute = timesNode.Attributes;

				// Labels the scene cell once. It uses "first-last" when both ends are known,
				// otherwise whichever single end exists, and caches the text in seneDesignation so
				// later calls leave the cell alone.
				if ( tblInner != null && tblInner2 != null && rowScene != null && rowScene.Cells.Count > 0 )
				{
					if ( seneDesignation == null || seneDesignation == string.Empty )
					{
						if ( firstSeneDesignation != null && firstSeneDesignation != string.Empty && lastSeneDesignation != null && lastSeneDesignation != string.Empty )
						{
							rowScene.Cells[ 0 ].Text = firstSeneDesignation + "-" + lastSeneDesignation;
							seneDesignation = rowScene.Cells[ 0 ].Text;
						}
						else if ( firstSeneDesignation != null && firstSeneDesignation != string.Empty )
						{
							rowScene.Cells[ 0 ].Text = firstSeneDesignation;
							seneDesignation = rowScene.Cells[ 0 ].Text;
						}
						else if ( lastSeneDesignation != null && lastSeneDesignation != string.Empty )
						{
							rowScene.Cells[ 0 ].Text = lastSeneDesignation;
							seneDesignation = rowScene.Cells[ 0 ].Text;
						}
					}
				}

				// The underscore text in TimesBold 15, spanning four columns with a white border,
				// draws a full-width rule between entries.
				Row2 rowFullLine = tblInner2.Rows.Add( 15 );
				Cell2 cellFullLine = rowFullLine.Cells.Add( "_____________________________________________________________________", Font.TimesBold, 15, RgbColor.Black, RgbColor.White, 4 );
				cellFullLine.Border.Color = RgbColor.White;
				cellFullLine.Align = TextAlign.Left;

				prLines += 1;
				// Each call counts one line, so the 38th call since the last break, with prLines
				// going from 37 to 38, starts a new page and resets the count to 0.
				if ( prLines >= 38 )
				{
					if ( tblInner != null && tblInner2 != null )
					{
						prPageNo += 1;
						prLines = 0;

						//Add Inner Table To The Page
						Row2 rowTable = tblInner.Rows.Add( 600 );
						Cell2 cellTable = rowTable.Cells.Add( tblInner2, 2 );
						cellTable.Align = TextAlign.Center;

						page.Elements.Add( tblInner );


						// The new page is added to the document before anything is drawn on it,
						// and page then refers to it for all later elements.
						page = new Page();
						document.Pages.Add( page );

						Path oPath = new Path( 50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true );
						page.Elements.Add( oPath );


						//Add Rectangle
						Rectangle rectParent = new Rectangle( -5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid );
						// The dim-gray rectangle forms the outer frame; the white one drawn over
						// it, starting 20 points lower, forms the body.
						rectParent.CornerRadius = 20;
						Rectangle rect = new Rectangle( -5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid );
						rect.CornerRadius = 25;

						page.Elements.Add( rectParent );
						page.Elements.Add( rect );

						//Create Inner Table
						tblInner = new Table2( 0, -15, 550, 700 );
						tblInner.Border.Color = RgbColor.White;
						tblInner.CellDefault.Align = TextAlign.Center;
						tblInner.CellDefault.Border.LineStyle = LineStyle.None;
						tblInner.CellDefault.Border.Width = 0;
						tblInner.Border.Right.LineStyle = LineStyle.None;
						tblInner.Border.Left.LineStyle = LineStyle.None;
						tblInner.Border.Top.LineStyle = LineStyle.None;
						tblInner.Border.Bottom.LineStyle = LineStyle.None;
						//Adjust Column Widths
						Column2 colInner1LeftBiColor = tblInner.Columns.Add( 530 );
						colInner1LeftBiColor.CellDefault.Align = TextAlign.Center;
						tblInner.Columns.Add( 1 );

						Row2 rowPageNumberBiColor = tblInner.Rows.Add( 30, m_UserBFontName, 9 );
						// Builds "mediaId-name" when both are set, for example "M1-Intro", or
						// either value alone, or an empty string.
						string strPresentationInfo = string.Empty;
						if ( presentationMediaId != null && presentationMediaId != string.Empty )
						{
							strPresentationInfo += presentationMediaId;
							if ( presentationName != null && presentationName != string.Empty )
							{
								strPresentationInfo = strPresentationInfo + "-" + presentationName;
							}
						}
						else
						{
							if ( presentationName != null && presentationName != string.Empty )
							{
								strPresentationInfo += presentationName;
							}
						}
						Cell2 cellPageBiColor = rowPageNumberBiColor.Cells.Add( strPresentationInfo );
						// Starts at 9 points and shrinks to fit 530. Empty header text keeps 9,
						// because getFontSize leaves empty text unchanged.
						float fCellWidth = getFontSize( strPresentationInfo, m_UserBFontName.Name, 9, 530 );
						cellPageBiColor.FontSize = fCellWidth;

						cellPageBiColor.Align = TextAlign.Center;
						cellPageBiColor.Border.Right.LineStyle = LineStyle.None;
						cellPageBiColor.Border.Left.LineStyle = LineStyle.None;
						cellPageBiColor.Border.Top.LineStyle = LineStyle.None;
						cellPageBiColor.Border.Bottom.LineStyle = LineStyle.None;
						cellPageBiColor.VAlign = VAlign.Bottom;
						cellPageBiColor.TextColor = RgbColor.White;


						// Left empty at this point, white, 8-point Helvetica and right-aligned, so
						// text set in it later lines up with the header.
						Cell2 cTranscriptName = rowPageNumberBiColor.Cells.Add( "" );
						cTranscriptName.Font = Font.Helvetica;
						cTranscriptName.FontSize = 8;
						cTranscriptName.Align = TextAlign.Right;
						cTranscriptName.Border.Left.LineStyle = LineStyle.None;
						cTranscriptName.Border.Right.LineStyle = LineStyle.None;
						cTranscriptName.Border.Top.LineStyle = LineStyle.None;
						cTranscriptName.Border.Bottom.LineStyle = LineStyle.None;

						cTranscriptName.VAlign = VAlign.Bottom;
						cTranscriptName.TextColor = RgbColor.White;


						//Create Table 2
						tblInner2 = new Table2( 15, -5, 573, 650 );
						//***Set Cell Default Properties
						//Default Padding
						tblInner2.CellDefault.Padding.Value = 0;
						//CellSpacing
						tblInner2.CellSpacing = 0;
						//Default Border Settings
						tblInner2.CellDefault.Border.LineStyle = LineStyle.None;
						tblInner2.CellDefault.Border.Width = 0;
						tblInner2.Border.LineStyle = LineStyle.None;
						tblInner2.Border.Left.LineStyle = LineStyle.None;
						tblInner2.Border.Right.LineStyle = LineStyle.None;
						tblInner2.Border.Top.LineStyle = LineStyle.None;
						tblInner2.Border.Bottom.LineStyle = LineStyle.None;
						//Adjust Column Widths
						Column2 colLeftBi = tblInner2.Columns.Add( 90 );
						colLeftBi.CellDefault.Align = TextAlign.Center;
						Column2 colMiddleBi = tblInner2.Columns.Add( 370 );
						colMiddleBi.CellDefault.Align = TextAlign.Left;
						Column2 colRightBi = tblInner2.Columns.Add( 63 );
						colRightBi.CellDefault.Align = TextAlign.Center;

						//Page/Line,Source &ID
						Row2 rowScene1_Bi = tblInner2.Rows.Add( 10 );
						// Each header cell gets a 1-point black bottom border, which underlines
						// the column titles.
						Cell2 c2 = rowScene1_Bi.Cells.Add( "Page/Line", m_UserBFontName, 10 );
						c2.Align = TextAlign.Center;
						c2.TextColor = RgbColor.Black;
						c2.Border.Bottom.Color = RgbColor.Black;
						c2.Border.Bottom.Width = 1;
						c2.Border.Bottom.LineStyle = LineStyle.Solid;
						c2.Border.Right.Color = RgbColor.Black;
						c2.Border.Right.Width = 0;
						c2.Border.Right.LineStyle = LineStyle.Solid;

						Cell2 c3 = rowScene1_Bi.Cells.Add( "Source", m_UserBFontName, 10 );
						c3.Align = TextAlign.Center;
						c3.TextColor = RgbColor.Black;
						c3.Border.Bottom.Color = RgbColor.Black;
						c3.Border.Bottom.Width = 1;
						c3.Border.Bottom.LineStyle = LineStyle.Solid;
						c3.Border.Right.Color = RgbColor.Black;
						c3.Border.Right.Width = 0;
						c3.Border.Right.LineStyle = LineStyle.Solid;

						Cell2 c4 = rowScene1_Bi.Cells.Add( "ID", m_UserBFontName, 10 );
						c4.Align = TextAlign.Center;
						c4.TextColor = RgbColor.Black;
						c4.Border.Bottom.Color = RgbColor.Black;
						c4.Border.Bottom.Width = 1;
						c4.Border.Bottom.LineStyle = LineStyle.Solid;

						// Two empty 8-high rows separate the header from the first entry.
						tblInner2.Rows.Add( 8 );
						tblInner2.Rows.Add( 8 );
					}
				}

				//SCENE DESIGNATION
				string strDesignator = null;
				// If the node has no title attribute, strDesignator stays null and the title cell
				// is still added.
				foreach ( XmlNode attribute in lineAttribute )
				{
					if ( attribute.Name.ToLower() == "title" )
					{
						strDesignator = attribute.Value.ToString();
					}
				}

				// The first 8-high row stays empty as spacing; the title goes into the second row,
				// spanning four columns.
				Row2 row5 = tblInner2.Rows.Add( 8 );
				Row2 row6 = tblInner2.Rows.Add( 8 );

				Cell2 c5 = row6.Cells.Add( strDesignator, m_UserFontName, 11, RgbColor.Black, RgbColor.White, 4 );
				c5.Border.Color = RgbColor.White;
				c5.Align = TextAlign.Left;
			}
		}
	}
}
