/*
 * Models one node in a tree of drawings on a canvas, holding a shape, a style, effects, a layout,
 * a z-index and a lazily created list of child drawings. Assigning a parent copies the parent's
 * canvas and keeps following it. Binding to a canvas adds a reference, and a reference counter
 * calls back when the first reference is added and when the last one is removed, which is when a
 * media fill is hooked up or released. Changes to the shape, style, effects, layout and children
 * flow through the On* methods, which raise the public events and recompute bounds, transforms or
 * media resolution as needed. Z-order editing renumbers only the siblings that allow arranging,
 * under the parent's child-list lock, and cloning is built from CloneEmpty followed by CopyTo.
 */
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Spatial;
using OblaRo.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Services;

namespace OblaRo.Drawing
{
	/// <summary>
	/// A drawing that can also act as a parent of other drawings; a Canvas instance is its own
	/// canvas, which the constructor sets up.
	/// </summary>
	public class CanvasDrawing : PlatformBase<CanvasDrawing>, ICanvasDrawing, ISerializable
	{
		#region Static Fields and Constructors

		/// <summary>
		/// Built in the constructor from the runtime type and FillSerializableFields; it supplies
		/// every ISerializable member below.
		/// </summary>
		private readonly IDataFieldProvider _fieldProvider;

		/// <summary>
		/// Shared by all instances; NextId increments it before returning, so the first id handed
		/// out is 1, and the Id getter treats 0 as "not yet assigned".
		/// </summary>
		private static int _nextId;

		#endregion



		#region Fields

		private float _rotationDegrees;
		private Shape _shape;
		private Extent _bounds;
		/// <summary>
		/// Last style values seen by OnStyleChanged, kept so that the opacity, blend mode and
		/// bounds updates run only when the matching value actually differs.
		/// </summary>
		private float _lastOpacity;
		private float _lastStrokeThickness;
		private BlendMode _lastBlendMode;
		/// <summary>
		/// Set from OnFillChanged when the fill becomes a MediaBrush whose media has not failed;
		/// the reference callbacks subscribe to it and add or remove a reference on it.
		/// </summary>
		private MediaBrush _mediaBrush;
		private int _id;
		/// <summary>
		/// Created on first access to Children; ChildCount, ReadOnlyChildren, Descendants and Clear
		/// check IsValueCreated so that reading them does not create an empty list.
		/// </summary>
		private readonly Lazy<DrawingChildList> _children;
		private ICanvasContext _canvasContext;
		private int _zIndex;
		private Shape _mask;
		private Layout _layout;
		private Canvas _canvas;
		private CanvasDrawing _parent;
		private RenderState _renderState;
		private bool _isRemoving;

		#endregion



		#region Events

		/// <summary>
		/// Backing events for the non-generic interface events below; OnChildCollectionChanged and
		/// OnDescendantCollectionChanged raise these alongside the typed public events.
		/// </summary>
		private event EventHandler<CollectionChangeEventArgs> ChildCollectionBaseChanged;
		private event EventHandler<CollectionChangeEventArgs> DescendantCollectionBaseChanged;

		public event EventHandler<ValueChangeEventArgs<RenderState>> RenderStateChanged;

		public event EventHandler BlendModeChanged;
		public event EventHandler OpacityChanged;

		public event EventHandler ShapeChanged;
		public event EventHandler EffectsChanged;
		public event EventHandler ZIndexChanged;
		public event EventHandler VisibleChanged;
		public event EventHandler CanvasChanged;

		public event EventHandler<CollectionChangeEventArgs<CanvasDrawing>> ChildCollectionChanged;

		public event EventHandler<CollectionChangeEventArgs<CanvasDrawing>> DescendantCollectionChanged;

		public event EventHandler MediaChanged;

		public event EventHandler<CollectionChangeEventArgs<IMedia>> DescendantMediaChanged;

		public event EventHandler<TransitionEventArgs> ChildrenTransitionBegin;

		/// <summary>
		/// Non-generic subscribers are routed to a separate private event, so they receive untyped
		/// CollectionChangeEventArgs while the public event carries the typed form.
		/// </summary>
		event EventHandler<CollectionChangeEventArgs> IHasChildren.ChildCollectionChanged
		{
			add => ChildCollectionBaseChanged += value;
			remove => ChildCollectionBaseChanged -= value;
		}

		event EventHandler<CollectionChangeEventArgs> IHasDescendants.DescendantCollectionChanged
		{
			add => DescendantCollectionBaseChanged += value;
			remove => DescendantCollectionBaseChanged -= value;
		}

		public event EventHandler InteractionBegin;
		public event EventHandler InteractionEnd;
		public event EventHandler InteractionEnding;
		public event EventHandler InteractionCancel;

		#endregion



		#region Properties

		/// <summary>
		/// Every read consumes a new value, so read it only when an id is to be assigned.
		/// </summary>
		public static int NextId => ++_nextId;

		private ReferenceCounter ReferenceCounter { get; }

		protected bool IsLayoutCreated => _layout != null;
		protected bool IsChildrenCreated => _children.IsValueCreated;

		protected LayoutTransforms TransformsInternal { get; }

		/// <summary>
		/// The setter returns early when both the old and new values are null, without taking the
		/// lock; the field is swapped under SyncLock, but OnMediaChanged runs after the lock is
		/// released.
		/// </summary>
		protected MediaBrush MediaBrush
		{
			get => _mediaBrush;
			set
			{
				if (value == null && _mediaBrush == null)
				{
					return;
				}

				using (SyncLock.Lock())
				{
					if (!Notifier.SetProperty(ref _mediaBrush, value, out var oldValue))
					{
						return;
					}
				}

				OnMediaChanged();
			}
		}

		public ICanvasContext CanvasContext
		{
			get => _canvasContext;
			set => Notifier.SetProperty(ref _canvasContext, value);
		}

		/// <summary>
		/// The getter assigns an id lazily on first read when the field is still 0. The public
		/// setter lets CopyTo give a clone the source's id, so clones share an id until SetNewId is
		/// called.
		/// </summary>
		public int Id
		{
			get
			{
				if (_id == 0)
				{
					return _id = NextId;
				}

				return _id;
			}
			set => Notifier.SetProperty(ref _id, value);
		}

		public ILayoutTransforms Transforms => TransformsInternal;

		public bool HasParent => Parent != null;

		/// <summary>
		/// Extent.Max when the drawing is not constrained, so callers clamping against it leave
		/// extents unchanged.
		/// </summary>
		public virtual Extent ConstraintBounds
		{
			get
			{
				if (!IsConstrainedToLayoutBounds)
				{
					return Extent.Max;
				}

				return Transforms.LayoutBounds;
			}
		}

