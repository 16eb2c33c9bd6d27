/*
 * Builds the standard transcript PDF layout from a report XML tree. createCurvedTranscriptStandard
 * walks the tree depth-first and keeps its progress in shared fields: report attributes set the
 * cover title and ID, highlighter elements fill tblHighLights, transcript elements reset the page
 * and line counters and draw cover details, and line elements add rows to the current page's
 * tables. A page's tables are added to that page only when the next page or transcript begins, so
 * the last open page depends on a later step. The CreateReport overloads store file names and the
 * PDF type before calling the status-only CreateReport, and ProcessCoverPage can drop the first
 * page afterwards.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Xml;
using OblaRo.Reporting;
using OblaRo.Services;
using OblaRo.Threading;
using System.Text.RegularExpressions;
using ceTe.DynamicPDF;
using DynamicPDF = ceTe.DynamicPDF;

using Label                   = ceTe.DynamicPDF.PageElements.Label;
using Path                    = ceTe.DynamicPDF.PageElements.Path;
using Column                  = ceTe.DynamicPDF.PageElements.Column2;
using Table                   = ceTe.DynamicPDF.PageElements.Table2;
using Color                   = ceTe.DynamicPDF.Color;
using Font                    = ceTe.DynamicPDF.Font;
using Align                   = ceTe.DynamicPDF.TextAlign;
using Vertical                = ceTe.DynamicPDF.VAlign;
using RgbColor                = ceTe.DynamicPDF.RgbColor;
using LineStyle               = ceTe.DynamicPDF.LineStyle;

namespace OblaRo.Windows.Services
{
	public partial class DynamicPdfReportingEngine : ServiceBase, ILegacyPdfReportingEngine
	{
		private partial class DynamicPdfReport
		{
			/// <summary>
			/// When the cover page is excluded, the document is replaced through the ref parameter
			/// by a new one that shares the template and holds every page but the first. pageCount
			/// and the label index both drop by one, so 5 pages with index 1 become 4 pages with
			/// index 0.
			/// </summary>
			private void ProcessCoverPage(
	            ref DynamicPDF.Document doc,
                out int pageCount,
                out int firstLabeledPageNumberIndex)
			{
				// Index 1 skips the cover page when page labels are numbered; the excluded-cover
				// branch lowers it to 0.
				firstLabeledPageNumberIndex = 1;

				pageCount = doc.Pages.Count;
				if (!m_includeCoverPage)
				{
		            // if we don't want the cover page, strip it from the document
                    var filteredDoc = new DynamicPDF.Document
                    {
                        Template = doc.Template,
                    };

                    // Skip(1) discards only the first page; the remaining Page objects are added
                    // to the new document in their original order.
                    foreach (var page in doc.Pages.Cast<DynamicPDF.Page>().Skip(1))
                        filteredDoc.Pages.Add(page);

                    doc = filteredDoc;
                    firstLabeledPageNumberIndex = firstLabeledPageNumberIndex - 1;
                    pageCount = pageCount - 1;
				}
			}

			/// <summary>
			/// Only XMLFilename is set here; PDFFilename and PdfType keep whatever values they
			/// already had before the shared CreateReport(status) runs.
			/// </summary>
			public void CreateReport(string xmlFilename, IExecutionStatus status)
			{
				this.XMLFilename = xmlFilename;

				CreateReport(status);
			}


            public void CreateReport(string xmlFilename, string pdfFilename, IExecutionStatus status)
			{
				this.XMLFilename = xmlFilename;
				this.PDFFilename = pdfFilename;

				CreateReport(status);
			}

			/// <summary>
			/// Setting all three properties before delegating means the shared overload sees the
			/// PDF type chosen here.
			/// </summary>
			public void CreateReport(string xmlFilename, string pdfFilename, PDFType pdfType, IExecutionStatus status)
			{
				this.XMLFilename = xmlFilename;
				this.PDFFilename = pdfFilename;
				this.PdfType = pdfType;

				CreateReport(status);
			}

			/// <summary>
			/// Handles one node and then recurses into its children with intLevel + 1, so
			/// attributes of a parent element are applied before any of its descendants.
			/// Non-element nodes such as text or comments are ignored, together with their
			/// subtrees.
			/// </summary>
			private void createCurvedTranscriptStandard(XmlNode xnod, int intLevel, DynamicPDF.Document document)
			{
				if (xnod.NodeType == XmlNodeType.Element)
				{
					var nodeMap = xnod.Attributes;

					if (xnod.Name.ToLower() == "report")
					{
						// Both values are cleared first so a report element without these
						// attributes does not inherit a previous report's cover text.
						this.coverID = null;
						this.coverTitle = null;

						foreach (XmlNode item in nodeMap)
						{
							if (item.Name.ToLower() == "covertitle")
								this.coverTitle = item.Value;
							else if (item.Name.ToLower() == "coverid")
								this.coverID = item.Value;
						}
					}

					if (xnod.Name.ToLower() == "highlighter")
					{
						// Each highlighter becomes one row; its position in tblHighLights later
						// decides which highlight column on the page shows its color.
						DataRow highLightRow = this.tblHighLights.NewRow();

						foreach (XmlNode item in nodeMap)
						{
							// A number attribute of 2 stores the ID "H2", which line elements
							// match through their attribute h2.
							if (item.Name.ToLower() == "number")
								highLightRow["ID"] = "H" + item.Value;
							else if (item.Name.ToLower() == "name")
								highLightRow["Name"] = item.Value;
							else if (item.Name.ToLower() == "color")
							{
								try
								{
									// HTML-style values such as a hex code are parsed first; when
									// FromHtml throws, the value is treated as a known color name
									// instead.
									string colorName = ColorTranslator.FromHtml(item.Value.ToString()).Name;
									highLightRow["Color"] = colorName;
								}
								catch
								{
									var colorName = System.Drawing.Color.FromName(item.Value.ToString()).Name;
									highLightRow["Color"] = colorName;
								}
							}
						}

						// Used starts false and is set true only when a line actually shows this
						// highlighter's color.
						highLightRow["Used"] = false;
						this.tblHighLights.Rows.Add(highLightRow);
					}
					if (xnod.Name.ToLower() == "transcript")
					{
						// Each transcript counts toward the cover pages, and resetting pageNo to 0
						// makes the first line element start a fresh page layout.
						this.coverPageCount++;
						this.lineNo = 0;
						this.pageNo = 0;

						foreach (XmlNode item in nodeMap)
						{
							if (item.Name.ToLower() == "name")
								this.transcriptName = item.Value;
							else if (item.Name.ToLower() == "date")
							{
								this.transcriptDate = item.Value;
								// Parsable dates are rewritten as MM-dd-yyyy; anything
								// DateTime.Parse rejects is kept exactly as given.
								try { this.transcriptDate = DateTime.Parse(item.Value).ToString("MM-dd-yyyy"); } catch { this.transcriptDate = item.Value; }
							}
							else if (item.Name.ToLower() == "linesperpage")
								this.m_linePerPage = item.Value;
							else if (item.Name.ToLower() == "maxlinelength")
								this.m_maxLineLength = item.Value;
						}

						// The row height shares 650 points of page height among the lines. For 25
						// lines: 650 / 25 = 26, rounded to 26.0, minus 2 gives 24, and
						// m_rowHeight_C is 11.5. For 30 lines: 21.67 rounds to 21.7, giving 19.7,
						// and m_rowHeight_C is 6.5. A value that cannot be parsed falls back to 25
						// lines.
						if (this.m_linePerPage != null && this.m_linePerPage != string.Empty)
						{
							float fLinesPage = 25f;
							try { fLinesPage = float.Parse(this.m_linePerPage); } catch { fLinesPage = 25; }
							this.m_rowHeight = 650f / fLinesPage;
							this.m_rowHeight = (float)System.Math.Round((Decimal)this.m_rowHeight, 1) - 2f;
							this.m_rowHeight_C = 11.5f - (fLinesPage - 25f);
						}

						// Font sizes and cell widths are set here, after the line count is known
						// and before any table for this transcript is built.
						this.setFontsizeAndLineLength(this.PdfType);

						float transcriptNameSize = getFontSize(this.coverTitle, this.m_UserFontName.Name, COVER_TITLE_FONT_SIZE, 500);

						// Cover details are added to the page at transcriptPageIndex only while
						// the document has at most two pages.
						if (document.Pages.Count <= 2)
						{
							this.coverSheetPageYPos = COVER_TRANSCRIPTS_LIST_Y_POSTION;
							this.addTranscriptList(document);

							float presentationSize = getFontSize(this.presentationMediaId, this.m_UserBFontName.Name, 9, 300);

							if (this.coverTitle != null && this.coverTitle != string.Empty)
							{
								transcriptNameSize = COVER_TITLE_FONT_SIZE;
								document.Pages[this.transcriptPageIndex].Elements.Add(new Label(this.coverTitle, 0, 50, 500, 150, this.m_UserFontName, transcriptNameSize, Align.Center, RgbColor.Black));
							}

							// The ID label is white text, and the "ID:" prefix appears only when a
							// cover ID was given; otherwise an empty label is added.
							document.Pages[this.transcriptPageIndex].Elements.Add(new Label(this.coverID == null || this.coverID == string.Empty ? "" : "ID:" + this.coverID, 20, 682, 300, 12, this.m_UserBFontName, presentationSize, Align.Left, RgbColor.White));
							document.Pages[this.transcriptPageIndex].Elements.Add(new Label("Standard Transcript Report", 10, -7, 500, 50, this.m_UserBFontName, 11, Align.Center, RgbColor.White));
						}

						// A transcript that follows another one first closes the previous
						// transcript's last page. It nests the line table inside the outer table
						// and adds a blank label, so only the later "Page n/m" label shows there.
						if (this.tblInner != null && this.tblInner2 != null)
						{
							// The line table fills a 600-point row of the outer table and spans
							// all four header columns.
							DynamicPDF.PageElements.Row2 row = this.tblInner.Rows.Add(600f);
							DynamicPDF.PageElements.Cell2 cell = row.Cells.Add(this.tblInner2, 4);
							cell.Align = new TextAlign?(TextAlign.Center);
							this.page.Elements.Add(this.tblInner);

							this.page.Elements.Add(new Label("  ", 450f, 680f, 200f, 12f, this.m_UserBFontName, 9f, RgbColor.White));

							// Every new page gets the same decoration: a path, a dim gray rounded
							// frame, and a white rounded panel drawn above it.
							this.page = new DynamicPDF.Page();
							document.Pages.Add(this.page);

							Path path = new Path(50f, 150f, RgbColor.Blue, RgbColor.Yellow, 3f, LineStyle.Solid, true);
							this.page.Elements.Add(path);

							DynamicPDF.PageElements.Rectangle rectangle = new DynamicPDF.PageElements.Rectangle(-5f, -10f, 525f, 711f, RgbColor.Black, RgbColor.DimGray, 1f, LineStyle.Solid);
							rectangle.CornerRadius = 20f;

							DynamicPDF.PageElements.Rectangle rectangle2 = new DynamicPDF.PageElements.Rectangle(-5f, 10f, 525f, 670f, RgbColor.Black, RgbColor.White, 1f, LineStyle.Solid);
							rectangle2.CornerRadius = 25f;

							this.page.Elements.Add(rectangle);
							this.page.Elements.Add(rectangle2);

							// This branch runs only if the page just added is the document's only
							// page. It draws the frame, the optional logo and the cover text on
							// it, then starts another decorated page for the lines.
							if (document.Pages.Count == 1)
							{
								DynamicPDF.PageElements.Image image = null;
								if (this.m_ImageUrl != null && this.m_ImageUrl != string.Empty)
								{
									try
									{
										// If the image cannot be loaded, the constructor's
										// exception is swallowed and the page is drawn without a
										// logo.
										image = new DynamicPDF.PageElements.Image(this.m_ImageUrl, 200f, 570f);
									}
									catch (Exception)
									{
										image = null;
									}
								}
								this.page.Elements.Add(rectangle);
								this.page.Elements.Add(rectangle2);

								if (image != null)
								{
									((DynamicPDF.PageElements.RotatingPageElement)image).Height = 60f;
									image.Width = 120f;
									this.page.Elements.Add(image);
								}

								this.addTranscriptList(document);
								float presentationSize = getFontSize(presentationMediaId, this.m_UserBFontName.Name, 9, 300);
								transcriptNameSize = getFontSize(coverTitle, this.m_UserFontName.Name, COVER_TITLE_FONT_SIZE, 500);

								if (this.coverTitle != null && this.coverTitle != string.Empty)
								{
									document.Pages[this.transcriptPageIndex].Elements.Add(new Label(this.coverTitle, 0, 50, 500, 50, this.m_UserFontName, transcriptNameSize, Align.Center, RgbColor.Black));
								}

								this.page.Elements.Add(new Label(this.coverID == null || this.coverID == string.Empty ? "" : "ID:" + this.coverID, 20, 685, 300, 12, this.m_UserBFontName, presentationSize, Align.Left, RgbColor.White));
								this.page.Elements.Add(new Label("Standard Transcript Report", 10, -7, 500, 50, this.m_UserBFontName, 11, Align.Center, RgbColor.White));

								this.page = new DynamicPDF.Page();
								document.Pages.Add(this.page);
								Path nextPath = new Path(50f, 150f, RgbColor.Blue, RgbColor.Yellow, 3f, LineStyle.Solid, true);
								this.page.Elements.Add(nextPath);
								DynamicPDF.PageElements.Rectangle nextFrame = new DynamicPDF.PageElements.Rectangle(-5f, -10f, 525f, 711f, RgbColor.Black, RgbColor.DimGray, 1f, LineStyle.Solid);
								nextFrame.CornerRadius = 20f;
								DynamicPDF.PageElements.Rectangle nextPanel = new DynamicPDF.PageElements.Rectangle(-5f, 10f, 525f, 670f, RgbColor.Black, RgbColor.White, 1f, LineStyle.Solid);
								nextPanel.CornerRadius = 25f;
								this.page.Elements.Add(nextFrame);
								this.page.Elements.Add(nextPanel);
							}
						}
					}
					else if (xnod.Name.ToLower() == "line")
					{
						// Every line starts with all highlight slots set to White, so slots the
						// line does not mark stay blank.
						hColor = new string[this.tblHighLights.Rows.Count];
						for (int intColor = 0; intColor < this.tblHighLights.Rows.Count; intColor++)
						{
							hColor[intColor] = "White";
						}

						foreach (XmlNode item in nodeMap)
						{
							if (item.Name.ToLower() == "page")
								this.linePage = item.Value.ToString();
							else if (item.Name.ToLower() == "number")
								this.lineNumber = item.Value.ToString();
							else if (item.Name.ToLower() == "prefix")
								this.linePrefix = item.Value.ToString();
							else if (item.Name.ToLower() == "text")
								this.lineText = item.Value.ToString();
							else if (item.Name.StartsWith("h"))//highlight values
							{
								// Only lowercase "h" attributes reach this branch.
								// DataTable.Select compares strings case-insensitively by default,
								// so h2 finds the row with ID H2.
								DataRow[] dataRow = this.tblHighLights.Select("ID='" + OblaRo.Reporting.COCHelper.SQLEncode(item.Name) + "'");
								if (dataRow.Length > 0 && item.Value.ToLower() == "true")
								{
									for (int intCol = 0; intCol < this.tblHighLights.Rows.Count; intCol++)
									{
										// The color goes into the slot whose 1-based position
										// matches the ID number: H2 fills hColor[1]. An ID with no
										// matching position sets no slot.
										if (dataRow[0]["ID"].ToString().ToLower() == "h" + (intCol + 1).ToString())
										{
											hColor[intCol] = dataRow[0]["Color"].ToString();
										}
									}
								}
							}
						}

						//start new page with white row header
						if (this.linePage != this.pageNo.ToString())
						{
							// pageNo 0 means no page of this transcript is open yet, so there is
							// no finished table to place.
							if (this.tblInner != null && this.tblInner2 != null && this.pageNo != 0)
							{
								DynamicPDF.PageElements.Row2 row = this.tblInner.Rows.Add(600f);
								DynamicPDF.PageElements.Cell2 cell = row.Cells.Add(this.tblInner2, 4);
								cell.Align = new TextAlign?(TextAlign.Center);
								this.page.Elements.Add(this.tblInner);

								this.page = new DynamicPDF.Page();
								document.Pages.Add(this.page);
								Path pagePath = new Path(50f, 150f, RgbColor.Blue, RgbColor.Yellow, 3f, LineStyle.Solid, true);
								this.page.Elements.Add(pagePath);
								DynamicPDF.PageElements.Rectangle rectangle = new DynamicPDF.PageElements.Rectangle(-5f, -10f, 525f, 711f, RgbColor.Black, RgbColor.DimGray, 1f, LineStyle.Solid);
								rectangle.CornerRadius = 20f;
								DynamicPDF.PageElements.Rectangle rectangle2 = new DynamicPDF.PageElements.Rectangle(-5f, 10f, 525f, 670f, RgbColor.Black, RgbColor.White, 1f, LineStyle.Solid);
								rectangle2.CornerRadius = 25f;
								this.page.Elements.Add(rectangle);
								this.page.Elements.Add(rectangle2);
							}
							// int.Parse throws if the page attribute is missing or not numeric.
							this.pageNo = int.Parse(this.linePage);
							// The outer table is 520 wide. Its four columns total 130 + 230 + 110
							// + 40 = 510 points, and its header row holds the date, the transcript
							// name and the page number.
							this.tblInner = new Table(0f, -15f, 520f, 715f);
							this.tblInner.CellDefault.Padding.Value = new float?(0f);
							this.tblInner.CellSpacing = 0;
							this.tblInner.CellDefault.Border.Width = 0;
							this.tblInner.Border.LineStyle = LineStyle.None;
							this.tblInner.CellDefault.Align = new TextAlign?(TextAlign.Center);
							Column dateColumn = this.tblInner.Columns.Add(130f);
							dateColumn.CellDefault.Align = new TextAlign?(TextAlign.Center);
							this.tblInner.Columns.Add(230f);
							this.tblInner.Columns.Add(110f);
							this.tblInner.Columns.Add(40f);


							DynamicPDF.PageElements.Row2 headerRow = this.tblInner.Rows.Add(30f, this.m_UserBFontName, new float?(14f));
							headerRow.CellDefault.TextColor = RgbColor.White;
							headerRow.CellDefault.VAlign = new Vertical?(Vertical.Center);
							DynamicPDF.PageElements.Cell2 dateCell = headerRow.Cells.Add(this.transcriptDate);
							dateCell.Align = new TextAlign?(TextAlign.Center);
							dateCell.Border.Right.LineStyle = LineStyle.None;
							dateCell.Border.Left.LineStyle = LineStyle.None;
							dateCell.Border.Top.LineStyle = LineStyle.None;
							dateCell.Border.Bottom.LineStyle = LineStyle.None;
							dateCell.Font = Font.HelveticaBold;
							dateCell.FontSize = new float?(8f);
							DynamicPDF.PageElements.Cell2 nameCell = headerRow.Cells.Add(this.transcriptName);
							// The name size is fitted to the 230-point name column, starting from
							// 9 points.
							float fontSize = getFontSize(transcriptName, this.m_UserBFontName.Name, 9f, 230f);
							nameCell.FontSize = new float?(fontSize);
							nameCell.Align = new TextAlign?(TextAlign.Center);
							nameCell.Border.Right.LineStyle = LineStyle.None;
							nameCell.Border.Left.LineStyle = LineStyle.None;
							nameCell.Border.Top.LineStyle = LineStyle.None;
							nameCell.Border.Bottom.LineStyle = LineStyle.None;
							DynamicPDF.PageElements.Cell2 pageCell = headerRow.Cells.Add("Page " + this.pageNo.ToString() + "  ");
							pageCell.Align = new TextAlign?(TextAlign.Right);
							pageCell.Border.Left.LineStyle = LineStyle.None;
							pageCell.Border.Right.LineStyle = LineStyle.None;
							pageCell.Border.Top.LineStyle = LineStyle.None;
							pageCell.Border.Bottom.LineStyle = LineStyle.None;
							pageCell.Font = Font.HelveticaBold;
							pageCell.TextColor = RgbColor.White;
							pageCell.FontSize = new float?(8f);



							// Inner column layout: a 2-point spacer, then a 4-point color bar and
							// a 2-point gap per highlighter, then a 2-point spacer, the line
							// number column and the text column. With three highlighters, 22
							// points come before the line number.
							this.tblInner2 = new Table(0f, 0f, 490f, 650f);
							this.tblInner2.CellDefault.Padding.Value = new float?(0f);

							this.tblInner2.CellSpacing = 0;
							this.tblInner2.Border.LineStyle = LineStyle.None;
							this.tblInner2.CellDefault.Border.Width = 0;

							Column leftSpacerColumn = this.tblInner2.Columns.Add(2f);
							leftSpacerColumn.CellDefault.Border.LineStyle = LineStyle.None;
							for (int intT = 0; intT < this.tblHighLights.Rows.Count; intT++)
							{
								Column highlightColumn = this.tblInner2.Columns.Add(4f);
								highlightColumn.CellDefault.Border.LineStyle = LineStyle.None;
								Column gapColumn = this.tblInner2.Columns.Add(2f);
								gapColumn.CellDefault.Border.LineStyle = LineStyle.None;
							}
							Column rightSpacerColumn = this.tblInner2.Columns.Add(2f);
							rightSpacerColumn.CellDefault.Border.LineStyle = LineStyle.None;
							Column lineNumberColumn = this.tblInner2.Columns.Add((float)this.m_pageLineCellWidth);
							lineNumberColumn.CellDefault.Border.Color = (Color)RgbColor.White;
							lineNumberColumn.CellDefault.Align = new TextAlign?(TextAlign.Right);
							Column textColumn = this.tblInner2.Columns.Add((float)this.m_textCellWidth);
							textColumn.CellDefault.Align = new TextAlign?(TextAlign.Left);
							textColumn.CellDefault.Border.Color = (Color)RgbColor.White;
							// An empty first row of normal height is added before any line rows.
							this.tblInner2.Rows.Add(this.m_rowHeight);
						}

						// Only the first element with a given line number adds a row; a repeated
						// number is skipped. A non-numeric number makes int.Parse throw.
						if (this.lineNumber != this.lineNo.ToString())
						{
							this.lineNo = int.Parse(this.lineNumber);
							DynamicPDF.PageElements.Row2 lineRow = this.tblInner2.Rows.Add(this.m_rowHeight);
							bool isHighlighted = false;
							DynamicPDF.PageElements.Cell2 leftSpacerCell = lineRow.Cells.Add(string.Empty);
							leftSpacerCell.BackgroundColor = RgbColor.White;
							RgbColor background = RgbColor.White;
							for (int intH = 0; intH < this.tblHighLights.Rows.Count; intH++)
							{
								RgbColor ceteColor = getCeteColor(hColor[intH]);
								DynamicPDF.PageElements.Cell2 highlightCell = lineRow.Cells.Add(string.Empty);
								highlightCell.BackgroundColor = (Color)ceteColor;
								// This is a reference comparison, so a slot counts as highlighted
								// only when getCeteColor returns an object other than the
								// RgbColor.White instance. When several highlighters mark a line,
								// the last one wins the text background.
								if (!object.ReferenceEquals(ceteColor, RgbColor.White))
								{
									background = ceteColor;
									isHighlighted = true;
									this.tblHighLights.Rows[intH]["Used"] = true;
								}
								DynamicPDF.PageElements.Cell2 gapCell = lineRow.Cells.Add(string.Empty);
								gapCell.BackgroundColor = RgbColor.White;
							}
							DynamicPDF.PageElements.Cell2 rightSpacerCell = lineRow.Cells.Add(string.Empty);
							rightSpacerCell.BackgroundColor = RgbColor.White;
							string s;
							if (this.linePrefix != null && this.linePrefix != string.Empty)
							{
								// A prefix is written as the prefix, a period and a space before
								// the line text.
								s = "   " + this.linePrefix + ". " + this.lineText;
							}
							else
							{
								s = this.lineText;
							}

							float lineFontSize = this.m_lineFontSize;
							float textFontSize = this.m_lineFontSize;
							if (isHighlighted)
							{
								RgbColor textBackground = RgbColor.White;
								if (this.m_bUserHighlightTranscriptText)
								{
									// Text is tinted with a lighter version of the highlight color
									// only when that user option is set; otherwise highlighted
									// lines keep a white background.
									textBackground = GetLightColor(background, this.m_dUserMinHighlightLightness);
								}
								DynamicPDF.PageElements.Cell2 lineNumberCell = lineRow.Cells.Add(this.lineNo.ToString() + " ", this.m_UserBFontName, new float?(lineFontSize), (Color)RgbColor.Black, (Color)textBackground, 0);
								lineNumberCell.Border.Color = (Color)RgbColor.White;
								lineNumberCell.Border.Bottom.Width = new float?(4f);
								lineNumberCell.Border.Right.Width = new float?(0f);
								lineNumberCell.Align = new TextAlign?(TextAlign.Center);
								lineNumberCell.VAlign = new Vertical?(Vertical.Center);
								// Highlighted lines collapse runs of five spaces and then three
								// spaces into one, and they use the bold font.
								s = Regex.Replace(s.ToString().Trim(), "     ", " ");
								s = s.Replace("   ", " ");
								// With word wrap off, text is clipped to fit the text column minus
								// 40 points.
								if (this.m_UserwordWrapEnabled == "no")	{ s = clipText(s, this.m_UserBFontName.Name, textFontSize, this.m_textCellWidth - 40); }
								DynamicPDF.PageElements.Cell2 textCell = lineRow.Cells.Add(s, this.m_UserBFontName, new float?(textFontSize), (Color)RgbColor.Black, (Color)textBackground, 0);
								textCell.Border.Bottom.Width = new float?(4f);
								textCell.Border.Left.Width = new float?(0f);
								textCell.VAlign = new Vertical?(Vertical.Center);
								textCell.Border.Color = (Color)RgbColor.White;
								textCell.Align = new TextAlign?(TextAlign.Justify);
							}
							else
							{
								// Unhighlighted lines use the regular font on white. Their text is
								// clipped with the bold font's measurements.
								DynamicPDF.PageElements.Cell2 lineNumberCell = lineRow.Cells.Add(this.lineNo.ToString() + " ", this.m_UserFontName, new float?(lineFontSize), (Color)RgbColor.Black, (Color)RgbColor.White, 0);
								lineNumberCell.Border.Color = (Color)RgbColor.White;
								lineNumberCell.Border.Bottom.Width = new float?(4f);
								lineNumberCell.VAlign = new Vertical?(Vertical.Center);
								lineNumberCell.Align = new TextAlign?(TextAlign.Center);
								s = Regex.Replace(s.ToString().Trim(), "     ", " ");
								if (this.m_UserwordWrapEnabled == "no")	{ s = clipText(s, this.m_UserBFontName.Name, textFontSize, this.m_textCellWidth - 40); }
								DynamicPDF.PageElements.Cell2 textCell = lineRow.Cells.Add(s, this.m_UserFontName, new float?(textFontSize), (Color)RgbColor.Black, (Color)RgbColor.White, 0);
								textCell.Border.Color = (Color)RgbColor.White;
								textCell.Border.Bottom.Width = new float?(4f);
								textCell.VAlign = new Vertical?(Vertical.Center);
								textCell.Align = new TextAlign?(TextAlign.Justify);
							}
						}
					}
					else if (xnod.Name.ToLower() == "times")
					{
						// Time elements are handed to addTimes and addTime; their child nodes are
						// still visited by the recursion below.
						this.addTimes(document, xnod);
					}
					else if (xnod.Name.ToLower() == "time")
					{
						this.addTime(document, xnod);
					}

					if (xnod.HasChildNodes)
					{
						// Children are visited in document order, so line elements fill page
						// tables in the order they appear in the XML.
						for (XmlNode xmlNode = xnod.FirstChild; xmlNode != null; xmlNode = xmlNode.NextSibling)
						{
							this.createCurvedTranscriptStandard(xmlNode, intLevel + 1, document);
						}
					}
				}
			}
		}

    }
}
