/*
 * Opens a case folder's database, checks and prepares it, exposes the per-case services and data
 * built from it, and later tears them down. Open checks the folder, builds paths, media registrar
 * and activity logger through injected factories that receive this object, runs Initialize, then
 * creates the repository, derives the case name and starts the transaction queue. Initialize runs
 * a health check, an upgrade, an optional quick optimize and a retry loop that reads the current
 * user and case properties. Callers get a snapshot through TryHold, and Close stops the queue,
 * clears the state and disposes the repository.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Models;
using OblaRo.Threading;


using System.Text.RegularExpressions;

namespace OblaRo.Services;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ICaseLifecycleContext))]
public partial class CaseLifecycleContext : ReferenceCounter, ICaseLifecycleContext
{
    private IOblaRoContext OblaRoContext { get; }

    private IDataContext DataContext { get; }
    private string FolderPath { get; }

    /// <summary>
    /// Each factory gets this object as its ICaseContextSource, so the services it builds can reach
    /// back into this case context.
    /// </summary>
    private readonly Func<string, ICaseContextSource, ICasePaths> _casePathsFactory;
    private readonly Func<ICaseDatabase, User, ICaseContextSource, IRepository> _repoFactory;
    private readonly Func<ICaseContextSource, IMediaRegistrar> _registrarFactory;
    private readonly Func<ICaseContextSource, ITranscriptLineRenderer> _transcriptRendererFactory;
    private readonly Func<ICaseContextSource, ICaseActivityLogger> _activityLoggerFactory;

    public CaseLifecycleContext(
        string caseFolderPath,

        Func<string, ICaseContextSource, ICasePaths> casePathsFactory,
        Func<ICaseDatabase, User, ICaseContextSource, IRepository> repoFactory,
        Func<ICaseContextSource, IMediaRegistrar> registrarFactory,
        Func<ICaseContextSource, ITranscriptLineRenderer> transcriptRendererFactory,
        Func<ICaseContextSource, ICaseActivityLogger> activityLoggerFactory,

        IDataContext dataContext,
        IOblaRoContext oblaRoContext
    )  
    {
        OblaRoContext = oblaRoContext;
        DataContext = dataContext;
        FolderPath = caseFolderPath;

        _casePathsFactory = casePathsFactory;
        _repoFactory = repoFactory;
        _registrarFactory = registrarFactory;
        _transcriptRendererFactory = transcriptRendererFactory;
        _activityLoggerFactory = activityLoggerFactory;
    }

    /// <summary>
    /// Read only in OnLastReferenceRemoved; while false, the case stays open after the last holder
    /// lets go.
    /// </summary>
    public bool CloseOnLastReferenceRemoved { get; set; }

    public IMediaRegistrar MediaRegistrar { get; private set; }
    public IRepository Repository { get; private set; }
    public ICasePaths CasePaths { get; private set; }
    public CaseProperties CaseProperties { get; private set; }
    public ICaseActivityLogger ActivityLogger { get; private set; }
    public User User { get; private set; }
    public string CaseName { get => _caseName; set => Notifier.SetProperty(ref _caseName, value); }
    private string _caseName;
    public bool IsOpen { get; private set; }

    public bool TryHold(out ICaseContext caseContext)
    {
        // A temporary hold is taken only when a reference already exists, so a case nobody holds
        // cannot be picked up here.
        if (!TryHoldReferenceIfAny(out var hold))
        {
            caseContext = null;
            return false;
        }

        // The new context takes its own reference in its field initializer before this temporary
        // hold is disposed, so the object stays held from the check to the returned context.
        using (hold!)
        {
            caseContext = new HeldCaseContextInternal(this);
            return true;
        }
    }
    /// <summary>
    /// Values are copied once at construction, so a later Close that nulls the parent's properties
    /// does not change what a holder sees, and IsOpen reflects the moment of the hold.
    /// </summary>
    private class HeldCaseContextInternal(CaseLifecycleContext caseContext) : ICaseContext
    {
        private readonly CaseLifecycleContext _caseContext = caseContext;
        private readonly IDisposable _heldReference = caseContext.HoldReference();

        public void Dispose()
        {
            _heldReference.Dispose();
        }

        public ITranscriptLineRenderer CreateTranscriptLineRenderer()
        {
            return _caseContext.CreateTranscriptLineRenderer();
        }

        public IMediaRegistrar MediaRegistrar { get; } = caseContext.MediaRegistrar;
        public IRepository Repository { get; } = caseContext.Repository;
        public ICasePaths CasePaths { get; } = caseContext.CasePaths;

        public CaseProperties CaseProperties { get; } = caseContext.CaseProperties;
        public ICaseActivityLogger ActivityLogger { get; } = caseContext.ActivityLogger;
        public User User { get; } = caseContext.User;
        public string CaseName { get; } = caseContext.CaseName;
        public bool IsOpen { get; } = caseContext.IsOpen;
    }

    protected override void OnLastReferenceRemoved()
    {
        base.OnLastReferenceRemoved();

        if (IsOpen && CloseOnLastReferenceRemoved)
        {
            // Close is not awaited here; a fault is passed to HandleFaulted under the
            // background-operation aspect instead of reaching the caller.
            Close().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }
    }

    /// <summary>
    /// The three folder checks throw before any state is assigned, so a failed check leaves nothing
    /// to clean up.
    /// </summary>
    public async Task Open(IExecutionStatus status)
    {
        if (!DataContext.FileManager.IsFolder(FolderPath))
            throw new CaseFolderNotFoundException();

        if (!DataContext.FileManager.CanWriteToFolder(FolderPath))
            throw new CaseFolderNotWriteableException();

        if (!DataContext.TryFindCaseDatabasePath(FolderPath, out var dbPath))
            throw new CaseDatabaseNotFoundException();

        status.PercentComplete = 0.1f;

        CasePaths = _casePathsFactory(dbPath, this);
        MediaRegistrar = _registrarFactory(this);
        ActivityLogger = _activityLoggerFactory(this);

        var db = DataContext.GetCaseDatabase(CasePaths.Database, OblaRoContext.AppSettings.Database);
        Guard.IsNotNull(db);

        status.PercentComplete = 0.2f;
        await Initialize(db, status.ToRange(0.7f));

        status.PercentComplete = 0.9f;

        // Must follow Initialize, because User is only assigned there.
        Repository = _repoFactory(db, User, this);

        var regex = CreateCaseNameRegex();
        var defaultName = new DirectoryInfo(FolderPath).Name;

        // The pattern matches the first ASCII letter and count 1 limits the change to it, so a
        // folder named "9abc" becomes "9Abc", "case x" becomes "Case x", and a name with no ASCII
        // letter is kept as is.
        CaseName = regex.Replace(defaultName, m => m.Value.ToUpper(), count: 1);

        // Set before the queue starts, so if StartTransactionQueue throws, Close still sees an
        // open case and disposes the repository.
        IsOpen = true;

        await Repository.StartTransactionQueue();

        status.PercentComplete = 1.0f;
    }

    private static Regex CreateCaseNameRegex() => new(@"[A-Za-z]");


    /// <summary>
    /// Clears the read-only flag on the database file first; if that fails, or the health check
    /// reports anything other than OK, opening stops with an exception.
    /// </summary>
    protected void Check(ICaseDatabase db, IExecutionStatus status)
    {
        // try and ensure it's read/write
        if (!DataContext.FileManager.TrySetReadOnly(false, db.Path))
        {
            throw new CaseDatabaseException("Unable to save to the case database. Please ensure that you have write permissions on the case folder and files.");
        }

        var dbHealth = db.CheckHealth(DatabaseHealthCheckLevel.Default, true, status);

        if (!dbHealth.IsOk)
        {
            throw new CaseDatabaseCorruptException();
        }
    }

    protected async Task Initialize(ICaseDatabase db, IExecutionStatus status)
    {
        Check(db, status);

        // A false result means the database version cannot be brought up to date, and opening
        // stops.
        var upgraded = db.Upgrade(DataContext, status.ToRange(0.3f));
        if (!upgraded)
        {
            throw new CaseDatabaseVersionIncompatibleException();
        }

        status.PercentComplete = 0.30f;

        //Optimize the db.
        if (OblaRoContext.AppSettings.Database.AutoOptimizeOnOpen)
        {
            // Only a busy database is ignored during optimization; any other exception still
            // aborts the open.
            try
            {
                db.Optimize(DatabaseOptimizationOptions.Quick(), status.ToRange(0.4f));
            }
            catch (DatabaseBusyException)
            {
                // Don't stress if the file is currently in use. It's just an optimization.
            }
        }

        status.PercentComplete = 0.7f;

        // The journal mode is only logged; a busy database leaves it unread.
        DatabaseJournalMode journalMode;
        try
        {
            journalMode = db.GetJournalMode();
            Log.Info($"Case database uses journal mode: {journalMode}", LogAspect.IO_Database);
        }
        catch (DatabaseBusyException)
        {
            Log.Info($"Case database uses unknown journaling (it's currently in use).", LogAspect.IO_Database);
        }

        CaseProperties? props = null;
        User? user = null;

        // Since the database may be unavailable when opening the case due to case is open on another machine and the media sync that is occuring
        // We will periodically try to get these values for a while
        int tries = 40;
        bool isBusy = false;
        // Values already read are kept across iterations, so each retry only asks for what is
        // still missing. With 40 tries and a 250 ms pause after each busy failure, the loop waits
        // for roughly ten seconds at most.
        while (tries-- > 0)
        {
            try
            {
                if (user == null)
                {
                    user = db.SelectCurrentUser(DataContext);
                    status.PercentComplete += 0.1f;
                }

                if (props == null)
                {
                    props = db.SelectCaseProperties(DataContext.RecordSources);
                    status.PercentComplete += 0.1f;
                }

                db.PurgeChanges(DataContext);
                status.PercentComplete += 0.1f;
            }
            catch (DatabaseBusyException)
            {
                isBusy = true;
                await Task.Delay(250);
            }

            // This check runs after the catch, so once both values are read, a busy PurgeChanges
            // is not retried.
            if (user != null && props != null)
            {
                break;
            }
        }

        // isBusy picks the message: it is set if any attempt hit a busy database; otherwise the
        // selects simply returned null.
        if (user == null || props == null)
        {
            // No CaseProperties messages
            if (isBusy)
            {
                throw new CaseDatabaseException("The case database is busy at the moment and can't be opened. Please try again.");
            }

            throw new CaseDatabaseException("An unknown error occurred while opening the case. Please try again.");
        }

        User = user;
        CaseProperties = props;
        status.PercentComplete = 1.0f;
    }

    /// <summary>
    /// Returns at once when the case is not open, so repeated calls are harmless.
    /// </summary>
    public async Task Close()
    {
        if (!IsOpen)
        {
            return;
        }

        // Kept in a local because Repository is nulled inside the try, while the finally still has
        // to dispose it.
        var r = Repository;
        try
        {
            if (r is not null)
            {
                await r.StopTransactionQueue();
            }

            Repository = null!;
            CasePaths = null!;
            MediaRegistrar = null!;
            CaseProperties = null!;
            User = null!;
            CaseName = null!;
        }
        finally
        {
            if (r is not null)
            {
                await r.DisposeAsync();
            }

            IsOpen = false;
        }
    }

    /// <summary>
    /// Each call builds a new renderer through the factory; no instance is cached here.
    /// </summary>
    public ITranscriptLineRenderer CreateTranscriptLineRenderer()
    {
        return _transcriptRendererFactory.Invoke(this);
    }
}