		/// <summary>
		/// The private setter runs only when the value really changes. Inside the lock it takes an
		/// extra hold on the reference count if one can be taken, for the duration of the unbind
		/// and bind pair, so the reference that UnbindCanvas removes is not the last one while
		/// BindCanvas has yet to add its own. CanvasChanged and the property notification are
		/// raised after the lock is released.
		/// </summary>
		public Canvas Canvas
		{
			get => _canvas;
			private set
			{
				using (SyncLock.Lock())
				{
					if (!Notifier.SetProperty(ref _canvas, value, out var oldValue))
					{
						return;
					}

					var wasHeld = TryHoldReferenceIfAny(out var held);
					try
					{
						if (oldValue != null)
						{
							UnbindCanvas(oldValue);
						}

						if (value != null)
						{
							BindCanvas(value);
						}
					}
					finally
					{
						if (wasHeld)
						{
							held?.Dispose();
						}
					}
				}

				Notifier.RaiseEvent(CanvasChanged);
				OnPropertyChanged(nameof(Canvas));
			}
		}

		/// <summary>
		/// Unbinds the old parent before binding the new one, then copies the new parent's canvas;
		/// clearing the parent also clears the canvas, which runs UnbindCanvas and removes its
		/// reference.
		/// </summary>
		public CanvasDrawing Parent
		{
			get => _parent;
			set
			{
				using (SyncLock.Lock())
				{
					if (!Notifier.SetProperty(ref _parent, value, out var oldValue))
					{
						return;
					}

					if (oldValue != null)
					{
						UnbindParent(oldValue);
					}

					if (value != null)
					{
						BindParent(value);

						Canvas = value.Canvas;
					}
					else
					{
						Canvas = null;
					}
				}

				OnPropertyChanged(nameof(Parent));
			}
		}

		IParent IHasParent.Parent => Parent;

		IParent IChild.Parent
		{
			get => Parent;
			set => Parent = (CanvasDrawing)value;
		}

		/// <summary>
		/// The getter creates the default layout through the setter, so the Changed subscription
		/// and the first UpdateTransforms happen even on lazy creation. The setter subscribes to
		/// the new value without a null check.
		/// </summary>
		public Layout Layout
		{
			get => _layout ?? (Layout = CreateDefaultLayout());
			set
			{
				if (!Notifier.SetProperty(ref _layout, value, out var oldValue))
				{
					return;
				}

				if (oldValue != null)
				{
					oldValue.Changed -= HandleLayoutChanged;
				}

				value.Changed += HandleLayoutChanged;

				UpdateTransforms();

				OnPropertyChanged(nameof(Layout));
			}
		}

		public Shape Mask
		{
			get => _mask;
			set
			{
				if (!Notifier.SetProperty(ref _mask, value, out _, false))
				{
					return;
				}

				OnPropertyChanged(nameof(Mask));
			}
		}

		/// <summary>
		/// Equal values return early, so ZIndexChanged and OnChanged fire only on a real change.
		/// </summary>
		public int ZIndex
		{
			get => _zIndex;
			set
			{
				if (!Notifier.SetProperty(ref _zIndex, value, out _))
				{
					return;
				}

				OnZIndexChanged();
				OnPropertyChanged(nameof(ZIndex));
			}
		}

		/// <summary>
		/// Gets or sets a value indicating if this object is visible.
		/// </summary>
		public bool IsVisible
		{
			get => _isVisible;
			set
			{
				if (!Notifier.SetProperty(ref _isVisible, value, out _))
				{
					return;
				}

				OnVisibleChanged();
				OnPropertyChanged(nameof(IsVisible));
			}
		}

		public bool IsRemoving
		{
			get => _isRemoving;
			set
			{
				if (!Notifier.SetProperty(ref _isRemoving, value, out _))
				{
					return;
				}

				OnPropertyChanged(nameof(IsRemoving));
			}
		}

		public string DisplayName
		{
			get => _displayName;
			set => Notifier.SetProperty(ref _displayName, value);
		}

		/// <summary>
		/// Uses the largest BlurRadius among blur effects that do not use feathered edges;
		/// feathered blurs count as 0, and DefaultIfEmpty yields 0 when there are no blurs. For
		/// example, radius 4 unfeathered and radius 10 feathered gives 4.
		/// </summary>
		public virtual Thickness Overscan => new(
			Effects.OfType<BlurEffect>().Select(e => e.UseFeatheredEdges ? 0 : e.BlurRadius).DefaultIfEmpty().Max());

		/// <summary>
		/// Only rectangles and ellipses can be flattened; TryFlatten returns false for every other
		/// shape.
		/// </summary>
		public bool CanFlatten => Shape.IsOfAnyType<Rectangle, Ellipse>();

		public Style Style { get; }

		/// <summary>
		/// Moves the Changed subscription from the old shape to the new one. OnShapeChanged and the
		/// property notification run inside a suspension scope, so they are delivered as one batch.
		/// </summary>
		public Shape Shape
		{
			get => _shape;
			set
			{
				if (!Notifier.SetProperty(ref _shape, value, out var oldValue))
				{
					return;
				}

				if (oldValue != null)
				{
					oldValue.Changed -= HandleShapeChanged;
				}

				if (value != null)
				{
					value.Changed += HandleShapeChanged;
				}

				using (BeginNotifySuspensionScope(true))
				{
					OnShapeChanged();
					OnPropertyChanged(nameof(Shape));
				}
			}
		}

		/// <summary>
		/// Handlers receive both the new and the old state.
		/// </summary>
		public RenderState RenderState
		{
			get => _renderState;
			set
			{
				if (!Notifier.SetProperty(ref _renderState, value, out var oldValue))
				{
					return;
				}

				Notifier.RaiseEvent(RenderStateChanged, new ValueChangeEventArgs<RenderState>(value, oldValue));
				OnPropertyChanged(nameof(RenderState));
			}
		}

		public Aspect Aspect => Bounds.Aspect;

		/// <summary>
		/// Gets or sets the rotation amount in degrees.
		/// </summary>
		public float RotationDegrees
		{
			get => _rotationDegrees;
			set
			{
				if (!Notifier.SetProperty(ref _rotationDegrees, value, out _))
				{
					return;
				}

				OnPropertyChanged(nameof(RotationDegrees));
			}
		}

		/// <summary>
		/// Private because bounds are only derived, in RecalculateBounds; a change also notifies
		/// Aspect, because that value is read from Bounds.
		/// </summary>
		public Extent Bounds
		{
			get => _bounds;
			private set
			{
				if (!Notifier.SetProperty(ref _bounds, value, out _))
				{
					return;
				}

				OnBoundsChanged();
				OnPropertyChanged(nameof(Aspect));
				OnPropertyChanged(nameof(Bounds));
			}
		}

		public bool IsRenderCacheInvalidated { get; set; }

		/// <summary>
		/// A drawing is valid only with a non-zero shape size and at least one of fill or stroke.
		/// </summary>
		public virtual bool IsValid { get => !Shape.Bounds.Size.IsEquivalentToZero() && (this.HasFill() || this.HasStroke()); }

		/// <summary>
		/// Both checks rebuild the sorted list of arrangeable siblings on each read.
		/// </summary>
		public bool CanArrangeForward => CanArrangeForwardInternal(this, GetArrangedChildren(Parent));

		public bool CanArrangeBackward => CanArrangeBackwardInternal(this, GetArrangedChildren(Parent));

		public Interaction CurrentInteraction { get; private set; }

		public bool IsInteracting => CurrentInteraction != null;

