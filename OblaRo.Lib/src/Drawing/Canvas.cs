using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Drawing.Animation;
using OblaRo.Media;
using OblaRo.Spatial;
using OblaRo.Services;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;
using OblaRo.Extensions;

namespace OblaRo.Drawing;

/// <summary>
/// An entire drawing.
/// </summary>
public class Canvas : DrawingContainer, ICanvas
{
	#region Public Events
	/// <summary>
	/// Notifies that the Active Pane has changed.
	/// </summary>
	public event EventHandler ActivePaneChanged;
	#endregion

	#region Fields
	/// <summary>
	/// Kept for the life of the canvas. The subscription is weak, so this canvas does not stay
	/// alive just because the context holds its handler.
	/// </summary>
	protected readonly IDisposable _canvasContextResolutionChangedSubscription;
	#endregion

	#region Constructors
	/// <summary>
	/// Initializes an instance of <see cref="Canvas"/>.
	/// </summary>
	public Canvas(ICanvasContext canvasContext) : base(canvasContext)
	{
		// Subscribed before the shape is reset, so a resolution change during the rest of
		// construction is not missed.
		_canvasContextResolutionChangedSubscription = canvasContext.WeakSubscribe<ICanvasContext, ValueChangeEventArgs<SizeI>>(nameof(ICanvasContext.ResolutionChanged), HandleCanvasResolutionChanged);

		// Reading Children forces the child list to be created, which also adds the default
		// MediaContainer before ResetShape runs.
		_ = Children;

		// Initialize the shape.
		this.ResetShape();
	}
	#endregion

	#region Public Methods
	/// <summary>
	/// Clones this instance and all underlying audiovisual media.
	/// </summary>
	/// <returns>The cloned <see cref="Canvas"/>.</returns>
	public virtual async Task<ReferenceHoldingList<Canvas>> CloneWithReference(CancellationToken token = default)
	{
		// This returns a list holding the single cloned canvas, so the caller owns and releases
		// that reference.
		var clonedCanvases = new ReferenceHoldingList<Canvas>();
		var mediaWithReferences = this.Children.DescendantMedia;
		var mediaReferencesHeld = new List<IReferenceCounterAsync>();

		try
		{
			token.ThrowIfCancellationRequested();

			// Hold a reference before we clone.
			foreach (var media in mediaWithReferences)
			{
				// A reference is added to each source media before cloning, so it cannot be
				// unloaded while the copies are made. Every reference added is recorded so the
				// finally block can remove it.
				await media.AddReference(token);
				mediaReferencesHeld.Add(media);
			}

			// Clone the canvas.
			var clonedCanvas = (Canvas)Clone(true, false, false, true);
			clonedCanvases.Add(clonedCanvas);

			// Clone every MediaBrush with a AV media assigned.
			var mediaDrawingsInClone = clonedCanvas.Children.DescendantMediaDrawings;

			foreach (var mediaDrawing in mediaDrawingsInClone)
			{
				if (mediaDrawing is AudiovisualDrawing originalClonedAv)
				{
					// This is a clone, so we should switch out the media to the clone.
					var brush = originalClonedAv.GetFill();
					if (brush is MediaBrush mediaBrush && mediaBrush.Media is IAudiovisualMedia brushMedia)
					{
						var clonedMedia = brushMedia.Clone(true);
						// The cloned media gets its own reference while it is bound. It is
						// released in the finally block once the drawing has taken its own.
						await clonedMedia.AddReference(token);
						mediaReferencesHeld.Add(clonedMedia);

						// Create the new MediaDrawing.
						var newClonedAv = (AudiovisualDrawing)originalClonedAv.Clone(false, false, true, true);

						using (newClonedAv.BeginNotifySynchronizationScope(false))
						{
							var toBind = mediaBrush.Clone(clonedMedia, true);

							if (!(toBind.Media?.IsLoaded ?? false))
								Log.Warning("Cloned brush media isn't loaded!", LogAspect.Media_Lifecycle, nameof(CloneWithReference));

							newClonedAv.SetFill(toBind);

							// Remove the fill, so it doesn't get unloaded;
							originalClonedAv.Style.Fill = null;

							if (!(toBind.Media?.IsLoaded ?? false))
								Log.Warning("Cloned brush media isn't loaded after assigned!", LogAspect.Media_Lifecycle, nameof(CloneWithReference));

							await newClonedAv.DoWithReferences(async (d) =>
							{
								// SUPER IMPORTANT: We MUST get the parent before we call Load() since Load() will clone the drawing!
								var parent = originalClonedAv.Parent;

								// Load the AV pane.
								await d.LoadSource(this.CanvasContext, token);

								// Assign it to the parent.
								parent.Children.ReplaceFirst(originalClonedAv, newClonedAv);
							}, token);
						}
					}
				}
			}
		}
		finally
		{
			// Release all the other references.
			foreach (var r in mediaReferencesHeld)
			{
				await r.RemoveReference();
			}

			mediaReferencesHeld.Clear();
		}

		return clonedCanvases;
	}

	public sealed override bool ResetShape()
	{
		// An existing shape is kept. Only a missing one is replaced by a default rectangle.
		var toSet = this.Shape ?? new Rectangle() as Shape;

		// If the shape cannot fit inside the context size, the current shape is left as it is and
		// false is returned.
		if (!toSet.FitWithinBounds(new Extent(this.CanvasContext.Size), false))
			return false;

		// Set the shape.
		this.Shape = toSet;

		return true;
	}
	#endregion

	#region Protected Methods
	public override CanvasDrawing CloneEmpty()
	{
		return new Canvas(this.CanvasContext);
	}

