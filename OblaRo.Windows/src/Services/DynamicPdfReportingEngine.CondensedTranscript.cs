/*
 * Walks a transcript XML tree depth-first and turns it into DynamicPDF pages: a cover sheet with
 * the transcript list, then transcript pages. Each transcript page is laid out either as a full
 * document page or as one of four quarter slots on a condensed page. The element name picks the
 * work. Report and highlighter nodes fill shared state such as the cover fields and the
 * tblHighLights table. Transcript and lines nodes flush and reset the layout, line nodes add one
 * row per transcript line, and times and time nodes go to addTimes and addTime. All progress lives
 * in instance fields shared across recursive calls (page, tblMain, tblInner, tblInner2, rowM,
 * curTable, pageNo, lineNo, isFirstPage, isFirstPageFull). So nodes must be seen in document
 * order, and a finished inner page is only placed when the next page number, transcript or lines
 * node arrives.
 */
#region

using System;
using System.Data;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Xml;
using ceTe.DynamicPDF;
using ceTe.DynamicPDF.PageElements;
using OblaRo.Reporting;
using OblaRo.Services;

#endregion

namespace OblaRo.Windows.Services
{
  using Color = System.Drawing.Color;
  using Font = ceTe.DynamicPDF.Font;
  using Image = ceTe.DynamicPDF.PageElements.Image;
  using Path = ceTe.DynamicPDF.PageElements.Path;
  using Rectangle = ceTe.DynamicPDF.PageElements.Rectangle;

