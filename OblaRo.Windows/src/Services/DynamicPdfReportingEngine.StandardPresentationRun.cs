/*
 * Walks an XML report tree depth-first and builds a DynamicPDF document from it as a run report.
 * The output has cover pages that list time totals, and framed content pages that hold a
 * three-column table of scenes, transcript lines and exhibits. The lowercased name of each element
 * picks its handler. Handlers talk to each other only through instance fields: page, tblInner,
 * tblInner2, rowScene, the prLines/prPageNo counters and the
 * coverSheetPageIndex/coverSheetPageYPos cursor. A parent is handled before its children, so a
 * presentation's tables exist before its scenes add rows, and highlighter elements must come
 * before the scenes that use them.
 */
using System;
using System.Xml;
using ceTe.DynamicPDF;
using ceTe.DynamicPDF.PageElements;
using OblaRo.Services;
using System.Drawing.Printing;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Drawing;
using Image = ceTe.DynamicPDF.PageElements.Image;
using Rectangle = ceTe.DynamicPDF.PageElements.Rectangle;
using Path = ceTe.DynamicPDF.PageElements.Path;
using Font = ceTe.DynamicPDF.Font;
using Color = System.Drawing.Color;
using OblaRo.Reporting;

namespace OblaRo.Windows.Services
{
    public partial class DynamicPdfReportingEngine : ServiceBase, ILegacyPdfReportingEngine, IPdfReportingEngine, IReportingEngine
    {
        #region DynamicPdfReport

