using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Windows.DockManager;
using Infragistics.Windows.DockManager.Events;
using MvvmCross.Base;
using MvvmCross.IoC;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.Presenters;
using MvvmCross.Presenters.Attributes;
using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.ViewModels;
using OblaRo.Views;
using OblaRo.Windows.Extensions;
using OblaRo.Windows.Views.Presentation;
using IWindowsNavigationService = OblaRo.Windows.Services.Navigation.IWindowsNavigationService;

namespace OblaRo.Windows.Services
{
    /// <summary>Custom view presenter to load and present IView instances.</summary>
    public class ViewPresenter : MvvmCross.Platforms.Wpf.Presenters.MvxWpfViewPresenter
    {
        public ViewPresenter(ContentControl contentControl)
            : base(contentControl)
        {
        }

        public XamDockManager DockManager { get; set; }


        /// <summary>Gets an array of types that are part of the application ViewModel layer.</summary>
        /// <remarks>The view presenter uses a naming convention to identify application View types.
        /// This array is used for type reference and tests that enforce naming through code.</remarks>
        public static IReadOnlyArray<Type> Types { get; } =
            new Assembly[] {typeof(Setup).Assembly, typeof(App<>).Assembly}
                .SelectMany(a => a.ExportedTypes).Where(t => t.FullName.Contains(".ViewModels.")).ToReadOnly();

        public override void RegisterAttributeTypes()
        {
            this.AttributeTypesToActionsDictionary.Register<MvxWindowPresentationAttribute>(
                (viewType, attribute, request) =>
                {
                    var element = GetView(viewType, request);
                    return ShowWindow(element, attribute, request);
                },
                (viewModel, attribute) => { return CloseWindow(viewModel); });

            this.AttributeTypesToActionsDictionary.Register<MvxContentPresentationAttribute>(
                (viewType, attribute, request) =>
                {
                    var element = GetView(viewType, request);
                    return ShowContentView(element, attribute, request);
                },
                (viewModel, attribute) => { return CloseContentView(viewModel); });

            this.AttributeTypesToActionsDictionary.Register<DockablePresentationAttribute>(
                (viewType, attribute, request) =>
                {
                    var element = GetView(viewType, request);
                    return ShowDockableView(element, attribute, request);
                },
                (viewModel, attribute) => CloseDockableView((IDockableViewModel) viewModel));
        }


        public override MvxBasePresentationAttribute CreatePresentationAttribute(Type viewModelType, Type viewType)
        {
            if (IsDockableView(viewType))
                return new DockablePresentationAttribute();

            return base.CreatePresentationAttribute(viewModelType, viewType);
        }