		/// <summary>
		/// True when any CanUser* flag is set; a MediaPane is always interactive.
		/// </summary>
		public bool IsInteractive => CanUserDrag ||
				CanUserPan ||
				CanUserEditVertices ||
				CanUserResize ||
				CanUserSelect ||
				CanUserArrange ||
				CanUserZoom ||
				CanUserCrop ||
				CanUserStretch || this is MediaPane;

		public bool CanUserZoom { get; set; }
		public bool CanUserCrop { get; set; }
		public bool CanUserSelect { get; set; }
		public bool CanUserDrag { get; set; }
		public bool CanUserPan { get; set; }
		public bool CanUserEditVertices { get; set; }
		public bool CanUserResize { get; set; }
		public bool CanUserStretch { get; set; }
		public bool CanUserArrange { get; set; }

		public HittablePart HitMode { get; protected set; }

		public bool IsConstrainedToLayoutBounds { get; set; }

		public IMedia Media => MediaBrush?.Media;

		public bool HasChildren => ChildCount > 0;

		/// <summary>
		/// Reports 0 without creating the child list.
		/// </summary>
		public int ChildCount
		{
			get
			{
				if (!(_children?.IsValueCreated ?? false))
				{
					return 0;
				}

				return Children.Count;
			}
		}

		public DrawingChildList Children => _children.Value;

		IReadOnlyArray<CanvasDrawing> IParent<CanvasDrawing>.Children => ReadOnlyChildren;

		IReadOnlyArray<IChild> IHasChildren.Children => ReadOnlyChildren;

		IReadOnlyArray<IChild> IHasDescendants.Descendants => Descendants;

		/// <summary>
		/// Returns the shared Empty array when there are no children, so the lazy list is not
		/// created.
		/// </summary>
		public IReadOnlyArray<CanvasDrawing> ReadOnlyChildren
		{
			get
			{
				if (ChildCount == 0)
				{
					return ReadOnlyArray<CanvasDrawing>.Empty;
				}

				return Children.ReadOnly;
			}
		}

		public IReadOnlyArray<CanvasDrawing> Descendants
		{
			get
			{
				if (ChildCount == 0)
				{
					return ReadOnlyArray<CanvasDrawing>.Empty;
				}

				return Children.Descendants;
			}
		}

		DataObjectType ISerializable.Type => _fieldProvider.SerializingType;

		string ISerializable.SubType => _fieldProvider.SerializingSubType;

		IReadOnlyArray<DataField> ISerializable.DataFields => _fieldProvider.Fields;

		#endregion



		#region Constructors

		public CanvasDrawing() :
			this(new FilledStyle())
		{
		}

		public CanvasDrawing(Style style) :
			this(style, new Rectangle())
		{
		}

		/// <summary>
		/// _isVisible starts true, so a new drawing is visible.
		/// </summary>
		private string _displayName = string.Empty;
		private bool _isVisible = true;

		/// <summary>
		/// Uses an equivalence comparer. The add and remove handlers attach and detach each
		/// effect's Changed handler and raise EffectsChanged.
		/// </summary>
		public ObservableList<Effect> Effects { get; } = new(EquivalenceComparer<Effect>.Default);

		/// <summary>
		/// Order matters here. TransformsInternal and ReferenceCounter must exist before the final
		/// Canvas assignment, because for a Canvas instance BindCanvas calls AddReference and
		/// UpdateTransforms. A null shape falls back to a Rectangle.
		/// </summary>
		public CanvasDrawing(Style style, Shape shape)
		{
			_fieldProvider = DataFieldProvider.Create(GetType(), DataObjectType.Drawing, FillSerializableFields);

			_children = new Lazy<DrawingChildList>(CreateChildListInternal);

			Notifier.SynchronizeNotificationsPermanently();

			Guard.IsNotNull(style, nameof(style));
			Style = style;
			Shape = shape ?? new Rectangle();
			DisplayName = this.ToDiagnostic();

			Style.Changed += HandleStyleChanged;
			if (Style is FilledStyle f)
			{
				f.FillChanged += HandleFillChanged;
			}

			Effects.ItemsAdded += HandleEffectsAdded;
			Effects.ItemsRemoved += HandleEffectsRemoved;

			TransformsInternal = new LayoutTransforms(this);

			ReferenceCounter = new ReferenceCounter(OnFirstReferenceAdded, OnLastReferenceRemoved);

			// Non-null only when this drawing is itself a Canvas; other drawings get their canvas
			// through Parent.
			Canvas = this as Canvas;
		}

		/// <summary>
		/// The context is assigned after the whole constructor chain has run, including the Canvas
		/// assignment in the main constructor.
		/// </summary>
		protected CanvasDrawing(Style style, ICanvasContext canvasContext) :
			this(style)
		{
			CanvasContext = canvasContext;
		}

		#endregion



		#region Methods

		/// <summary>
		/// When TryGetBounds fails, for example because the shape has zero size, the previous
		/// Bounds are kept as they are.
		/// </summary>
		public void RecalculateBounds()
		{
			if (TryGetBounds(out var bounds))
			{
				Bounds = bounds;
			}
		}

		public void Clear()
		{
			if (_children.IsValueCreated)
			{
				Children.Clear();
			}
		}

		public override string ToString()
		{
			var layoutText = IsLayoutCreated ? Layout.ToString() : "(not initialized)";
			return this.ToDiagnostic($"P={Parent}; L={layoutText}; C={ChildCount}");
		}

		/// <summary>
		/// Starts from Bounds, which already include half the stroke. A non-empty mask that fails
		/// the CompletelyInside overlap test clips the bounds to the intersection: shape
		/// (0,0,100,100) with mask (50,20,100,100) gives left 50, top 20, right 100, bottom 100, so
		/// (50,20,50,80). Drop shadows then add, per side, the largest thickness among all shadow
		/// effects.
		/// </summary>
		public virtual Extent GetForegroundBounds()
		{
			var shapeBounds = Bounds;

			if (shapeBounds.IsEmpty)
			{
				return default;
			}

			var maskBounds = Mask?.Bounds ?? default;

			if (!maskBounds.IsEmpty && !shapeBounds.IsOverlapping(maskBounds, OverlapCriteria.CompletelyInside))
			{
				var left = Math.Max(shapeBounds.Left, maskBounds.Left);
				var top = Math.Max(shapeBounds.Top, maskBounds.Top);
				var right = Math.Min(shapeBounds.Right, maskBounds.Right);
				var bottom = Math.Min(shapeBounds.Bottom, maskBounds.Bottom);

				shapeBounds = new Extent(left, top, (right - left), (bottom - top));
			}

			var dropShadowEffects = Effects.ReadOnly.ToReadOnlyWhereOfType<DropShadowEffect>();

			if (dropShadowEffects.Any())
			{
				var thicknesses = dropShadowEffects.SelectToReadOnly(s => s.Thickness);

				var maxThickness = new Thickness(
					thicknesses.Max(t => t.Left),
					thicknesses.Max(t => t.Top),
					thicknesses.Max(t => t.Right),
					thicknesses.Max(t => t.Bottom));

				// Shadow thickness is taken through the inverse of the to-canvas transform to
				// convert it into this drawing's local units before expanding.
				maxThickness = maxThickness.Transform(Transforms.ToCanvas.Inverse);

				shapeBounds = shapeBounds.Expand(maxThickness);
			}

			return shapeBounds;
		}

