/*
 * Shows a media file as a drawing whose shape follows the media's size, and loads annotation
 * children from a treatment file tied to its media record. The constructor stores the record set
 * and sizes the shape. LoadSource then loads the media before the annotations, so any media
 * failure it records makes LoadAnnotations skip. While the drawing is bound to a canvas, weak
 * subscriptions to the records route change events to OnMediaChanged, to a forced annotation
 * reload, or to CheckPath. CheckPath may swap this drawing in its parent for a freshly built one.
 * The missing and errored lists, the annotation-loaded flag and the last seen media size, rotation
 * and treatment write time are shared between these paths.
 */
namespace OblaRo.Drawing {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using OblaRo.Collections;
	using OblaRo.Dto;
	using OblaRo.Extensions;
	using OblaRo.Media;
	using OblaRo.Models;
	using OblaRo.Services;
	using OblaRo.Spatial;
	using OblaRo.Utils;
	using IMediaContext = OblaRo.Media.IMediaContext;

	public class MediaDrawing : AnnotatedDrawing,
		IMediaRecordDrawing
	{

		#region Public Members

		/// <summary>
		/// Both the media record and the source record must be non-null; the guards throw before
		/// anything is stored.
		/// </summary>
		public MediaDrawing(MediaRecordSet record)
			: base(new FilledStyle())
		{
			var mediaRecord = record.MediaRecord;
			var sourceRecord = record.MediaSourceRecord;
			Guard.IsNotNull(mediaRecord, nameof(mediaRecord));
			Guard.IsNotNull(sourceRecord, nameof(sourceRecord));

			RecordSet = record;

			CanUserZoom = true;
			CanUserPan = true;
			CanUserDrag = false;
			CanUserSelect = false;

			// If the media size is not known yet, the shape stays as the base class left it;
			// CheckShape resets it later, once the media reaches a final status.
			ResetShape();
		}

		/// <summary>
		/// A destination that is not a MediaDrawing gets only the base copy. Passing
		/// _hasLoadedAnnotations means that a copy of an already loaded drawing never re-reads the
		/// treatment file.
		/// </summary>
		public override void CopyTo(CanvasDrawing destination, bool doNotIncludeChildren, bool doNotCopyMedia, bool copyPlatformInstanceReference, bool deepCopy) {
			base.CopyTo(destination, doNotIncludeChildren, doNotCopyMedia, copyPlatformInstanceReference, deepCopy);

			if (!(destination is MediaDrawing d))
				return;

			d.IsParentContentLocked = IsParentContentLocked;
			d.ReplaceRecord(RecordSet, _hasLoadedAnnotations);
		}

		/// <summary>
		/// Replaces the underlying <see cref="MediaRecordSet"/>. Sets the
		/// annotation load treatment state based on existing annotation
		/// loaded state if <paramref name="setTreatmentsAsLoaded"/> is
		/// <see langword="false"/> after replacement. When
		/// <paramref name="setTreatmentsAsLoaded"/> is
		/// <see langword="true"/>, annotation children will not be loaded
		/// from any existing treatment file during this or subsequent loads.
		/// Only call this method from platform-level code.
		/// </summary>
		public void ReplaceRecord(MediaRecordSet record, bool setTreatmentsAsLoaded = false)
		{
			var mediaRecord = record.MediaRecord;
			Guard.IsNotNull(record.MediaSourceRecord, "sourceRecord");
			Guard.IsNotNull(mediaRecord, nameof(mediaRecord));

			// This flag only moves to true here; passing false leaves the current state unchanged.
			if (setTreatmentsAsLoaded)
				_hasLoadedAnnotations = true;

			// An equivalent record returns before any rebind or RecordChanged event, even when the
			// flag above was just set.
			if (record.IsEquivalent(RecordSet))
				return;

			// The setter runs OnRecordSetChanged, which rebinds the subscriptions, before
			// RecordChanged is raised.
			RecordSet = record;
			Notifier.RaiseEvent(RecordChanged);
		}

		public async Task LoadSource(ICanvasContext canvasContext, CancellationToken token)
		{
			await LoadMediaSource(canvasContext, token);

			// The call is synchronous and does not force a reload, so a second LoadSource leaves
			// children that were already loaded untouched.
			if (RecordSet.MediaRecord is IAnnotationRecord)
				LoadAnnotations(canvasContext, token: token);
		}

		/// <summary>
		/// Resets <see cref="MediaDrawing.Shape"/> to the size of the underlying
		/// media if its size is different. Returns whether <see cref="MediaDrawing.Shape"/>
		/// was changed during this operation.
		/// </summary>
		public sealed override bool ResetShape()
		{
			// Returns false both when the media size is unknown and when the shape already matches
			// it.
			if (!TryGetMediaSize(out Size size))
				return false;

			var shape = new Rectangle(size);

			if (shape.IsEquivalent(Shape))
				return false;

			Shape = shape;

			return true;
		}

		public sealed override bool IsEquivalent(object other, Tolerance tolerance)
		{
			return IsEquivalent(other, false, tolerance);
		}

		public bool IsEquivalent(object other, bool doNotCompareMediaRecord, Tolerance tolerance)
		{
			if (!base.IsEquivalent(other, tolerance))
				return false;

			if (!(other is MediaDrawing m))
				return false;

			// doNotCompareMediaRecord lets a caller compare structure and style while ignoring
			// which media is shown.
			return doNotCompareMediaRecord || RecordSet.IsEquivalent(m.RecordSet, tolerance);
		}

		/// <summary>
		/// Event is raised after <see cref="ReplaceRecord(MediaRecordSet, bool)"/> is called
		/// </summary>
		public event EventHandler RecordChanged;

		#endregion



		#region Implementation

		#region MediaDrawing Implementation

		/// <summary>
		/// Records are added to these two lists and never removed from them, so HasFailedMedia
		/// stays true once it turns true.
		/// </summary>
		private IndexedList<IMediaRecord> MissingMediaInternal { get; } = new();
		private IndexedList<IMediaRecord> ErroredMediaInternal { get; } = new();
		private Layout _parentLayout = null;
		private bool? _isParentContentLocked = null;
		private bool _hasLoadedAnnotations = false;
		private Size _lastMediaSize = default;
		private float _lastMediaRotation = default;
		/// <summary>
		/// Holds the write time of the treatment file last read; MediaRecord_Changed reloads only
		/// for a newer file.
		/// </summary>
		private DateTime _lastTreatmentWriteTime = default;
		private MediaRecordSet _recordSet;
		/// <summary>
		/// Disposing this releases all four weak record subscriptions at once.
		/// </summary>
		private DeferredAction _recordSetSub;

		protected override Layout CreateDefaultLayout() {
			return new FitLayout();
		}

		/// <summary>
		/// An explicitly set parent layout and the content lock are pushed onto the new parent
		/// before the base binding runs.
		/// </summary>
		protected override void BindParent(CanvasDrawing parent) {
			var parentLayout = ParentLayout;
			if (parentLayout != null)
				parent.Layout = parentLayout;
			if (IsParentContentLocked) {
				if (parent is MediaPane p)
					p.IsContentLocked = true;
			}

			base.BindParent(parent);
		}

		protected override void BindCanvas(Canvas canvas) {
			base.BindCanvas(canvas);

			// Record subscriptions exist only while the drawing is bound to a canvas; UnbindCanvas
			// drops them first.
			RebindRecordSet();
		}

		protected override void UnbindCanvas(Canvas canvas) {
			UnbindRecordSet();

			base.UnbindCanvas(canvas);
		}

		/// <summary>
		/// A new fill can carry different media, so the shape is checked against the media size
		/// again.
		/// </summary>
		protected override void OnFillChanged(ChangeEventArgs<Brush> e) {
			CheckShape();

			base.OnFillChanged(e);
		}

		protected override void OnMediaChanged() {
			CheckShape();

			OnPropertyChanged("IsValid");

			if (!TryGetMediaSize(out var mediaSize))
				return;

			// Example: last media 100x50, shape 100x50, new media 200x100. The shape still equals
			// the old media size, so it is fitted to the new extent. A shape of 40x30, such as a
			// cropped one, is kept and only bounds-changed handling runs.
			var oldMediaSize = _lastMediaSize;
			if (!_lastMediaSize.IsEquivalent(mediaSize)) {
				_lastMediaSize = mediaSize;
				using (BeginNotifySuspensionScope(false)) {
					if(Shape.Size.IsEquivalent(oldMediaSize)) {
						Shape.FitWithinBounds(new Extent(mediaSize));
					} else {
						OnBoundsChanged();
					}
				}
			}

			// Rotation comes from the source record attributes and is 0 when they are absent. It
			// is applied and remembered only when the fill is a MediaBrush.
			var rotation = (RecordSet.MediaSourceRecord?.Attributes as IAnnotateableAttributes)?.RotationDegrees ?? 0f;
			if (
				!_lastMediaRotation.IsEquivalent(rotation)
				&& Style.Fill is MediaBrush mediaBrush
				)
			{
				_lastMediaRotation = rotation;
				mediaBrush.Rotation = rotation;
			}

			base.OnMediaChanged();
		}

		protected override void OnShapeChanging() {
			// The mask always follows the shape, and it is set before the base raises the changing
			// notification.
			Mask = Shape;
			base.OnShapeChanging();
		}

		private void LoadAnnotations(ICanvasContext canvasContext, bool forceReload = false, CancellationToken token = default)
		{
			token.ThrowIfCancellationRequested();
			// Failed media blocks every load, including forced ones.
			if ((!forceReload && _hasLoadedAnnotations) || HasFailedMedia)
				return;

			var wasLoaded = _hasLoadedAnnotations;
			// The flag is set before reading, so re-entrant or later unforced calls skip even when
			// this load fails. wasLoaded keeps the earlier state to decide whether children must
			// be replaced.
			_hasLoadedAnnotations = true;

			if (token.IsCancellationRequested)
				return;

			if (!canvasContext.Case.TryHold(out ICaseContext caseContext))
				return;

			using (caseContext) {
				var treatmentRecord = RecordSet.MediaRecord as IAnnotationRecord;
				Guard.IsNotNull(treatmentRecord, "treatment");

				bool treatmentFileRequired = treatmentRecord.IsTreatmentFileRequired();

				var fileManager = canvasContext.FileManager;
				var hasTreatment = TryGetTreatmentPath(treatmentRecord, out var path, out var treatmentLastWriteTime, canvasContext);
				// A required treatment that cannot be found is classified: an invalid path is
				// errored, while a valid path without a file is missing. Either way, the children
				// are left untouched.
				if (!hasTreatment && treatmentFileRequired) {
					if (!fileManager.IsMediaPath(path, MediaType.Treatment)) {
						Log.Info("Treatment path is not valid.", LogAspect.Media_Lifecycle);
						ErroredMediaInternal.Add(treatmentRecord);
					} else if (!fileManager.IsFile(path)) {
						Log.Info("Treatment file does not exist.", LogAspect.Media_Lifecycle);
						MissingMediaInternal.Add(treatmentRecord);
					}
					return;
				}


				var mediaFill = this.GetFill();
				// The current rotation is captured before dto.CopyTo may replace fills, and it is
				// restored to every media brush at the end.
				var oldRotation = (mediaFill as MediaBrush)?.Rotation ?? 0;
				if (hasTreatment) {
					try {
						_lastTreatmentWriteTime = treatmentLastWriteTime;
						var dto = XmlUtil.Load<TreatmentDto>(path);
						bool doReplaceChildren = !IsEquivalent(dto);
						// Children are rebuilt on the first load, or when the file differs from
						// what is shown.
						if (!wasLoaded | doReplaceChildren)
						{
							// Ids from the file are remapped to fresh CanvasDrawing ids, so that
							// loaded drawings do not collide with ids already in use.
							var newIdMap = new Dictionary<int, int>();
							var nextId = CanvasDrawing.NextId;
							var decoratedDto = dto.Media;
							if (decoratedDto != null)
								ReassignIds(decoratedDto, newIdMap);
							// Two passes are needed because an effect may name an owner that
							// appears later in the list. For example, annotation A's effect owned
							// by id 7 belongs to a later annotation B; pass 1 maps 7 to a new id,
							// and pass 2 rewrites the effect.
							if (dto.Annotations != null) {
								// pass 1: reassign ids to all drawable + annotation dtos
								foreach (var a in dto.Annotations)
									ReassignIds(a, newIdMap);
								// pass 2: update owner ids of all dtos
								foreach (var a in dto.Annotations)
									UpdateOwnerIds(a, newIdMap);
							}
							// The media dto's owners are rewritten last, so the map already holds
							// every annotation id.
							if (decoratedDto != null)
								UpdateOwnerIds(decoratedDto, newIdMap);
							dto.CopyTo(this);
						}
					} catch {
						// The treatment is recorded as errored before the exception is rethrown.
						// The write time above is already updated, so the same file is not
						// reloaded by a change event.
						if (treatmentRecord != null)
							ErroredMediaInternal.Add(treatmentRecord);
						throw;
					}
				}

				// Covers this drawing and its direct children.
				var rotatableMediaFills = from d in Children.ReadOnly.Append(this)
										  select d.GetFill()
										  into fill
										  where fill is MediaBrush
										  select (MediaBrush)fill;

				foreach (var fill in rotatableMediaFills)
				{
					fill.Rotation = oldRotation;
				}
			}
		}

		/// <summary>
		/// An unparseable MediaId skips the id check. The file is copied into an empty clone and
		/// compared against this drawing, child by child in order. Media-brush children compare
		/// only their viewport; other children compare their whole style. A file with no parent
		/// layout counts as different, and so does one that locks the pane while this drawing does
		/// not.
		/// </summary>
		private bool IsEquivalent(TreatmentDto dto) {
			if (MediaId.TryParse(dto.MediaId, out MediaId dtoMediaId)) {
				if (dtoMediaId != RecordSet.MediaRecord?.MediaId)
					return false;
			}

			var others = (MediaDrawing)CloneEmpty();

			dto.CopyTo(others);

			var thisChildren = this.Children.ReadOnly;
			var otherChildren = others.Children.ReadOnly;
			if (thisChildren.Count != otherChildren.Count)
				return false;
			if (!others.Layout.IsEquivalent(this.Layout))
				return false;
			if (others.IsParentContentLocked && !IsParentContentLocked)
				return false;
			if (!(others.ParentLayout?.IsEquivalent(Parent?.Layout ?? ParentLayout)
				?? false)
			)
				return false;
			for (int i = 0; i < thisChildren.Count; i++) {
				var thisChild = thisChildren[i];
				var otherChild = otherChildren[i];

				if (thisChild.GetType() != otherChild.GetType())
					return false;
				if (!thisChild.Shape.IsEquivalent(otherChild.Shape))
					return false;
				if (!thisChild.Layout.IsEquivalent(otherChild.Layout))
					return false;
				if (thisChild.Style.GetType() != otherChild.Style.GetType())
					return false;
				var fromFill = thisChild.GetFill();
				if (fromFill is MediaBrush m1) {
					var toFill = otherChild.GetFill();
					if (toFill is MediaBrush m2) {
						if (!(m1.Viewport.IsEquivalent(m2.Viewport)))
							return false;
						continue;
					}
				}
				if (!thisChild.Style.IsEquivalent(otherChild.Style))
					return false;
			}
			return true;
		}

		/// <summary>
		/// The map is shared across the whole tree, so an id seen again reuses its new id. Source
		/// and connector always get fresh ids through Dictionary.Add, which throws if the same
		/// original id appears twice.
		/// </summary>
		private void ReassignIds<TDrawing>(DrawingBaseDto<TDrawing> a, Dictionary<int, int> map)
			where TDrawing : CanvasDrawing
		{
			if (a == null)
				return;
			int newId;
			if (map.TryGetValue(a.Id, out int kvpVal))
				newId = kvpVal;
			else {
				newId = CanvasDrawing.NextId;
				map.Add(a.Id, newId);
			}
			a.Id = newId;
			if (a is not AnnotationDto ad)
				return;
			if (ad.Source != null) {
				newId = CanvasDrawing.NextId;
				map.Add(ad.Source.Id, newId);
				ad.Source.Id = newId;
			}
			if (ad.Connector != null) {
				newId = CanvasDrawing.NextId;
				map.Add(ad.Connector.Id, newId);
				ad.Connector.Id = newId;
			}
			if (ad.Annotations == null)
				return;
			foreach (var d in ad.Annotations)
				ReassignIds(d, map);
		}

		/// <summary>
		/// An owner id that is missing from the map is set to null, which detaches the effect.
		/// </summary>
		private void UpdateOwnerIds<TDrawing>(DrawingBaseDto<TDrawing> a, Dictionary<int, int> map)
			where TDrawing : CanvasDrawing
		{
			if (a == null)
				return;
			if (a.Effects != null) {
				foreach (var effect in a.Effects) {
					if (effect.OwnerId.TryGetValue(out int oldId)) {
						if (map.TryGetValue(oldId, out int newId))
							effect.OwnerId = Dto.Create(newId);
						else
							effect.OwnerId = null;
					}
				}
			}
			if (!(a is AnnotationDto ad))
				return;
			if (ad.MediaEffects != null) {
				foreach (var effect in ad.MediaEffects) {
					if (effect.OwnerId != default) {
						if (map.TryGetValue(effect.OwnerId.Value, out int newId))
							effect.OwnerId = Dto.Create(newId);
						else
							effect.OwnerId = null;
					}
				}
			}
			if (ad.Annotations == null)
				return;
			foreach (var d in ad.Annotations)
				UpdateOwnerIds(d, map);
		}

		/// <summary>
		/// The path is returned even when the file does not exist, so the caller can tell an
		/// invalid path from a missing file. The result is true only when the file exists, and the
		/// write time is then in UTC.
		/// </summary>
		private static bool TryGetTreatmentPath(IAnnotationRecord record, out string path, out DateTime lastWriteTimeUtc, ICanvasContext canvasContext) {
			path = string.Empty;
			lastWriteTimeUtc = default;

			if (record == null || canvasContext == null)
				return false;

			if (!canvasContext.Case.TryHold(out ICaseContext caseContext))
				return false;

			using (caseContext) {
				if (!record.TryFindExistingMediaPath(out string mediaPath, record.DataContext))
					return false;
				path = mediaPath;

				var fileManager = canvasContext.FileManager;

				if (path == null || !fileManager.IsMediaPath(path, MediaType.Treatment))
					return false;

				var doesTreatmentExist = fileManager.IsFile(path);
				if (doesTreatmentExist) {
					var fi = new FileInfo(path);
					lastWriteTimeUtc = fi.LastWriteTimeUtc;
				}

				return doesTreatmentExist;
			}
		}

		private async Task LoadMediaSource(ICanvasContext canvasContext, CancellationToken token) {
			var media = Media;

			var rs = RecordSet;
			// Without media, the source is counted as errored unless the record set is empty.
			if (media == null) {
				if (!rs.IsEmpty)
					ErroredMediaInternal.Add(rs.MediaSourceRecord);
				return;
			}

			if (rs.MediaRecord is IAnnotationRecord annotationRecord) {
				// A lock stored in the annotation attributes is applied to the pane before
				// loading.
				if (annotationRecord.Attributes?.IsPaneContentLocked ?? false)
					IsParentContentLocked = true;
			}

			token.ThrowIfCancellationRequested();
			if (!TryHoldReferenceIfAny(out IDisposable r))
				return;
			using (r) {
				// The media reference is held only for the status check and the provider call; the
				// finally block releases it even on cancellation.
				await media.AddReference(token);
				try {
					var mediaStatus = media.Status;
					// A status that is not fully loaded is sorted as missing or errored.
					// HasFailedMedia then stops LoadAnnotations.
					if (!rs.IsEmpty && !mediaStatus.IsAllLoaded()) {
						if (mediaStatus == MediaStatus.Missing)
							MissingMediaInternal.Add(rs.MediaSourceRecord);
						else
							ErroredMediaInternal.Add(rs.MediaSourceRecord);
					}

					token.ThrowIfCancellationRequested();
					var ctx = MediaContext;
					ctx?.MediaProvider.GetPlatformDrawing(this, canvasContext);
				} finally {
					await media.RemoveReference();
				}
			}
		}

		/// <summary>
		/// Acts only once the media status is final. The shape is reset when it is empty, or when
		/// it is uncropped and differs from the media size; a cropped shape is kept.
		/// </summary>
		private void CheckShape() {
			var media = (this.GetFill() as MediaBrush)?.Media;
			if (!(media?.Status.IsFinal() ?? false))
				return;

			if ((Shape.IsEmpty
				|| (!this.IsCropped()
					&& this.TryGetMediaSize(out var size)
					&& !size.IsEquivalent(Shape.Size)))
			) {
				ResetShape();
			}
		}

		protected virtual void OnRecordSetChanged() {
			// Without a reference, the subscriptions are created later by BindCanvas instead.
			if (this.HasReference()) {
				RebindRecordSet();
			}
		}

		private void RebindRecordSet()
		{
			// Unbinding first keeps subscriptions from stacking when the record set changes
			// repeatedly.
			UnbindRecordSet();
			if (!RecordSet.IsEmpty)
			{
				var mediaRecord = RecordSet.MediaRecord?.WeakSubscribe("Changed", MediaRecord_Changed);
				var sourceRecord = RecordSet.MediaSourceRecord?.WeakSubscribe("Changed", MediaSourceRecord_Changed);
				var mediaSourceRecordParent = RecordSet.MediaSourceRecord?.Parent?.WeakSubscribe("Changed", MediaSourceRecordParent_Changed);
				var sceneRecord = RecordSet.SceneRecord?.WeakSubscribe("Changed", SceneRecord_Changed);

				_recordSetSub = new(() => {
					mediaRecord?.Dispose();
					sourceRecord?.Dispose();
					mediaSourceRecordParent?.Dispose();
					sceneRecord?.Dispose();
				});
			}
		}

		private void UnbindRecordSet()
		{
			_recordSetSub?.Dispose();
			_recordSetSub = null;
		}

		/// <summary>
		/// Compares the source record's current path with the path the loaded media came from. On a
		/// mismatch, it starts a background reload whose faults are logged, and returns true so the
		/// caller skips OnMediaChanged.
		/// </summary>
		private bool CheckPath() {
			var c = CanvasContext;
			var rs = RecordSet;
			if (!rs.IsEmpty && c != null) {
				rs.MediaSourceRecord.TryFindExistingMediaPath(out var sourcePath);
				var refreshedPath = Media?.Parameters.Source.Path;
				if (!c.MediaContext.FileManager.Paths.Comparer.IsSameFile(sourcePath, refreshedPath)) {
					_ = ReloadMedia(rs, c).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
					return true;
				}
			}
			return false;
		}
		#endregion



		#region Event Subscription Implementation

		private void SceneRecord_Changed(object sender, EventArgs e) {
			OnMediaChanged();
		}

		private void MediaSourceRecord_Changed(object sender, EventArgs e) {
			OnMediaChanged();
		}

		private void MediaSourceRecordParent_Changed(object sender, EventArgs e) {
			CheckPath();
		}

		private void MediaRecord_Changed(object sender, EventArgs e) {
			var c = CanvasContext;
			var r = RecordSet;
			if (!r.IsEmpty && c != null) {
				if (r.MediaRecord is IAnnotationRecord treatmentRecord) {
					// Annotations are force-reloaded only when the treatment file is newer than
					// the one last read.
					if (TryGetTreatmentPath(treatmentRecord, out var path, out var dateTime, c) && dateTime > _lastTreatmentWriteTime) {
						LoadAnnotations(c, true);
					}
				}
				if (CheckPath())
					return;
			}
			OnMediaChanged();
		}

		#endregion



		#region Old Implementation

		/// <summary>
		/// Builds a new drawing for the same source and proceeds only if exactly one comes back. It
		/// carries over layout, parent layout, lock and this drawing's state, then replaces this
		/// drawing in its parent while holding a reference to the new one.
		/// </summary>
		private async Task ReloadMedia(MediaRecordSet recordSet, ICanvasContext ctx) {
			if (!ctx.Case.TryHold(out ICaseContext caseContext))
				return;

			using (caseContext) {
				var parent = Parent;
				if (!(this.GetFill() is MediaBrush) || parent == null)
					return;

				var drs = await ctx.MediaProvider.GetMediaDrawings(recordSet.MediaSourceRecord.AsReadOnlyArrayOf<IMediaSourceRecord>(), false, ctx);
				if (drs.Count != 1) {
					drs.Clear();
					return;
				}

				var d = drs[0];
				using (d.HoldReference()) {
					drs.Clear();
					Layout.CopyTo(d.Layout);
					d.ParentLayout = this.ParentLayout;
					d.IsParentContentLocked = this.IsParentContentLocked;
					CopyTo(d, true);
					parent.Children.ReplaceFirst(this, d);
				}
			}
		}
		#endregion


		#region Properties

		private IMediaContext MediaContext {
			get => Media?.MediaContext;
		}

		public IReadOnlyArray<IMediaRecord> MissingMedia {
			get => MissingMediaInternal.ReadOnly;
		}

		public IReadOnlyArray<IMediaRecord> ErroredMedia {
			get => ErroredMediaInternal.ReadOnly;
		}

		public bool HasFailedMedia {
			get => MissingMedia.Count > 0 || ErroredMedia.Count > 0;
		}

		public MediaRecordSet RecordSet {
			get => _recordSet;
			private set {
				if (!Notifier.SetProperty(ref _recordSet, value))
					return;
				OnRecordSetChanged();
				OnPropertyChanged();
			}
		}

		public bool IsTreated {
			// True when there are children, or when the fit range is not full height. A layout
			// that is not a FitLayout also counts as treated, because the comparison with true
			// then sees null.
			get => HasChildren || (Layout as FitLayout)?.FitRange.IsFullHeight != true;
		}

		public override bool IsValid {
			get => (Media?.IsLoaded ?? false) && base.IsValid;
		}

		public bool IsParentContentLocked {
			// An explicitly set value wins; otherwise the parent pane's lock is used, and false
			// when there is no pane.
			get => _isParentContentLocked ?? (Parent as MediaPane)?.IsContentLocked ?? false;
			set {
				if (!Notifier.SetProperty(ref _isParentContentLocked, value))
					return;

				if (Parent is MediaPane p)
					p.IsContentLocked = value;

				OnPropertyChanged();
			}
		}

		public Layout ParentLayout {
			// Setting null clears the explicit value but leaves the parent's layout as it is.
			get => _parentLayout ?? Parent?.Layout;
			set {
				if (!Notifier.SetProperty(ref _parentLayout, value))
					return;

				if (Parent is CanvasDrawing p && value != null) {
					p.Layout = value;
				}

				OnPropertyChanged();
			}
		}

		public new FilledStyle Style {
			// The cast holds because the constructor gives the base a FilledStyle.
			get => (FilledStyle)base.Style;
		}
		#endregion
		#endregion
	}
}
