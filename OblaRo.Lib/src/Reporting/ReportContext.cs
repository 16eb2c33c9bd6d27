namespace OblaRo.Reporting;

using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Reporting;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.Utils;

/// <summary>
/// A new instance per dependency, so confirmed paths and the remembered conflict choice last only
/// for this context.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IReportContext))]
public class ReportContext : CaseScopedContext, IReportContext {
    #region Constructor

    public ReportContext(ReportTypeSettings settings, ICaseContext caseContext,
                                Lazy<IPdfReportingEngine> pdfEngine,
                                Lazy<IExcelReportingEngine> excelEngine,
                                Lazy<IWordReportingEngine> wordEngine,
                                Lazy<IFileManager> fileManager,
                                Lazy<ITranscriptToolkit> transcriptToolkit,
                                IOblaRoContext oblaRoContext)
            : base(caseContext, oblaRoContext) {

        Settings = settings;

        //services
        _pdfEngine = pdfEngine;
        _excelEngine = excelEngine;
        _wordEngine = wordEngine;

        // The factory takes this context, so it must be built after Settings and the engines are
        // assigned.
        ReportFactory = Reporting.ReportFactory.CreateFactory(this);

        _transcriptToolkit = transcriptToolkit;
        _fileManager = fileManager;

        // Fixed at construction from the case reports folder.
        OutputFolderPath = CaseContext.CasePaths.ReportsFolder;
    }

    #endregion

    #region Field

    private readonly Lazy<IFileManager> _fileManager;
    private readonly Lazy<ITranscriptToolkit> _transcriptToolkit;
    private Case? _case;
    private readonly Lazy<IPdfReportingEngine> _pdfEngine;
    private readonly Lazy<IExcelReportingEngine> _excelEngine;
    private readonly Lazy<IWordReportingEngine> _wordEngine;

    /// <summary>The most advanced conflict handling setting selected for the list of output file paths so far.</summary>
    private PathConflictHandling _outputFilePathConflictHandling;

    /// <summary>Output file paths confirmed so far.</summary>
    private readonly IndexedList<string> _confirmedOutputFilePaths = new IndexedList<string>();

    #endregion

    #region IReportContext

    public bool HasValidRecords(IReadOnlyArray<IRecord> records) {
        return ReportFactory.HasValidRecords(records);
    }

    /// <summary>
    /// An empty factory result sets progress to complete and returns no paths without checking the
    /// folder. Reports are always disposed, even when generation or path confirmation throws.
    /// </summary>
    public async Task<IReadOnlyArray<string>> CreateReports(IReadOnlyArray<ICaseRecord> records, IExecutionStatus status) {
        
        IReadOnlyArray<Report> reports = await ReportFactory.Create(records);
        
        if (reports.Count == 0) {
            status.PercentComplete = 1.0f;
            return ReadOnlyArray<string>.Empty;
        }

        string folderPath = OutputFolderPath;
        if (string.IsNullOrWhiteSpace(folderPath)) {
            throw new Exception("Missing output folder path.");
        }

        status.Results.Add(new WorkPathResult(folderPath));

        try {
            IReportingEngine engine = GetEngine();

            // Combined single-file output writes every report into one file named after the first
            // report.
            if (Settings is CombinedReportSettings combinedSettings &&
                    combinedSettings.IsSingleFileOutput) { //create combined report output if only one selected.

                string filename = reports.First().FilenameWithoutExtension + engine.OutputFileExtension;
                // showApplyToAll is false here, so in this method a confirmed path is never
                // remembered.
                string path = await ConfirmOutputFilePath(folderPath, filename, showApplyToAll: false);

                string returnedPath = await engine.Generate(reports, path, status);

                return returnedPath.AsReadOnlyArrayOf();
            }
            else { //create separate output file for each report (even if only one output selected)
                var paths = new List<string>();
                foreach (Report report in reports) {

                    string filename = report.FilenameWithoutExtension + engine.OutputFileExtension;
                    string path = await ConfirmOutputFilePath(folderPath, filename, showApplyToAll: reports.Count > 1);

                    // Keeps the path returned by the engine, which may differ from the requested
                    // one.
                    string returnedPath = await engine.Generate(report.AsReadOnlyArrayOf(), path, status);

                    paths.Add(returnedPath);
                }

                status.Message = "Reports created successfully.";

                return paths.AsReadOnlyArray();
            }
        }
        finally {
            reports.DisposeEach(); //if loaded since disposed of
        }
    }

    /// <summary>
    /// Paths confirmed earlier in this context are passed as disallowed so two exports cannot get
    /// the same name. A conflict choice and path are remembered only when showApplyToAll is set and
    /// the answer is not Unknown.
    /// </summary>
    public async Task<string> ConfirmOutputFilePath(string folderPath, string filename, bool showApplyToAll) {

        IReadOnlyArray<string> disallowedPaths = _confirmedOutputFilePaths.ReadOnly;

        PathConflictHandling answer = _outputFilePathConflictHandling;
        bool confirm = Settings.ConfirmBeforeOverwrite;

        OutputFilePathConfirmationResult result = await FileManager
            .ConfirmOutputFilePath(folderPath, filename, showApplyToAll, confirm, answer, disallowedPaths);

        string path = result.Path;
        if (showApplyToAll && result.ConflictHandling != PathConflictHandling.Unknown) {
            _outputFilePathConflictHandling = result.ConflictHandling;
            if (!disallowedPaths.Contains(path)) { //avoid creation of exports with identical names on separate tabs
                _confirmedOutputFilePaths.Add(path);
            }
        }

        return path;
    }

    private IReportFactory ReportFactory { get; }

    /// <summary>Method for getting an engine based on output file type chosen.</summary>
    private IReportingEngine GetEngine()
        => Settings.FileType switch {
            FileType.Docx => WordReportingEngine,
            FileType.Xlsx => ExcelReportingEngine,
            _ => PdfReportingEngine,
        };

    #endregion

    #region Properties

    /// <summary>Bundle of settings to use when generating report output.</summary>
    public ReportTypeSettings Settings { get; }

    /// <summary>Where to create reports (files / sheets).</summary>
    public string OutputFolderPath { get; }

    #endregion

    #region IReportContext

    /// <summary>
    /// Engines and services are created on first use, so an unused format never builds its engine.
    /// </summary>
    public IPdfReportingEngine PdfReportingEngine => _pdfEngine.Value;

    public IExcelReportingEngine ExcelReportingEngine => _excelEngine.Value;

    public IWordReportingEngine WordReportingEngine => _wordEngine.Value;

    public ITranscriptToolkit TranscriptToolkit => _transcriptToolkit.Value;

    public IFileManager FileManager => _fileManager.Value;

    public IRepository Repository => CaseContext.Repository;

    public Services.ICasePaths CasePaths => CaseContext.CasePaths;

    public IPaths Paths => OblaRoContext.Paths;

    /// <summary>
    /// Made from the case folder on first use.
    /// </summary>
    public Case Case => _case ??= new Case(CaseContext.CasePaths.CaseFolder, OblaRoContext);

    #endregion
}