		/// <summary>
		/// Siblings are compared by ZIndex and then by Id. An ancestor counts as behind its
		/// descendants. Otherwise the method compares the children of the first common ancestor
		/// whose subtrees hold each drawing. It returns false for the same drawing, for no common
		/// ancestor, or when either subtree is not found.
		/// </summary>
		public bool IsBehindOther(CanvasDrawing other)
		{
			if (this == other)
			{
				return false;
			}

			if (other.Parent == Parent)
			{
				return other.ZIndex == ZIndex ? (Id < other.Id) : (ZIndex < other.ZIndex);
			}

			var selfAncestors = this.FindAncestors();
			if (other.FindAncestors().Contains<IParent>(this))
			{
				return true;
			}

			if (selfAncestors.Contains<IParent>(other))
			{
				return false;
			}

			var nearestCommonAncestor = this.FindCommonAncestors(other).FirstOrDefault();
			if (nearestCommonAncestor == null)
			{
				return false;
			}

			var selfSubtree = (CanvasDrawing)nearestCommonAncestor.Children.Where(c => this.HasAncestor(c)).FirstOrDefault();
			var otherSubtree = (CanvasDrawing)nearestCommonAncestor.Children.Where(c => other.HasAncestor(c)).FirstOrDefault();

			if (selfSubtree == null || otherSubtree == null)
			{
				return false;
			}

			return selfSubtree.ZIndex == otherSubtree.ZIndex ?
				(selfSubtree.Id < otherSubtree.Id) :
				(selfSubtree.ZIndex < otherSubtree.ZIndex);
		}

		/// <summary>
		/// Works on siblings that allow arranging, sorted by ZIndex and then Id, while holding the
		/// parent's child-list lock. With toFront, ZIndex becomes the parent's arranged maximum
		/// plus 1, through ConstrainedAdd.
		/// </summary>
		public CanvasChange BringForward(bool toFront = false)
		{
			using (BeginArrangedSiblingsLockScope(out var arrangedSiblings, out var parent))
			{
				if (!CanArrangeForwardInternal(this, arrangedSiblings))
				{
					return CanvasChange.None;
				}

				if (toFront)
				{
					if (parent?.Children.TryGetArrangedZIndexRange(out _, out var maxZIndex) != true)
					{
						return CanvasChange.None;
					}

					var oldZIndex = ZIndex;
					ZIndex = maxZIndex.ConstrainedAdd(1);

					return CanvasChange.CreateZIndexChange(this, oldZIndex);
				}
				else
				{
					// Swaps one step: with arranged Z values [0,1,2,3] and this drawing at index
					// 1, this drawing gets 3, index 2 gets 2, and index 3 is renumbered to 4. The
					// returned change records old values only for the siblings renumbered in the
					// loop.
					var index = arrangedSiblings.IndexOf(this);
					Guard.IsBetween(0, arrangedSiblings.Count - 2, index, nameof(index));

					var zIndex = ZIndex;
					ZIndex = zIndex + 2;
					arrangedSiblings[index + 1].ZIndex = zIndex + 1;

					var changes = new List<CanvasChange>();
					zIndex += 2;

					for (var i = index + 2; i < arrangedSiblings.Count; ++i)
					{
						zIndex = zIndex.ConstrainedAdd(1);

						var s = arrangedSiblings[i];
						changes.Add(CanvasChange.CreateZIndexChange(s, s.ZIndex));
						s.ZIndex = zIndex;
					}

					return CanvasChange.Create(changes);
				}
			}
		}

		/// <summary>
		/// Mirror of BringForward. With toBack, ZIndex becomes the arranged minimum minus 1,
		/// through ConstrainedAdd.
		/// </summary>
		public CanvasChange SendBackward(bool toBack = false)
		{
			using (BeginArrangedSiblingsLockScope(out var arrangedSiblings, out var parent))
			{
				if (!CanArrangeBackwardInternal(this, arrangedSiblings))
				{
					return CanvasChange.None;
				}

				if (toBack)
				{
					if (parent?.Children.TryGetArrangedZIndexRange(out var minZIndex, out var _) != true)
					{
						return CanvasChange.None;
					}

					var oldZIndex = ZIndex;
					ZIndex = minZIndex.ConstrainedAdd(-1);

					return CanvasChange.CreateZIndexChange(this, oldZIndex);
				}
				else
				{
					// With Z values [0,1,2,3] and this drawing at index 2, this drawing gets 0,
					// index 1 gets 1, and index 0 is renumbered to -1. The loop walks downward, so
					// all earlier siblings stay below.
					var index = arrangedSiblings.IndexOf(this);
					Guard.IsBetween(1, arrangedSiblings.Count - 1, index, nameof(index));

					var zIndex = ZIndex;
					ZIndex = zIndex - 2;
					arrangedSiblings[index - 1].ZIndex = zIndex - 1;

					var changes = new List<CanvasChange>();
					zIndex -= 2;

					for (var i = index - 2; i >= 0; --i)
					{
						zIndex = zIndex.ConstrainedAdd(-1);

						var s = arrangedSiblings[i];
						changes.Add(CanvasChange.CreateZIndexChange(s, s.ZIndex));
						s.ZIndex = zIndex;
					}

					return CanvasChange.Create(changes);
				}
			}
		}

		/// <summary>
		/// Returns a transformed deep copy with the same id and leaves this drawing unchanged. The
		/// shape, the style and each effect are transformed separately.
		/// </summary>
		public virtual CanvasDrawing Transform(ITransform matrix)
		{
			var clone = Clone(true);

			clone.Shape = clone.Shape.Transform(matrix);
			Style.Transform(matrix).CopyTo(clone.Style, false);

			var effects = Effects.ReadOnly.Select(e => e.Transform(matrix)).ToReadOnly();
			clone.Effects.SetItems(effects);

			return clone;
		}

		/// <summary>
		/// An arrow's outline depends on its stroke thickness, rectangles and ellipses use the
		/// given segment count, a freeform shape is returned as a shallow clone, and any other
		/// shape becomes a polygon through its points.
		/// </summary>
		public FreeformShape ToOutline(int roundedShapeSegments)
		{
			return Shape switch
			{
				Arrow t => t.ToOutline(this.GetStrokeThickness()),
				Rectangle r => r.ToOutline(roundedShapeSegments),
				Ellipse e => e.ToOutline(roundedShapeSegments),
				FreeformShape f => (FreeformShape)f.Clone(false),
				_ => new Polygon(Shape.Points)
			};
		}

		/// <summary>
		/// Flattening includes the stroke thickness, and for rectangles also the line join style,
		/// in the resulting outline.
		/// </summary>
		public bool TryFlatten(int roundedShapeSegments, out FreeformShape flattened)
		{
			if (!CanFlatten)
			{
				flattened = null;
				return false;
			}

			var shape = Shape;

			var strokeThickness = this.GetStrokeThickness(out var lineJoinStyle);

			switch (shape)
			{
				case Rectangle rectangle:
					flattened = rectangle.ToFlattened(strokeThickness, lineJoinStyle, roundedShapeSegments);
					return true;

				case Ellipse ellipse:
					flattened = ellipse.ToFlattened(strokeThickness, roundedShapeSegments);
					return true;
			}

			flattened = null;
			return false;
		}

