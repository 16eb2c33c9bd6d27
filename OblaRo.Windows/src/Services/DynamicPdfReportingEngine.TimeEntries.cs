/*
 * Builds one row per time-entry XML node in a paged PDF report, and mirrors each entry as a label
 * on a cover-sheet page. addTime works on state shared across calls: the current page, the outer
 * table tblInner, the inner table tblInner2 nested in it, the scene row, the line and page
 * counters, and the cover sheet's running Y position. Each call may fill the scene designation
 * cell and may close the page once the line counter reaches 38. It then appends the entry's "label
 * = duration" row, colored from the highlight table. GetLightColor raises a color's luminance
 * through an RGB→HSL→RGB round trip, using ColorCalc for each channel.
 */
using System;
using OblaRo.Services;
using ceTe.DynamicPDF;
using ceTe.DynamicPDF.PageElements;

namespace OblaRo.Windows.Services
{
    public partial class DynamicPdfReportingEngine : ServiceBase, ILegacyPdfReportingEngine
    {
        private partial class DynamicPdfReport
        {
            /// <summary>
            /// timeNode must carry a label attribute, since displayLabel stays null otherwise and
            /// the ToLower calls below throw. tblInner2 must also exist by the time the entry row
            /// is added.
            /// </summary>
            private void addTime(Document document, System.Xml.XmlNode timeNode)
            {
                System.Xml.XmlNamedNodeMap attributes = timeNode.Attributes;

                // The guards make sure both tables and a scene row with at least one cell exist
                // before cell 0 is written.
                if (this.tblInner != null && this.tblInner2 != null && this.rowScene != null && this.rowScene.Cells.Count > 0)
                {
                    // The scene text is set only while seneDesignation is empty, and it is stored
                    // back into seneDesignation. Later calls for the same scene leave the cell
                    // alone. For example, first "12" and last "15" give "12-15", and first "12"
                    // alone gives "12".
                    if (this.seneDesignation == null || this.seneDesignation == string.Empty)
                    {
                        if (this.firstSeneDesignation != null && this.firstSeneDesignation != string.Empty &&
                            this.lastSeneDesignation != null && this.lastSeneDesignation != string.Empty)
                        {
                            this.rowScene.Cells[0].Text = this.firstSeneDesignation + "-" + this.lastSeneDesignation;
                            this.seneDesignation = this.rowScene.Cells[0].Text;
                        }
                        else if (this.firstSeneDesignation != null && this.firstSeneDesignation != string.Empty)
                        {
                            this.rowScene.Cells[0].Text = this.firstSeneDesignation;
                            this.seneDesignation = this.rowScene.Cells[0].Text;
                        }
                        else if (this.lastSeneDesignation != null && this.lastSeneDesignation != string.Empty)
                        {
                            this.rowScene.Cells[0].Text = this.lastSeneDesignation;
                            this.seneDesignation = this.rowScene.Cells[0].Text;
                        }
                    }
                }

                // Every entry is counted, including the one that triggers a page break, because
                // the counter is incremented before the check.
                prLines++;

                // The break resets prLines to 0 and increments prPageNo. The entry being processed
                // then becomes the first row of the fresh tblInner2.
                if (prLines >= 38 && this.tblInner != null && this.tblInner2 != null)
                {
                    prPageNo++;
                    prLines = 0;

                    // The finished tblInner2 is nested in a 600-high row of tblInner spanning two
                    // columns, and tblInner is placed on the old page. This must happen before
                    // page is reassigned, or the filled tables would land on the new page or be
                    // lost.
                    var ttbl = tblInner.Rows.Add(600);
                    var c3 = ttbl.Cells.Add(tblInner2, 2);
                    c3.Align = TextAlign.Center;
                    page.Elements.Add(tblInner);

                    // The new page is appended to the document, and all elements below are added
                    // to it.
                    page = new Page();
                    document.Pages.Add(page);

                    ceTe.DynamicPDF.PageElements.Path p1 = new ceTe.DynamicPDF.PageElements.Path(50, 150,
                      RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);

                    page.Elements.Add(p1);

                    // The rounded DimGray rectangle r starts 20 units above the white one, r1. r
                    // is added first, so r1 comes after it in the page's element order.
                    ceTe.DynamicPDF.PageElements.Rectangle r = new ceTe.DynamicPDF.PageElements.Rectangle(-5, -10, 525, 711, RgbColor.Black,
                        RgbColor.DimGray, 1, LineStyle.Solid);
                    r.CornerRadius = 20;

                    ceTe.DynamicPDF.PageElements.Rectangle r1 = new ceTe.DynamicPDF.PageElements.Rectangle(-5, 10, 525, 670, RgbColor.Black,
                        RgbColor.White, 1, LineStyle.Solid);
                    r1.CornerRadius = 25;

                    page.Elements.Add(r);
                    page.Elements.Add(r1);

                    bool print = m_printColorKey.ToLower() == "no" ? true : false;

                    // A fresh outer table with no borders replaces the old one. It has a 530-wide
                    // content column and a 1-wide second column.
                    tblInner = new ceTe.DynamicPDF.PageElements.Table2(0, -15, 550, 700);
                    tblInner.Border.Color = RgbColor.White;
                    tblInner.CellDefault.Align = TextAlign.Center;
                    tblInner.CellDefault.Border.LineStyle = LineStyle.None;
                    tblInner.CellDefault.Border.Width = 0;
                    tblInner.Border.Right.LineStyle = LineStyle.None;
                    tblInner.Border.Left.LineStyle = LineStyle.None;
                    tblInner.Border.Top.LineStyle = LineStyle.None;
                    tblInner.Border.Bottom.LineStyle = LineStyle.None;

                    var tbc = tblInner.Columns.Add(530);
                    tbc.CellDefault.Align = TextAlign.Center;

                    tbc = tblInner.Columns.Add(1);

                    // The header row is 30 high and is built from the presentation fields. For
                    // example, media "M1" with name "Show" gives "M1-Show", a name alone gives
                    // "Show", and neither gives an empty string.
                    var row1 = tblInner.Rows.Add(30, m_UserBFontName, 6);

                    string line1StringTemp = string.Empty;

                    if (presentationMediaId != null && presentationMediaId != string.Empty)
                    {
                        line1StringTemp = line1StringTemp + presentationMediaId;

                        if (presentationName != null && presentationName != string.Empty)
                        {
                            line1StringTemp = line1StringTemp + "-" + presentationName;
                        }
                    }
                    else if (presentationName != null && presentationName != string.Empty)
                    {
                        line1StringTemp = line1StringTemp + presentationName;

                    }

                    var c = row1.Cells.Add(line1StringTemp);

                    // The header text size comes from getFontSize, given the text, the font name,
                    // 9 and the 530 column width.
                    float fsz = getFontSize(line1StringTemp, this.m_UserBFontName.Name, 9.00F, 530);
                    c.FontSize = fsz;
                    c.Align = TextAlign.Center;
                    c.Border.Right.LineStyle = LineStyle.None;
                    c.Border.Left.LineStyle = LineStyle.None;
                    c.Border.Top.LineStyle = LineStyle.None;
                    c.Border.Bottom.LineStyle = LineStyle.None;
                    c.VAlign = VAlign.Center;
                    c.TextColor = RgbColor.White;

                    // The empty right-aligned cell fills the 1-wide second column so the header
                    // row has a cell per column.
                    var c1 = row1.Cells.Add("");
                    c1.Align = TextAlign.Right;
                    c1.Border.Left.LineStyle = LineStyle.None;
                    c1.Border.Right.LineStyle = LineStyle.None;
                    c1.Border.Top.LineStyle = LineStyle.None;
                    c1.Border.Bottom.LineStyle = LineStyle.None;

                    c1.Font = Font.Helvetica;
                    c1.FontSize = 8;
                    c1.VAlign = VAlign.Center;
                    c1.TextColor = RgbColor.White;


                    // The new inner table has no padding, spacing or borders, and three columns of
                    // 90, 370 and 63 units. Its first row holds the column headings, each with a
                    // solid bottom rule.
                    tblInner2 = new ceTe.DynamicPDF.PageElements.Table2(15, -5, 573, 650);
                    tblInner2.CellDefault.Padding.Value = 0;
                    tblInner2.CellSpacing = 0F;
                    tblInner2.CellDefault.Border.LineStyle = LineStyle.None;
                    tblInner2.CellDefault.Border.Width = 0;
                    tblInner2.Border.LineStyle = LineStyle.None;
                    tblInner2.Border.Left.LineStyle = LineStyle.None;
                    tblInner2.Border.Right.LineStyle = LineStyle.None;
                    tblInner2.Border.Top.LineStyle = LineStyle.None;
                    tblInner2.Border.Bottom.LineStyle = LineStyle.None;

                    var cd = tblInner2.Columns.Add(90);
                    cd.CellDefault.Align = TextAlign.Center;

                    cd = tblInner2.Columns.Add(370);
                    cd.CellDefault.Align = TextAlign.Left;

                    cd = tblInner2.Columns.Add(63);
                    cd.CellDefault.Align = TextAlign.Center;

                    var len = tblInner2.Rows.Add(10);
                    var cc = len.Cells.Add("Page/Line", m_UserBFontName, 10);
                    cc.Align = TextAlign.Center;
                    cc.TextColor = RgbColor.Black;
                    cc.Border.Bottom.Color = RgbColor.Black;
                    cc.Border.Bottom.Width = 1;
                    cc.Border.Bottom.LineStyle = LineStyle.Solid;
                    cc.Border.Right.Color = RgbColor.Black;
                    cc.Border.Right.Width = 0;
                    cc.Border.Right.LineStyle = LineStyle.Solid;
                    var cc1 = len.Cells.Add("Source", m_UserBFontName, 10);
                    cc1.Align = TextAlign.Center;
                    cc1.TextColor = RgbColor.Black;
                    cc1.Border.Bottom.Color = RgbColor.Black;
                    cc1.Border.Bottom.Width = 1;
                    cc1.Border.Bottom.LineStyle = LineStyle.Solid;
                    cc1.Border.Right.Color = RgbColor.Black;
                    cc1.Border.Right.Width = 0;
                    cc1.Border.Right.LineStyle = LineStyle.Solid;
                    var cc2 = len.Cells.Add("ID", m_UserBFontName, 10);
                    cc2.Align = TextAlign.Center;
                    cc2.TextColor = RgbColor.Black;
                    cc2.Border.Bottom.Color = RgbColor.Black;
                    cc2.Border.Bottom.Width = 1;
                    cc2.Border.Bottom.LineStyle = LineStyle.Solid;

                    // Two 8-high blank rows separate the headings from the entry rows that follow.
                    var flr = tblInner2.Rows.Add(8);
                    flr = tblInner2.Rows.Add(8);


                }

                // Attribute names are compared after lower-casing, so "Label" and "LABEL" both
                // match. If an attribute repeats, the last one wins. The highlighter defaults to
                // an empty string.
                string displayLabel = null;
                string displayDuration = null;
                string highlighter = "";
                foreach (System.Xml.XmlNode n in attributes)
                {
                    if (n.Name.ToLower() == "label")
                    {
                        displayLabel = n.Value.ToString();
                    }
                    else if (n.Name.ToLower() == "duration")
                    {
                        displayDuration = n.Value.ToString();
                    }
                    else if (n.Name.ToLower() == "highlighter")
                    {
                        highlighter = n.Value.ToString();
                    }
                }

                // Each entry gets one 15-high row in the current inner table.
                var row2 = tblInner2.Rows.Add(15);

                // The color is reset to black for every entry, then replaced by the Color of any
                // highlight row whose ID is "h" plus the highlighter value. For example,
                // highlighter "3" selects ID='h3'. When several rows match, the last one wins, and
                // with no match the text stays black.
                rgbColorPR = RgbColor.Black;

                foreach (System.Data.DataRow hl in tblHighLights.Select("ID='h" + highlighter + "'"))
                {
                    rgbColorPR = getCeteColor(hl["Color"].ToString());

                    // The cell background is white, so a white highlight color is turned into
                    // black to keep the text visible.
                    if (rgbColorPR == RgbColor.White)
                    {
                        rgbColorPR = RgbColor.Black;
                    }
                }

                // Labels starting with "total" (any case) use m_UserBFontName, and all other
                // labels use m_UserFontName.
                Cell2 c2 = null;
                if (displayLabel.ToLower().StartsWith("total"))
                {
                    c2 = row2.Cells.Add(displayLabel + " = " + displayDuration, this.m_UserBFontName, 11, rgbColorPR, RgbColor.White, 4);
                }
                else
                {
                    c2 = row2.Cells.Add(displayLabel + " = " + displayDuration, this.m_UserFontName, 11, rgbColorPR, RgbColor.White, 4);
                }

                c2.Border.Color = RgbColor.White;
                c2.Align = TextAlign.Left;

                // A total gets a rule above it and then its label. Any other entry gets its label
                // and then a gray rule below it. Each step moves coverSheetPageYPos down 10, and
                // labels are drawn 5 below the current position. Tracing from Y=100 for a
                // non-total: Y becomes 110, the label goes at 115, Y becomes 120 and the rule goes
                // at 120. A total draws its rule at 100, then Y becomes 110 and the label goes at
                // 115. coverSheetPageIndex must point at an existing page.
                if (displayLabel.ToLower().StartsWith("total"))
                {
                    document.Pages[coverSheetPageIndex].Elements.Add(new Label("_____________________________________________________________________", 0,
                        coverSheetPageYPos, 500, 12, this.m_UserBFontName, 11,
                        TextAlign.Center, RgbColor.Black));

                    coverSheetPageYPos += 10;

                    document.Pages[coverSheetPageIndex].Elements.Add(new Label(displayLabel + "\t\t" + displayDuration, 0,
                        coverSheetPageYPos + 5, 500, 12, this.m_UserBFontName, 11,
                        TextAlign.Center, rgbColorPR));
                }
                else
                {
                    coverSheetPageYPos += 10;

                    document.Pages[coverSheetPageIndex].Elements.Add(new Label(displayLabel + "\t\t" + displayDuration, 0,
                        coverSheetPageYPos + 5, 500, 12, this.m_UserBFontName, 11,
                        TextAlign.Center, rgbColorPR));

                    coverSheetPageYPos += 10;

                    document.Pages[coverSheetPageIndex].Elements.Add(new Label("____________________________________________________________________", 0,
                        coverSheetPageYPos, 500, 12, this.m_UserFontName, 11,
                        TextAlign.Center, RgbColor.Gray));

                }



            }