        private static bool IsDockableView(Type viewType)
        {
            for (var t = viewType?.BaseType; t != null; t = t.BaseType)
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Windows.Views.DockableViewBase<>))
                    return true;
            }

            return false;
        }

        public override async Task<bool> Close(IMvxViewModel toClose)
        {
            bool result;

            // check the active dockable views first
            if (toClose is IDockableViewModel dockableViewModel
                && FrameworkElementsDictionary.Any(i =>
                    ((i.Key as ContentPane)?.Content as IMvxWpfView)?.ViewModel == toClose))
            {
                result = await CloseDockableView(dockableViewModel);
                // CloseDockableView always reports false, so the base close also runs for dockable
                // view models.
                if (result)
                    return true;
            }

            result = await base.Close(toClose);
            return result;
        }

        protected Task<bool> ShowDockableView(FrameworkElement element, DockablePresentationAttribute attribute,
            MvxViewModelRequest request)
        {
            var pane = GetContentPane(element, request);
            Guard.IsNotNull(pane, nameof(pane));

            // add the pane to the dock manager
            if (pane.FindVisualAncestor<Window>() == null)
                AddContentPane(pane, attribute.Position, attribute.InsertAtBeginning);

            // ensure the active tab is selected (bring into view when added but inactive)
            var activeTab = pane.FindVisualAncestor<ContentPane>();
            (activeTab?.Parent as TabGroupPane)?.With(p => p.SelectedItem = activeTab);

            // resize the new pane to ensure it has non-zero space after load
            EnsurePaneDimensions(pane);

            return Task.FromResult(true);
        }


        protected override async Task<bool> ShowWindow(FrameworkElement element,
            MvxWindowPresentationAttribute attribute, MvxViewModelRequest request)
        {
            // check if the main xam dock manager is being shown/activated
            var mainWindow = WindowsHelper.FindMainWindow();
            // Subscribing to the dock manager when the main window is shown lets panes restored
            // from a saved layout be registered too. Every other dockable operation depends on
            // DockManager being set here.
            if (element == mainWindow
                && mainWindow.TryFindVisualChild(out XamDockManager dockManager))
            {
                dockManager.InitializePaneContent += HandleDockManagerInitializePaneContent;
                DockManager = dockManager;
            }

            // assign new window instances to the owning window
            if (mainWindow != null
                && element != mainWindow
                && element is Window window
                && !window.IsVisible
                && element is not PresentationDisplayView)
            {
                try
                {
                    var owner = mainWindow;
                    var navigationService = MvvmCross.Mvx.IoCProvider.Resolve<Windows.Services.Navigation.IWindowsNavigationService>();
                    // A visible dialog that last had focus becomes the owner in place of the main
                    // window, so the new window stays above that dialog.
                    if (navigationService.TryGetLastFocused(out IDialogViewModel dialog))
                    {
                        if (dialog.PlatformView is Window ownerWindow && ownerWindow.IsVisible)
                            owner = ownerWindow;
                    }

                    window.Owner = owner;
                }
                catch (InvalidOperationException ex)
                {
                    Log.Warning("Error assigning window owner: " + ex.Message, LogAspect.ViewModel, ex.ToString());
                }
            }

            return await base.ShowWindow(element, attribute, request);
        }

        protected override Task<bool> ShowContentView(FrameworkElement element,
            MvxContentPresentationAttribute attribute,
            MvxViewModelRequest request)
        {
            return base.ShowContentView(element, attribute, request);
        }

        /// <summary>Closes a view for a given view model.</summary>
        protected Task<bool> CloseDockableView(IDockableViewModel toClose)
        {
            var kvp = FrameworkElementsDictionary.FirstOrDefault(i =>
                ((i.Key as ContentPane)?.Content as IMvxWpfView)?.ViewModel == (object) toClose);

            var contentPane = kvp.Key as ContentPane;
            // Closing through the pane command raises the pane's Closed event, which does the
            // cleanup in HandlePaneClosed. With no matching pane nothing happens.
            contentPane?.ExecuteCommand(ContentPaneCommands.Close);

            return Task.FromResult(false);
        }

        /// <summary>Gets the existing or creates a new view from the given request.</summary>
        private FrameworkElement GetView(Type viewType, MvxViewModelRequest request)
        {
            if (request is MvxViewModelInstanceRequest instanceRequest
                && instanceRequest.ViewModelInstance is IViewModel viewModel)
            {
                var viewModelType = ((object) viewModel).GetType();
                // Only singleton view models reuse a pane already showing a view of this type.
                // Other requests always get a new view.
                if (ServiceRegistration.TryGetRegistration(viewModelType, out var registration)
                    && registration.InstanceScope == ServiceInstanceScope.Singleton
                    && TryFindContentPane(viewType, out var existing))
                {
                    return existing;
                }
            }

            // otherwise use the WPF view loader
            return WpfViewLoader.CreateView(request);
        }

        private bool TryFindContentPane(Type contentType, out ContentPane found)
        {
            if (contentType == null)
            {
                found = null;
                return false;
            }

            // Matches by assignability, so a pane whose content is a subtype of the requested view
            // type also counts.
            found = FindContentPane(cp => cp.Content?.GetType() is Type t
                                          && contentType.IsAssignableFrom(t));
            return found != null;
        }

        private bool TryFindContentPane(FrameworkElement content, out ContentPane found)
        {
            if (content == null)
            {
                found = null;
                return false;
            }

            found = FindContentPane(cp => cp == content
                                          || cp.Content == content);
            return found != null;
        }

        /// <summary>
        /// Depth-first search through tab groups and split panes, starting at the dock manager's
        /// top-level panes. Returns null when DockManager is not set yet.
        /// </summary>
        private ContentPane FindContentPane(Func<ContentPane, bool> predicate, IEnumerable panes = null)
        {
            if (panes == null)
            {
                panes = DockManager?.Panes;
                if (panes == null)
                    return null;
            }

            foreach (object pane in panes)
            {
                switch (pane)
                {
                    case ContentPane cp when predicate(cp):
                        return cp;

                    // recursion
                    case TabGroupPane tgp when FindContentPane(predicate, tgp.Items) is ContentPane cp:
                        return cp;
                    case SplitPane sp when FindContentPane(predicate, sp.Panes) is ContentPane cp:
                        return cp;
                }
            }

            return null;
        }

        /// <summary>Adds the pane to the correct location within the dock manager.</summary>
        private void AddContentPane(ContentPane pane, DockPosition position, bool insertAtBeginning = false)
        {
            // The begin index and count describe where the position's group sits inside the
            // returned list. Insertion uses begin for insertAtBeginning and begin + count
            // otherwise.
            var panes = GetPaneGroup(position, out var groupBeginIndex, out var groupPaneCount);

            // handle nested pane insertions (such as center which can have
            // nested left/right panes)
            if (position.IsNested())
            {
                // An existing nested group is reused only when it is exactly one split pane that
                // is still empty. In every other case a fresh split pane is inserted to hold this
                // pane.
                var split = groupPaneCount == 1 ? panes[groupBeginIndex] as SplitPane : null;
                bool newSplitPaneNeeded = split?.Panes.Count == 0;

                if (!newSplitPaneNeeded)
                {
                    // insert a new split pane to contain the nested panes
                    int splitIndex = insertAtBeginning ? groupBeginIndex : groupBeginIndex + groupPaneCount;
                    split = CreateSplitPane(position, groupPaneCount == 0);
                    panes.Insert(splitIndex, split);
                }

                // change the container to the split pane to contain the nested pane
                groupBeginIndex = 0;
                groupPaneCount = 0;
                panes = split.Panes;
            }

            // create a new tab group pane for each view
            var paneGroup = new TabGroupPane
            {
                Name = $"TGP_{Guid.NewGuid():N}",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch
            };

            paneGroup.Items.Add(pane);
            int index = insertAtBeginning ? groupBeginIndex : groupBeginIndex + groupPaneCount;
            panes.Insert(index, paneGroup);
        }

        /// <summary>Ensures pane location splitter start at correct position and Width/Height are configured.</summary>
        private void EnsurePaneDimensions(ContentPane pane)
        {
            var split = pane.FindVisualAncestor<SplitPane>();
            var tabs = pane.FindVisualAncestor<TabGroupPane>();
            var content = pane.Content?.GetType();

            // find settings from view layout for default docking
            if (tabs == null || split == null || content == null)
                return;

            var attributes = content.GetCustomAttributes(true).OfType<DockablePresentationAttribute>();
            var location = XamDockManager.GetPaneLocation(split);

            // DefaultIfEmpty makes the minimum 0 when the view has no attribute. The > 1 checks
            // below then leave the minimum sizes untouched.
            float minHeight = attributes.Select(a => a.MinPaneHeight).DefaultIfEmpty().Min();
            float minWidth = attributes.Select(a => a.MinPaneWidth).DefaultIfEmpty().Min();

            if (minHeight > 1f)
            {
                split.MinHeight = minHeight;
                tabs.MinHeight = minHeight;
            }

            if (minWidth > 1f)
            {
                split.MinWidth = minWidth;
                tabs.MinWidth = minWidth;
            }

            // Only the size across the dock edge is set: height for top or bottom, width for left
            // or right. Other locations keep their sizes.
            if (location.EqualsAny(PaneLocation.DockedTop, PaneLocation.DockedBottom))
            {
                // for panes at [ Top | Bottom ], set the height
                float desiredHeight = attributes.Select(a => a.DesiredPaneHeight).DefaultIfEmpty().Max();
                double heightValue = split.Height;

                // set/clear the height value (disabling auto-sizing)
                if (desiredHeight > 0 && double.IsNaN(heightValue))
                    heightValue = desiredHeight;
                else if (float.IsNaN(desiredHeight) && !double.IsNaN(heightValue))
                    heightValue = double.NaN;

                split.Height = heightValue;
            }
            else if (location.EqualsAny(PaneLocation.DockedLeft, PaneLocation.DockedRight))
            {
                // for panes at [ Left | Right ], set the width
                float desiredWidth = attributes.Select(a => a.DesiredPaneWidth).DefaultIfEmpty().Max();

                double widthValue = split.Width;

                // set/clear the width value (disabling auto-sizing)
                if (desiredWidth > 0 && double.IsNaN(widthValue))
                    widthValue = desiredWidth;
                else if (float.IsNaN(desiredWidth) && !double.IsNaN(widthValue))
                    widthValue = double.NaN;

                split.Width = widthValue;
            }
        }

        /// <summary>
        /// Gets the content pane the view's involved with.
        /// The View itself if a ContentPane or a new <see cref="ContentPane" />.
        /// </summary>
        private ContentPane GetContentPane(FrameworkElement element, MvxViewModelRequest request = null)
        {
            // The view may already be a pane, be hosted in one, or be found in the dock manager. A
            // new pane is created only when none of these apply.
            var found = element as ContentPane ?? element?.Parent as ContentPane;
            if (found == null && !TryFindContentPane(element, out found))
            {
                // create a content pane to host the view with persistence information
                found = new ContentPane
                {
                    Name = $"CP_{Guid.NewGuid():N}",
                    Content = element
                };

                if (found.SerializationId.IsNullOrEmpty() && request != null)
                {
                    var typeName = request.ViewModelType.FullName;
                    Guard.IsNotNull(typeName, nameof(typeName));

                    // shorten the serialization strings to reduce the layout size
                    var parts = typeName.Split('.')
                        .Where(s => s != "OblaRo" && s != "Windows" && s != "ViewModels");
                    found.SerializationId = parts.Join(".");
                }
            }

            Guard.IsNotNull(found, "pane");

            // Handlers are attached once per pane. HandlePaneClosed detaches them and removes the
            // entry, so a reused pane is not subscribed twice.
            if (!FrameworkElementsDictionary.ContainsKey(found))
            {
                found.Loaded += HandlePaneLoaded;
                found.Closed += HandlePaneClosed;
                FrameworkElementsDictionary.Add(found, new Stack<FrameworkElement>());
            }

            // Closing removes the pane from the layout instead of hiding it, which raises Closed
            // and ends its tracking.
            found.CloseAction = PaneCloseAction.RemovePane;
            found.HorizontalAlignment = HorizontalAlignment.Stretch;
            found.VerticalAlignment = VerticalAlignment.Stretch;
            found.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            found.VerticalContentAlignment = VerticalAlignment.Stretch;

            return found;
        }

        /// <summary>
        /// Gets the staging pane list for a specification containing the
        /// total pane count for the target grouping (not accounting for
        /// any nested split panes).
        /// </summary>
        private IList GetPaneGroup(DockPosition position, out int groupBeginIndex, out int groupPaneCount)
        {
            return GetPaneGroup(
                position.ToString(), DockManager.Panes, position.IsNested(), out groupBeginIndex, out groupPaneCount);
        }

        /// <summary>
        /// Resolves the target pane list plus the slot for a position. A position not yet in the
        /// layout is created relative to the others: bottom first at index 0, then left after
        /// bottom, right after left, top after right, center after top, and a floating one last.
        /// Each docked case asks for its predecessor, so a first request for DockedCenter recurses
        /// through top, right and left before inserting. The out values are a begin index and
        /// count inside the returned list, and a count of zero means "insert at groupBeginIndex".
        /// </summary>
        private IList GetPaneGroup(
            string positionName, IList panes, bool isNested, out int groupBeginIndex, out int groupPaneCount)
        {
            // check if the position already exists in panes
            if (ContentPaneExtensions.TryFindFirstPane(panes, positionName, out groupBeginIndex, out groupPaneCount))
            {
                // A nested position is stored as a single SplitPane container, so the grouping
                // switches to its children. Example: center found at index 3 with 1 entry becomes
                // its inner list, begin 0 and count equal to that list's size.
                if (isNested)
                {
                    // switch to the nested split pane and calculate the new grouping
                    panes = ((SplitPane) (panes[groupBeginIndex])).Panes;
                    groupBeginIndex = 0;
                    groupPaneCount = panes.Count;
                }

                return panes;
            }

            switch (positionName)
            {
                // create the bottom container
                case nameof(DockPosition.DockedBottom):
                    {
                        var split = CreateSplitPane(DockPosition.DockedBottom, true);
                        panes.Insert(0, split);

                        groupBeginIndex = 0;
                        groupPaneCount = 0;

                        return split.Panes;
                    }

                // determine the left index (after the bottom container)
                case nameof(DockPosition.DockedLeft):
                    {
                        if (!ContentPaneExtensions.TryFindFirstPane(panes, nameof(DockPosition.DockedBottom),
                            out groupBeginIndex, out groupPaneCount))
                        {
                            groupBeginIndex = 0;
                            groupPaneCount = 0;
                        }

                        groupBeginIndex += groupPaneCount;
                        groupPaneCount = 0;

                        return panes;
                    }

                // determine the right index (after the left group)
                case nameof(DockPosition.DockedRight):
                    {
                        // Only the out values are used here, which gives the end of the left group
                        // within the same top-level list. Example: bottom at 0 with count 1 and
                        // left count 2 give left begin 1, so right begins at 1 + 2 = 3.
                        GetPaneGroup(DockPosition.DockedLeft, out groupBeginIndex, out groupPaneCount);

                        groupBeginIndex += groupPaneCount;
                        groupPaneCount = 0;

                        return panes;
                    }

                // determine the top index (after the right group)
                case nameof(DockPosition.DockedTop):
                    {
                        GetPaneGroup(DockPosition.DockedRight, out groupBeginIndex, out groupPaneCount);

                        groupBeginIndex += groupPaneCount;
                        groupPaneCount = 0;

                        return panes;
                    }

                case nameof(DockPosition.DockedCenter):
                    {
                        // find parent grouping
                        GetPaneGroup(DockPosition.DockedTop, out groupBeginIndex, out groupPaneCount);

                        // add the center split pane after the top group
                        var center = CreateSplitPane(InitialPaneLocation.DockedTop,
                            Orientation.Vertical, nameof(DockPosition.DockedCenter), true);
                        int index = groupBeginIndex + groupPaneCount;
                        panes.Insert(index, center);

                        groupBeginIndex = 0;
                        groupPaneCount = 0;

                        return center.Panes;
                    }

                // create a container for left or right within center
                case nameof(DockPosition.DockedCenterLeft):
                case nameof(DockPosition.DockedCenterRight):
                    {
                        // Center is resolved, and created if absent, before its left or right
                        // container is searched, so these positions always live inside the center
                        // split.
                        var subPanes = GetPaneGroup(
                            nameof(DockPosition.DockedCenter), panes, true,
                            out int centerBeginIndex, out int centerPaneCount);

                        // search for an existing left/right container for nested panes
                        if (ContentPaneExtensions.TryFindFirstPane(subPanes, positionName, out groupBeginIndex,
                            out centerPaneCount))
                        {
                            // return the pane group within that container for insertion
                            var split = (SplitPane) subPanes[groupBeginIndex];
                            panes = split.Panes;

                            groupBeginIndex = 0;
                            groupPaneCount = panes.Count;
                            return panes;
                        }

                        // otherwise if not found, create the container
                        var newSplit = CreateSplitPane(InitialPaneLocation.DockedTop,
                            Orientation.Horizontal, positionName, true);
                        // The left container always goes before every other center child and the
                        // right one after them, so left and right stay on their own sides whatever
                        // order they are created in.
                        int newSplitIndex = positionName == nameof(DockPosition.DockedCenterLeft) ? 0 : subPanes.Count;
                        subPanes.Insert(newSplitIndex, newSplit);

                        groupBeginIndex = 0;
                        groupPaneCount = 0;

                        return newSplit.Panes;
                    }

                // create a floating container after all others (floating panes take no part in
                // the docked order)
                case nameof(DockPosition.FloatingOnly):
                case nameof(DockPosition.DockableFloating):
                    {
                        var floating = CreateSplitPane(
                            positionName == nameof(DockPosition.FloatingOnly)
                                ? InitialPaneLocation.FloatingOnly
                                : InitialPaneLocation.DockableFloating,
                            Orientation.Horizontal, positionName, true);
                        panes.Add(floating);

                        groupBeginIndex = 0;
                        groupPaneCount = 0;

                        return floating.Panes;
                    }
            }

            // Only reached for a position name with no case above.
            Guard.ThrowUnexpected();
            return null;
        }

        /// <summary>Creates a new split pane for a given location and orientation.</summary>
        private SplitPane CreateSplitPane(DockPosition position, bool isFirstInGroup)
        {
            InitialPaneLocation? initialLocation = null;
            var orientation = Orientation.Horizontal;

            if (TryGetInitialPaneLocation(position, out var location))
                initialLocation = location;

            // Top and bottom containers stack their children vertically. Every other position lays
            // them out horizontally.
            if (position is DockPosition.DockedTop or DockPosition.DockedBottom)
                orientation = Orientation.Vertical;

            return CreateSplitPane(initialLocation, orientation, position.ToString(), isFirstInGroup);
        }

        /// <summary>Creates a split pane for a given location and orientation.</summary>
        private SplitPane CreateSplitPane(
            InitialPaneLocation? location, Orientation splitterOrientation, string dockPositionName, bool isFirstInGroup)
        {
            // approach where the name has the location at the start (by spec) but unique suffix at the end
            string prefix = isFirstInGroup ? "1" : Guid.NewGuid().ToString("N");
            var split = new SplitPane()
            {
                Name = $"{dockPositionName}_{prefix}",
                SplitterOrientation = splitterOrientation,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };

            if (location != null)
                XamDockManager.SetInitialLocation(split, location.Value);

            return split;
        }

        /// <summary>Converts a DockPosition to an InitialPaneLocation.</summary>
        private bool TryGetInitialPaneLocation(DockPosition position, out InitialPaneLocation location)
        {
            switch (position)
            {
                case DockPosition.DockedTop:
                    location = InitialPaneLocation.DockedTop;
                    return true;

                case DockPosition.DockedLeft:
                    location = InitialPaneLocation.DockedLeft;
                    return true;

                case DockPosition.DockedRight:
                    location = InitialPaneLocation.DockedRight;
                    return true;

                case DockPosition.DockedBottom:
                    location = InitialPaneLocation.DockedBottom;
                    return true;

                // The center-left and center-right containers are given the DockedTop initial
                // location, like the containers created in GetPaneGroup.
                case DockPosition.DockedCenterLeft:
                    location = InitialPaneLocation.DockedTop;
                    return true;

                case DockPosition.DockedCenterRight:
                    location = InitialPaneLocation.DockedTop;
                    return true;

                // Center has no initial location of its own, and its split pane is created with
                // DockedTop directly.
                default:
                    location = InitialPaneLocation.DockedTop;
                    return false;
            }
        }


        /// <summary>Invoked when the main windows dock manager control is loading contents.</summary>
        private void HandleDockManagerInitializePaneContent(object sender,
            InitializePaneContentEventArgs e)
        {
            var pane = e.NewPane;
            var viewModel = pane.GetViewModel();
            // Only panes that carry a view model are tracked and sized. Other panes restored from
            // a layout are left alone.
            if (viewModel == null)
                return;

            // ensure the pane has default size to select layout
            pane = GetContentPane(pane);
            EnsurePaneDimensions(pane);
        }

        /// <summary>Invoked when a new <see cref="ContentPane" /> was loaded.</summary>
        private void HandlePaneLoaded(object sender, RoutedEventArgs e)
        {
            EnsurePaneDimensions((ContentPane) sender); //sanity check
        }

        /// <summary>Invoked after a <see cref="ContentPane" /> has closed from the XamDockManager.</summary>
        private void HandlePaneClosed(object sender, PaneClosedEventArgs e)
        {
            var pane = (ContentPane) sender;
            pane.Closed -= HandlePaneClosed;
            pane.Loaded -= HandlePaneLoaded;

            // Removing the pane stops tracking, which lets a later Close fall through to the base
            // presenter.
            if (FrameworkElementsDictionary.ContainsKey(pane))
                FrameworkElementsDictionary.Remove(pane);

            // The view model is told its view closed only when it had started closing itself.
            if (pane.Content is IView view
                && view.ViewModel is ICloseableViewModel closeable
                && closeable.IsClosing)
                closeable.ViewClosed();
        }
    }
}