	protected override DrawingChildList CreateChildList()
	{
		return new CanvasChildList(this);
	}

	protected override Layout CreateDefaultLayout()
	{
		return new RootLayout(this.CanvasContext);
	}

	/// <summary>
	/// A canvas is always a root drawing, so it is never given a parent.
	/// </summary>
	protected override void BindParent(CanvasDrawing parent)
	{
		Guard.ThrowUnexpected(nameof(BindParent));
	}

	protected override void UnbindParent(CanvasDrawing parent)
	{
		Guard.ThrowUnexpected(nameof(UnbindParent));
	}

	/// <summary>
	/// These are empty because a canvas does not bind to another canvas.
	/// </summary>
	protected override void BindCanvas(Canvas canvas) { }
	protected override void UnbindCanvas(Canvas canvas) { }

	protected override void OnFirstReferenceAdded(CancellationToken token)
	{
		base.OnFirstReferenceAdded(token);

		// Transforms are recalculated when the first reference is taken, because resolution
		// changes may have arrived while the canvas was not in use.
		this.OnPresentationResolutionChanged();
	}

	protected override void OnLastReferenceRemoved()
	{
		base.OnLastReferenceRemoved();

		// Clear the drawing.
		this.Clear();
	}

	protected void RaiseActivePaneChanged()
	{
		this.Notifier.RaiseEvent(this.ActivePaneChanged, true);
	}
	#endregion

	#region Private Methods
	private void OnPresentationResolutionChanged()
	{
		this.UpdateTransforms();
	}

	private void HandleCanvasResolutionChanged(object sender, ValueChangeEventArgs<SizeI> e)
	{
		this.OnPresentationResolutionChanged();
	}
	#endregion

	#region Public Methods
	/// <summary>
	/// Creates a new <see cref="Canvas"/> with the provided panes.
	/// </summary>
	public static Canvas Create(IReadOnlyArray<MediaPane> panes, ICanvasContext canvasContext)
	{
		var canvas = new Canvas(canvasContext);
		canvas.MediaContainer.Panes.ResetPanes(panes);

		return canvas;
	}
	#endregion

	#region Public Properties
	/// <summary>
	/// Gets the <see cref="MediaContainer"/> that houses the media for this canvas.
	/// </summary>
	public virtual MediaContainer MediaContainer => ((CanvasChildList)this.Children).MediaContainer;

	/// <summary>
	/// Gets the active pane.
	/// </summary>
	public MediaPane ActivePane => this.MediaContainer?.ActivePane;

	/// <summary>
	/// Gets the <see cref="ITimeline"/>.
	/// </summary>
	public ITimeline Timeline => this.Children.Timeline;
	#endregion

	#region Protected Properties
	public ICanvasContext CanvasContext => base.CanvasContext;
	#endregion

	#region CanvasChildList
	/// <summary>
	/// The <see cref="DrawingChildList"/> for the <see cref="Canvas"/>.
	/// </summary>
	private class CanvasChildList : DrawingChildList
	{
		#region Fields
		private MediaContainer _mediaContainer;
		#endregion

		#region Constructors
		/// <summary>
		/// Initializes a new instance of <see cref="CanvasChildList"/>.
		/// </summary>
		public CanvasChildList(Canvas owner) :
			base(owner)
		{
			// Add the default MediaContainer.
			this.Add(new MediaContainer(this.Owner.CanvasContext));
		}
		#endregion

		#region Protected Methods
		/// <summary>
		/// This keeps exactly one MediaContainer among the children. It uses the first one in the
		/// new items, or a fresh one if there is none, and swaps out the current container.
		/// </summary>
		protected override void OnBeginChangingOverride(ICollectionBuilder<CanvasDrawing> items)
		{
			base.OnBeginChangingOverride(items);

			var toSet = items.OfType<MediaContainer>().FirstOrDefault();
			var currentMc = this.MediaContainer;

			// When the same container is still present, nothing is replaced and no event is
			// raised.
			if ((object)toSet == currentMc && currentMc is not null)
				return;

			if(toSet is null)
				toSet = new MediaContainer(this.Owner.CanvasContext);

			this.MediaContainer = toSet;
			this.Owner.RaiseActivePaneChanged();

			// Replace.
			if (currentMc is not null)
				items.Remove(currentMc);

			items.Add(toSet);
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Handles when the active pane changes.
		/// </summary>
		private void HandleActivePaneChanged(object sender, EventArgs e)
		{
			this.Owner.RaiseActivePaneChanged();
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// The<see cref="MediaContainer"/>
		/// </summary>
		public MediaContainer MediaContainer
		{
			get => _mediaContainer;
			private set
			{
				// SetProperty reports no change when the value is the same instance, so handlers are
				// not subscribed twice. Containers are compared by reference: an empty container is
				// equivalent to one holding panes (children take no part in equivalence).
				if (!this.Notifier.SetProperty(ref _mediaContainer, value, out var previous, true))
					return;

				// Unsubscribe from previous.
				if (previous is not null)
					previous.ActivePaneChanged -= HandleActivePaneChanged;

				// Subscribe to the new one.
				if (value is not null)
					value.ActivePaneChanged += HandleActivePaneChanged;

				// Notify.
				this.Owner.RaiseActivePaneChanged();
				this.OnPropertyChanged();
			}
		}
		#endregion

		#region Protected Properties
		/// <summary>
		/// The <see cref="Canvas"/> that owns this object.
		/// </summary>
		public new Canvas Owner => (Canvas)base.Owner;
		#endregion
	}
	#endregion
}
