/*
 * Builds report files for case records. CreateReports asks the report factory for reports, picks
 * one engine from the settings' file type, confirms each output path through the file manager,
 * then generates the files and disposes the reports. ConfirmOutputFilePath keeps state across
 * calls, namely the conflict handling chosen with "apply to all" and the paths confirmed under it,
 * and hands both back to the file manager on later calls. Engines, file manager and designation
 * helper are lazily created, so each is only built when first used.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Reporting;
using OblaRo.Settings;
using OblaRo.Threading;
using System;
using OblaRo.Exceptions;

namespace OblaRo.Services
{
	/// <summary>
	/// Report context service.
	/// </summary>
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IReportContext))]
	public class ReportContext : CaseScopedContext, IReportContext
	{
		private readonly Lazy<IFileManager> _fileManager;
		private readonly Lazy<IDesignationHelper> _designationHelper;
		private readonly Lazy<IPdfReportingEngine> _pdfEngine;
		private readonly Lazy<IExcelReportingEngine> _excelEngine;
		private readonly Lazy<IWordReportingEngine> _wordEngine;
		/// <summary>
		/// Starts at the enum's default and is only replaced in ConfirmOutputFilePath when
		/// apply-to-all was offered and a non-Default handling came back.
		/// </summary>
		private PathConflictHandling _outputFilePathConflictHandling;
		/// <summary>
		/// Paths confirmed under apply-to-all, passed to the file manager as disallowed paths for
		/// later confirmations.
		/// </summary>
		private readonly IndexedList<string> _confirmedOutputFilePaths = new IndexedList<string>();

		/// <summary>
		/// Gets the current report type settings.
		/// </summary>
		public ReportTypeSettings Settings {
			get;
		}
		
		/// <summary>
		/// Gets the PDF reporting engine.
		/// </summary>
		public IPdfReportingEngine PdfReportingEngine => _pdfEngine.Value;
		/// <summary>
		/// Gets the Excel reporting engine.
		/// </summary>
		public IExcelReportingEngine ExcelReportingEngine => _excelEngine.Value;
		/// <summary>
		/// Gets the Word reporting engine.
		/// </summary>
		public IWordReportingEngine WordReportingEngine => _wordEngine.Value;


		/// <summary>
		/// Gets the designation helper.
		/// </summary>
		public IDesignationHelper DesignationHelper => _designationHelper.Value;

		/// <summary>
		/// Gets the file manager.
		/// </summary>
		public IFileManager FileManager => _fileManager.Value;

		/// <summary>
		/// Gets the current <see cref="IReportFactory"/>.
		/// </summary>
		private IReportFactory ReportFactory { get; }


		/// <summary>
		/// Constructs a <see cref="ReportContext"/>.
		/// </summary>
		public ReportContext(ReportTypeSettings settings,
			ICaseContext caseContext,
			Lazy<IPdfReportingEngine> pdfEngine,
			Lazy<IExcelReportingEngine> excelEngine,
			Lazy<IWordReportingEngine> wordEngine,
			Lazy<IFileManager> fileManager,
			Lazy<IDesignationHelper> designationHelper,
			IOblaRoContext oblaRoContext) : base(caseContext, oblaRoContext)
		{
			Settings = settings;
			_pdfEngine = pdfEngine;
			_excelEngine = excelEngine;
			_wordEngine = wordEngine;

			// The factory is created with this context instance.
			ReportFactory = OblaRo.Reporting.ReportFactory.CreateFactory(this);
			_designationHelper = designationHelper;
			_fileManager = fileManager;
		}

		/// <inheritdoc />
		public bool HasValidRecords(IReadOnlyArray<IRecord> records)
		{
			return ReportFactory.HasValidRecords(records);
		}
		
		/// <inheritdoc />
		public async Task<IReadOnlyArray<string>> CreateReports(IReadOnlyArray<ICaseRecord> records, IExecutionStatus status)
		{
			var reports = await ReportFactory.Create(records);
			// With no reports, progress is set to 1 and an empty array is returned without
			// checking the output folder.
			if (reports.Count <= 0) {
				status.PercentComplete = 1;
				return ReadOnlyArray<string>.Empty;
			}

			var folderPath = Settings.OutputFolderPath;
			if (string.IsNullOrWhiteSpace(folderPath))
				throw new Exception("Missing output folder path.");

			// The folder result is added before any file is generated.
			status.Results.Add(new WorkPathResult(folderPath));
			try {
				var engine = GetEngine();

				// Combined single-file output writes every report through one Generate call into a
				// file named after the first report, so apply-to-all is never offered.
				if (Settings is CombinedReportSettings { IsSingleFileOutput: true}) {
					var filename = reports.First().FilenameWithoutExtension + engine.OutputFileExtension;
					var filePath = await ConfirmOutputFilePath(folderPath, filename, showApplyToAll: false);
					var returnedPath = await engine.Generate(reports, filePath, status);
					return returnedPath.AsReadOnlyArrayOf();
				}
				
				var paths = new List<string>();
				foreach (var report in reports) {
					var filename = report.FilenameWithoutExtension + engine.OutputFileExtension;
					// Apply-to-all is only offered when several files will be written, e.g. three
					// reports give three prompts that can share one choice.
					var filePath = await ConfirmOutputFilePath(folderPath, filename, showApplyToAll: reports.Count > 1);
					var tempPath = await engine.Generate(report.AsReadOnlyArrayOf(), filePath, status);
					// The path returned by the engine is collected, not the confirmed path.
					paths.Add(tempPath);
				}
				status.Message = "Reports created successfully.";
				return paths.AsReadOnlyArray();
			}
			finally {
				// Runs whether generation succeeds or throws.
				reports.DisposeEach();
			}
		}

		/// <inheritdoc />
		public async Task<string> ConfirmOutputFilePath(string folderPath, string filename, bool showApplyToAll)
		{
			// The read-only view is captured before the call and also used below to skip
			// duplicates.
			var disallowedPaths = _confirmedOutputFilePaths.ReadOnly;
			var conflictHandling = _outputFilePathConflictHandling;
			var confirmBeforeOverwrite = Settings.ConfirmBeforeOverwrite;

			var result = await FileManager.ConfirmOutputFilePath(folderPath, filename, showApplyToAll, confirmBeforeOverwrite, conflictHandling, disallowedPaths);
			var resultPath = result.Path;
			
			// If apply-to-all was not offered or Default came back, the stored handling stays as
			// it was for the next call.
			if (showApplyToAll && result.ConflictHandling != PathConflictHandling.Default) {
				_outputFilePathConflictHandling = result.ConflictHandling;

				// Record any newly confirmed output file paths.
				if (!disallowedPaths.Contains(resultPath)) {
					_confirmedOutputFilePaths.Add(resultPath);
				}
			}
			
			return resultPath;
		}
		
		
		
		private IReportingEngine GetEngine()
		{
			// Docx maps to Word and Xlsx to Excel; any other file type falls back to PDF. Only the
			// chosen engine's lazy value is created.
			IReportingEngine engine = Settings.FileType switch
			{
				FileType.Docx => WordReportingEngine,
				FileType.Xlsx => ExcelReportingEngine,
				_             => PdfReportingEngine
			};
			return engine;
		}

		
		
		//
		// Public Properties
		//
		
		/// <summary>
		/// Gets the case repository.
		/// </summary>
		public IRepository Repository => CaseContext.Repository;

		/// <summary>
		/// Gets the case paths.
		/// </summary>
		public ICasePaths CasePaths => CaseContext.CasePaths;
	}
}
