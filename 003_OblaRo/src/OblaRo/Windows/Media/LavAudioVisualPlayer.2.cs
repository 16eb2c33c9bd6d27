using OblaRo.ComponentModel;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Windows.Extensions;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using WPFMediaKit.DirectShow.MediaPlayers;
using WPFMediaKit.Threading;
using MediaBrush = OblaRo.Drawing.MediaBrush;

namespace OblaRo.Windows.Media
{

	[ServiceRegistration(ServiceInstanceScope.Singleton, typeof(ILavAudioVisualPlayer))]
	public class LavAudioVisualPlayer : AudioVisualPlayer, ILavAudioVisualPlayer
	{

		#region -= CONSTRUCTORS =-

		public LavAudioVisualPlayer(IDispatcher dispatcher, Lazy<IOblaRoContext> oblaRoContext) : base(dispatcher, oblaRoContext)
		{
			// Playback rate is limited to between 0.01x and 3x.
			SupportedPlaybackRates = new Range(0.01f, 3f);
		}

		#endregion

		#region -= BRUSH RENDERING =-

		/// <summary>
		/// Returns null until a renderer exists. Every brush returned is kept so its view box can
		/// follow later frame size changes.
		/// </summary>
		public TileBrush ToWpfBrush(MediaBrush source)
		{
			var renderer = Renderer;
			if (renderer == null)
				return null;

			var size = Size;

			//	Apply XAML brushes
			var wpfBrush = new ImageBrush(renderer.D3DImage);
			// Combined rotation is folded into the range 0 to 360 inclusive, e.g. a stream
			// rotation of 90 plus a source rotation of -180 gives -90, which becomes 270.
			var rotation = (Info.VideoStream?.RotationDegreesClockwise ?? 0f) + source.Rotation;
			while (rotation < 0f)
				rotation += 360f;
			while (rotation > 360f)
				rotation -= 360f;
			if (rotation != 0f)
			{
				//	WPF brushes can't apply the rotation and padding at the
				//	same time, so we use our own transforms to achieve the results

				var isInfoRotated = Info.VideoStream?.IsOrientationRotated ?? false;
				var isSourceRotated = source.IsRotatedLeft() || source.IsRotatedRight();

				var w = 1f;
				var h = 1f;

				// Rotation happens in a unit box, so the box is first stretched to the frame's
				// true proportions, rotated, then shrunk back. With a 16:9 frame and no rotation
				// from either side, w is about 1.78. When both sides rotate by a quarter turn it
				// is the inverse, about 0.56. When only one side rotates, w stays 1.
				if (!isInfoRotated && !isSourceRotated)
					w = size.Aspect.Ratio;
				else if (isInfoRotated && isSourceRotated)
					w = 1f / size.Aspect.Ratio;

				wpfBrush.RelativeTransform = new TransformGroup()
				{
					Children =
					{
						new ScaleTransform(w, h, 0.5, 0.5),
						new RotateTransform(rotation, 0.5, 0.5),
						new ScaleTransform(1f / w, 1f / h, 0.5, 0.5)
					}
				};
			}

			var viewport = new Viewport(size.ToSize(), source.Viewport.NormalizedBounds);
			wpfBrush.SetView(viewport);

			// Brushes are released only when the player is unloaded.
			_brushes.Add(wpfBrush);

			//	Check renderer size in case it has changed
			CheckRendererSize();

			return wpfBrush;
		}

		#endregion

		#region -= TRANSPORT CONTROL =-

		public override Task<bool> Play()
		{
			var player = Player;
			if (player == null)
				return Task.FromResult(false);

			_pausedUpdateTimer.Enabled = true;

			var tcs = new TaskCompletionSource<bool>();
			// The player's worker thread must exist (as MTA) before work is queued on its
			// dispatcher.
			EnsurePlayerThread(player);
			// Player calls run on the player's own thread. The task completes only when that call
			// returns, and failures are both reported and passed to the task.
			player.Dispatcher.BeginInvoke(() =>
			{
				try
				{
					var result = player.Play();
					tcs.TrySetResult(result);
				}
				catch (Exception e)
				{
					e.Handle();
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
					e.Handle();
					tcs.TrySetException(e);
				}
			});

			return tcs.Task;
		}

