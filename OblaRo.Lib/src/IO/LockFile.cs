using OblaRo.Models;
using System.IO;

namespace OblaRo.IO
{
    /// <summary>
    /// Base class for cross-system file locks
    /// </summary>
    public class LockFile : Disposable
    {
        #region Sub-classes
        /// <summary>
        /// Path of the main lock file. Its existence and open handle represent the held lock.
        /// </summary>
        public string LockPath { get; }
        public string PendingSharedLockPath { get; }
        public string PendingExclusiveLockPath { get; }

        public bool IsLocked => _lockState == LockFileState.Acquired;

        public LockFileMode Mode { get; }
        #endregion

        #region Fields
        private FileStream? _lockFileStream;
        private LockFileState _lockState = LockFileState.None;
        private DateTime? _lockTime;
        #endregion

        #region Constructors
        public LockFile(string path, LockFileMode mode, IFileManager fileManager)
        {
            this.LockPath = path;
            // Both pending marker paths sit next to the lock file. For example, "db.lock" gives
            // "db.lock-pending-exclusive" and "db.lock-pending".
            this.PendingExclusiveLockPath = GetPendingLockFilePath(path, LockFileMode.WriteExclusive);
            this.PendingSharedLockPath = GetPendingLockFilePath(path, LockFileMode.ReadShared);
            this.Mode = mode;
            this.FileManager = fileManager;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Makes a single attempt to acquire a lock on the file, unless cancelled through the cancellation token
        /// </summary>
        public bool AcquireLock(CancellationToken token = default) => this.AcquireLock(TimeSpan.Zero, TimeSpan.Zero, token);

        /// <summary>
        /// Acquires a lock on the file with a time-out. This method will block in most cases. If the operation times out, this method will return false.
        /// </summary>
        /// <param name="timeout">How long to keep retrying. If zero or negative, only one attempt is made.</param>
        /// <param name="retryInterval">The interval between retry attempts when the lock file already exists</param>
        /// <returns>Whether or not the lock was acquired</returns>
        public bool AcquireLock(TimeSpan timeout, TimeSpan retryInterval, CancellationToken token = default)
        {
            using (TimedLocker.Lock(this.SyncLock, false))
            {
                // Each instance holds at most one acquisition at a time. Calling this while
                // acquiring or locked fails the guard.
                Guard.AreEqual(_lockState, LockFileState.None, nameof(_lockState));
                Guard.IsNull(_lockFileStream, nameof(_lockFileStream));
                _lockState = LockFileState.Acquiring;
            }

            var initialTime = DateTime.Now;
            var finalTimeout = initialTime + timeout;

            var success = false;

            // Only one locker can start at a time (other than shared readers inspecting pending state)
            // If we can't (before the timeout), get out of here. It will be a lot quicker to re-attempt at the caller's convenience
            FileStream? lockStream = null;

            // Hold a placeholder indicating that we want to acquire an exclusive lock. This is inspected by shared readers before they acquire their lock
            FileStream? pendingStream = null;

            try
            {
                // Attempts are logged to a ".log.txt" file beside the lock file, so contention
                // between machines can be traced.
                this.LogToFile($"Acquiring lock ({this.Mode})...");

                // while not successful and not canceled and not timed out
                do
                {
                    // Cancellation throws out of the loop, and the finally block still restores
                    // the state and removes the pending marker.
                    token.ThrowIfCancellationRequested();

                    try
                    {
                        if (this.Mode == LockFileMode.ReadShared)
                        {
                            this.LogToFile("Skipping pending-exclusive check to avoid deadlocking");
                        }
                        else if(this.Mode == LockFileMode.WriteExclusive && pendingStream == null)
                        {
                            // Let shared readers know that they should bail
                            pendingStream = PlaceLockFile(this.PendingExclusiveLockPath, LockFileMode.WriteExclusive);
                            this.LogToFile("Pending held (exclusive)", DateTime.Now - initialTime);
                        }

                        Guard.IsNull(lockStream, nameof(lockStream));
                        // Shared mode opens the file for read with FileShare.Read, so several
                        // readers coexist. Exclusive mode opens for write with FileShare.None,
                        // which conflicts with any other handle.
                        lockStream = PlaceLockFile(this.LockPath, this.Mode);

                        this.LogToFile("Lock held", DateTime.Now - initialTime);

                        using (TimedLocker.Lock(this.SyncLock, false))
                        {
                            Guard.AreEqual(_lockState, LockFileState.Acquiring, nameof(_lockState));
                            _lockState = LockFileState.Acquired;
                            _lockFileStream = lockStream;
                            _lockTime = DateTime.Now;
                            success = true;
                        }

                    }
                    catch (UnauthorizedAccessException e)
                    {
                        this.LogToFile($"Lock hold failed with UAE: '{e.Message}'", DateTime.Now - initialTime);
                    }
                    catch (IOException e)
                    {
                        this.LogToFile($"Lock hold failed with IOE: '{e.Message}'", DateTime.Now - initialTime);
                    }
                    catch (Exception e)
                    {
                        this.LogToFile($"Exception while locking: \t{e.GetType().Name}", DateTime.Now - initialTime);
                    }

                    // A zero timeout means a single attempt with no sleep. The loop condition then
                    // fails because the deadline has already passed.
                    if (!success && timeout > TimeSpan.Zero)
                    {
                        Thread.Sleep(retryInterval);
                    }

                } while (!success && DateTime.Now < finalTimeout);

            } finally
            {
                using (TimedLocker.Lock(this.SyncLock))
                { 
                    if (!success)
                    {
                        Guard.AreEqual(_lockState, LockFileState.Acquiring, nameof(_lockState));
                        _lockState = LockFileState.None;
                    }

                    var duration = DateTime.Now - initialTime;

                    // The pending marker is always released, whether the lock succeeded or not. A
                    // held lock file already blocks readers, so the marker is no longer needed.
                    if (pendingStream != null)
                    {
                        var message = success ? "had exclusive lock" : "timed out";
                        pendingStream.Dispose();

                        // Deletion can fail while another writer has the marker open. That is
                        // expected and only logged.
                        if (SafeDelete(this.PendingExclusiveLockPath))
                        {
                            this.LogToFile($"Pending released ({message})", duration);
                        }
                        else
                        {
                            this.LogToFile($"Pending released ({message}; failed to delete)", duration);
                        }
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Releases the lock on the file, if it is owned by this object
        /// </summary>
        public void ReleaseLock()
        {
            // Calling this without holding the lock is a no-op, so Dispose can call it
            // unconditionally.
            using (TimedLocker.Lock(this.SyncLock, true))
            {
                if (!this.IsLocked)
                {
                    return;
                }

                Guard.AreEqual(_lockState, LockFileState.Acquired, nameof(_lockState));
                Guard.IsNotNull(_lockFileStream);
                Guard.IsNotNull(this.LockPath);

                var stream = _lockFileStream;
                _lockFileStream = null;
                // The handle is closed before the delete. Deleting while it is open would fail on
                // Windows.
                stream?.Dispose();

                _lockState = LockFileState.None;

                var lockAge = DateTime.Now - (_lockTime ?? DateTime.Now);
                _lockTime = null;

                // The lock file may still be open by shared readers, so deletion can fail. The
                // lock is released anyway and the file stays behind.
                if (SafeDelete(this.LockPath))
                {
                    this.LogToFile("Lock released", lockAge);
                }
                else
                {
                    this.LogToFile("Lock released (failed to delete)", lockAge);
                }
            }
        }
        #endregion

        #region Event Handlers
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing) 
            {
                this.ReleaseLock();
            }
        }
        #endregion

        #region Private Methods
        private static FileStream PlaceLockFile(string path, LockFileMode mode) => 
            (mode == LockFileMode.ReadShared) ? PlaceLockFileShared(path) : PlaceLockFileExclusive(path);

        /// <summary>
        /// OpenOrCreate means an existing lock file on disk does not block anyone by itself. Only
        /// open handles conflict.
        /// </summary>
        private static FileStream PlaceLockFileShared(string path) => new FileStream(path, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read);
        private static FileStream PlaceLockFileExclusive(string path) => new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);

        protected void LogToFile(string message, TimeSpan? duration = null) => 
            Log.ToFile(message, this.Mode.ToString(), duration, this.ToString(), Path.ChangeExtension(this.LockPath, ".log.txt"));

        /// <summary>
        /// Returns false instead of throwing when another process still holds the file or access is
        /// denied.
        /// </summary>
        private bool SafeDelete(string path)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (IOException)
            {
            }

            return false;
        }

        #endregion

        #region Public Class Helpers
        public static string GetPendingLockFileName(string lockFilePath, LockFileMode mode) =>
            Path.ChangeExtension(Path.GetFileName(lockFilePath), (mode == LockFileMode.WriteExclusive) ? ".lock-pending-exclusive" : ".lock-pending");

        public static string GetPendingLockFilePath(string lockFilePath, LockFileMode mode) =>
            Path.Combine(Path.GetDirectoryName(lockFilePath)!, GetPendingLockFileName(lockFilePath, mode));
        #endregion

        protected IFileManager FileManager { get; }
    }
}
