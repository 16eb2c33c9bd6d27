/*
 * Checks a release track for available updates and begins one, optionally keeping earlier
 * downloads.
 */
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.Services
{
    public interface IUpdatesService
    {
        Task<IReadOnlyArray<AppUpdate>> CheckForUpdates(string releaseTrack = null);

        Task BeginUpdate(AppUpdate update, bool keepExistingDownloads, IExecutionStatus status);
    }
}
