/*
 * Builds a fresh case database for each test from the shipped SQLite schema, then checks how the
 * core's case database stores, finds, counts and summarizes records. The constructor wires a
 * DataContext whose factories close over the context itself, so any database it creates sees the
 * finished context. It then opens and initializes the case through GetCaseDatabase and Initialize.
 * Most tests write records in a committed read-write transaction and read them back in a separate
 * read-only one. A few open the file another way: through a second SqliteCaseDatabase, a raw
 * SQLite connection, or an Access database fed from an in-memory table.
 */
using Moq;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using Xunit;

namespace OblaRo.Tests.Data;

public class CaseDatabaseTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so the GUID gives every test its own folder and its own
    /// copy of the schema, which Dispose deletes.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "oblaro-case-" + Guid.NewGuid().ToString("N"));
    private readonly DataContext _context;
    private readonly ICaseDatabase _database;
    private readonly string _path;

    public CaseDatabaseTests()
    {
        // A new case as NewCaseCommand makes one: a copy of the shipped schema, then Initialize.
        Directory.CreateDirectory(_folder);
        // _path is kept for the tests that open the same file a second way, past _database.
        var path = _path = Path.Combine(_folder, "oc_dbase.sqlite");
        // The schema is read from the test output folder, and File.Copy throws if it is missing or
        // the target exists; a fresh GUID folder rules out the second case.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Schema", "oc_dbase.sqlite"), path);

        // The core's own FileManager, as each platform part subclasses it.
        var oblaRo = new Mock<IOblaRoContext>();
        // CallBase makes the mock run FileManager's own members. The navigation and media lazies
        // yield null, and the context lazy hands back the mocked IOblaRoContext.
        var fileManager = new Mock<FileManager>(new Mock<IWorkList>().Object, new Lazy<INavigationService>(() => null!),
            new Lazy<IMediaContext>(() => null!), new Lazy<IOblaRoContext>(() => oblaRo.Object)) { CallBase = true };
        // This is set up before the settings are made, since they receive the same context.
        oblaRo.Setup(c => c.FileManager).Returns(fileManager.Object);
        var settings = new TestAppSettings(new SettingsSerializer(), oblaRo.Object);
        settings.SetDefaults();
        oblaRo.Setup(c => c.AppSettings).Returns(settings);

        // The variable is declared first so the factory lambdas below can capture it. They run
        // only when the context asks for a database, after the assignment, so they see the built
        // context rather than null.
        DataContext context = null!;
        context = new DataContext(
            (_, _) => throw new NotSupportedException(),
            (p, s) => new SqliteDatabase(p, s, context),
            (p, s) => new SqliteCaseDatabase(p, s, context),
            new Mock<IWorkList>().Object,
            new Lazy<IRecordSources>(() => new RecordSources(context, new Lazy<IOblaRoContext>(() => oblaRo.Object))),
            oblaRo.Object);
        _context = context;
        // GetCaseDatabase goes through the third factory, giving a SqliteCaseDatabase over the
        // copied file with default DatabaseSettings. Initialize runs next, before any test begins
        // a transaction.
        _database = context.GetCaseDatabase(path, new DatabaseSettings());
        _database.Initialize(context);
    }

    /// <summary>
    /// Records written to a new case read back with their fields, by key and through a search.
    /// </summary>
    [Fact]
    public void A_new_case_keeps_and_finds_its_media()
    {
        var contract = new Document(_context) { Id = "EX-1", Name = "Contract" };
        var letter = new Document(_context) { Id = "EX-2", Name = "Letter" };
        using (var txn = _database.BeginTransaction(DatabaseAccess.ReadWrite))
        {
            // Both documents go in with one call. The page is made afterwards and takes
            // contract.AutoId as its parent key, as read at that point.
            _database.Insert(txn, _context.RecordSources.Documents, ReadOnlyArray.AsReadOnlyArray<IRecord>(contract, letter));
            var page = contract.CreateChild();
            page.ParentPrimaryKey = contract.AutoId;
            page.BarcodeId = 1;
            page.Name = "First page";
            _database.Insert(txn, _context.RecordSources.Pages, page.AsReadOnlyArrayOf<IRecord>());
            // The commit comes before the read-only transaction opens, so the reads below see both
            // documents and the page.
            _database.CommitTransaction(txn);
        }

        using (var txn = _database.BeginTransaction(DatabaseAccess.ReadOnly))
        {
            // Case properties are read without the transaction and must exist in a freshly
            // initialized case.
            Assert.NotNull(_database.SelectCaseProperties(_context.RecordSources));

            // Selecting by DatabaseId returns the records themselves, typed by media kind, so the
            // single result must be a Document carrying the stored Id and Name.
            var read = _database.Select(txn, contract.DatabaseId.AsReadOnlyArrayOf());
            var document = Assert.IsType<Document>(Assert.Single(read));
            Assert.Equal(("EX-1", "Contract"), (document.Id, document.Name));

            // ParentKeyFilter on Pages with the contract's key returns only the page inserted
            // under it.
            var pages = _database.Select(txn, _context.RecordSources.Pages, new RecordRange(new ParentKeyFilter(_context.RecordSources.Pages, contract.AutoId)));
            Assert.Equal("First page", Assert.IsType<Page>(Assert.Single(pages)).Name);

            // A BeginsWith query "Lett" over documents matches "Letter" but not "Contract", so
            // exactly one id comes back, and it must be the letter's.
            var found = _database.SelectIds(txn, new RecordSearchOptions(RecordSearchFilter.ForMediaType(MediaType.Document))
            {
                Query = "Lett",
                QueryMatchLevel = RecordSearchQueryMatchLevel.BeginsWith,
            });
            Assert.Equal(letter.DatabaseId, Assert.Single(found).MediaDatabaseId);
        }
    }

    /// <summary>
    /// A record whose delete was rolled back reads back in a later transaction.
    /// </summary>
    [Fact]
    public void A_record_whose_delete_was_rolled_back_reads_back()
    {
        var contract = new Document(_context) { Id = "EX-1", Name = "Contract" };
        using (var txn = _database.BeginTransaction(DatabaseAccess.ReadWrite))
        {
            _database.Insert(txn, _context.RecordSources.Documents, contract.AsReadOnlyArrayOf<IRecord>());
            _database.CommitTransaction(txn);
        }

        // This transaction is disposed without CommitTransaction. The test expects the delete to
        // be undone, so the next read still finds the document.
        using (var txn = _database.BeginTransaction(DatabaseAccess.ReadWrite))
            _database.Delete(txn, _context.RecordSources.Documents, contract.AutoId.AsReadOnlyArrayOf());

        using var read = _database.BeginTransaction(DatabaseAccess.ReadOnly);
        // PrimaryKeyInFilter selects by AutoId, the same key the delete used.
        var documents = _database.Select(read, _context.RecordSources.Documents, new RecordRange(new PrimaryKeyInFilter(contract.AutoId)));
        Assert.Equal("Contract", Assert.IsType<Document>(Assert.Single(documents)).Name);
    }

    /// <summary>
    /// A filter picks the same records in memory as its SQL picks in the database.
    /// </summary>
    [Theory]
    [InlineData("name", "Contract", "Contract")]
    [InlineData("name", "contract", "Contract")]
    [InlineData("begins", "Le", "Letter|Lease")]
    [InlineData("contains", "ont", "Contract")]
    [InlineData("in", "Letter|Memo", "Letter")]
    public void Filters_pick_the_same_records_in_memory_and_in_the_database(string kind, string value, string expected)
    {
        // Three documents with ids D0, D1 and D2. Only "Letter" and "Lease" begin with "Le", so
        // the begins case expects two names.
        var documents = new[] { "Contract", "Letter", "Lease" }
            .Select((name, i) => new Document(_context) { Id = "D" + i, Name = name })
            .ToArray();
        using (var txn = _database.BeginTransaction(DatabaseAccess.ReadWrite))
        {
            _database.Insert(txn, _context.RecordSources.Documents, documents.AsReadOnlyArray<IRecord>());
            _database.CommitTransaction(txn);
        }

        // Across the cases, "contract" must still match "Contract", so the name filter ignores
        // case in memory and in SQL. "ont" is found only in "Contract", and the default "in"
        // branch with Letter|Memo finds only Letter because no Memo exists.
        IRecordFilter filter = kind switch
        {
            "name" => new MediaNameFilter(value),
            "begins" => new MediaNameBeginsWithFilter(value),
            "contains" => new MediaNameContainsFilter(value),
            _ => new MediaNameInFilter(value.Split('|')),
        };

        // IsMatch is the in-memory form of the filter, and the same filter object drives the
        // database select below.
        var inMemory = documents.Where(filter.IsMatch).Select(d => d.Name).ToArray();
        using var read = _database.BeginTransaction(DatabaseAccess.ReadOnly);
        var inDatabase = _database.Select(read, _context.RecordSources.Documents, new RecordRange(filter))
            .Cast<Document>().Select(d => d.Name).ToArray();

        // Both sides are sorted because neither the expected text nor the database fixes an order.
        // The first check pins the in-memory result; the second demands that the database agrees
        // with it.
        Assert.Equal(expected.Split('|').OrderBy(n => n), inMemory.OrderBy(n => n));
        Assert.Equal(inMemory.OrderBy(n => n), inDatabase.OrderBy(n => n));
    }

    /// <summary>
    /// A partial search for two Bates numbers finds the page holding either one.
    /// </summary>
    [Fact]
    public async Task A_partial_search_for_two_Bates_numbers_finds_each_page()
    {
        var contract = new Document(_context) { Id = "EX-1", Name = "Contract" };
        using (var txn = _database.BeginTransaction(DatabaseAccess.ReadWrite))
        {
            _database.Insert(txn, _context.RecordSources.Documents, contract.AsReadOnlyArrayOf<IRecord>());
            // Three pages go under one document, with BarcodeId 1 to 3 and Bates numbers ABC0001,
            // ABC0002 and ABC0003.
            for (var i = 1; i <= 3; i++)
            {
                var page = contract.CreateChild();
                page.ParentPrimaryKey = contract.AutoId;
                page.BarcodeId = i;
                page.BatesNumber = $"ABC000{i}";
                _database.Insert(txn, _context.RecordSources.Pages, page.AsReadOnlyArrayOf<IRecord>());
            }
            _database.CommitTransaction(txn);
        }

        using var read = _database.BeginTransaction(DatabaseAccess.ReadOnly);
        // The finder gets a select function that runs each requested range against L2Media inside
        // the open read transaction; its other arguments are null.
        var finder = new MediaFinder(null!,
            r => Task.FromResult(_database.Select(read, _context.RecordSources.L2Media, r).Cast<IL2Media>().ToReadOnly()),
            null!, null!);
        // PartialMatches starts as an empty collection that FindByBatesNumber fills, and the
        // assert reads it afterwards.
        var options = new FindMediaOptions { PartialMatches = [] };
        await finder.FindByBatesNumber(ReadOnlyArray.AsReadOnlyArray("0001", "0003"), options);

        // "0001" and "0003" occur only inside ABC0001 and ABC0003, so those two pages are partial
        // matches and ABC0002 is not.
        Assert.Equal(new[] { "ABC0001", "ABC0003" }, options.PartialMatches.Cast<IL2Media>().Select(p => p.BatesNumber).OrderBy(b => b));
    }

    /// <summary>
    /// A native notebook whose name holds the text is picked by the name-contains filter in
    /// memory and in the database alike; attachment notebooks are not.
    /// </summary>
    [Fact]
    public void Notebook_name_contains_picks_the_same_notebooks_in_memory_and_in_the_database()
    {
        var notebooks = new[]
        {
            new Notebook(_context) { Name = "Letters" },
            new Notebook(_context) { Name = "letters.pdf", IsNative = true },
            new Notebook(_context) { Name = "Memos" },
        };
        using (var txn = _database.BeginTransaction(DatabaseAccess.ReadWrite))
        {
            _database.Insert(txn, _context.RecordSources.Notebooks, notebooks.AsReadOnlyArray<IRecord>());
            _database.CommitTransaction(txn);
        }

        // "letter" is found, ignoring case, in "Letters" and "letters.pdf" but not in "Memos", so
        // two names are expected on both sides.
        var filter = new NotebookNameContainsFilter("letter");
        var inMemory = notebooks.Where(filter.IsMatch).Select(n => n.Name).OrderBy(n => n).ToArray();
        using var read = _database.BeginTransaction(DatabaseAccess.ReadOnly);
        var inDatabase = _database.Select(read, _context.RecordSources.Notebooks, new RecordRange(filter))
            .Cast<Notebook>().Select(n => n.Name).OrderBy(n => n).ToArray();

        Assert.Equal(new[] { "Letters", "letters.pdf" }, inMemory);
        Assert.Equal(inMemory, inDatabase);
    }

    /// <summary>
    /// The highest value under no parents is asked for as a new record is numbered: none.
    /// </summary>
    [Fact]
    public void The_highest_value_under_no_parents_is_none()
    {
        using var read = _database.BeginTransaction(DatabaseAccess.ReadOnly);
        // An empty list of parent keys asks for no maxima, and the result must be empty rather
        // than hold a default row.
        Assert.Empty(_database.SelectMaxByParentKey(read, (IChildSource)_context.RecordSources.Pages, nameof(Page.BarcodeId), Array.Empty<int>()));
    }

    /// <summary>
    /// A case opened with a journal mode the settings offer reads that mode back, as opening a
    /// case does, under the user's culture.
    /// </summary>
    [Theory]
    [InlineData(DatabaseJournalMode.Memory)]
    [InlineData(DatabaseJournalMode.Off)]
    [InlineData(DatabaseJournalMode.Persist)]
    public void A_case_reads_back_its_journal_mode(DatabaseJournalMode mode)
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Turkish culture maps 'i' and 'I' to dotted and dotless forms when case changes, so a
        // culture-sensitive case conversion of a mode name would differ from the invariant one.
        // The original culture is restored in finally.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("tr-TR");
        try
        {
            // A second SqliteCaseDatabase is opened over the same file with the given mode, while
            // _database still holds that file.
            var database = new SqliteCaseDatabase(_path, new DatabaseSettings { JournalMode = mode }, _context);
            Assert.Equal(mode, database.GetJournalMode());
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>
    /// An Access database counts only the rows that the filter passes.
    /// </summary>
    [Fact]
    public void An_access_database_counts_the_filtered_rows()
    {
        var source = _context.RecordSources.Documents;
        var table = new System.Data.DataTable();
        // Every field name of the Documents source becomes an untyped column, so the table has a
        // column for each name the source knows.
        foreach (var name in source.FieldInfo.AllFieldNames)
            table.Columns.Add(name, typeof(object));
        // Three rows carry AutoId 1.0, 2.0 and 3.0 stored as doubles, MediaType Document, and
        // DBNull in every other field.
        for (var key = 1; key <= 3; key++)
            table.Rows.Add(source.FieldInfo.AllFieldNames.Select(n => n switch
            {
                "AutoId" => (double)key,
                "MediaType" => (int)MediaType.Document,
                _ => (object)DBNull.Value,
            }).ToArray());

        // The reader factory hands the database a TableReader over the table, so the count runs
        // against the three in-memory rows.
        var database = new MdbDatabase(Path.Combine(_folder, "oc_dbase.mdb"), new DatabaseSettings(), () => TableReader.Create(table), _context);
        using var read = database.BeginTransaction(DatabaseAccess.ReadOnly);

        // PrimaryKeyInFilter(2) passes only the row with AutoId 2, so the count must be 1 rather
        // than 3.
        Assert.Equal(1, database.Count(read, source, new PrimaryKeyInFilter(2), default));
    }

    /// <summary>
    /// More scripts and scenes than one query takes sum each highlighter's designations once,
    /// though a designation is reached from both parts.
    /// </summary>
    [Fact]
    public void Designation_summaries_over_many_scripts_count_each_designation_once()
    {
        // Rows go in through a plain SQLite connection on the same file, outside the case
        // database's insert path.
        using (var cn = new System.Data.SQLite.SQLiteConnection($"Data Source={_path}"))
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            // The recursive CTE yields 1 to 1001, giving 1001 designation scripts. Two scenes hang
            // under script 1, and two Limits rows for highlighter 1 span 0 to 10 and 20 to 25.
            cmd.CommandText = $@"
WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 1001)
INSERT INTO L1Media (AutoId, Name, MediaType) SELECT i, 'Script ' || i, {(int)MediaType.DesignationScript} FROM n;
INSERT INTO L2Media (AutoId, L1Id, MediaType, SourceType, SourceId) VALUES
  (1, 1, {(int)MediaType.DesignationScene}, {(int)MediaType.Designation}, '5.6.7'),
  (2, 1, {(int)MediaType.DesignationScene}, {(int)MediaType.Designation}, '5.6.8');
INSERT INTO Limits (L3Id, HighlighterId, Start, Stop) VALUES (7, 1, 0, 10), (8, 1, 20, 25);";
            cmd.ExecuteNonQuery();
        }

        // The first script, the other scripts, and then the first script's second scene.
        var ids = Enumerable.Range(1, 1000).Select(i => new DatabaseId(typeof(DesignationScript), i))
            .Append(new DatabaseId(typeof(DesignationScript), 1, 2)).ToReadOnly();
        using var read = _database.BeginTransaction(DatabaseAccess.ReadOnly);
        // All limits belong to highlighter 1, so exactly one summary comes back.
        var summary = Assert.Single(_database.SelectDesignationSummaries(read, ids));

        // Counted once each, the two limits give 2 designations and (10 − 0) + (25 − 20) = 15
        // seconds; counting the twice-reached scene again would raise both numbers.
        Assert.Equal((1, 2, TimeSpan.FromSeconds(15)), (summary.HighlighterId, summary.DesignationCount, summary.Duration));
    }

    public void Dispose()
    {
        // Pooled connections can keep the case file open, so clearing them first lets
        // Directory.Delete remove the folder.
        SQLiteConnectionPool.Clear();
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, true);
    }

    /// <summary>
    /// An Access table reader over rows held in memory.
    /// </summary>
    public class TableReader : System.Reflection.DispatchProxy
    {
        /// <summary>
        /// Create sets this right after the proxy is made; it is null! until then.
        /// </summary>
        private System.Data.DataTableReader _rows = null!;

        public static IMdbReader Create(System.Data.DataTable table)
        {
            // DispatchProxy.Create builds an IMdbReader whose every call lands in Invoke below.
            var reader = System.Reflection.DispatchProxy.Create<IMdbReader, TableReader>();
            ((TableReader)(object)reader)._rows = table.CreateDataReader();
            return reader;
        }

        /// <summary>
        /// Open is answered with null and does nothing. Each other call is made on the
        /// DataTableReader through the called method's MethodInfo, with the same arguments.
        /// </summary>
        protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args)
            => method!.Name == nameof(IMdbReader.Open) ? null : method.Invoke(_rows, args);
    }

    private static class SQLiteConnectionPool
    {
        /// <summary>
        /// Releases every pooled System.Data.SQLite connection in the process.
        /// </summary>
        public static void Clear() => System.Data.SQLite.SQLiteConnection.ClearAllPools();
    }
}