		public override async Task Unload()
		{
			await base.Unload();

			var player = Player;
			var renderer = Renderer;

			if (_pausedUpdateTimer is { } t)
			{
				// The field is cleared first so that a repeated Unload skips the timer teardown.
				_pausedUpdateTimer = null;

				t.Elapsed -= _pausedUpdateTimer_Elapsed;
				t.Enabled = false;
				t.Dispose();
			}
			if(renderer != null)
			{
				renderer.IsRenderingEnabled = false;
			}

			if (player != null)
			{
				// Events are unhooked before closing so that close and dispose do not call back
				// into this instance.
				player.MediaOpened -= OnMediaOpened;
				player.MediaClosed -= OnMediaClosed;
				player.MediaFailed -= HandlePlayerMediaFailed;
				player.MediaEnded -= HandlePlayerMediaEnded;
				player.MediaPositionChanged -= HandlePlayerMediaPositionChanged;
				player.NewAllocatorFrame -= OnPlayerNewAllocatorFrame;
				player.NewAllocatorSurface -= HandlePlayerNewAllocatorSurface;

				// Work queued on a dispatcher that is shutting down would not run, so teardown is
				// skipped in that case.
				if(!player.Dispatcher.ShuttingOrShutDown)
				{
					player.Dispatcher.BeginInvoke(() =>
					{
						try
						{
							_brushes.Clear();
							player.Close();
							player.Dispose();
							Player = null;

							// The renderer is torn down on its own dispatcher after the player
							// closes. The back buffer is cleared before disposal so the image no
							// longer points at the released surface.
							renderer?.Dispatcher.InvokeAsync(() =>
							{
								try
								{
									renderer.SetBackBuffer(IntPtr.Zero);
									renderer.InvalidateVideoImage();
									renderer.Dispose();
								}
								catch (Exception e)
								{
									e.Handle();
								}
							});
						}
						catch (Exception e)
						{
							e.Handle();
						}
					});
				}
			}
		}

		private void _pausedUpdateTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
		}

		#endregion

