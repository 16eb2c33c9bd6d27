/*
 * Builds a PDF report from a report XML tree with DynamicPDF, as cover pages listing time totals
 * and framed table pages listing scene rows, one group per presentation. A single recursive method
 * walks the elements and branches on each element's name. All branches share fields for the
 * current page, the outer and inner tables, the last scene row, the element counter and the
 * cover-page cursor. Highlighter elements must come before the scenes and time elements that name
 * them, because lookups only see the tblHighLights rows added so far. A new presentation or a page
 * break moves the finished data table into its outer table, places that on the current page and
 * starts a framed page with fresh tables. The last presentation's tables are still held only in
 * the fields when the walk ends.
 */
using ceTe.DynamicPDF;
using ceTe.DynamicPDF.PageElements;
using System;
using System.Data;
using System.Text.RegularExpressions;
using System.Xml;

namespace OblaRo.Windows.Services
{
    public partial class DynamicPdfReportingEngine : OblaRo.Services.ServiceBase, OblaRo.Services.ILegacyPdfReportingEngine
    {

        #region ILegacyPdfReportingEngine Members

        private partial class DynamicPdfReport
        {

            /// <summary>
            /// Handles one XML element, then its descendants depth first, in document order. It
            /// turns report, highlighter, presentation, scene, times, time, exhibits and exhibit
            /// elements into PDF content. An element is handled before its children, so a
            /// presentation's attributes and tables are in place before its scenes arrive.
            /// Non-element nodes, such as text or comments, are skipped along with their children,
            /// so the caller must pass an element, not the XmlDocument. State carries over between
            /// calls in fields: tblInner, tblInner2, rowScene, page, the cover position and the
            /// presentation values.
            /// </summary>
            private void createCurvedPresentationRunSummary(XmlNode xnod, int intLevel, Document document)
            {
                // myNode steps through this element's children, one sibling at a time, at the end
                // of the method.
                XmlNode myNode;
                String myIndent = new string(' ', 2 * intLevel);

                // Node is an element type
                if (xnod.NodeType == XmlNodeType.Element)
                {

                    // For an element node Attributes returns its attribute collection, and every
                    // handler below reads its values from this one map.
                    XmlNamedNodeMap myAttributes = xnod.Attributes;
                    // Element and attribute names are compared after ToLower, so Report and REPORT
                    // match as well. Each handler below is a separate if, but the names differ, so
                    // at most one runs per element. coverTitle and coverID are cleared first. A
                    // report without those attributes therefore leaves them null rather than
                    // keeping earlier values, and presentations read them afterwards.
                    if (xnod.Name.ToLower() == "report")
                    {
                        coverID = null;
                        coverTitle = null;
                        foreach (XmlNode myAtt in myAttributes)
                        {
                            // XML allows coverTitle and COVERTITLE as two separate attributes.
                            // Names are lowercased here, so the one later in the map overwrites
                            // the earlier value.
                            if (myAtt.Name.ToLower() == "covertitle") { coverTitle = myAtt.Value; }
                            else if (myAtt.Name.ToLower() == "coverid") { coverID = myAtt.Value; }
                        }
                    }


                    if (xnod.Name.ToLower() == "highlighter")
                    {
                        // Adds one tblHighLights row per highlighter element. ID is "H" plus the
                        // number attribute, so number 3 gives H3, the key that scene and time
                        // elements look up. Duplicate numbers are not rejected and produce
                        // duplicate rows. Attributes that are left out stay DBNull in the row.
                        DataRow drHighLight = tblHighLights.NewRow();

                        // Attributes other than number, name and color are ignored, and their
                        // order on the element does not matter.
                        foreach (XmlNode myAtt in myAttributes)
                        {

                            if (myAtt.Name.ToLower() == "number")
                            {
                                drHighLight["ID"] = "H" + myAtt.Value;

                            }
                            else if (myAtt.Name.ToLower() == "name")
                            {
                                drHighLight["Name"] = myAtt.Value;

                            }
                            else if (myAtt.Name.ToLower() == "color")
                            {
                                String highliteColor = "White";
                                // ColorTranslator.FromHtml reads #RRGGBB values and known colour
                                // names. For a hex value, the Name it yields is the hex ARGB form
                                // rather than a colour name. Input it rejects throws. The catch
                                // then uses Color.FromName, which does not throw and keeps an
                                // unknown name as given, so the Color column can hold any text.
                                // The initial "White" is overwritten on both paths.
                                try
                                {
                                    highliteColor = System.Drawing.ColorTranslator.FromHtml(myAtt.Value.ToString()).Name;
                                    drHighLight["Color"] = highliteColor;
                                }
                                catch
                                {
                                    highliteColor = System.Drawing.Color.FromName(myAtt.Value.ToString()).Name;
                                    drHighLight["Color"] = highliteColor;
                                }


                            }


                        }

                        // Used starts false here, and only a scene whose highlighter matches this
                        // row sets it true.
                        drHighLight["Used"] = false;
                        // This method never removes rows, so tblHighLights grows with every
                        // highlighter element it meets across the whole walk.
                        tblHighLights.Rows.Add(drHighLight);
                    }

                    // CVTP (Curved Vision To PowerPoint) this turns the table holding the contents into an embedded PDF file
                    if (xnod.Name.ToLower() == "presentation")
                    {
                        // rowScene still points at the previous scene's row, so this first fills
                        // in that row's Page/Line cell if its scene had no designation attribute.
                        // Both first and last designations give "A-B"; otherwise whichever one is
                        // set is used. If seneDesignation is already set, or both ends are empty,
                        // the cell stays as written. The same check opens every handler below. In
                        // the scene handler it must run before the sene fields are reset.
                        if (tblInner != null && tblInner2 != null && rowScene != null && rowScene.Cells.Count > 0)
                        {
                            if (seneDesignation == null || seneDesignation == string.Empty)
                            {
                                if (firstSeneDesignation != null && firstSeneDesignation != string.Empty
                                    && lastSeneDesignation != null && lastSeneDesignation != string.Empty)
                                {
                                    rowScene.Cells[0].Text = firstSeneDesignation + "-" + lastSeneDesignation;
                                    seneDesignation = rowScene.Cells[0].Text;
                                }
                                else if (firstSeneDesignation != null && firstSeneDesignation != string.Empty)
                                {
                                    rowScene.Cells[0].Text = firstSeneDesignation;
                                    seneDesignation = rowScene.Cells[0].Text;
                                }
                                else if (lastSeneDesignation != null && lastSeneDesignation != string.Empty)
                                {
                                    rowScene.Cells[0].Text = lastSeneDesignation;
                                    seneDesignation = rowScene.Cells[0].Text;
                                }
                            }
                        }

                        // Per-presentation counters restart here. prPageNo rises once per
                        // presentation and once per page break, and prLines counts elements
                        // towards the next break.
                        lineNo = 0;
                        pageNo = 0;

                        // Worked example: a presentation whose table pages break twice raises
                        // prPageNo by three in all, one for the presentation and one for each
                        // break.
                        prPageNo = prPageNo + 1;
                        prLines = 0;
                        // Only the deponent is cleared for each presentation. presentationMediaId,
                        // presentationName and presentationDate keep the previous presentation's
                        // values when this element lacks the attribute.
                        presentationDeponent = string.Empty;
                        // coverPageCount rises once for each presentation element, whether its
                        // cover is the existing first page or a page added below.
                        coverPageCount = coverPageCount + 1;
                        // The attributes are read before any title or cover text is built, because
                        // that text comes from the fields set in this loop.
                        foreach (XmlNode myAtt in myAttributes)
                        {
                            if (myAtt.Name.ToLower() == "mediaid")
                            {
                                presentationMediaId = myAtt.Value;
                            }
                            else if (myAtt.Name.ToLower() == "name")
                            {
                                presentationName = myAtt.Value;
                            }
                            else if (myAtt.Name.ToLower() == "date")
                            {
                                presentationDate = myAtt.Value;
                                // DateTime.Parse uses the current culture. A parsed date is
                                // rewritten as month-day-year with dashes, and text it cannot
                                // parse is kept unchanged.
                                try
                                {
                                    presentationDate = DateTime.Parse(myAtt.Value).ToString("MM-dd-yyyy");
                                }
                                catch
                                {
                                    presentationDate = myAtt.Value;
                                }
                            }
                            else if (myAtt.Name.ToLower() == "deponent")
                            {
                                presentationDeponent = myAtt.Value;
                            }
                        }

                        // The title line joins media id and name with a dash, so V1 and Intro give
                        // "V1-Intro". Either one alone is used as is, and with neither the title
                        // is empty. The same rule is repeated wherever a table page is started.
                        String pubTitle = string.Empty;
                        if (presentationMediaId != null && presentationMediaId != string.Empty)
                        {
                            pubTitle += presentationMediaId;
                            if (presentationName != null && presentationName != string.Empty)
                            {
                                pubTitle += "-" + presentationName;
                            }
                        }
                        else if (presentationName != null && presentationName != string.Empty)
                        {
                            pubTitle += presentationName;
                        }

                        // The name is preferred over the media id. With neither set,
                        // m_PresentationName keeps whatever it held before.
                        if (presentationName != null && presentationName != string.Empty)
                        {
                            // m_PresentationName is also passed to getFontSize below when the size
                            // of the cover ID label is worked out.
                            this.m_PresentationName = presentationName;
                        }
                        else if (presentationMediaId != null && presentationMediaId != string.Empty)
                        {
                            this.m_PresentationName = presentationMediaId;
                        }

                        float fs = getFontSize(coverTitle, m_UserFontName.Name, 30, 500);
                        // The first presentation writes onto the page already at
                        // coverSheetPageIndex. isFirstSheetCovered limits this to once per report
                        // instance; later presentations each get their own cover page in the block
                        // below.
                        if (isFirstSheetCovered == false)
                        {
                            // Cover totals start at y 70, or at COVER_TRANSCRIPTS_LIST_Y_POSTION
                            // when a cover title and deponent are printed above them. The value is
                            // settled before addRunList runs.
                            coverSheetPageYPos = 70;
                            // Without a cover title, neither the title nor the deponent is
                            // printed, even when the presentation has a deponent attribute.
                            if (coverTitle != null && coverTitle != string.Empty)
                            {
                                fs = 30;
                                // On the first cover the title gets a fixed 30 points in a box
                                // from y 50 to y 200. Later covers size it with getFontSize in a
                                // 50-point-high box.
                                document.Pages[coverSheetPageIndex].Elements.Add(new Label(coverTitle, 0, 50, 500, 150, m_UserFontName, fs, TextAlign.Center, RgbColor.Black));
                                
                                fs = getFontSize(presentationDeponent, m_UserFontName.Name, 25, 500);
                                // The deponent is centred across 500 points at y 150. Here
                                // getFontSize is given 25 as its size argument and 500 as the
                                // width.
                                document.Pages[coverSheetPageIndex].Elements.Add(new Label(presentationDeponent, 0, 150, 500, 50, m_UserFontName, fs, TextAlign.Center, RgbColor.Black));

                                coverSheetPageYPos = COVER_TRANSCRIPTS_LIST_Y_POSTION;
                            }

                            // getFontSize is called with m_PresentationName, 9 and a width of 300,
                            // and the ID label below is drawn at the size it returns.
                            float fsID = getFontSize(this.m_PresentationName, m_UserFontName.Name, 9, 300);
                            // The ID label and the heading are white because they sit on the dim
                            // gray strips outside the white panel. The gray frame spans y -10 to
                            // 701 and the panel y 10 to 680, so y 685 and y -7 both land on gray.
                            document.Pages[coverSheetPageIndex].Elements.Add(new Label(
                                            (coverID == null || coverID == string.Empty) ? "" : "ID:" + coverID,
                                            20, 685, 300, 12, m_UserBFontName, fsID, TextAlign.Left, RgbColor.White));

                            // cover page designation summary font size
                            document.Pages[coverSheetPageIndex].Elements.Add(new Label("Designation Summary Report", 10, -7, 500, 50, m_UserBFontName, 11, TextAlign.Center, RgbColor.White));
                            this.addRunList(document);
                            // The flag is set only after addRunList has run, and from then on
                            // every presentation takes the new-cover path below instead.
                            isFirstSheetCovered = true;
                        }

                        // Both tables exist only once an earlier presentation has been laid out.
                        // This block closes that presentation's last table page, then adds a cover
                        // page and a table page for this one.
                        if (tblInner != null && tblInner2 != null)
                        {
                            // tblInner2 goes into a 600-point row as one cell spanning both
                            // tblInner columns. tblInner is then added to the page being finished,
                            // so this must happen before this.page is replaced.
                            Row2 rwMain = tblInner.Rows.Add(600);
                            // The cast selects the overload that puts a page element into a cell.
                            // The span of 2 covers both the 530-point and the 1-point columns of
                            // tblInner.
                            Cell2 celMain = rwMain.Cells.Add((PageElement)tblInner2, 2);
                            celMain.Align = TextAlign.Center;
                            // Placing tblInner is what puts the finished data table on the page.
                            // tblInner2 is drawn only as the content of that cell.
                            this.page.Elements.Add(tblInner);

                            // The page that becomes this presentation's cover is appended at the
                            // end of the document, which is why its index is Count - 1 below.
                            this.page = new Page();
                            document.Pages.Add(this.page);

                            // Every page gets the same frame: the dim gray rounded rectangle
                            // first, then the white panel. Later elements are drawn over earlier
                            // ones, so the reverse order would hide the panel.
                            Path pth = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                            this.page.Elements.Add(pth);

                            // The gray frame covers x -5 to 520 and y -10 to 701. The white panel
                            // covers x -5 to 520 and y 10 to 680. Both have a black 1-point
                            // outline.
                            Rectangle rc = new Rectangle(-5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                            rc.CornerRadius = 20F;

                            Rectangle rc1 = new Rectangle(-5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                            rc1.CornerRadius = 25F;

                            Label lblID = new Label("", 30, 685, 200, 12, m_UserBFontName, 9, RgbColor.White);


                            // An image that cannot be loaded from m_ImageUrl is left off the page.
                            // When it loads, it is placed at (200, 570) and scaled to 120 by 60
                            // points.
                            Image imgA = null;
                            // A null or empty m_ImageUrl skips loading. Any exception from the
                            // Image constructor is swallowed and leaves imgA null.
                            if (m_ImageUrl != null && m_ImageUrl != string.Empty)
                            {
                                try
                                {
                                    imgA = new Image(m_ImageUrl, 200, 570);
                                }
                                catch
                                {
                                    imgA = null;
                                }
                            }

                            this.page.Elements.Add(rc);
                            this.page.Elements.Add(rc1);
                            this.page.Elements.Add(lblID);
                            if (imgA != null)
                            {
                                imgA.Height = (float)60;
                                imgA.Width = (float)120;

                                this.page.Elements.Add(imgA);
                            }

                            // From here the new page is this presentation's cover, and the totals
                            // of its time elements are written onto it.
                            this.coverSheetPageIndex = document.Pages.Count - 1;
                            this.coverSheetPageYPos = 240;
                            // After these three checks, presentationName, presentationDate and
                            // pubTitle are never null.
                            if (presentationName == null || presentationName == string.Empty)
                            {
                                presentationName = string.Empty;
                            }
                            if (presentationDate == null || presentationDate == string.Empty)
                            {
                                presentationDate = string.Empty;
                            }
                            if (pubTitle == null || pubTitle == string.Empty)
                            {
                                pubTitle = string.Empty;
                            }

                            // As on the first cover, the list of totals starts at y 70 and moves
                            // down only when a cover title is printed above it.
                            coverSheetPageYPos = 70;
                            if (coverTitle != null && coverTitle != string.Empty)
                            {
                                fs = getFontSize(coverTitle, m_UserFontName.Name, 30, 500);

                                // this.page and document.Pages[coverSheetPageIndex] are the same
                                // page at this point, so the title and the deponent land together
                                // on the new cover.
                                this.page.Elements.Add(new Label(coverTitle, 0, 50, 500, 50, m_UserFontName, fs, TextAlign.Center, RgbColor.Black));

                                fs = getFontSize(presentationDeponent, m_UserFontName.Name, 25, 500);
                                document.Pages[coverSheetPageIndex].Elements.Add(new Label(presentationDeponent, 0, 150, 500, 50, m_UserFontName, fs, TextAlign.Center, RgbColor.Black));

                                coverSheetPageYPos = COVER_TRANSCRIPTS_LIST_Y_POSTION;
                            }

                            // Here the bold font's name is passed for sizing, matching the bold
                            // font the ID label is drawn with.
                            float fsID = getFontSize(this.m_PresentationName, m_UserBFontName.Name, 9, 300);
                            this.page.Elements.Add(new Label(
                                (coverID == null || coverID == string.Empty)? "" : "ID:" + coverID
                                , 20, 685, 300, 12, m_UserBFontName, fsID, TextAlign.Left, RgbColor.White));

                            // cover page designation summary font size
                            this.page.Elements.Add(new Label("Designation Summary Report", 10, -7, 500, 50, m_UserBFontName, 11, TextAlign.Center, RgbColor.White));
                            // Each later presentation calls addRunList once, on its own cover
                            // page, as the first presentation did on the original cover page.
                            this.addRunList(document);

                            // The table page for this presentation follows its cover page.
                            this.page = new Page();
                            document.Pages.Add(this.page);

                            Path pth1 = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                            this.page.Elements.Add(pth1);

                            // This table page gets the frame but no logo image and no ID label,
                            // unlike the cover page built above.
                            Rectangle rc2 = new Rectangle(-5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                            rc2.CornerRadius = 20F;

                            Rectangle rc3 = new Rectangle(-5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                            rc3.CornerRadius = 25F;
                            this.page.Elements.Add(rc2);
                            this.page.Elements.Add(rc3);


                            if (m_printColorKey.ToLower() != "no")
                            {
                            }
                        }

                        // This is the new outer table for this presentation's first table page. It
                        // has a 530-point column for content and a 1-point column. Its first row
                        // is 30 points high at y -10, so the title is centred around y 5, inside
                        // the top gray strip, which is why the text is white.
                        this.tblInner = new Table2(0, -10, 550, 700);
                        this.tblInner.Border.Color = RgbColor.White;
                        this.tblInner.CellDefault.Align = TextAlign.Center;
                        this.tblInner.CellDefault.Border.LineStyle = LineStyle.None;
                        this.tblInner.CellDefault.Border.Width = 0;
                        this.tblInner.Border.Right.LineStyle = LineStyle.None;
                        this.tblInner.Border.Left.LineStyle = LineStyle.None;
                        this.tblInner.Border.Top.LineStyle = LineStyle.None;
                        this.tblInner.Border.Bottom.LineStyle = LineStyle.None;
                        // The 530-point and 1-point columns take 531 of the 550 points given to
                        // the outer table.
                        Column2 clm4 = this.tblInner.Columns.Add((float)530);
                        clm4.CellDefault.Align = TextAlign.Center;
                        this.tblInner.Columns.Add((float)1);
                        // The row is 30 points high, and 6 is the row's default font size. The
                        // title cell sets its own size below.
                        Row2 row4 = this.tblInner.Rows.Add((float)30, m_UserBFontName, (float)6);
                        String pubTitle1 = string.Empty;
                        if (presentationMediaId != null && presentationMediaId != string.Empty)
                        {
                            pubTitle1 += presentationMediaId;
                            if (presentationName != null && presentationName != string.Empty)
                            {
                                pubTitle1 += "-" + presentationName;
                            }
                        }
                        else if (presentationName != null && presentationName != string.Empty)
                        {
                            pubTitle1 += presentationName;
                        }


                        // The heading text is rebuilt with the same media id and name rule as
                        // pubTitle, and this copy is the one the table page prints.
                        Cell2 c64 = row4.Cells.Add(pubTitle1);
                        // Here 9 is the size limit and 530 the width, the width of the title
                        // column.
                        float fsTitle = getFontSize(pubTitle1, m_UserBFontName.Name, 9, 530);
                        c64.FontSize = fsTitle;
                        c64.Align = TextAlign.Center;
                        c64.Border.Right.LineStyle = LineStyle.None;
                        c64.Border.Left.LineStyle = LineStyle.None;
                        c64.Border.Top.LineStyle = LineStyle.None;
                        c64.Border.Bottom.LineStyle = LineStyle.None;
                        c64.VAlign = VAlign.Center;
                        c64.TextColor = RgbColor.White;
                        // The second cell fills the 1-point column with empty text, so the title
                        // row has one cell for each column.
                        Cell2 c65 = row4.Cells.Add("");
                        c65.Align = TextAlign.Right;
                        c65.Border.Left.LineStyle = LineStyle.None;
                        c65.Border.Right.LineStyle = LineStyle.None;
                        c65.Border.Top.LineStyle = LineStyle.None;
                        c65.Border.Bottom.LineStyle = LineStyle.None;
                        c65.Font = Font.Helvetica;
                        c65.FontSize = 9;
                        c65.VAlign = VAlign.Center;
                        c65.TextColor = RgbColor.White;

                        // The data table's columns are Page/Line 65, Source 335, Duration 60 and
                        // ID 63 points, 523 in all. Every table page starts with a header row and
                        // two 8-point spacer rows.
                        this.tblInner2 = new Table2(15, 0, 573, 650);
                        // With cell padding and cell spacing at zero, no space is added beyond the
                        // four column widths.
                        this.tblInner2.CellDefault.Padding.Value = 0;
                        this.tblInner2.CellSpacing = 0;
                        this.tblInner2.CellDefault.Border.LineStyle = LineStyle.None;
                        this.tblInner2.CellDefault.Border.Width = 0;
                        this.tblInner2.Border.LineStyle = LineStyle.None;
                        this.tblInner2.Border.Left.LineStyle = LineStyle.None;
                        this.tblInner2.Border.Right.LineStyle = LineStyle.None;
                        this.tblInner2.Border.Top.LineStyle = LineStyle.None;
                        this.tblInner2.Border.Bottom.LineStyle = LineStyle.None;
                        // Every cell this method adds to tblInner2 sets its own Align. So these
                        // column alignments, which vary between the copies of this setup, do not
                        // decide how any shown row is aligned.
                        Column2 clm3 = this.tblInner2.Columns.Add((float)65);
                        clm3.CellDefault.Align = TextAlign.Right;
                        Column2 clm2 = this.tblInner2.Columns.Add((float)335);
                        clm2.CellDefault.Align = TextAlign.Left;
                        Column2 clm2Time = this.tblInner2.Columns.Add((float)60);
                        clm2Time.CellDefault.Align = TextAlign.Center;
                        Column2 clm9 = this.tblInner2.Columns.Add((float)63);
                        clm9.CellDefault.Align = TextAlign.Center;
                        // The header row is 10 points high. It holds 10-point bold labels, each
                        // with a black 1-point line beneath it.
                        Row2 rw6 = this.tblInner2.Rows.Add((float)10);
                        Cell2 c3 = rw6.Cells.Add("Page/Line", this.m_UserBFontName, (float)10);
                        c3.Align = TextAlign.Center;
                        c3.TextColor = RgbColor.Black;
                        c3.Border.Bottom.Color = RgbColor.Black;
                        c3.Border.Bottom.Width = (float)1;
                        c3.Border.Bottom.LineStyle = LineStyle.Solid;
                        c3.Border.Right.Color = RgbColor.Black;
                        c3.Border.Right.Width = (float)0;
                        c3.Border.Right.LineStyle = LineStyle.Solid;
                        Cell2 c11 = rw6.Cells.Add("Source", this.m_UserBFontName, (float)10);
                        c11.Align = TextAlign.Center;
                        c11.TextColor = RgbColor.Black;
                        c11.Border.Bottom.Color = RgbColor.Black;
                        c11.Border.Bottom.Width = (float)1;
                        c11.Border.Bottom.LineStyle = LineStyle.Solid;
                        c11.Border.Right.Color = RgbColor.Black;
                        c11.Border.Right.Width = (float)0;
                        c11.Border.Right.LineStyle = LineStyle.Solid;
                        Cell2 c2 = rw6.Cells.Add("Duration", this.m_UserBFontName, (float)10);
                        c2.Align = TextAlign.Center;
                        c2.TextColor = RgbColor.Black;
                        c2.Border.Bottom.Color = RgbColor.Black;
                        c2.Border.Bottom.Width = (float)1;
                        c2.Border.Bottom.LineStyle = LineStyle.Solid;
                        c2.Border.Right.Color = RgbColor.Black;
                        c2.Border.Right.Width = (float)0;
                        c2.Border.Right.LineStyle = LineStyle.Solid;
                        Cell2 c10 = rw6.Cells.Add("ID", this.m_UserBFontName, (float)10);
                        c10.Align = TextAlign.Center;
                        c10.TextColor = RgbColor.Black;
                        c10.Border.Bottom.Color = RgbColor.Black;
                        c10.Border.Bottom.Width = (float)1;
                        c10.Border.Bottom.LineStyle = LineStyle.Solid;
                        // Both statements add a row; the variable only keeps the second one.
                        Row2 rwp2 = this.tblInner2.Rows.Add(8);
                        rwp2 = this.tblInner2.Rows.Add(8);
                    }
                    // Each scene becomes one row of four cells, in header order: designation,
                    // source, duration, barcode.
                    if (xnod.Name.ToLower() == "scene")
                    {
                        if (tblInner != null && tblInner2 != null && rowScene != null && rowScene.Cells.Count > 0)
                        {
                            if (seneDesignation == null || seneDesignation == string.Empty)
                            {
                                if (firstSeneDesignation != null && firstSeneDesignation != string.Empty
                                    && lastSeneDesignation != null && lastSeneDesignation != string.Empty)
                                {
                                    rowScene.Cells[0].Text = firstSeneDesignation + "-" + lastSeneDesignation;
                                    seneDesignation = rowScene.Cells[0].Text;
                                }
                                else if (firstSeneDesignation != null && firstSeneDesignation != string.Empty)
                                {
                                    rowScene.Cells[0].Text = firstSeneDesignation;
                                    seneDesignation = rowScene.Cells[0].Text;
                                }
                                else if (lastSeneDesignation != null && lastSeneDesignation != string.Empty)
                                {
                                    rowScene.Cells[0].Text = lastSeneDesignation;
                                    seneDesignation = rowScene.Cells[0].Text;
                                }
                            }
                        }

                        // prLines counts elements, not printed lines. Each scene, times, time,
                        // exhibits and exhibit adds one, however many rows it writes. The element
                        // that reaches the limit opens the new page, and its rows go there without
                        // being counted. Scenes break at WORD_WRAP_OVERRUN, times and time at 40,
                        // and exhibits and exhibit at 43.
                        prLines++;
                        // Worked example: if prLines is one short of WORD_WRAP_OVERRUN, this scene
                        // reaches the limit, so its row is the first data row on the new page.
                        if (prLines >= WORD_WRAP_OVERRUN && tblInner != null && tblInner2 != null)
                        {

                            // A break raises prPageNo but leaves coverSheetPageIndex and
                            // coverSheetPageYPos alone, so later time totals still go to this
                            // presentation's cover.
                            prPageNo++;
                            prLines = 0;
                            // This is the page break shared by every element type. It finishes the
                            // current table on this page, then starts a framed page with new
                            // tables carrying the title row and the headers.
                            Row2 rwMain = tblInner.Rows.Add(600);
                            Cell2 celMain = rwMain.Cells.Add((PageElement)tblInner2, 2);
                            celMain.Align = TextAlign.Center;
                            this.page.Elements.Add(tblInner);

                            // A break adds only a table page. No cover is made here and addRunList
                            // is not called.
                            this.page = new Page();
                            document.Pages.Add(this.page);

                            Path pth = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                            this.page.Elements.Add(pth);

                            Rectangle rc = new Rectangle(-5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                            rc.CornerRadius = 20F;

                            Rectangle rc1 = new Rectangle(-5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                            rc1.CornerRadius = 25F;

                            this.page.Elements.Add(rc);
                            this.page.Elements.Add(rc1);

                            if (m_printColorKey.ToLower() != "no")
                            {
                              
                            }

                            // The replacement tables start empty, so the tables just placed keep
                            // exactly the rows written before the break.
                            this.tblInner = new Table2(0, -10, 550, 700);
                            this.tblInner.Border.Color = RgbColor.White;
                            this.tblInner.CellDefault.Align = TextAlign.Center;
                            this.tblInner.CellDefault.Border.LineStyle = LineStyle.None;
                            this.tblInner.CellDefault.Border.Width = 0;
                            this.tblInner.Border.Right.LineStyle = LineStyle.None;
                            this.tblInner.Border.Left.LineStyle = LineStyle.None;
                            this.tblInner.Border.Top.LineStyle = LineStyle.None;
                            this.tblInner.Border.Bottom.LineStyle = LineStyle.None;
                            Column2 clm4 = this.tblInner.Columns.Add(530);
                            clm4.CellDefault.Align = TextAlign.Center;
                            this.tblInner.Columns.Add(1);
                            Row2 row4 = this.tblInner.Rows.Add(30, m_UserBFontName, 6);
                            // A continuation page's heading is rebuilt from the presentation
                            // fields, so every table page of one presentation carries the same
                            // title.
                            String pubTitle1 = string.Empty;
                            if (presentationMediaId != null && presentationMediaId != string.Empty)
                            {
                                pubTitle1 += presentationMediaId;
                                if (presentationName != null && presentationName != string.Empty)
                                {
                                    pubTitle1 += "-" + presentationName;
                                }
                            }
                            else if (presentationName != null && presentationName != string.Empty)
                            {
                                pubTitle1 += presentationName;
                            }

                            Cell2 c64 = row4.Cells.Add(pubTitle1);
                            float fsTitle = getFontSize(pubTitle1, m_UserBFontName.Name, 9, 530);
                            c64.FontSize = fsTitle;
                            c64.Align = TextAlign.Center;
                            c64.Border.Right.LineStyle = LineStyle.None;
                            c64.Border.Left.LineStyle = LineStyle.None;
                            c64.Border.Top.LineStyle = LineStyle.None;
                            c64.Border.Bottom.LineStyle = LineStyle.None;
                            c64.VAlign = VAlign.Center;
                            c64.TextColor = RgbColor.White;
                            Cell2 c65 = row4.Cells.Add("");
                            c65.Align = TextAlign.Right;
                            c65.Border.Left.LineStyle = LineStyle.None;
                            c65.Border.Right.LineStyle = LineStyle.None;
                            c65.Border.Top.LineStyle = LineStyle.None;
                            c65.Border.Bottom.LineStyle = LineStyle.None;
                            c65.Font = Font.Helvetica;
                            c65.FontSize = 9;
                            c65.VAlign = VAlign.Center;
                            c65.TextColor = RgbColor.White;

                            this.tblInner2 = new Table2(15, 0, 573, 650);
                            this.tblInner2.CellDefault.Padding.Value = 0;
                            this.tblInner2.CellSpacing = 0;
                            this.tblInner2.CellDefault.Border.LineStyle = LineStyle.None;
                            this.tblInner2.CellDefault.Border.Width = 0;
                            this.tblInner2.Border.LineStyle = LineStyle.None;
                            this.tblInner2.Border.Left.LineStyle = LineStyle.None;
                            this.tblInner2.Border.Right.LineStyle = LineStyle.None;
                            this.tblInner2.Border.Top.LineStyle = LineStyle.None;
                            this.tblInner2.Border.Bottom.LineStyle = LineStyle.None;
                            // The widths repeat 65, 335, 60 and 63, so the columns line up with
                            // those on the presentation's first table page.
                            Column2 clm3 = this.tblInner2.Columns.Add(65);
                            clm3.CellDefault.Align = TextAlign.Center;
                            Column2 clm2 = this.tblInner2.Columns.Add(335);
                            clm2.CellDefault.Align = TextAlign.Left;
                            Column2 clm2Time = this.tblInner2.Columns.Add(60);
                            clm2Time.CellDefault.Align = TextAlign.Center;
                            Column2 clm9 = this.tblInner2.Columns.Add(63);
                            clm9.CellDefault.Align = TextAlign.Center;
                            Row2 rw6 = this.tblInner2.Rows.Add(10);
                            Cell2 c3 = rw6.Cells.Add("Page/Line", this.m_UserBFontName, 10);
                            c3.Align = TextAlign.Center;
                            c3.TextColor = RgbColor.Black;
                            c3.Border.Bottom.Color = RgbColor.Black;
                            c3.Border.Bottom.Width = 1;
                            c3.Border.Bottom.LineStyle = LineStyle.Solid;
                            c3.Border.Right.Color = RgbColor.Black;
                            c3.Border.Right.Width = 0;
                            c3.Border.Right.LineStyle = LineStyle.Solid;
                            Cell2 c11 = rw6.Cells.Add("Source", this.m_UserBFontName, 10);
                            c11.Align = TextAlign.Center;
                            c11.TextColor = RgbColor.Black;
                            c11.Border.Bottom.Color = RgbColor.Black;
                            c11.Border.Bottom.Width = 1;
                            c11.Border.Bottom.LineStyle = LineStyle.Solid;
                            c11.Border.Right.Color = RgbColor.Black;
                            c11.Border.Right.Width = 0;
                            c11.Border.Right.LineStyle = LineStyle.Solid;
                            Cell2 c2 = rw6.Cells.Add("Duration", this.m_UserBFontName, 10);
                            c2.Align = TextAlign.Center;
                            c2.TextColor = RgbColor.Black;
                            c2.Border.Bottom.Color = RgbColor.Black;
                            c2.Border.Bottom.Width = 1;
                            c2.Border.Bottom.LineStyle = LineStyle.Solid;
                            c2.Border.Right.Color = RgbColor.Black;
                            c2.Border.Right.Width = 0;
                            c2.Border.Right.LineStyle = LineStyle.Solid;
                            Cell2 c10 = rw6.Cells.Add("ID", this.m_UserBFontName, 10);
                            c10.Align = TextAlign.Center;
                            c10.TextColor = RgbColor.Black;
                            c10.Border.Bottom.Color = RgbColor.Black;
                            c10.Border.Bottom.Width = 1;
                            c10.Border.Bottom.LineStyle = LineStyle.Solid;
                            // The header row and the two spacer rows take 10 + 8 + 8 = 26 points
                            // before the breaking scene's row is added.
                            Row2 rwp2 = this.tblInner2.Rows.Add(8);
                            rwp2 = this.tblInner2.Rows.Add(8);
                        }
                        // The per-scene values are reset only after the check above has read the
                        // previous scene's values. An attribute missing from this scene then stays
                        // empty instead of repeating the last scene's value. firstSeneDesignation
                        // and lastSeneDesignation are cleared as well, so a later fill-in never
                        // mixes two scenes.
                        this.seneBarcode = string.Empty;
                        this.seneDesignation = string.Empty;
                        this.seneDuration = string.Empty;
                        this.seneHighlighter = string.Empty;
                        this.seneSource = string.Empty;
                        this.firstSeneDesignation = string.Empty;
                        this.lastSeneDesignation = string.Empty;
                        // A scene without a known highlighter prints black.
                        this.rgbColorPR = RgbColor.Black;


                        // Each recognised attribute overwrites one field. Any other attribute on
                        // the scene element is ignored.
                        foreach (XmlNode myAtt in myAttributes)
                        {
                            if (myAtt.Name.ToLower() == "designation")
                            {
                                this.seneDesignation = myAtt.Value.ToString();

                            }
                            else if (myAtt.Name.ToLower() == "barcode")
                            {
                                this.seneBarcode = myAtt.Value.ToString();

                            }
                            else if (myAtt.Name.ToLower() == "source")
                            {
                                this.seneSource = myAtt.Value.ToString();
                            }
                            else if (myAtt.Name.ToLower() == "duration")
                            {
                                this.seneDuration = myAtt.Value.ToString();
                            }
                            else if (myAtt.Name.ToLower() == "highlighter")
                            {
                                // Single quotes are doubled so the value stays a single string
                                // literal in the Select filter. The value is trimmed, so " 3"
                                // still finds H3.
                                this.seneHighlighter = myAtt.Value.ToString();

                                // using Select method for set search conditions 
                                DataRow[] rows = tblHighLights.Select("ID='H" + seneHighlighter.Trim().Replace("'", "''") + "'");
                                // With duplicate highlighter numbers only the first row is used. A
                                // matched highlighter is marked Used only here, and an unknown
                                // number leaves the scene black.
                                if (rows.Length != 0)
                                {
                                    // White comes as the default highlighter color for designations outside of any transcript highlighter lines, leave them black.
                                    rgbColorPR = getCeteColor(rows[0]["Color"].ToString());
                                    if (rgbColorPR == RgbColor.White)
                                    {
                                        rgbColorPR = RgbColor.Black;
                                    }
                                    rows[0]["Used"] = true;
                                }
                            }
                        }

                        String lnSource = seneSource;
                        // rowScene keeps this row after the method returns, so the next element
                        // can fill in its Page/Line cell.
                        this.rowScene = this.tblInner2.Rows.Add(15);

                        // The width argument matches the 65-point Page/Line column, and
                        // m_UFontSize is the size limit.
                        float fsID = getFontSize(this.seneDesignation, m_UserFontName.Name, m_UFontSize, 65);
                        // The text colour is the one chosen from the highlighter above and the
                        // background is white, as for the other three cells of this row.
                        Cell2 c1 = this.rowScene.Cells.Add(this.seneDesignation, m_UserFontName, (float)fsID, rgbColorPR, RgbColor.White, 0);
                        // White borders disappear against the white background of the cell and of
                        // the page panel.
                        c1.Border.Color = RgbColor.White;
                        c1.Align = TextAlign.Center;

                        // The source cell uses m_lineFontSize as it is, without fitting it to the
                        // 335-point column.
                        fsID = this.m_lineFontSize;
                        // seneSource was reset to empty at the start of the scene, so lnSource is
                        // never null here. After trimming, each run of exactly five spaces, read
                        // left to right, becomes one space. Seven spaces become three, ten become
                        // two, and four are kept as they are.
                        lnSource = Regex.Replace(lnSource.ToString().Trim(), @"     ", " ");
                        Cell2 c5 = this.rowScene.Cells.Add(lnSource, m_UserFontName, (float)fsID, rgbColorPR, RgbColor.White, 0);
                        c5.Border.Color = RgbColor.White;
                        c5.Align = TextAlign.Left;

                        // The width argument matches the 60-point Duration column.
                        fsID = getFontSize(this.seneDuration, m_UserFontName.Name, m_UFontSize, 60);
                        Cell2 c4 = this.rowScene.Cells.Add(this.seneDuration, m_UserFontName, (float)fsID, rgbColorPR, RgbColor.White, 0);
                        c4.Border.Color = RgbColor.White;
                        c4.Align = TextAlign.Center;

                        // The ID size starts at 9 points and drops 0.5 for every further 5
                        // characters of barcode. Up to 6 characters stays at 9, 7 to 10 gives 7.5,
                        // and 11 to 15 gives 7. For example, 18 characters give 6.5, 33 give 5,
                        // and anything over 75 gives 0.5. An empty barcode keeps 9.
                        fsID = 9;
                        if (this.seneBarcode != null && this.seneBarcode != string.Empty)
                        {
                            if (this.seneBarcode.Length > 6 && this.seneBarcode.Length <= 10)
                            {
                                fsID = 7.5F;
                            }
                            else if (this.seneBarcode.Length > 10 && this.seneBarcode.Length <= 15)
                            {
                                fsID = 7F;
                            }
                            else if (this.seneBarcode.Length > 15 && this.seneBarcode.Length <= 20)
                            {
                                fsID = 6.5F;
                            }
                            else if (this.seneBarcode.Length > 20 && this.seneBarcode.Length <= 25)
                            {
                                fsID = 6F;
                            }
                            else if (this.seneBarcode.Length > 25 && this.seneBarcode.Length <= 30)
                            {
                                fsID = 5.5F;
                            }
                            else if (this.seneBarcode.Length > 30 && this.seneBarcode.Length <= 35)
                            {
                                fsID = 5F;
                            }
                            else if (this.seneBarcode.Length > 35 && this.seneBarcode.Length <= 40)
                            {
                                fsID = 4.5F;
                            }
                            else if (this.seneBarcode.Length > 40 && this.seneBarcode.Length <= 45)
                            {
                                fsID = 4F;
                            }
                            else if (this.seneBarcode.Length > 45 && this.seneBarcode.Length <= 50)
                            {
                                fsID = 3.5F;
                            }
                            else if (this.seneBarcode.Length > 50 && this.seneBarcode.Length <= 55)
                            {
                                fsID = 3F;
                            }
                            else if (this.seneBarcode.Length > 55 && this.seneBarcode.Length <= 60)
                            {
                                fsID = 2.5F;
                            }
                            else if (this.seneBarcode.Length > 60 && this.seneBarcode.Length <= 65)
                            {
                                fsID = 2F;
                            }
                            else if (this.seneBarcode.Length > 65 && this.seneBarcode.Length <= 70)
                            {
                                fsID = 1.5F;
                            }
                            else if (this.seneBarcode.Length > 70 && this.seneBarcode.Length <= 75)
                            {
                                fsID = 1F;
                            }
                            else if (this.seneBarcode.Length > 75)
                            {
                                fsID = 0.5F;
                            }
                        }

                        Cell2 c6 = this.rowScene.Cells.Add(this.seneBarcode, m_UserFontName, fsID, rgbColorPR, RgbColor.White, 0);
                        c6.Border.Color = RgbColor.White;
                        c6.Align = TextAlign.Center;
                    }

                    // A times element writes a full-width separator row. Then, after any page
                    // break, it adds a blank 8-point row and a row with its title.
                    if(xnod.Name.ToLower() == "times")
                    {
                        if (tblInner != null && tblInner2 != null && rowScene != null && rowScene.Cells.Count > 0)
                        {
                            if (seneDesignation == null || seneDesignation == string.Empty)
                            {
                                if (firstSeneDesignation != null && firstSeneDesignation != string.Empty
                                    && lastSeneDesignation != null && lastSeneDesignation != string.Empty)
                                {
                                    rowScene.Cells[0].Text = firstSeneDesignation + "-" + lastSeneDesignation;
                                    seneDesignation = rowScene.Cells[0].Text;
                                }
                                else if (firstSeneDesignation != null && firstSeneDesignation != string.Empty)
                                {
                                    rowScene.Cells[0].Text = firstSeneDesignation;
                                    seneDesignation = rowScene.Cells[0].Text;
                                }
                                else if (lastSeneDesignation != null && lastSeneDesignation != string.Empty)
                                {
                                    rowScene.Cells[0].Text = lastSeneDesignation;
                                    seneDesignation = rowScene.Cells[0].Text;
                                }
                            }
                        }

                        //add a seperator line
                        Row2 row4 = this.tblInner2.Rows.Add(15);
                        // The last argument makes the rule span all four columns. It is drawn as a
                        // row of underscores in 15-point Times bold.
                        Cell2 c4 = row4.Cells.Add("_____________________________________________________________________", Font.TimesBold, 15, RgbColor.Black, RgbColor.White, 4);
                        c4.Border.Color = RgbColor.White;
                        c4.Align = TextAlign.Left;

                        // Worked example: with prLines at 39, this times element raises it to 40
                        // and breaks. Its separator stays at the bottom of the old table and its
                        // title goes to the new page.
                        prLines++;
                        if (prLines >= 40 && tblInner != null && tblInner2 != null)
                        {

                            // This is the same page break as for scenes, with a limit of 40.
                            prPageNo++;
                            prLines = 0;
                            // The outer table starts at y -10 and its title row takes 30 points,
                            // so this 600-point row spans y 20 to 620.
                            Row2 rwMain = tblInner.Rows.Add(600);
                            Cell2 celMain = rwMain.Cells.Add((PageElement)tblInner2, 2);
                            celMain.Align = TextAlign.Center;
                            this.page.Elements.Add(tblInner);

                            this.page = new Page();
                            document.Pages.Add(this.page);

                            Path pth = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                            this.page.Elements.Add(pth);

                            Rectangle rc = new Rectangle(-5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                            rc.CornerRadius = 20F;

                            Rectangle rc1 = new Rectangle(-5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                            rc1.CornerRadius = 25F;

                            this.page.Elements.Add(rc);
                            this.page.Elements.Add(rc1);

                            if (m_printColorKey.ToLower() != "no")
                            {
                                

                            }

                            // The new tables take the place of those just placed, so the title row
                            // written after this block lands on the new page.
                            this.tblInner = new Table2(0, -10, 550, 700);
                            this.tblInner.Border.Color = RgbColor.White;
                            this.tblInner.CellDefault.Align = TextAlign.Center;
                            this.tblInner.CellDefault.Border.LineStyle = LineStyle.None;
                            this.tblInner.CellDefault.Border.Width = 0;
                            this.tblInner.Border.Right.LineStyle = LineStyle.None;
                            this.tblInner.Border.Left.LineStyle = LineStyle.None;
                            this.tblInner.Border.Top.LineStyle = LineStyle.None;
                            this.tblInner.Border.Bottom.LineStyle = LineStyle.None;
                            Column2 clm4 = this.tblInner.Columns.Add(530);
                            clm4.CellDefault.Align = TextAlign.Center;
                            this.tblInner.Columns.Add(1);
                            Row2 row7 = this.tblInner.Rows.Add(30, m_UserBFontName, 6);
                            String pubTitle = string.Empty;
                            if (presentationMediaId != null && presentationMediaId != string.Empty)
                            {
                                pubTitle += presentationMediaId;
                                if (presentationName != null && presentationName != string.Empty)
                                {
                                    pubTitle += "-" + presentationName;
                                }
                            }
                            else if (presentationName != null && presentationName != string.Empty)
                            {
                                pubTitle += presentationName;
                            }

                            Cell2 c77 = row7.Cells.Add(pubTitle);
                            float fsID = getFontSize(pubTitle, m_UserBFontName.Name, 9, 530);
                            c77.FontSize = fsID;
                            c77.Align = TextAlign.Center;
                            c77.Border.Right.LineStyle = LineStyle.None;
                            c77.Border.Left.LineStyle = LineStyle.None;
                            c77.Border.Top.LineStyle = LineStyle.None;
                            c77.Border.Bottom.LineStyle = LineStyle.None;
                            c77.VAlign = VAlign.Center;
                            c77.TextColor = RgbColor.White;
                            Cell2 c78 = row7.Cells.Add("");
                            c78.Align = TextAlign.Right;
                            c78.Border.Left.LineStyle = LineStyle.None;
                            c78.Border.Right.LineStyle = LineStyle.None;
                            c78.Border.Top.LineStyle = LineStyle.None;
                            c78.Border.Bottom.LineStyle = LineStyle.None;
                            c78.Font = Font.Helvetica;
                            c78.FontSize = 9;
                            c78.VAlign = VAlign.Center;
                            c78.TextColor = RgbColor.White;

                            this.tblInner2 = new Table2(15, 0, 573, 650);
                            this.tblInner2.CellDefault.Padding.Value = 0;
                            this.tblInner2.CellSpacing = 0;
                            this.tblInner2.CellDefault.Border.LineStyle = LineStyle.None;
                            this.tblInner2.CellDefault.Border.Width = 0;
                            this.tblInner2.Border.LineStyle = LineStyle.None;
                            this.tblInner2.Border.Left.LineStyle = LineStyle.None;
                            this.tblInner2.Border.Right.LineStyle = LineStyle.None;
                            this.tblInner2.Border.Top.LineStyle = LineStyle.None;
                            this.tblInner2.Border.Bottom.LineStyle = LineStyle.None;
                            Column2 clm3 = this.tblInner2.Columns.Add(65);
                            clm3.CellDefault.Align = TextAlign.Center;
                            Column2 clm2 = this.tblInner2.Columns.Add(335);
                            clm2.CellDefault.Align = TextAlign.Left;
                            Column2 clm2Time = this.tblInner2.Columns.Add(60);
                            clm2Time.CellDefault.Align = TextAlign.Center;
                            Column2 clm9 = this.tblInner2.Columns.Add(63);
                            clm9.CellDefault.Align = TextAlign.Center;
                            Row2 rw6 = this.tblInner2.Rows.Add(10);
                            Cell2 c3 = rw6.Cells.Add("Page/Line", this.m_UserBFontName, 10);
                            c3.Align = TextAlign.Center;
                            c3.TextColor = RgbColor.Black;
                            c3.Border.Bottom.Color = RgbColor.Black;
                            c3.Border.Bottom.Width = 1;
                            c3.Border.Bottom.LineStyle = LineStyle.Solid;
                            c3.Border.Right.Color = RgbColor.Black;
                            c3.Border.Right.Width = 0;
                            c3.Border.Right.LineStyle = LineStyle.Solid;
                            Cell2 c11 = rw6.Cells.Add("Source", this.m_UserBFontName, 10);
                            c11.Align = TextAlign.Center;
                            c11.TextColor = RgbColor.Black;
                            c11.Border.Bottom.Color = RgbColor.Black;
                            c11.Border.Bottom.Width = 1;
                            c11.Border.Bottom.LineStyle = LineStyle.Solid;
                            c11.Border.Right.Color = RgbColor.Black;
                            c11.Border.Right.Width = 0;
                            c11.Border.Right.LineStyle = LineStyle.Solid;
                            Cell2 c2 = rw6.Cells.Add("Duration", this.m_UserBFontName, 10);
                            c2.Align = TextAlign.Center;
                            c2.TextColor = RgbColor.Black;
                            c2.Border.Bottom.Color = RgbColor.Black;
                            c2.Border.Bottom.Width = 1;
                            c2.Border.Bottom.LineStyle = LineStyle.Solid;
                            c2.Border.Right.Color = RgbColor.Black;
                            c2.Border.Right.Width = 0;
                            c2.Border.Right.LineStyle = LineStyle.Solid;
                            Cell2 c10 = rw6.Cells.Add("ID", this.m_UserBFontName, 10);
                            c10.Align = TextAlign.Center;
                            c10.TextColor = RgbColor.Black;
                            c10.Border.Bottom.Color = RgbColor.Black;
                            c10.Border.Bottom.Width = 1;
                            c10.Border.Bottom.LineStyle = LineStyle.Solid;
                            Row2 rwp2 = this.tblInner2.Rows.Add(8);
                            rwp2 = this.tblInner2.Rows.Add(8);
                        }

                        // sTitle stays null when the times element has no title attribute, and the
                        // cell below is then given null text.
                        String sTitle = null;
                        foreach (XmlNode myAtt in myAttributes)
                        {
                            if (myAtt.Name.ToLower() == "title") { sTitle = myAtt.Value.ToString(); }
                        }

                        // Only the title attribute is read. The first of the two 8-point rows
                        // stays blank as a spacer.
                        Row2 rwp = this.tblInner2.Rows.Add(8);
                        // rwp ends up as the second of the two rows, and only that row gets a
                        // cell.
                        rwp = this.tblInner2.Rows.Add(8);
                        Cell2 cp = rwp.Cells.Add(sTitle, m_UserFontName, 11, RgbColor.Black, RgbColor.White, 4);
                        cp.Border.Color = RgbColor.White;
                        cp.Align = TextAlign.Left;
                    }

                    // A time element adds one total line to the table and repeats it on this
                    // presentation's cover page at coverSheetPageYPos.
                    if (xnod.Name.ToLower() == "time")
                    {

                        if (tblInner != null && tblInner2 != null && rowScene != null && rowScene.Cells.Count > 0)
                        {
                            if (seneDesignation == null || seneDesignation == string.Empty)
                            {
                                if (firstSeneDesignation != null && firstSeneDesignation != string.Empty
                                    && lastSeneDesignation != null && lastSeneDesignation != string.Empty)
                                {
                                    rowScene.Cells[0].Text = firstSeneDesignation + "-" + lastSeneDesignation;
                                    seneDesignation = rowScene.Cells[0].Text;
                                }
                                else if (firstSeneDesignation != null && firstSeneDesignation != string.Empty)
                                {
                                    rowScene.Cells[0].Text = firstSeneDesignation;
                                    seneDesignation = rowScene.Cells[0].Text;
                                }
                                else if (lastSeneDesignation != null && lastSeneDesignation != string.Empty)
                                {
                                    rowScene.Cells[0].Text = lastSeneDesignation;
                                    seneDesignation = rowScene.Cells[0].Text;
                                }
                            }
                        }

                        prLines++;
                        // prLines is shared by all element types. After 41 exhibit elements it is
                        // 41, so a time element raises it to 42 and breaks at once, because 42 is
                        // at least 40.
                        if (prLines >= 40 && tblInner != null && tblInner2 != null)
                        {
                            // This is the same page break as for scenes, with a limit of 40.
                            prPageNo++;
                            prLines = 0;
                            // This break does not touch coverSheetPageYPos, so the totals go on
                            // down the cover from where the previous time element left off.
                            Row2 rwMain = tblInner.Rows.Add(600);
                            Cell2 celMain = rwMain.Cells.Add((PageElement)tblInner2, 2);
                            celMain.Align = TextAlign.Center;
                            this.page.Elements.Add(tblInner);

                            this.page = new Page();
                            document.Pages.Add(this.page);

                            Path pth = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                            this.page.Elements.Add(pth);

                            Rectangle rc = new Rectangle(-5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                            rc.CornerRadius = 20F;

                            Rectangle rc1 = new Rectangle(-5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                            rc1.CornerRadius = 25F;

                            this.page.Elements.Add(rc);
                            this.page.Elements.Add(rc1);

                            if (m_printColorKey.ToLower() != "no")
                            {
                               
                            }

                            this.tblInner = new Table2(0, -10, 550, 700);
                            this.tblInner.Border.Color = RgbColor.White;
                            this.tblInner.CellDefault.Align = TextAlign.Center;
                            this.tblInner.CellDefault.Border.LineStyle = LineStyle.None;
                            this.tblInner.CellDefault.Border.Width = 0;
                            this.tblInner.Border.Right.LineStyle = LineStyle.None;
                            this.tblInner.Border.Left.LineStyle = LineStyle.None;
                            this.tblInner.Border.Top.LineStyle = LineStyle.None;
                            this.tblInner.Border.Bottom.LineStyle = LineStyle.None;
                            Column2 clm4 = this.tblInner.Columns.Add(530);
                            clm4.CellDefault.Align = TextAlign.Center;
                            this.tblInner.Columns.Add(1);
                            Row2 row7 = this.tblInner.Rows.Add(30, m_UserBFontName, 6);
                            String pubTitle = string.Empty;
                            if (presentationMediaId != null && presentationMediaId != string.Empty)
                            {
                                pubTitle += presentationMediaId;
                                if (presentationName != null && presentationName != string.Empty)
                                {
                                    pubTitle += "-" + presentationName;
                                }
                            }
                            else if (presentationName != null && presentationName != string.Empty)
                            {
                                pubTitle += presentationName;
                            }


                            Cell2 c77 = row7.Cells.Add(pubTitle);
                            float fsID = getFontSize(pubTitle, m_UserBFontName.Name, 9, 530);
                            c77.FontSize = fsID;
                            c77.Align = TextAlign.Center;
                            c77.Border.Right.LineStyle = LineStyle.None;
                            c77.Border.Left.LineStyle = LineStyle.None;
                            c77.Border.Top.LineStyle = LineStyle.None;
                            c77.Border.Bottom.LineStyle = LineStyle.None;
                            c77.VAlign = VAlign.Center;
                            c77.TextColor = RgbColor.White;
                            Cell2 c78 = row7.Cells.Add("");
                            c78.Align = TextAlign.Right;
                            c78.Border.Left.LineStyle = LineStyle.None;
                            c78.Border.Right.LineStyle = LineStyle.None;
                            c78.Border.Top.LineStyle = LineStyle.None;
                            c78.Border.Bottom.LineStyle = LineStyle.None;
                            c78.Font = Font.Helvetica;
                            c78.FontSize = 9;
                            c78.VAlign = VAlign.Center;
                            c78.TextColor = RgbColor.White;

                            this.tblInner2 = new Table2(15, 0, 573, 650);
                            this.tblInner2.CellDefault.Padding.Value = 0;
                            this.tblInner2.CellSpacing = 0;
                            this.tblInner2.CellDefault.Border.LineStyle = LineStyle.None;
                            this.tblInner2.CellDefault.Border.Width = 0;
                            this.tblInner2.Border.LineStyle = LineStyle.None;
                            this.tblInner2.Border.Left.LineStyle = LineStyle.None;
                            this.tblInner2.Border.Right.LineStyle = LineStyle.None;
                            this.tblInner2.Border.Top.LineStyle = LineStyle.None;
                            this.tblInner2.Border.Bottom.LineStyle = LineStyle.None;
                            Column2 clm3 = this.tblInner2.Columns.Add(65);
                            clm3.CellDefault.Align = TextAlign.Center;
                            Column2 clm2 = this.tblInner2.Columns.Add(335);
                            clm2.CellDefault.Align = TextAlign.Left;
                            Column2 clm2Time = this.tblInner2.Columns.Add(60);
                            clm2Time.CellDefault.Align = TextAlign.Right;
                            Column2 clm9 = this.tblInner2.Columns.Add(63);
                            clm9.CellDefault.Align = TextAlign.Left;
                            Row2 rw6 = this.tblInner2.Rows.Add(10);
                            Cell2 c3 = rw6.Cells.Add("Page/Line", this.m_UserBFontName, 10);
                            c3.Align = TextAlign.Center;
                            c3.TextColor = RgbColor.Black;
                            c3.Border.Bottom.Color = RgbColor.Black;
                            c3.Border.Bottom.Width = 1;
                            c3.Border.Bottom.LineStyle = LineStyle.Solid;
                            c3.Border.Right.Color = RgbColor.Black;
                            c3.Border.Right.Width = 0;
                            c3.Border.Right.LineStyle = LineStyle.Solid;
                            Cell2 c11 = rw6.Cells.Add("Source", this.m_UserBFontName, 10);
                            c11.Align = TextAlign.Center;
                            c11.TextColor = RgbColor.Black;
                            c11.Border.Bottom.Color = RgbColor.Black;
                            c11.Border.Bottom.Width = 1;
                            c11.Border.Bottom.LineStyle = LineStyle.Solid;
                            c11.Border.Right.Color = RgbColor.Black;
                            c11.Border.Right.Width = 0;
                            c11.Border.Right.LineStyle = LineStyle.Solid;
                            Cell2 c2 = rw6.Cells.Add("Duration", this.m_UserBFontName, 10);
                            c2.Align = TextAlign.Center;
                            c2.TextColor = RgbColor.Black;
                            c2.Border.Bottom.Color = RgbColor.Black;
                            c2.Border.Bottom.Width = 1;
                            c2.Border.Bottom.LineStyle = LineStyle.Solid;
                            c2.Border.Right.Color = RgbColor.Black;
                            c2.Border.Right.Width = 0;
                            c2.Border.Right.LineStyle = LineStyle.Solid;
                            Cell2 c10 = rw6.Cells.Add("ID", this.m_UserBFontName, 10);
                            c10.Align = TextAlign.Center;
                            c10.TextColor = RgbColor.Black;
                            c10.Border.Bottom.Color = RgbColor.Black;
                            c10.Border.Bottom.Width = 1;
                            c10.Border.Bottom.LineStyle = LineStyle.Solid;
                            Row2 rwp2 = this.tblInner2.Rows.Add(8);
                            rwp2 = this.tblInner2.Rows.Add(8);
                        }

                        // sHlt starts empty, so the filter below stays well formed when there is
                        // no highlighter attribute. sLabel also starts empty, so a time element
                        // without a label attribute prints an empty label.
                        String sLabel = string.Empty;
                        // sDuration stays null without a duration attribute. String concatenation
                        // treats null as empty, so a label Subtotal with no duration prints as
                        // "Subtotal = ".
                        String sDuration = null;
                        String sHlt = "";
                        foreach (XmlNode myAtt in myAttributes)
                        {
                            if (myAtt.Name.ToLower() == "label") { sLabel = myAtt.Value.ToString(); }
                            else if (myAtt.Name.ToLower() == "duration") { sDuration = myAtt.Value.ToString(); }
                            else if (myAtt.Name.ToLower() == "highlighter") { sHlt = myAtt.Value.ToString(); }
                        }


                        // Each time element writes a single 8-point row, and its text spans all
                        // four columns.
                        Row2 rwp = this.tblInner2.Rows.Add(8);

                        // The colour is reset to black first, so no match keeps black, and white
                        // is turned to black as for scenes.
                        rgbColorPR = RgbColor.Black;
                        // IDs are stored as "H" plus the number, and this filter uses a lowercase
                        // "h". It still matches while tblHighLights.CaseSensitive is false, which
                        // is the ADO.NET default. Unlike the scene lookup, the value is not
                        // trimmed, so " 3" does not find H3. With duplicate highlighter numbers
                        // the last matching row sets the colour here, and Used is never set by a
                        // time element.
                        foreach (DataRow dr in tblHighLights.Select("ID='h" + sHlt.Replace("'", "''") + "'"))
                        {
                            rgbColorPR = getCeteColor(dr["Color"].ToString());
                            if (rgbColorPR == RgbColor.White)
                            {
                                rgbColorPR = RgbColor.Black;
                            }
                        }

                        Cell2 cp = null;
                        // Labels that start with "total", in any case, are bold here and on the
                        // cover page.
                        if (sLabel.ToLower().StartsWith("total"))
                        {
                            // Label Subtotal with duration 00:05:00 prints "Subtotal = 00:05:00"
                            // across all four columns at 11 points. Subtotal does not start with
                            // total, so it takes the regular font in the branch below.
                            cp = rwp.Cells.Add(sLabel + " = " + sDuration, m_UserBFontName, 11, rgbColorPR, RgbColor.White, 4);
                        }
                        else
                        {
                            cp = rwp.Cells.Add(sLabel + " = " + sDuration, m_UserFontName, 11, rgbColorPR, RgbColor.White, 4);
                        }
                        cp.Border.Color = RgbColor.White;
                        cp.Align = TextAlign.Left;

                        // Each call writes to the page at coverSheetPageIndex, which is this
                        // presentation's cover page, not the table page. A total draws a black
                        // rule at the current y, then its label 15 below, and moves y on by 10.
                        // Any other line moves y by 10, draws its label 5 lower, then moves
                        // another 10 and draws a gray rule there. For example, starting at y 70, a
                        // subtotal puts its label at 85 and its rule at 90. A total after it draws
                        // its black rule at 90, over that gray rule, and its label at 105, leaving
                        // y at 100.
                        if (sLabel.ToLower().StartsWith("total"))
                        {
                            document.Pages[coverSheetPageIndex].Elements.Add(
                                new Label("_____________________________________________________________________", 0, coverSheetPageYPos, 500, 12, m_UserBFontName, 11, TextAlign.Center, RgbColor.Black));
                            coverSheetPageYPos += 10;
                            // On the cover the label and the duration are joined by two tab
                            // characters rather than an equals sign.
                            document.Pages[coverSheetPageIndex].Elements.Add
                                (new Label(sLabel + "\t\t" + sDuration, 0, coverSheetPageYPos + 5, 500, 12, m_UserBFontName, 11, TextAlign.Center, rgbColorPR));
                        }
                        else
                        {
                            coverSheetPageYPos += 10;
                            document.Pages[coverSheetPageIndex].Elements.Add
                                (new Label(sLabel + "\t\t" + sDuration, 0, coverSheetPageYPos + 5, 500, 12, m_UserBFontName, 11, TextAlign.Center, rgbColorPR));
                            coverSheetPageYPos += 10;
                            document.Pages[coverSheetPageIndex].Elements.Add
                                (new Label("____________________________________________________________________", 0, coverSheetPageYPos, 500, 12, m_UserFontName, 11, TextAlign.Center, RgbColor.Gray));

                        }

                    }

                    // An exhibits element writes its title in bold after a blank 8-point spacer
                    // row.
                    if (xnod.Name.ToLower() == "exhibits")
                    {

                        if (tblInner != null && tblInner2 != null && rowScene != null && rowScene.Cells.Count > 0)
                        {
                            if (seneDesignation == null || seneDesignation == string.Empty)
                            {
                                if (firstSeneDesignation != null && firstSeneDesignation != string.Empty
                                    && lastSeneDesignation != null && lastSeneDesignation != string.Empty)
                                {
                                    rowScene.Cells[0].Text = firstSeneDesignation + "-" + lastSeneDesignation;
                                    seneDesignation = rowScene.Cells[0].Text;
                                }
                                else if (firstSeneDesignation != null && firstSeneDesignation != string.Empty)
                                {
                                    rowScene.Cells[0].Text = firstSeneDesignation;
                                    seneDesignation = rowScene.Cells[0].Text;
                                }
                                else if (lastSeneDesignation != null && lastSeneDesignation != string.Empty)
                                {
                                    rowScene.Cells[0].Text = lastSeneDesignation;
                                    seneDesignation = rowScene.Cells[0].Text;
                                }
                            }
                        }


                        prLines++;
                        // The limit of 43 is shared with exhibit elements. A times or time element
                        // at 40 or more would already have broken the page.
                        if (prLines >= 43 && tblInner != null && tblInner2 != null)
                        {

                            // This is the same page break as for scenes, with a limit of 43.
                            prPageNo++;
                            prLines = 0;
                            // Closing the table places every row written since the last break,
                            // including scenes, times and totals, on the page that was current.
                            Row2 rwMain = tblInner.Rows.Add(600);
                            Cell2 celMain = rwMain.Cells.Add((PageElement)tblInner2, 2);
                            celMain.Align = TextAlign.Center;
                            this.page.Elements.Add(tblInner);

                            this.page = new Page();
                            document.Pages.Add(this.page);

                            Path pth = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                            this.page.Elements.Add(pth);

                            Rectangle rc = new Rectangle(-5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                            rc.CornerRadius = 20F;

                            Rectangle rc1 = new Rectangle(-5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                            rc1.CornerRadius = 25F;

                            this.page.Elements.Add(rc);
                            this.page.Elements.Add(rc1);

                            if (m_printColorKey.ToLower() != "no")
                            {
                              
                            }

                            this.tblInner = new Table2(0, -10, 550, 700);
                            this.tblInner.Border.Color = RgbColor.White;
                            this.tblInner.CellDefault.Align = TextAlign.Center;
                            this.tblInner.CellDefault.Border.LineStyle = LineStyle.None;
                            this.tblInner.CellDefault.Border.Width = 0;
                            this.tblInner.Border.Right.LineStyle = LineStyle.None;
                            this.tblInner.Border.Left.LineStyle = LineStyle.None;
                            this.tblInner.Border.Top.LineStyle = LineStyle.None;
                            this.tblInner.Border.Bottom.LineStyle = LineStyle.None;
                            Column2 clm4 = this.tblInner.Columns.Add(530);
                            clm4.CellDefault.Align = TextAlign.Center;
                            this.tblInner.Columns.Add(1);
                            Row2 row7 = this.tblInner.Rows.Add(30, m_UserBFontName, 6);
                            String pubTitle = string.Empty;
                            if (presentationMediaId != null && presentationMediaId != string.Empty)
                            {
                                pubTitle += presentationMediaId;
                                if (presentationName != null && presentationName != string.Empty)
                                {
                                    pubTitle += "-" + presentationName;
                                }
                            }
                            else if (presentationName != null && presentationName != string.Empty)
                            {
                                pubTitle += presentationName;
                            }

                            Cell2 c77 = row7.Cells.Add(pubTitle);
                            float fsID = getFontSize(pubTitle, m_UserBFontName.Name, 9, 530);
                            c77.FontSize = fsID;
                            c77.Align = TextAlign.Center;
                            c77.Border.Right.LineStyle = LineStyle.None;
                            c77.Border.Left.LineStyle = LineStyle.None;
                            c77.Border.Top.LineStyle = LineStyle.None;
                            c77.Border.Bottom.LineStyle = LineStyle.None;
                            c77.VAlign = VAlign.Center;
                            c77.TextColor = RgbColor.White;
                            Cell2 c78 = row7.Cells.Add("");
                            c78.Align = TextAlign.Right;
                            c78.Border.Left.LineStyle = LineStyle.None;
                            c78.Border.Right.LineStyle = LineStyle.None;
                            c78.Border.Top.LineStyle = LineStyle.None;
                            c78.Border.Bottom.LineStyle = LineStyle.None;
                            c78.Font = Font.Helvetica;
                            c78.FontSize = 9;
                            c78.VAlign = VAlign.Center;
                            c78.TextColor = RgbColor.White;

                            this.tblInner2 = new Table2(15, 0, 573, 650);
                            this.tblInner2.CellDefault.Padding.Value = 0;
                            this.tblInner2.CellSpacing = 0;
                            this.tblInner2.CellDefault.Border.LineStyle = LineStyle.None;
                            this.tblInner2.CellDefault.Border.Width = 0;
                            this.tblInner2.Border.LineStyle = LineStyle.None;
                            this.tblInner2.Border.Left.LineStyle = LineStyle.None;
                            this.tblInner2.Border.Right.LineStyle = LineStyle.None;
                            this.tblInner2.Border.Top.LineStyle = LineStyle.None;
                            this.tblInner2.Border.Bottom.LineStyle = LineStyle.None;
                            Column2 clm3 = this.tblInner2.Columns.Add(65);
                            clm3.CellDefault.Align = TextAlign.Center;
                            Column2 clm2 = this.tblInner2.Columns.Add(335);
                            clm2.CellDefault.Align = TextAlign.Left;
                            Column2 clm2Time = this.tblInner2.Columns.Add(60);
                            clm2Time.CellDefault.Align = TextAlign.Right;
                            Column2 clm9 = this.tblInner2.Columns.Add(63);
                            clm9.CellDefault.Align = TextAlign.Left;
                            Row2 rw6 = this.tblInner2.Rows.Add(10);
                            Cell2 c3 = rw6.Cells.Add("Page/Line", this.m_UserBFontName, 10);
                            c3.Align = TextAlign.Center;
                            c3.TextColor = RgbColor.Black;
                            c3.Border.Bottom.Color = RgbColor.Black;
                            c3.Border.Bottom.Width = 1;
                            c3.Border.Bottom.LineStyle = LineStyle.Solid;
                            c3.Border.Right.Color = RgbColor.Black;
                            c3.Border.Right.Width = 0;
                            c3.Border.Right.LineStyle = LineStyle.Solid;
                            Cell2 c11 = rw6.Cells.Add("Source", this.m_UserBFontName, 10);
                            c11.Align = TextAlign.Center;
                            c11.TextColor = RgbColor.Black;
                            c11.Border.Bottom.Color = RgbColor.Black;
                            c11.Border.Bottom.Width = 1;
                            c11.Border.Bottom.LineStyle = LineStyle.Solid;
                            c11.Border.Right.Color = RgbColor.Black;
                            c11.Border.Right.Width = 0;
                            c11.Border.Right.LineStyle = LineStyle.Solid;
                            Cell2 c2 = rw6.Cells.Add("Duration", this.m_UserBFontName, 10);
                            c2.Align = TextAlign.Center;
                            c2.TextColor = RgbColor.Black;
                            c2.Border.Bottom.Color = RgbColor.Black;
                            c2.Border.Bottom.Width = 1;
                            c2.Border.Bottom.LineStyle = LineStyle.Solid;
                            c2.Border.Right.Color = RgbColor.Black;
                            c2.Border.Right.Width = 0;
                            c2.Border.Right.LineStyle = LineStyle.Solid;
                            Cell2 c10 = rw6.Cells.Add("ID", this.m_UserBFontName, 10);
                            c10.Align = TextAlign.Center;
                            c10.TextColor = RgbColor.Black;
                            c10.Border.Bottom.Color = RgbColor.Black;
                            c10.Border.Bottom.Width = 1;
                            c10.Border.Bottom.LineStyle = LineStyle.Solid;
                            Row2 rwp2 = this.tblInner2.Rows.Add(8);
                            rwp2 = this.tblInner2.Rows.Add(8);
                        }

                        // Only the title attribute is read. Without it the bold title cell is
                        // given null text.
                        String sLabel = null;
                        foreach (XmlNode myAtt in myAttributes)
                        {
                            if (myAtt.Name.ToLower() == "title") { sLabel = myAtt.Value.ToString(); }
                        }

                        // The first 8-point row is a spacer. The second holds the title in
                        // 11-point bold across all four columns.
                        Row2 rwp = this.tblInner2.Rows.Add(8);
                        rwp = this.tblInner2.Rows.Add(8);
                        Cell2 cp = rwp.Cells.Add(sLabel, m_UserBFontName, 11, RgbColor.Black, RgbColor.White, 4);
                        cp.Border.Color = RgbColor.White;
                        cp.Align = TextAlign.Left;
                    }

                    // An exhibit element writes one 12-point row holding only its barcode
                    // attribute, spanning all four columns.
                    if (xnod.Name.ToLower() == "exhibit")
                    {
                        if (tblInner != null && tblInner2 != null && rowScene != null && rowScene.Cells.Count > 0)
                        {
                            if (seneDesignation == null || seneDesignation == string.Empty)
                            {
                                if (firstSeneDesignation != null && firstSeneDesignation != string.Empty
                                    && lastSeneDesignation != null && lastSeneDesignation != string.Empty)
                                {
                                    rowScene.Cells[0].Text = firstSeneDesignation + "-" + lastSeneDesignation;
                                    seneDesignation = rowScene.Cells[0].Text;
                                }
                                else if (firstSeneDesignation != null && firstSeneDesignation != string.Empty)
                                {
                                    rowScene.Cells[0].Text = firstSeneDesignation;
                                    seneDesignation = rowScene.Cells[0].Text;
                                }
                                else if (lastSeneDesignation != null && lastSeneDesignation != string.Empty)
                                {
                                    rowScene.Cells[0].Text = lastSeneDesignation;
                                    seneDesignation = rowScene.Cells[0].Text;
                                }
                            }
                        }

                        prLines++;
                        if (prLines >= 43 && tblInner != null && tblInner2 != null)
                        {

                            // This is the same page break as for scenes, with a limit of 43.
                            prPageNo++;
                            prLines = 0;
                            Row2 rwMain = tblInner.Rows.Add(600);
                            Cell2 celMain = rwMain.Cells.Add((PageElement)tblInner2, 2);
                            celMain.Align = TextAlign.Center;
                            this.page.Elements.Add(tblInner);

                            this.page = new Page();
                            document.Pages.Add(this.page);

                            Path pth = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                            this.page.Elements.Add(pth);

                            Rectangle rc = new Rectangle(-5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                            rc.CornerRadius = 20F;

                            Rectangle rc1 = new Rectangle(-5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                            rc1.CornerRadius = 25F;

                            this.page.Elements.Add(rc);
                            this.page.Elements.Add(rc1);

                            if (m_printColorKey.ToLower() != "no")
                            {
                                
                            }

                            this.tblInner = new Table2(0, -10, 550, 700);
                            this.tblInner.Border.Color = RgbColor.White;
                            this.tblInner.CellDefault.Align = TextAlign.Center;
                            this.tblInner.CellDefault.Border.LineStyle = LineStyle.None;
                            this.tblInner.CellDefault.Border.Width = 0;
                            this.tblInner.Border.Right.LineStyle = LineStyle.None;
                            this.tblInner.Border.Left.LineStyle = LineStyle.None;
                            this.tblInner.Border.Top.LineStyle = LineStyle.None;
                            this.tblInner.Border.Bottom.LineStyle = LineStyle.None;
                            Column2 clm4 = this.tblInner.Columns.Add(530);
                            clm4.CellDefault.Align = TextAlign.Center;
                            this.tblInner.Columns.Add(1);
                            Row2 row7 = this.tblInner.Rows.Add(30, m_UserBFontName, 6);
                            String pubTitle = string.Empty;
                            if (presentationMediaId != null && presentationMediaId != string.Empty)
                            {
                                pubTitle += presentationMediaId;
                                if (presentationName != null && presentationName != string.Empty)
                                {
                                    pubTitle += "-" + presentationName;
                                }
                            }
                            else if (presentationName != null && presentationName != string.Empty)
                            {
                                pubTitle += presentationName;
                            }

                            Cell2 c77 = row7.Cells.Add(pubTitle);
                            float fsID = getFontSize(pubTitle, m_UserBFontName.Name, 9, 530);
                            c77.FontSize = fsID;
                            c77.Align = TextAlign.Center;
                            c77.Border.Right.LineStyle = LineStyle.None;
                            c77.Border.Left.LineStyle = LineStyle.None;
                            c77.Border.Top.LineStyle = LineStyle.None;
                            c77.Border.Bottom.LineStyle = LineStyle.None;
                            c77.VAlign = VAlign.Center;
                            c77.TextColor = RgbColor.White;
                            Cell2 c78 = row7.Cells.Add("");
                            c78.Align = TextAlign.Right;
                            c78.Border.Left.LineStyle = LineStyle.None;
                            c78.Border.Right.LineStyle = LineStyle.None;
                            c78.Border.Top.LineStyle = LineStyle.None;
                            c78.Border.Bottom.LineStyle = LineStyle.None;
                            c78.Font = Font.Helvetica;
                            c78.FontSize = 9;
                            c78.VAlign = VAlign.Center;
                            c78.TextColor = RgbColor.White;

                            this.tblInner2 = new Table2(15, 0, 573, 650);
                            this.tblInner2.CellDefault.Padding.Value = 0;
                            this.tblInner2.CellSpacing = 0;
                            this.tblInner2.CellDefault.Border.LineStyle = LineStyle.None;
                            this.tblInner2.CellDefault.Border.Width = 0;
                            this.tblInner2.Border.LineStyle = LineStyle.None;
                            this.tblInner2.Border.Left.LineStyle = LineStyle.None;
                            this.tblInner2.Border.Right.LineStyle = LineStyle.None;
                            this.tblInner2.Border.Top.LineStyle = LineStyle.None;
                            this.tblInner2.Border.Bottom.LineStyle = LineStyle.None;
                            Column2 clm3 = this.tblInner2.Columns.Add(65);
                            clm3.CellDefault.Align = TextAlign.Center;
                            Column2 clm2 = this.tblInner2.Columns.Add(335);
                            clm2.CellDefault.Align = TextAlign.Left;
                            Column2 clm2Time = this.tblInner2.Columns.Add(60);
                            clm2Time.CellDefault.Align = TextAlign.Center;
                            Column2 clm9 = this.tblInner2.Columns.Add(63);
                            clm9.CellDefault.Align = TextAlign.Center;
                            Row2 rw6 = this.tblInner2.Rows.Add(10);
                            Cell2 c3 = rw6.Cells.Add("Page/Line", this.m_UserBFontName, 10);
                            c3.Align = TextAlign.Center;
                            c3.TextColor = RgbColor.Black;
                            c3.Border.Bottom.Color = RgbColor.Black;
                            c3.Border.Bottom.Width = 1;
                            c3.Border.Bottom.LineStyle = LineStyle.Solid;
                            c3.Border.Right.Color = RgbColor.Black;
                            c3.Border.Right.Width = 0;
                            c3.Border.Right.LineStyle = LineStyle.Solid;
                            Cell2 c11 = rw6.Cells.Add("Source", this.m_UserBFontName, 10);
                            c11.Align = TextAlign.Center;
                            c11.TextColor = RgbColor.Black;
                            c11.Border.Bottom.Color = RgbColor.Black;
                            c11.Border.Bottom.Width = 1;
                            c11.Border.Bottom.LineStyle = LineStyle.Solid;
                            c11.Border.Right.Color = RgbColor.Black;
                            c11.Border.Right.Width = 0;
                            c11.Border.Right.LineStyle = LineStyle.Solid;
                            Cell2 c2 = rw6.Cells.Add("Duration", this.m_UserBFontName, 10);
                            c2.Align = TextAlign.Center;
                            c2.TextColor = RgbColor.Black;
                            c2.Border.Bottom.Color = RgbColor.Black;
                            c2.Border.Bottom.Width = 1;
                            c2.Border.Bottom.LineStyle = LineStyle.Solid;
                            c2.Border.Right.Color = RgbColor.Black;
                            c2.Border.Right.Width = 0;
                            c2.Border.Right.LineStyle = LineStyle.Solid;
                            Cell2 c10 = rw6.Cells.Add("ID", this.m_UserBFontName, 10);
                            c10.Align = TextAlign.Center;
                            c10.TextColor = RgbColor.Black;
                            c10.Border.Bottom.Color = RgbColor.Black;
                            c10.Border.Bottom.Width = 1;
                            c10.Border.Bottom.LineStyle = LineStyle.Solid;
                            Row2 rwp2 = this.tblInner2.Rows.Add(8);
                            rwp2 = this.tblInner2.Rows.Add(8);
                        }

                        // Only the barcode attribute is read from an exhibit. Any other attribute,
                        // such as a title, is ignored.
                        String sLabel = null;
                        foreach (XmlNode myAtt in myAttributes)
                        {
                            if (myAtt.Name.ToLower() == "barcode") { sLabel = myAtt.Value.ToString(); }
                        }



                        // The row is 12 points high, taller than the 8-point rows used for titles
                        // and totals. Its text is 11 points.
                        Row2 rwp = this.tblInner2.Rows.Add(12);
                        Cell2 cp = rwp.Cells.Add(sLabel, m_UserFontName, 11, RgbColor.Black, RgbColor.White, 4);
                        cp.Border.Color = RgbColor.White;
                        cp.Align = TextAlign.Left;


                    }

                    // Children are visited in document order after this element's own handling,
                    // and intLevel grows by one per level.
                    if (xnod.HasChildNodes)
                    {
                        // The next sibling is read only after the recursive call returns, so each
                        // child's whole subtree is handled before its sibling.
                        myNode = xnod.FirstChild;
                        while (myNode != null)
                        {
                            createCurvedPresentationRunSummary(myNode, intLevel + 1, document);
                            myNode = myNode.NextSibling;
                        }
                    }

                }
            }
        }
        #endregion
    }
}
