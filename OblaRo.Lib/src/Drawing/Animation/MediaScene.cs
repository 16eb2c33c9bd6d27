using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;

namespace OblaRo.Drawing.Animation
{
	/// <summary>
	/// Represents a background scene in a media script.
	/// </summary>
	public class MediaScene : SceneAnimation
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="MediaScene"/> class.
		/// </summary>
		/// <param name="record"></param>
		/// <param name="offset"></param>
		/// <param name="index"></param>
		/// <param name="container"></param>
		public MediaScene(ISceneRecord record, TimeSpan offset, int index, ScriptCanvas container) : this(record, record.TimeRange.Offset(offset), index, container)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MediaScene"/> class.
		/// </summary>
		/// <param name="record"></param>
		/// <param name="range"></param>
		/// <param name="index"></param>
		/// <param name="container"></param>
		public MediaScene(IMediaRecord record, TimeRange range, int index, ScriptCanvas container) : base(range, index, container)
		{
			// SceneRecord is null when the record is not an ISceneRecord; HasSceneRecord and
			// IsAutoAdvance depend on that.
			this.SceneRecord = record as ISceneRecord;
			this.Record = record;
		}

		/// <summary>
		/// Loads resources to allow playback of the scene.
		/// </summary>
		protected override async Task OnLoad(CancellationToken token = default)
		{
			// The record is wrapped as a single-item array. If no drawings come back, the scene
			// loads nothing and MediaEl stays null.
			var mediaDrawings = await this.CanvasContext.MediaProvider.GetMediaDrawings(this.Record.AsReadOnlyArrayOf(), false, CanvasContext, token);

			if (mediaDrawings.Count == 0)
				return;

			var av = mediaDrawings.ReadOnly.OfType<AudioVisualDrawing>().FirstOrDefault();
			// With no audio-visual drawing, a new timeline spanning the scene record's duration is
			// used, or the scene range's duration when there is no scene record.
			var timeline = av?.Timeline ?? new Timeline(true, new TimeRange(TimeSpan.Zero, this.SceneRecord?.Duration ?? this.Range.Duration));
			var sourceRange = (av?.RecordSet.MediaRecord as IHasLimit)?.Limit?.TimeRange ?? timeline.TotalRange;	// Use limit range or default to entire timeline.

			// The timeline must be positioned before the media element is created, so the element
			// starts at the cued source position.
			await SetSceneTimelineSource(timeline, sourceRange);

			var container = new MediaContainer(this.CanvasContext);

			container.Panes.SetItems(
				mediaDrawings.ReadOnly.SelectToReadOnly(d =>
				{
					return new MediaPane { Children = { d } };
				})
			);

			var range = this.Range;

			var mediaEl = new MediaElement(range.Begin, container, true, false, this.Canvas.CanvasContext);

			// The reference is added before the element goes on the canvas; OnUnload removes it
			// from the canvas first and then drops the reference.
			await mediaEl.AddReference();

			this.MediaEl = mediaEl;

			await this.Canvas.Elements.Add(this.Canvas.MediaElementContainer, mediaEl);
			Log.DebugOut("Loaded media scene. " + this.ToDiagnostic());

			// The drawings now belong to the panes, so the result list is no longer needed.
			mediaDrawings.Clear();
		}



		protected override async Task OnUnload()
		{
			// Remove the media element container from the element container.
			if (this.MediaEl != null)
			{
				await this.Canvas.Elements.Remove(Canvas.MediaElementContainer, this.MediaEl);
				await this.MediaEl?.RemoveReference();
			}

			// Cleared even when it was already null, so a repeated unload finds nothing to remove.
			this.MediaEl = null;

			Log.DebugOut("Unloaded media scene. " + this.ToDiagnostic());

			this.Timeline = null;

			/** Since this is a MediaScene, we know the SceneTimeline is the source of the timeline.
			 *	We clear the source here since we no longer need to know it's position.
			 */
			this.SceneTimeline.Source = null;
		}

		/// <summary>
		/// Sets the <see cref="SceneAnimation.SceneTimeline"/> source and adjusts it's position to be in the correct range.
		/// </summary>
		/// <param name="timeline"></param>
		/// <param name="sourceRange"></param>
		/// <returns></returns>
		protected virtual async Task SetSceneTimelineSource(ITimeline timeline, TimeRange sourceRange)
		{
			// Pausing and clearing the old cue range first keeps the seek below from being clipped
			// by a previous range.
			await timeline.Pause();
			timeline.ResetCueRange();

			if (!await timeline.Seek(sourceRange.Begin, TimelineSeekOrigin.Begin))
			{
				Log.Error("Failed to seek to the specified position in the scene.", Feature.Presentation_Scene_Playback);
			}

			// Range of the actual amount in the source that is being played in this scene.
			timeline.CueRange = new TimeRange(sourceRange.Begin, sourceRange.End.Subtract(TimeSpan.FromMilliseconds(10)));


			/** This stops a duplicate "PositionChanged" call by the SceneTimeline during SET of Source seek to "sourceRange.Begin". We want to ensure the source is in this Scene Playback Region, so we start it in the right location.
			 */
			using (SceneTimeline.BeginNotifySuspensionScope(notifyOnEnd: false))
			{
				// A negative offset maps the source position onto scene time. For example, a
				// source range starting at 5s gives offset -5s, so source 5s is scene position
				// zero.
				var relativePosition = sourceRange.Begin.Negate();

				this.SceneTimeline.SetOffset(relativePosition, sourceRange.Duration);

				/** This needs to be set last. Since when SceneTimeline position is set, we call OnPosition() on all timelines.
				 *	Eg. if we were to set this at the top (beginning of this method), we'd have a sourceRange which is different so the subtitles and clips and all timeline controllables would be WAY off from where our Source.Position was.
				 */
				this.SceneTimeline.Source = timeline;
			}

			// If the scene position is still not zero after the source is attached, the source is
			// sought back to the range start once more.
			if (!this.SceneTimeline.Position.IsEquivalent(TimeSpan.Zero))
			{
				if (!await timeline.Seek(sourceRange.Begin, TimelineSeekOrigin.Begin))
				{
					Log.Error("Failed to seek to the specified position in the scene.", Feature.Presentation_Scene_Playback);
				}
			}
		}



		#region Properties

		public override bool IsAutoAdvance
		{
			get
			{
				// Without a scene record, the base value is used. With one, missing options count
				// as false.
				return HasSceneRecord
					? this.SceneRecord.Options?.IsAutoAdvance ?? false
					: base.IsAutoAdvance;
			}
			set
			{
				// Passing true creates the options on the record when they are missing, so the
				// value is always stored.
				if (HasSceneRecord)
					MediaRecord.GetOptions<SceneOptions>(this.SceneRecord, true).IsAutoAdvance = value;
				else
					base.IsAutoAdvance = value;
			}
		}

		#endregion

		#region Object Members

		private ScriptElement MediaEl { get; set; }

		protected bool HasSceneRecord => SceneRecord != null;

		protected ISceneRecord SceneRecord { get; }

		public IMediaRecord Record { get; }

		/// <summary>
		/// Indicates whether this scene is the last scene in it's parent script.
		/// </summary>
		public bool IsLastInScript => Index == this.Canvas.Script.ChildCount - 1;

		/// <summary>
		/// Indicates whether auto advance occurred from <see cref="PresentationPlayer"/>. Used to ensure timeline total does not shrink as auto advance occurs.
		/// </summary>
		public bool DidAutoAdvanceTo { get; set; }

		#endregion
	}
}