            /// <summary>
            /// Get a color based on the input whose luminance is at least the specified minimum.
            /// </summary>
            /// <param name="input">Input color</param>
            /// <param name="minLuminance">Minimum luminance of the output color</param>
            private static RgbColor GetLightColor(RgbColor input, double minLuminance)
            {
                // Calculate the color's original hue, saturation, and luminance

                var (R, G, B) = (input.R / 255d, input.G / 255d, input.B / 255d);
                // The channels, now 0..1, are converted to HSL. Lightness is the mean of the
                // largest and smallest channel, and saturation uses a different denominator on
                // each side of 0.5.
                double cmin = Math.Min(Math.Min(R, G), B);
                double cmax = Math.Max(Math.Max(R, G), B);
                double diff = cmax - cmin;

                double h = 0.0;
                double s = 0.0;

                double l = (cmax + cmin) / 2.0;
                // When diff is 0 the color is a grey, and h and s stay 0.
                if (diff > 0)
                {
                    if (l <= 0.5)
                        s = diff / (cmax + cmin);
                    else
                        s = diff / (2 - cmax - cmin);

                    // The hue is first computed as a fraction of a turn, from whichever channel is
                    // largest. It is then wrapped into 0..1 and scaled to 0..6 at the end of this
                    // block.
                    if (R == cmax)
                        h = ((G - B) / 6f) / diff;
                    else if (G == cmax)
                        h = 1f / 3f + ((B - R) / 6f) / diff;
                    else
                        h = 2f / 3f + ((R - G) / 6f) / diff;

                    if (h < 0)
                        h++;

                    if (h > 1)
                        h--;
                    h *= 6;
                }


                // Force it to be within the bounds of our minimum.
                l = Math.Max(l, minLuminance);


                // Convert the color back to RGB

                byte outputR, outputG, outputB;
                // Because l is only ever raised, the result is never darker than the input. A grey
                // input stays grey at the new lightness: for example, (50,50,50) with minimum 0.5
                // becomes (128,128,128).
                if (s == 0)
                {
                    var greyVal = (byte)Math.Round(l * 255d);
                    outputR = greyVal;
                    outputG = greyVal;
                    outputB = greyVal;
                }
                else
                {
                    double tempS1, tempS2;
                    // Dividing by 6 undoes the scaling above. The standard HSL inverse then
                    // derives two bounds, tempS2 on the high side and tempS1 = 2l - tempS2 on the
                    // low side.
                    double normalH = h / 6.0;

                    if (l < 0.5)
                        tempS2 = l * (1 + s);
                    else
                        tempS2 = l + s - (l * s);

                    tempS1 = 2 * l - tempS2;

                    // The red and blue sample points sit a third of a turn either side of the hue.
                    // Worked example: red (255,0,0) with minimum 0.8 gives s=1 and h=0, then
                    // l=0.8, tempS2=1 and tempS1=0.6. Red samples 1/3 → 1 → 255, green samples 0 →
                    // 0.6 → 153, and blue samples -1/3, wrapped to 2/3 → 0.6 → 153, giving
                    // (255,153,153).
                    double tempR = normalH + (1.0 / 3.0);
                    double tempG = normalH;
                    double tempB = normalH - (1.0 / 3.0);

                    tempR = ColorCalc(tempR, tempS1, tempS2);
                    tempG = ColorCalc(tempG, tempS1, tempS2);
                    tempB = ColorCalc(tempB, tempS1, tempS2);

                    outputR = (byte)Math.Round(tempR * 255d);
                    outputG = (byte)Math.Round(tempG * 255d);
                    outputB = (byte)Math.Round(tempB * 255d);
                }
                return new RgbColor(outputR, outputG, outputB);
            }

            /// <summary>
            /// ColorCalc evaluates one channel at hue position c, with t1 as the low bound and t2
            /// as the high bound. Its inputs are at most one turn outside 0..1, so the single wrap
            /// is enough. The value rises from t1 to t2 over the first sixth, stays at t2 until one
            /// half, and falls back to t1 by two thirds. It is t1 for the rest of the turn.
            /// </summary>
            private static double ColorCalc(double c, double t1, double t2)
            {
                if (c < 0) c += 1;
                if (c > 1) c -= 1;
                if (6.0 * c < 1.0) return t1 + (t2 - t1) * 6.0 * c;
                if (2.0 * c < 1.0) return t2;
                if (3.0 * c < 2.0) return t1 + (t2 - t1) * (2.0 / 3.0 - c) * 6.0;
                return t1;
            }
        }
    }
}