		public FreeformShape FlattenOrOutline(int roundedShapeSegments)
		{
			if (!TryFlatten(roundedShapeSegments, out var shape))
			{
				return this.ToOutline(roundedShapeSegments);
			}

			return shape;
		}

		/// <summary>
		/// Keeps the source id and includes children and media.
		/// </summary>
		public sealed override CanvasDrawing Clone(bool deepCopy = false)
		{
			return Clone(false, false, false, deepCopy);
		}

		public virtual CanvasDrawing Clone(
			bool assignNewId,
			bool doNotIncludeChildren,
			bool doNotIncludeMedia,
			bool deepCopy)
		{
			// SetNewId must run after CopyTo, because CopyTo overwrites the clone's id with the
			// source's id.
			var clone = CloneEmpty();

			CopyTo(clone, doNotIncludeChildren, doNotIncludeMedia, false, deepCopy);

			if (assignNewId)
			{
				clone.SetNewId();
			}

			return clone;
		}

		/// <summary>
		/// When deepCopy is false, the destination shares the Shape and Layout instances with the
		/// source, so both subscribe to the same Changed events. Reading Layout here creates the
		/// source's default layout if it had none. CanvasContext is copied only when it is
		/// non-null. Annotation drawings are never copied as children.
		/// </summary>
		public virtual void CopyTo(
			CanvasDrawing destination,
			bool doNotIncludeChildren,
			bool doNotCopyMedia,
			bool copyPlatformInstanceReference,
			bool deepCopy)
		{
			Guard.IsNotNull(destination, nameof(destination));
			base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
			Guard.IsNotNull(destination, nameof(destination));

			using (destination.BeginNotifySuspensionScope(false))
			{
				var canvasContext = CanvasContext;
				if (canvasContext != null)
				{
					destination.CanvasContext = canvasContext;
				}

				using (destination.Style.BeginNotifySuspensionScope(true))
				{
					if (Style is FilledStyle)
					{
						((FilledStyle)Style).CopyTo(destination.Style, doNotCopyMedia, deepCopy);
					}
					else
					{
						Style.CopyTo(destination.Style, deepCopy);
					}

					destination.Effects.SetItems(deepCopy ? Effects.ReadOnly.SelectClonesToReadOnly(true) : Effects.ReadOnly);

					destination.Shape = deepCopy ? Shape.Clone(true) : Shape;

					destination.RotationDegrees = RotationDegrees;

					destination.Id = Id;
					destination.ZIndex = ZIndex;
					destination.Layout = deepCopy ? Layout.Clone(true) : Layout;
					destination.IsConstrainedToLayoutBounds = IsConstrainedToLayoutBounds;
				}

				if (doNotIncludeChildren)
				{
					return;
				}

				// Deep copies clone each child without assigning a new id. A shallow copy passes
				// the same child instances to the destination list.
				var children = ReadOnlyChildren.
					Where(c => c is not Annotations.AnnotationDrawing).
					Select(c => deepCopy ? c.Clone(false, false, doNotCopyMedia, deepCopy) : c).
					ToReadOnly();

				// With no children to copy, the destination list is cleared only if it already has
				// items, which avoids creating it.
				if (children.Count > 0)
				{
					destination.Children.SetItems(children);
				}
				else if (destination.ChildCount > 0)
				{
					destination.Children.Clear();
				}
			}
		}

		public sealed override void CopyTo(CanvasDrawing destination, bool copyPlatformInstanceReference, bool deepCopy)
		{
			CopyTo(destination, false, false, copyPlatformInstanceReference, deepCopy);
		}

		public TInteraction BeginInteraction<TInteraction>(ICanvasContext canvasContext)
			where TInteraction : Interaction<CanvasDrawing>, new()
		{
			return (TInteraction)BeginInteraction(new TInteraction(), canvasContext);
		}

		/// <summary>
		/// Any running interaction is cancelled before the new one starts. EndInteraction is passed
		/// as the callback that the interaction calls when it finishes.
		/// </summary>
		public TInteraction BeginInteraction<TInteraction>(TInteraction interaction, ICanvasContext canvasContext)
			where TInteraction : Interaction<CanvasDrawing>
		{
			CurrentInteraction?.Cancel();
			CurrentInteraction = interaction;

			interaction.Begin(this, canvasContext, EndInteraction);
			Notifier.RaiseEvent(InteractionBegin);

			return interaction;
		}

		/// <summary>
		/// CurrentInteraction is cleared before any event, so handlers already see IsInteracting as
		/// false. A discarded result raises InteractionCancel before InteractionEnding and
		/// InteractionEnd.
		/// </summary>
		protected void EndInteraction(bool keepChanges)
		{
			CurrentInteraction = null;

			if (!keepChanges)
			{
				Notifier.RaiseEvent(InteractionCancel);
			}

			Notifier.RaiseEvent(InteractionEnding);
			Notifier.RaiseEvent(InteractionEnd);
		}

		public virtual bool ResetShape() => false;

		public void SetNewId()
		{
			Id = NextId;
		}

