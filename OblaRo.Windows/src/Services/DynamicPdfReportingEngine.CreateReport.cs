/*
 * Builds a PDF report from an XML file with DynamicPDF and writes it to PDFFilename. The method
 * resets its layout and font fields, checks both file names, loads the XML into an XmlDocument,
 * then branches on PdfType into one of four layouts: standard transcript, condensed transcript
 * (row order or column order), presentation run standard, or presentation run summary. Each branch
 * frames a first page, hands the XML root to its create method, and then closes the last partly
 * filled table. Those methods share state with this one through the fields page, tblMain,
 * tblInner, tblInner2, rowM and curTable. Each branch then builds a highlight legend from the used
 * rows of tblHighLights and calls ProcessCoverPage to get the page totals. Finally it stamps a
 * page label on every page while adding to status.PercentComplete, and draws the document.
 */
#region Using Statements

using System;
using System.Data;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using ceTe.DynamicPDF.PageElements;
using ceTe.DynamicPDF;
using OblaRo.Threading;
using OblaRo.Services;
using System.Drawing;
using Path = ceTe.DynamicPDF.PageElements.Path;
using Rectangle = ceTe.DynamicPDF.PageElements.Rectangle;
using Image = ceTe.DynamicPDF.PageElements.Image;

#endregion

