/*
 * Plays a preview of a designation inside a canvas view and tracks which transcript line matches
 * the playback position. PlayPreview saves its arguments in private properties. It then builds a
 * temporary child designation of the segment, shows it and plays the timeline from the start time
 * to the stop time. OnViewAppeared replays the saved preview, and OnViewDisappearing pauses and
 * clears the content. Timeline position callbacks move CurrentLine as playback advances.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Transcripts;
using OblaRo.Threading;
using Autofac.Builder;

namespace OblaRo.ViewModels.Designations
{
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(IDesignationPreviewViewModel) })]
	public class DesignationPreviewViewModel : CanvasViewModel, IDesignationPreviewViewModel
	{
		private bool _isAlwaysOnTop;

		private IDisplay _display;

		private ITranscriptLineViewModel _currentLine;

		private float _seekRate;

		// Absolute position, including the segment start offset, at which CurrentLine was last
		// checked.
		private TimeSpan _scrollingTextRefreshLastPosition;

		// Set to 0.1 s in the constructor; position changes no larger than this are skipped.
		private readonly TimeSpan _scrollingTextRefreshInterval;

		public ITranscriptLineViewModel CurrentLine
		{
			get
			{
				return this._currentLine;
			}
			set
			{
				this.Notifier.SetProperty<ITranscriptLineViewModel>(ref this._currentLine, value, "CurrentLine");
			}
		}

		public bool IsAlwaysOnTop
		{
			get
			{
				return this._isAlwaysOnTop;
			}
			set
			{
				this.Notifier.SetProperty<bool>(ref this._isAlwaysOnTop, value, "IsAlwaysOnTop");
			}
		}

		public IDisplay ShownOn
		{
			get
			{
				return this._display;
			}
			set
			{
				this.Notifier.SetProperty<IDisplay>(ref this._display, value, "ShownOn");
			}
		}

		public float SeekRate
		{
			get
			{
				return this._seekRate;
			}
			set
			{
				this.Notifier.SetProperty<float>(ref this._seekRate, value, "SeekRate");
			}
		}

		// Segment, Lines, StartTime and StopTime are kept so OnViewAppeared can start the same
		// preview again.
		private DepositionSegment Segment
		{
			get;
			set;
		}

		private IReadOnlyArray<ITranscriptLineViewModel> Lines
		{
			get;
			set;
		}

		private double StartTime
		{
			get;
			set;
		}

		private double StopTime
		{
			get;
			set;
		}

		public DesignationPreviewViewModel(ICanvasViewModelContext canvasContext)
			: base(canvasContext)
		{
			this._scrollingTextRefreshInterval = TimeSpan.FromSeconds(0.1);
			base.DisplayName = "Preview Designation";
		}

		// The arguments are stored before the IsShown check, so a call made while hidden only
		// queues the preview for OnViewAppeared. The lines list is read at its first and last
		// index.
		public async Task PlayPreview(DepositionSegment segment, IReadOnlyList<ITranscriptLineViewModel> lines, double startTime, double stopTime)
		{
			this.StartTime = startTime;
			this.StopTime = stopTime;
			this.Lines = ReadOnlyArray.ToReadOnly<ITranscriptLineViewModel>(lines);
			this.Segment = segment;
			if (base.IsShown)
			{
				// The child designation shows the given lines as its text, with scrolling off, and
				// its limit spans the first to last line's page lines and the start to stop times.
				Designation designation = segment.CreateChild();
				designation.Parent = segment;
				designation.UseEditedLinesForAllText = true;
				DesignationAttributes designationAttributes = designation.GetAttributes();
				designationAttributes.EditedLines = ItemViewModelExtensions.ToItems<TranscriptLine>(lines);
				designationAttributes.ScrollText = false;
				designation.Limit = designation.CreateLimit();
				designation.Limit.FirstPageLine = lines[0].Item.PageLine;
				ILimit limit = designation.Limit;
				limit.LastPageLine = lines[lines.Count - 1].Item.PageLine;
				designation.Limit.SetBeginTime(TimeSpan.FromSeconds(startTime), null);
				designation.Limit.SetEndTime(TimeSpan.FromSeconds(stopTime), null);
				// The timeline is paused before the new media is shown. After the one-second wait,
				// IsShown is checked again because the view may have closed during the awaits.
				await base.Content.Timeline.Pause();
				await base.Content.ShowMedia(designation, false, null);
				await Task.Delay(TimeSpan.FromSeconds(1));
				if (base.IsShown)
				{
					TimeSpan startPosition = TimeSpan.FromSeconds(startTime);
					await base.Content.Timeline.Play(startPosition, TimeSpan.FromSeconds(stopTime), null, new TimeSpan?(startPosition), null);
				}
			}
		}

		// Timeline positions are relative to the segment, so the segment limit's start time is
		// added before lines are matched. For example, a start of 30 s and a position of 5 s gives
		// 35 s. If the last check was at 34.95 s, the 0.05 s move is skipped; at 34.8 s, the 0.2 s
		// move is recorded and checked.
		protected override void OnTimelinePositionChanged(TimeSpan position)
		{
			base.OnTimelinePositionChanged(position);
			TimeSpan? startTime = this.Segment?.Limit?.StartTime;
			position = position + (startTime.HasValue ? startTime.GetValueOrDefault() : TimeSpan.Zero);
			double secondsMoved = Math.Abs(position.TotalSeconds - this._scrollingTextRefreshLastPosition.TotalSeconds);
			IReadOnlyArray<ITranscriptLineViewModel> lines = this.Lines ?? ReadOnlyArray<ITranscriptLineViewModel>.Empty;

			if (secondsMoved > this._scrollingTextRefreshInterval.TotalSeconds)
			{
				this._scrollingTextRefreshLastPosition = position;
				ITranscriptLineViewModel currentLine = this.CurrentLine;
				// The lines are searched only when there is no current line or it no longer covers
				// the position. A negative index leaves CurrentLine unchanged.
				if (currentLine == null || !currentLine.IsInRange(position, false))
				{
					int lineIndex = lines.FindLineIndex(position);
					if (lineIndex >= 0)
					{
						this.CurrentLine = lines[lineIndex];
					}
				}
			}
		}

		protected override void OnViewAppeared()
		{
			base.OnViewAppeared();
			DepositionSegment segment = this.Segment;
			IReadOnlyArray<ITranscriptLineViewModel> lines = this.Lines;
			if (segment != null && lines != null)
			{
				// Runs without awaiting; faults are logged under the background-operation aspect.
				Task task = this.PlayPreview(segment, lines, this.StartTime, this.StopTime);
				task.HandleFaulted(LogAspect.Tasks_BackgroundOperation);
			}
		}

		protected override void OnViewDisappearing()
		{
			base.OnViewDisappearing();
			// The pause is not awaited before the content is cleared; its faults are only logged.
			base.Content.Timeline.Pause().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
			base.Content.Clear();
		}
	}
}
