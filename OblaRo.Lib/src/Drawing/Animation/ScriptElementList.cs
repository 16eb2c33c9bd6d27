/*
 * Keeps a time-ordered list of script elements for each target container on a script canvas and
 * decides which element is active at the current playback position. ScriptElementList creates one
 * ScriptElementLayer per container on first use and hands most calls to it, while SetPosition
 * moves all layers at once. A layer loads the active element by referencing it through
 * LoadedElements and shows its content in the container. It then removes the old content after a
 * short delay, releases the old element and can prefetch the next one. Switches run in the
 * background, so ActiveElement lags the list briefly.
 */
using OblaRo.Extensions;
using OblaRo.Collections;
using OblaRo.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Drawing;
using OblaRo.Data;
using OblaRo.Threading;

namespace OblaRo.Drawing.Animation
{
    /// <summary>
    /// Container into which a layer places its active element's content.
    /// </summary>
    public class ElementContainer : DrawingContainer
    {
        public ElementContainer(ICanvasContext context) : base(context) { }
    }
    public class ScriptElementList : ObservableObject
    {
        /// <summary>
        /// Raised when the content of any layer's active element changes visibility.
        /// </summary>
        public event EventHandler ActiveElementChanged;
        /// <summary>
        /// Created by GetLayer on demand, with at most one layer per target.
        /// </summary>
        protected IndexedList<ScriptElementLayer> Layers { get; } = new IndexedList<ScriptElementLayer>();
        public ScriptElementList(ScriptCanvas owner)
        {
            Owner = owner;
        }
        public IReadOnlyArray<ScriptElement> GetAllElements(ElementContainer target)
            => GetLayer(target).Elements.ReadOnly;
        public IReadOnlyDictionary<ElementContainer, IReadOnlyArray<ScriptElement>> GetAllElements()
            => Layers.ToDictionary(l => l.Target, l => l.Elements.ReadOnly);
        public Task SetAllElements(ElementContainer target, IReadOnlyArray<ScriptElement> elements)
            => GetLayer(target).SetElements(elements);
        /// <summary>
        /// Layers are filled one after another; targets missing from the dictionary keep their
        /// current elements.
        /// </summary>
        public async Task SetAllElements(IReadOnlyDictionary<ElementContainer, IReadOnlyArray<ScriptElement>> elements)
        {
            foreach (KeyValuePair<ElementContainer, IReadOnlyArray<ScriptElement>> kvp in elements)
            {
                await GetLayer(kvp.Key).SetElements(kvp.Value);
            }
        }
        /// <summary>
        /// Returns true when any layer's due element differs from its active element before the
        /// move. For example, with elements at 0 s and 5 s, the 0 s one active and a move to 6 s,
        /// the result is true. The due element is computed from layer.Position after assignment, so
        /// a move the setter ignores is judged at the old position.
        /// </summary>
        public bool SetPosition(TimeSpan position)
        {
            bool returnValue = false;
            using (TimedLocker.Lock(SyncLock, true))
            {
                foreach (ScriptElementLayer layer in Layers)
                {
                    ScriptElement oldElement = layer.ActiveElement;
                    layer.Position = position;
                    ScriptElement dueElement = layer.Elements.LastOrDefault(e => e.Begin <= layer.Position);
                    if (oldElement != dueElement) returnValue = true;
                }
            }
            return returnValue;
        }
        /// <summary>
        /// Each layer is unsubscribed before it is cleared, so its visibility changes are no longer
        /// forwarded; all layers are then dropped and later calls create new ones.
        /// </summary>
        public async Task Clear()
        {
            using (TimedLocker.Lock(SyncLock, true))
            {
                foreach (ScriptElementLayer layer in Layers)
                {
                    layer.ActiveElementVisibleChagned -= I_ActiveElementVisibleChagned;
                    await layer.Clear();
                }
                Layers.Clear();
            }
        }
        public Task Add(ElementContainer target, ScriptElement element)
            => GetLayer(target).Add(element);
        public Task Remove(ElementContainer target, ScriptElement element, bool doNotRemoveIfActive = false)
            => GetLayer(target).Remove(element, doNotRemoveIfActive);
        public Task Remove(ElementContainer target, IReadOnlyArray<ScriptElement> elements, bool doNotRemoveIfActive = false)
            => GetLayer(target).Remove(elements, doNotRemoveIfActive);
        public Task Remove(ElementContainer target, Func<ScriptElement, bool> predicate, bool doNotRemoveIfActive = false)
            => GetLayer(target).Remove(predicate, doNotRemoveIfActive);
        public Task<CanvasChange> ReplaceActive(ElementContainer target, Func<TimeSpan, ScriptElement> factory)
            => GetLayer(target).ReplaceActive(factory);
        public void SetActiveContentVisible(ElementContainer target, bool visible)
            => GetLayer(target).SetActiveContentVisible(visible);
        public ScriptElement GetActiveElement(ElementContainer target)
            => GetLayer(target).ActiveElement;
        public bool IsActiveContentVisible(ElementContainer target) 
            => GetLayer(target).IsActiveContentVisible;
        /// <summary>
        /// Double-checked lookup: a lock-free scan of the read-only snapshot comes first, then a
        /// second scan under the lock before creating, so two callers for the same target end up
        /// with one layer. Any target passed in gets a layer, even for read calls such as
        /// GetActiveElement.
        /// </summary>
        private ScriptElementLayer GetLayer(ElementContainer target)
        {
            ScriptElementLayer returnValue = Layers.ReadOnly.FirstOrDefault(l => l.Target == target);
            if (returnValue is null)
            {
                using (TimedLocker.Lock(SyncLock, true))
                {
                    returnValue = Layers.FirstOrDefault(l => l.Target == target);
                    if (returnValue is null)
                    {
                        returnValue = new ScriptElementLayer(target, this);
                        returnValue.ActiveElementVisibleChagned += I_ActiveElementVisibleChagned;
                        Layers.Add(returnValue);
                    }
                }
            }
            return returnValue;
        }
        public ScriptCanvas Owner { get; }