        private partial class DynamicPdfReport
        {
            /// <summary>
            /// Handles one node, then recurses into its children with intLevel one higher. Only
            /// element nodes are handled or descended into, so the caller must pass an element such
            /// as the document element, not the XmlDocument itself. Element and attribute names are
            /// compared after ToLower, so letter case in the XML does not matter. The tests are
            /// separate if statements rather than an else chain, but a node has one name, so at
            /// most one handler does work per call.
            /// </summary>
            private void createCurvedPresentationRunStandard(XmlNode xnod, int intLevel, ceTe.DynamicPDF.Document document)
            {
                string pad = "";
                XmlNode xnodWorking;

                // pad grows by two spaces per nesting level; for intLevel 3 it holds six spaces.
                pad = new string(' ', 2 * intLevel);
                // Text, comment and whitespace nodes fail this test, so nothing is drawn for them
                // and nothing beneath them is visited.
                if (xnod.NodeType == XmlNodeType.Element)
                {
                    // Every handler below scans this one attribute map; attributes that no handler
                    // names are ignored.
                    XmlNamedNodeMap _map = xnod.Attributes;

                    // A report element only sets the cover title and cover ID that later cover
                    // pages print; it draws nothing itself.
                    if (xnod.Name.ToLower() == "report")
                    {
                        // Both cover fields are cleared before the attributes are read, so a
                        // report without coverTitle or coverID leaves them null instead of keeping
                        // an earlier report's values; the cover code treats null and empty the
                        // same.
                        coverID = null;
                        coverTitle = null;

                        foreach (XmlNode _node in _map)
                        {
                            if (_node.Name.ToLower() == "covertitle")
                            {
                                coverTitle = _node.Value;
                            }
                            else if (_node.Name.ToLower() == "coverid")
                            {
                                coverID = _node.Value;
                            }
                        }
                    }

                    // Each highlighter element appends one row to tblHighLights. Scene and time
                    // elements later look that table up by ID to choose their text colour.
                    if (xnod.Name.ToLower() == "highlighter")
                    {
                        // NewRow gives a row with the table's columns but does not add it; the row
                        // joins the table only after all attributes are read.
                        DataRow rowHS = tblHighLights.NewRow();

                        foreach (XmlNode _node in _map)
                        {
                            if (_node.Name.ToLower() == "number")
                            {
                                // The stored ID is the number with an H in front, so number="4" is
                                // stored as "H4". The scene handler builds the same form from its
                                // own highlighter attribute when it searches.
                                rowHS["ID"] = "H" + _node.Value;
                            }
                            else if (_node.Name.ToLower() == "name")
                            {
                                rowHS["Name"] = _node.Value;
                            }
                            else if (_node.Name.ToLower() == "color")
                            {
                                // ColorTranslator.FromHtml accepts HTML colour forms such as
                                // #RRGGBB and known colour names; the Name of the resulting Color
                                // is what the row stores, and getCeteColor later converts that
                                // text.
                                string _strHSColor = "White";
                                try
                                {
                                    _strHSColor = ColorTranslator.FromHtml(_node.Value.ToString()).Name;
                                    rowHS["Color"] = _strHSColor;
                                }
                                catch
                                {
                                    // When FromHtml throws on the value, the raw text goes to
                                    // Color.FromName instead and that colour's Name is stored, so
                                    // an unrecognised value still ends up in the row rather than
                                    // aborting the report.
                                    _strHSColor = Color.FromName(_node.Value.ToString()).Name;
                                    rowHS["Color"] = _strHSColor;
                                }
                            }
                        }

                        // Used starts false. A scene whose highlighter matches this row sets it to
                        // true, so once the tree is walked the table records which highlighters
                        // scenes actually referenced.
                        rowHS["Used"] = false;
                        tblHighLights.Rows.Add(rowHS);
                    }

                    // A presentation element finishes the previous presentation: it flushes that
                    // presentation's tables onto a page, lays out a cover page for the new one,
                    // and starts fresh tables for the new one's scenes and lines.
                    if (xnod.Name.ToLower() == "presentation")
                    {
                        // Tables exist only once some presentation has started, so for the first
                        // presentation this step and the flush further down do nothing.
                        if (tblInner != null && tblInner2 != null)
                        {
                            if (rowScene != null && rowScene.Cells.Count > 0)
                            {
                                // When the open scene had no designation attribute, its first cell
                                // is filled from the line references the line handler collected.
                                // With first "12:3" and last "14:7" the cell reads "12:3-14:7";
                                // with only a first it reads "12:3"; with neither it stays empty.
                                // This is the last chance for that scene, because the next scene
                                // replaces rowScene and clears the references.
                                if (seneDesignation == null || seneDesignation == string.Empty)
                                {
                                    if (firstSeneDesignation != null && firstSeneDesignation != string.Empty && lastSeneDesignation != null && lastSeneDesignation != string.Empty)
                                    {
                                        rowScene.Cells[0].Text = firstSeneDesignation + "-" + lastSeneDesignation;
                                        // seneDesignation is set along with the cell, so later
                                        // handlers that see the same rowScene fail the empty test
                                        // and do not rewrite it.
                                        seneDesignation = rowScene.Cells[0].Text;
                                    }
                                    else
                                        if (firstSeneDesignation != null && firstSeneDesignation != string.Empty)
                                        {
                                            rowScene.Cells[0].Text = firstSeneDesignation;
                                            seneDesignation = rowScene.Cells[0].Text;
                                        }
                                        else
                                            if (lastSeneDesignation != null && lastSeneDesignation != string.Empty)
                                            {
                                                rowScene.Cells[0].Text = lastSeneDesignation;
                                                seneDesignation = rowScene.Cells[0].Text;
                                            }
                                }
                            }
                        }

                        // coverPageCount goes up by one for each presentation element handled,
                        // matching one cover per presentation.
                        coverPageCount = coverPageCount + 1;

                        // Per-presentation counters restart here. prPageNo is incremented instead
                        // of reset, so it keeps growing across presentations. The scene and line
                        // break tests allow 41 items per page only while prPageNo is 1 or less,
                        // and 40 after that.
                        lineNo = 0;
                        pageNo = 0;
                        prPageNo++;
                        prLines = 0;
                        // The deponent is cleared before the attributes are read.
                        // presentationMediaId and presentationName are not cleared, so a
                        // presentation that lacks those attributes keeps the previous
                        // presentation's values.
                        presentationDeponent = string.Empty;

                        foreach (XmlNode _node in _map)
                        {
                            if (_node.Name.ToLower() == "mediaid")
                            {
                                presentationMediaId = _node.Value;
                            }
                            else if (_node.Name.ToLower() == "name")
                            {
                                presentationName = _node.Value;
                            }
                            else if (_node.Name.ToLower() == "date")
                            {
                                presentationDate = _node.Value;
                                try
                                {
                                    // DateTime.Parse reads the value under the current culture,
                                    // and the result is rewritten as two-digit month, two-digit
                                    // day and four-digit year joined by dashes. Text that fails to
                                    // parse is kept exactly as written.
                                    presentationDate = DateTime.Parse(_node.Value).ToString("MM-dd-yyyy");
                                }
                                catch
                                {
                                    presentationDate = _node.Value;
                                }
                            }
                            else if (_node.Name.ToLower() == "deponent")
                            {
                                presentationDeponent = _node.Value;
                            }
                        }

                        // The title joins media ID and name with a dash: media ID "V1" and name
                        // "Intro" give "V1-Intro". Either value alone is used as it is, and with
                        // neither the title is empty.
                        string presentationTitle = string.Empty;

                        if (presentationMediaId != null && presentationMediaId != string.Empty)
                        {
                            presentationTitle += presentationMediaId;
                            if (presentationName != null && presentationName != string.Empty)
                            {
                                presentationTitle += "-" + presentationName;
                            }
                        }
                        else if (presentationName != null && presentationName != string.Empty)
                        {
                            presentationTitle += presentationName;
                        }

                        // m_PresentationName prefers the name and falls back to the media ID. When
                        // both are empty it keeps whatever it held before, which can be an earlier
                        // presentation's value.
                        if (presentationName != null && presentationName != string.Empty)
                        {
                            m_PresentationName = presentationName;
                        }
                        else if (presentationMediaId != null && presentationMediaId != string.Empty)
                        {
                            m_PresentationName = presentationMediaId;
                        }

                        float coverPager = 0;

                        coverPager = getFontSize(coverTitle, m_UserFontName.Name, COVER_TITLE_FONT_SIZE, 500);


                        // The first presentation's cover is drawn on the page already at
                        // coverSheetPageIndex, not on a new page, and only once, guarded by
                        // isFirstSheetCovered. Every later presentation gets a new cover page in
                        // the flush branch below.
                        if (!isFirstSheetCovered)
                        {
                            // coverSheetPageYPos is the vertical cursor for the cover summary that
                            // the time handler writes. It stays at 70 without a title, and moves
                            // to COVER_TRANSCRIPTS_LIST_Y_POSTION once a title and deponent fill
                            // the top of the cover.
                            coverSheetPageYPos = 70;
                            if (coverTitle != null && coverTitle != string.Empty)
                            {
                                coverPager = COVER_TITLE_FONT_SIZE;
                                // On this first cover the title uses the fixed
                                // COVER_TITLE_FONT_SIZE in a box 500 wide and 150 high. Later
                                // covers pass the title through getFontSize instead.
                                document.Pages[coverSheetPageIndex].Elements.Add(new Label(coverTitle, 0, 50, 500, 150, m_UserFontName, coverPager, TextAlign.Center, RgbColor.Black));

                                // The deponent line is drawn at y 150 below the title. Its size
                                // comes from getFontSize with a starting size of 25 and a width of
                                // 500 points.
                                coverPager = getFontSize(presentationDeponent, m_UserFontName.Name, 25, 500);
                                document.Pages[coverSheetPageIndex].Elements.Add(new Label(presentationDeponent, 0, 150, 500, 50, m_UserFontName, coverPager, TextAlign.Center, RgbColor.Black));
                                coverSheetPageYPos = COVER_TRANSCRIPTS_LIST_Y_POSTION;
                            }

                            // The ID label's size comes from getFontSize applied to
                            // m_PresentationName with a width of 300 points. The label itself
                            // shows "ID:" followed by coverID, or nothing when coverID is empty,
                            // in white bold at y 685.
                            float coverIDF = getFontSize(m_PresentationName, m_UserBFontName.Name, 9, 300);
                            document.Pages[coverSheetPageIndex].Elements.Add(new Label((coverID == null || coverID == string.Empty) ? "" : "ID:" + coverID, 20, 685, 300, 12, m_UserBFontName, coverIDF, TextAlign.Left, RgbColor.White));
                            // The report heading is fixed text in white bold size 11 at y -7, near
                            // the top edge of the page.
                            document.Pages[coverSheetPageIndex].Elements.Add(new Label("Designation Run Report", 10, -7, 500, 50, m_UserBFontName, 11, TextAlign.Center, RgbColor.White));

                            addRunList(document);

                            isFirstSheetCovered = true;
                        }


                        // This step flushes the previous presentation. tblInner2, the scene and
                        // line table, is nested in a 600-high row of tblInner spanning both
                        // columns, and tblInner is added to the current page. Tables reach a page
                        // only at a flush like this one, so rows added since the last flush become
                        // visible only now.
                        if (tblInner != null && tblInner2 != null)
                        {
                            Row2 rowInner2 = tblInner.Rows.Add(600);
                            rowInner2.CellDefault.Border.LineStyle = LineStyle.None;
                            // The 2 passed to Cells.Add makes the nested table span both columns
                            // of tblInner, the 530-wide content column and the 1-wide column.
                            Cell2 cellInner2 = rowInner2.Cells.Add(tblInner2, 2);
                            cellInner2.Align = TextAlign.Center;

                            page.Elements.Add(tblInner);
                            // A new page becomes this presentation's cover page, and page now
                            // refers to it.
                            page = new Page();
                            document.Pages.Add(page);

                            // A Path is started at (50,150) with a blue line and yellow fill; no
                            // segments are added to it here.
                            Path cPath = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                            page.Elements.Add(cPath);

                            // The frame is a dim gray rounded rectangle from y -10, 711 high, with
                            // a white rounded rectangle from y 10, 670 high, drawn over it. The
                            // white one ends at y 680, which leaves gray bands from -10 to 10 and
                            // from 680 to 701 where the white heading and ID labels sit.
                            Rectangle rectangle1 = new Rectangle(-5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                            rectangle1.CornerRadius = 20;
                            Rectangle rectangle5 = new Rectangle(-5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                            rectangle5.CornerRadius = 25;

                            // lbBT is an empty white label placed in the bottom gray band.
                            Label lbBT = new Label("", 30, 685, 200, 12, m_UserBFontName, 9, RgbColor.White);

                            Image imgCloud = null;

                            // The image is added only when m_ImageUrl is set and loads. Any
                            // exception from the Image constructor is swallowed, and the cover is
                            // built without it.
                            if (m_ImageUrl != null && m_ImageUrl != string.Empty)
                            {
                                try
                                {
                                    imgCloud = new Image(m_ImageUrl, 200, 570);
                                }
                                catch
                                {
                                    imgCloud = null;
                                }
                            }


                            // The order of adding matters: the gray rectangle goes first and the
                            // white one over it, so the white panel is drawn on top of the gray
                            // one.
                            page.Elements.Add(rectangle1);
                            page.Elements.Add(rectangle5);
                            page.Elements.Add(lbBT);
                            if (imgCloud != null)
                            {
                                // The image sits at (200,570) and is forced to 120 by 60, whatever
                                // its own proportions are.
                                imgCloud.Height = 60;
                                imgCloud.Width = 120;
                                page.Elements.Add(imgCloud);
                            }

                            // From here on, coverSheetPageIndex points at this cover page, so the
                            // time handler's summary labels for this presentation are drawn on it.
                            coverSheetPageIndex = document.Pages.Count - 1;
                            coverSheetPageYPos = 240;

                            // These fields are normalised from null to empty text before the cover
                            // labels are built.
                            if (presentationName == null || presentationName == string.Empty)
                            {
                                presentationName = string.Empty;
                            }

                            if (presentationDate == null || presentationDate == string.Empty)
                            {
                                presentationDate = string.Empty;
                            }

                            if (presentationTitle == null || presentationTitle == string.Empty)
                            {
                                presentationTitle = string.Empty;
                            }

                            // The cursor restarts at 70 for this cover, replacing the 240 just
                            // assigned, and moves to COVER_TRANSCRIPTS_LIST_Y_POSTION when a title
                            // is drawn.
                            coverSheetPageYPos = 70;
                            if (coverTitle != null && coverTitle != string.Empty)
                            {
                                // Unlike on the first cover, the title here goes through
                                // getFontSize with a 500-point width and is drawn in a box 500
                                // wide and 50 high.
                                coverPager = getFontSize(coverTitle, m_UserFontName.Name, COVER_TITLE_FONT_SIZE, 500);
                                page.Elements.Add(new Label(coverTitle, 0, 50, 500, 50, m_UserFontName, coverPager, TextAlign.Center, RgbColor.Black));
                                coverPager = getFontSize(presentationDeponent, m_UserFontName.Name, 25, 500);
                                // At this point document.Pages[coverSheetPageIndex] is the same
                                // page as page, because the index was just set to the last page.
                                document.Pages[coverSheetPageIndex].Elements.Add(new Label(presentationDeponent, 0, 150, 500, 50, m_UserFontName, coverPager, TextAlign.Center, RgbColor.Black));
                                coverSheetPageYPos = COVER_TRANSCRIPTS_LIST_Y_POSTION;
                            }

                            float coverIDF = getFontSize(m_PresentationName, m_UserBFontName.Name, 9, 300);
                            // The same ID label and heading as on the first cover, here placed in
                            // the gray bands of this page's frame.
                            page.Elements.Add(new Label((coverID == null || coverID == string.Empty) ? "" : "ID:" + coverID, 20, 685, 300, 12, m_UserBFontName, coverIDF, TextAlign.Left, RgbColor.White));
                            page.Elements.Add(new Label("Designation Run Report", 10, -7, 500, 50, m_UserBFontName, 11, TextAlign.Center, RgbColor.White));

                            addRunList(document);

                            // A second new page follows the cover. It gets the frame but no
                            // labels, and it receives this presentation's tblInner at the next
                            // flush.
                            page = new Page();
                            document.Pages.Add(page);

                            Path cPath1 = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                            page.Elements.Add(cPath1);

                            Rectangle rectangle11 = new Rectangle(-5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                            rectangle11.CornerRadius = 20;
                            Rectangle rectangle2B = new Rectangle(-5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                            rectangle2B.CornerRadius = 25;

                            page.Elements.Add(rectangle11);
                            page.Elements.Add(rectangle2B);
                        }

                        // A fresh outer table for this presentation. It has one 530-wide content
                        // column and one 1-wide column, every border is off, and it starts at y
                        // -15, so its 30-high first row overlaps the top gray band; that is why
                        // its text is white.
                        tblInner = new Table2();
                        tblInner.X = 0;
                        tblInner.Y = -15;
                        tblInner.Width = 550;
                        tblInner.Height = 700;
                        tblInner.Border.Color = RgbColor.White;
                        tblInner.CellDefault.Align = TextAlign.Center;
                        tblInner.CellDefault.Border.LineStyle = LineStyle.None;
                        tblInner.CellDefault.Border.Width = 0;
                        tblInner.Border.Right.LineStyle = LineStyle.None;
                        tblInner.Border.Left.LineStyle = LineStyle.None;
                        tblInner.Border.Top.LineStyle = LineStyle.None;
                        tblInner.Border.Bottom.LineStyle = LineStyle.None;

                        // tblInner gets exactly two columns: the nested table and the caption span
                        // both, and the second column holds only an empty cell.
                        Column2 col1B = tblInner.Columns.Add(530);
                        col1B.CellDefault.Align = TextAlign.Center;
                        Column2 col2B = tblInner.Columns.Add(1);

                        // The header row shows the presentation title in white. getFontSize sets
                        // its size from a start of 9 and the 530-point column width, overriding
                        // the row default of 6.
                        Row2 rowB = tblInner.Rows.Add(30, m_UserBFontName, 6);
                        Cell2 cellB = rowB.Cells.Add(presentationTitle);

                        float cellBF = getFontSize(presentationTitle, m_UserBFontName.Name, 9, 530);
                        cellB.FontSize = cellBF;
                        cellB.Align = TextAlign.Center;
                        cellB.Border.Right.LineStyle = LineStyle.None;
                        cellB.Border.Left.LineStyle = LineStyle.None;
                        cellB.Border.Top.LineStyle = LineStyle.None;
                        cellB.Border.Bottom.LineStyle = LineStyle.None;
                        cellB.VAlign = VAlign.Middle;
                        cellB.TextColor = RgbColor.White;

                        // cellC is an empty, right-aligned Helvetica cell in the 1-wide second
                        // column, with all borders off.
                        Cell2 cellC = rowB.Cells.Add("");
                        cellC.Align = TextAlign.Right;
                        cellC.Border.Left.LineStyle = LineStyle.None;
                        cellC.Border.Right.LineStyle = LineStyle.None;
                        cellC.Border.Top.LineStyle = LineStyle.None;
                        cellC.Border.Bottom.LineStyle = LineStyle.None;
                        cellC.Font = Font.Helvetica;
                        cellC.FontSize = 9;
                        cellC.VAlign = VAlign.Middle;
                        cellC.TextColor = RgbColor.White;

                        // tblInner2 holds the report rows. Padding, cell spacing and borders are
                        // all zero or none, so rows sit flush and only the explicit header rules
                        // show.
                        tblInner2 = new Table2();
                        tblInner2.X = 15;
                        tblInner2.Y = -5;
                        tblInner2.Width = 573;
                        tblInner2.Height = 650;
                        tblInner2.CellDefault.Padding.Value = 0;
                        tblInner2.CellSpacing = 0;
                        tblInner2.CellDefault.Border.LineStyle = LineStyle.None;
                        tblInner2.CellDefault.Border.Width = 0;
                        tblInner2.Border.LineStyle = LineStyle.None;
                        tblInner2.Border.Left.LineStyle = LineStyle.None;
                        tblInner2.Border.Right.LineStyle = LineStyle.None;
                        tblInner2.Border.Top.LineStyle = LineStyle.None;
                        tblInner2.Border.Bottom.LineStyle = LineStyle.None;

                        // The three columns are 90, 370 and 63 points wide, 523 in total, for
                        // Page/Line, Source and ID. Every row below puts its cells into them in
                        // that order.
                        Column2 col1 = tblInner2.Columns.Add(90);
                        col1.CellDefault.Align = TextAlign.Center;
                        Column2 col2 = tblInner2.Columns.Add(370);
                        col2.CellDefault.Align = TextAlign.Left;
                        Column2 col3 = tblInner2.Columns.Add(63);
                        col3.CellDefault.Align = TextAlign.Center;

                        // In the header row each heading has a 1-point black bottom rule, and the
                        // first two also set a right border of width 0.
                        Row2 row1 = tblInner2.Rows.Add(10);
                        Cell2 cell1 = row1.Cells.Add("Page/Line", m_UserBFontName, 10);
                        cell1.Align = TextAlign.Center;
                        cell1.TextColor = RgbColor.Black;
                        cell1.Border.Bottom.Color = RgbColor.Black;
                        cell1.Border.Bottom.Width = 1;
                        cell1.Border.Bottom.LineStyle = LineStyle.Solid;
                        cell1.Border.Right.Color = RgbColor.Black;
                        cell1.Border.Right.Width = 0;
                        cell1.Border.Right.LineStyle = LineStyle.Solid;
                        Cell2 cell2 = row1.Cells.Add("Source", m_UserBFontName, 10);
                        cell2.Align = TextAlign.Center;
                        cell2.TextColor = RgbColor.Black;
                        cell2.Border.Bottom.Color = RgbColor.Black;
                        cell2.Border.Bottom.Width = 1;
                        cell2.Border.Bottom.LineStyle = LineStyle.Solid;
                        cell2.Border.Right.Color = RgbColor.Black;
                        cell2.Border.Right.Width = 0;
                        cell2.Border.Right.LineStyle = LineStyle.Solid;
                        Cell2 cell3 = row1.Cells.Add("ID", m_UserBFontName, 10);
                        cell3.Align = TextAlign.Center;
                        cell3.TextColor = RgbColor.Black;
                        cell3.Border.Bottom.Color = RgbColor.Black;
                        cell3.Border.Bottom.Width = 1;
                        cell3.Border.Bottom.LineStyle = LineStyle.Solid;

                        // Two 8-high empty rows separate the header from the first data row; the
                        // variable is just reassigned, since only the rows matter.
                        Row2 rowB2 = tblInner2.Rows.Add(8);
                        rowB2 = tblInner2.Rows.Add(8);
                    }

                    // A scene element completes the previous scene's designation, counts itself
                    // toward the page limit, resets the scene fields, and adds a row with
                    // designation, source and barcode.
                    if (xnod.Name.ToLower() == "scene")
                    {
                        // The same completion of the open scene's designation cell as in the
                        // presentation handler. Here it must run before the scene fields are
                        // cleared further down, or the collected range would be lost.
                        if (tblInner != null && tblInner2 != null)
                        {
                            if (rowScene != null && rowScene.Cells.Count > 0)
                            {
                                if (seneDesignation == null || seneDesignation == string.Empty)
                                {
                                    if (firstSeneDesignation != null && firstSeneDesignation != string.Empty && lastSeneDesignation != null && lastSeneDesignation != string.Empty)
                                    {
                                        rowScene.Cells[0].Text = firstSeneDesignation + "-" + lastSeneDesignation;
                                        seneDesignation = rowScene.Cells[0].Text;
                                    }
                                    else
                                        if (firstSeneDesignation != null && firstSeneDesignation != string.Empty)
                                        {
                                            rowScene.Cells[0].Text = firstSeneDesignation;
                                            seneDesignation = rowScene.Cells[0].Text;
                                        }
                                        else
                                            if (lastSeneDesignation != null && lastSeneDesignation != string.Empty)
                                            {
                                                rowScene.Cells[0].Text = lastSeneDesignation;
                                                seneDesignation = rowScene.Cells[0].Text;
                                            }
                                }
                            }
                        }

                        // Scene, line, times, time, exhibits and exhibit elements all add one to
                        // the same prLines counter.
                        prLines = prLines + 1;

                        // On pages after the first, when prPageNo is above 1, the 40th item
                        // triggers a break; on the first page it is the 41st. prLines then resets
                        // to 0, so the item that caused the break is drawn on the new page but not
                        // counted there. A continuation page therefore holds that item plus 39
                        // more before the next break.
                        if ((prLines >= 40 && prPageNo > 1) || (prLines >= 41 && prPageNo <= 1))
                        {
                            // A break happens only when tables exist. Before any presentation the
                            // counter grows, but nothing is flushed.
                            if (tblInner != null && tblInner2 != null)
                            {
                                // prPageNo counts pages across the whole run, so after the first
                                // break the stricter 40-item limit applies from then on.
                                prPageNo = prPageNo + 1;
                                prLines = 0;

                                // The flush works as in the presentation handler: tblInner2 is
                                // nested in tblInner, tblInner goes on the current page, and a new
                                // framed page follows. No cover is drawn for continuation pages.
                                Row2 rowInnerP = tblInner.Rows.Add(600);
                                Cell2 cellInnerP = rowInnerP.Cells.Add(tblInner2, 2);
                                cellInnerP.Align = TextAlign.Center;

                                page.Elements.Add(tblInner);
                                page = new Page();
                                document.Pages.Add(page);

                                Path cPath2 = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                                page.Elements.Add(cPath2);

                                Rectangle rectangle1 = new Rectangle(-5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                                rectangle1.CornerRadius = 20;
                                Rectangle rectangle2 = new Rectangle(-5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                                rectangle2.CornerRadius = 25;

                                page.Elements.Add(rectangle1);
                                page.Elements.Add(rectangle2);

                                // The rebuilt outer table repeats the presentation caption, which
                                // is recomposed from presentationMediaId and presentationName with
                                // the same dash rule as the title, so each continuation page
                                // carries the same caption.
                                tblInner = new Table2();
                                tblInner.X = 0;
                                tblInner.Y = -15;
                                tblInner.Width = 550;
                                tblInner.Height = 700;
                                tblInner.Border.Color = RgbColor.White;
                                tblInner.CellDefault.Align = TextAlign.Center;
                                tblInner.CellDefault.Border.LineStyle = LineStyle.None;
                                tblInner.CellDefault.Border.Width = 0;
                                tblInner.Border.Right.LineStyle = LineStyle.None;
                                tblInner.Border.Left.LineStyle = LineStyle.None;
                                tblInner.Border.Top.LineStyle = LineStyle.None;
                                tblInner.Border.Bottom.LineStyle = LineStyle.None;

                                Column2 col1C = tblInner.Columns.Add(530);
                                col1C.CellDefault.Align = TextAlign.Center;
                                Column2 col2C = tblInner.Columns.Add(1);


                                // The row default size is 6, but cellD's size is then set from
                                // getFontSize, so the caption's size does not depend on that
                                // default.
                                Row2 rowC = tblInner.Rows.Add(30, m_UserBFontName, 6);
                                string presentationHeder = String.Empty;

                                if (presentationMediaId != null && presentationMediaId != string.Empty)
                                {
                                    presentationHeder += presentationMediaId;
                                    if (presentationName != null && presentationName != string.Empty)
                                    {
                                        presentationHeder += "-" + presentationName;
                                    }
                                }
                                else
                                if (presentationName != null && presentationName != string.Empty)
                                {
                                    presentationHeder += presentationName;
                                }

                                // presentationHeder is the caption text; for media ID "V1" and
                                // name "Intro" it reads "V1-Intro", the same as the presentation's
                                // first page.
                                Cell2 cellD = rowC.Cells.Add(presentationHeder);
                                float cellDF = getFontSize(presentationHeder, m_UserBFontName.Name, 9, 530);
                                cellD.FontSize = cellDF;
                                cellD.Align = TextAlign.Center;
                                cellD.Border.Right.LineStyle = LineStyle.None;
                                cellD.Border.Left.LineStyle = LineStyle.None;
                                cellD.Border.Top.LineStyle = LineStyle.None;
                                cellD.Border.Bottom.LineStyle = LineStyle.None;
                                cellD.VAlign = VAlign.Middle;
                                cellD.TextColor = RgbColor.White;

                                Cell2 cellE = rowC.Cells.Add("");
                                cellE.Align = TextAlign.Right;
                                cellE.Border.Left.LineStyle = LineStyle.None;
                                cellE.Border.Right.LineStyle = LineStyle.None;
                                cellE.Border.Top.LineStyle = LineStyle.None;
                                cellE.Border.Bottom.LineStyle = LineStyle.None;
                                cellE.Font = Font.Helvetica;
                                cellE.FontSize = 8;
                                cellE.VAlign = VAlign.Middle;
                                cellE.TextColor = RgbColor.White;


                                // The new tblInner2 has the same column widths and header as the
                                // one built when a presentation starts, so each page's table opens
                                // with its own Page/Line, Source and ID header.
                                tblInner2 = new Table2();
                                tblInner2.X = 15;
                                tblInner2.Y = -5;
                                tblInner2.Width = 573;
                                tblInner2.Height = 650;
                                tblInner2.CellDefault.Padding.Value = 0;
                                tblInner2.CellSpacing = 0;
                                tblInner2.CellDefault.Border.LineStyle = LineStyle.None;
                                tblInner2.CellDefault.Border.Width = 0;
                                tblInner2.Border.LineStyle = LineStyle.None;
                                tblInner2.Border.Left.LineStyle = LineStyle.None;
                                tblInner2.Border.Right.LineStyle = LineStyle.None;
                                tblInner2.Border.Top.LineStyle = LineStyle.None;
                                tblInner2.Border.Bottom.LineStyle = LineStyle.None;

                                Column2 col1 = tblInner2.Columns.Add(90);
                                col1.CellDefault.Align = TextAlign.Center;
                                Column2 col2 = tblInner2.Columns.Add(370);
                                col2.CellDefault.Align = TextAlign.Left;
                                Column2 col3 = tblInner2.Columns.Add(63);
                                col3.CellDefault.Align = TextAlign.Center;

                                Row2 row1 = tblInner2.Rows.Add(10);
                                Cell2 cell1 = row1.Cells.Add("Page/Line", m_UserBFontName, 10);
                                cell1.Align = TextAlign.Center;
                                cell1.TextColor = RgbColor.Black;
                                cell1.Border.Bottom.Color = RgbColor.Black;
                                cell1.Border.Bottom.Width = 1;
                                cell1.Border.Bottom.LineStyle = LineStyle.Solid;
                                cell1.Border.Right.Color = RgbColor.Black;
                                cell1.Border.Right.Width = 0;
                                cell1.Border.Right.LineStyle = LineStyle.Solid;
                                Cell2 cell2 = row1.Cells.Add("Source", m_UserBFontName, 10);
                                cell2.Align = TextAlign.Center;
                                cell2.TextColor = RgbColor.Black;
                                cell2.Border.Bottom.Color = RgbColor.Black;
                                cell2.Border.Bottom.Width = 1;
                                cell2.Border.Bottom.LineStyle = LineStyle.Solid;
                                cell2.Border.Right.Color = RgbColor.Black;
                                cell2.Border.Right.Width = 0;
                                cell2.Border.Right.LineStyle = LineStyle.Solid;
                                Cell2 cell3 = row1.Cells.Add("ID", m_UserBFontName, 10);
                                cell3.Align = TextAlign.Center;
                                cell3.TextColor = RgbColor.Black;
                                cell3.Border.Bottom.Color = RgbColor.Black;
                                cell3.Border.Bottom.Width = 1;
                                cell3.Border.Bottom.LineStyle = LineStyle.Solid;

                                // The two spacer rows make a continuation page's data start at the
                                // same height as on a presentation's first page.
                                Row2 rowB2 = tblInner2.Rows.Add(8);
                                rowB2 = tblInner2.Rows.Add(8);
                            }
                        }

                        // Scene fields are cleared before the attributes are read.
                        // firstSeneDesignation and lastSeneDesignation restart empty, so the line
                        // handler gathers references for this scene only.
                        seneBarcode = string.Empty;
                        seneDesignation = string.Empty;
                        seneDuration = string.Empty;
                        seneHighlighter = string.Empty;
                        seneSource = string.Empty;
                        firstSeneDesignation = string.Empty;
                        lastSeneDesignation = string.Empty;

                        // Attributes the scene does not have stay empty, so the cells below show
                        // empty text for them instead of the previous scene's values.
                        foreach (XmlNode _node in _map)
                        {
                            if (_node.Name.ToLower() == "designation")
                            {
                                seneDesignation = _node.Value.ToString();
                            }
                            else if (_node.Name.ToLower() == "barcode")
                            {
                                seneBarcode = _node.Value.ToString();
                            }
                            else if (_node.Name.ToLower() == "source")
                            {
                                seneSource = _node.Value.ToString();
                            }
                            else if (_node.Name.ToLower() == "duration")
                            {
                                seneDuration = _node.Value.ToString();
                            }
                            else if (_node.Name.ToLower() == "highlighter")
                            {
                                // rgbColorPR is reset to black only when the scene has a
                                // highlighter attribute. A scene without one keeps the colour left
                                // by the previous scene or time element, and its lines are drawn
                                // in that colour too.
                                rgbColorPR = RgbColor.Black;
                                seneHighlighter = _node.Value.ToString();

                                // The filter looks up ID as H followed by the trimmed attribute,
                                // with single quotes doubled so they cannot end the string literal
                                // in the Select expression; highlighter="2" searches for ID='H2'.
                                // A value with no matching row leaves the colour black.
                                DataRow[] drs = tblHighLights.Select("ID='H" + seneHighlighter.Trim().Replace("'", "''") + "'");
                                if (drs.Length > 0)
                                {
                                    // getCeteColor converts the stored colour name. White is
                                    // replaced by black because the cells are drawn on a white
                                    // background and white text would not show.
                                    rgbColorPR = getCeteColor(drs[0]["Color"].ToString());

                                    if (rgbColorPR == RgbColor.White)
                                    {
                                        rgbColorPR = RgbColor.Black;
                                    }

                                    // Only the first matching row is used, and it is marked as
                                    // used.
                                    drs[0]["Used"] = true;
                                }
                            }
                        }

                        // rowScene keeps this row, so a later element can write the computed
                        // designation into its first cell when the scene had no designation
                        // attribute.
                        rowScene = tblInner2.Rows.Add(15);
                        string separator_C = seneSource;

                        float designationF = getFontSize(seneDesignation, m_UserFontName.Name, 9, 50);
                        // The designation cell uses a fixed size 9 in the 90-wide first column;
                        // when the attribute is absent it starts empty and may be filled in later.
                        Cell2 cellScD = rowScene.Cells.Add(seneDesignation, m_UserFontName, 9);
                        cellScD.Border.Color = RgbColor.White;
                        cellScD.Align = TextAlign.Center;

                        string cellScCString = separator_C;
                        // Source and duration are combined as the source followed by the duration
                        // in parentheses: "Cam A" with "00:02:10" gives "Cam A (00:02:10)".
                        // Without a duration only the source is shown.
                        if (seneDuration != null && seneDuration != string.Empty)
                        {
                            cellScCString = separator_C + " (" + seneDuration + ")";
                        }

                        // The source cell uses m_lineFontSize unless its text is longer than
                        // maxLen characters. In that case getFontSize is called with a start of
                        // 12.5 and a width of 400 points.
                        designationF = m_lineFontSize;

                        if (cellScCString.Length > maxLen)
                        {
                            designationF = getFontSize(cellScCString, m_UserBFontName.Name, 12.5f, 400);
                        }

                        // Source text is drawn in the bold font, left-aligned in the 370-wide
                        // middle column.
                        Cell2 cellScC = rowScene.Cells.Add(cellScCString, m_UserBFontName, designationF);
                        cellScC.Align = TextAlign.Left;

                        // The barcode's size comes from getFontSize with a start of 9 and the
                        // 63-point width of the ID column.
                        designationF = getFontSize(seneBarcode, m_UserBFontName.Name, 9, 63);
                        Cell2 cellScB = rowScene.Cells.Add(seneBarcode, m_UserBFontName, designationF);
                        cellScB.Align = TextAlign.Center;
                    }

                    // A line element counts toward the page limit, records its page:number
                    // reference for the scene's range, and adds a row with the formatted
                    // transcript text in the scene's colour.
                    if (xnod.Name.ToLower() == "line")
                    {
                        // Lines do not complete rowScene, because they belong to the scene whose
                        // range they extend.
                        prLines = prLines + 1;

                        // The same 40 or 41 item rule as for scenes, so scenes and lines share one
                        // budget per page.
                        if ((prLines >= 40 && prPageNo > 1) || (prLines >= 41 && prPageNo <= 1))
                        {
                            if (tblInner != null && tblInner2 != null)
                            {
                                prPageNo = prPageNo + 1;
                                prLines = 0;

                                // The rebuild matches the scene handler's; the line that triggered
                                // the break goes onto the new page.
                                Row2 rowInnerP = tblInner.Rows.Add(600);
                                Cell2 cellInnerP = rowInnerP.Cells.Add(tblInner2, 2);
                                cellInnerP.Align = TextAlign.Center;

                                page.Elements.Add(tblInner);
                                page = new Page();
                                document.Pages.Add(page);

                                Path cPath3 = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                                page.Elements.Add(cPath3);

                                Rectangle rectangle1 = new Rectangle(-5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                                rectangle1.CornerRadius = 20;
                                Rectangle rectangle2 = new Rectangle(-5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                                rectangle2.CornerRadius = 25;

                                page.Elements.Add(rectangle1);
                                page.Elements.Add(rectangle2);

                                // The outer table is recreated for the new page, because the
                                // previous one now belongs to the page it was just added to.
                                tblInner = new Table2();
                                tblInner.X = 0;
                                tblInner.Y = -15;
                                tblInner.Width = 550;
                                tblInner.Height = 700;
                                tblInner.Border.Color = RgbColor.White;
                                tblInner.CellDefault.Align = TextAlign.Center;
                                tblInner.CellDefault.Border.LineStyle = LineStyle.None;
                                tblInner.CellDefault.Border.Width = 0;
                                tblInner.Border.Right.LineStyle = LineStyle.None;
                                tblInner.Border.Left.LineStyle = LineStyle.None;
                                tblInner.Border.Top.LineStyle = LineStyle.None;
                                tblInner.Border.Bottom.LineStyle = LineStyle.None;

                                Column2 col1C = tblInner.Columns.Add(530);
                                col1C.CellDefault.Align = TextAlign.Center;
                                Column2 col2C = tblInner.Columns.Add(1);


                                // The caption row is rebuilt here too, so a run of lines that
                                // crosses pages keeps the caption on every page.
                                Row2 rowC = tblInner.Rows.Add(30, m_UserBFontName, 6);
                                string presentationHeder = String.Empty;

                                if (presentationMediaId != null && presentationMediaId != string.Empty)
                                {
                                    presentationHeder += presentationMediaId;
                                    if (presentationName != null && presentationName != string.Empty)
                                    {
                                        presentationHeder += "-" + presentationName;
                                    }
                                }
                                else
                                if (presentationName != null && presentationName != string.Empty)
                                {
                                    presentationHeder += presentationName;
                                }

                                Cell2 cellD = rowC.Cells.Add(presentationHeder);
                                float cellDF = getFontSize(presentationHeder, m_UserBFontName.Name, 9, 530);
                                cellD.FontSize = cellDF;
                                cellD.Align = TextAlign.Center;
                                cellD.Border.Right.LineStyle = LineStyle.None;
                                cellD.Border.Left.LineStyle = LineStyle.None;
                                cellD.Border.Top.LineStyle = LineStyle.None;
                                cellD.Border.Bottom.LineStyle = LineStyle.None;
                                cellD.VAlign = VAlign.Middle;
                                cellD.TextColor = RgbColor.White;

                                Cell2 cellE = rowC.Cells.Add("");
                                cellE.Align = TextAlign.Right;
                                cellE.Border.Left.LineStyle = LineStyle.None;
                                cellE.Border.Right.LineStyle = LineStyle.None;
                                cellE.Border.Top.LineStyle = LineStyle.None;
                                cellE.Border.Bottom.LineStyle = LineStyle.None;
                                cellE.Font = Font.Helvetica;
                                cellE.FontSize = 8;
                                cellE.VAlign = VAlign.Middle;
                                cellE.TextColor = RgbColor.White;


                                // A new inner table with a new header receives this line and the
                                // ones after it.
                                tblInner2 = new Table2();
                                tblInner2.X = 15;
                                tblInner2.Y = -5;
                                tblInner2.Width = 573;
                                tblInner2.Height = 650;
                                tblInner2.CellDefault.Padding.Value = 0;
                                tblInner2.CellSpacing = 0;
                                tblInner2.CellDefault.Border.LineStyle = LineStyle.None;
                                tblInner2.CellDefault.Border.Width = 0;
                                tblInner2.Border.LineStyle = LineStyle.None;
                                tblInner2.Border.Left.LineStyle = LineStyle.None;
                                tblInner2.Border.Right.LineStyle = LineStyle.None;
                                tblInner2.Border.Top.LineStyle = LineStyle.None;
                                tblInner2.Border.Bottom.LineStyle = LineStyle.None;

                                Column2 col1 = tblInner2.Columns.Add(90);
                                col1.CellDefault.Align = TextAlign.Center;
                                Column2 col2 = tblInner2.Columns.Add(370);
                                col2.CellDefault.Align = TextAlign.Left;
                                Column2 col3 = tblInner2.Columns.Add(63);
                                col3.CellDefault.Align = TextAlign.Center;

                                Row2 row1 = tblInner2.Rows.Add(10);
                                Cell2 cell1 = row1.Cells.Add("Page/Line", m_UserBFontName, 10);
                                cell1.Align = TextAlign.Center;
                                cell1.TextColor = RgbColor.Black;
                                cell1.Border.Bottom.Color = RgbColor.Black;
                                cell1.Border.Bottom.Width = 1;
                                cell1.Border.Bottom.LineStyle = LineStyle.Solid;
                                cell1.Border.Right.Color = RgbColor.Black;
                                cell1.Border.Right.Width = 0;
                                cell1.Border.Right.LineStyle = LineStyle.Solid;
                                Cell2 cell2 = row1.Cells.Add("Source", m_UserBFontName, 10);
                                cell2.Align = TextAlign.Center;
                                cell2.TextColor = RgbColor.Black;
                                cell2.Border.Bottom.Color = RgbColor.Black;
                                cell2.Border.Bottom.Width = 1;
                                cell2.Border.Bottom.LineStyle = LineStyle.Solid;
                                cell2.Border.Right.Color = RgbColor.Black;
                                cell2.Border.Right.Width = 0;
                                cell2.Border.Right.LineStyle = LineStyle.Solid;
                                Cell2 cell3 = row1.Cells.Add("ID", m_UserBFontName, 10);
                                cell3.Align = TextAlign.Center;
                                cell3.TextColor = RgbColor.Black;
                                cell3.Border.Bottom.Color = RgbColor.Black;
                                cell3.Border.Bottom.Width = 1;
                                cell3.Border.Bottom.LineStyle = LineStyle.Solid;

                                // Two spacer rows again sit between the header and the first line
                                // on the new page.
                                Row2 rowB2 = tblInner2.Rows.Add(8);
                                rowB2 = tblInner2.Rows.Add(8);
                            }
                        }


                        // Line fields are cleared to null, so attributes missing on this line do
                        // not carry over from the previous line. In the string concatenations
                        // below, a null shows as nothing.
                        linePage = null;
                        lineNumber = null;
                        linePrefix = null;
                        lineText = null;
                        lineLinks = null;

                        // page and number form the reference; prefix, text and links only affect
                        // this row.
                        foreach (XmlNode _node in _map)
                        {
                            if (_node.Name.ToLower() == "page")
                            {
                                linePage = _node.Value.ToString();
                            }
                            else if (_node.Name.ToLower() == "number")
                            {
                                lineNumber = _node.Value.ToString();
                            }
                            else if (_node.Name.ToLower() == "prefix")
                            {
                                linePrefix = _node.Value.ToString();
                            }
                            else if (_node.Name.ToLower() == "text")
                            {
                                lineText = _node.Value.ToString();
                            }
                            else if (_node.Name.ToLower() == "links")
                            {
                                lineLinks = _node.Value.ToString();
                            }
                        }

                        if (firstSeneDesignation == null || firstSeneDesignation == string.Empty)
                        {
                            firstSeneDesignation = linePage + ":" + lineNumber;
                        }
                        else
                        {
                            lastSeneDesignation = linePage + ":" + lineNumber;
                        }

                        // Each line gets its own 15-high row in the current tblInner2.
                        Row2 rowD = tblInner2.Rows.Add(15);

                        string lineDString = string.Empty;

                        // With a prefix the text reads page:number, three spaces, the prefix, a
                        // dot and the text, for example "5:1   Q. text". Without one it reads
                        // page:number, a single space and the text.
                        if (linePrefix != null && linePrefix != string.Empty)
                        {
                            lineDString = linePage + ":" + lineNumber + "   " + linePrefix + ". " + lineText;
                        }
                        else
                        {
                            lineDString = linePage + ":" + lineNumber + " " + lineText;
                        }

                        // lineDF starts at m_linrFontSize_C, the ceiling for the text cell's size.
                        float lineDF = m_linrFontSize_C;

                        // The first column stays empty for line rows. Like the text cell, it is
                        // drawn in the scene's highlighter colour on white.
                        Cell2 cellD1 = rowD.Cells.Add("", m_UserFontName, 9, rgbColorPR, RgbColor.White);
                        cellD1.Border.Color = RgbColor.White;
                        cellD1.Align = TextAlign.Center;
                        lineDF = m_linrFontSize_C;

                        // Text is cut only when m_UserwordWrapEnabled is exactly "no" and maxLen
                        // is positive. It then keeps maxLen - 1 characters, so with maxLen 80 a
                        // 95-character line becomes 79 characters. When maxLen is zero or negative
                        // nothing is cut.
                        if (lineDString.Length > maxLen || maxLen <= 0)
                        {
                            if (m_UserwordWrapEnabled == "no" && maxLen > 0)
                            {
                                lineDString = lineDString.Substring(0, maxLen - 1);
                            }
                        }

                        // After trimming, each run of exactly five spaces becomes one space,
                        // matched left to right without overlap: ten spaces become two, seven
                        // become three. The three-space gap after the reference is shorter than
                        // five and is left as it is.
                        lineDString = Regex.Replace(lineDString.ToString().Trim(), @"     ", " ");

                        // The size never goes above m_linrFontSize_C. getFontSize is asked for a
                        // size that fits 380 points, and the smaller of the two values wins.
                        lineDF = Math.Min(lineDF, getFontSize(lineDString, m_UserFontName.Name, lineDF, 380));

                        // The text cell is left-aligned and vertically centred in the 370-wide
                        // column, in the scene's highlighter colour.
                        Cell2 cellD2 = rowD.Cells.Add(lineDString, m_UserFontName, lineDF, rgbColorPR, RgbColor.White);
                        cellD2.Border.Color = RgbColor.White;
                        cellD2.Align = TextAlign.Left;
                        cellD2.VAlign = VAlign.Middle;

                        // The links cell's size is computed from seneBarcode's text with a width
                        // of 63 points.
                        lineDF = getFontSize(seneBarcode, m_UserBFontName.Name, 9, 63);
                        // lineLinks is shown in dim gray in the ID column, or as empty text when
                        // the attribute is absent.
                        Cell2 cellD3 = rowD.Cells.Add(lineLinks ?? "", m_UserBFontName, lineDF, RgbColor.DimGray, RgbColor.White);
                        cellD3.Border.Color = RgbColor.White;
                        cellD3.Align = TextAlign.Center;
                    }

                    // A times element completes the open scene's designation, draws a horizontal
                    // rule row, counts toward the page limit, and then adds its title row.
                    if (xnod.Name.ToLower() == "times")
                    {
                        // Completing the scene here means a times block placed after a scene's
                        // lines closes that scene's range before the rule is drawn.
                        if (tblInner != null && tblInner2 != null)
                        {
                            if (rowScene != null && rowScene.Cells.Count > 0)
                            {
                                if (seneDesignation == null || seneDesignation == string.Empty)
                                {
                                    if (firstSeneDesignation != null && firstSeneDesignation != string.Empty && lastSeneDesignation != null && lastSeneDesignation != string.Empty)
                                    {
                                        rowScene.Cells[0].Text = firstSeneDesignation + "-" + lastSeneDesignation;
                                        seneDesignation = rowScene.Cells[0].Text;
                                    }
                                    else
                                        if (firstSeneDesignation != null && firstSeneDesignation != string.Empty)
                                        {
                                            rowScene.Cells[0].Text = firstSeneDesignation;
                                            seneDesignation = rowScene.Cells[0].Text;
                                        }
                                        else
                                            if (lastSeneDesignation != null && lastSeneDesignation != string.Empty)
                                            {
                                                rowScene.Cells[0].Text = lastSeneDesignation;
                                                seneDesignation = rowScene.Cells[0].Text;
                                            }
                                }
                            }
                        }

                        // The rule row is added before the break test. When this element triggers
                        // a break, the rule stays at the bottom of the old page and the title
                        // starts the new one.
                        Row2 rowTime0 = tblInner2.Rows.Add(15);
                        // The rule is a run of underscores in Times bold size 15, with a column
                        // span of 4 passed for the cell.
                        Cell2 cellTime0 = rowTime0.Cells.Add("_____________________________________________________________________", Font.TimesBold, 15, RgbColor.Black, RgbColor.White, 4);
                        cellTime0.Border.Color = RgbColor.White;
                        cellTime0.Align = TextAlign.Left;

                        // Times, time, exhibits and exhibit use a fixed limit of 38 whatever
                        // prPageNo is. Because the counter is shared with scenes and lines, one of
                        // these elements breaks the page once prLines reaches 38, for example at
                        // 37 plus this one.
                        prLines = prLines + 1;

                        if (prLines >= 38 && tblInner != null && tblInner2 != null)
                        {
                            prPageNo = prPageNo + 1;
                            prLines = 0;

                            // The same flush and page rebuild as in the other handlers.
                            Row2 rowInnerT = tblInner.Rows.Add(600);
                            Cell2 cellInnerT = rowInnerT.Cells.Add(tblInner2, 2);
                            cellInnerT.Align = TextAlign.Center;

                            page.Elements.Add(tblInner);
                            page = new Page();
                            document.Pages.Add(page);

                            Path cPath = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                            page.Elements.Add(cPath);

                            Rectangle rectangle1 = new Rectangle(-5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                            rectangle1.CornerRadius = 20;
                            Rectangle rectangle2 = new Rectangle(-5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                            rectangle2.CornerRadius = 25;

                            page.Elements.Add(rectangle1);
                            page.Elements.Add(rectangle2);

                            tblInner = new Table2();
                            tblInner.X = 0;
                            tblInner.Y = -15;
                            tblInner.Width = 550;
                            tblInner.Height = 700;
                            tblInner.Border.Color = RgbColor.White;
                            tblInner.CellDefault.Align = TextAlign.Center;
                            tblInner.CellDefault.Border.LineStyle = LineStyle.None;
                            tblInner.CellDefault.Border.Width = 0;
                            tblInner.Border.Right.LineStyle = LineStyle.None;
                            tblInner.Border.Left.LineStyle = LineStyle.None;
                            tblInner.Border.Top.LineStyle = LineStyle.None;
                            tblInner.Border.Bottom.LineStyle = LineStyle.None;

                            Column2 col1C = tblInner.Columns.Add(530);
                            col1C.CellDefault.Align = TextAlign.Center;
                            Column2 col2C = tblInner.Columns.Add(1);


                            // Here the caption row's default size is 9, but cellD's size is again
                            // set from getFontSize.
                            Row2 rowC = tblInner.Rows.Add(30, m_UserBFontName, 9);
                            string presentationHeder = String.Empty;

                            if (presentationMediaId != null && presentationMediaId != string.Empty)
                            {
                                presentationHeder += presentationMediaId;
                                if (presentationName != null && presentationName != string.Empty)
                                {
                                    presentationHeder += "-" + presentationName;
                                }
                            }
                            else
                                if (presentationName != null && presentationName != string.Empty)
                                {
                                    presentationHeder += presentationName;
                                }

                            Cell2 cellD = rowC.Cells.Add(presentationHeder);
                            float cellDF = getFontSize(presentationHeder, m_UserBFontName.Name, 9, 530);
                            cellD.FontSize = cellDF;
                            cellD.Align = TextAlign.Center;
                            cellD.Border.Right.LineStyle = LineStyle.None;
                            cellD.Border.Left.LineStyle = LineStyle.None;
                            cellD.Border.Top.LineStyle = LineStyle.None;
                            cellD.Border.Bottom.LineStyle = LineStyle.None;
                            cellD.VAlign = VAlign.Middle;
                            cellD.TextColor = RgbColor.White;

                            Cell2 cellE = rowC.Cells.Add("");
                            cellE.Align = TextAlign.Right;
                            cellE.Border.Left.LineStyle = LineStyle.None;
                            cellE.Border.Right.LineStyle = LineStyle.None;
                            cellE.Border.Top.LineStyle = LineStyle.None;
                            cellE.Border.Bottom.LineStyle = LineStyle.None;
                            cellE.Font = Font.Helvetica;
                            cellE.FontSize = 8;
                            cellE.VAlign = VAlign.Middle;
                            cellE.TextColor = RgbColor.White;

                            // The inner table is recreated with the usual three columns and header
                            // for the page the title will start.
                            tblInner2 = new Table2();
                            tblInner2.X = 15;
                            tblInner2.Y = -5;
                            tblInner2.Width = 573;
                            tblInner2.Height = 650;
                            tblInner2.CellDefault.Padding.Value = 0;
                            tblInner2.CellSpacing = 0;
                            tblInner2.CellDefault.Border.LineStyle = LineStyle.None;
                            tblInner2.CellDefault.Border.Width = 0;
                            tblInner2.Border.LineStyle = LineStyle.None;
                            tblInner2.Border.Left.LineStyle = LineStyle.None;
                            tblInner2.Border.Right.LineStyle = LineStyle.None;
                            tblInner2.Border.Top.LineStyle = LineStyle.None;
                            tblInner2.Border.Bottom.LineStyle = LineStyle.None;

                            Column2 col1 = tblInner2.Columns.Add(90);
                            col1.CellDefault.Align = TextAlign.Center;
                            Column2 col2 = tblInner2.Columns.Add(370);
                            col2.CellDefault.Align = TextAlign.Left;
                            Column2 col3 = tblInner2.Columns.Add(63);
                            col3.CellDefault.Align = TextAlign.Center;

                            Row2 row1 = tblInner2.Rows.Add(10);
                            Cell2 cell1 = row1.Cells.Add("Page/Line", m_UserBFontName, 10);
                            cell1.Align = TextAlign.Center;
                            cell1.TextColor = RgbColor.Black;
                            cell1.Border.Bottom.Color = RgbColor.Black;
                            cell1.Border.Bottom.Width = 1;
                            cell1.Border.Bottom.LineStyle = LineStyle.Solid;
                            cell1.Border.Right.Color = RgbColor.Black;
                            cell1.Border.Right.Width = 0;
                            cell1.Border.Right.LineStyle = LineStyle.Solid;
                            Cell2 cell2 = row1.Cells.Add("Source", m_UserBFontName, 10);
                            cell2.Align = TextAlign.Center;
                            cell2.TextColor = RgbColor.Black;
                            cell2.Border.Bottom.Color = RgbColor.Black;
                            cell2.Border.Bottom.Width = 1;
                            cell2.Border.Bottom.LineStyle = LineStyle.Solid;
                            cell2.Border.Right.Color = RgbColor.Black;
                            cell2.Border.Right.Width = 0;
                            cell2.Border.Right.LineStyle = LineStyle.Solid;
                            Cell2 cell3 = row1.Cells.Add("ID", m_UserBFontName, 10);
                            cell3.Align = TextAlign.Center;
                            cell3.TextColor = RgbColor.Black;
                            cell3.Border.Bottom.Color = RgbColor.Black;
                            cell3.Border.Bottom.Width = 1;
                            cell3.Border.Bottom.LineStyle = LineStyle.Solid;

                            Row2 rowB2 = tblInner2.Rows.Add(8);
                            rowB2 = tblInner2.Rows.Add(8);
                        }

                        // Only the title attribute is read; _title stays null when it is absent.
                        string _title = null;

                        foreach (XmlNode _node in _map)
                        {
                            if (_node.Name.ToLower() == "title")
                            {
                                _title = _node.Value.ToString();
                            }
                        }

                        // Two 8-high rows are added and the title goes into the second, so the
                        // first works as a spacer under the rule.
                        Row2 rowTime = tblInner2.Rows.Add(8);
                        rowTime = tblInner2.Rows.Add(8);
                        // The title is drawn in the regular font at size 11 in black, with a
                        // column span of 4 passed for the cell.
                        Cell2 cellTime = rowTime.Cells.Add(_title, m_UserFontName, 11, RgbColor.Black, RgbColor.White, 4);
                        cellTime.Border.Color = RgbColor.White;
                        cellTime.Align = TextAlign.Left;
                    }

                    // A time element adds a label and duration both as a row in the table and as a
                    // line in the cover summary at coverSheetPageYPos.
                    if (xnod.Name.ToLower() == "time")
                    {
                        // The open scene is completed before this time row, so a scene's range
                        // covers only the lines that came before it.
                        if (tblInner != null && tblInner2 != null)
                        {
                            if (rowScene != null && rowScene.Cells.Count > 0)
                            {
                                if (seneDesignation == null || seneDesignation == string.Empty)
                                {
                                    if (firstSeneDesignation != null && firstSeneDesignation != string.Empty && lastSeneDesignation != null && lastSeneDesignation != string.Empty)
                                    {
                                        rowScene.Cells[0].Text = firstSeneDesignation + "-" + lastSeneDesignation;
                                        seneDesignation = rowScene.Cells[0].Text;
                                    }
                                    else
                                        if (firstSeneDesignation != null && firstSeneDesignation != string.Empty)
                                        {
                                            rowScene.Cells[0].Text = firstSeneDesignation;
                                            seneDesignation = rowScene.Cells[0].Text;
                                        }
                                        else
                                            if (lastSeneDesignation != null && lastSeneDesignation != string.Empty)
                                            {
                                                rowScene.Cells[0].Text = lastSeneDesignation;
                                                seneDesignation = rowScene.Cells[0].Text;
                                            }
                                }
                            }
                        }

                        // The item is counted before its row is added, so when this element
                        // triggers a break the time row lands on the new page.
                        prLines = prLines + 1;

                        if (prLines >= 38 && tblInner != null && tblInner2 != null)
                        {
                            prPageNo = prPageNo + 1;
                            prLines = 0;

                            // The flush nests the current tblInner2 and places tblInner on the
                            // page, as the other handlers do.
                            Row2 rowInnerT = tblInner.Rows.Add(600);
                            Cell2 cellInnerT = rowInnerT.Cells.Add(tblInner2, 2);
                            cellInnerT.Align = TextAlign.Center;

                            page.Elements.Add(tblInner);
                            page = new Page();
                            document.Pages.Add(page);

                            Path cPath = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                            page.Elements.Add(cPath);

                            Rectangle rectangle1 = new Rectangle(-5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                            rectangle1.CornerRadius = 20;
                            Rectangle rectangle2 = new Rectangle(-5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                            rectangle2.CornerRadius = 25;

                            page.Elements.Add(rectangle1);
                            page.Elements.Add(rectangle2);

                            // The outer table and its caption are rebuilt for the continuation
                            // page.
                            tblInner = new Table2();
                            tblInner.X = 0;
                            tblInner.Y = -15;
                            tblInner.Width = 550;
                            tblInner.Height = 700;
                            tblInner.Border.Color = RgbColor.White;
                            tblInner.CellDefault.Align = TextAlign.Center;
                            tblInner.CellDefault.Border.LineStyle = LineStyle.None;
                            tblInner.CellDefault.Border.Width = 0;
                            tblInner.Border.Right.LineStyle = LineStyle.None;
                            tblInner.Border.Left.LineStyle = LineStyle.None;
                            tblInner.Border.Top.LineStyle = LineStyle.None;
                            tblInner.Border.Bottom.LineStyle = LineStyle.None;

                            Column2 col1C = tblInner.Columns.Add(530);
                            col1C.CellDefault.Align = TextAlign.Center;
                            Column2 col2C = tblInner.Columns.Add(1);


                            Row2 rowC = tblInner.Rows.Add(30, m_UserBFontName, 6);
                            string presentationHeder = String.Empty;

                            if (presentationMediaId != null && presentationMediaId != string.Empty)
                            {
                                presentationHeder += presentationMediaId;
                                if (presentationName != null && presentationName != string.Empty)
                                {
                                    presentationHeder += "-" + presentationName;
                                }
                            }
                            else
                                if (presentationName != null && presentationName != string.Empty)
                                {
                                    presentationHeder += presentationName;
                                }

                            Cell2 cellD = rowC.Cells.Add(presentationHeder);
                            float cellDF = getFontSize(presentationHeder, m_UserBFontName.Name, 9, 530);
                            cellD.FontSize = cellDF;
                            cellD.Align = TextAlign.Center;
                            cellD.Border.Right.LineStyle = LineStyle.None;
                            cellD.Border.Left.LineStyle = LineStyle.None;
                            cellD.Border.Top.LineStyle = LineStyle.None;
                            cellD.Border.Bottom.LineStyle = LineStyle.None;
                            cellD.VAlign = VAlign.Middle;
                            cellD.TextColor = RgbColor.White;

                            Cell2 cellE = rowC.Cells.Add("");
                            cellE.Align = TextAlign.Right;
                            cellE.Border.Left.LineStyle = LineStyle.None;
                            cellE.Border.Right.LineStyle = LineStyle.None;
                            cellE.Border.Top.LineStyle = LineStyle.None;
                            cellE.Border.Bottom.LineStyle = LineStyle.None;
                            cellE.Font = Font.Helvetica;
                            cellE.FontSize = 8;
                            cellE.VAlign = VAlign.Middle;
                            cellE.TextColor = RgbColor.White;

                            // A new inner table with the standard header receives the time row
                            // below.
                            tblInner2 = new Table2();
                            tblInner2.X = 15;
                            tblInner2.Y = -5;
                            tblInner2.Width = 573;
                            tblInner2.Height = 650;
                            tblInner2.CellDefault.Padding.Value = 0;
                            tblInner2.CellSpacing = 0;
                            tblInner2.CellDefault.Border.LineStyle = LineStyle.None;
                            tblInner2.CellDefault.Border.Width = 0;
                            tblInner2.Border.LineStyle = LineStyle.None;
                            tblInner2.Border.Left.LineStyle = LineStyle.None;
                            tblInner2.Border.Right.LineStyle = LineStyle.None;
                            tblInner2.Border.Top.LineStyle = LineStyle.None;
                            tblInner2.Border.Bottom.LineStyle = LineStyle.None;

                            Column2 col1 = tblInner2.Columns.Add(90);
                            col1.CellDefault.Align = TextAlign.Center;
                            Column2 col2 = tblInner2.Columns.Add(370);
                            col2.CellDefault.Align = TextAlign.Left;
                            Column2 col3 = tblInner2.Columns.Add(63);
                            col3.CellDefault.Align = TextAlign.Center;

                            Row2 row1 = tblInner2.Rows.Add(10);
                            Cell2 cell1 = row1.Cells.Add("Page/Line", m_UserBFontName, 10);
                            cell1.Align = TextAlign.Center;
                            cell1.TextColor = RgbColor.Black;
                            cell1.Border.Bottom.Color = RgbColor.Black;
                            cell1.Border.Bottom.Width = 1;
                            cell1.Border.Bottom.LineStyle = LineStyle.Solid;
                            cell1.Border.Right.Color = RgbColor.Black;
                            cell1.Border.Right.Width = 0;
                            cell1.Border.Right.LineStyle = LineStyle.Solid;
                            Cell2 cell2 = row1.Cells.Add("Source", m_UserBFontName, 10);
                            cell2.Align = TextAlign.Center;
                            cell2.TextColor = RgbColor.Black;
                            cell2.Border.Bottom.Color = RgbColor.Black;
                            cell2.Border.Bottom.Width = 1;
                            cell2.Border.Bottom.LineStyle = LineStyle.Solid;
                            cell2.Border.Right.Color = RgbColor.Black;
                            cell2.Border.Right.Width = 0;
                            cell2.Border.Right.LineStyle = LineStyle.Solid;
                            Cell2 cell3 = row1.Cells.Add("ID", m_UserBFontName, 10);
                            cell3.Align = TextAlign.Center;
                            cell3.TextColor = RgbColor.Black;
                            cell3.Border.Bottom.Color = RgbColor.Black;
                            cell3.Border.Bottom.Width = 1;
                            cell3.Border.Bottom.LineStyle = LineStyle.Solid;

                            Row2 rowB2 = tblInner2.Rows.Add(8);
                            rowB2 = tblInner2.Rows.Add(8);
                        }

                        // lbHighLighter defaults to empty text, which gives the filter ID='h' when
                        // the attribute is absent.
                        string lbLabel = null;
                        string lbDuration = null;
                        string lbHighLighter = "";

                        // Only label, duration and highlighter are read; label and duration stay
                        // null when absent.
                        foreach (XmlNode _node in _map)
                        {
                            if (_node.Name.ToLower() == "label")
                            {
                                lbLabel = _node.Value.ToString();
                            }
                            else if (_node.Name.ToLower() == "duration")
                            {
                                lbDuration = _node.Value.ToString();
                            }
                            else if (_node.Name.ToLower() == "highlighter")
                            {
                                lbHighLighter = _node.Value.ToString();
                            }
                        }

                        // The row is added before the colour is chosen; the colour is applied when
                        // its cell is created.
                        Row2 rowTime = tblInner2.Rows.Add(15);
                        // The colour resets to black for every time element, unlike in the scene
                        // handler, which resets it only when a highlighter attribute is present.
                        rgbColorPR = RgbColor.Black;

                        // Select compares strings using the table's CaseSensitive setting, which
                        // is false by default; under that setting this lowercase h matches the
                        // uppercase H stored by the highlighter handler. Single quotes are doubled
                        // as in the scene lookup.
                        DataRow[] drs = tblHighLights.Select("ID='h" + lbHighLighter.Replace("'", "''") + "'");
                        // When several rows match, the loop keeps the last one's colour, with
                        // white turned into black; Used is not updated here.
                        foreach (DataRow drHS in drs)
                        {
                            rgbColorPR = getCeteColor(drHS["Color"].ToString());

                            if (rgbColorPR == RgbColor.White)
                            {
                                rgbColorPR = RgbColor.Black;
                            }
                        }

                        // cellTime is assigned in both branches below; only the font differs.
                        Cell2 cellTime = null;

                        // A label beginning with "total", in any letter case, is drawn in the bold
                        // font. Label and duration are joined with " = ", for example "Total =
                        // 01:15:00".
                        if (lbLabel.ToLower().StartsWith("total"))
                        {
                            cellTime = rowTime.Cells.Add(lbLabel + " = " + lbDuration, m_UserBFontName , 11, rgbColorPR, RgbColor.White, 4);
                        }
                        else
                        {
                            cellTime = rowTime.Cells.Add(lbLabel + " = " + lbDuration, m_UserFontName, 11, rgbColorPR, RgbColor.White, 4);
                        }

                        // The white border on a white background hides the cell outline.
                        cellTime.Border.Color = RgbColor.White;
                        cellTime.Align = TextAlign.Left;

                        // On the cover, a total gets a black rule at the cursor and its label 15
                        // points below it, moving the cursor down 10. Starting from 70, a plain
                        // entry puts its label at 85 and its rule at 90, and a total after it puts
                        // its rule at 90 and its label at 105, leaving the cursor at 100.
                        if (lbLabel.ToLower().StartsWith("total"))
                        {
                            document.Pages[coverSheetPageIndex].Elements.Add(new Label("_____________________________________________________________________", 0, coverSheetPageYPos, 500, 12, m_UserBFontName, 11, TextAlign.Center, RgbColor.Black));

                            coverSheetPageYPos = coverSheetPageYPos + 10;
                            document.Pages[coverSheetPageIndex].Elements.Add(new Label(lbLabel + "\t\t" + lbDuration, 0, coverSheetPageYPos + 5, 500, 12, m_UserBFontName, 11, TextAlign.Center, rgbColorPR));
                        }
                        else
                        {
                            // Any other label is drawn 15 points below the cursor, followed by a
                            // gray rule 20 points below it, so the cursor moves down 20 in total.
                            coverSheetPageYPos = coverSheetPageYPos + 10;
                            document.Pages[coverSheetPageIndex].Elements.Add(new Label(lbLabel + "\t\t" + lbDuration, 0, coverSheetPageYPos + 5, 500, 12, m_UserBFontName, 11, TextAlign.Center, rgbColorPR));
                            coverSheetPageYPos = coverSheetPageYPos + 10;
                            document.Pages[coverSheetPageIndex].Elements.Add(new Label("____________________________________________________________________", 0, coverSheetPageYPos, 500, 12, m_UserFontName, 11, TextAlign.Center, RgbColor.Gray));
                        }
                    }

                    // An exhibits element works like times but without the rule row. It completes
                    // the scene designation, counts toward the 38-item limit, and adds a bold
                    // title after a spacer row.
                    if (xnod.Name.ToLower() == "exhibits")
                    {
                        // Completing the open scene here closes its range before the exhibit list
                        // begins.
                        if (tblInner != null && tblInner2 != null)
                        {
                            if (rowScene != null && rowScene.Cells.Count > 0)
                            {
                                if (seneDesignation == null || seneDesignation == string.Empty)
                                {
                                    if (firstSeneDesignation != null && firstSeneDesignation != string.Empty && lastSeneDesignation != null && lastSeneDesignation != string.Empty)
                                    {
                                        rowScene.Cells[0].Text = firstSeneDesignation + "-" + lastSeneDesignation;
                                        seneDesignation = rowScene.Cells[0].Text;
                                    }
                                    else
                                        if (firstSeneDesignation != null && firstSeneDesignation != string.Empty)
                                        {
                                            rowScene.Cells[0].Text = firstSeneDesignation;
                                            seneDesignation = rowScene.Cells[0].Text;
                                        }
                                        else
                                            if (lastSeneDesignation != null && lastSeneDesignation != string.Empty)
                                            {
                                                rowScene.Cells[0].Text = lastSeneDesignation;
                                                seneDesignation = rowScene.Cells[0].Text;
                                            }
                                }
                            }
                        }

                        // Counted before any row is added, so a break puts the whole title on the
                        // new page.
                        prLines = prLines + 1;

                        // The same limit of 38 as for times and time.
                        if (prLines >= 38 && tblInner != null && tblInner2 != null)
                        {
                            prPageNo = prPageNo + 1;
                            prLines = 0;

                            Row2 rowInnerT = tblInner.Rows.Add(600);
                            Cell2 cellInnerT = rowInnerT.Cells.Add(tblInner2, 2);
                            cellInnerT.Align = TextAlign.Center;

                            page.Elements.Add(tblInner);
                            page = new Page();
                            document.Pages.Add(page);

                            Path cPath = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                            page.Elements.Add(cPath);

                            Rectangle rectangle1 = new Rectangle(-5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                            rectangle1.CornerRadius = 20;
                            Rectangle rectangle2 = new Rectangle(-5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                            rectangle2.CornerRadius = 25;

                            page.Elements.Add(rectangle1);
                            page.Elements.Add(rectangle2);

                            // The outer table with the caption is rebuilt for the new page.
                            tblInner = new Table2();
                            tblInner.X = 0;
                            tblInner.Y = -15;
                            tblInner.Width = 550;
                            tblInner.Height = 700;
                            tblInner.Border.Color = RgbColor.White;
                            tblInner.CellDefault.Align = TextAlign.Center;
                            tblInner.CellDefault.Border.LineStyle = LineStyle.None;
                            tblInner.CellDefault.Border.Width = 0;
                            tblInner.Border.Right.LineStyle = LineStyle.None;
                            tblInner.Border.Left.LineStyle = LineStyle.None;
                            tblInner.Border.Top.LineStyle = LineStyle.None;
                            tblInner.Border.Bottom.LineStyle = LineStyle.None;

                            Column2 col1C = tblInner.Columns.Add(530);
                            col1C.CellDefault.Align = TextAlign.Center;
                            Column2 col2C = tblInner.Columns.Add(1);


                            Row2 rowC = tblInner.Rows.Add(30, m_UserBFontName, 6);
                            string presentationHeder = String.Empty;

                            if (presentationMediaId != null && presentationMediaId != string.Empty)
                            {
                                presentationHeder += presentationMediaId;
                                if (presentationName != null && presentationName != string.Empty)
                                {
                                    presentationHeder += "-" + presentationName;
                                }
                            }
                            else
                                if (presentationName != null && presentationName != string.Empty)
                                {
                                    presentationHeder += presentationName;
                                }

                            Cell2 cellD = rowC.Cells.Add(presentationHeder);
                            float cellDF = getFontSize(presentationHeder, m_UserFontName.Name, 9, 530);
                            cellD.FontSize = cellDF;
                            cellD.Align = TextAlign.Center;
                            cellD.Border.Right.LineStyle = LineStyle.None;
                            cellD.Border.Left.LineStyle = LineStyle.None;
                            cellD.Border.Top.LineStyle = LineStyle.None;
                            cellD.Border.Bottom.LineStyle = LineStyle.None;
                            cellD.VAlign = VAlign.Middle;
                            cellD.TextColor = RgbColor.White;

                            Cell2 cellE = rowC.Cells.Add("");
                            cellE.Align = TextAlign.Right;
                            cellE.Border.Left.LineStyle = LineStyle.None;
                            cellE.Border.Right.LineStyle = LineStyle.None;
                            cellE.Border.Top.LineStyle = LineStyle.None;
                            cellE.Border.Bottom.LineStyle = LineStyle.None;
                            cellE.Font = Font.Helvetica;
                            cellE.FontSize = 8;
                            cellE.VAlign = VAlign.Middle;
                            cellE.TextColor = RgbColor.White;


                            // A new inner table with its header receives the title below.
                            tblInner2 = new Table2();
                            tblInner2.X = 15;
                            tblInner2.Y = -5;
                            tblInner2.Width = 573;
                            tblInner2.Height = 650;
                            tblInner2.CellDefault.Padding.Value = 0;
                            tblInner2.CellSpacing = 0;
                            tblInner2.CellDefault.Border.LineStyle = LineStyle.None;
                            tblInner2.CellDefault.Border.Width = 0;
                            tblInner2.Border.LineStyle = LineStyle.None;
                            tblInner2.Border.Left.LineStyle = LineStyle.None;
                            tblInner2.Border.Right.LineStyle = LineStyle.None;
                            tblInner2.Border.Top.LineStyle = LineStyle.None;
                            tblInner2.Border.Bottom.LineStyle = LineStyle.None;

                            Column2 col1 = tblInner2.Columns.Add(90);
                            col1.CellDefault.Align = TextAlign.Center;
                            Column2 col2 = tblInner2.Columns.Add(370);
                            col2.CellDefault.Align = TextAlign.Left;
                            Column2 col3 = tblInner2.Columns.Add(63);
                            col3.CellDefault.Align = TextAlign.Center;

                            Row2 row1 = tblInner2.Rows.Add(10);
                            Cell2 cell1 = row1.Cells.Add("Page/Line", m_UserBFontName, 10);
                            cell1.Align = TextAlign.Center;
                            cell1.TextColor = RgbColor.Black;
                            cell1.Border.Bottom.Color = RgbColor.Black;
                            cell1.Border.Bottom.Width = 1;
                            cell1.Border.Bottom.LineStyle = LineStyle.Solid;
                            cell1.Border.Right.Color = RgbColor.Black;
                            cell1.Border.Right.Width = 0;
                            cell1.Border.Right.LineStyle = LineStyle.Solid;
                            Cell2 cell2 = row1.Cells.Add("Source", m_UserBFontName, 10);
                            cell2.Align = TextAlign.Center;
                            cell2.TextColor = RgbColor.Black;
                            cell2.Border.Bottom.Color = RgbColor.Black;
                            cell2.Border.Bottom.Width = 1;
                            cell2.Border.Bottom.LineStyle = LineStyle.Solid;
                            cell2.Border.Right.Color = RgbColor.Black;
                            cell2.Border.Right.Width = 0;
                            cell2.Border.Right.LineStyle = LineStyle.Solid;
                            Cell2 cell3 = row1.Cells.Add("ID", m_UserBFontName, 10);
                            cell3.Align = TextAlign.Center;
                            cell3.TextColor = RgbColor.Black;
                            cell3.Border.Bottom.Color = RgbColor.Black;
                            cell3.Border.Bottom.Width = 1;
                            cell3.Border.Bottom.LineStyle = LineStyle.Solid;

                            Row2 rowB2 = tblInner2.Rows.Add(8);
                            rowB2 = tblInner2.Rows.Add(8);
                        }

                        // Only the title attribute is read; it stays null when absent.
                        string _title = null;

                        foreach (XmlNode _node in _map)
                        {
                            if (_node.Name.ToLower() == "title")
                            {
                                _title = _node.Value.ToString();
                            }
                        }

                        // Two 8-high rows are added and the title fills the second; the first is a
                        // spacer.
                        Row2 rowTime = tblInner2.Rows.Add(8);
                        rowTime = tblInner2.Rows.Add(8);
                        // The title is bold, unlike the regular-font title of a times element.
                        Cell2 cellTime = rowTime.Cells.Add(_title, m_UserBFontName, 11, RgbColor.Black, RgbColor.White, 4);
                        cellTime.Border.Color = RgbColor.White;
                        cellTime.Align = TextAlign.Left;
                    }


                    // An exhibit element adds one 8-high row that shows its barcode attribute in
                    // size 11 black.
                    if (xnod.Name.ToLower() == "exhibit")
                    {
                        // The open scene is completed first, so an exhibit that follows a scene's
                        // lines also closes that scene's range.
                        if (tblInner != null && tblInner2 != null)
                        {
                            if (rowScene != null && rowScene.Cells.Count > 0)
                            {
                                if (seneDesignation == null || seneDesignation == string.Empty)
                                {
                                    if (firstSeneDesignation != null && firstSeneDesignation != string.Empty && lastSeneDesignation != null && lastSeneDesignation != string.Empty)
                                    {
                                        rowScene.Cells[0].Text = firstSeneDesignation + "-" + lastSeneDesignation;
                                        seneDesignation = rowScene.Cells[0].Text;
                                    }
                                    else
                                        if (firstSeneDesignation != null && firstSeneDesignation != string.Empty)
                                        {
                                            rowScene.Cells[0].Text = firstSeneDesignation;
                                            seneDesignation = rowScene.Cells[0].Text;
                                        }
                                        else
                                            if (lastSeneDesignation != null && lastSeneDesignation != string.Empty)
                                            {
                                                rowScene.Cells[0].Text = lastSeneDesignation;
                                                seneDesignation = rowScene.Cells[0].Text;
                                            }
                                }
                            }
                        }

                        // Each exhibit counts as one item toward the page limit, like every other
                        // row-producing element.
                        prLines = prLines + 1;

                        // The same limit of 38 as for the other time and exhibit elements.
                        if (prLines >= 38 && tblInner != null && tblInner2 != null)
                        {
                            prPageNo = prPageNo + 1;
                            prLines = 0;

                            Row2 rowInnerT = tblInner.Rows.Add(600);
                            Cell2 cellInnerT = rowInnerT.Cells.Add(tblInner2, 2);
                            cellInnerT.Align = TextAlign.Center;

                            page.Elements.Add(tblInner);
                            page = new Page();
                            document.Pages.Add(page);

                            Path cPath = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                            page.Elements.Add(cPath);

                            Rectangle rectangle1 = new Rectangle(-5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                            rectangle1.CornerRadius = 20;
                            Rectangle rectangle2 = new Rectangle(-5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                            rectangle2.CornerRadius = 25;

                            page.Elements.Add(rectangle1);
                            page.Elements.Add(rectangle2);

                            // The outer table and its caption are rebuilt for the continuation
                            // page.
                            tblInner = new Table2();
                            tblInner.X = 0;
                            tblInner.Y = -15;
                            tblInner.Width = 550;
                            tblInner.Height = 700;
                            tblInner.Border.Color = RgbColor.White;
                            tblInner.CellDefault.Align = TextAlign.Center;
                            tblInner.CellDefault.Border.LineStyle = LineStyle.None;
                            tblInner.CellDefault.Border.Width = 0;
                            tblInner.Border.Right.LineStyle = LineStyle.None;
                            tblInner.Border.Left.LineStyle = LineStyle.None;
                            tblInner.Border.Top.LineStyle = LineStyle.None;
                            tblInner.Border.Bottom.LineStyle = LineStyle.None;

                            Column2 col1C = tblInner.Columns.Add(530);
                            col1C.CellDefault.Align = TextAlign.Center;
                            Column2 col2C = tblInner.Columns.Add(1);


                            Row2 rowC = tblInner.Rows.Add(30, m_UserBFontName, 9);
                            string presentationHeder = String.Empty;

                            if (presentationMediaId != null && presentationMediaId != string.Empty)
                            {
                                presentationHeder += presentationMediaId;
                                if (presentationName != null && presentationName != string.Empty)
                                {
                                    presentationHeder += "-" + presentationName;
                                }
                            }
                            else
                                if (presentationName != null && presentationName != string.Empty)
                                {
                                    presentationHeder += presentationName;
                                }

                            Cell2 cellD = rowC.Cells.Add(presentationHeder);
                            float cellDF = getFontSize(presentationHeder, m_UserFontName.Name, 9, 530);
                            cellD.FontSize = cellDF;
                            cellD.Align = TextAlign.Center;
                            cellD.Border.Right.LineStyle = LineStyle.None;
                            cellD.Border.Left.LineStyle = LineStyle.None;
                            cellD.Border.Top.LineStyle = LineStyle.None;
                            cellD.Border.Bottom.LineStyle = LineStyle.None;


                            cellD.VAlign = VAlign.Middle;
                            cellD.TextColor = RgbColor.White;

                            Cell2 cellE = rowC.Cells.Add("");
                            cellE.Align = TextAlign.Right;
                            cellE.Border.Left.LineStyle = LineStyle.None;
                            cellE.Border.Right.LineStyle = LineStyle.None;
                            cellE.Border.Top.LineStyle = LineStyle.None;
                            cellE.Border.Bottom.LineStyle = LineStyle.None;
                            cellE.Font = Font.Helvetica;
                            cellE.FontSize = 8;
                            cellE.VAlign = VAlign.Middle;
                            cellE.TextColor = RgbColor.White;


                            // A new inner table with its header receives the exhibit row.
                            tblInner2 = new Table2();
                            tblInner2.X = 15;
                            tblInner2.Y = -5;
                            tblInner2.Width = 573;
                            tblInner2.Height = 650;
                            tblInner2.CellDefault.Padding.Value = 0;
                            tblInner2.CellSpacing = 0;
                            tblInner2.CellDefault.Border.LineStyle = LineStyle.None;
                            tblInner2.CellDefault.Border.Width = 0;
                            tblInner2.Border.LineStyle = LineStyle.None;
                            tblInner2.Border.Left.LineStyle = LineStyle.None;
                            tblInner2.Border.Right.LineStyle = LineStyle.None;
                            tblInner2.Border.Top.LineStyle = LineStyle.None;
                            tblInner2.Border.Bottom.LineStyle = LineStyle.None;

                            Column2 col1 = tblInner2.Columns.Add(90);
                            col1.CellDefault.Align = TextAlign.Center;
                            Column2 col2 = tblInner2.Columns.Add(370);
                            col2.CellDefault.Align = TextAlign.Left;
                            Column2 col3 = tblInner2.Columns.Add(63);
                            col3.CellDefault.Align = TextAlign.Center;

                            Row2 row1 = tblInner2.Rows.Add(10);
                            Cell2 cell1 = row1.Cells.Add("Page/Line", m_UserBFontName, 10);
                            cell1.Align = TextAlign.Center;
                            cell1.TextColor = RgbColor.Black;
                            cell1.Border.Bottom.Color = RgbColor.Black;
                            cell1.Border.Bottom.Width = 1;
                            cell1.Border.Bottom.LineStyle = LineStyle.Solid;
                            cell1.Border.Right.Color = RgbColor.Black;
                            cell1.Border.Right.Width = 0;
                            cell1.Border.Right.LineStyle = LineStyle.Solid;
                            Cell2 cell2 = row1.Cells.Add("Source", m_UserBFontName, 10);
                            cell2.Align = TextAlign.Center;
                            cell2.TextColor = RgbColor.Black;
                            cell2.Border.Bottom.Color = RgbColor.Black;
                            cell2.Border.Bottom.Width = 1;
                            cell2.Border.Bottom.LineStyle = LineStyle.Solid;
                            cell2.Border.Right.Color = RgbColor.Black;
                            cell2.Border.Right.Width = 0;
                            cell2.Border.Right.LineStyle = LineStyle.Solid;
                            Cell2 cell3 = row1.Cells.Add("ID", m_UserBFontName, 10);
                            cell3.Align = TextAlign.Center;
                            cell3.TextColor = RgbColor.Black;
                            cell3.Border.Bottom.Color = RgbColor.Black;
                            cell3.Border.Bottom.Width = 1;
                            cell3.Border.Bottom.LineStyle = LineStyle.Solid;

                            Row2 rowB2 = tblInner2.Rows.Add(8);
                            rowB2 = tblInner2.Rows.Add(8);
                        }

                        // Only the barcode attribute is read; _barcode stays null when absent.
                        string _barcode = null;

                        foreach (XmlNode _node in _map)
                        {
                            if (_node.Name.ToLower() == "barcode")
                            {
                                _barcode = _node.Value.ToString();
                            }
                        }

                        Row2 rowTime = null;
                        rowTime = tblInner2.Rows.Add(8);
                        // The barcode is drawn in the regular font, left-aligned, with a column
                        // span of 4 passed for the cell.
                        Cell2 cellTime = rowTime.Cells.Add(_barcode, m_UserFontName, 11, RgbColor.Black, RgbColor.White, 4);
                        cellTime.Border.Color = RgbColor.White;
                        cellTime.Align = TextAlign.Left;

                    }

                    // Children are visited in document order after this node's own handler has
                    // run. That is what ensures a presentation's tables and a scene's rowScene
                    // exist before nested elements use them.
                    if (xnod.HasChildNodes)
                    {
                        for (xnodWorking = xnod.FirstChild; xnodWorking != null; xnodWorking = xnodWorking.NextSibling)
                        {
                            // Each level of nesting passes intLevel one higher, which only affects
                            // pad.
                            createCurvedPresentationRunStandard(xnodWorking, intLevel + 1, document);
                        }
                    }

                }
            }            
        }
        #endregion //DynamicPdfReport
    }
}