		/// <summary>
		/// Compares style, shape presence and equivalence, the effect sequence, rotation and
		/// ZIndex. Id, layout, mask and children are not compared.
		/// </summary>
		public override bool IsEquivalent(object other, Tolerance tolerance)
		{
			var thisDrawing = this;

			if (!(other is CanvasDrawing otherDrawing))
			{
				return false;
			}

			if (!thisDrawing.Style.IsEquivalent(otherDrawing?.Style, tolerance) ||
				(thisDrawing.Shape != null && otherDrawing?.Shape == null) ||
				(otherDrawing.Shape != null && thisDrawing?.Shape == null))
			{
				return false;
			}

			if (!otherDrawing.Effects.ReadOnly.IsSequenceEquivalent(thisDrawing.Effects.ReadOnly, tolerance, false))
			{
				return false;
			}

			if (thisDrawing.Shape != null)
			{
				if (otherDrawing.Shape?.IsEquivalent(thisDrawing.Shape, tolerance) != true)
				{
					return false;
				}
			}

			if (!otherDrawing.RotationDegrees.IsEquivalent(thisDrawing.RotationDegrees, tolerance))
			{
				return false;
			}

			if (thisDrawing.ZIndex != otherDrawing.ZIndex)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// The reference methods forward to the counter, whose first-added and last-removed
		/// callbacks bind and release media.
		/// </summary>
		public void AddReference(CancellationToken token = default)
		{
			ReferenceCounter.AddReference(token);
		}

		public void RemoveReference()
		{
			ReferenceCounter.RemoveReference();
		}

		public IDisposable HoldReference(CancellationToken token = default)
		{
			return ReferenceCounter.HoldReference(token);
		}

		public bool TryHoldReferenceIfAny(out IDisposable held)
		{
			return ReferenceCounter.TryHoldReferenceIfAny(out held);
		}

		/// <summary>
		/// Produces a base CanvasDrawing with an emptied copy of the style and the default
		/// Rectangle shape; subclasses override this to keep their own type.
		/// </summary>
		public override CanvasDrawing CloneEmpty()
		{
			return new CanvasDrawing(Style.CloneEmpty());
		}

		/// <summary>
		/// Maps both corners into the chosen space, converts each coordinate with ToInt32, and maps
		/// them back through the inverse, so the edges land on whole units of that space.
		/// </summary>
		public virtual Extent AlignExtent(Extent extent, CoordinateSpaceRounding alignTo = CoordinateSpaceRounding.LocalPoints)
		{
			if (alignTo == CoordinateSpaceRounding.None)
			{
				return extent;
			}

			var transform = GetAlignmentTransform(alignTo);

			var start = extent.TopLeft.Transform(transform);
			var end = extent.BottomRight.Transform(transform);

			start = new Point(start.X.ToInt32(), start.Y.ToInt32());
			end = new Point(end.X.ToInt32(), end.Y.ToInt32());

			start = start.Transform(transform.Inverse);
			end = end.Transform(transform.Inverse);

			return new Extent(start, end);
		}

		/// <summary>
		/// Skips the update while the context has an empty resolution. A null context does not
		/// skip, because the comparison against true fails. Children are updated only when Layout
		/// reports an actual change.
		/// </summary>
		public virtual bool UpdateTransforms()
		{
			if (CanvasContext?.Resolution.IsEmpty == true)
			{
				return false;
			}

			var changes = Layout.UpdateTransforms(Parent?.Transforms, TransformsInternal);
			if (!changes.DidAnyChange)
			{
				return false;
			}

			OnTransformChanged(changes);

			return true;
		}

		/// <summary>
		/// Only a MediaBrush fill yields a size; anything else, or an empty size, returns false.
		/// </summary>
		public bool TryGetMediaSize(out Size size)
		{
			size = (this.GetFill() as MediaBrush)?.MediaSize ?? default;
			return !size.IsEmpty;
		}

		public bool TryGetMediaResolution(out SizeI size)
		{
			if (TryGetMediaSize(out var mediaSize))
			{
				var transform = Transforms.ToResolution;
				size = mediaSize.Transform(transform).ToSizeI();
				return true;
			}

			size = default;
			return false;
		}

		#endregion



		#region Non-Public Methods

		/// <summary>
		/// None, LocalPoints and MediaPoints use identity, so AlignExtent rounds local coordinates
		/// directly.
		/// </summary>
		private IScaleTranslateMatrix GetAlignmentTransform(CoordinateSpaceRounding c)
		{
			switch (c)
			{
				case CoordinateSpaceRounding.None:
				case CoordinateSpaceRounding.LocalPoints:
				case CoordinateSpaceRounding.MediaPoints:
					return ScaleTranslateMatrix.Identity;

				case CoordinateSpaceRounding.ParentPoints:
					return Transforms.ToParent;

				// Scale is resolution divided by size on each axis: media 4000x3000 pixels with
				// size 400x300 scales by 10. This applies only to an AnnotatedDrawing with media;
				// otherwise identity is used.
				case CoordinateSpaceRounding.MediaResolution:
					var media = (this as AnnotatedDrawing)?.Media;
					if (media == null)
					{
						return ScaleTranslateMatrix.Identity;
					}
					return new ScaleTranslateMatrix(((Vector)media.Resolution.ToSize()) / ((Vector)media.Size));

				case CoordinateSpaceRounding.CanvasPoints:
					return Transforms.ToCanvas;

				case CoordinateSpaceRounding.CanvasResolution:
					return Transforms.ToResolution;

				// Combines ToResolution with the inverse of the canvas resolution scale, taken as
				// 1 without a canvas.
				case CoordinateSpaceRounding.CanvasResolutionWithoutQualityEnhancement:
					var canvasResolutionScale = new ScaleTranslateMatrix(
						new Vector(Canvas?.CanvasContext.ResolutionScale ?? 1));

					return new ScaleTranslateMatrix(Transforms.ToResolution).Apply(canvasResolutionScale.Inverse);
			}

			Guard.ThrowUnexpected(nameof(GetAlignmentTransform));

			return ScaleTranslateMatrix.Identity;
		}

		/// <summary>
		/// Style is registered with a getter only, so deserialization updates the existing style
		/// instead of replacing it.
		/// </summary>
		protected virtual void FillSerializableFields(IDataFields fields)
		{
			fields.ForType<CanvasDrawing>().
				Add("Shape", r => r.Shape, (r, v) => r.Shape = v).
				Add("Layout", r => r.Layout, (r, v) => r.Layout = v).
				Add("Style", r => r.Style);
		}

		protected virtual Layout CreateDefaultLayout()
		{
			return new FullLayout();
		}

		/// <summary>
		/// Neither stroke nor fill gives 0, so nothing is hittable.
		/// </summary>
		protected virtual void UpdateHitMode()
		{
			HitMode = (this.HasStroke() ? HittablePart.Stroke : 0) |
				(this.HasFill() ? HittablePart.Fill : 0);
		}

		/// <summary>
		/// Layout is included only when it already exists, because reading Layout would create a
		/// default one. Null scopes are filtered out.
		/// </summary>
		protected override IEnumerable<NotifySuspensionScope> PropagateSuspension()
		{
			var scopes = base.PropagateSuspension();

			if (IsLayoutCreated)
			{
				scopes = scopes.Append(Layout.BeginNotifySuspensionScope(true));
			}

			scopes = scopes.Concat(new[]
			{
				Shape.BeginNotifySuspensionScope(true),
				Style.BeginNotifySuspensionScope(true)
			});

			return scopes.WhereNotNull();
		}

		/// <summary>
		/// Unlike suspension, this reads Layout and Children directly, which creates the default
		/// layout and the child list if they do not exist yet.
		/// </summary>
		protected override IEnumerable<NotifySynchronizationScope> PropagateSynchronization()
		{
			var scopes = new List<NotifySynchronizationScope>();

			scopes.AddRange(base.PropagateSynchronization());

			scopes.Add(Shape.BeginNotifySynchronizationScope(true));
			scopes.Add(Style.BeginNotifySynchronizationScope(true));
			scopes.Add(Transforms.BeginNotifySynchronizationScope(true));
			scopes.Add(Layout.BeginNotifySynchronizationScope(true));
			scopes.Add(Children.BeginNotifySynchronizationScope(false));

			return scopes.WhereNotNull();
		}

		protected virtual DrawingChildList CreateChildList()
		{
			return new DrawingChildList(this);
		}

		/// <summary>
		/// Called once, from the lazy factory, right after CreateChildList.
		/// </summary>
		protected virtual void InitializeChildList(DrawingChildList children)
		{
			children.ItemsTransitionBegin += HandleItemsTransitionBegin;
			children.DescendantMediaChanged += HandleDescendantMediaChanged;
		}

		/// <summary>
		/// The child follows later canvas changes of its parent through HandleParentCanvasChanged.
		/// </summary>
		protected virtual void BindParent(CanvasDrawing parent)
		{
			parent.CanvasChanged += HandleParentCanvasChanged;
		}

		/// <summary>
		/// Leaving a parent also clears IsRemoving.
		/// </summary>
		protected virtual void UnbindParent(CanvasDrawing parent)
		{
			IsRemoving = false;
			parent.CanvasChanged -= HandleParentCanvasChanged;
		}

		/// <summary>
		/// Adds the reference that UnbindCanvas removes later, then adopts the canvas context and
		/// recomputes transforms against it.
		/// </summary>
		protected virtual void BindCanvas(Canvas canvas)
		{
			AddReference();

			CanvasContext = canvas.CanvasContext;

			UpdateTransforms();
		}

		protected virtual void UnbindCanvas(Canvas canvas)
		{
			RemoveReference();
		}

		/// <summary>
		/// Subscribes to the media brush and adds a reference to it under the lock; OnMediaChanged,
		/// which schedules a resolution update, runs after the lock is released.
		/// </summary>
		protected virtual void OnFirstReferenceAdded(CancellationToken token)
		{
			using (SyncLock.Lock())
			{
				if (MediaBrush is MediaBrush media)
				{
					Guard.IsNotNull(media.Media, nameof(media));

					media.Changed += HandleMediaChanged;
					media.AddReference(token);
				}
			}

			if (MediaBrush != null)
			{
				OnMediaChanged();
			}

			UpdateHitMode();
		}

		/// <summary>
		/// An InvalidOperationException from releasing the media reference is swallowed, so
		/// platform instances are still invalidated afterwards.
		/// </summary>
		protected virtual void OnLastReferenceRemoved()
		{
			using (SyncLock.Lock())
			{
				if (MediaBrush is MediaBrush media)
				{
					media.Changed -= HandleMediaChanged;

					try
					{
						media.RemoveReference();
					}
					catch (InvalidOperationException)
					{
					}
				}
			}

			InvalidatePlatformInstance(true);
			Style.InvalidatePlatformInstances(true);
		}

		/// <summary>
		/// Raises the non-generic event first, then the typed one, then OnChanged.
		/// </summary>
		protected virtual void OnChildCollectionChanged(ICollectionChanges<CanvasDrawing> changes, IReadOnlyArray<CanvasDrawing> items)
		{
			Notifier.RaiseEvent(ChildCollectionBaseChanged, new CollectionChangeEventArgs(changes));
			Notifier.RaiseEvent(ChildCollectionChanged, CollectionChangeEventArgs.Create(changes));

			OnChanged();
		}

		protected virtual void OnDescendantCollectionChanged(ICollectionChanges<CanvasDrawing> changes, IReadOnlyArray<CanvasDrawing> items)
		{
			Notifier.RaiseEvent(DescendantCollectionBaseChanged, new CollectionChangeEventArgs(changes));
			Notifier.RaiseEvent(DescendantCollectionChanged, CollectionChangeEventArgs.Create(changes));

			OnChanged();
		}

		/// <summary>
		/// RaiseEvent here returns work whose faults are logged under the background-operation
		/// aspect instead of being thrown to the caller.
		/// </summary>
		protected void OnChildrenTransitionBegin(TransitionEventArgs e)
		{
			Notifier.RaiseEvent(ChildrenTransitionBegin, e, true).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		protected virtual void OnZIndexChanged()
		{
			Notifier.RaiseEvent(ZIndexChanged);
			OnChanged();
		}

		protected virtual void OnVisibleChanged()
		{
			Notifier.RaiseEvent(VisibleChanged);
			OnChanged();
		}

		/// <summary>
		/// Media resolution is refreshed only while a reference is held and the to-resolution
		/// transform has changed. Children are always told to update their transforms, because
		/// theirs derive from this drawing's transforms.
		/// </summary>
		protected virtual void OnTransformChanged(LayoutTransformChanges changes)
		{
			if (TryHoldReferenceIfAny(out var held))
			{
				using (held)
				{
					if (changes.DidTransformToResolutionChange)
					{
						UpdateMediaResolution();
					}
				}
			}

			foreach (var child in ReadOnlyChildren)
			{
				child.UpdateTransforms();
			}
		}

		/// <summary>
		/// All updates run in one suspension scope. Bounds are recomputed only when stroke
		/// thickness changes; the cached value starts at 0, so setting a stroke of 2 triggers a
		/// recompute that widens the bounds by 1 on each side.
		/// </summary>
		protected virtual void OnStyleChanged()
		{
			using (BeginNotifySuspensionScope(true))
			{
				UpdateHitMode();

				var thickness = this.GetStrokeThickness();

				if (!thickness.IsEquivalent(_lastStrokeThickness))
				{
					_lastStrokeThickness = thickness;
					RecalculateBounds();
				}

				var opacity = Style.Opacity;
				if (opacity != _lastOpacity)
				{
					_lastOpacity = opacity;
					OnOpacityChanged();
				}

				var blendMode = Style.BlendMode;
				if (blendMode != _lastBlendMode)
				{
					_lastBlendMode = blendMode;
					Notifier.RaiseEvent(BlendModeChanged);
				}

				OnChanged();
			}
		}

		/// <summary>
		/// Does nothing without a media fill size. The stroke viewport receives Bounds, which
		/// include half the stroke, while the fill viewport receives the raw shape bounds. Both are
		/// widened by Overscan when it is non-zero.
		/// </summary>
		protected virtual void OnBoundsChanged()
		{
			if (!TryGetMediaSize(out var canvasSize))
			{
				return;
			}

			var bounds = Bounds;

			var strokeHostedViewport = this.GetStroke()?.Brush as IHasViewport;
			var shapeHostedBounds = Shape.Bounds;

			if (Overscan is var overscan && !overscan.IsEquivalentToZero())
			{
				bounds = bounds.Expand(overscan);
				shapeHostedBounds = shapeHostedBounds.Expand(overscan);
			}

			var fillHostedViewport = this.GetFill() as IHasViewport;

			// Returns early when there is no viewport to update and the layout is not a FitLayout.
			if (strokeHostedViewport == null && fillHostedViewport == null && Layout is not FitLayout)
			{
				return;
			}

			using (BeginNotifySuspensionScope(true))
			{
				if (strokeHostedViewport != null)
				{
					strokeHostedViewport.Viewport.FullSize = canvasSize;
					strokeHostedViewport.Viewport.Bounds = bounds;
				}

				if (fillHostedViewport != null)
				{
					fillHostedViewport.Viewport.FullSize = canvasSize;
					fillHostedViewport.Viewport.Bounds = shapeHostedBounds;
				}

				if (Layout is FitLayout fitLayout)
				{
					// FullSize is assigned only when it differs, so an unchanged size raises no
					// change on the fit range.
					if (!fitLayout.FitRange.FullSize.IsEquivalent(canvasSize))
					{
						fitLayout.FitRange.FullSize = canvasSize;
					}
				}
			}
		}

		protected virtual void OnShapeChanging()
		{
			RecalculateBounds();
		}

		protected virtual void OnOpacityChanged()
		{
			Notifier.RaiseEvent(OpacityChanged);
			OnChanged();
		}

		protected virtual void OnEffectsChanged()
		{
			Notifier.RaiseEvent(EffectsChanged);
			OnChanged();
		}

		/// <summary>
		/// Only a MediaBrush with non-failed media replaces MediaBrush; any other fill leaves the
		/// previous media brush in place. The render cache is invalidated in every case.
		/// </summary>
		protected virtual void OnFillChanged(ChangeEventArgs<Brush> e)
		{
			if (e.Value is MediaBrush value)
			{
				if (value.Media is IMedia media && !media.IsFailed)
				{
					MediaBrush = value;
				}
			}

			IsRenderCacheInvalidated = true;
		}

		private void OnShapeChanged()
		{
			using (BeginNotifySuspensionScope(true))
			{
				OnShapeChanging();

				Notifier.RaiseEvent(ShapeChanged);
				OnChanged();
			}
		}

		/// <summary>
		/// The resolution update runs on the thread pool, and faults are logged rather than thrown.
		/// </summary>
		protected virtual void OnMediaChanged()
		{
			Notifier.RaiseEvent(MediaChanged);
			Task.Run(UpdateMediaResolution).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		/// <summary>
		/// Arrows use their stroked outline. The bounds are widened by half the stroke on each
		/// side: a 100x50 shape with stroke 4 gives 104x54. A zero size returns false, so
		/// RecalculateBounds keeps the old bounds.
		/// </summary>
		protected virtual bool TryGetBounds(out Extent bounds)
		{
			var strokeThickness = this.GetStrokeThickness();

			var shape = Shape;
			bounds = shape?.Bounds ?? default;

			if (shape is Arrow arrow)
			{
				bounds = arrow.ToOutline(strokeThickness).Bounds;
			}

			if (bounds.Size.IsEquivalentToZero())
			{
				return false;
			}

			bounds = bounds.Expand(strokeThickness / 2);

			if (bounds.Size.IsEquivalentToZero())
			{
				return false;
			}

			return true;
		}

		private DrawingChildList CreateChildListInternal()
		{
			var children = CreateChildList();
			InitializeChildList(children);
			return children;
		}

		/// <summary>
		/// Without a parent, the siblings are empty and the returned scope does nothing; otherwise
		/// the scope holds the parent's child-list lock.
		/// </summary>
		private IDisposable BeginArrangedSiblingsLockScope(out IReadOnlyArray<CanvasDrawing> siblings, out CanvasDrawing parent)
		{
			parent = Parent;
			siblings = GetArrangedChildren(parent);
			if (parent == null)
			{
				return EmptyDisposable.Instance;
			}

			return parent.Children.SyncRoot.Lock();
		}

		/// <summary>
		/// Does nothing when there is no media brush or no media size.
		/// </summary>
		private void UpdateMediaResolution()
		{
			var brush = MediaBrush;
			if (brush != null && TryGetMediaResolution(out var sizeI))
			{
				brush.EnsureResolution(sizeI);
			}
		}

		private void HandleShapeChanged(object sender, EventArgs e)
		{
			OnShapeChanged();
		}

		private void HandleEffectChanged(object sender, EventArgs e)
		{
			OnEffectsChanged();
		}

		private void HandleEffectsRemoved(object sender, ItemsEventArgs<Effect> e)
		{
			foreach (var effect in e.Items)
			{
				effect.Changed -= HandleEffectChanged;
			}

			OnEffectsChanged();
		}

		private void HandleEffectsAdded(object sender, ItemsEventArgs<Effect> e)
		{
			foreach (var effect in e.Items)
			{
				effect.Changed += HandleEffectChanged;
			}

			OnEffectsChanged();
		}

		private void HandleStyleChanged(object sender, EventArgs e)
		{
			OnStyleChanged();
		}

		private void HandleFillChanged(object sender, ChangeEventArgs<Brush> e)
		{
			OnFillChanged(e);
		}

		private void HandleMediaChanged(object sender, EventArgs e)
		{
			OnMediaChanged();
		}

		protected virtual void OnDescendantMediaChanged(ICollectionChanges<IMedia> changes)
		{
			Notifier.RaiseEvent(DescendantMediaChanged, CollectionChangeEventArgs.Create(changes));
			OnChanged();
		}

		private void HandleParentCanvasChanged(object sender, EventArgs e)
		{
			Canvas = Parent?.Canvas;
		}

		private void HandleItemsTransitionBegin(object sender, TransitionEventArgs e)
		{
			OnChildrenTransitionBegin(e);
		}

		private void HandleLayoutChanged(object sender, EventArgs e)
		{
			UpdateTransforms();
		}

		private void HandleParentTransformToCanvasChanged(object sender, EventArgs e)
		{
			UpdateTransforms();
		}

		private void HandleDescendantMediaChanged(object sender, CollectionChangeEventArgs<IMedia> e)
		{
			OnDescendantMediaChanged(e.Changes);
		}

		/// <summary>
		/// Only children that allow arranging are included, ordered by ZIndex with Id breaking
		/// ties, the same order IsBehindOther uses.
		/// </summary>
		private static IReadOnlyArray<CanvasDrawing> GetArrangedChildren(CanvasDrawing parent)
		{
			return parent?.ReadOnlyChildren
				.Where(s => s.CanUserArrange)
				.OrderBy(s => s.ZIndex)
				.ThenBy(s => s.Id)
				.ToReadOnly() ?? ReadOnlyArray<CanvasDrawing>.Empty;
		}

		/// <summary>
		/// Needs at least two arrangeable siblings and a drawing that is not already last in that
		/// order; the backward check below requires that it is not first.
		/// </summary>
		private static bool CanArrangeForwardInternal(CanvasDrawing i, IReadOnlyArray<CanvasDrawing> arrangedSiblings)
		{
			if (!i.CanUserArrange || arrangedSiblings == null || arrangedSiblings.Count <= 1)
			{
				return false;
			}

			return arrangedSiblings.Last() != i;
		}

		private static bool CanArrangeBackwardInternal(CanvasDrawing i, IReadOnlyArray<CanvasDrawing> arrangedSiblings)
		{
			if (!i.CanUserArrange || arrangedSiblings == null || arrangedSiblings.Count <= 1)
			{
				return false;
			}

			return arrangedSiblings.First() != i;
		}

		#endregion



		#region Private Types

		/// <summary>
		/// Forwards the end of each batch of child changes, and each descendant change, to the
		/// owning drawing, after the base list has handled them.
		/// </summary>
		public abstract class DrawingChildListInternal<TChild> : DescendantList<CanvasDrawing, TChild, CanvasDrawing>
			where TChild : CanvasDrawing
		{
			protected DrawingChildListInternal(CanvasDrawing owner) : base(owner)
			{
			}

			protected DrawingChildListInternal(CanvasDrawing owner, Func<IndexedList<TChild>, ListIndex<TChild>> indexFactory) : base(owner, indexFactory)
			{
			}

			protected DrawingChildListInternal()
			{
			}

			protected DrawingChildListInternal(Func<IndexedList<TChild>, ListIndex<TChild>> indexFactory) : base(indexFactory)
			{
			}

			protected override void OnEndChangingOverride(ICollectionChanges<TChild> items)
			{
				base.OnEndChangingOverride(items);
				Owner?.OnChildCollectionChanged(items, this.ReadOnly);
			}

			protected override void OnDescendantCollectionChanged(ICollectionChanges<CanvasDrawing> items)
			{
				base.OnDescendantCollectionChanged(items);
				Owner?.OnDescendantCollectionChanged(items, Descendants);
			}
		}
		#endregion
	}
}