		#region -= IAudioVisualPlayer IMPLEMENTATION =-

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (disposing)
			{
				// Holds the same lock as Initialize so teardown and setup cannot overlap.
				using (TimedLocker.Lock(SyncLock))
				{
					Unload().HandleFaulted();
				}
			}
		}

		protected override void Initialize(CancellationToken token, TimeSpan position)
		{
			using (TimedLocker.Lock(SyncLock))
			{
				// A cancelled load stops here, before any player or renderer is created.
				if (token.IsCancellationRequested)
					token.ThrowIfCancellationRequested();

				//	Already been initialized?
				if (Player != null)
					return;

                _pausedUpdateTimer = new System.Timers.Timer()
                {
                    Enabled = true,
                    Interval = 5000
                };
                _pausedUpdateTimer.Elapsed += _pausedUpdateTimer_Elapsed;

                //	Initialize renderer, player
                Renderer = new LavD3DRenderer()
				{
					IsRenderingEnabled = true
				};
				var player = new LavPlayerCore();
				Player = player;

				//	Wire up player events
				player.MediaOpened += OnMediaOpened;
				player.MediaClosed += OnMediaClosed;
				player.MediaFailed += HandlePlayerMediaFailed;
				player.MediaEnded += HandlePlayerMediaEnded;
				player.MediaPositionChanged += HandlePlayerMediaPositionChanged;
				player.NewAllocatorFrame += OnPlayerNewAllocatorFrame;
				player.NewAllocatorSurface += HandlePlayerNewAllocatorSurface;

				//	Setup transform side-effects
				EnsurePlayerThread(player);
				player.Dispatcher.BeginInvoke(() =>
				{
					try
					{
						//	Apply initial transform state
						player.Balance = (double)Balance;
						player.Volume = (double)Volume;

						// A case-insensitive "evr" setting selects the enhanced renderer. Any
						// other value, including a missing one, selects VMR9.
						if (OblaRoContext.AppSettings.AudioVisualSettings.PlayerSettings.VideoRenderer?.ToLower() == "evr")
							player.VideoRenderer = VideoRendererType.EnhancedVideoRenderer;
						else
							player.VideoRenderer = VideoRendererType.VideoMixingRenderer9;
						// Positions are exchanged in media time, which SeekInternal and
						// TryGetPlayerTime assume.
						player.PreferedPositionFormat = MediaPositionFormat.MediaTime;

						//	Kick off load
						player.SourcePath = SourcePath;
					}
					catch (Exception e)
					{
						e.Handle();
					}
				});
			}
		}

		protected virtual void OnPlayerNewAllocatorSurface(IntPtr pSurface)
		{
			var renderer = Renderer;
			// The surface arrives from the player thread but must be applied on the renderer's
			// dispatcher.
			renderer?.Dispatcher.InvokeAsync(() =>
			{
				try
				{
					renderer?.SetBackBuffer(pSurface);
				}
				catch (Exception e)
				{
					e.Handle();
				}
			});
		}

		protected virtual void OnPlayerNewAllocatorFrame()
		{
			var renderer = Renderer;
			renderer?.Dispatcher.InvokeAsync(() =>
			{
				try
				{
					renderer.InvalidateVideoImage();
					CheckRendererSize();
				}
				catch (Exception e)
				{
					e.Handle();
				}
			});
		}

		protected override Task SeekInternal(TimeSpan value)
		{
			var player = Player;
			var dispatcher = player?.Dispatcher;
			if (dispatcher == null)
				return Task.CompletedTask;

			// Converts to 100-nanosecond media time units, e.g. 1.5 s becomes 15,000,000.
			var position = (long)(value.TotalSeconds * 10000000d);
			return dispatcher.InvokeAsync(() =>
			{
				player.MediaPosition = position;
			});
		}

		protected override void OnMediaOpened()
		{
			var player = Player;
			var renderer = Renderer;
			if (player == null || renderer == null)
			{
				// Player or renderer was already unloaded, so the pending open cannot complete.
				Open.TrySetCanceled();
				return;
			}

			//	set the flag first, so it's picked up by the transformed property to complete load
			renderer.HasVideo = player.HasVideo;

			//	Kickoff opened event, don't wait for it to complete
			base.OnMediaOpened();

			// Audio-only media gets an empty image, so no stale frame stays visible.
			if (!player.HasVideo)
			{
				//	Force a clear on the image
				renderer.Dispatcher.InvokeAsync(() =>
				{
					renderer.SetBackBuffer(IntPtr.Zero);
				});
			}
		}

		protected override void OnVolumeChanged()
		{
			var player = Player;
			player?.Dispatcher.BeginInvoke(() =>
			{
				try
				{
					player.Volume = (double)Volume;
				}
				catch (Exception e)
				{
					e.Handle();
				}
			});
		}

		protected override void OnBalanceChanged()
		{
			var player = Player;
			player?.Dispatcher.BeginInvoke(() =>
			{
				try
				{
					player.Balance = (double)Balance;
				}
				catch (Exception e)
				{
					e.Handle();
				}
			});
		}

		protected override void OnPlaybackRateChanged() =>
			Player.SpeedRatio = (double)PlaybackRate;

		#endregion

		#region -= PRIVATE METHODS =-

		protected void EnsurePlayerThread(LavPlayerCore player)
		{
			player.EnsureThread(ApartmentState.MTA);
		}

		private void CheckRendererSize()
		{
			var width = (int)Renderer.D3DImage.Width;
			var height = (int)Renderer.D3DImage.Height;

			var isRotated = Info.VideoStream?.IsOrientationRotated ?? false;
			var size = Size;
			// A zero width or height means no frame has arrived yet, so brushes keep their current
			// view.
			if (width > 0 && height > 0 && (size.Width != width || size.Height != height))
			{
				size = new SizeI(width, height);

				foreach (var broosh in _brushes)
				{
					broosh.Viewbox = new System.Windows.Rect(0, 0, size.Width, size.Height);
				}
			}
		}

		private bool TryGetPlayerTime(out TimeSpan position)
		{
			var player = Player;
			if (player == null)
			{
				position = TimeSpan.Zero;
				return false;
			}

			// Media time is in 100-nanosecond units, so 15,000,000 divided by 10,000 gives 1,500
			// ms.
			var ms = player.MediaPosition / 10000d;
			position = TimeSpan.FromMilliseconds(ms);
			return true;
		}

		#endregion

		#region -= EVENT HANDLERS =-

		private void HandlePlayerNewAllocatorSurface(object sender, IntPtr pSurface)
		{
			try
			{
				OnPlayerNewAllocatorSurface(pSurface);
			}
			catch (Exception e)
			{
				e.Handle();
			}
		}

		private void HandlePlayerMediaPositionChanged(object sender, EventArgs e)
		{
			try
			{
				if (TryGetPlayerTime(out var position))
				{
					OnSourcePositionChanged(position);
				}
			}
			catch (Exception e1)
			{
				e1.Handle();
			}
		}

		private void HandlePlayerMediaEnded()
		{
			try
			{
				OnMediaEnded();
			}
			catch (Exception e)
			{
				e.Handle();
			}
		}

		private void HandlePlayerMediaFailed(object sender, MediaFailedEventArgs e)
		{
			try
			{
				OnMediaFailed(e.Exception);
			}
			catch (Exception e1)
			{
				e1.Handle();
			}
		}

		#endregion

		#region -= PROPERTIES =-

		private System.Timers.Timer _pausedUpdateTimer;

		private readonly List<ImageBrush> _brushes = new List<ImageBrush>();
		private TaskCompletionSource<bool> Open { get; }

		private LavD3DRenderer Renderer { get; set; }
		private LavPlayerCore Player { get; set; }   

		#endregion

	}

	public static class WorkDispatcherExtensions
	{
		/// <summary>
		/// Wraps BeginInvoke in a task. Exceptions from the action fault the task instead of being
		/// handled here.
		/// </summary>
		public static Task InvokeAsync(this WorkDispatcher w, Action action)
		{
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
