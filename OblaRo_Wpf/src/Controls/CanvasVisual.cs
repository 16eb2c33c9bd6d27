/*
 * Draws a visual and its child CanvasVisuals into one DrawingVisual, ContentRoot, which is its
 * only WPF visual child; each child is added to ContentRoot's children. Adding or removing items
 * in Children runs the attach and detach hooks, and each change invalidates the render and
 * re-renders. Invalidation clears the valid flags at once, then queues work on the dispatcher that
 * invalidates children and the cache and can render again. Rendering either draws a stored cache
 * from the CacheContext or calls RenderOverride and then draws a fresh cache. While a suspension
 * scope is open, Render draws nothing.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using OblaRo.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using System.Runtime.CompilerServices;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.Threading;
using Vector = OblaRo.Spatial.Vector;
using Transition = OblaRo.Drawing.Effects.Transition;
using TransitionEventArgs = OblaRo.Drawing.Effects.TransitionEventArgs;
using OblaRo.Windows.Controls;
using OblaRo.Windows.Extensions;
using OblaRo.Services;

namespace OblaRo.Controls
{
	/// <summary>
	/// A <see cref="Visual"/> object that has a cached visual representation
	/// and is drawn into a hierarchical <see cref="FrameworkElement"/> parent
	/// by its <see cref="VisualElement"/> owner.
	/// </summary>
	public partial class CanvasVisual : Visual, ICachingVisual,
		IHasDispatcher,
		IParent<CanvasVisual>,
		IChild<CanvasVisual>
	{
		/// <summary>
		/// While any reference from BeginRenderSuspensionScope is held, Render returns without
		/// drawing.
		/// </summary>
		readonly ReferenceCounter _renderSuspensions;

		CacheContext<CanvasVisual> _cacheContext;
		bool _isCacheable;
		CanvasVisual _parent;
		/// <summary>
		/// Holds the time of the last invalidation and is updated by InvalidateRenderInternal.
		/// </summary>
		DateTime _lastRender;

		public CanvasVisual(ICanvasContext canvasContext)
		{
			_renderSuspensions = new ReferenceCounter();
			
			DispatcherProxy = new DispatcherProxy(Dispatcher, false);
			SyncLock = new object();

			CanvasContext = canvasContext;
			ContentRoot = new DrawingVisual();

			// ContentRoot is the single visual child reported by VisualChildrenCount and
			// GetVisualChild, and child CanvasVisuals are placed in ContentRoot.Children.
			AddVisualChild(ContentRoot);
			Children = new CanvasVisualList(this);
		}

		/// <summary>
		/// Gets a value indicating whether the <see cref="CanvasVisual"/>
		/// can be rendered at the current moment.
		/// </summary>

		protected virtual bool CanRender => true;

		public CanvasVisual GetVisualAt(Extent extent, Func<CanvasVisual, bool> predicate = null)
		{
			return GetVisualAt<CanvasVisual>(extent, predicate);
		}

		/// <summary>
		/// Retreives the visual at the specified coordinates, if any exists.
		/// </summary>
		/// <param name="extent">The extent to test for visuals.</param>
		/// <param name="predicate">Test criteria of visuals to be taken into consideration.</param>
		/// <typeparam name="TVisual">The type of visual to retreive.</typeparam>
		/// <returns>The visual or <c>null</c> at the specified coordinates.</returns>
		public virtual TVisual GetVisualAt<TVisual>(Extent extent, Func<TVisual, bool> predicate = null)
			where TVisual : CanvasVisual
		{
			// The base class finds nothing and returns null for any extent.
			return default;
		}

		protected void Log(string message, LogAspect feature = LogAspect.Render,
			[CallerMemberName] string memberName = null,
			[CallerFilePath] string sourceFilePath = null,
			[CallerLineNumber] int sourceLineNumber = 0)
		{
		}

		void ICachingVisual.InvalidateRender()
		{
			// Invalidates this visual's cache only, leaving children untouched and rendering
			// nothing right away.
			InvalidateRender(false, false);
		}

		public virtual void InvalidateRender(bool invalidateChildren, bool validateNow)
		{
			InvalidateRenderInternal(
				invalidateCache: true,
				invalidateChildren,
				validateNow);
		}

		public override string ToString()
		{
			return this.ToDiagnostic(CanvasContext);
		}

		protected virtual bool HasCachedAncestor => false;

		protected bool IsTransformValid { get; private set; }

		protected IWpfMediaProvider MediaProvider => (IWpfMediaProvider)CanvasContext?.MediaProvider;
		protected bool IsCacheSettingEnabled => CanvasContext?.Settings.IsRenderCacheEnabled ?? false;
		protected object SyncLock { get; }
		protected IDispatcher DispatcherProxy { get; }

		IDispatcher IHasDispatcher.Dispatcher => DispatcherProxy;

		public DrawingVisual ContentRoot { get; }
		public bool IsAttached { get; protected set; }
		public bool IsRenderValid { get; private set; }

		public virtual Extent FullCacheBounds
		{
			get
			{
				var bounds = VisualTreeHelper.GetDescendantBounds(CaptureTarget);
				// GetDescendantBounds returns Rect.Empty when there is nothing to measure, whose
				// width and height are infinite, so that case gives a default extent.
				return double.IsInfinity(bounds.Width) || double.IsInfinity(bounds.Height) ? default : bounds.ToExtent();
			}
		}

		public virtual Visual CaptureTarget => this;
		public virtual Vector CaptureScale => new Vector(1);
		public ICanvasContext CanvasContext { get; }

		/// <summary>
		/// If specified, cache images composited from the <see cref="CacheContext{T}"/> source are automatically invalidated
		/// when this visual is invalidated.
		/// </summary>
		/// <remarks>
		/// Thread: this
		/// </remarks>
		public CacheContext<CanvasVisual> CacheContext
		{
			get => _cacheContext;
			set
			{
				// Continues only when the value changes; the replaced context stops using this
				// visual as a source.
				if (!PropertyHelper.Set(ref _cacheContext, value, out var lastCacheSource)) return;

				if (lastCacheSource != null)
				{
					lastCacheSource.RemoveSource(this);
				}

				var canvasContext = CanvasContext;
				
				if (value != null)
				{
					if (canvasContext != null)
					{
						// The new cache context takes this visual's canvas context before the
						// visual registers as its source.
						value.CanvasContext = canvasContext;
					}

					value.AddSource(this);
				}

				if (CanRender)
				{
					// Keeps the cache, invalidates the children and queues a render, so the visual
					// redraws through the new cache context.
					InvalidateRenderInternal(false, true, true);
				}
			}
		}

		public bool IsCacheable
		{
			get => _isCacheable;
			set
			{
				if (!PropertyHelper.Set(ref _isCacheable, value, out _)) return;

				// Turning caching on creates a cache context when none exists; turning it off
				// leaves the existing context in place.
				if (CacheContext == null)
				{
					CacheContext = new CacheContext<CanvasVisual>();
				}
			}
		}

		public double Opacity
		{
			get
			{
				// VerifyAccess throws when called off the thread that owns this visual.
				VerifyAccess();
				return base.VisualOpacity;
			}
			set
			{
				VerifyAccess();
				base.VisualOpacity = value;
			}
		}

		public System.Windows.Media.Effects.Effect Effect
		{
			get
			{
				VerifyAccess();
				return base.VisualEffect;
			}
			set
			{
				VerifyAccess();
				base.VisualEffect = value;
			}
		}

		/// <summary>
		/// Gets a hierarchic collection of the <see cref="CanvasVisual"/> implementations
		/// that are parented by this object.
		/// </summary>
		public CanvasVisualList Children { get; }

		public event EventHandler<CollectionChangeEventArgs> ChildCollectionChanged;

		public class CanvasVisualList : ChildList<CanvasVisual>
		{
			public CanvasVisualList(CanvasVisual owner) : base(owner)
			{
			}

			/// <summary>
			/// Runs before the change is applied: removed items get OnDetaching and added items get
			/// OnAttaching, while OnEndChanging does the visual tree work afterward.
			/// </summary>
			protected sealed override void OnBeginChanging(ICollectionBuilder<CanvasVisual> items)
			{
				base.OnBeginChanging(items);

				items.ToReadOnly(out var changes);

				foreach (var detached in changes.Removed)
				{
					detached.OnDetaching();
				}

				foreach (var attached in changes.Added)
				{
					attached.OnAttaching();
				}
			}

			protected sealed override void OnEndChanging(ICollectionChanges<CanvasVisual> items)
			{
				base.OnEndChanging(items);

				var owner = Owner;
				if (owner == null) return;

				foreach (var detached in items.Removed)
				{
					owner.Log($"Detaching child visual '{detached}'");

					if (owner.DetachVisual(detached))
					{
						detached.IsAttached = false;
						
						// Parent is cleared only when it still points at this owner, so a visual
						// already given another parent keeps that parent.
						if (detached.Parent == Owner)
						{
							detached.Parent = null;
						}

						detached.OnDetached();

						owner.Log($"Detached child visual '{detached}'");
					}
					else
					{
						owner.Log($"Unable to detach child visual. Not found: '{detached}'");
					}
				}

				foreach (var attached in items.Added)
				{
					owner.Log($"Attaching child visual '{attached}'");

					if (owner.AttachVisual(attached))
					{
						attached.IsAttached = true;
						attached.Parent = owner;
						attached.OnAttached();

						owner.Log($"Attached child visual '{attached}'");
					}
					else
					{
						owner.Log($"Child visual already attached: '{attached}'");
					}
				}

				foreach (var indexChanged in items.IndexChanged)
				{
					owner.Log($"Updating child visual z-depth '{indexChanged}'");

					// The base AttachVisual returns false for a visual ContentRoot already holds
					// and leaves it in place; an override decides how z-order is updated.
					if (owner.AttachVisual(indexChanged))
					{
						owner.Log($"Updated child z-depth: '{indexChanged}'");
					}
					else
					{
						owner.Log($"Child already at z-depth: '{indexChanged}'");
					}
				}

				owner.OnChildCollectionChanged(items.Added, items.Removed);
			}
		}

		public int ChildCount => Children.Count;
		public bool HasParent => Parent != null;
		public bool HasChildren => ChildCount > 0;

		public CanvasVisual Parent
		{
			get => _parent;
			set => PropertyHelper.Set(ref _parent, value, out _);
		}

		IParent IHasParent.Parent => Parent;
		IParent IChild.Parent { get => Parent; set => Parent = (CanvasVisual)value; }
		IReadOnlyArray<IChild> IHasChildren.Children => Children.ReadOnly;
		IReadOnlyArray<CanvasVisual> IParent<CanvasVisual>.Children => Children.ReadOnly;

		protected sealed override int VisualChildrenCount => 1;

		protected sealed override Visual GetVisualChild(int index)
		{
			// Any index but 0 throws, because ContentRoot is the only visual child.
			if (index != 0) throw new ArgumentException("index");
			return ContentRoot;
		}

		protected virtual void BindCanvasContext(ICanvasContext canvasContext)
		{
			var cacheService = CacheContext;
			if (cacheService != null)
			{
				cacheService.CanvasContext = canvasContext;
			}
		}

		protected virtual void UnbindCanvasContext(ICanvasContext canvasContext)
		{
		}

		protected virtual void SetContentVisible(bool visible)
		{
		}

		/// <summary>
		/// Renders the visual now, unless a render suspension scope is open.
		/// </summary>
		public void Render()
		{
			// A render skipped here is not recorded, so nothing redraws the visual when the scope
			// closes.
			if (_renderSuspensions.HasReference()) return;

			RenderInternal();
		}

		public IDisposable BeginRenderSuspensionScope()
		{
			return _renderSuspensions.HoldReference();
		}

		protected virtual bool AttachVisual(CanvasVisual visual)
		{
			var visuals = ContentRoot.Children;

			if (visuals.Contains(visual)) return false;

			visuals.Add(visual);
			return true;
		}

		protected virtual bool DetachVisual(CanvasVisual visual)
		{
			var visuals = ContentRoot.Children;

			if (!visuals.Contains(visual)) return false;

			visuals.Remove(visual);
			return true;
		}

		protected async Task BeginContentTransition(CanvasVisual from, CanvasVisual to, TransitionEventArgs e)
		{
			var success = true;
			
			CanvasVisualTransition transition = null;

			try
			{
				if (success)
				{
					transition = new CanvasVisualTransition(e.Transition, from, to, this);
				}

				Children.Add(to);

				// Without a transition a completed task is used, so the swap happens at once.
				var transitionTask = transition?.Begin() ?? Task.CompletedTask;
				e.AddTransitionTask(transitionTask);

				await transitionTask;
			}
			catch (Exception x) when (!e.CancellationToken.IsCancellationRequested)
			{
				OblaRo.Log.Handle(x);
			}
			finally
			{
				// The outgoing visual is removed whether the transition succeeds, fails or is
				// cancelled.
				Children.Remove(from);
			}
		}

		public virtual System.Windows.Media.ImageDrawing Capture(Extent? bounds = null, float enhancementFactor = 1)
		{
			return CacheContext?.Capture(bounds, enhancementFactor);
		}

		protected virtual DrawingContext GetCacheDrawingContext()
		{
			return ContentRoot.RenderOpen();
		}

		protected virtual bool RenderOverride()
		{
			if (!CanRender) return false;

			// RenderOpen replaces ContentRoot's previous drawing, so only the debug overlay is
			// drawn into it, and child visuals draw themselves.
			using (var context = ContentRoot.RenderOpen())
			{
				if (CanvasContext.Settings.ShowDebugOverlays)
				{
					context.DrawDebugOverlay(this);
				}
			}

			foreach (var child in Children)
			{
				child.Render();
			}

			return true;
		}

		protected virtual void OnRenderInvalidated()
		{
		}

		protected virtual void OnRendering()
		{
			SetContentVisible(true);
		}

		protected virtual void OnDrawingCache()
		{
			// Live content is hidden only while the cache is valid, since the cache image stands
			// in for it; the base SetContentVisible does nothing.
			if (CacheContext?.IsCacheValid ?? false)
			{
				SetContentVisible(false);
			}
		}

		protected virtual void OnAttaching()
		{
		}

		protected virtual void OnAttached()
		{
			BindCanvasContext(CanvasContext);

			CacheContext?.AddSource(this);
		}

		protected virtual void OnDetaching()
		{
			CacheContext?.RemoveSource(this);

			UnbindCanvasContext(CanvasContext);
		}

		protected virtual void OnDetached()
		{
		}

		protected virtual void OnChildCollectionChanged(IReadOnlyArray<CanvasVisual> added, IReadOnlyArray<CanvasVisual> removed)
		{
			InvalidateRender(
				invalidateChildren: true,
				validateNow: true);

			var args = new CollectionChangeEventArgs(CollectionChanges.Create(added, removed));
			ChildCollectionChanged?.Invoke(this, args);
		}

		void InvalidateRenderInternal(bool invalidateCache, bool invalidateChildren, bool validate)
		{
			// Drawing visuals whose item is a CalloutAnnotation are never invalidated by this
			// path.
			if (this is CanvasDrawingVisual cd)
			{
				if (cd.Item is CalloutAnnotation)
				{
					return;
				}
			}

			// The flags are cleared on the calling thread at once, so a Render that runs before
			// the queued work still redraws instead of returning early.
			IsRenderValid = false;
			IsTransformValid = false;

			var now = DateTime.Now;
			var renderInterval = now - _lastRender;

			_lastRender = now;

			Dispatcher.InvokeAsyncChecked(
				() =>
				{
					if (invalidateChildren)
					{
						foreach (var child in Children)
						{
							// Children are invalidated without rendering on their own;
							// RenderOverride renders each child when this visual renders.
							child.InvalidateRender(
								invalidateChildren: true,
								validateNow: false);
						}
					}

					if (invalidateCache)
					{
						CacheContext?.InvalidateCache(false);
					}

					OnRenderInvalidated();

					if (validate)
					{
						Render();
					}
				},
				DispatcherPriority.Normal);
		}

		void RenderInternal()
		{
			// An already valid render, a cached ancestor that draws this content, or a visual that
			// cannot render skips all work.
			if (IsRenderValid || HasCachedAncestor || !CanRender) return;

			var cacheService = CacheContext;

			using (TimedLocker.Lock(SyncLock, true, "RenderInternal"))
			{
				// TryGetCache is first asked with false; when it returns a cache, that drawing
				// replaces the content and the method returns without RenderOverride, so
				// IsRenderValid stays false.
				if (IsCacheable && cacheService != null
					&& cacheService.TryGetCache(false, out var cache))
				{
					var cacheContext = GetCacheDrawingContext();
					if (cacheContext != null)
					{
						OnDrawingCache();
						cacheContext?.DrawDrawing(cache);
						cacheContext.Close();
						return;
					}
				}

				OnRendering();

				// IsRenderValid becomes true only when RenderOverride reports a successful render.
				if (RenderOverride())
				{
					IsRenderValid = true;
				}

				// After a live render, TryGetCache is asked with true; a cache it returns is drawn
				// through a new drawing context, which in the base class replaces ContentRoot's
				// live drawing.
				if (IsCacheable && cacheService != null
					&& cacheService.TryGetCache(true, out cache))
				{
					var cacheContext = GetCacheDrawingContext();
					if (cacheContext != null)
					{
						OnDrawingCache();

						cacheContext?.DrawDrawing(cache);
						cacheContext.Close();
					}
				}
			}
		}
	}
}
