/*
 * Maintains a tree of drawings with parent and child links, plus two caches: a layout-valid flag
 * with its computed layout transform, and the set of renderer ids that have drawn the current
 * state. Mutations invalidate these caches and propagate the invalidation up through Parent to the
 * root, so ancestors are invalidated too. An invalidation scope defers clearing the renderer set
 * until the scope ends, when layout and render are both invalidated. The lock guards the flag, the
 * renderer set and the scope count.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Graphics.Geometry;
using OblaRo.Graphics.Layout;
using OblaRo.Spatial;
using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Services;

namespace OblaRo.Graphics;

public sealed class Drawing : Drawing<Drawing> { }

public abstract partial class Drawing<TSelf> : Transformable<TSelf>, IDrawing where TSelf : Drawing<TSelf>, new() {
  /// <summary>
  /// Static fields in a generic type exist once per closed TSelf, so each drawing type numbers its
  /// ids separately, starting at 1.
  /// </summary>
  private static int _nextId;
  private readonly object _syncLock = new();
  private readonly List<int> _validatedRendererIds = [];
  private int _id = Drawing<TSelf>.NextId;
  private IStyle _style = new Style();
  private IGeometry _shape = new Geometry.Rectangle();
  private ILayout _layout = new BasicLayout();
  private IReadOnlyList<IDrawing> _children = Array.Empty<IDrawing>();
  private bool _isLayoutValid;
  private int _invalidationScopeCount;

  public static int NextId => ++Drawing<TSelf>._nextId;

  public event EventHandler<CollectionChangeEventArgs> DescendantCollectionChanged;
  public event EventHandler<CollectionChangeEventArgs> ChildCollectionChanged;

  public void AddChild(IDrawing drawing) {
    // Adding a child this drawing already parents does nothing. Otherwise the old parent drops the
    // child first, which invalidates that parent, and the list is replaced rather than mutated.
    if (drawing.Parent != this) {
      drawing.Parent?.RemoveChild(drawing);
      _children = [.. _children.Append(drawing)];
      drawing.Parent = this;
      this.InvalidateRender();
    }
  }

  public void RemoveChild(IDrawing drawing) {
    if (drawing.Parent == this) {
      // Except yields distinct items, so any repeated children collapse to one entry.
      _children = [.. _children.Except([drawing])];
      drawing.Parent = null;
      this.InvalidateRender();
    }
  }

  public void SetChildren(params IDrawing[] drawings) {
    this.SetChildren(((IReadOnlyList<IDrawing>)drawings));
  }
  /// <summary>
  /// Previous children that are not in the new list have their Parent cleared, and each new child's
  /// old parent keeps it in its list.
  /// </summary>
  public void SetChildren(IReadOnlyList<IDrawing> drawings) {
    foreach (var child in _children) {
      if (child.Parent == this && !drawings.Contains(child)) {
        child.Parent = null;
      }
    }

    foreach (var drawing in drawings) {
      drawing.Parent = this;
    }

    // Copies the input, so later changes to the caller's list do not alter the children.
    _children = [.. drawings];

    this.InvalidateRender();
  }

  public bool IsRenderValid(int rendererId) {
    using var _ = _syncLock.Lock();
    return _validatedRendererIds.Contains(rendererId);
  }

  public void ValidateRender(int rendererId) {
    using var _ = _syncLock.Lock();
    if (!_validatedRendererIds.Contains(rendererId)) {
      _validatedRendererIds.Add(rendererId);
    }
  }

  public bool IsLayoutValid() {
    using var _ = _syncLock.Lock();
    return _isLayoutValid;
  }

  /// <summary>
  /// Builds the transform from the parent's layout transform, which is null at the root. An empty
  /// layout size returns false and leaves the flag and the transform untouched.
  /// </summary>
  public bool ValidateLayout() {
    var transform = this.Layout.GetTransform(Parent?.LayoutTransform);

    if (transform.LayoutSize.IsEmpty) {
      return false;
    }

    using (_syncLock.Lock()) {
      this.LayoutTransform = transform;
      _isLayoutValid = true;
    }

    return true;
  }

  public void InvalidateLayout() {
    using (_syncLock.Lock()) {
      _isLayoutValid = false;
    }

    // Propagates to the root, so every ancestor's layout is also marked invalid.
    Parent?.InvalidateLayout();
  }

  public void InvalidateRender() {
    using (_syncLock.Lock()) {
      // Inside a scope the renderer set is kept, though the parent chain below is still
      // invalidated.
      if (_invalidationScopeCount == 0) {
        _validatedRendererIds.Clear();
      }
    }

    Parent?.InvalidateRender();
  }

  /// <summary>
  /// Scopes nest by count. Disposing the returned object runs EndInvalidationScope, and only when
  /// the last scope ends does the renderer set actually clear.
  /// </summary>
  public IDisposable BeginInvalidationScope() {
    using (_syncLock.Lock()) {
      _invalidationScopeCount++;
    }

    return new SuspensionScope(EndInvalidationScope);
  }

  private void EndInvalidationScope() {
    using (_syncLock.Lock()) {
      _invalidationScopeCount--;
      this.InvalidateLayout();
      this.InvalidateRender();
    }
  }

  /// <summary>
  /// Assigning through the setters lets each changed value invalidate layout or render on the
  /// transformed copy.
  /// </summary>
  protected override void TransformProperties(TSelf transformed, ITransform matrix) {
    base.TransformProperties(transformed, matrix);

    transformed.Style = (IStyle)transformed.Style.Transform(matrix);
    transformed.Shape = (IGeometry)transformed.Shape.Transform(matrix);
    transformed.Layout = (ILayout)transformed.Layout.Transform(matrix);
  }

  protected override void FillSerializableFields(IDataFields fields) {
    base.FillSerializableFields(fields);

    // Children are restored through SetChildren, so each child's Parent link is set again.
    fields.ForType<TSelf>()
      .Add("Id", r => r.Id, (r, v) => r.Id = v)
      .Add("Style", r => r.Style, (r, v) => r.Style = v)
      .Add("Shape", r => r.Shape, (r, v) => r.Shape = v)
      .Add("Layout", r => r.Layout, (r, v) => r.Layout = v)
      .Add("Children", r => r.Children, (r, v) => r.SetChildren([.. v]));
  }

  public IDrawing Parent { get; set; }
  /// <summary>
  /// Starts as the identity with an empty size until ValidateLayout succeeds.
  /// </summary>
  public ILayoutTransform LayoutTransform { get; private set; } = new LayoutTransform(
    Matrix.Identity, default(Size)
  );
  public Extent LayoutBounds { get; private set; }
  public Extent StyledBounds { get; private set; }

  public int Id {
    get => _id;
    set {
      if (_id.IsEquivalent(value)) {
        return;
      }

      _id = value;
      this.InvalidateRender();
    }
  }
  public IStyle Style {
    get => _style;
    set {
      if (_style.IsEquivalent(value)) {
        return;
      }

      // Style changes invalidate render only, whereas Shape and Layout below also invalidate
      // layout.
      _style = value;
      this.InvalidateRender();
    }
  }
  public IGeometry Shape {
    get => _shape;
    set {
      if (_shape.IsEquivalent(value)) {
        return;
      }

      _shape = value;
      this.InvalidateLayout();
      this.InvalidateRender();
    }
  }
  public ILayout Layout {
    get => _layout;
    set {
      if (_layout.IsEquivalent(value)) {
        return;
      }

      _layout = value;
      this.InvalidateLayout();
      this.InvalidateRender();
    }
  }
  IReadOnlyArray<IChild> IHasDescendants.Descendants => this.Descendants;

  public IReadOnlyArray<IDrawing> Children => _children.ToReadOnly();
  public int ChildCount => _children.Count;
  IReadOnlyArray<IChild> IHasChildren.Children => this.Children;

  IParent IHasParent.Parent => this.Parent;

  public bool HasParent => this.Parent != null;
  public bool HasChildren => _children.Count > 0;

  /// <summary>
  /// Resolved through the parent chain; a root returns null unless a subclass overrides this.
  /// </summary>
  public virtual ICanvasContext CanvasContext => Parent?.CanvasContext;
}
