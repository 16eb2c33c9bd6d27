/*
 * Deletes a file through TaskHelper.InvokeWithRetries, so a failed delete can be tried again at
 * the given interval until the timeout. A sharing-violation failure surfaces as an IOException
 * with a readable message that wraps the original.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using OblaRo.Threading;

namespace OblaRo.IO
{
    public static class FileHelper
    {
        #region Methods

        /// <summary>
        /// Attempt file deletion with retries. Fails silently if file is null or non-existent.
        /// </summary>
        public static async Task DeleteWithRetries(string filePath, int retryMilliseconds = 1000, int timeoutMilliseconds = 10000)
        {
            // Blank paths and files that are already gone return at once without error, so callers
            // can delete without checking first.
            if (string.IsNullOrWhiteSpace(filePath)
                || !File.Exists(filePath))
            {
                return;
            }

            Action deleteFileAction = () =>
            {
                File.Delete(filePath);
            };

            try
            {
                await TaskHelper.InvokeWithRetries(deleteFileAction, retryMilliseconds: retryMilliseconds, timeoutMilliseconds: timeoutMilliseconds);
            }
            catch (IOException e) when (e.HResult == -2147024864) // ERROR_SHARING_VIOLATION
            {
                throw new IOException("The file can't be deleted because it is open in another program.", e);
            }
        }

        #endregion // Methods
    }
}
