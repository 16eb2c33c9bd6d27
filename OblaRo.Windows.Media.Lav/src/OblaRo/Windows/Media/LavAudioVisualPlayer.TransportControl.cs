/*
 * Runs play and pause on the player's dispatcher and returns the outcome as a task, enabling the
 * paused-update timer on play and disabling it on pause. A missing player yields false at once;
 * otherwise a TaskCompletionSource is completed inside the dispatched work.
 */
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Threading;
using System;
using System.Threading;
using System.Threading.Tasks;
using WPFMediaKit.Threading;

namespace OblaRo.Windows.Media
{

	public partial class LavAudiovisualPlayer
	{

		#region -= TRANSPORT CONTROL =-

		public override Task<bool> Play()
		{
			// A local copy keeps the null check and the queued lambda on the same player even if
			// Player changes.
			var player = Player;
			if (player == null)
				return Task.FromResult(false);

			_pausedUpdateTimer.Enabled = true;

			var tcs = new TaskCompletionSource<bool>();
			EnsurePlayerThread(player);
			player.Dispatcher.BeginInvoke(() =>
			{
				try
				{
					var result = player.Play();
					tcs.TrySetResult(result);
				}
				catch (Exception e)
				{
					// The exception is logged and also passed to the task, so awaiting callers see
					// the failure.
					Log.Handle(e);
					tcs.TrySetException(e);
				}
			});

			return tcs.Task;
		}

		public override Task<bool> Pause()
		{
			var player = Player;
			if (player == null)
				return Task.FromResult(false);

			_pausedUpdateTimer.Enabled = false;

			var tcs = new TaskCompletionSource<bool>();
			EnsurePlayerThread(player);
			player.Dispatcher.BeginInvoke(() =>
			{
				try
				{
					var result = player.Pause();
					tcs.TrySetResult(result);
				}
				catch (Exception e)
				{
					Log.Handle(e);
					tcs.TrySetException(e);
				}
			});

			return tcs.Task;
		}

		private void _pausedUpdateTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
		}

		#endregion

		#region -= PROPERTIES =-

		private System.Timers.Timer _pausedUpdateTimer;

		#endregion

	}

	public static class WorkDispatcherExtensions
	{
		public static Task InvokeAsync(this WorkDispatcher w, Action action)
		{
			// The task is completed with null, since only completion or failure is reported.
			var source = new TaskCompletionSource<object>();
			w.BeginInvoke(() =>
			{
				try
				{
					action();
					source.TrySetResult(null);
				}
				catch (Exception e)
				{
					source.TrySetException(e);
				}
			});
			return source.Task;
		}

	}

}
