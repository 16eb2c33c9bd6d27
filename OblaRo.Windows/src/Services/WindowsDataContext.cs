/*
 * Chooses how a database file is opened from its path. Paths the file manager identifies as
 * Microsoft Jet files go to a read-only MDB factory. All other paths go to the base data context,
 * which uses the case-database factory.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Windows.Data;
using System;

namespace OblaRo.Windows.Services
{
    [ServiceRegistration(
        ServiceInstanceScope.Singleton,
        typeof(IDataContext)
    )]
    public class WindowsDataContext : DataContext, IDataContext
    {
        private readonly Func<
            string,
            DatabaseSettings,
            IReadOnlyMdbDatabase
        > _readOnlyMdbDbFactory;

        /// <summary>
        /// The MDB factory is kept here, while the case-database factory, work list, record sources
        /// and context are passed on to the base class.
        /// </summary>
        public WindowsDataContext(
            Func<
                string,
                DatabaseSettings,
                IReadOnlyMdbDatabase
            >
                readOnlyMdbDbFactory,
            Func<
                    string,
                    DatabaseSettings,
                    ISqliteCaseDatabase
                >
                caseDbFactory,
            IWorkList workList,
            Lazy<IRecordSources> recordSources,
            IOblaRoContext oblaRoContext
        ) : base(caseDbFactory, workList, recordSources, oblaRoContext)
        {
            _readOnlyMdbDbFactory = readOnlyMdbDbFactory;
        }

        public override IFileDatabase GetDatabase(
            string path,
            DatabaseSettings settings
        )
        {
            if (OblaRoContext.FileManager.IsMsJetPath(path))
            {
                // Access files are opened with the caller-supplied settings as given.
                return _readOnlyMdbDbFactory(
                    path,
                    settings
                );
            }
            // Non-Jet paths use the caller's settings, or the application's configured database
            // settings when none are given.
            return base.GetDatabase(
                path,
                settings ?? OblaRoContext.AppSettings.DatabaseSettings
            );
        }
    }
}
