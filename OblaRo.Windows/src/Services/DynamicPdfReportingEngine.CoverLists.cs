/*
 * Builds the name lists printed on the cover sheets of a DynamicPDF report, and works out the
 * report type and row metrics from the report's XML file. addTranscriptList and addRunList each
 * reload the XML named by XMLFilename and walk it recursively. The walk collects transcript names
 * and dates, or scene source paths, into tblTranscriptList and tblTranscriptLists. The collected
 * names are then drawn as centred labels on the current cover page, and a new styled page is
 * opened when the vertical position reaches 500. The methods share coverSheetPageIndex,
 * coverSheetPageYPos, page, the two tables and the presentation counters, and both the walks and
 * the layout branch on PdfType. PdfType must therefore be set by getReportType before either list
 * is built.
 */
using System;
using System.Data;
using System.Linq;
using ceTe.DynamicPDF;
using ceTe.DynamicPDF.PageElements;
using OblaRo.Reporting;
using OblaRo.Services;
using System.Drawing;
using System.Xml;

namespace OblaRo.Windows.Services
{
    public partial class DynamicPdfReportingEngine : ServiceBase, ILegacyPdfReportingEngine
    {
        #region InnerClasses
        private partial class DynamicPdfReport
        {
            #region InternalMethods

            //DynamicPDF back ground summary and add filename as last page
            private void addTranscriptList(Document document)
            {
                // Both tables are created fresh on every call, so entries from an earlier list
                // never carry over. tblTranscriptList keeps one row per distinct entry for
                // printing, while tblTranscriptLists receives every transcript in document order.
                tblTranscriptList = new DataTable();
                tblTranscriptList.Columns.Add("Name", typeof(string));

                tblTranscriptLists = new DataTable();
                tblTranscriptLists.Columns.Add("Name", typeof(string));

                // Whitespace-only nodes are dropped and the null resolver stops external resources
                // from being fetched while loading. The reader is closed straight after Load, so
                // the file is not held open during layout.
                XmlTextReader reader = new XmlTextReader(XMLFilename);
                reader.WhitespaceHandling = WhitespaceHandling.None;
                reader.XmlResolver = null;
                XmlDocument doc = new XmlDocument();
                doc.Load(reader);
                reader.Close();
                XmlNode rootNode = doc.DocumentElement;
                // A rule of underscores opens the list at the current Y on the current cover page.
                // Y then moves down 15 so that the first name sits below the rule.
                document.Pages[coverSheetPageIndex].Elements.Add(new Label("__________________________________________________________________", 0F, coverSheetPageYPos, 500F, 12F, m_UserBFontName, 11F, TextAlign.Center, RgbColor.Black));
                coverSheetPageYPos += 15;
                // The walk has to run after both tables exist, because it calls Select and NewRow
                // on them. It fills the tables completely before any name is laid out.
                reclusiveTranscriptList(rootNode, 0, page, document);

                // Each printed name adds 15 to Y and is drawn 5 below it. For example, starting at
                // Y 400, the rule goes at 400, Y becomes 415, and names are drawn while Y is 415,
                // 430, 445, 460, 475 and 490. That makes six names before Y reaches 505 and the
                // next row forces a new page.
                foreach (DataRow dr in tblTranscriptList.Rows)
                {
                    // The limit is tested before a row is printed, so the last name on a page can
                    // start at any Y up to 499.
                    if (coverSheetPageYPos < 500)
                    {
                        // A row with an empty name is skipped without moving Y.
                        if (dr["Name"] != null && dr["Name"].ToString() != string.Empty)
                        {
                            document.Pages[coverSheetPageIndex].Elements.Add(new Label(dr["Name"]?.ToString() ?? "", 0F, coverSheetPageYPos + 5, 500F, 12F, m_UserBFontName, 11F, TextAlign.Center, RgbColor.Black));

                            coverSheetPageYPos += 15;
                        }
                    }
                    else
                    {
                        // On a new page Y restarts at 70. The row that triggered the break is
                        // printed on that page below, so it is not lost.
                        coverSheetPageYPos = 70;
                        page = new Page();
                        document.Pages.Add(page);
                        // From here on, every label from this call and from later calls goes to
                        // the newly added last page, because the index now points there.
                        coverSheetPageIndex = (document.Pages.Count - 1);
                        // The path sits at (50, 150) with a blue line of width 3 and a yellow
                        // fill. It is added first, so everything added later is drawn over it.
                        Path arrowPath = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                        document.Pages[coverSheetPageIndex].Elements.Add(arrowPath);

                        //Drawing instruction: background rectangle. 
                        ceTe.DynamicPDF.PageElements.Rectangle recBG = new ceTe.DynamicPDF.PageElements.Rectangle(0, 5, 510, 670, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                        // The grey outer panel spans Y 5 to 675, with corners rounded by 20.
                        recBG.CornerRadius = 20;
                        // The white inner panel spans Y 25 to 655 and is added after the grey one,
                        // so it covers it. That leaves grey bands at the top and bottom, where the
                        // white title and ID text are placed.
                        ceTe.DynamicPDF.PageElements.Rectangle rec = new ceTe.DynamicPDF.PageElements.Rectangle(0, 25, 510, 630, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                        rec.CornerRadius = 25;
                        //Drawing instruction: page label. 
                        Label label = new Label("", 30, 685, 200, 12, m_UserBFontName, 9, RgbColor.White);

                        // The image stays null when there is no URL, and the bare catch turns any
                        // load failure into "no image". A missing or bad image file therefore
                        // never stops the page from being built.
                        ceTe.DynamicPDF.PageElements.Image image = null;
                        if (m_ImageUrl != null && m_ImageUrl != string.Empty)
                        {
                            try
                            {
                                image = new ceTe.DynamicPDF.PageElements.Image(m_ImageUrl, 200, 570);
                            }
                            catch
                            {
                                image = null;
                            }
                        }
                        document.Pages[coverSheetPageIndex].Elements.Add(recBG);
                        document.Pages[coverSheetPageIndex].Elements.Add(rec);
                        document.Pages[coverSheetPageIndex].Elements.Add(label);
                        if (image != null)
                        {
                            // The image is forced to 120 by 60 whatever its own proportions are.
                            image.Height = 60;
                            image.Width = 120;
                            document.Pages[coverSheetPageIndex].Elements.Add(image);
                        }
                        // The title text depends on PdfType. Any type other than the three
                        // transcript formats leaves it empty.
                        string stype = string.Empty;
                        if (PdfType == PDFType.TRANSCRIPT_STANDARD)
                        {
                            stype = "Standard Transcript Report";
                        }
                        else if (PdfType == PDFType.TRANSCRIPT_CONDENSED)
                        {
                            stype = "Condensed Transcript Report";
                        }
                        else if (PdfType == PDFType.TRANSCRIPT_CONDENSED_PROPER_LAYOUT)
                        {
                            stype = "Condensed Proper Layout Transcript Report";
                        }
                        // The ID label carries the "ID:" prefix only when coverID is non-empty;
                        // otherwise an empty label is added.
                        document.Pages[coverSheetPageIndex].Elements.Add(new Label(((coverID == null || coverID == string.Empty) ? "" : "ID:" + coverID), 20, 682, 300, 12, m_UserBFontName, 9, TextAlign.Left, RgbColor.White));
                        document.Pages[coverSheetPageIndex].Elements.Add(new Label(stype, 10, -7, 500, 50, m_UserBFontName, 11, TextAlign.Center, RgbColor.White));
                        // This uses the same empty-name check as the normal branch, so an empty
                        // row still opens the page but prints nothing.
                        if (dr["Name"] != null && dr["Name"].ToString() != string.Empty)
                        {
                            document.Pages[coverSheetPageIndex].Elements.Add(new Label(dr["Name"]?.ToString() ?? "", 0F, coverSheetPageYPos + 5, 500F, 12F, m_UserBFontName, 11F, TextAlign.Center, RgbColor.Black));

                            coverSheetPageYPos += 15;
                        }
                    }
                }
                // A closing rule is drawn at the current Y, and Y then moves down by
                // WORD_WRAP_OVERRUN.
                document.Pages[coverSheetPageIndex].Elements.Add(new Label("__________________________________________________________________", 0F, coverSheetPageYPos, 500F, 12F, m_UserBFontName, 11F, TextAlign.Center, RgbColor.Black));
                coverSheetPageYPos += WORD_WRAP_OVERRUN;
                // If that move carries Y past 500, a fresh styled page is opened for whatever is
                // drawn next. Y restarts at 250 there, not at 70 as in the loop.
                if (coverSheetPageYPos > 500)
                {
                    coverSheetPageYPos = 250;
                    page = new Page();
                    document.Pages.Add(page);
                    coverSheetPageIndex = (document.Pages.Count - 1);
                    Path arrowPath = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                    document.Pages[coverSheetPageIndex].Elements.Add(arrowPath);

                    //Drawing instruction: background rectangle. 
                    ceTe.DynamicPDF.PageElements.Rectangle recBG = new ceTe.DynamicPDF.PageElements.Rectangle(0, 5, 510, 670, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                    recBG.CornerRadius = 20;
                    ceTe.DynamicPDF.PageElements.Rectangle rec = new ceTe.DynamicPDF.PageElements.Rectangle(0, 25, 510, 630, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                    rec.CornerRadius = 25;
                    //Drawing instruction: page label. 
                    Label label = new Label("", 30, 685, 200, 12, m_UserBFontName, 9, RgbColor.White);

                    ceTe.DynamicPDF.PageElements.Image image = null;
                    if (m_ImageUrl != null && m_ImageUrl != string.Empty)
                    {
                        try
                        {
                            image = new ceTe.DynamicPDF.PageElements.Image(m_ImageUrl, 200, 570);
                        }
                        catch
                        {
                            image = null;
                        }
                    }
                    document.Pages[coverSheetPageIndex].Elements.Add(recBG);
                    document.Pages[coverSheetPageIndex].Elements.Add(rec);
                    document.Pages[coverSheetPageIndex].Elements.Add(label);
                    if (image != null)
                    {
                        image.Height = 60;
                        image.Width = 120;
                        document.Pages[coverSheetPageIndex].Elements.Add(image);
                    }
                    string stype = string.Empty;
                    if (PdfType == PDFType.TRANSCRIPT_STANDARD)
                    {
                        stype = "Standard Transcript Report";
                    }
                    else if (PdfType == PDFType.TRANSCRIPT_CONDENSED)
                    {
                        stype = "Condensed Transcript Report";
                    }
                    else if (PdfType == PDFType.TRANSCRIPT_CONDENSED_PROPER_LAYOUT)
                    {
                        stype = "Condensed Proper Layout Transcript Report";
                    }
                    document.Pages[coverSheetPageIndex].Elements.Add(new Label(((coverID == null || coverID == string.Empty) ? "" : "ID:" + coverID), 20, 682, 300, 12, m_UserBFontName, 9, TextAlign.Left, RgbColor.White));
                    document.Pages[coverSheetPageIndex].Elements.Add(new Label(stype, 10, -7, 500, 50, m_UserBFontName, 11, TextAlign.Center, RgbColor.White));
                }
            }
            //Transcript reclusive of tblTranscriptList
            private void reclusiveTranscriptList(XmlNode xnod, int intLevel, Page page, Document document)
            {
                string space = new String(' ', 2 * intLevel);
                // Only element nodes are handled, and children are visited only inside this check,
                // so text and comment nodes end their branch.
                if (xnod.NodeType == XmlNodeType.Element)
                {
                    XmlNamedNodeMap colAtt = xnod.Attributes;
                    // The element name is matched case-insensitively. Elements with other names
                    // are not recorded but their children are still walked.
                    if (xnod.Name.ToLower() == "transcript")
                    {
                        string strTranscriptName = string.Empty;
                        string strTranscriptDate = string.Empty;
                        // Attributes other than name and date are ignored. When either is missing,
                        // its part of the entry stays empty.
                        foreach (XmlNode XMLAtt in colAtt)
                        {
                            if (XMLAtt.Name.ToLower() == "name")
                            {
                                strTranscriptName = XMLAtt.Value;

                            }
                            else if (XMLAtt.Name.ToLower() == "date")
                            {
                                strTranscriptDate = XMLAtt.Value;
                                try
                                {
                                    // DateTime.Parse uses the current culture and the result is
                                    // rewritten as month-day-year with dashes. If parsing fails,
                                    // the raw attribute text is kept unchanged.
                                    strTranscriptDate = DateTime.Parse(XMLAtt.Value).ToString("MM-dd-yyyy");
                                }
                                catch
                                {
                                    strTranscriptDate = XMLAtt.Value;
                                }
                            }
                        }
                        string strName = strTranscriptName + "  " + strTranscriptDate;
                        // The filter rebuilds the stored value from the two encoded parts, joined
                        // by the same two spaces. A name and date pair already in
                        // tblTranscriptList is therefore not added a second time.
                        if (strName != null && strName != string.Empty && tblTranscriptList.Select("Name='" + COCHelper.SQLEncode(strTranscriptName) + "  " + COCHelper.SQLEncode(strTranscriptDate) + "'").Length == 0)
                        {
                            DataRow dr = tblTranscriptList.NewRow();
                            dr["Name"] = strTranscriptName + "  " + strTranscriptDate;
                            tblTranscriptList.Rows.Add(dr);
                        }
                        // tblTranscriptLists is not checked for duplicates, so it gets one row for
                        // every transcript element, repeats included.
                        DataRow drl = tblTranscriptLists.NewRow();
                        drl["Name"] = strTranscriptName + "  " + strTranscriptDate;
                        tblTranscriptLists.Rows.Add(drl);
                    }
                    // Children are visited in order, depth first, so rows appear in the order
                    // their elements occur in the file.
                    if (xnod.HasChildNodes)
                    {
                        XmlNode n;
                        for (n = xnod.FirstChild; n != null; n = n.NextSibling)
                        {
                            reclusiveTranscriptList(n, intLevel + 1, page, document);
                        }
                    }
                }
            }

            //DynamicPDF back ground summary and add filename as last page
            private void addRunList(Document document)
            {
                // Once presentations have been counted, noPresentation is reset to zero
                // before the counter moves on. reclusiveRunList only adds scenes from
                // a summary run when both values match, so this call picks up the scenes of one
                // presentation.
                if (noPresentation > 0)
                {
                    noPresentation = 0;
                }
                // noCoverSheet goes up once per call, so the nth call collects, in summary mode,
                // the scenes counted against the nth presentation element.
                noCoverSheet++;
                // As in addTranscriptList, both tables are rebuilt so each call lists only what
                // its own walk finds.
                tblTranscriptList = new DataTable();
                tblTranscriptList.Columns.Add("Name", typeof(string));

                tblTranscriptLists = new DataTable();
                tblTranscriptLists.Columns.Add("Name", typeof(string));

                XmlTextReader reader = new XmlTextReader(XMLFilename);
                reader.WhitespaceHandling = WhitespaceHandling.None;
                reader.XmlResolver = null;
                XmlDocument doc = new XmlDocument();
                doc.Load(reader);
                reader.Close();
                XmlNode rootNode = doc.DocumentElement;
                // The opening rule and the 15-point step match the transcript list, so both kinds
                // of list start the same way.
                document.Pages[coverSheetPageIndex].Elements.Add(new Label("__________________________________________________________________", 0F, coverSheetPageYPos, 500F, 12F, m_UserBFontName, 11F, TextAlign.Center, RgbColor.Black));
                coverSheetPageYPos += 15;
                // The walk must finish before layout, because the branches below print only what
                // it left in the tables.
                reclusiveRunList(rootNode, 0, document);

                // A standard run prints the distinct scene sources of the whole file from
                // tblTranscriptList. It uses the same test-then-break layout as the transcript
                // list, with a fixed run title.
                if (PdfType == PDFType.PRESENTATION_RUN_STANDARD)
                {
                    foreach (DataRow dr in tblTranscriptList.Rows)
                    {
                        if (coverSheetPageYPos < 500)
                        {
                            if (dr["Name"] != null && dr["Name"].ToString() != string.Empty)
                            {
                                document.Pages[coverSheetPageIndex].Elements.Add(new Label(dr["Name"]?.ToString() ?? "", 0F, coverSheetPageYPos + 5, 500F, 12F, m_UserBFontName, 11F, TextAlign.Center, RgbColor.Black));

                                coverSheetPageYPos += 15;
                            }

                        }
                        else
                        {
                            // This break works as in the transcript list: Y returns to 70 and the
                            // row that caused it is printed on the new page.
                            coverSheetPageYPos = 70;
                            page = new Page();
                            document.Pages.Add(page);
                            coverSheetPageIndex = (document.Pages.Count - 1);
                            Path arrowPath = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                            document.Pages[coverSheetPageIndex].Elements.Add(arrowPath);

                            //Drawing instruction: background rectangle. 
                            ceTe.DynamicPDF.PageElements.Rectangle recBG = new ceTe.DynamicPDF.PageElements.Rectangle(0, 5, 510, 670, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                            recBG.CornerRadius = 20;
                            ceTe.DynamicPDF.PageElements.Rectangle rec = new ceTe.DynamicPDF.PageElements.Rectangle(0, 25, 510, 630, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                            rec.CornerRadius = 25;
                            //Drawing instruction: page label. 
                            Label label = new Label("", 30, 685, 200, 12, m_UserBFontName, 9, RgbColor.White);

                            ceTe.DynamicPDF.PageElements.Image image = null;
                            if (m_ImageUrl != null && m_ImageUrl != string.Empty)
                            {
                                try
                                {
                                    image = new ceTe.DynamicPDF.PageElements.Image(m_ImageUrl, 200, 570);
                                }
                                catch
                                {
                                    image = null;
                                }
                            }
                            document.Pages[coverSheetPageIndex].Elements.Add(recBG);
                            document.Pages[coverSheetPageIndex].Elements.Add(rec);
                            document.Pages[coverSheetPageIndex].Elements.Add(label);
                            if (image != null)
                            {
                                image.Height = 60;
                                image.Width = 120;
                                document.Pages[coverSheetPageIndex].Elements.Add(image);
                            }
                            document.Pages[coverSheetPageIndex].Elements.Add(new Label(((coverID == null || coverID == string.Empty) ? "" : "ID:" + coverID), 20, 682, 300, 12, m_UserBFontName, 9, TextAlign.Left, RgbColor.White));
                            // Every page opened for a run list gets this fixed title, whatever the
                            // format.
                            document.Pages[coverSheetPageIndex].Elements.Add(new Label("Designation Run Report", 10, -7, 500, 50, m_UserBFontName, 11, TextAlign.Center, RgbColor.White));
                            if (dr["Name"] != null && dr["Name"].ToString() != string.Empty)
                            {
                                document.Pages[coverSheetPageIndex].Elements.Add(new Label(dr["Name"]?.ToString() ?? "", 0F, coverSheetPageYPos + 5, 500F, 12F, m_UserBFontName, 11F, TextAlign.Center, RgbColor.Black));

                                coverSheetPageYPos += 15;
                            }

                        }
                    }
                }
                else if (PdfType == PDFType.PRESENTATION_RUN_SUMMARY)
                {
                    // A summary run prints tblTranscriptLists and starts a new styled page at 500,
                    // like the standard run. It prints nothing while coverPageCount is zero.
                    if (tblTranscriptLists.Rows.Count > 0 && coverPageCount > 0)
                    {
                        // The page check runs before each row is printed, so a row reaching the
                        // limit is printed at the top of the new page rather than skipped.
                        foreach (DataRow dr in tblTranscriptLists.Rows)
                        {
                            // The threshold of 500 is the same one the standard branch uses,
                            // written here as the opposite test.
                            if (coverSheetPageYPos >= 500)
                            {
                                coverSheetPageYPos = 70;
                                page = new Page();
                                document.Pages.Add(page);
                                coverSheetPageIndex = (document.Pages.Count - 1);
                                Path arrowPath = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                                document.Pages[coverSheetPageIndex].Elements.Add(arrowPath);

                                //Drawing instruction: background rectangle. 
                                ceTe.DynamicPDF.PageElements.Rectangle recBG = new ceTe.DynamicPDF.PageElements.Rectangle(0, 5, 510, 670, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                                recBG.CornerRadius = 20;
                                ceTe.DynamicPDF.PageElements.Rectangle rec = new ceTe.DynamicPDF.PageElements.Rectangle(0, 25, 510, 630, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                                rec.CornerRadius = 25;
                                //Drawing instruction: page label. 
                                Label label = new Label("", 30, 685, 200, 12, m_UserBFontName, 9, RgbColor.White);

                                ceTe.DynamicPDF.PageElements.Image image = null;
                                if (m_ImageUrl != null && m_ImageUrl != string.Empty)
                                {
                                    try
                                    {
                                        image = new ceTe.DynamicPDF.PageElements.Image(m_ImageUrl, 200, 570);
                                    }
                                    catch
                                    {
                                        image = null;
                                    }
                                }
                                document.Pages[coverSheetPageIndex].Elements.Add(recBG);
                                document.Pages[coverSheetPageIndex].Elements.Add(rec);
                                document.Pages[coverSheetPageIndex].Elements.Add(label);
                                if (image != null)
                                {
                                    image.Height = 60;
                                    image.Width = 120;
                                    document.Pages[coverSheetPageIndex].Elements.Add(image);
                                }
                                document.Pages[coverSheetPageIndex].Elements.Add(new Label(((coverID == null || coverID == string.Empty) ? "" : "ID:" + coverID), 20, 682, 300, 12, m_UserBFontName, 9, TextAlign.Left, RgbColor.White));
                                document.Pages[coverSheetPageIndex].Elements.Add(new Label("Designation Run Report", 10, -7, 500, 50, m_UserBFontName, 11, TextAlign.Center, RgbColor.White));
                            }
                            // Rows with an empty name leave Y unchanged.
                            if (dr["Name"] != null && dr["Name"].ToString() != string.Empty)
                            {
                                document.Pages[coverSheetPageIndex].Elements.Add(new Label(dr["Name"]?.ToString() ?? "", 0F, coverSheetPageYPos + 5, 500F, 12F, m_UserBFontName, 11F, TextAlign.Center, RgbColor.Black));

                                coverSheetPageYPos += 15;
                            }
                        }
                    }
                }
                // The list closes with the same rule and WORD_WRAP_OVERRUN step as the transcript
                // list.
                document.Pages[coverSheetPageIndex].Elements.Add(new Label("__________________________________________________________________", 0F, coverSheetPageYPos, 500F, 12F, m_UserBFontName, 11F, TextAlign.Center, RgbColor.Black));
                coverSheetPageYPos += WORD_WRAP_OVERRUN;
                // If Y has passed 500, a fresh styled page is opened with Y at 250, as in
                // addTranscriptList.
                if (coverSheetPageYPos > 500)
                {
                    coverSheetPageYPos = 250;
                    page = new Page();
                    document.Pages.Add(page);
                    coverSheetPageIndex = (document.Pages.Count - 1);
                    Path arrowPath = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                    document.Pages[coverSheetPageIndex].Elements.Add(arrowPath);

                    //Drawing instruction: background rectangle. 
                    ceTe.DynamicPDF.PageElements.Rectangle recBG = new ceTe.DynamicPDF.PageElements.Rectangle(0, 5, 510, 670, RgbColor.Black, RgbColor.DimGray, 1, LineStyle.Solid);
                    recBG.CornerRadius = 20;
                    ceTe.DynamicPDF.PageElements.Rectangle rec = new ceTe.DynamicPDF.PageElements.Rectangle(0, 25, 510, 630, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid);
                    rec.CornerRadius = 25;
                    //Drawing instruction: page label. 
                    Label label = new Label("", 30, 685, 200, 12, m_UserBFontName, 9, RgbColor.White);

                    ceTe.DynamicPDF.PageElements.Image image = null;
                    if (m_ImageUrl != null && m_ImageUrl != string.Empty)
                    {
                        try
                        {
                            image = new ceTe.DynamicPDF.PageElements.Image(m_ImageUrl, 200, 570);
                        }
                        catch
                        {
                            image = null;
                        }
                    }
                    document.Pages[coverSheetPageIndex].Elements.Add(recBG);
                    document.Pages[coverSheetPageIndex].Elements.Add(rec);
                    document.Pages[coverSheetPageIndex].Elements.Add(label);
                    if (image != null)
                    {
                        image.Height = 60;
                        image.Width = 120;
                        document.Pages[coverSheetPageIndex].Elements.Add(image);
                    }
                    // The title here is chosen by the same transcript-format checks used in
                    // addTranscriptList.
                    string stype = string.Empty;
                    if (PdfType == PDFType.TRANSCRIPT_STANDARD)
                    {
                        stype = "Standard Transcript Report";
                    }
                    else if (PdfType == PDFType.TRANSCRIPT_CONDENSED)
                    {
                        stype = "Condensed Transcript Report";
                    }
                    else if (PdfType == PDFType.TRANSCRIPT_CONDENSED_PROPER_LAYOUT)
                    {
                        stype = "Condensed Proper Layout Transcript Report";
                    }
                    document.Pages[coverSheetPageIndex].Elements.Add(new Label(((coverID == null || coverID == string.Empty) ? "" : "ID:" + coverID), 20, 682, 300, 12, m_UserBFontName, 9, TextAlign.Left, RgbColor.White));
                    document.Pages[coverSheetPageIndex].Elements.Add(new Label(stype, 10, -7, 500, 50, m_UserBFontName, 11, TextAlign.Center, RgbColor.White));
                }
            }
            //Presentation Run reclusive of tblTranscriptList
            private void reclusiveRunList(XmlNode xnod, int intLevel, Document document)
            {
                string space = new String(' ', 2 * intLevel);
                string strHighlighter = "0";
                if (xnod.NodeType == XmlNodeType.Element)
                {
                    XmlNamedNodeMap colAtt = xnod.Attributes;
                    string strTranscriptName = string.Empty;
                    string strTranscriptDate = string.Empty;
                    string strTranscriptSummary = string.Empty;
                    string strSourcePath = string.Empty;
                    // PdfType is checked at every node. For any type other than the two run
                    // formats, nothing is collected but the tree is still walked.
                    if (PdfType == PDFType.PRESENTATION_RUN_STANDARD)
                    {
                        // In a standard run, every scene element in the whole file contributes its
                        // source attribute, regardless of which presentation it sits under.
                        if (xnod.Name.ToLower() == "scene")
                        {
                            strHighlighter = "0";
                            foreach (XmlNode XMLAtt in colAtt)
                            {
                                if (XMLAtt.Name.ToLower() == "source")
                                {
                                    strSourcePath = XMLAtt.Value;

                                }
                                if (XMLAtt.Name.ToLower() == "highlighter")
                                {
                                    strHighlighter = XMLAtt.Value;

                                }
                            }
                            // The Select filter finds an existing row with the same source, so
                            // each path is stored only once.
                            if (strSourcePath != null && strSourcePath != string.Empty && tblTranscriptList.Select("Name='" + COCHelper.SQLEncode(strSourcePath) + "'").Length == 0)
                            {
                                tblTranscriptList.Rows.Add(new object[] { strSourcePath });
                            }

                        }
                    }
                    else if (PdfType == PDFType.PRESENTATION_RUN_SUMMARY)
                    {
                        // Presentation elements are counted in the order they are visited, depth
                        // first. At any scene, noPresentation therefore equals the number of
                        // presentation elements started so far in the file.
                        if (xnod.Name.ToLower() == "presentation")
                        {
                            noPresentation += 1;
                        }
                        if (xnod.Name.ToLower() == "scene")
                        {
                            strHighlighter = "0";
                            foreach (XmlNode XMLAtt in colAtt)
                            {
                                if (XMLAtt.Name.ToLower() == "source")
                                {
                                    strSourcePath = XMLAtt.Value;
                                }
                                if (XMLAtt.Name.ToLower() == "highlighter")
                                {
                                    strHighlighter = XMLAtt.Value;
                                }
                            }
                            // For example, on the third call noCoverSheet is 3, so only scenes met
                            // after the third presentation element starts, and before the fourth
                            // does, are kept.
                            if (strSourcePath != null && strSourcePath != string.Empty && noPresentation == noCoverSheet)
                            {
                                if (tblTranscriptList.Select("Name='" + COCHelper.SQLEncode(strSourcePath) + "'").Length == 0)
                                {
                                    tblTranscriptList.Rows.Add(new object[] { strSourcePath });
                                }
                                // Both tables get the same duplicate-free sources in summary mode.
                                // The summary layout prints from tblTranscriptLists.
                                if (tblTranscriptLists.Select("Name='" + COCHelper.SQLEncode(strSourcePath) + "'").Length == 0)
                                {
                                    tblTranscriptLists.Rows.Add(new object[] { strSourcePath });
                                }
                            }

                        }
                    }

                    // Children are walked in document order, which keeps the presentation count in
                    // step with the scenes that follow it.
                    if (xnod.HasChildNodes)
                    {
                        XmlNode n;
                        for (n = xnod.FirstChild; n != null; n = n.NextSibling)
                        {
                            reclusiveRunList(n, intLevel + 1, document);
                        }
                    }
                }
            }
            //ceTe.DynamicPDF RgbColor exchange
            private RgbColor getCeteColor(string colorName)
            {
                // The exact text "White" returns white without parsing. A null name gets past this
                // check and then throws at the Length test below.
                if (colorName == "White")
                {
                    return RgbColor.White;
                }

                // An eight-character value starting with "ff" in any case is read as alpha
                // followed by RGB. The alpha is dropped and "#" is added, so "FF336699" becomes
                // "#336699".
                if (colorName.Length == 8 && colorName.ToLower().StartsWith("ff"))
                {
                    colorName = "#" + colorName.Substring(2);
                }

                // ColorTranslator.FromHtml accepts "#" hex values and HTML colour names, and
                // throws on text it cannot read.
                System.Drawing.Color selectedColor = ColorTranslator.FromHtml(colorName);

                // A result equal to Color.Empty or Color.White maps to DynamicPDF white.
                if (selectedColor == System.Drawing.Color.Empty || selectedColor == System.Drawing.Color.White)
                {
                    return RgbColor.White;
                }

                // All other colours are rebuilt from their red, green and blue channels. For
                // example, "#336699" gives RgbColor(51, 102, 153), and any alpha is ignored.
                return new RgbColor(selectedColor.R, selectedColor.G, selectedColor.B);
            }
            //get report type and format text and PdfType.
            void getReportType(string xmlFileName)
            {
                // The file is loaded here for reclusiveFormat and loaded again below into a
                // separate document for reclusiveLength, so the two walks never share a tree.
                XmlTextReader reader = new XmlTextReader(xmlFileName);
                reader.WhitespaceHandling = WhitespaceHandling.None;
                reader.XmlResolver = null;
                XmlDocument doc = new XmlDocument();
                doc.Load(reader);
                reader.Close();
                XmlNode rootNode = doc.DocumentElement;
                // Both values are reset to "0" first, so values from an earlier file do not carry
                // over unless the walks set them again.
                m_linePerPage = "0";
                m_maxLineLength = "0";
                reclusiveFormat(rootNode);

                XmlTextReader reader2 = new XmlTextReader(xmlFileName);
                reader2.WhitespaceHandling = WhitespaceHandling.None;
                reader2.XmlResolver = null;
                XmlDocument doc2 = new XmlDocument();
                doc2.Load(reader2);
                reader2.Close();
                XmlNode rootNode2 = doc2.DocumentElement;
                
                reclusiveLength(rootNode2);

                // m_reportType and m_reportFormat are compared case-insensitively. A type or
                // format that matches none of the branches leaves PdfType as it was.
                if (m_reportType.ToLower() == "transcript")
                {
                    if (m_reportFormat.ToLower() == "standard")
                    {
                        PdfType = PDFType.TRANSCRIPT_STANDARD;
                    }
                    else if (m_reportFormat.ToLower() == "condensed")
                    {
                        PdfType = PDFType.TRANSCRIPT_CONDENSED;
                    }
                    else if (m_reportFormat.ToLower() == "condensedproperlayout" || m_reportFormat.ToLower() == "condensed proper layout" || m_reportFormat.ToLower() == "condensed_proper_layout")
                    {
                        PdfType = PDFType.TRANSCRIPT_CONDENSED_PROPER_LAYOUT;
                    }
                }
                else if (m_reportType.ToLower() == "presentation_run")
                {
                    if (m_reportFormat.ToLower() == "standard")
                    {
                        PdfType = PDFType.PRESENTATION_RUN_STANDARD;
                    }
                    else if (m_reportFormat.ToLower() == "summary")
                    {
                        PdfType = PDFType.PRESENTATION_RUN_SUMMARY;
                    }
                }

                // A value that is non-empty but does not parse or is not positive falls back to
                // 25. For example, the reset value "0" parses to 0 and becomes 25.
                if (m_linePerPage != null && m_linePerPage != string.Empty)
                {
                    float linePerPage = 25.0F;
                    try
                    {
                        linePerPage = (float)float.Parse(m_linePerPage);
                    }
                    catch
                    {
                        linePerPage = 25.0F;
                    }
                    if (linePerPage <= 0)
                    {
                        linePerPage = 25.0F;
                    }

                    m_rowHeight = ((float)Math.Round((decimal)(650.0F / linePerPage), 1) - 2.0F);
                    // The condensed row height starts at 11.5 for 25 lines and drops by 1 for each
                    // extra line. At 30 lines it is 11.5 − 5 = 6.5.
                    m_rowHeight_C = 11.5F - (linePerPage - 25.0F);
                }
                
                // This runs last, after PdfType and the row heights have been settled, and it
                // receives the final PdfType.
                setFontsizeAndLineLength(PdfType);
            }

            #endregion

        }

        #endregion
    }
}