        private void I_ActiveElementVisibleChagned(object sender, EventArgs e) => Notifier.RaiseEvent(ActiveElementChanged);
    }
    public class ScriptElementLayer : ObservableObject
    {
        /// <summary>
        /// Elements in here are kept referenced: the active one and, with prefetch on, the next
        /// one.
        /// </summary>
        protected AsyncReferenceHoldingList<ScriptElement> LoadedElements { get; } = new AsyncReferenceHoldingList<ScriptElement>();
        /// <summary>
        /// Kept sorted by Compare, so index order is Begin order.
        /// </summary>
        public IndexedList<ScriptElement> Elements { get; } = new IndexedList<ScriptElement>();
        /// <summary>
        /// Last applied playback position; UpdateActive picks the active element from it.
        /// </summary>
        private TimeSpan _position = TimeSpan.Zero;
        public event EventHandler ActiveElementVisibleChagned;

        public ScriptElementLayer(ElementContainer target, ScriptElementList owner)
        {
            Owner = owner;
            Target = target;
            Elements.Sorter = Compare;
        }

        /// <summary>
        /// Showing the content also shows the target container, while hiding leaves the container
        /// as it is; returns false when there is no active content.
        /// </summary>
        public bool SetActiveContentVisible(bool visible)
        {
            CanvasDrawing content = ActiveElement?.Content;
            if (content is null) return false;
            if (visible) Target.IsVisible = true;
            content.IsVisible = visible;
            return true;
        }
        /// <summary>
        /// ActiveElement is cleared directly, so the following UpdateActive compares null with null
        /// and starts no switch; the load references are released after the lock is left.
        /// </summary>
        public async Task Clear()
        {
            using (TimedLocker.Lock(SyncLock, true))
            {
                Elements.Clear();
                ActiveElement = null;
                UpdateActive();
            }
            await LoadedElements.Clear();
        }
        public Task Add(ScriptElement element)
        {
            using (TimedLocker.Lock(SyncLock, true))
            {
                Elements.Add(element);
                UpdateActive();
            }
            return Task.CompletedTask;
        }
        /// <summary>
        /// Replaces the whole list; the sorter orders the new items, and the active element is
        /// recomputed for the current position.
        /// </summary>
        public Task SetElements(IReadOnlyArray<ScriptElement> elements)
        {
            using (TimedLocker.Lock(SyncLock, true))
            {
                Elements.Clear();
                Elements.AddRange(elements);
                UpdateActive();
            }
            return Task.CompletedTask;
        }
        public Task Remove(ScriptElement element, bool doNotRemoveIfActive = false) 
            => Remove(element.AsReadOnlyArrayOfWhereNotNull(), doNotRemoveIfActive);
        /// <summary>
        /// Removal from Elements happens under the lock, and the load references are released
        /// afterwards, one at a time. If nothing is left to remove, the method returns without
        /// recomputing the active element, for example when the only match is the active element
        /// and doNotRemoveIfActive is set.
        /// </summary>
        public async Task Remove(Func<ScriptElement, bool> predicate, bool doNotRemoveIfActive = false)
        {
            Guard.IsNotNull(predicate);
            IReadOnlyArray<ScriptElement> removedElements = ReadOnlyArray<ScriptElement>.Empty;
            using (TimedLocker.Lock(SyncLock, true))
            {
                removedElements = Elements.Where(predicate).ToReadOnly();
                if (doNotRemoveIfActive && removedElements.Contains(ActiveElement))
                {
                    removedElements = removedElements.Where(e => e != ActiveElement).ToReadOnly();
                }
                if (removedElements.Count == 0) return;
                Elements.RemoveEach(removedElements);
                UpdateActive();
            }
            foreach(ScriptElement element in removedElements)
            {
                await LoadedElements.Remove(element);
            }
        }
        public async Task Remove(IReadOnlyArray<ScriptElement> elements, bool doNotRemoveIfActive = false)
        {
            Guard.IsNotNull(elements);
            using (TimedLocker.Lock(SyncLock, true))
            {
                if (doNotRemoveIfActive && elements.Contains(ActiveElement))
                {
                    elements = elements.Where(e => e != ActiveElement).ToReadOnly();
                }
                if (elements.Count == 0) return;
                Elements.RemoveEach(elements);
                UpdateActive();
            }
            foreach (ScriptElement element in elements)
            {
                await LoadedElements.Remove(element);
            }
        }
        public async Task RemoveActive()
        {
            ScriptElement active = ActiveElement;
            if (active != null)
            {
                await Remove(active);
            }
        }
        /// <summary>
        /// Canvas text visibility and the three layouts are captured before the swap, so
        /// CanvasChange.Create receives the earlier state along with the added and removed
        /// elements.
        /// </summary>
        public async Task<CanvasChange> ReplaceActive(Func<TimeSpan, ScriptElement> factory)
        {
            ScriptElement removed = null;
            ScriptCanvas canvas = Owner.Owner;
            bool wasTextVisible = canvas.TextElementContainer.IsVisible;
            IDataObject wasMediaLayout = canvas.MediaLayout.ToDataObject();
            IDataObject wasTextLayout = canvas.TextLayout.ToDataObject();
            IDataObject wasVideoLayout = canvas.VideoLayout.ToDataObject();
            ScriptElement added;
            using (TimedLocker.Lock(SyncLock, true))
            {
                ScriptElement oldElement = ActiveElement;
                // The factory gets the old element's Begin, or zero when none is active, so the
                // replacement can take the same place in time; an active element at 12 s yields 12
                // s.
                TimeSpan at = oldElement?.Begin ?? TimeSpan.Zero;
                added = factory(at);
                // A null from the factory leaves the list untouched; the old element is removed
                // only when a replacement exists.
                if (added != null)
                {
                    if (oldElement != null)
                    {
                        Elements.Remove(oldElement);
                        removed = oldElement;
                     }
                    Elements.Add(added);
                }
                UpdateActive();
            }
            if (removed != null) await LoadedElements.Remove(removed);
            return CanvasChange.Create(canvas, added, removed, wasTextVisible, wasMediaLayout, wasVideoLayout, wasTextLayout);
        }
        /// <summary>
        /// Returns the element after the active one in Begin order, or null when there is no active
        /// element, when it is last, or when it is no longer in the list.
        /// </summary>
        public ScriptElement GetNextElement()
        {
            using (TimedLocker.Lock(SyncLock, true))
            {
                // Find index of active element.
                ScriptElement oldElement = ActiveElement;
                if (oldElement != null)
                {
                    int index = Elements.IndexOf(oldElement);
                    // This may have been removed already.
                    if (index >= 0 && index < Elements.Count - 1)
                    {
                        return Elements[index + 1];
                    }
                }
            }
            return null;
        }
        public ScriptElement ActiveElement { get; private set; }
        public ElementContainer Target { get; }
        public ScriptElementList Owner { get; }
        /// <summary>
        /// Returns whether a switch was started; the switch runs in the background, so
        /// ActiveElement still holds the old value when this returns.
        /// </summary>
        private bool UpdateActive()
        {
            TimeSpan position = Position;
            IndexedList<ScriptElement> elements = Elements;
            int activeIndex = FindActive(position);
            ScriptElement oldActive = ActiveElement, newActive = (activeIndex >= 0 && activeIndex < elements.Count) ? elements[activeIndex] : null;
            if (oldActive != newActive)
            {
                SetActiveElement(newActive).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
                return true;
            }
            return false;
        }
        private async Task SetActiveElement(ScriptElement active)
        {
            ScriptElement previous = ActiveElement;
            if (active == previous) return;
            // Loading through LoadedElements is awaited before the lock is taken, so a slow load
            // does not hold the layer's lock.
            bool useActive = active != null && await LoadedElements.Add(active);
            bool throwAway = false;
            using (TimedLocker.Lock(SyncLock, true))
            {
                if (previous != ActiveElement)
                {
                    throwAway = true;
                }
                else
                {
                    ActiveElement = active;
                }
            }
            // The active element changed concurrently, so release the one we loaded.
            if (throwAway)
            {
                if (active != null)
                    await LoadedElements.Remove(active);
                return;
            }
            CanvasDrawing activeContent = active?.Content;
            CanvasDrawing previousContent = previous?.Content;
            if (activeContent != previousContent)
            {
                if (previousContent != null)
                {
                    // The old content is flagged as removing at once but stays in the container
                    // until the delayed removal below.
                    previousContent.IsRemoving = true;
                }
                if (activeContent != null)
                {
                    Target.Children.Add(activeContent);
                    // The visibility handler moves with the active content, so only the current
                    // content raises ActiveElementVisibleChagned.
                    activeContent.VisibleChanged += ActiveContent_VisibleChanged;
                }
                if (previousContent != null)
                {
                    Guard.ReferencesAreNotEqual(activeContent, previousContent, "activeContent", "previousContent");
                    previousContent.VisibleChanged -= ActiveContent_VisibleChanged;
                    // We wait for 0.1 secs to remove, as some elements may still be in video processes.
                    // They should be out by now...
                    Task.Run(async () =>
                    {
                        await Task.Delay(100);
                        // Only remove if the actual active content is not as we intended,
                        // otherwise, it may have been cleaned up right away.
                        if (previousContent != ActiveElement?.Content)
                        {
                            try
                            {
                                Target.Children.Remove(previousContent);
                            }
                            catch (InvalidOperationException e)
                            {
                                Log.DebugOut($"Error removing element: " + e);
                            }
                        }
                    }).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
                }
            }
            // The previous element's load reference is released only after its content has been
            // swapped out.
            if (previous != null)
            {
                await LoadedElements.Remove(previous);
            }
            if (Owner.Owner.DesignationSettings.PrefetchDesignationMedia)
            {
                Task.Run(async () =>
                {
                    // Waiting PrefetchDelay first means quick successive switches do not each load
                    // their next element.
                    await Task.Delay(Owner.Owner.DesignationSettings.PrefetchDelay);
                    if (active != ActiveElement) // Make sure we haven't changed already...
                    {
                        return;
                    }
                    ScriptElement nextElement = GetNextElement();
                    if (nextElement != null)
                    {
                        await LoadedElements.Add(nextElement);
                    }
                }).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            }
        }
        /// <summary>
        /// Scans from the end. With Begins at 0 s, 5 s and 10 s, a time of 7 s gives index 1 and a
        /// time of -1 s gives -1, meaning no active element. With equal Begins, the later element
        /// in sort order wins.
        /// </summary>
        private int FindActive(TimeSpan time)
        {
            // We essentially want the last element with an begin time lower than the time.
            IndexedList<ScriptElement> elements = Elements;
            for (int i = elements.Count - 1; i >= 0; i--)
            {
                if (elements[i].Begin <= time)
                {
                    return i;
                }
            }
            return -1;
        }
        private void ActiveContent_VisibleChanged(object sender, EventArgs e) => Notifier.RaiseEvent(ActiveElementVisibleChagned);
        /// <summary>
        /// Orders by Begin and then by content Id; at the same Begin, elements without content (Id
        /// null) come before those with content.
        /// </summary>
        private static int Compare(ScriptElement x, ScriptElement y)
        {
            int returnValue = TimeSpan.Compare(x.Begin, y.Begin);
            if (returnValue != 0) return returnValue;
            return Comparer<int?>.Default.Compare(x.Content?.Id, y.Content?.Id);
        }
        public TimeSpan Position 
        { 
            get => _position;
            set 
            {
                // Small backward moves are ignored: going from 1000 ms to 950 ms gives -50 and
                // changes nothing. Going from 1000 ms to 1100 ms or to 900 ms is applied and
                // recomputes the active element.
                if (((int)(value.TotalMilliseconds - _position.TotalMilliseconds)).IsBetween(-80, 0)) return;
                _position = value;
                UpdateActive();
            } 
        }
        /// <summary>
        /// True only when the canvas, the target container and the active content are all visible;
        /// false when no content is active.
        /// </summary>
        public bool IsActiveContentVisible
            => Owner.Owner.IsVisible && Target.IsVisible && (ActiveElement?.Content?.IsVisible ?? false);
    }
}