  /// <summary>
  ///   Class responsible for providing access to the specific platform native PDF reporting
  ///   capabilities.
  /// </summary>
  public partial class DynamicPdfReportingEngine : ServiceBase, ILegacyPdfReportingEngine
  {
    private partial class DynamicPdfReport
    {
      /// <summary>
      ///   Create Pdf
      /// </summary>
      /// <param name="xnod"></param>
      /// <param name="intLevel"></param>
      /// <param name="document"></param>
      private void createCurvedTranscriptCondensed(XmlNode xnod, int intLevel, Document document)
      {
        // Rectangle with Rounded Corners For Cover Sheet

        Rectangle rectTransCoverSheetCC1 = new Rectangle(-5, -10, 262, 340, RgbColor.Black, RgbColor.DimGray, 1,
          LineStyle.Solid) { CornerRadius = 15 };
        // Each quarter slot gets a pair of rounded rectangles: a dim gray one, and a white one
        // drawn over it 12 points lower (y -10 versus 2) and slightly shorter. This leaves a gray
        // strip across the top of the slot. CC1/CC2 form the top-left quarter.
        Rectangle rectTransCoverSheetCC2 =
          new Rectangle(-5, 2, 262, 333, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid) { CornerRadius = 15 };

        // CC3/CC4 repeat the same pair 262 points to the right (x 257), forming the top-right
        // quarter.
        Rectangle rectTransCoverSheetCC3 = new Rectangle(257, -10, 262, 340, RgbColor.Black, RgbColor.DimGray, 1,
          LineStyle.Solid) { CornerRadius = 15 };
        Rectangle rectTransCoverSheetCC4 =
          new Rectangle(257, 2, 262, 333, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid) { CornerRadius = 15 };

        // CC5/CC6 sit 345 points lower (y 335) and form the bottom-left quarter; here the white
        // rectangle starts 11 points below its gray one.
        Rectangle rectTransCoverSheetCC5 = new Rectangle(-5, 335, 262, 340, RgbColor.Black, RgbColor.DimGray, 1,
          LineStyle.Solid) { CornerRadius = 15 };
        Rectangle rectTransCoverSheetCC6 =
          new Rectangle(-5, 346, 262, 334, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid) { CornerRadius = 15 };

        // CC7/CC8 form the bottom-right quarter. All eight rectangles are built anew on every
        // call, whatever the node type, and only the pair matching the current slot is added to a
        // page.
        Rectangle rectTransCoverSheetCC7 = new Rectangle(257, 335, 262, 340, RgbColor.Black, RgbColor.DimGray, 1,
          LineStyle.Solid) { CornerRadius = 15 };
        Rectangle rectTransCoverSheetCC8 =
          new Rectangle(257, 346, 262, 334, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid) { CornerRadius = 15 };

        XmlNode xnode;
        string strSpace = new string(' ', 2 * intLevel);

        // Only element nodes are handled. Text, comment and other node types are skipped together
        // with their children, because the recursive loop at the end sits inside this check.
        if (xnod.NodeType == XmlNodeType.Element)
        {
          var attributes = xnod.Attributes;

          // A report node clears the cover ID and title before reading them, so a report without
          // these attributes leaves them null instead of keeping values from an earlier report.
          if (xnod.Name.ToLower() == "report")
          {
            coverID = null;
            coverTitle = null;

            // Attribute names are compared in lower case, so CoverTitle and COVERTITLE both match;
            // the values are stored exactly as written.
            foreach (XmlNode attr in attributes)
            {
              if (attr.Name.ToLower() == "covertitle")
              {
                coverTitle = attr.Value;
              }
              else if (attr.Name.ToLower() == "coverid")
              {
                coverID = attr.Value;
              }
            }
          }

          // HIGH LIGHT TEXT PORTION

          if (xnod.Name.ToLower() == "highlighter")
          {
            // Each highlighter node appends one row to tblHighLights. The number of rows when an
            // inner page is built fixes how many highlight columns its line table gets. The row
            // count when a line node arrives sizes hColor.
            DataRow row = tblHighLights.NewRow();

            foreach (XmlNode attr in attributes)
            {
              if (attr.Name.ToLower() == "number")
              {
                // The ID is H followed by the number attribute, so number 2 gives H2. Line nodes
                // look this ID up through their h-attributes and map H2 back to column index 1.
                row["ID"] = "H" + attr.Value;
              }
              else if (attr.Name.ToLower() == "name")
                row["Name"] = attr.Value;
              else if (attr.Name.ToLower() == "color")
              {
                // The stored value is the Name of a System.Drawing Color. The attribute is first
                // read as an HTML color through ColorTranslator.FromHtml; if that throws, it is
                // read as a color name through Color.FromName. The initial White is only the
                // starting value of cname.
                string cname = "White";
                try
                {
                  cname = ColorTranslator.FromHtml(attr.Value.ToString()).Name;
                  row["Color"] = cname;
                }
                catch
                {
                  cname = Color.FromName(attr.Value.ToString()).Name;
                  row["Color"] = cname;
                }
              }
            }

            // Used starts false and is set to true by any line row that paints this highlighter's
            // strip in a colour other than White.
            row["Used"] = false;

            tblHighLights.Rows.Add(row);
          }

          // A transcript node starts a new transcript. Resetting pageNo to 0 makes the next line
          // node see a page change unless its page attribute is itself 0. coverPageCount counts
          // the transcript nodes seen.
          if (xnod.Name.ToLower() == "transcript")
          {
            lineNo = 00;
            pageNo = 00;
            coverSheetPageIndex = 00;
            coverPageCount++;

            // A curTable above 1 means the condensed page in progress already has filled slots.
            // The previous transcript's last inner page is still held in tblInner and tblInner2,
            // and it is placed here before the new transcript's fields are read.
            if (curTable > 1)
            {
              if (tblMain != null && tblInner != null && tblInner2 != null)
              {
                // Closes the pending inner page: a 315-point row in tblInner receives the line
                // table tblInner2 as a single cell spanning all three header columns.
                Row2 rowCTTL2 = tblInner.Rows.Add(315);
                Cell2 cellCTTL = rowCTTL2.Cells.Add(tblInner2, 3);

                // In TRANSCRIPT_CONDENSED the frames follow the slots across each row: slot 1
                // top-left (CC1/CC2), 2 top-right (CC3/CC4), 3 bottom-left (CC5/CC6), 4
                // bottom-right (CC7/CC8).
                if (PdfType == DynamicPdfReport.PDFType.TRANSCRIPT_CONDENSED)
                {
                  if (curTable == 1 || curTable == 3)
                  {
                    if (curTable == 1)
                    {
                      page.Elements.Add(
                        rectTransCoverSheetCC1); // Add these Four Rectangle to the individual Cell Transcript (Rounded Rect)
                      page.Elements.Add(rectTransCoverSheetCC2);
                    }
                    else if (curTable == 3)
                    {
                      page.Elements.Add(rectTransCoverSheetCC5);
                      page.Elements.Add(rectTransCoverSheetCC6);
                    }
                  }
                  else if (curTable == 2 || curTable == 4)
                  {
                    if (curTable == 2)
                    {
                      page.Elements.Add(rectTransCoverSheetCC3);
                      page.Elements.Add(rectTransCoverSheetCC4);
                    }
                    else if (curTable == 4)
                    {
                      page.Elements.Add(rectTransCoverSheetCC7);
                      page.Elements.Add(rectTransCoverSheetCC8);
                    }
                  }
                }
                else if (PdfType == DynamicPdfReport.PDFType.TRANSCRIPT_CONDENSED_PROPER_LAYOUT)
                {
                  // TRANSCRIPT_CONDENSED_PROPER_LAYOUT fills down the columns instead: slot 1
                  // top-left, 2 bottom-left (CC5/CC6), 3 top-right (CC3/CC4), 4 bottom-right
                  // (CC7/CC8).
                  if (curTable == 1 || curTable == 2)
                  {
                    if (curTable == 1)
                    {
                      page.Elements.Add(
                        rectTransCoverSheetCC1); // Add these Four Rectangle to the individual Cell Transcript (Rounded Rect)
                      page.Elements.Add(rectTransCoverSheetCC2);
                    }
                    else if (curTable == 2)
                    {
                      page.Elements.Add(rectTransCoverSheetCC5);
                      page.Elements.Add(rectTransCoverSheetCC6);
                    }
                  }
                  else if (curTable == 3)
                  {
                    page.Elements.Add(rectTransCoverSheetCC3);
                    page.Elements.Add(rectTransCoverSheetCC4);
                  }
                  else if (curTable == 4)
                  {
                    page.Elements.Add(rectTransCoverSheetCC7);
                    page.Elements.Add(rectTransCoverSheetCC8);
                  }
                }

                // The inner table is then put into tblMain at the position of the frame just
                // drawn. Slots 1 and 3 open a new 310-point row in rowM, and slots 2 and 4 add the
                // second cell to that row. After slot 4, curTable wraps back to 1.
                if (PdfType == DynamicPdfReport.PDFType.TRANSCRIPT_CONDENSED)
                {
                  if (curTable == 1 || curTable == 3)
                  {
                    rowM = tblMain.Rows.Add(310);
                    // Tables in the second row are raised 10 points; the same shift is applied to
                    // the bottom slots in the other layout.
                    if (curTable == 3)
                      tblInner.Y = tblInner.Y - 10;

                    Cell2 cell1 = rowM.Cells.Add(tblInner);
                    cell1.Border.LineStyle = LineStyle.None;

                    curTable++;
                  }
                  else if (curTable == 2 || curTable == 4)
                  {
                    if (curTable == 4)
                      tblInner.Y = tblInner.Y - 10;

                    Cell2 cell2 = rowM.Cells.Add(tblInner);
                    cell2.Border.LineStyle = LineStyle.None;
                    if (curTable == 4)
                    {
                      // Clearing isFirstPage after slot 4 makes the next slot-1 layout append a
                      // fresh document page instead of reusing this one.
                      isFirstPage = false;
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
                  // Here slots 1 and 2 each open their own row, so tblMain gets two rows stacked
                  // down the left column and rowM ends on the second row.
                  if (curTable == 1 || curTable == 2)
                  {
                    rowM = tblMain.Rows.Add(310);

                    if (curTable == 2)
                      tblInner.Y = tblInner.Y - 10;

                    Cell2 cell1 = rowM.Cells.Add(tblInner);
                    cell1.Border.LineStyle = LineStyle.None;

                    curTable++;
                  }
                  else if (curTable == 3)
                  {
                    // Slot 3 goes into the right-hand cell of the first row (Rows[0]). The inner
                    // pages therefore read down the left column and then down the right.
                    Row2 row1 = tblMain.Rows[0];

                    Cell2 cell2 = row1.Cells.Add(tblInner);
                    cell2.Border.LineStyle = LineStyle.None;
                    curTable++;
                  }
                  else if (curTable == 4)
                  {
                    // Slot 4 joins rowM, which is still the second row opened by slot 2, and is
                    // raised 10 points like slot 2.
                    tblInner.Y = tblInner.Y - 10;
                    Cell2 cell2 = rowM.Cells.Add(tblInner);
                    cell2.Border.LineStyle = LineStyle.None;
                    cell2.Border.Color = RgbColor.White;
                    isFirstPage = false;
                    curTable = 1;
                  }
                }

                // Clearing both references marks that no inner page is pending; every placement
                // step checks both for null before it runs.
                tblInner = null;
                tblInner2 = null;
              }
            }

            // Whatever tblMain holds is added to the current page. The reference is cleared at the
            // end of this branch, so the next lines node builds a new tblMain.
            if (tblMain != null)
            {
              page.Elements.Add(tblMain);
            }

            // Transcript attributes are kept in fields: name and date feed the header row of every
            // inner page built later, linesperpage drives the row heights, and maxlinelength is
            // stored in m_maxLineLength.
            foreach (XmlNode attr in attributes)
            {
              if (attr.Name.ToLower() == "name")
              {
                transcriptName = attr.Value;
              }
              else if (attr.Name.ToLower() == "date")
              {
                transcriptDate = attr.Value;
              }
              else if (attr.Name.ToLower() == "linesperpage")
              {
                m_linePerPage = attr.Value;
              }
              else if (attr.Name.ToLower() == "maxlinelength")
              {
                m_maxLineLength = attr.Value;
              }
            }

            // When linesperpage is missing or empty, m_rowHeight keeps its previous value; a value
            // that float.Parse rejects is treated as 25.
            if (m_linePerPage != null && m_linePerPage != string.Empty)
            {
              float val = 25;
              try
              {
                val = float.Parse(m_linePerPage);
              }
              catch
              {
                val = 25;
              }

              m_rowHeight = (float)Math.Round((decimal)(650 / val), 1) - 2;
            }

            // m_firstPageFull is compared in lower case with no and yes, and any other value
            // leaves the sizes unchanged. With yes, the standard-transcript sizes are applied only
            // while the document has exactly two pages.
            if (m_firstPageFull.ToLower() == "no")
              setFontsizeAndLineLength(PdfType);
            else if (m_firstPageFull.ToLower() == "yes")
            {
              if (document.Pages.Count == 2)
                setFontsizeAndLineLength(DynamicPdfReport.PDFType.TRANSCRIPT_STANDARD);
            }

            // Pages are added only by lines and line nodes, so the cover block runs only for
            // transcripts met before those nodes have added a second page; later transcripts skip
            // it.
            if (document.Pages.Count <= 1)
            {
              // Add The Cover Sheet Decorations For The Summary Page

              Path pathTransCoverSheet =
                new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
              page.Elements.Add(pathTransCoverSheet);

              // The full-page frame is a gray rectangle 711 points tall from y -10 with a white
              // one 670 tall from y 10. This leaves a 20-point gray band at the top and one from
              // 680 to 701 at the bottom, where the white labels below are drawn.
              Rectangle rectTransCoverSheet0 = new Rectangle(-5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray, 1,
                LineStyle.Solid) { CornerRadius = 20 };
              Rectangle rectTransCoverSheet =
                new Rectangle(-5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid) { CornerRadius = 25 };

              Label lblTransCoverSheetClock = null;

              // The empty white label sits 3 points lower when firstpagefull is yes and the
              // document has two pages.
              if (m_firstPageFull.ToLower() == "yes" && document.Pages.Count == 2)
                lblTransCoverSheetClock = new Label("", 30, 685, 200, 12, m_UserBFontName, 9, RgbColor.White);
              else
                lblTransCoverSheetClock = new Label("", 30, 682, 200, 12, m_UserBFontName, 9, RgbColor.White);

              Image imgClickToClose = null;
              // The image is added only when m_ImageUrl is non-empty and the Image constructor
              // does not throw; a failure just leaves it out. A loaded image is then forced to 120
              // by 60 points.
              if (m_ImageUrl != null)
                if (m_ImageUrl != string.Empty)
                  try
                  {
                    imgClickToClose = new Image(m_ImageUrl, 200, 570);
                  }
                  catch
                  {
                    imgClickToClose = null;
                  }

              page.Elements.Add(rectTransCoverSheet0);
              page.Elements.Add(rectTransCoverSheet);
              page.Elements.Add(lblTransCoverSheetClock);

              if (imgClickToClose != null)
              {
                imgClickToClose.Height = 60;
                imgClickToClose.Width = 120;
                page.Elements.Add(imgClickToClose);
              }

              // Saves Cover Sheet page Index for addTranscriptList() later on

              transcriptPageIndex = document.Pages.Count - 1;

              coverSheetPageYPos = 70;
              float fSize = getFontSize(coverTitle, m_UserFontName.Name, COVER_TITLE_FONT_SIZE, 500);

              string headerName = String.Empty;
              // Both condensed layouts use the same header text; any other PdfType leaves
              // headerName empty.
              if (PdfType == DynamicPdfReport.PDFType.TRANSCRIPT_CONDENSED)
                headerName = "Condensed Transcript Report";
              else if (PdfType == DynamicPdfReport.PDFType.TRANSCRIPT_CONDENSED_PROPER_LAYOUT)
                headerName = "Condensed Transcript Report";

              // coverSheetPageYPos is set just before addTranscriptList, which takes only the
              // document as its argument. The 70 assigned above is replaced here before that call.
              coverSheetPageYPos = COVER_TRANSCRIPTS_LIST_Y_POSTION;
              addTranscriptList(document);

              // fSize1 is the getFontSize result for presentationMediaId within 300 points,
              // starting from 9, and it is used for the ID label even though that label shows
              // coverID.
              float fSize1 = getFontSize(presentationMediaId, m_UserBFontName.Name, 9, 300);

              // A non-empty cover title is drawn on the page saved in transcriptPageIndex, centred
              // across 500 points at COVER_TITLE_FONT_SIZE, which replaces the earlier getFontSize
              // result.
              if (coverTitle != null && coverTitle != String.Empty)
              {
                fSize = COVER_TITLE_FONT_SIZE;
                document.Pages[transcriptPageIndex].Elements.Add(
                  new Label(coverTitle, 0, 50, 500, 150, m_UserFontName, fSize, TextAlign.Center, RgbColor.Black));
              }

              // A null or empty coverID gives an empty label; otherwise the text is ID: followed
              // by the value (for example ID:42), placed in the bottom gray band.
              page.Elements.Add(
                new Label((coverID == null || coverID == String.Empty) ? "" : "ID:" + coverID, 20, 685, 300, 12,
                  m_UserBFontName, fSize1, TextAlign.Left, RgbColor.White));
              // The header is drawn at y -7 over the top gray band, in white bold at size 11.
              page.Elements.Add(new Label(headerName, 10, -7, 500, 50, m_UserBFontName, 11, TextAlign.Center,
                RgbColor.White));
            }

            // After a transcript node the slot counter is back at 1 and tblMain is gone. Because
            // isFirstPage is now false, the following lines node appends a new page and builds a
            // new tblMain.
            curTable = 1;
            isFirstPage = false;
            tblMain = null;
          }
          else if (xnod.Name.ToLower() == "lines")
          {
            // A lines node with curTable 1 starts a fresh condensed page layout. It adds any
            // existing tblMain to the page, appends a new page unless isFirstPage marks the
            // current one as unused, and builds a new two-column tblMain.
            if (curTable == 1)
            {
              string sidebarText = String.Empty;
              if (tblMain != null)
              {
                page.Elements.Add(tblMain);
              }

              Column2 col1;
              Column2 col2;

              if (!isFirstPage)
              {
                page = new Page();
                document.Pages.Add(page);

                // Once the document holds three pages, full-page mode ends. isFirstPageFull is
                // only ever set to false in this method, never back to true.
                if (document.Pages.Count > 2)
                  isFirstPageFull = false;

                // Condensed pages get a borderless frame with a gray band only at the bottom
                // (white 688 tall over gray 710, both from y -10). isFirstPage is set so the next
                // slot-1 layout reuses this page.
                if (!isFirstPageFull)
                {
                  Path pathTransCoverSheet =
                    new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                  page.Elements.Add(pathTransCoverSheet);

                  Rectangle rectTransCoverSheet0 = new Rectangle(-5, -10, 525, 710, RgbColor.Black, RgbColor.DimGray,
                    0, LineStyle.None) { CornerRadius = 20 };
                  Rectangle rectTransCoverSheet =
                    new Rectangle(-5, -10, 525, 688, RgbColor.Black, RgbColor.White, 0, LineStyle.None)
                    {
                      CornerRadius = 20
                    };

                  page.Elements.Add(rectTransCoverSheet0);
                  page.Elements.Add(rectTransCoverSheet);

                  isFirstPage = true;
                }
                else
                {
                  // While full-page mode is still on, the bordered frame with top and bottom gray
                  // bands is used. isFirstPage stays false, so the next layout appends its own
                  // page.
                  Path pathTransCoverSheet =
                    new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                  page.Elements.Add(pathTransCoverSheet);

                  Rectangle rectTransCoverSheet0 = new Rectangle(-5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray,
                    1, LineStyle.Solid) { CornerRadius = 20 };
                  Rectangle rectTransCoverSheet =
                    new Rectangle(-5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid) { CornerRadius = 25 };

                  page.Elements.Add(rectTransCoverSheet0);
                  page.Elements.Add(rectTransCoverSheet);

                  isFirstPage = false;
                }
              }

              // tblMain spans the page as two 255-point columns without borders; rows of 310
              // points are added to it only by the slot placement steps.
              tblMain = new Table2(0, -10, 650, 715);

              col1 = tblMain.Columns.Add(255);
              col2 = tblMain.Columns.Add(255);

              tblMain.Border.LineStyle = LineStyle.None;

              tblMain.Border.Bottom.LineStyle = LineStyle.None;
              tblMain.Border.Top.LineStyle = LineStyle.None;
              tblMain.Border.Left.LineStyle = LineStyle.None;
              tblMain.Border.Right.LineStyle = LineStyle.None;
              tblMain.Border.Width = 0;
            }

            // A pending inner page is placed here only in condensed mode. With curTable at 1 it
            // lands in slot 1 (frame CC1/CC2 and a new first row), and curTable moves on to 2.
            if (curTable == 1)
              if (tblMain != null)
                if (tblInner != null)
                  if (tblInner2 != null)
                    if (!isFirstPageFull)
                    {
                      // Closes the pending page with a 315-point row holding tblInner2 across
                      // three columns, as in the transcript branch.
                      Row2 rowCTTL2 = tblInner.Rows.Add(315);
                      Cell2 cellCTTL = rowCTTL2.Cells.Add(tblInner2, 3);

                      if (PdfType == DynamicPdfReport.PDFType.TRANSCRIPT_CONDENSED)
                      {
                        if (curTable == 1 || curTable == 3)
                        {
                          if (curTable == 1)
                          {
                            page.Elements.Add(rectTransCoverSheetCC1);
                            page.Elements.Add(rectTransCoverSheetCC2);
                          }
                          else if (curTable == 3)
                          {
                            page.Elements.Add(rectTransCoverSheetCC5);
                            page.Elements.Add(rectTransCoverSheetCC6);
                          }
                        }
                        else if (curTable == 2 || curTable == 4)
                        {
                          if (curTable == 2)
                          {
                            page.Elements.Add(rectTransCoverSheetCC3);
                            page.Elements.Add(rectTransCoverSheetCC4);
                          }
                          else if (curTable == 4)
                          {
                            page.Elements.Add(rectTransCoverSheetCC7);
                            page.Elements.Add(rectTransCoverSheetCC8);
                          }
                        }
                      }
                      else if (PdfType == DynamicPdfReport.PDFType.TRANSCRIPT_CONDENSED_PROPER_LAYOUT)
                      {
                        if (curTable == 1 || curTable == 2)
                        {
                          if (curTable == 1)
                          {
                            page.Elements.Add(rectTransCoverSheetCC1);
                            page.Elements.Add(rectTransCoverSheetCC2);
                          }
                          else if (curTable == 2)
                          {
                            page.Elements.Add(rectTransCoverSheetCC5);
                            page.Elements.Add(rectTransCoverSheetCC6);
                          }
                        }
                        else if (curTable == 3)
                        {
                          page.Elements.Add(rectTransCoverSheetCC3);
                          page.Elements.Add(rectTransCoverSheetCC4);
                        }
                        else if (curTable == 4)
                        {
                          page.Elements.Add(rectTransCoverSheetCC7);
                          page.Elements.Add(rectTransCoverSheetCC8);
                        }
                      }

                      if (PdfType == DynamicPdfReport.PDFType.TRANSCRIPT_CONDENSED)
                      {
                        if (curTable == 1 || curTable == 3)
                        {
                          rowM = tblMain.Rows.Add(310);
                          if (curTable == 3)
                            tblInner.Y = tblInner.Y - 10;

                          Cell2 cell1 = rowM.Cells.Add(tblInner);
                          cell1.Border.LineStyle = LineStyle.None;

                          curTable++;
                        }
                        else if (curTable == 2 || curTable == 4)
                        {
                          if (curTable == 4)
                            tblInner.Y = tblInner.Y - 10;

                          Cell2 cell2 = rowM.Cells.Add(tblInner);
                          cell2.Border.LineStyle = LineStyle.None;
                          if (curTable == 4)
                          {
                            isFirstPage = false;
                            curTable = 1;
                          }
                          else
                            curTable++;
                        }
                      }
                      else if (PdfType == DynamicPdfReport.PDFType.TRANSCRIPT_CONDENSED_PROPER_LAYOUT)
                      {
                        if (curTable == 1 || curTable == 2)
                        {
                          rowM = tblMain.Rows.Add(310);

                          if (curTable == 2)
                            tblInner.Y = tblInner.Y - 10;

                          Cell2 cell1 = rowM.Cells.Add(tblInner);
                          cell1.Border.LineStyle = LineStyle.None;

                          curTable++;
                        }
                        else if (curTable == 3)
                        {
                          Row2 row1 = tblMain.Rows[0];
                          Cell2 cell2 = row1.Cells.Add(tblInner);
                          cell2.Border.LineStyle = LineStyle.None;
                          curTable++;
                        }
                        else if (curTable == 4)
                        {
                          tblInner.Y = tblInner.Y - 10;

                          Cell2 cell2 = rowM.Cells.Add(tblInner);
                          cell2.Border.LineStyle = LineStyle.None;
                          cell2.Border.Color = RgbColor.White;
                          isFirstPage = false;
                          curTable = 1;
                        }
                      }

                      tblInner = null;
                      tblInner2 = null;
                    }
          }
          else if (xnod.Name.ToLower() == "line") // LINE MARKER
          {
            // Every line node rebuilds hColor with one White entry per highlighter, so highlights
            // from the previous line never carry over. Entry i belongs to highlighter H(i+1).
            hColor = new string[(int)tblHighLights.Rows.Count];

            for (int i = 0; i < tblHighLights.Rows.Count; i++)
              hColor[i] = "White";

            // page, number, prefix and text are copied into fields. If a line node lacks one of
            // them, the value from the previous line is kept.
            foreach (XmlNode attr in attributes)
            {
              if (attr.Name.ToLower() == "page")
              {
                linePage = attr.Value.ToString();
              }
              else if (attr.Name.ToLower() == "number")
              {
                lineNumber = attr.Value.ToString();
              }
              else if (attr.Name.ToLower() == "prefix")
              {
                linePrefix = attr.Value.ToString();
              }
              else if (attr.Name.ToLower() == "text")
              {
                lineText = attr.Value.ToString();
              }
              else if (attr.Name.StartsWith("h"))
              {
                // Any other attribute whose name starts with a lower-case h is treated as a
                // highlighter flag such as h2="true". Its name, passed through
                // COCHelper.SQLEncode, is looked up in the ID column.
                DataRow[] rows = tblHighLights.Select("ID='" + COCHelper.SQLEncode(attr.Name) + "'");

                if (rows.Length != 0)
                {
                  // Only the value true, in any case, applies the colour. The loop turns the ID
                  // back into an index, so H2 sets hColor[1]. A highlighter numbered 0 or higher
                  // than the row count matches no index and is not shown.
                  if (attr.Value.ToLower() == "true")
                  {
                    for (int i = 0; i < tblHighLights.Rows.Count; i++)
                    {
                      if (rows[0]["ID"].ToString().ToLower() == ("h" + (i + 1).ToString()))
                      {
                        hColor[i] = rows[0]["Color"].ToString();
                      }
                    }
                  }
                }
              }
            }
            // isFirstPageFull selects full-page layout, where each transcript page gets its own
            // document page with a large header and a wide line table instead of a quarter slot.
            if (isFirstPageFull)
            {
              // A page attribute different from pageNo means a new transcript page starts: the
              // previous one is finished first, then new header and line tables are built. The
              // comparison is on text, so page 01 always differs from pageNo 1.
              if (linePage != pageNo.ToString())
              {
                if (tblInner != null && tblInner2 != null)
                {
                  // A pageNo of 0 means nothing has been built since the transcript node, so there
                  // is no page to finish.
                  if (pageNo != 00)
                  {
                    // A full page is finished with a 600-point row carrying tblInner2, and
                    // tblInner goes straight onto the page rather than into tblMain.
                    Row2 row = tblInner.Rows.Add(600);
                    Cell2 cell = row.Cells.Add(tblInner2, 3);
                    cell.Align = TextAlign.Center;

                    page.Elements.Add(tblInner);

                    // When the document has two pages (Pages.Count + 1 == 3), full-page mode ends
                    // and slot counting restarts at 1, so every later transcript page is
                    // condensed.
                    if (document.Pages.Count + 1 == 3)
                    {
                      isFirstPageFull = false;
                      curTable = 1;
                    }

                    // Still in full-page mode: a new page with the bordered frame will receive the
                    // next transcript page.
                    if (isFirstPageFull)
                    {
                      page = new Page();
                      document.Pages.Add(page);

                      Path pathTransCoverSheet =
                        new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                      page.Elements.Add(pathTransCoverSheet);

                      Rectangle rectTransCoverSheet0 = new Rectangle(-5, -10, 525, 711, RgbColor.Black, RgbColor.DimGray,
                        1, LineStyle.Solid) { CornerRadius = 20 };
                      Rectangle rectTransCoverSheet =
                        new Rectangle(-5, 10, 525, 670, RgbColor.Black, RgbColor.White, 1, LineStyle.Solid) { CornerRadius = 25 };

                      page.Elements.Add(rectTransCoverSheet0);
                      page.Elements.Add(rectTransCoverSheet);
                    }
                    else
                    {
                      // Just switched to condensed mode. An existing tblMain is added only when
                      // firstpagefull is no, or yes with more than three pages. Then a page and a
                      // new tblMain are prepared as in the lines branch.
                      if (curTable == 1)
                        if (tblMain != null)
                        {
                          string sidebarText = String.Empty;
                          if (tblMain != null)
                          {
                            if (m_firstPageFull.ToLower() == "yes" && document.Pages.Count > 3 ||
                                m_firstPageFull.ToLower() == "no")
                            {
                              page.Elements.Add(tblMain);
                            }
                          }

                          Column2 col1;
                          Column2 col2;

                          if (!isFirstPage)
                          {
                            page = new Page();
                            document.Pages.Add(page);

                            Path pathTransCoverSheet = new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3,
                              LineStyle.Solid, true);
                            page.Elements.Add(pathTransCoverSheet);

                            Rectangle rectTransCoverSheet0 = new Rectangle(-5, -10, 525, 710, RgbColor.Black,
                              RgbColor.DimGray, 0, LineStyle.None) { CornerRadius = 20 };
                            Rectangle rectTransCoverSheet = new Rectangle(-5, -10, 525, 688, RgbColor.Black,
                              RgbColor.White, 0, LineStyle.None) { CornerRadius = 20 };

                            page.Elements.Add(rectTransCoverSheet0);
                            page.Elements.Add(rectTransCoverSheet);
                            isFirstPage = true;
                          }

                          tblMain = new Table2(0, -10, 650, 715);

                          col1 = tblMain.Columns.Add(255);
                          col2 = tblMain.Columns.Add(255);

                          tblMain.Border.LineStyle = LineStyle.None;

                          tblMain.Border.Bottom.LineStyle = LineStyle.None;
                          tblMain.Border.Top.LineStyle = LineStyle.None;
                          tblMain.Border.Left.LineStyle = LineStyle.None;
                          tblMain.Border.Right.LineStyle = LineStyle.None;
                          tblMain.Border.Width = 0;
                        }
                    }
                  }
                }

                // Builds the full-page header table tblInner (480 by 700) with columns 130, 230
                // and 110 wide holding the transcript date, name and Page n on a 30-point row.
                if (isFirstPageFull)
                {
                  pageNo = int.Parse(linePage);

                  tblInner = new Table2(0, -15, 480, 700);
                  tblInner.CellDefault.Border.Width = 0;
                  tblInner.Border.Color = RgbColor.White;
                  tblInner.CellDefault.Padding.Value = 0f;
                  tblInner.CellSpacing = 0;
                  tblInner.Border.LineStyle = LineStyle.None;
                  tblInner.Border.Left.LineStyle = LineStyle.None;
                  tblInner.Border.Right.LineStyle = LineStyle.None;
                  tblInner.Border.Top.LineStyle = LineStyle.None;
                  tblInner.Border.Bottom.LineStyle = LineStyle.None;
                  tblInner.CellDefault.Align = TextAlign.Center;

                  Column2 col = tblInner.Columns.Add(130);
                  col.CellDefault.Align = TextAlign.Center;

                  Column2 col2 = tblInner.Columns.Add(230);

                  Cell2 cellDate, cellPage;
                  Column2 col4 = tblInner.Columns.Add(110);

                  // Header text is white. Date and page number are forced to Helvetica Bold at 8,
                  // while the name size comes from getFontSize for a 230-point cell starting from
                  // 9.
                  Row2 row2 = tblInner.Rows.Add(30, m_UserBFontName, 14);
                  row2.CellDefault.TextColor = RgbColor.White;
                  row2.CellDefault.VAlign = VAlign.Center;
                  cellDate = row2.Cells.Add(transcriptDate);
                  cellDate.Align = TextAlign.Center;
                  cellDate.Border.Right.LineStyle = LineStyle.None;
                  cellDate.Border.Left.LineStyle = LineStyle.None;
                  cellDate.Border.Top.LineStyle = LineStyle.None;
                  cellDate.Border.Bottom.LineStyle = LineStyle.None;
                  cellDate.Font = Font.HelveticaBold;
                  cellDate.FontSize = 8;
                  
                  Cell2 cellName = row2.Cells.Add(transcriptName);
                  float fSize = getFontSize(transcriptName, m_UserBFontName.Name, 9, 230);
                  cellName.FontSize = fSize;
                  cellName.Align = TextAlign.Center;
                  cellName.Border.Right.LineStyle = LineStyle.None;
                  cellName.Border.Left.LineStyle = LineStyle.None;
                  cellName.Border.Top.LineStyle = LineStyle.None;
                  cellName.Border.Bottom.LineStyle = LineStyle.None;

                  // The label uses the parsed pageNo, so page attribute 07 shows as Page 7
                  // followed by two spaces.
                  Cell2 cellPageNo = row2.Cells.Add("Page " + pageNo.ToString() + "  ");
                  cellPageNo.Align = TextAlign.Right;
                  cellPageNo.Border.Left.LineStyle = LineStyle.None;
                  cellPageNo.Border.Right.LineStyle = LineStyle.None;
                  cellPageNo.Border.Top.LineStyle = LineStyle.None;
                  cellPageNo.Border.Bottom.LineStyle = LineStyle.None;
                  cellPageNo.Font = Font.HelveticaBold;
                  cellPageNo.TextColor = RgbColor.White;
                  cellPageNo.FontSize = 8;

                  // tblInner2 holds the lines, and its column count must match the cells each line
                  // row adds. The columns are a spacer, then two per highlighter (a 4-point colour
                  // strip and a 2-point gap), another spacer, the line number and the text. With 3
                  // highlighters that is 1 + 6 + 1 + 1 + 1 = 10 columns.
                  tblInner2 = new Table2(0, 0, 460, 650);

                  tblInner2.CellDefault.Padding.Value = 0f;
                  tblInner2.CellSpacing = 0;
                  tblInner2.Border.LineStyle = LineStyle.None;
                  tblInner2.Border.Left.LineStyle = LineStyle.None;
                  tblInner2.Border.Right.LineStyle = LineStyle.None;
                  tblInner2.Border.Top.LineStyle = LineStyle.None;
                  tblInner2.Border.Bottom.LineStyle = LineStyle.None;

                  Column2 colNo = tblInner2.Columns.Add(2);
                  colNo.CellDefault.Border.LineStyle = LineStyle.None;

                  for (int i = 0; i < tblHighLights.Rows.Count; i++)
                  {
                    Column2 colHS = tblInner2.Columns.Add(4);
                    colHS.CellDefault.Border.LineStyle = LineStyle.None;

                    Column2 colHSD = tblInner2.Columns.Add(2);
                    colHSD.CellDefault.Border.LineStyle = LineStyle.None;
                  }

                  Column2 colHD = tblInner2.Columns.Add(2);
                  colHD.CellDefault.Border.LineStyle = LineStyle.None;

                  // The number and text column widths come from m_pageLineCellWidth and
                  // m_textCellWidth as they stand when the page is built, not from constants.
                  Column2 col1 = tblInner2.Columns.Add(m_pageLineCellWidth);
                  col1.CellDefault.Border.Color = RgbColor.White;
                  col1.CellDefault.Align = TextAlign.Right;

                  Column2 col3 = tblInner2.Columns.Add(m_textCellWidth);
                  col3.CellDefault.Align = TextAlign.Left;
                  col3.CellDefault.Border.Color = RgbColor.White;

                  // An empty first row of m_rowHeight points opens the table, and line rows are
                  // appended after it.
                  Row2 row3 = tblInner2.Rows.Add(m_rowHeight);
                }
                else if (linePage != pageNo.ToString())
                {
                  // Condensed mode: finishing a page means placing it in the next quarter slot of
                  // tblMain, which only happens when tblMain and both inner tables exist.
                  if (tblMain != null && tblInner != null && tblInner2 != null)
                  {
                    if (pageNo != 00)
                    {
                      if (m_firstPageFull.ToLower() == "no" ||
                          (m_firstPageFull.ToLower() == "yes" && document.Pages.Count != 3 && lineNumber == "1"))
                      {
                        Row2 rowCTTL2 = tblInner.Rows.Add(320);
                        Cell2 cellCTTL = rowCTTL2.Cells.Add(tblInner2, 3);
                      }

                      if (PdfType == DynamicPdfReport.PDFType.TRANSCRIPT_CONDENSED)
                      {
                        if (curTable == 1 || curTable == 3)
                        {
                          if (curTable == 1)
                          {
                            page.Elements.Add(rectTransCoverSheetCC1);
                            page.Elements.Add(rectTransCoverSheetCC2);
                          }
                          else if (curTable == 3)
                          {
                            page.Elements.Add(rectTransCoverSheetCC5);
                            page.Elements.Add(rectTransCoverSheetCC6);
                          }
                        }
                        else if (curTable == 2 || curTable == 4)
                        {
                          if (curTable == 2)
                          {
                            page.Elements.Add(rectTransCoverSheetCC3);
                            page.Elements.Add(rectTransCoverSheetCC4);
                          }
                          else if (curTable == 4)
                          {
                            page.Elements.Add(rectTransCoverSheetCC7);
                            page.Elements.Add(rectTransCoverSheetCC8);
                          }
                        }
                      }
                      else if (PdfType == DynamicPdfReport.PDFType.TRANSCRIPT_CONDENSED_PROPER_LAYOUT)
                      {
                        if (curTable == 1 || curTable == 2)
                        {
                          if (curTable == 1)
                          {
                            page.Elements.Add(rectTransCoverSheetCC1);
                            page.Elements.Add(rectTransCoverSheetCC2);
                          }
                          else if (curTable == 2)
                          {
                            page.Elements.Add(rectTransCoverSheetCC5);
                            page.Elements.Add(rectTransCoverSheetCC6);
                          }
                        }
                        else if (curTable == 3)
                        {
                          page.Elements.Add(rectTransCoverSheetCC3);
                          page.Elements.Add(rectTransCoverSheetCC4);
                        }
                        else if (curTable == 4)
                        {
                          page.Elements.Add(rectTransCoverSheetCC7);
                          page.Elements.Add(rectTransCoverSheetCC8);
                        }
                      }

                      // The same condition decides whether the inner page is put into tblMain and
                      // curTable advances. When it fails, the frame above is still drawn but the
                      // slot counter stays where it was.
                      if (m_firstPageFull.ToLower() == "no" ||
                          (m_firstPageFull.ToLower() == "yes" && document.Pages.Count != 3 && lineNumber == "1"))
                      {
                        if (PdfType == DynamicPdfReport.PDFType.TRANSCRIPT_CONDENSED)
                        {
                          if (curTable == 1 || curTable == 3)
                          {
                            rowM = tblMain.Rows.Add(310);
                            if (curTable == 3)
                              tblInner.Y = tblInner.Y - 10;

                            Cell2 cell1 = rowM.Cells.Add(tblInner);
                            cell1.Border.LineStyle = LineStyle.None;

                            curTable++;
                          }
                          else if (curTable == 2 || curTable == 4)
                          {
                            if (curTable == 4)
                              tblInner.Y = tblInner.Y - 10;

                            Cell2 cell2 = rowM.Cells.Add(tblInner);
                            cell2.Border.LineStyle = LineStyle.None;
                            if (curTable == 4)
                            {
                              isFirstPage = false;
                              curTable = 1;
                            }
                            else
                              curTable++;
                          }
                        }
                        else if (PdfType == DynamicPdfReport.PDFType.TRANSCRIPT_CONDENSED_PROPER_LAYOUT)
                        {
                          if (curTable == 1 || curTable == 2)
                          {
                            rowM = tblMain.Rows.Add(310);
                            if (curTable == 2)
                              tblInner.Y = tblInner.Y - 10;

                            Cell2 cell1 = rowM.Cells.Add(tblInner);
                            cell1.Border.LineStyle = LineStyle.None;
                            curTable++;
                          }
                          else if (curTable == 3)
                          {
                            Row2 row1 = tblMain.Rows[0];
                            Cell2 cell2 = row1.Cells.Add(tblInner);
                            cell2.Border.LineStyle = LineStyle.None;
                            curTable++;
                          }
                          else if (curTable == 4)
                          {
                            tblInner.Y = tblInner.Y - 10;

                            Cell2 cell2 = rowM.Cells.Add(tblInner);
                            cell2.Border.LineStyle = LineStyle.None;
                            isFirstPage = false;
                            curTable = 1;
                          }
                        }
                      }

                      tblInner = null;
                      tblInner2 = null;
                    }
                  }

                  // A page attribute that is not an integer makes int.Parse throw here and stops
                  // the walk.
                  pageNo = int.Parse(linePage);

                  // Condensed header table: 350 by 350 at (5, -5), with columns 50, 160 and 50 for
                  // date, name and Page n on a 15-point row, all in white text.
                  tblInner = new Table2(5, -5, 350, 350);
                  tblInner.CellDefault.Border.LineStyle = LineStyle.Solid;
                  tblInner.CellDefault.Padding.Value = 0f;
                  tblInner.CellSpacing = 0;
                  tblInner.CellDefault.Border.Width = 0;
                  tblInner.Border.Width = 0;

                  Column2 col = tblInner.Columns.Add(50);
                  Column2 col2 = tblInner.Columns.Add(160);
                  Column2 col4 = tblInner.Columns.Add(50);

                  // Each header text is sized with getFontSize starting from 8 for its own column
                  // width (50 for date and page, 160 for name); the date and page cells use
                  // Helvetica.
                  float fSize = getFontSize(transcriptDate, m_UserBFontName.Name, 8, 50);
                  Row2 row2 = tblInner.Rows.Add(15, m_UserBFontName, 6);
                  row2.CellDefault.VAlign = VAlign.Center;
                  Cell2 cellDate = row2.Cells.Add(transcriptDate);
                  cellDate.Align = TextAlign.Right;
                  cellDate.Border.Right.LineStyle = LineStyle.None;
                  cellDate.Font = Font.Helvetica;
                  cellDate.FontSize = fSize;
                  cellDate.TextColor = RgbColor.White;

                  Cell2 cellName = row2.Cells.Add(transcriptName);

                  fSize = getFontSize(transcriptName, m_UserBFontName.Name, 8, 160);
                  cellName.FontSize = fSize;
                  cellName.Align = TextAlign.Center;
                  cellName.Border.Right.LineStyle = LineStyle.None;
                  cellName.Border.Left.LineStyle = LineStyle.None;
                  cellName.TextColor = RgbColor.White;

                  fSize = getFontSize("Page " + pageNo.ToString() + "  ", m_UserBFontName.Name, 8, 50);
                  Cell2 cellPageNo = row2.Cells.Add("Page " + pageNo.ToString() + "  ");
                  cellPageNo.Align = TextAlign.Left;
                  cellPageNo.Border.Left.LineStyle = LineStyle.None;
                  cellPageNo.Font = Font.Helvetica;
                  cellPageNo.FontSize = fSize;
                  cellPageNo.TextColor = RgbColor.White;

                  // The line table grows with the number of lines per page: up to 25 lines gives
                  // 310, above 25 up to 27 gives 315, up to 28 gives 320, up to 29 gives 325, and
                  // above 29 gives 335. A missing or unparsable value counts as 25.
                  float nTblInner2Height = 310;
                  float val = 25;
                  if (m_linePerPage != null && m_linePerPage != string.Empty)
                  {
                    try
                    {
                      val = float.Parse(m_linePerPage);
                    }
                    catch
                    {
                      val = 25;
                    }
                  }

                  if (val <= 25)
                    nTblInner2Height = 310;
                  else if (val > 25 && val <= 27)
                    nTblInner2Height = 315;
                  else if (val > 27 && val <= 28)
                    nTblInner2Height = 320;
                  else if (val > 28 && val <= 29)
                    nTblInner2Height = 325;
                  else if (val > 29)
                    nTblInner2Height = 335;

                  // The table is also raised as lines grow: Y 0 up to 28 lines, -2 up to 29, and
                  // -5 beyond. For 30 lines it is 335 tall at Y -5.
                  if (val <= 28)
                    tblInner2 = new Table2(2.5f, 0, 255, nTblInner2Height);
                  else if (val <= 29)
                    tblInner2 = new Table2(2.5f, -2, 255, nTblInner2Height);
                  else
                    tblInner2 = new Table2(2.5f, -5, 255, nTblInner2Height);

                  tblInner2.CellDefault.Padding.Value = -1.5f;
                  tblInner2.CellSpacing = -1.5f;
                  tblInner2.CellDefault.Border.Width = 0;
                  tblInner2.Border.LineStyle = LineStyle.None;
                  tblInner2.Border.Left.LineStyle = LineStyle.None;
                  tblInner2.Border.Right.LineStyle = LineStyle.None;
                  tblInner2.Border.Top.LineStyle = LineStyle.None;
                  tblInner2.Border.Bottom.LineStyle = LineStyle.None;
                  tblInner2.Border.Width = 0;

                  // The column plan matches the full-page table with smaller widths: 1, then 2 and
                  // 0.5 per highlighter, 1, a 20-point number column and a 195-point text column,
                  // so 2H + 4 columns in all.
                  Column2 colNo = tblInner2.Columns.Add(1);
                  colNo.CellDefault.Border.LineStyle = LineStyle.None;

                  for (int i = 0; i < tblHighLights.Rows.Count; i++)
                  {
                    Column2 colHS = tblInner2.Columns.Add(2);
                    colHS.CellDefault.Border.LineStyle = LineStyle.None;

                    Column2 colHSD = tblInner2.Columns.Add(0.5f);
                    colHSD.CellDefault.Border.LineStyle = LineStyle.None;
                  }

                  Column2 colHD = tblInner2.Columns.Add(1);
                  colHD.CellDefault.Border.LineStyle = LineStyle.None;

                  Column2 col1 = tblInner2.Columns.Add(20);
                  col1.CellDefault.Border.Color = RgbColor.White;
                  col1.CellDefault.Align = TextAlign.Right;

                  Column2 col3 = tblInner2.Columns.Add(195);
                  col3.CellDefault.Align = TextAlign.Left;
                  col3.CellDefault.Border.Color = RgbColor.White;

                  // A spacer row opens the table and shrinks as lines grow: 20 up to 27 lines, 15
                  // up to 28, and -2 beyond.
                  Row2 row3 = null;
                  if (val <= 27)
                    row3 = tblInner2.Rows.Add(20);
                  else if (val > 27 && val <= 28)
                    row3 = tblInner2.Rows.Add(15);
                  else
                    row3 = tblInner2.Rows.Add(-2);

                  // The spacer row gets one empty cell per column: 1, plus 2 per highlighter, plus
                  // 1, plus the final 2, matching the 2H + 4 columns.
                  Cell2 cell3 = row3.Cells.Add(string.Empty);
                  for (int i = 0; i < tblHighLights.Rows.Count; i++)
                  {
                    Cell2 cellHS = row3.Cells.Add(string.Empty);
                    Cell2 cellHSD = row3.Cells.Add(string.Empty);
                  }

                  Cell2 cellHD = row3.Cells.Add(string.Empty);

                  cell3 = row3.Cells.Add(string.Empty);
                  cell3 = row3.Cells.Add(string.Empty);
                }
              }

              // A row is added only when the number attribute differs from lineNo as text, so a
              // line node repeating the previous number adds no second row.
              if (isFirstPageFull)
              {
                if (lineNumber != lineNo.ToString())
                {
                  // lineNo is parsed, so the number cell shows 07 as 7 and the next comparison
                  // uses 7. A number that is not an integer makes int.Parse throw.
                  lineNo = int.Parse(lineNumber);

                  // Cells are added in the same order as the columns of tblInner2: spacer, a strip
                  // and white gap per highlighter, spacer, number, text.
                  Row2 row4 = tblInner2.Rows.Add(m_rowHeight);

                  bool bUsedHighLighter = false;
                  Cell2 cell4 = row4.Cells.Add(string.Empty);
                  cell4.BackgroundColor = RgbColor.White;

                  // hiColor ends as the colour of the last highlighted column in table order, so
                  // when several highlighters mark one line, the later one decides the text
                  // background.
                  RgbColor hiColor = RgbColor.White;
                  for (int i = 0; i < tblHighLights.Rows.Count; i++)
                  {
                    // The strip takes the getCeteColor result for the stored name. Any result
                    // other than White marks the line as highlighted and sets Used on that
                    // highlighter's row.
                    RgbColor tempColor = getCeteColor(hColor[i]);
                    Cell2 cellHS = row4.Cells.Add(string.Empty);
                    cellHS.BackgroundColor = tempColor;
                    if (tempColor != RgbColor.White)
                    {
                      hiColor = tempColor;
                      bUsedHighLighter = true;
                      tblHighLights.Rows[i]["Used"] = true;
                    }

                    Cell2 cellHSD = row4.Cells.Add(string.Empty);
                    cellHSD.BackgroundColor = RgbColor.White;
                  }

                  Cell2 cellHD = row4.Cells.Add(string.Empty);
                  cellHD.BackgroundColor = RgbColor.White;

                  // A prefix is written before the text with a period, so prefix Q and text Yes
                  // give Q. Yes. The three leading spaces are removed again by Trim below.
                  string text = String.Empty;
                  if (linePrefix != null && linePrefix != string.Empty)
                    text = "   " + linePrefix + ". " + lineText;
                  else
                    text = lineText;

                  float fLineFontSize = m_lineFontSize;
                  float fFontText = m_lineFontSize;

                  // Highlighted lines use the bold font. Their number and text backgrounds become
                  // a light variant from GetLightColor only when m_bUserHighlightTranscriptText is
                  // set, and stay White otherwise.
                  if (bUsedHighLighter)
                  {
                    RgbColor hiColor1 = RgbColor.White;
                    if (m_bUserHighlightTranscriptText)
                      hiColor1 = GetLightColor(hiColor, m_dUserMinHighlightLightness);
                    Cell2 cell1 = row4.Cells.Add(lineNo.ToString(), m_UserBFontName, fLineFontSize, RgbColor.Black,
                      hiColor1, 0);
                    cell1.Border.Color = RgbColor.White;
                    cell1.Border.Right.Width = 0;
                    cell1.Border.Bottom.Width = 4;

                    cell1.VAlign = VAlign.Center;
                    cell1.Align = TextAlign.Center;

                    // Trim removes outer whitespace, then each run of five spaces becomes one. Ten
                    // spaces become two, because the matches do not overlap.
                    text = Regex.Replace(text.ToString().Trim(), "     ", " ");
                    // Clipping happens only when m_UserwordWrapEnabled is exactly no; clipText
                    // gets the text cell width less 40.
                    if (m_UserwordWrapEnabled == "no")
                    {
                      text = clipText(text, m_UserBFontName.Name, fFontText, m_textCellWidth - 40);
                    }

                    Cell2 cell3 = row4.Cells.Add(text, m_UserBFontName, fFontText, RgbColor.Black,
                      hiColor1, 0);
                    cell3.Border.Color = RgbColor.White;
                    cell3.Border.Left.Width = 0;
                    cell3.Border.Bottom.Width = 4;

                    cell3.VAlign = VAlign.Center;
                    cell3.Align = TextAlign.Justify;
                  }
                  else
                  {
                    // Plain lines use the regular font on a white background with a white bottom
                    // border 4 wide, like the highlighted branch.
                    Cell2 cell1 = row4.Cells.Add(lineNo.ToString(), m_UserFontName, fLineFontSize, RgbColor.Black,
                      RgbColor.White, 0);
                    cell1.Border.Color = RgbColor.White;
                    cell1.Align = TextAlign.Center;
                    cell1.Border.Bottom.Width = 4;
                    cell1.VAlign = VAlign.Center;

                    text = Regex.Replace(text.ToString().Trim(), "     ", " ");

                    if (m_UserwordWrapEnabled == "no")
                    {
                      text = clipText(text, m_UserBFontName.Name, fFontText, m_textCellWidth - 40);
                    }

                    Cell2 cell3 = row4.Cells.Add(text, m_UserFontName, fFontText, RgbColor.Black,
                      RgbColor.White, 0);
                    cell3.Border.Bottom.Width = 4;
                    cell3.VAlign = VAlign.Center;
                    cell3.Border.Color = RgbColor.White;
                    cell3.Align = TextAlign.Justify;
                  }
                }
              }
              else if (lineNumber != lineNo.ToString())
              {
                // Condensed line row: the same cell layout as the full-page row, with a height
                // chosen from the number of lines per page.
                lineNo = int.Parse(lineNumber);

                float nInner2Height = 11.5f;
                float val = 25;
                if (m_linePerPage != null && m_linePerPage != string.Empty)
                {
                  try
                  {
                    val = float.Parse(m_linePerPage);
                  }
                  catch
                  {
                    val = 25;
                  }
                }

                // Row height shrinks as lines grow: 11.5 up to 25, 9.5 up to 26, 7.5 up to 27, 5.5
                // up to 28, 1.5 up to 29, and 0.5 beyond. For 28 lines the row is given 5.5
                // points.
                if (val <= 25)
                  nInner2Height = 11.5f;
                else if (val > 25 && val <= 26)
                  nInner2Height = 9.5f;
                else if (val > 26 && val <= 27)
                  nInner2Height = 7.5f;
                else if (val > 27 && val <= 28)
                  nInner2Height = 5.5f;
                else if (val > 28 && val <= 29)
                  nInner2Height = 1.5f;
                else
                  nInner2Height = .5f;

                // The row is appended to the current tblInner2, which a page change must have
                // created earlier.
                Row2 row4 = tblInner2.Rows.Add(nInner2Height);

                bool bFoundHighlightColor = false;
                Cell2 cell4 = row4.Cells.Add(string.Empty);
                cell4.BackgroundColor = RgbColor.White;

                // The strip loop matches the full-page row: one coloured cell and one white gap
                // per highlighter, marking Used for any non-White strip.
                RgbColor hiColor = RgbColor.White;
                for (int i = 0; i < tblHighLights.Rows.Count; i++)
                {
                  RgbColor tempColor = getCeteColor(hColor[i]);
                  Cell2 cellHS = row4.Cells.Add(string.Empty);
                  cellHS.BackgroundColor = tempColor;
                  if (tempColor != RgbColor.White)
                  {
                    hiColor = tempColor;
                    bFoundHighlightColor = true;
                    tblHighLights.Rows[i]["Used"] = true;
                  }

                  Cell2 cellHSD = row4.Cells.Add(string.Empty);
                  cellHSD.BackgroundColor = RgbColor.White;
                }

                Cell2 cellHD = row4.Cells.Add(string.Empty);
                cellHD.BackgroundColor = RgbColor.White;

                string text = String.Empty;
                if (linePrefix != null && linePrefix != string.Empty)
                  text = "   " + linePrefix + ". " + lineText;
                else
                  text = lineText;

                // setFontsizeAndLineLength is called with the current PdfType before
                // m_linrFontSize_C is read, so the condensed sizes come from that call.
                setFontsizeAndLineLength(PdfType);

                float fLineFontSize = m_linrFontSize_C;
                float fFontText = m_linrFontSize_C;

                // A highlighted line makes the number and text bold and, when
                // m_bUserHighlightTranscriptText is set, tints them. Borders here are 2 wide and
                // clipping uses m_textCellWidth_C less 20.
                if (bFoundHighlightColor)
                {
                  RgbColor hiColor1 = RgbColor.White;
                  if (m_bUserHighlightTranscriptText)
                    hiColor1 = GetLightColor(hiColor, m_dUserMinHighlightLightness);
                  Cell2 cell1 = row4.Cells.Add(lineNo.ToString(),
                    m_UserBFontName_C, fLineFontSize);
                  cell1.Border.Color = RgbColor.White;
                  cell1.Border.Bottom.Width = 2;
                  cell1.BackgroundColor = hiColor1;
                  cell1.VAlign = VAlign.Center;
                  cell1.Align = TextAlign.Center;

                  text = Regex.Replace(text.ToString().Trim(), "     ", " ");
                  if (m_UserwordWrapEnabled == "no")
                  {
                    text = clipText(text, m_UserBFontName_C.Name, fFontText, m_textCellWidth_C - 20);
                  }

                  // The text cell gets the same background as the number cell, so the whole line
                  // reads as one tinted band when tinting is enabled.
                  Cell2 cell3 = row4.Cells.Add(text, m_UserBFontName_C, fFontText);
                  cell3.BackgroundColor = hiColor1;
                  cell3.Border.Color = RgbColor.White;
                  cell3.Border.Bottom.Width = 2;
                  cell3.VAlign = VAlign.Center;
                  cell3.Align = TextAlign.Justify;
                }
                else
                {
                  Cell2 cell1 = row4.Cells.Add(lineNo.ToString() ?? "",
                    m_UserFontName_C, fLineFontSize);
                  cell1.Border.Color = RgbColor.White;
                  cell1.Border.Bottom.Width = 2;
                  cell1.VAlign = VAlign.Center;
                  cell1.Align = TextAlign.Center;

                  text = Regex.Replace(text.ToString().Trim(), "     ", " ");
                  if (m_UserwordWrapEnabled == "no")
                  {
                    text = clipText(text, m_UserFontName_C.Name, fFontText, m_textCellWidth_C - 20);
                  }

                  // Plain condensed text uses m_UserFontName_C with no background set and the same
                  // white bottom border of 2.
                  Cell2 cell3 = row4.Cells.Add(text, m_UserFontName_C, fFontText);
                  cell3.Border.Color = RgbColor.White;
                  cell3.Border.Bottom.Width = 2;
                  cell3.VAlign = VAlign.Center;
                  cell3.Align = TextAlign.Justify;
                }
              }
            }
            else
            {
              // Condensed mode after the switch. Before each line, while slot 1 is next and
              // tblMain exists, the current tblMain is added to the page and replaced by a new
              // one. A borderless page is appended first when isFirstPage is false.
              if (curTable == 1 && tblMain != null)
              {
                string sidebarText = String.Empty;
                if (tblMain != null)
                {
                  page.Elements.Add(tblMain);
                }

                Column2 col1;
                Column2 col2;

                if (!isFirstPage)
                {
                  page = new Page();
                  document.Pages.Add(page);

                  Path pathTransCoverSheet =
                    new Path(50, 150, RgbColor.Blue, RgbColor.Yellow, 3, LineStyle.Solid, true);
                  page.Elements.Add(pathTransCoverSheet);

                  Rectangle rectTransCoverSheet0 = new Rectangle(-5, -10, 525, 710, RgbColor.Black, RgbColor.DimGray,
                    0, LineStyle.None) { CornerRadius = 20 };
                  Rectangle rectTransCoverSheet =
                    new Rectangle(-5, -10, 525, 688, RgbColor.Black, RgbColor.White, 0, LineStyle.None) { CornerRadius = 20 };
                  page.Elements.Add(rectTransCoverSheet0);
                  page.Elements.Add(rectTransCoverSheet);
                  isFirstPage = true;
                }

                tblMain = new Table2(0, -10, 650, 715);

                col1 = tblMain.Columns.Add(255);
                col2 = tblMain.Columns.Add(255);

                tblMain.Border.LineStyle = LineStyle.None;

                tblMain.Border.Bottom.LineStyle = LineStyle.None;
                tblMain.Border.Top.LineStyle = LineStyle.None;
                tblMain.Border.Left.LineStyle = LineStyle.None;
                tblMain.Border.Right.LineStyle = LineStyle.None;
                tblMain.Border.Width = 0;
              }

              // A page change in this mode always closes the pending page with a 320-point row and
              // places it in the next slot, without the firstpagefull conditions used in the
              // branch above.
              if (linePage != pageNo.ToString())
              {
                if (tblMain != null && tblInner != null && tblInner2 != null)
                {
                  if (pageNo != 00)
                  {
                    Row2 rowCTTL2 = tblInner.Rows.Add(320);
                    Cell2 cellCTTL = rowCTTL2.Cells.Add(tblInner2, 3);
                   
                    // The frame pair follows the same slot rules as in the transcript branch:
                    // across the rows for TRANSCRIPT_CONDENSED and down the columns for the proper
                    // layout.
                    if (PdfType == DynamicPdfReport.PDFType.TRANSCRIPT_CONDENSED)
                    {
                      if (curTable == 1 || curTable==3)
                      {
                        if (curTable == 1)
                        {
                          page.Elements.Add(rectTransCoverSheetCC1);
                          page.Elements.Add(rectTransCoverSheetCC2);
                        }
                        else if (curTable == 3)
                        {
                          page.Elements.Add(rectTransCoverSheetCC5);
                          page.Elements.Add(rectTransCoverSheetCC6);
                        }
                      }
                      else if (curTable == 2 || curTable == 4)
                      {
                        if (curTable == 2)
                        {
                          page.Elements.Add(rectTransCoverSheetCC3);
                          page.Elements.Add(rectTransCoverSheetCC4);
                        }
                        else if (curTable == 4)
                        {
                          page.Elements.Add(rectTransCoverSheetCC7);
                          page.Elements.Add(rectTransCoverSheetCC8);
                        }
                      }
                    }
                    else if (PdfType == DynamicPdfReport.PDFType.TRANSCRIPT_CONDENSED_PROPER_LAYOUT)
                    {
                      if (curTable == 1 || curTable == 2)
                      {
                        if (curTable == 1)
                        {
                          page.Elements.Add(rectTransCoverSheetCC1);
                          page.Elements.Add(rectTransCoverSheetCC2);
                        }
                        else if (curTable == 2)
                        {
                          page.Elements.Add(rectTransCoverSheetCC5);
                          page.Elements.Add(rectTransCoverSheetCC6);
                        }
                      }
                      else if (curTable == 3)
                      {
                        page.Elements.Add(rectTransCoverSheetCC3);
                        page.Elements.Add(rectTransCoverSheetCC4);
                      }
                      else if (curTable == 4)
                      {
                        page.Elements.Add(rectTransCoverSheetCC7);
                        page.Elements.Add(rectTransCoverSheetCC8);
                      }
                    }

                    // The placement mirrors the frame: a new row for slot 1 (and for slot 3, or
                    // slot 2 in the proper layout), with the bottom slots raised 10 points.
                    if (PdfType == DynamicPdfReport.PDFType.TRANSCRIPT_CONDENSED)
                    {
                      if (curTable == 1 || curTable == 3)
                      {
                        rowM = tblMain.Rows.Add(310);
                        if (curTable == 3)
                          tblInner.Y = tblInner.Y - 10;

                        Cell2 cell1 = rowM.Cells.Add(tblInner);
                        cell1.Border.LineStyle = LineStyle.None;

                        curTable++;
                      }
                      else if (curTable == 2 || curTable == 4)
                      {
                        if (curTable == 4)
                          tblInner.Y = tblInner.Y - 10;

                        Cell2 cell2 = rowM.Cells.Add(tblInner);
                        cell2.Border.LineStyle = LineStyle.None;
                        if (curTable == 4)
                        {
                          // Wrapping from slot 4 to slot 1 with isFirstPage cleared makes the next
                          // line's slot-1 step append a new page.
                          isFirstPage = false;
                          curTable = 1;
                        }
                        else
                          curTable++;
                      }
                    }
                    else if (PdfType == DynamicPdfReport.PDFType.TRANSCRIPT_CONDENSED_PROPER_LAYOUT)
                    {
                      if (curTable == 1 || curTable == 2)
                      {
                        rowM = tblMain.Rows.Add(310);
                        if (curTable == 2)
                          tblInner.Y = tblInner.Y - 10;

                        Cell2 cell1 = rowM.Cells.Add(tblInner);
                        cell1.Border.LineStyle = LineStyle.None;
                        curTable++;
                      }
                      else if (curTable == 3)
                      {
                        Row2 row1 = tblMain.Rows[0];
                        Cell2 cell2 = row1.Cells.Add(tblInner);
                        cell2.Border.LineStyle = LineStyle.None;
                        curTable++;
                      }
                      else if (curTable == 4)
                      {
                        tblInner.Y = tblInner.Y - 10;

                        Cell2 cell2 = rowM.Cells.Add(tblInner);
                        cell2.Border.LineStyle = LineStyle.None;
                        isFirstPage = false;
                        curTable = 1;
                      }
                    }

                    tblInner = null;
                    tblInner2 = null;
                  }
                }

                // The new condensed inner page is built exactly as in the branch above: a header
                // row, a line table sized by lines per page, and a spacer row.
                pageNo = int.Parse(linePage);

                tblInner = new Table2(5, -5, 350, 350);
                tblInner.CellDefault.Border.LineStyle = LineStyle.Solid;
                tblInner.CellDefault.Padding.Value = 0f;
                tblInner.CellSpacing = 0;
                tblInner.CellDefault.Border.Width = 0;
                tblInner.Border.Width = 0;

                Column2 col = tblInner.Columns.Add(50);
                Column2 col2 = tblInner.Columns.Add(160);
                Column2 col4 = tblInner.Columns.Add(50);

                float fSize = getFontSize(transcriptDate, m_UserBFontName.Name, 8, 50);
                Row2 row2 = tblInner.Rows.Add(15, m_UserBFontName, 6);
                row2.CellDefault.VAlign = VAlign.Center;
                Cell2 cellDate = row2.Cells.Add(transcriptDate);
                cellDate.Align = TextAlign.Right;
                cellDate.Border.Right.LineStyle = LineStyle.None;
                cellDate.Font = Font.Helvetica;
                cellDate.FontSize = fSize;
                cellDate.TextColor = RgbColor.White;

                Cell2 cellName = row2.Cells.Add(transcriptName);

                fSize = getFontSize(transcriptName, m_UserBFontName.Name, 8, 160);
                cellName.FontSize = fSize;
                cellName.Align = TextAlign.Center;
                cellName.Border.Right.LineStyle = LineStyle.None;
                cellName.Border.Left.LineStyle = LineStyle.None;
                cellName.TextColor = RgbColor.White;

                fSize = getFontSize("Page " + pageNo.ToString() + "  ", m_UserBFontName.Name, 8, 50);

                Cell2 cellPageNo = row2.Cells.Add("Page " + pageNo.ToString() + "  ");
                cellPageNo.Align = TextAlign.Left;
                cellPageNo.Border.Left.LineStyle = LineStyle.None;
                cellPageNo.Font = Font.Helvetica;
                cellPageNo.FontSize = fSize;
                cellPageNo.TextColor = RgbColor.White;

                // For example, 27 lines per page gives a 315-point table at Y 0 with a 20-point
                // spacer row, and 29 lines gives 325 at Y -2 with a -2 spacer row.
                float nTblInner2Height = 310;
                float val = 25;
                if (m_linePerPage != null && m_linePerPage != string.Empty)
                {
                  try
                  {
                    val = float.Parse(m_linePerPage);
                  }
                  catch
                  {
                    val = 25;
                  }
                }

                if (val <= 25)
                  nTblInner2Height = 310;
                else if (val > 25 && val <= 27)
                  nTblInner2Height = 315;
                else if (val > 27 && val <= 28)
                  nTblInner2Height = 320;
                else if (val > 28 && val <= 29)
                  nTblInner2Height = 325;
                else if (val > 29)
                  nTblInner2Height = 335;

                if (val <= 28)
                  tblInner2 = new Table2(2.5f, 0, 255, nTblInner2Height);
                else if (val <= 29)
                  tblInner2 = new Table2(2.5f, -2, 255, nTblInner2Height);
                else
                  tblInner2 = new Table2(2.5f, -5, 255, nTblInner2Height);
                tblInner2.CellDefault.Padding.Value = -1.5f;
                tblInner2.CellSpacing = -1.5f;
                tblInner2.CellDefault.Border.Width = 0;
                tblInner2.Border.LineStyle = LineStyle.None;
                tblInner2.Border.Left.LineStyle = LineStyle.None;
                tblInner2.Border.Right.LineStyle = LineStyle.None;
                tblInner2.Border.Top.LineStyle = LineStyle.None;
                tblInner2.Border.Bottom.LineStyle = LineStyle.None;
                tblInner2.Border.Width = 0;

                Column2 colNo = tblInner2.Columns.Add(1);
                colNo.CellDefault.Border.LineStyle = LineStyle.None;

                for (int i = 0; i < tblHighLights.Rows.Count; i++)
                {
                  Column2 colHS = tblInner2.Columns.Add(2);
                  colHS.CellDefault.Border.LineStyle = LineStyle.None;

                  Column2 colHSD = tblInner2.Columns.Add(0.5f);
                  colHSD.CellDefault.Border.LineStyle = LineStyle.None;
                }

                Column2 colHD = tblInner2.Columns.Add(1);
                colHD.CellDefault.Border.LineStyle = LineStyle.None;

                Column2 col1 = tblInner2.Columns.Add(20);
                col1.CellDefault.Border.Color = RgbColor.White;
                col1.CellDefault.Align = TextAlign.Right;

                Column2 col3 = tblInner2.Columns.Add(195);
                col3.CellDefault.Align = TextAlign.Left;
                col3.CellDefault.Border.Color = RgbColor.White;

                Row2 row3 = null;
                if (val <= 27)
                  row3 = tblInner2.Rows.Add(20);
                else if (val > 27 && val <= 28)
                  row3 = tblInner2.Rows.Add(15);
                else
                  row3 = tblInner2.Rows.Add(-2);

                // One empty cell per column keeps the spacer row aligned with the 2H + 4 columns
                // of tblInner2.
                Cell2 cell3 = row3.Cells.Add(string.Empty);

                for (int i = 0; i < tblHighLights.Rows.Count; i++)
                {
                  Cell2 cellHS = row3.Cells.Add(string.Empty);
                  Cell2 cellHSD = row3.Cells.Add(string.Empty);
                }

                Cell2 cellHD = row3.Cells.Add(string.Empty);

                cell3 = row3.Cells.Add(string.Empty);
                cell3 = row3.Cells.Add(string.Empty);
              }

              // CREATE ROWS BELOW THE SETUP ROW ABOVE
              setFontsizeAndLineLength(PdfType);
              // The line row is added unless its number matches lineNo as text; a matching number
              // on a later page still adds nothing.
              if (lineNumber != lineNo.ToString())
              {
                lineNo = int.Parse(lineNumber);

                float nInner2Height = 11.5f;
                float val = 25;
                if (m_linePerPage != null && m_linePerPage != string.Empty)
                {
                  try
                  {
                    val = float.Parse(m_linePerPage);
                  }
                  catch
                  {
                    val = 25;
                  }
                }

                // Same height ladder as above: 26 lines give 9.5, and an unparsable linesperpage
                // counts as 25 and gives 11.5.
                if (val <= 25)
                  nInner2Height = 11.5f;
                else if (val > 25 && val <= 26)
                  nInner2Height = 9.5f;
                else if (val > 26 && val <= 27)
                  nInner2Height = 7.5f;
                else if (val > 27 && val <= 28)
                  nInner2Height = 5.5f;
                else if (val > 28 && val <= 29)
                  nInner2Height = 1.5f;
                else
                  nInner2Height = .5f;

                // The row goes into tblInner2, which is null if no page change has built one since
                // the last placement.
                Row2 row4 = tblInner2.Rows.Add(nInner2Height);

                bool bFoundHighlightColor = false;
                Cell2 cell4 = row4.Cells.Add(string.Empty);
                cell4.BackgroundColor = RgbColor.White;

                // As elsewhere, each highlighter contributes a coloured strip and a white gap, and
                // a non-White strip marks that highlighter Used.
                RgbColor hiColor = RgbColor.White;
                for (int i = 0; i < tblHighLights.Rows.Count; i++)
                {
                  RgbColor tempColor = getCeteColor(hColor[i]);
                  Cell2 cellHS = row4.Cells.Add(string.Empty);
                  cellHS.BackgroundColor = tempColor;
                  if (tempColor != RgbColor.White)
                  {
                    hiColor = tempColor;
                    bFoundHighlightColor = true;
                    tblHighLights.Rows[i]["Used"] = true;
                  }

                  Cell2 cellHSD = row4.Cells.Add(string.Empty);
                  cellHSD.BackgroundColor = RgbColor.White;
                }

                Cell2 cellHD = row4.Cells.Add(string.Empty);
                cellHD.BackgroundColor = RgbColor.White;

                // The prefix form is the same as in the other branches; the leading spaces
                // disappear in the Trim below.
                string text = String.Empty;
                if (linePrefix != null && linePrefix != string.Empty)
                  text = "   " + linePrefix + ". " + lineText;
                else
                  text = lineText;

                // The sizes are refreshed again right before the condensed font size is read.
                setFontsizeAndLineLength(PdfType);

                float fLineFontSize = m_linrFontSize_C;
                float fFontText = m_linrFontSize_C;

                // Highlighted condensed lines use the bold condensed font, an optional light tint
                // and a white bottom border 2 wide.
                if (bFoundHighlightColor)
                {
                  RgbColor hiColor1 = RgbColor.White;
                  if (m_bUserHighlightTranscriptText)
                    hiColor1 = GetLightColor(hiColor, m_dUserMinHighlightLightness);
                  Cell2 cell1 = row4.Cells.Add(lineNo.ToString(),
                    m_UserBFontName_C, fLineFontSize);
                  cell1.Border.Color = RgbColor.White;
                  cell1.Border.Bottom.Width = 2;
                  cell1.BackgroundColor = hiColor1;
                  cell1.VAlign = VAlign.Center;
                  cell1.Align = TextAlign.Center;

                  text = Regex.Replace(text.ToString().Trim(), "     ", " ");
                  if (m_UserwordWrapEnabled == "no")
                  {
                    text = clipText(text, m_UserBFontName_C.Name, fFontText, m_textCellWidth_C - 20);
                  }

                  // Text clipping for highlighted rows uses the bold condensed font name, matching
                  // the font the cell is drawn in.
                  Cell2 cell3 = row4.Cells.Add(text, m_UserBFontName_C, fFontText);
                  cell3.BackgroundColor = hiColor1;
                  cell3.Border.Color = RgbColor.White;
                  cell3.Border.Bottom.Width = 2;
                  cell3.VAlign = VAlign.Center;
                  cell3.Align = TextAlign.Justify;
                }
                else
                {
                  Cell2 cell1 = row4.Cells.Add(lineNo.ToString() ?? "",
                    m_UserFontName_C, fLineFontSize);
                  cell1.Border.Color = RgbColor.White;
                  cell1.Border.Bottom.Width = 2;
                  cell1.VAlign = VAlign.Center;
                  cell1.Align = TextAlign.Center;

                  text = Regex.Replace(text.ToString().Trim(), "     ", " ");
                  if (m_UserwordWrapEnabled == "no")
                  {
                    text = clipText(text, m_UserFontName_C.Name, fFontText, m_textCellWidth_C - 20);
                  }

                  // Plain condensed rows use the regular condensed font for both the clip
                  // measurement and the cell.
                  Cell2 cell3 = row4.Cells.Add(text, m_UserFontName_C, fFontText);
                  cell3.Border.Color = RgbColor.White;
                  cell3.Border.Bottom.Width = 2;
                  cell3.VAlign = VAlign.Center;
                  cell3.Align = TextAlign.Justify;
                }
              }
            }
          }
          else if (xnod.Name.ToLower() == "times")
          {
            // A times node is passed whole to addTimes, and the loop below still visits its child
            // nodes afterwards.
            addTimes(document, xnod);
          }
          else if (xnod.Name.ToLower() == "time")
          {
            // A time node is passed to addTime.
            addTime(document, xnod);
          }

          // Children are handled after their parent, in document order and one level deeper. Each
          // child relies on the state fields left by the parent and by earlier siblings.
          if (xnod.HasChildNodes)
            for (xnode = xnod.FirstChild; xnode != null; xnode = xnode.NextSibling)
            {
              // The recursion depth follows the XML nesting, with no limit of its own.
              createCurvedTranscriptCondensed(xnode, intLevel + 1, document);
            }
        }
      }
    }
  }
}