namespace OblaRo.Windows.Services
{
    public partial class DynamicPdfReportingEngine : ServiceBase, ILegacyPdfReportingEngine
    {
        private partial class DynamicPdfReport
        {
            /// <summary>
            /// Runs the whole build on the calling thread, apart from one short blocking hop to the
            /// UI thread for the DPI. A missing or wrongly suffixed file name throws before any
            /// file is read. The final page loop adds 1/Pages.Count to status.PercentComplete per
            /// page, so one full pass raises it by about 1 from whatever value it had on entry.
            /// </summary>
            public void CreateReport(IExecutionStatus status)
            {
                //parameters start
                m_printColorKey = "no";
                m_firstPageFull = "no";
                m_includeCoverPage = true;
                // Get the dpi scale of the main window
                Application.Current.Dispatcher.Invoke(() =>
		        {
			        // Dispatcher.Invoke blocks until the UI thread has run this lambda, because
			        // the window is a WPF visual owned by that thread. When no main window is
			        // found, dpiScale keeps whatever value it already had.
			        var window = WindowHelper.FindMainWindow();
			        if (window is not null)
			        {
				        dpiScale = VisualTreeHelper.GetDpi(window);
			        }
		        });

                // Standard rows are 30 points high and condensed rows 11.5 points. Like the font
                // settings below, they are fields, so a report object that is reused starts each
                // call from these same values.
                m_rowHeight = 30F;
                m_rowHeight_C = (Single)11.5;
                m_UFontSize = (Single)12.0;
                m_UserBFontName = ceTe.DynamicPDF.Font.HelveticaBold;
                m_UserFontName = ceTe.DynamicPDF.Font.Helvetica;
                m_UserwordWrapEnabled = "yes";
                m_bUserHighlightTranscriptText = false;
                // The highlight flag is switched off and the lightness value is set to 0.85 on
                // every call.
                m_dUserMinHighlightLightness = .85F;

                // These GDI+ fonts are built from the names of the DynamicPDF Helvetica fonts at
                // the same 12-point size as m_UFontSize.
                System.Drawing.Font drawingFont = new System.Drawing.Font(m_UserFontName.Name, m_UFontSize);

                System.Drawing.Font boldDrawingFont = new System.Drawing.Font(m_UserBFontName.Name, m_UFontSize);

                // Condensed Variables
                m_UFontSize_C = (Single)6.0;
                // The condensed layout uses its own 6-point size but the same Helvetica and
                // Helvetica Bold faces.
                m_UserBFontName_C = ceTe.DynamicPDF.Font.HelveticaBold;
                m_UserFontName_C = ceTe.DynamicPDF.Font.Helvetica;

                // grp is a GDI+ Graphics bound to the decoded image, and both are kept in fields.
                // Graphics.FromImage throws for an image with an indexed pixel format, so
                // Base64ToImage must not return one.
                img = Base64ToImage();
                grp = System.Drawing.Graphics.FromImage(img);
                // The cover-sheet and page-tracking counters are cleared, so values from an
                // earlier call on the same instance cannot shift this report's pages.
                coverPageCount = 0;
                // m_ImageUrl is cleared here, so a logo is drawn further down only if the URL has
                // been set again before the branch checks it.
                m_ImageUrl = string.Empty;
                isFirstSheetCovered = false;
                isFirstPage = false;
                coverSheetPageIndex = 0;
                coverSheetPageYPos = 0;
                transcriptPageIndex = 0;
                //parameters end

                //general
                if (XMLFilename == null || XMLFilename == string.Empty)
                {
                    // Throw an exception which informs PDF creation is unsucessful.
                    throw new Exception("XML Filename is required for PDF Report");
                }

                // Both name checks throw before any file is opened, so a bad call leaves no
                // partial output. The suffix checks come later, after the defaults below are
                // applied.
                if (PDFFilename == null || PDFFilename == string.Empty)
                {
                    // Throw an exception which informs PDF creation is unsucessful.
                    throw new Exception("PDF Filename is required for creating the PDF Report");
                }

                // An enum value with no named member formats as its number, so "0" means PdfType
                // was left at its default. It then becomes the standard transcript, and
                // getReportType is given the XML file name before the branch below reads PdfType.
                if (PdfType.ToString() == "0")
                {
                    PdfType = DynamicPdfReport.PDFType.TRANSCRIPT_STANDARD;
                    getReportType(XMLFilename);
                }

                // Enum.ToString never returns an empty string, so in practice only an unset value
                // (formatting as "0") falls back to curved edges.
                if (PdfBorderStyle.ToString() == string.Empty || PdfBorderStyle.ToString() == "0")
                {
                    PdfBorderStyle = DynamicPdfReport.PDFBorderStyle.CURVED_EDGES;
                }

                // These checks are fallbacks for the fields set at the top of the method; an empty
                // or null value becomes "no".
                if (m_printColorKey == null || m_printColorKey == string.Empty)
                {
                    m_printColorKey = "no";
                }

                if (m_firstPageFull == null || m_firstPageFull == string.Empty)
                {
                    m_firstPageFull = "no";
                }

                // The comparison ignores case, and only "no" yields false. For example, "No" gives
                // false, while "yes", "true" or "1" give true.
                if (m_firstPageFull.ToLower() == "no")
                {
                    isFirstPageFull = false;
                }
                else
                {
                    isFirstPageFull = true;
                }

                // The suffix test ignores case. A ".csv" name passes here but is still loaded with
                // XmlTextReader below, so the file must hold XML, otherwise doc.Load throws an
                // XmlException.
                if (XMLFilename.ToLower().EndsWith(".xml") == false && XMLFilename.ToLower().EndsWith(".csv") == false)
                {
                    throw new Exception("Enter / Select the correct XML/CSV FileName.");
                }

                // Only the suffix is checked. A name such as "report.PDF" passes, and the folder
                // is first touched when the document is drawn at the end.
                if (PDFFilename.ToLower().EndsWith(".pdf") == false)
                {
                    throw new Exception("Enter the correct PDF FileName.e.g. D:/PDFFilename.pdf");
                }

                // Initialize the Highlighting Datatable
                tblHighLights.Columns.Clear();
                // The columns are cleared and added again because DataColumnCollection.Add throws
                // DuplicateNameException for a name that already exists, which would happen on a
                // second call.
                tblHighLights.Columns.Add("ID", typeof(string));
                tblHighLights.Columns.Add("Name", typeof(string));
                tblHighLights.Columns.Add("Color", typeof(string));
                // Every row must hold a real bool in Used. The legend loops cast it directly, so a
                // DBNull there throws InvalidCastException.
                tblHighLights.Columns.Add("Used", typeof(bool));

                // Setup Serial Key.
                Document.AddLicense("DYNAMICPDF-LICENSE-KEY");

                // Create instance of document object
                Document objDocument = new Document();

                // Open the configuration file.
                XmlTextReader reader = new XmlTextReader(XMLFilename);

                // WhitespaceHandling.None drops whitespace-only nodes, so code walking the child
                // nodes sees only the meaningful nodes.
                reader.WhitespaceHandling = WhitespaceHandling.None;
                // With a null resolver, external DTDs and entities named in the file are not
                // fetched while it loads.
                reader.XmlResolver = null;

                // Load the configuration file into an XmlDocument object.
                XmlDocument doc = new XmlDocument();
                // Load reads the whole file into memory, so the reader can be closed right after,
                // and nodeRoot works only on the in-memory tree.
                doc.Load(reader);
                // Close the XmlTextReader object.
                reader.Close();
                // Retrieve the root tag " node.
                XmlNode nodeRoot = doc.DocumentElement;

                // Standard transcript: a framed first page, a framed second page, then
                // createCurvedTranscriptStandard fills pages from the XML.
                if (PdfType == DynamicPdfReport.PDFType.TRANSCRIPT_STANDARD)
                {
                    // The paging state is cleared before the layout method runs. intLevel starts
                    // at 1 and is passed to that method as its level argument.
                    intLevel = 1;
                    pageNo = 0;
                    lineNo = 0;
                    tblMain = null;
                    coverID = null;
                    coverTitle = null;
                    // UNCURVED_EDGES gives the document a new, empty Template. CURVED_EDGES leaves
                    // the document's own Template unchanged.
                    if (PdfBorderStyle == DynamicPdfReport.PDFBorderStyle.UNCURVED_EDGES)
                    {
                        Template newTempalte = new Template();
                        objDocument.Template = newTempalte;
                    }

                    // The page field is shared with the layout methods; whatever page it refers to
                    // at the end is the page the closing table is added to.
                    page = new Page();

                    objDocument.Pages.Add(page);

                    // Being added first, this path is element 0 of the page, which matters where
                    // later code looks up elements by index.
                    Path outline1 = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                    page.Elements.Add(outline1);

                    // outline2 is a DimGray rectangle filling y -10 to 701, and outline3 is a
                    // white one from y 10 to 680 drawn on top of it. That leaves gray bands at the
                    // top and at the bottom (680 to 701), where the white labels and the legend
                    // table are placed.
                    Rectangle outline2 = new Rectangle(-5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                    outline2.CornerRadius = 20f;
                    Rectangle outline3 = new Rectangle(-5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                    outline3.CornerRadius = 25f;
                    // This label holds empty text, yet it still takes an element slot: on this
                    // page it is element 3, after the path and the two rectangles.
                    Label logoName = new Label(string.Empty, 30, 685, 200, 12, m_UserBFontName, 9, RgbColor.White);
                    Image logoImage = null;

                    // The logo is tried only when m_ImageUrl is non-empty. A file that is missing
                    // or cannot be read is caught, and the page is built without a logo.
                    if (m_ImageUrl != null && m_ImageUrl != string.Empty)
                    {
                        try
                        {
                            // The image is created at (200, 570) and then resized to 120 by 60
                            // points before it is added.
                            logoImage = new Image(m_ImageUrl, 200F, 570F);
                        }
                        catch
                        {
                            logoImage = null;
                        }
                    }

                    page.Elements.Add(outline2);
                    page.Elements.Add(outline3);
                    page.Elements.Add(logoName);

                    if (logoImage != null)
                    {
                        logoImage.Height = 60;
                        logoImage.Width = 120;

                        page.Elements.Add(logoImage);
                    }

                    // Pages.Count is 1 at this point, so transcriptPageIndex is 0, the framed
                    // first page.
                    transcriptPageIndex = objDocument.Pages.Count - 1;
                    coverSheetPageYPos = 70;

                    //second page to start containing
                    page = new Page();

                    // The second page repeats the first page's frame without the logo label, so
                    // its elements 0 to 2 are the path and the two rectangles.
                    objDocument.Pages.Add(page);

                    Path outline12 = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                    page.Elements.Add(outline12);

                    Rectangle outline22 = new Rectangle(-5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                    outline22.CornerRadius = 20f;
                    Rectangle outline32 = new Rectangle(-5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                    outline32.CornerRadius = 25f;

                    page.Elements.Add(outline22);
                    page.Elements.Add(outline32);

                    // The transcript name is looked up from the XML file only when none was set
                    // before this call; a value that is already present is kept.
                    if (presentationMediaId == null || presentationMediaId == string.Empty)
                    {
                        presentationMediaId = getTranscriptNames(XMLFilename);
                    }

                    //begin creating the pdf
                    createCurvedTranscriptStandard(nodeRoot, intLevel, objDocument);

                    // This closes the last partly filled page: whatever tblInner2 holds is placed
                    // into tblInner and added to the current page. A blank label is added too, so
                    // only the later "Page n/m" label shows a number there.
                    if (tblInner != null && tblInner2 != null)
                    {
                        // Row:1 of inner table containing all cuips
                        Row2 iRow1 = tblInner.Rows.Add(600F);
                        // Column:1 containing table2
                        Cell2 iCell1 = iRow1.Cells.Add(tblInner2, 4);
                        // The second argument of Cells.Add is the column span, so tblInner2 spans
                        // four columns of the 600-point row and is centered in it.
                        iCell1.Align = TextAlign.Center;
                        // add inner table to the document
                        page.Elements.Add(tblInner);

                        // This label and the later "Page n/m" label are both placed at x 450, y
                        // 685; this one is blank, so only the later text shows.
                        page.Elements.Add(new Label("  ", 450, 685, 160, 12, m_UserBFontName, 9, RgbColor.White));

                    }


                    // The legend table sits at (5, 680), 400 wide and 15 high, which puts it
                    // inside the bottom gray band between y 680 and 701.
                    Table2 highLightTable = new Table2(5, 680, 400, 15);

                    // All borders and padding are removed and every default color is DimGray, so
                    // the table blends into the band and only the cells that are given a white
                    // background stand out.
                    highLightTable.CellDefault.Border.Width = 0F;
                    highLightTable.Border.Color = RgbColor.DimGray;
                    highLightTable.BackgroundColor = RgbColor.DimGray;
                    highLightTable.CellDefault.BackgroundColor = RgbColor.DimGray;
                    highLightTable.CellDefault.Border.Color = RgbColor.DimGray;
                    highLightTable.CellDefault.Padding.Value = 0F;
                    highLightTable.CellSpacing = 0F;
                    highLightTable.Border.LineStyle = LineStyle.None;
                    highLightTable.Border.Left.LineStyle = LineStyle.None;
                    highLightTable.Border.Right.LineStyle = LineStyle.None;
                    highLightTable.Border.Top.LineStyle = LineStyle.None;
                    highLightTable.Border.Bottom.LineStyle = LineStyle.None;


                    // Four 100-point columns add up to the table's 400-point width, which gives
                    // four legend entries per row.
                    highLightTable.Columns.Add(100);
                    highLightTable.Columns.Add(100);
                    highLightTable.Columns.Add(100);
                    highLightTable.Columns.Add(100);


                    // A new legend row is started at the 1st and at the 5th used entry. For
                    // example, 6 used highlights give a row of 4 and a row of 2, and a 9th or
                    // later entry is also added to the second row.
                    int highLightCount = 0;

                    Row2 row = null;


                    //add table to the page
                    foreach (DataRow dr in tblHighLights.Rows)
                    {
                        // Rows with Used false are skipped and do not advance highLightCount, so
                        // legend positions follow only the highlights in use.
                        if ((bool)dr["Used"])
                        {
                            highLightCount++;
                            if (highLightCount == 1 || highLightCount == 5)
                            {
                                row = highLightTable.Rows.Add(5F);
                            }

                            // Get the text of the highlight and the color of it.
                            string hlName = dr["Name"]?.ToString() ?? "";
                            // getCeteColor turns the stored color string into an RgbColor. It is
                            // passed as the cell's text color, on a DimGray background, in 6-point
                            // bold.
                            RgbColor hlColor = getCeteColor(dr["Color"]?.ToString() ?? "");
                            Single fontSize = 6F;
                            Cell2 tableCell = row.Cells.Add(hlName, m_UserBFontName, fontSize, hlColor, RgbColor.DimGray, 0);

                            // Named entries get a white background so that the colored text can be
                            // read. An empty name keeps the gray default and does not show up in
                            // the band.
                            if (hlName != string.Empty && hlName != null)
                            {
                                tableCell.BackgroundColor = RgbColor.White;
                            }
                        }
                    }

                    // ProcessCoverPage takes the document by ref and returns the total used in the
                    // labels and the number of leading cover-sheet pages. Both must be known
                    // before any label is stamped.
                    int pageCount;
                    int coverSheetTotalCount;

                    ProcessCoverPage(ref objDocument, out pageCount, out coverSheetTotalCount);
                    int nowPageCount = 0;
                    // The share is computed after ProcessCoverPage, so it uses the final page
                    // count. For example, 4 pages add 0.25 each.
                    float progressIndicatorPer = (1 / (float)objDocument.Pages.Count);

                    foreach (Page pg in objDocument.Pages)
                    {
                        // nowPageCount counts every page, cover sheets included. With
                        // coverSheetTotalCount 1 and pageCount 5, page 1 gets a blank label and
                        // the next page reads "Page 2/5".
                        nowPageCount++;
                        if (nowPageCount > coverSheetTotalCount)
                        {
                            // The label is drawn in white bold at (450, 685), which is the right
                            // side of the bottom gray band.
                            pg.Elements.Add(new Label("Page " + nowPageCount.ToString() + "/" + pageCount.ToString(), 450, 685, 200, 10, m_UserBFontName, 9, RgbColor.White));
                            // The same legend table object is added to every numbered page when
                            // the key reads "yes", in any case.
                            if (m_printColorKey.ToLower() == "yes")
                            {
                                pg.Elements.Add(highLightTable);
                            }
                        }
                        else
                        {
                            // Cover-sheet pages get only a blank label in the same spot as the
                            // page number, so no number is printed on them.
                            pg.Elements.Add(new Label("    ", 450, 685, 200, 10, m_UserBFontName, 9, RgbColor.White));
                        }

                        // Progress is added after each page is stamped, so the status has moved by
                        // one share for every page handled.
                        status.PercentComplete = status.PercentComplete + progressIndicatorPer;
                    }
                }
                else if (PdfType == DynamicPdfReport.PDFType.TRANSCRIPT_CONDENSED || PdfType == DynamicPdfReport.PDFType.TRANSCRIPT_CONDENSED_PROPER_LAYOUT)
                {
                    // Condensed transcripts fit up to four small framed tables per page. Only one
                    // framed page is added here, and the layout method adds the pages it needs.
                    intLevel = 1;
                    curTable = 1;
                    pageNo = 0;
                    lineNo = 0;
                    tblMain = null;
                    tblInner = null;
                    // This first reset is overridden by the second one just before the layout
                    // call, which sets isFirstPage to true and coverSheetPageYPos to 70.
                    isFirstPage = false;
                    coverSheetPageIndex = 0;
                    coverID = null;
                    coverTitle = null;

                    if (PdfBorderStyle == DynamicPdfReport.PDFBorderStyle.UNCURVED_EDGES)
                    {
                        Template newTempalte = new Template();
                        objDocument.Template = newTempalte;
                    }

                    page = new Page();

                    objDocument.Pages.Add(page);

                    Path outline1 = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                    page.Elements.Add(outline1);

                    Rectangle outline2 = new Rectangle(-5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                    outline2.CornerRadius = 20f;
                    Rectangle outline3 = new Rectangle(-5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                    outline3.CornerRadius = 25f;
                    // The label sits at y 682 here instead of 685, the same height as most of the
                    // condensed page-number labels below.
                    Label logoName = new Label(string.Empty, 30, 682, 200, 12, m_UserBFontName, 9, RgbColor.White);
                    Image logoImage = null;
                    if (m_ImageUrl != null && m_ImageUrl != string.Empty)
                    {
                        try
                        {
                            logoImage = new Image(m_ImageUrl, 200F, 570F);
                        }
                        catch
                        {
                            logoImage = null;
                        }
                    }

                    page.Elements.Add(outline2);
                    page.Elements.Add(outline3);
                    page.Elements.Add(logoName);

                    if (logoImage != null)
                    {
                        logoImage.Height = 60;
                        logoImage.Width = 120;
                        page.Elements.Add(logoImage);
                    }

                    // As in the standard branch, Pages.Count is 1 here, so the recorded index is
                    // 0.
                    transcriptPageIndex = objDocument.Pages.Count - 1;
                    coverSheetPageYPos = 70;

                    // Stage 1: 2 Tables
                    Rectangle outlinefC1T1 = new Rectangle(-5, -10, 262, 340, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                    outlinefC1T1.CornerRadius = 15f;
                    Rectangle outlinefC2T1 = new Rectangle(-5, 2, 262, 333, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                    outlinefC2T1.CornerRadius = 15f;

                    // Stage 2: 2 Tables
                    Rectangle outlinefC1T2 = new Rectangle(257, -10, 262, 340, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                    outlinefC1T2.CornerRadius = 15f;
                    Rectangle outlinefC2T2 = new Rectangle(257, 2, 262, 333, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                    outlinefC2T2.CornerRadius = 15f;

                    // Stage 3: 2 Tables
                    Rectangle outlinefC1T3 = new Rectangle(-5, 335, 262, 340, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                    outlinefC1T3.CornerRadius = 15f;
                    Rectangle outlinefC2T3 = new Rectangle(-5, 346, 262, 334, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                    outlinefC2T3.CornerRadius = 15f;

                    // Stage 4: 2 Tables
                    Rectangle outlinefC1T4 = new Rectangle(257, 335, 262, 340, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                    outlinefC1T4.CornerRadius = 15f;
                    Rectangle outlinefC2T4 = new Rectangle(257, 346, 262, 334, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                    outlinefC2T4.CornerRadius = 15f;

                    // The layout method reads these values. isFirstPage is true here, while the
                    // standard branch leaves it false.
                    intLevel = 1;
                    curTable = 1;
                    pageNo = 0;
                    lineNo = 0;
                    tblMain = null;
                    tblInner = null;
                    isFirstPage = true;
                    coverID = null;
                    coverTitle = null;
                    coverSheetPageIndex = 0;
                    coverSheetPageYPos = 70;

                    //Get the transcript name.
                    if (presentationMediaId == null || presentationMediaId == string.Empty)
                    {
                        presentationMediaId = getTranscriptNames(XMLFilename);
                    }


                    //begin creating the pdf
                    createCurvedTranscriptCondensed(nodeRoot, intLevel, objDocument);

                    // The closing steps run only if the layout method created tblMain. If it did
                    // not, the last page gets no closing table and only its labels are stamped.
                    if (tblMain != null)
                    {
                        //closing of the tags
                        if (tblInner != null)
                        {
                            // The remaining tblInner2 content goes into one 330-point row of
                            // tblInner spanning three columns, which fits within the 333-point
                            // white frame.
                            Row2 iRow1 = tblInner.Rows.Add(330F);
                            Cell2 iCell1 = iRow1.Cells.Add(tblInner2, 3);

                        }

                        // curTable names the quadrant the unfinished table belongs to. CONDENSED
                        // fills in row order: 1 is top-left, 2 top-right, 3 bottom-left and 4
                        // bottom-right.
                        if (PdfType == DynamicPdfReport.PDFType.TRANSCRIPT_CONDENSED)
                        {
                            if (curTable == 1 || curTable == 3)
                            {
                                if (curTable == 1)
                                {
                                    page.Elements.Add(outlinefC1T1);
                                    page.Elements.Add(outlinefC2T1);
                                }
                                else if (curTable == 3)
                                {
                                    page.Elements.Add(outlinefC1T3);
                                    page.Elements.Add(outlinefC2T3);
                                }
                            }
                            else if (curTable == 2 || curTable == 4)
                            {
                                if (curTable == 2)
                                {
                                    page.Elements.Add(outlinefC1T2);
                                    page.Elements.Add(outlinefC2T2);
                                }
                                else if (curTable == 4)
                                {
                                    page.Elements.Add(outlinefC1T4);
                                    page.Elements.Add(outlinefC2T4);
                                }
                            }
                        }
                        else if (PdfType == DynamicPdfReport.PDFType.TRANSCRIPT_CONDENSED_PROPER_LAYOUT)
                        {
                            // PROPER_LAYOUT fills in column order: 1 is top-left, 2 bottom-left, 3
                            // top-right and 4 bottom-right, so the 2 and 3 cases use the other
                            // pair of frames.
                            if (curTable == 1 || curTable == 2)
                            {
                                if (curTable == 1)
                                {
                                    page.Elements.Add(outlinefC1T1);
                                    page.Elements.Add(outlinefC2T1);
                                }
                                else if (curTable == 2)
                                {
                                    page.Elements.Add(outlinefC1T3);
                                    page.Elements.Add(outlinefC2T3);
                                }
                            }
                            else if (curTable == 3)
                            {
                                page.Elements.Add(outlinefC1T2);
                                page.Elements.Add(outlinefC2T2);
                            }
                            else if (curTable == 4)
                            {
                                page.Elements.Add(outlinefC1T4);
                                page.Elements.Add(outlinefC2T4);
                            }
                        }

                        // In CONDENSED, quadrants 1 and 3 open a new 300-point row of tblMain (the
                        // top and bottom rows), and quadrants 2 and 4 add a second cell to that
                        // row (rowM).
                        if (PdfType == DynamicPdfReport.PDFType.TRANSCRIPT_CONDENSED)
                        {
                            if (curTable == 1 || curTable == 3)
                            {
                                rowM = tblMain.Rows.Add(300F);

                                if (curTable == 3) //move the deponent table down by 10 because it was too close to the header border.
                                {
                                    // The 10-point Y shift is applied only to the bottom-row
                                    // quadrants, 3 and 4 here and 2 and 4 in the other
                                    // arrangement.
                                    tblInner.Y = tblInner.Y - 10;
                                }

                                Cell2 ci = rowM.Cells.Add(tblInner);
                                ci.Border.LineStyle = LineStyle.None;
                                curTable++;
                            }

                            else if (curTable == 2 || curTable == 4)
                            {
                                if (curTable == 4) //move the deponent table down by 10 because it was too close to the header border.
                                {
                                    tblInner.Y = tblInner.Y - 10;
                                }

                                Cell2 ci = rowM.Cells.Add(tblInner);
                                ci.Border.LineStyle = LineStyle.None;

                                if (curTable == 4)
                                {
                                    // curTable wraps from 4 back to 1, so the count keeps cycling
                                    // through the four quadrants of a page.
                                    curTable = 1;
                                }
                                else
                                {
                                    curTable++;
                                }
                            }
                        }
                        else if (PdfType == DynamicPdfReport.PDFType.TRANSCRIPT_CONDENSED_PROPER_LAYOUT)
                        {
                            // In PROPER_LAYOUT, quadrants 1 and 2 each open a row, top and then
                            // bottom. The right-hand column is then filled in separately.
                            if (curTable == 1 || curTable == 2)
                            {
                                rowM = tblMain.Rows.Add(300F);

                                if (curTable == 2) //move the deponent table down by 10 because it was too close to the header border.
                                {
                                    tblInner.Y = tblInner.Y - 10;
                                }

                                Cell2 ci = rowM.Cells.Add(tblInner);
                                ci.Border.LineStyle = LineStyle.None;
                                curTable++;
                            }
                            else if (curTable == 3)
                            {
                                // Quadrant 3 goes back to row 0, the top row, to add the top-right
                                // cell. This relies on that row having been created for quadrant
                                // 1.
                                Row2 tempRow = tblMain.Rows[0];
                                Cell2 ci = tempRow.Cells.Add(tblInner);
                                ci.Border.LineStyle = LineStyle.None;
                                curTable++;
                            }
                            else if (curTable == 4)
                            {
                                // Quadrant 4 joins rowM, which still holds the bottom row opened
                                // for quadrant 2, as the bottom-right cell.
                                tblInner.Y = tblInner.Y - 10;
                                Cell2 ci = rowM.Cells.Add(tblInner);
                                ci.Border.LineStyle = LineStyle.None;
                                curTable = 1;
                            }
                        }

                        // tblMain is added to whichever page the layout method left in the page
                        // field.
                        page.Elements.Add(tblMain);
                    }

                    // The legend is built the same way as in the standard branch: 400 by 15 points
                    // at (5, 680), with four 100-point columns.
                    Table2 highLightTable = new Table2(5, 680, 400, 15);

                    highLightTable.CellDefault.Border.Width = 0F;
                    highLightTable.Border.Color = RgbColor.DimGray;
                    highLightTable.BackgroundColor = RgbColor.DimGray;
                    highLightTable.CellDefault.BackgroundColor = RgbColor.DimGray;
                    highLightTable.CellDefault.Border.Color = RgbColor.DimGray;
                    highLightTable.CellDefault.Padding.Value = 0F;
                    highLightTable.CellSpacing = 0F;
                    highLightTable.Border.LineStyle = LineStyle.None;
                    highLightTable.Border.Left.LineStyle = LineStyle.None;
                    highLightTable.Border.Right.LineStyle = LineStyle.None;
                    highLightTable.Border.Top.LineStyle = LineStyle.None;
                    highLightTable.Border.Bottom.LineStyle = LineStyle.None;

                    highLightTable.Columns.Add(100);
                    highLightTable.Columns.Add(100);
                    highLightTable.Columns.Add(100);
                    highLightTable.Columns.Add(100);


                    // A new row is started at the 1st and at the 5th used highlight, so up to four
                    // entries share each row.
                    int highLightCount = 0;

                    Row2 row = null;
                    //add table to the page
                    foreach (DataRow dr in tblHighLights.Rows)
                    {
                        if ((bool)dr["Used"])
                        {
                            highLightCount++;
                            if (highLightCount == 1 || highLightCount == 5)
                            {
                                row = highLightTable.Rows.Add(5F);
                            }

                            // Get the text of the highlight and the color of it.
                            string hlName = dr["Name"]?.ToString() ?? "";
                            RgbColor hlColor = getCeteColor(dr["Color"]?.ToString() ?? "");
                            Single fontSize = 6F;
                            // Each used entry shows its name in 6-point bold using its own color
                            // as the text color. A white background is set only when the name is
                            // not empty.
                            Cell2 tableCell = row.Cells.Add(hlName, m_UserBFontName, fontSize, hlColor, RgbColor.DimGray, 0);
                            if (hlName != string.Empty && hlName != null)
                            {
                                tableCell.BackgroundColor = RgbColor.White;
                            }
                        }
                    }


                    int pageCount;
                    int coverSheetTotalCount;

                    // ProcessCoverPage must run before the loop, because the labels need the total
                    // page count and the number of leading cover sheets.
                    ProcessCoverPage(ref objDocument, out pageCount, out coverSheetTotalCount);
                    int nowPageCount = 0;
                    // For example, 8 pages give each page a 0.125 share of progress.
                    float progressIndicatorPer = (1 / (float)objDocument.Pages.Count); //finds the share of each page to integrate into the progress bar.

                    foreach (Page pg in objDocument.Pages)
                    {
                        nowPageCount++;
                        if (nowPageCount > coverSheetTotalCount)
                        {
                            // With m_firstPageFull at "yes", only the first page after the cover
                            // sheets gets its label at y 685, and every later page gets it at 682.
                            // For example, with 2 cover sheets, page 3 is drawn at 685 and pages 4
                            // and on at 682.
                            if (m_firstPageFull.ToLower() == "yes" && nowPageCount == coverSheetTotalCount + 1)
                            {
                                pg.Elements.Add(new Label("Page " + nowPageCount.ToString() + "/" + pageCount.ToString(), 450, 685, 200, 10, m_UserBFontName, 9F, RgbColor.White));
                            }
                            else
                            {
                                pg.Elements.Add(new Label("Page " + nowPageCount.ToString() + "/" + pageCount.ToString(), 450, 682, 200, 10, m_UserBFontName, 9F, RgbColor.White));
                            }
                            // The shared legend table is added to numbered pages only, and only
                            // when the key reads "yes".
                            if (m_printColorKey.ToLower() == "yes")
                            {
                                pg.Elements.Add(highLightTable);
                            }
                        }
                        else
                        {
                            // Cover-sheet pages get a blank label at the page-number spot.
                            if (m_firstPageFull.ToLower() == "yes" && nowPageCount == coverSheetTotalCount + 1)
                            {
                                pg.Elements.Add(new Label("    ", 450, 685, 200, 10, m_UserBFontName, 9F, RgbColor.White));
                            }
                            else
                            {
                                pg.Elements.Add(new Label("    ", 450, 682, 200, 10, m_UserBFontName, 9F, RgbColor.White));
                            }
                        }
                        // Progress moves by one share after each page has its label.
                        status.PercentComplete = status.PercentComplete + progressIndicatorPer;
                    }
                }
                else if (PdfType == DynamicPdfReport.PDFType.PRESENTATION_RUN_STANDARD)
                {
                    // Presentation run: the presentation fields are cleared, including
                    // presentationMediaId, so this branch never keeps a name that was set before
                    // the call.
                    intLevel = 1;
                    pageNo = 0;
                    lineNo = 0;
                    tblMain = null;
                    prPageNo = 0;
                    prLines = 0;
                    presentationDeponent = string.Empty;
                    coverID = null;
                    coverTitle = null;
                    presentationName = string.Empty;
                    presentationMediaId = string.Empty;

                    // As in the other branches, UNCURVED_EDGES swaps in an empty Template.
                    if (PdfBorderStyle == DynamicPdfReport.PDFBorderStyle.UNCURVED_EDGES)
                    {
                        Template newTempalte = new Template();
                        objDocument.Template = newTempalte;
                    }

                    page = new Page();

                    objDocument.Pages.Add(page);

                    Path outline1 = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                    page.Elements.Add(outline1);

                    Rectangle outline2 = new Rectangle(-5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                    outline2.CornerRadius = 20f;
                    Rectangle outline3 = new Rectangle(-5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                    outline3.CornerRadius = 25f;
                    // The empty logo label is element 3 of this first page, which keeps it out of
                    // the Table2 test in the page loop below.
                    Label logoName = new Label(string.Empty, 30, 685, 200, 12, m_UserBFontName, 9, RgbColor.White);
                    Image logoImage = null;

                    if (m_ImageUrl != null && m_ImageUrl != string.Empty)
                    {
                        try
                        {
                            logoImage = new Image(m_ImageUrl, 200F, 570F);
                        }
                        catch
                        {
                            logoImage = null;
                        }
                    }

                    page.Elements.Add(outline2);
                    page.Elements.Add(outline3);
                    page.Elements.Add(logoName);

                    if (logoImage != null)
                    {
                        logoImage.Height = 60;
                        logoImage.Width = 120;

                        page.Elements.Add(logoImage);
                    }

                    // This branch records the first page in coverSheetPageIndex, where the
                    // transcript branches use transcriptPageIndex. Its value is 0 here.
                    coverSheetPageIndex = objDocument.Pages.Count - 1;
                    coverSheetPageYPos = 70;

                    //second page to start containing
                    page = new Page();

                    // The second page holds only its three frame elements at this point, so the
                    // next element added to it becomes element 3.
                    objDocument.Pages.Add(page);

                    Path outline12 = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                    page.Elements.Add(outline12);

                    Rectangle outline22 = new Rectangle(-5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                    outline22.CornerRadius = 20f;
                    Rectangle outline32 = new Rectangle(-5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                    outline32.CornerRadius = 25f;

                    page.Elements.Add(outline22);
                    page.Elements.Add(outline32);

                    // The layout method fills pages from the XML root, starting on the second page
                    // held in the page field.
                    createCurvedPresentationRunStandard(nodeRoot, intLevel, objDocument);

                    // The last partly filled inner table is closed like the standard transcript's,
                    // but with a 3-column span and no blank label.
                    if (tblInner != null && tblInner2 != null)
                    {
                        // Row:1 of inner table containing all cuips
                        Row2 iRow1 = tblInner.Rows.Add(600F);
                        // Column:1 containing table2
                        Cell2 iCell1 = iRow1.Cells.Add(tblInner2, 3);
                        iCell1.Align = TextAlign.Center;
                        // add inner table to the document
                        page.Elements.Add(tblInner);
                    }

                    // This legend table is set up the same way as in the other branches.
                    Table2 highLightTable = new Table2(5, 680, 400, 15);

                    highLightTable.CellDefault.Border.Width = 0F;
                    highLightTable.Border.Color = RgbColor.DimGray;
                    highLightTable.BackgroundColor = RgbColor.DimGray;
                    highLightTable.CellDefault.BackgroundColor = RgbColor.DimGray;
                    highLightTable.CellDefault.Border.Color = RgbColor.DimGray;
                    highLightTable.CellDefault.Padding.Value = 0F;
                    highLightTable.CellSpacing = 0F;
                    highLightTable.Border.LineStyle = LineStyle.None;
                    highLightTable.Border.Left.LineStyle = LineStyle.None;
                    highLightTable.Border.Right.LineStyle = LineStyle.None;
                    highLightTable.Border.Top.LineStyle = LineStyle.None;
                    highLightTable.Border.Bottom.LineStyle = LineStyle.None;

                    highLightTable.Columns.Add(100);
                    highLightTable.Columns.Add(100);
                    highLightTable.Columns.Add(100);
                    highLightTable.Columns.Add(100);


                    // As elsewhere, the 1st and the 5th used highlights each start a legend row,
                    // four entries per row.
                    int highLightCount = 0;
                    Row2 row = null;
                    //add table to the page
                    foreach (DataRow dr in tblHighLights.Rows)
                    {
                        if ((bool)dr["Used"])
                        {
                            highLightCount++;
                            if (highLightCount == 1 || highLightCount == 5)
                            {
                                row = highLightTable.Rows.Add(5F);
                            }

                            // Get the text of the highlight and the color of it.
                            string hlName = dr["Name"]?.ToString() ?? "";
                            RgbColor hlColor = getCeteColor(dr["Color"]?.ToString() ?? "");
                            Single fontSize = 6F;
                            // The name is drawn in its highlight color on DimGray in 6-point bold,
                            // and a non-empty name gets a white background.
                            Cell2 tableCell = row.Cells.Add(hlName, m_UserBFontName, fontSize, hlColor, RgbColor.DimGray, 0);

                            if (hlName != string.Empty && hlName != null)
                            {
                                tableCell.BackgroundColor = RgbColor.White;
                            }
                        }
                    }

                    int pageCount;
                    int coverSheetTotalCount;

                    // Only pageCount is used below. The page loop here does not compare against
                    // coverSheetTotalCount.
                    ProcessCoverPage(ref objDocument, out pageCount, out coverSheetTotalCount);
                    int nowPageCount = 0;
                    // For example, 5 pages add 0.2 each.
                    float progressIndicatorPer = (1 / (float)objDocument.Pages.Count); //finds the share of each page to integrate into the progress bar.

                    foreach (Page pg in objDocument.Pages)
                    {
                        nowPageCount++;
                        if (m_printColorKey.ToLower() == "yes")
                        {
                            // A page gets its number only if its fourth element is a Table2. On
                            // the first page that element is the logo label, so it gets a blank
                            // label. Every page must have at least four elements for this lookup.
                            if (pg.Elements[3] is Table2 == true)
                            {
                                // The number counts every page from the first. With pageCount 3,
                                // the second page reads "Page 2/3".
                                pg.Elements.Add(new Label("Page " + nowPageCount.ToString() + "/" + pageCount.ToString(), 450, 685, 200, 10, m_UserBFontName, 9F, RgbColor.White));
                                pg.Elements.Add(highLightTable);
                            }
                            else
                            {
                                // A page whose fourth element is not a table gets a blank label,
                                // even when the legend is on.
                                pg.Elements.Add(new Label("    ", 450, 685, 200, 10, m_UserBFontName, 9F, RgbColor.White));
                            }
                        }
                        else
                        {
                            // Without the legend the same Table2 test decides between a page
                            // number and a blank label.
                            if (pg.Elements[3] is Table2 == true)
                            {
                                pg.Elements.Add(new Label("Page " + nowPageCount.ToString() + "/" + pageCount.ToString(), 450, 685, 200, 10, m_UserBFontName, 9F, RgbColor.White));
                            }
                            else
                            {
                                pg.Elements.Add(new Label("    ", 450, 685, 200, 10, m_UserBFontName, 9F, RgbColor.White));
                            }
                        }
                        // Each page adds its share of progress after its label.
                        status.PercentComplete = status.PercentComplete + progressIndicatorPer;
                    }
                }
                else if (PdfType == DynamicPdfReport.PDFType.PRESENTATION_RUN_SUMMARY)
                {
                    // Presentation run summary: the same reset as the presentation run, with the
                    // name and media fields cleared.
                    intLevel = 1;
                    pageNo = 0;
                    lineNo = 0;
                    tblMain = null;
                    prPageNo = 0;
                    prLines = 0;
                    presentationDeponent = string.Empty;
                    coverTitle = null;
                    coverID = null;
                    presentationName = string.Empty;
                    presentationMediaId = string.Empty;

                    // UNCURVED_EDGES again swaps in an empty Template.
                    if (PdfBorderStyle == DynamicPdfReport.PDFBorderStyle.UNCURVED_EDGES)
                    {
                        Template newTempalte = new Template();
                        objDocument.Template = newTempalte;
                    }

                    page = new Page();

                    objDocument.Pages.Add(page);

                    Path outline1 = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                    page.Elements.Add(outline1);

                    Rectangle outline2 = new Rectangle(-5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                    outline2.CornerRadius = 20f;
                    Rectangle outline3 = new Rectangle(-5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                    outline3.CornerRadius = 25f;
                    // As in the other branches, the empty label fills element 3 of the first page.
                    Label logoName = new Label(string.Empty, 30, 685, 200, 12, m_UserBFontName, 9, RgbColor.White);
                    Image logoImage = null;

                    if (m_ImageUrl != null && m_ImageUrl != string.Empty)
                    {
                        try
                        {
                            logoImage = new Image(m_ImageUrl, 200F, 570F);
                        }
                        catch
                        {
                            logoImage = null;
                        }
                    }

                    page.Elements.Add(outline2);
                    page.Elements.Add(outline3);
                    page.Elements.Add(logoName);

                    if (logoImage != null)
                    {
                        logoImage.Height = 60;
                        logoImage.Width = 120;

                        page.Elements.Add(logoImage);
                    }

                    // The first page's index, 0, goes into coverSheetPageIndex, the same as in the
                    // standard presentation run.
                    coverSheetPageIndex = objDocument.Pages.Count - 1;
                    coverSheetPageYPos = 70;

                    //second page to start containing
                    page = new Page();

                    // This second framed page starts with elements 0 to 2, so the layout method's
                    // first element added to it becomes element 3.
                    objDocument.Pages.Add(page);

                    Path outline12 = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                    page.Elements.Add(outline12);

                    Rectangle outline22 = new Rectangle(-5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                    outline22.CornerRadius = 20f;
                    Rectangle outline32 = new Rectangle(-5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                    outline32.CornerRadius = 25f;

                    page.Elements.Add(outline22);
                    page.Elements.Add(outline32);

                    // Both summary counters are set to zero before the summary layout runs.
                    noCoverSheet = 0;
                    noPresentation = 0;
                    createCurvedPresentationRunSummary(nodeRoot, intLevel, objDocument);

                    // As in the standard presentation run, the unfinished inner table is closed
                    // with a 600-point row and a 3-column span.
                    if (tblInner != null && tblInner2 != null)
                    {
                        // Row:1 of inner table containing all cuips
                        Row2 iRow1 = tblInner.Rows.Add(600F);
                        // Column:1 containing table2
                        Cell2 iCell1 = iRow1.Cells.Add(tblInner2, 3);
                        iCell1.Align = TextAlign.Center;
                        // add inner table to the document
                        page.Elements.Add(tblInner);
                    }


                    // The legend table is built the same way as in the other branches.
                    Table2 highLightTable = new Table2(5, 680, 400, 15);

                    highLightTable.CellDefault.Border.Width = 0F;
                    highLightTable.Border.Color = RgbColor.DimGray;
                    highLightTable.BackgroundColor = RgbColor.DimGray;
                    highLightTable.CellDefault.BackgroundColor = RgbColor.DimGray;
                    highLightTable.CellDefault.Border.Color = RgbColor.DimGray;
                    highLightTable.CellDefault.Padding.Value = 0F;
                    highLightTable.CellSpacing = 0F;
                    highLightTable.Border.LineStyle = LineStyle.None;
                    highLightTable.Border.Left.LineStyle = LineStyle.None;
                    highLightTable.Border.Right.LineStyle = LineStyle.None;
                    highLightTable.Border.Top.LineStyle = LineStyle.None;
                    highLightTable.Border.Bottom.LineStyle = LineStyle.None;

                    highLightTable.Columns.Add(100);
                    highLightTable.Columns.Add(100);
                    highLightTable.Columns.Add(100);
                    highLightTable.Columns.Add(100);


                    // Legend rows start at the 1st and the 5th used entry, with four 100-point
                    // columns each.
                    int highLightCount = 0;
                    Row2 row = null;
                    //add table to the page
                    foreach (DataRow dr in tblHighLights.Rows)
                    {
                        if ((bool)dr["Used"])
                        {
                            highLightCount++;
                            if (highLightCount == 1 || highLightCount == 5)
                            {
                                row = highLightTable.Rows.Add(5F);
                            }

                            // Get the text of the highlight and the color of it.
                            string hlName = dr["Name"]?.ToString() ?? "";
                            RgbColor hlColor = getCeteColor(dr["Color"]?.ToString() ?? "");
                            Single fontSize = 6F;
                            // Highlight text is drawn in its own color, and non-empty names get a
                            // white background.
                            Cell2 tableCell = row.Cells.Add(hlName, m_UserBFontName, fontSize, hlColor, RgbColor.DimGray, 0);

                            if (hlName != string.Empty && hlName != null)
                            {
                                tableCell.BackgroundColor = RgbColor.White;
                            }
                        }
                    }

                    int pageCount;
                    int coverSheetTotalCount;
                    // Only pageCount feeds the labels below.
                    ProcessCoverPage(ref objDocument, out pageCount, out coverSheetTotalCount);
                    int nowPageCount = 0;
                    // The progress share is computed after ProcessCoverPage, so it uses the final
                    // number of pages.
                    float progressIndicatorPer = (1 / (float)objDocument.Pages.Count); //finds the share of each page to integrate into the progress bar.

                    foreach (Page pg in objDocument.Pages)
                    {
                        nowPageCount++;
                        if (m_printColorKey.ToLower() == "yes")
                        {
                            // As in the standard presentation run, the numbering depends on
                            // whether a page's fourth element is a Table2, so the first page, with
                            // its label at index 3, gets a blank label.
                            if (pg.Elements[3] is Table2 == true)
                            {
                                pg.Elements.Add(new Label("Page " + nowPageCount.ToString() + "/" + pageCount.ToString(), 450, 685, 200, 10, m_UserBFontName, 9F, RgbColor.White));
                                pg.Elements.Add(highLightTable);
                            }
                            else
                            {
                                pg.Elements.Add(new Label("    ", 450, 685, 200, 10, m_UserBFontName, 9F, RgbColor.White));
                            }
                        }
                        else
                        {
                            // Without the legend, the same element test decides between a number
                            // and a blank label.
                            if (pg.Elements[3] is Table2 == true)
                            {
                                pg.Elements.Add(new Label("Page " + nowPageCount.ToString() + "/" + pageCount.ToString(), 450, 685, 200, 10, m_UserBFontName, 9F, RgbColor.White));
                            }
                            else
                            {
                                pg.Elements.Add(new Label("    ", 450, 685, 200, 10, m_UserBFontName, 9F, RgbColor.White));
                            }
                        }
                        // Progress moves by one share after each page.
                        status.PercentComplete = status.PercentComplete + progressIndicatorPer;
                    }
                }
                // The draw is reached after any branch. If PdfType matches none of the four, the
                // document reaches Draw with no pages added.
                objDocument.Draw(PDFFilename);
            }
        }
    }
}
