/*
 * Turns a single objection report into a one-sheet Excel workbook. Designation scenes from the
 * report's script become elements per designation column (designations, and for the Transcript
 * arrangement also deposition headers and gap transcript text), with matching objections,
 * responses and rulings attached. GenerateObjectionReport then places each element at a row from
 * GetCurrentRow and writes it. GetCurrentRow relies on the VerticalRange already stored on earlier
 * elements, so elements must be written in list order. Loading increments UsageCount on the
 * columns' content items, and CheckTranscripts reads those counts afterwards. Cell text is wrapped
 * at 30 characters by WriteSplit, GetSplitText and GetWord.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OfficeOpenXml;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Reporting;
using OblaRo.Threading;
using Color = OblaRo.Drawing.Color;

namespace OblaRo.Services
{
	/// <summary>
	/// A new instance is created for each dependency; the only state it holds is the designations
	/// context, while the loading methods change UsageCount on the report's own column content.
	/// </summary>
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IExcelReportingEngine))]
	public class ExcelReportingEngine : ServiceBase, IExcelReportingEngine
	{
		public ExcelReportingEngine(IDesignationsContext designationsContext, System.Lazy<IOblaRoContext> oblaRoContext) :
			base(oblaRoContext)
		{
			this.DesignationsContext = designationsContext;
		}

		
		/// <summary>
		/// Exactly one report is accepted, since the count must be between 1 and 1. Only an
		/// ObjectionReport produces a file; any other report type yields an already completed task
		/// whose result is null.
		/// </summary>
		public Task<string> Generate(IReadOnlyArray<Report> reports, string outputPath, IExecutionStatus status)
		{
			Guard.IsCountBetween(1, 1, reports, nameof(reports));
			var report = reports[ 0 ];
			Guard.IsNotNull(report, nameof(report), LogLevel.Error);

			if (report is ObjectionReport objectionReport) {
				return GenerateObjectionReport(objectionReport, outputPath, status);
			}

			return Task.FromResult((string)null);
		}

		
		protected async Task<string> GenerateObjectionReport(ObjectionReport report, string outputPath, IExecutionStatus status)
		{
			// The empty name case is handled by Trim, e.g. Id "S1" with an empty Name gives "S1"
			// rather than "S1 ".
			status.Message = $"{report.Script.Id} {report.Script.Name}".Trim();

			var filePath = OblaRoContext.FileManager.GetFirstAvailableFilePath(outputPath);

			// The open case is read later when transcript lines are fetched for the Transcript
			// arrangement.
			if (this.OblaRoContext.Case == null) {
				throw new Exception("No case is opened.");
			}

			// Elements are built before the check because building them is what raises UsageCount
			// on matched objections, and CheckTranscripts depends on those counts.
			var rootElements = await CreateRootElements(report);
			CheckTranscripts(rootElements, report);

			using (var pkg = new ExcelPackage(new FileInfo(filePath))) {
				// WriteHeader fills row 1 and returns the range 1..1, so element rows start at 2.
				var worksheet = pkg.Workbook.Worksheets.Add("Report");

				var range = WriteHeader(worksheet, report);

				int currentElementIndex = 0;
				int row = range.End + 1;

				foreach (var element in rootElements) {
					// The row is computed from the VerticalRange of earlier elements, which is
					// only set after each element is written below.
					var currentRow = this.GetCurrentRow(row, currentElementIndex, rootElements, report);

					switch (element) {
						case DesignationElement de:
							range = this.WriteDesignation(worksheet, de, currentRow, report);
							break;
						case DepositionHeaderElement dhEl:
							range = this.WriteDepositionHeader(worksheet, dhEl, currentRow, report);
							break;
						case TranscriptTextElement ttEl:
							range = this.WriteTranscriptText(worksheet, ttEl, currentRow, report);
							break;
					}

					element.VerticalRange = range;

					currentElementIndex++;
				}

				pkg.Workbook.Calculate();

				pkg.Save();
			}

			// The path is returned after the package is disposed, so the file has been written by
			// then.
			return filePath;
		}

		/// <summary>
		/// Raises when some objection was never matched and its deposition has no element in the
		/// report, naming each such deposition id. Unused objections whose deposition does have
		/// elements pass silently.
		/// </summary>
		public void CheckTranscripts(IReadOnlyList<DepositionElement> elements,  ObjectionReport report)
		{
			// Fast path: if every objection in every objections-type column has been used at least
			// once, nothing can be missing.
			if (report.Columns.OfType<ObjectionsColumnBase>().All(c => c.Content.All(o => o.UsageCount > 0)))
				return;

			var depoIds = new List<string>();
			foreach (var column in report.Columns.OfType<ObjectionsColumnBase>()) {
				var ids = column.Content.SelectDistinctToArray(i => i.DepositionId, StringComparer.OrdinalIgnoreCase);
				depoIds.AddRange(ids);
			}
			depoIds.Dedupe(StringComparer.OrdinalIgnoreCase);

			// Ids are compared without case in Except, so element id "a" covers objection id "A";
			// with objection ids "A" and "b" and only element "a", the message names "b".
			var deposIds = elements.SelectDistinctToArray(e => e.Deposition.Id);

			IReadOnlyArray<string> notFound = depoIds.Except(deposIds, StringComparer.OrdinalIgnoreCase).ToReadOnly();
			if (notFound.Count > 0) {
				throw new Exception($"Transcript(s) not found: '{string.Join("', '", notFound.Distinct())}'.");
			}
		}

		/// <summary>
		/// Chooses the first row for the element at currentElementIndex; every earlier element must
		/// already carry its VerticalRange. The first element always starts at startRow.
		/// </summary>
		public int GetCurrentRow(int startRow, int currentElementIndex, IReadOnlyList<DepositionElement> elements, ObjectionReport report)
		{
			var currentElement = elements[ currentElementIndex ];
			var column = currentElement.Column;
			int row;

			switch (report.DesignationArrangement) {
				case DesignationArrangement.Stacked when currentElementIndex == 0:
				case DesignationArrangement.Transcript when currentElementIndex == 0:
					return startRow;

				case DesignationArrangement.StackedOffset when currentElementIndex == 0:
					return startRow;

				// StackedOffset ignores columns: each element starts just below the previous one,
				// so columns step down diagonally.
				case DesignationArrangement.StackedOffset:
					return elements[ currentElementIndex - 1 ].VerticalRange.End + 1;

				// Text in the Transcript arrangement and every Stacked element go directly below
				// the last earlier element in the same column, or at startRow if it is the first
				// there.
				case DesignationArrangement.Transcript when currentElement is TranscriptTextElement:
				case DesignationArrangement.Stacked:
					for (int i = currentElementIndex - 1; i >= 0; i--) {
						//Find the last element in the current column.
						var elementInColumn = elements[ i ];

						if (elementInColumn.Column == column)
							return elementInColumn.VerticalRange.End + 1;
					}

					return startRow;

				// For deposition headers and designations in the Transcript arrangement the result
				// is the larger of the row after the latest same-column element and the row after
				// the latest same-column designation. Example: text ending at 20 after a
				// designation ending at 25 gives 26.
				case DesignationArrangement.Transcript:
					row = -1;
					for (int i = currentElementIndex - 1; i >= 0; i--) {
						//Find the last element in the current column.
						var elementInColumn = elements[ i ];

						if (elementInColumn.Column == column) {
							if (elementInColumn is DesignationElement) {
								return Math.Max(row, elementInColumn.VerticalRange.End + 1);
							}
							else if (row == -1) {
								row = elementInColumn.VerticalRange.End + 1;
							}
						}
					}

					return Math.Max(row, startRow); ;

				default:
					throw new ArgumentException($"Unknown designation arrangement: '{report.DesignationArrangement}'");
			}
		}

		/// <summary>
		/// Returns the 1-based sheet column by summing the Span of the preceding report columns.
		/// Spans 3, 1, 2 put the third column at 1 + 3 + 1 = 5. A column not in the report gets the
		/// column after the last one.
		/// </summary>
		public int GetColumnNumber(ObjectionReportColumn column, ObjectionReport report)
		{
			int n = 1;

			foreach (var currentColumn in report.Columns) {
				if (currentColumn == column) {
					return n;
				}

				n += currentColumn.Span;
			}
			
            return n;
		}

		#region LoadDepositions

		/// <summary>
		/// At least one designations column is required. Only scenes whose attachment is a
		/// Designation are used; the Transcript arrangement takes a separate path that interleaves
		/// transcript text.
		/// </summary>
		protected async Task<IReadOnlyArray<DepositionElement>> CreateRootElements(ObjectionReport report)
		{
			var segment = report.Script;

			var columns = report.Columns.ToReadOnlyWhereOfType<DesignationsColumn>();
			if (columns.Count == 0) {
				throw new Exception("Missing designation column.");
			}

			var highlighterIds = columns
				.SelectMany(c => c.HighlighterIds)
				.SelectDistinctToArray()
				.AsReadOnlyArray();

			var highlighters = await DesignationsContext.GetHighlighters();

			// Children must be loaded before segment.Children is read; Cast throws if a child is
			// not an ISceneRecord.
			await segment.LoadChildren(OblaRoContext.Repository);

			var scenes = segment.Children
				.Cast<ISceneRecord>()
				.Where(s => s.Attachment is Designation)
				.ToReadOnly();

			if (report.DesignationArrangement == DesignationArrangement.Transcript) {
				return await this.CreateRootElementsWithTranscript(scenes, columns, highlighters, report);
			}

			var elements = new List<DepositionElement>();
			// A scene whose highlighter is listed in several designation columns yields one
			// element per such column, in scene order and then column order. Scenes with an
			// unknown highlighter yield nothing.
			foreach (var scene in scenes) {
				var designation = scene.Attachment as Designation;
				if (designation != null && highlighterIds.Contains(designation.Limit.HighlighterId)) {
					var highlighter = highlighters.FirstOrDefault(h => h.Id == designation.Limit.HighlighterId);

					if (highlighter != null) {
						foreach (var column in columns.Where(c => c.HighlighterIds.Contains(designation.Limit.HighlighterId)).ToReadOnly()) {
							var el = this.CreateDesignationElement(scene, highlighter, column, report);
							elements.Add(el);
						}
					}
				}
			}

			return elements.AsReadOnlyArray<DepositionElement>();
		}

		/// <summary>
		/// Produces elements column by column, then deposition by deposition. Each group is a
		/// header, then for each designation the transcript lines between it and the previous one
		/// followed by the designation, and finally the transcript lines after the last
		/// designation.
		/// </summary>
		protected async Task<IReadOnlyArray<DepositionElement>> CreateRootElementsWithTranscript(IReadOnlyArray<ISceneRecord> scenes, IReadOnlyArray<DesignationsColumn> columns, IReadOnlyArray<Highlighter> highlighters, ObjectionReport report)
		{
			var elements = new List<DepositionElement>();

			var depositions = scenes.Select(s => (s.Attachment as Designation)?.Parent?.Parent)
				.Distinct()
				.ToReadOnly();

			// Deposition children are loaded here because WriteDepositionHeader later reads their
			// first and last limits.
			await OblaRoContext.Repository.LoadChildren(depositions);

			foreach (var column in columns) {
				var designationHighlighters = column.HighlighterIds;

				foreach (var deposition in depositions) {
					var deposScenes = scenes
						.Where(s => {
							var designation = s.Attachment as Designation;
							if (designation != null) {
								if (designation.Parent?.Parent?.Id == deposition.Id) {
									return designationHighlighters.Contains(designation.Limit.HighlighterId);
								}
							}
							return false;
						})
						.ToReadOnly();

					// A deposition without transcript lines is skipped completely, so its
					// designations get no element and CheckTranscripts may then report it.
					if (deposScenes.Count > 0 && deposition.TryGetTranscriptLines(this.OblaRoContext.Case, out var lines)) {
						var dhEl = new DepositionHeaderElement(){Column = column, Deposition = deposition};
						elements.Add(dhEl);

						DesignationElement prevDesignationEl = null;
						int start, end, count;

						foreach (var scene in deposScenes) {
							var designation = scene.Attachment as Designation;

							// Scenes whose highlighter is unknown are skipped and do not split the
							// gap text.
							var highlighter = highlighters.FirstOrDefault(h => h.Id == designation?.Limit.HighlighterId);
							if (highlighter != null) {
								var designationEl = this.CreateDesignationElement(scene, highlighter, column, report);

								// The gap covers the lines strictly between the previous
								// designation's last line and this one's first line. Previous last
								// at index 9 and current first at 15 give start 10, end 14, count
								// 5. If the two are adjacent, count is 0 and no text element is
								// added.
								start = lines.FindLineIndex(prevDesignationEl?.Designation.Limit.LastPageLine) + 1;
								end = lines.FindLineIndex(designation.Limit.FirstPageLine) - 1;
								count = end - start + 1;

								if (count > 0) {
									var elLines = lines.Skip(start).Take(count).ToReadOnly();
									var ttEl = new TranscriptTextElement(){Column = column, Deposition = deposition, Lines = elLines};
									elements.Add(ttEl);
								}

								elements.Add(designationEl);
								prevDesignationEl = designationEl;
							}
						}

						// Trailing text runs to the end of the transcript. With 100 lines and a
						// last designation ending at index 79: start 80, end 99, count 20.
						start = lines.FindLineIndex(prevDesignationEl?.Designation.Limit.LastPageLine) + 1;
						end = lines.Count - 1;
						count = end - start + 1;

						if (count > 0) {
							var elLines = lines.Skip(start).Take(count).ToReadOnly();
							var ttEl = new TranscriptTextElement(){Column = column, Deposition = deposition, Lines = elLines};
							elements.Add(ttEl);
						}
					}
				}
			}

			return elements.AsReadOnlyArray<DepositionElement>();
		}

		/// <summary>
		/// Objection columns are linked by position: those whose ObjectingToColumnIndex equals this
		/// designation column's index in report.Columns. Responses and rulings are linked the same
		/// way to the objection column's index, so reordering report.Columns changes which columns
		/// attach.
		/// </summary>
		protected DesignationElement CreateDesignationElement(ISceneRecord scene, Highlighter highlighter, DesignationsColumn column, ObjectionReport report)
		{
			var columns = report.Columns;

			var designation = scene.Attachment as Designation;
			Guard.IsNotNull(designation, nameof(designation), LogLevel.Error);

			var designationEl = new DesignationElement(){Column = column, Designation = designation, Deposition = designation.Parent?.Parent, Highlighter = highlighter, Lines = designation.GetText(false, this.OblaRoContext.FileManager), Scene = scene};

			int dcIndex = columns.IndexOf(column);

			var objecionCols = columns.OfType<ObjectionsColumn>().Where(c => c.ObjectingToColumnIndex == dcIndex)
				.ToReadOnly();

			foreach (var objCol in objecionCols) {
				var objectionEls = this.LoadObjections(objCol, designationEl, report);
				designationEl.Objections.AddRange(objectionEls);

				int ocIndex = columns.IndexOf(objCol);

				var responseCols = columns.OfType<ResponsesColumn>()
					.Where(c => c.RespondingToColumnIndex == ocIndex)
					.ToReadOnly();

				foreach (var resCol in responseCols) {
					foreach (var objectionEl in objectionEls) {
						var responseEls = this.LoadResponses(resCol, objectionEl);
						objectionEl.Responses.AddRange(responseEls);
					}
				}

				var rulingCols = columns.OfType<RulingsColumn>()
					.Where(c => c.RespondingToColumnIndex == ocIndex)
					.ToReadOnly();

				foreach (var rulCol in rulingCols) {
					foreach (var objectionEl in objectionEls) {
						var rulingEls = this.LoadRulings(rulCol, objectionEl);
						objectionEl.Rulings.AddRange(rulingEls);
					}
				}
			}

			return designationEl;
		}

		/// <summary>
		/// Content is filled on first use. Unless duplicates are allowed, an objection already used
		/// is skipped, so the first designation element built that matches it claims it. Each match
		/// raises UsageCount, which CheckTranscripts reads.
		/// </summary>
		protected IReadOnlyArray<ObjectionElement> LoadObjections(ObjectionsColumn column, DesignationElement designationEl, ObjectionReport report)
		{
			var objectionEls = new List<ObjectionElement>();

			if (column.Content.Count == 0) {
				column.FillContent(this.OblaRoContext.FileManager);
			}

			foreach (var ob in column.Content) {
				if (!column.AllowDuplicateObjections && ob.UsageCount > 0)
					continue;

				if (ob.Matches(designationEl?.Designation?.Parent?.Parent?.Id, designationEl?.Designation?.Limit?.PageLineRange ?? PageLineRange.Empty, false)) {
					var objectionEl = new ObjectionElement(){ObjectedTo = designationEl, Column = column, Objection = ob};
					objectionEls.Add(objectionEl);

					ob.UsageCount++;
				}
			}

			return objectionEls.AsReadOnlyArray<ObjectionElement>();
		}

		/// <summary>
		/// Responses are matched against the objection's own range, not the designation's. There is
		/// no usage check, so one response can attach to several objections and raise its count
		/// each time.
		/// </summary>
		protected IReadOnlyArray<ResponseElement> LoadResponses(ResponsesColumn column, ObjectionElement objectionEl)
		{
			var responseEls = new List<ResponseElement>();

			if (column.Content.Count == 0) {
				column.FillContent(this.OblaRoContext.FileManager);
			}

			foreach (var response in column.Content) {
				var deposId = objectionEl?.ObjectedTo?.Designation?.Parent?.Parent?.Id;
				var range = objectionEl?.Objection?.Range ?? PageLineRange.Empty;
				if (response.Matches(deposId, range, true)) {
					var responseEl = new ResponseElement(){RespondedTo = objectionEl, Column = column, Response = response};
					responseEls.Add(responseEl);

					response.UsageCount++;
				}
			}

			return responseEls.AsReadOnlyArray<ResponseElement>();
		}

		/// <summary>
		/// Uses the same matching as LoadResponses, against the objection's deposition and range.
		/// </summary>
		protected IReadOnlyArray<RulingElement> LoadRulings(RulingsColumn column, ObjectionElement objectionEl)
		{
			var rulingEls = new List<RulingElement>();

			if (column.Content.Count == 0) {
				column.FillContent(this.OblaRoContext.FileManager);
			}

			foreach (var ruling in column.Content) {
				var deposId = objectionEl?.ObjectedTo?.Designation?.Parent?.Parent?.Id;
				var range = objectionEl?.Objection?.Range ?? PageLineRange.Empty;
				if (ruling.Matches(deposId, range, true)) {
					var rulingEl = new RulingElement(){RespondedTo = objectionEl, Column = column, Ruling = ruling};
					rulingEls.Add(rulingEl);

					ruling.UsageCount++;
				}
			}

			return rulingEls.AsReadOnlyArray<RulingElement>();
		}

		#endregion

		#region Write Report

		/// <summary>
		/// Writes row 1. A column spanning several sheet columns is merged, and its widths are
		/// applied up to Span entries. A thin left border is set on the whole sheet column just
		/// after each report column, separating it from the next one.
		/// </summary>
		protected Int32Range WriteHeader(ExcelWorksheet worksheet, ObjectionReport report)
		{
			var columns = report.Columns;
			
			int column = 1;
			foreach (var col in columns) {
				var cell = worksheet.Cells[1, column, 1, column + col.Span - 1];
				if (col.Span > 1) {
					cell.Merge = true;

					for (int i = 0; i < col.Widths.Count && i < col.Span; i++) {
						worksheet.Column(column + i).Width = col.Widths[ i ];
					}
				}
				else {
					if (col.Widths.Count > 0) {
						worksheet.Column(column).Width = col.Widths[ 0 ];
					}
				}

				worksheet.Column(column + col.Span).Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
				cell.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
				cell.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
				AddRichText(cell, col.Header, true);
				column += col.Span;
			}

			return new Int32Range(1, 1);
		}

		/// <summary>
		/// Only resolves the sheet column before writing the lines.
		/// </summary>
		protected Int32Range WriteTranscriptText(ExcelWorksheet worksheet, TranscriptTextElement el, int row, ObjectionReport report)
		{
			int column = this.GetColumnNumber(el.Column, report);

			var range = this.WriteTranscriptText(worksheet, el, column, row);
			return new Int32Range(range.Begin,range.End);
		}

		protected Int32Range WriteDesignation(ExcelWorksheet worksheet, DesignationElement el, int row, ObjectionReport report)
		{
			int column = this.GetColumnNumber(el.Column, report);

			int oRow = row;
			int trEnd, trEndMax;

			var designationHasHeader = report.DesignationArrangement != DesignationArrangement.Transcript;
			var highlightText = report.DesignationArrangement == DesignationArrangement.Transcript;

			if (designationHasHeader) {
				var dhRange = this.WriteDesignationHeader(worksheet, el, column, row);
				row = dhRange.End + 1;
			}

			// A DesignationElement is passed where a TranscriptTextElement is expected, so its
			// Lines are written like transcript text.
			var trRange = this.WriteTranscriptText(worksheet, el, column, row, el.Highlighter.Color, highlightText);
			row = trRange.End + 1;
			trEnd = trRange.End;

			if (designationHasHeader) {
				trEnd = this.WriteDesignationFooter(worksheet, el, column, row).End;
			}

			trEndMax = oRow;

			if (el.Objections.Any()) {
				ObjectionReportColumn lastColumn = null;

				foreach (var objEl in el.Objections) {
					if (objEl.Column != lastColumn) {
						if (designationHasHeader) {
							row = oRow + 1;
						}
						else {
							row = oRow;
						}
						
						lastColumn = objEl.Column;
					}

					var objRange = this.WriteObjection(worksheet, objEl, row, 1, report);
					row = objRange.End + 1;

					if (objRange.End > trEndMax) {
						trEndMax = objRange.End;
					}
				}
			}
			
			int end = Math.Max(trEnd, trEndMax);
			return new Int32Range(oRow, end);
		}

		
		/// <summary>
		/// Format and colour depend on the objection's side. The first non-empty piece of the
		/// format, split at the objection placeholder, is written bold as a label, and the
		/// objection text continues on the same wrapped line. Responses and rulings each restart at
		/// the objection's first row in their own columns.
		/// </summary>
		protected Int32Range WriteObjection(ExcelWorksheet worksheet, ObjectionElement el, int row, int padAfter, ObjectionReport report)
		{
			int oRow = row;
			int column = this.GetColumnNumber(el.Column, report);

			var format = el.Objection.Side == DepositionSide.Plaintiff ? el.Column.PlaintiffFormat : el.Column.DefendantFormat;
			var color = el.Objection.Side == DepositionSide.Plaintiff ? el.Column.PlaintiffColor : el.Column.DefendantColor;

			var objText = format.Replace($"<{ObjectionReportFieldType.ObjectionToPgLnRange}>", el.Objection.Range.ToString());

			var cell = worksheet.Cells[row, column];

			var split = objText.Split(new[] { $"<{ObjectionReportFieldType.Objection}>" }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
			var linePos = 0;
			int cellWidth = 30;
			if (split != null)
			{
				this.WriteSplit(split, ref cell, column, ref row, ref linePos, cellWidth, bold: true, color: color);
			}
			this.WriteSplit(el.Objection.Text, ref cell, column, ref row, ref linePos, cellWidth, color: color);
			int nextRow = row;

			int rwEnd = nextRow;

			if (el.Responses.Any()) {
				ObjectionReportColumn lastColumn = null;

				foreach (var respEl in el.Responses) {
					if (respEl.Column != lastColumn) {
						row = oRow;
						lastColumn = respEl.Column;
					}

					var rwRange = this.WriteResponse(worksheet, respEl, row, 1, report);
					row = rwRange.End + 1;

					// Response ranges already include their padAfter row, so 1 is subtracted
					// before comparing. A response written on rows 6–8 returns 6..9, so rwEnd
					// becomes 8 and this method returns 6..9.
					if (rwRange.End - 1 > rwEnd) {
						rwEnd = rwRange.End - 1;
					}
				}
			}

			if (el.Rulings.Any()) {
				ObjectionReportColumn lastColumn = null;

				foreach (var respEl in el.Rulings) {
					if (respEl.Column != lastColumn) {
						row = oRow;
						lastColumn = respEl.Column;
					}

					var rwRange = this.WriteRuling(worksheet, respEl, row, 1, report);
					row = rwRange.End + 1;

					if (rwRange.End - 1 > rwEnd) {
						rwEnd = rwRange.End - 1;
					}
				}
			}

			return new Int32Range(oRow, rwEnd + padAfter);
		}

		/// <summary>
		/// WriteSplit leaves row on the last written row, so the returned end is that row plus
		/// padAfter.
		/// </summary>
		protected Int32Range WriteResponse(ExcelWorksheet worksheet, ResponseElement el, int row, int padAfter, ObjectionReport report)
		{
			int oRow = row;
			int column = this.GetColumnNumber(el.Column, report);
			
			var format = el.Response.Side == DepositionSide.Plaintiff ? el.Column.PlaintiffFormat : el.Column.DefendantFormat;
			var color = el.Response.Side == DepositionSide.Plaintiff ? el.Column.PlaintiffColor : el.Column.DefendantColor;

			var rwText = format.Replace($"<{ObjectionReportFieldType.ResponseToPgLnRange}>", el.Response.Range.ToString());

			var cell = worksheet.Cells[row, column];

			var split = rwText.Split(new[] { $"<{ObjectionReportFieldType.Response}>" }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
			var linePos = 0;
			int cellWidth = 30;
			if (split != null)
			{
				this.WriteSplit(split, ref cell, column, ref row, ref linePos, cellWidth, bold: true, color: color);
			}
			this.WriteSplit(el.Response.Text, ref cell, column, ref row, ref linePos, cellWidth, color: color);

			return new Int32Range(oRow, row + padAfter);
		}

		/// <summary>
		/// Uses the same label, text and padding layout as WriteResponse, taking the ruling's side,
		/// colour, range and text.
		/// </summary>
		protected Int32Range WriteRuling(ExcelWorksheet worksheet, RulingElement el, int row, int padAfter, ObjectionReport report)
		{
			int oRow = row;
			int column = this.GetColumnNumber(el.Column, report);

			var format = el.Ruling.Side == DepositionSide.Plaintiff ? el.Column.PlaintiffFormat : el.Column.DefendantFormat;
			var color = el.Ruling.Side == DepositionSide.Plaintiff ? el.Column.PlaintiffColor : el.Column.DefendantColor;

			var rwText = format.Replace($"<{ObjectionReportFieldType.ResponseToPgLnRange}>", el.Ruling.Range.ToString());

			var cell = worksheet.Cells[row, column];

			var split = rwText.Split(new[] { $"<{ObjectionReportFieldType.Response}>" }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
			var linePos = 0;
			int cellWidth = 30;
			if (split != null)
			{
				this.WriteSplit(split, ref cell, column, ref row, ref linePos, cellWidth, bold: true, color: color);
			}
			this.WriteSplit(el.Ruling.Text, ref cell, column, ref row, ref linePos, cellWidth, color: color);

			return new Int32Range(oRow, row + padAfter);
		}

		/// <summary>
		/// A blank row is left above the header except directly under the sheet header at row 2.
		/// That blank row is part of the returned range because it starts at the original row. The
		/// whole deposition's span, from the first child's first line to the last child's last
		/// line, and its id are written bold.
		/// </summary>
		private Int32Range WriteDepositionHeader(ExcelWorksheet worksheet, DepositionHeaderElement el, int row, ObjectionReport report)
		{
			int oRow = row;

			if (row != 2) {
				row++;
			}

			int dhEnd = row;

			int column = this.GetColumnNumber(el.Column, report);

			var deposition = el.Deposition;

			var lineCell = worksheet.Cells[row, column];
			var idCell = worksheet.Cells[row, column + 1];
			var sidesCell = worksheet.Cells[row, column + 2];

			var start = deposition.Children.First().Limit.FirstPageLine;
			var end = deposition.Children.Last().Limit.LastPageLine;
			var lineText = $"{start} - {end}";

			this.SetStyle(lineCell, OfficeOpenXml.Style.ExcelHorizontalAlignment.Center);
			this.AddRichText(lineCell, lineText, true);

			var idText = deposition.Id;

			this.SetStyle(idCell, OfficeOpenXml.Style.ExcelHorizontalAlignment.Center);
			this.AddRichText(idCell, idText, true);

			return new Int32Range(oRow, dhEnd);
		}

		/// <summary>
		/// The duration is the sum of line durations shown as whole minutes and two-digit seconds;
		/// 125 seconds gives "2:05".
		/// </summary>
		private Int32Range WriteDesignationHeader(ExcelWorksheet worksheet, DesignationElement el, int column, int row)
		{
			var deposition = el.Designation.Parent.Parent;
			
			var lines = el.Lines;

			var lineCell = worksheet.Cells[row, column];
			var idCell = worksheet.Cells[row, column + 1];
			var durationCell = worksheet.Cells[row, column + 2];

			var first = lines.First();
			var last = lines.Last();

			lineCell.Value = $"{first.PageLine} - {last.PageLine}";
			lineCell.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;

			idCell.Value = deposition.Id;
			idCell.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Left;

			var ts = lines.Sum(d => d.Duration);
			durationCell.Value = $"{(int)ts.TotalMinutes:N0}:{ts.Seconds:00}";
			durationCell.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
			
			return new Int32Range(row,row);
		}

		/// <summary>
		/// Writes one row per line: page-line, prefixed text, and a right-aligned third cell that
		/// gets no value. With no lines the range ends one row above its start, so the next element
		/// begins on that same row.
		/// </summary>
		private Int32Range WriteTranscriptText(ExcelWorksheet worksheet, TranscriptTextElement el, int column, int row, Color? color = null, bool bold = false)
		{
			int oRow = row;

			var defColor = color ?? Colors.Black;

			foreach (var line in el.Lines) {
				var lineCell = worksheet.Cells[row, column];
				var textCell = worksheet.Cells[row, column + 1];
				var durationCell = worksheet.Cells[row, column + 2];

				var pageLn = line.PageLine.ToString();

				this.SetStyle(lineCell, OfficeOpenXml.Style.ExcelHorizontalAlignment.Center);
				this.AddRichText(lineCell, pageLn, bold, defColor);

				var lineText = line.PrefixedText;

				this.SetStyle(textCell, OfficeOpenXml.Style.ExcelHorizontalAlignment.Left);
				this.AddRichText(textCell, lineText, bold, defColor);
				
				durationCell.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;

				row++;
			}

			return new Int32Range(oRow, row - 1);
		}

		/// <summary>
		/// Writes nothing but claims the given row, which leaves one empty row below the
		/// designation text.
		/// </summary>
		private Int32Range WriteDesignationFooter(ExcelWorksheet worksheet, DesignationElement el, int column, int row)
		{
			//nop
			return new Int32Range(row, row);
		}

		/// <summary>
		/// Wraps text down one sheet column, adding runs to the current cell. linePos is the number
		/// of characters already on the current row, so only the first chunk is shortened to the
		/// remaining width. cell and row are returned advanced so a following call continues on the
		/// same row. A label of 8 characters with length 30 leaves 22 for the text. If linePos is
		/// already at least length, the first chunk is empty and writing moves to the next row.
		/// </summary>
		protected void WriteSplit(string text, ref ExcelRange cell, int column, ref int row, ref int linePos, int length, bool bold = false, Color? color = null)
		{
			int position = 0;
			int maxLength = length - linePos;

			do {
				var coalesced = this.GetSplitText(text, ref position, maxLength);

				this.AddRichText(cell, coalesced, bold, color);

				maxLength = length;
				linePos = coalesced.Length;

				// A trailing "\r\n" moves to a fresh row with linePos reset, so the next call
				// starts at full width.
				bool textEndsWithNewLine = position == text.Length && text.EndsWith("\r\n");
				bool hasMoreText = position < text.Length || textEndsWithNewLine;

				if (hasMoreText) {
					if (textEndsWithNewLine) {
						linePos = 0;
					}
					row++;

					// If the Cells indexer rejects the next row, writing stops there.
					try {
						cell = cell.Worksheet.Cells[row, column];
					} catch (ArgumentException) {
						Guard.Break();
						break;
					}
				}
			} while (position < text.Length);
		}

		/// <summary>
		/// Packs words greedily up to maxChars and advances position. A word longer than a whole
		/// row is still taken when it is first on the row, so a row can exceed the width. Example:
		/// width 10 and "alpha beta gamma" returns "alpha beta" and leaves position before "
		/// gamma".
		/// </summary>
		private string GetSplitText(string fullText, ref int position, int maxChars)
		{
			if (maxChars <= 0) {
				return string.Empty;
			}

			var result = new System.Text.StringBuilder(maxChars);
			var buffer = new System.Text.StringBuilder(maxChars);
			var chars = 0;
			var delimiters = new[] { '\r', '\n' };

			while (chars < maxChars && position < fullText.Length) {
				var ePos = position;
				var str = this.GetWord(fullText, ref ePos, chars > 0, buffer);

				var idx = str.IndexOfAny(delimiters.ToArray());
				// A line break ends the row. After the first break character, at most one more
				// '\r' and one more '\n' are consumed, so "\r\n" counts as one break.
				if (idx >= 0) {
					var del = delimiters.ToList();
					str = str.Substring(0, idx);
					ePos = fullText.IndexOfAny(delimiters, position) + 1;

					while (ePos < fullText.Length && del.Contains(fullText[ ePos ])) {
						del.Remove(fullText[ ePos ]);
						ePos += 1;
					}
				}

				// A word that does not fit on a non-empty row is left unconsumed for the next
				// call.
				if (chars + str.Length > maxChars) {
					if (chars == 0) {
						result.Append(str);
						position = ePos;
					}

					break;
				}

				result.Append(str);
				chars += str.Length;

				position = ePos;

				if (idx >= 0) {
					break;
				}
			}

			return result.ToString();
		}

		/// <summary>
		/// Only ' ' separates words, so tabs and line breaks stay inside the word. Position is left
		/// on the space after the word, and the optional leading space counts toward the row width.
		/// </summary>
		private string GetWord(string fullText, ref int position, bool prependSpace, System.Text.StringBuilder buffer)
		{
			buffer.Clear();

			if (prependSpace) {
				buffer.Append(' ');
			}

			while (position < fullText.Length && fullText[ position ] == ' ') {
				//skip all leading spaces
				position += 1;
			}
			
			while (position < fullText.Length && fullText[ position ] != ' ') {
				buffer.Append(fullText[ position ]);
				position += 1;
			}
			
			return buffer.ToString();
		}

		private void SetStyle(ExcelRange cell, OfficeOpenXml.Style.ExcelHorizontalAlignment hAlign)
		{
			cell.Style.HorizontalAlignment = hAlign;
			cell.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Top;
			cell.Style.WrapText = true;
		}

		/// <summary>
		/// Each call appends another run, which is how a bold label and the plain text following it
		/// share one cell. The colour is carried across as an ARGB integer.
		/// </summary>
		private void AddRichText(ExcelRange cell, string text, bool bold, Color? color = null)
		{
			if (!cell.IsRichText && String.IsNullOrEmpty(text)) {
				//can't add empty value to richtext cell
				cell.Value = "";
				return;
			}

			cell.IsRichText = true;

			var rt = cell.RichText.Add(text);
			rt.Bold = bold;

			if (color.HasValue) {
				rt.Color = System.Drawing.Color.FromArgb(color.Value.ToArgb());
			}
		}


		#endregion

		#region Helper Methods

		/// <summary>
		/// Looks after searchFrom for the first column of the given type and returns null on
		/// reaching a stopAt type first. A type match is checked before stopAt, so a type listed in
		/// both is still returned.
		/// </summary>
		private ObjectionReportColumn FindNextColumn(ObjectionReportColumnType type, ObjectionReportColumn searchFrom, ObjectionReport report, params ObjectionReportColumnType[] stopAt)
		{
			var columns = report.Columns;

			int start = columns.IndexOf(searchFrom);

			if (start < 0)
				return null;

			start += 1;

			for (int i = start; i < columns.Count; i++) {
				var col = columns[ i ];

				if (col.Type == type)
					return col;

				if (stopAt.Contains(col.Type)) {
					break;
				}
			}

			return null;
		}

		#endregion

		public string OutputFileExtension => ".xlsx";

		protected IDesignationsContext DesignationsContext { get; }
	}
}
