using System;
using System.Diagnostics;
using System.Threading.Tasks;
using OblaRo.Threading;

namespace OblaRo.Utils
{
	public static class ProcessHelper
	{
		// Process instance must reference a valid running process or ProcessName must refer to an existing process running on the computer.
		// https://stackoverflow.com/a/33814735
		private const string message = "No process is associated with this object.";

		public static async Task KillWithRetries(this Process p, int retryMilliseconds = 1000, int timeoutMilliseconds = 3000)
		{
			if (p == null)
				return;

			var killProcess = new Action(() => p.Kill());

			try
			{
				// A swallowed OperationCanceledException means the process may still be running on
				// return.
				await TaskHelper.InvokeWithRetries(killProcess, ex =>
				{
					// Rethrowing stops the retries at once; the catch below treats this message as
					// the process already gone.
					if (ex is InvalidOperationException && ex.Message == message)
						throw ex;
				}, retryMilliseconds, timeoutMilliseconds);

				//we gotta hang around just a bit longer to watch our expired process die so we won't get error "Error starting app: Unable to ..."
				await Task.Delay(200);
			}
			catch (OperationCanceledException)
			{
				// Did not exit.  OK!?
			}
			catch (InvalidOperationException ex) when (ex.Message == message)
			{
				// The process could very well already be closed.
			}
		}
	}
}
