using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xaml;
using Infragistics.Windows.DockManager;
using Infragistics.Windows.DockManager.Events;
using MvvmCross;
using MvvmCross.Platforms.Wpf.Presenters;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.Presenters.Attributes;
using OblaRo;
using OblaRo.Collections;
using OblaRo.Extensions;
using static OblaRo.Globals;
using OblaRo.Logging;
using OblaRo.ViewModels;
using OblaRo.Views;
using OblaRo.Views.Presentation;
using OblaRo.Windows.Views;
using OblaRo.Windows.Services;

namespace OblaRo.Services
{
    /// <summary>
    /// Implements platform-specific presenter behavior for the application.
    /// </summary>
    public class ViewPresenter : MvxWpfViewPresenter
    {
        /// <summary>
        /// Gets all non-abstract types visible to the <see cref="ViewPresenter" />.
        /// </summary>
        public static IReadOnlyArray<Type> Types { get; } = new Assembly[] {
            typeof(ViewPresenter).Assembly,
            typeof(App<>).Assembly
        }.SelectMany(a => a.ExportedTypes).Where(t => t.FullName.Contains(".ViewModels.")).ToReadOnly();

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewPresenter"/> class.
        /// </summary>
        /// <param name="contentControl">The <see cref="ContentControl"/> containing the current contents of the Window.</param>
        public ViewPresenter(ContentControl contentControl)
            : base(contentControl)
        {
        }

        /// <summary>
        /// Gets or sets the <see cref="XamDockManager"/> instance associated with the <see cref="ViewPresenter"/>.
        /// </summary>
        public XamDockManager DockManager { get; set; }

        /// <summary>
        /// Allows the ViewPresenter to manually register attribute types library.
        /// </summary>
        public override void RegisterAttributeTypes()
        {
            AttributeTypesToActionsDictionary.Register<MvxWindowPresentationAttribute>(
                       (viewType, attribute, request) =>
                       {
                           // GetView may return an existing ContentPane rather than a newly
                           // created view.
                           FrameworkElement view = GetView(viewType, request);
                           return ShowWindow(view, attribute, request);
                       },
                       (viewModel, attribute) => CloseWindow(viewModel));

            AttributeTypesToActionsDictionary.Register<MvxContentPresentationAttribute>(
                       (viewType, attribute, request) =>
                       {
                           FrameworkElement view = GetView(viewType, request);
                           return ShowContentView(view, attribute, request);
                       },
                       (viewModel, attribute) => CloseContentView(viewModel));

            // The close action casts directly, so a view model closed through this attribute must
            // implement IDockableViewModel.
            AttributeTypesToActionsDictionary.Register<DockablePresentationAttribute>(
                       (viewType, attribute, request) =>
                       {
                           FrameworkElement view = GetView(viewType, request);
                           return ShowDockableView(view, attribute, request);
                       },
                       (viewModel, attribute) => CloseDockableView((IDockableViewModel)viewModel));
        }

        /// <summary>
        /// Creates the WPF presentation attribute appropriate for the given view and view model.
        /// </summary>
        /// <param name="viewModelType">The view model <see cref="Type" />.</param>
        /// <param name="viewType">The view <see cref="Type" />.</param>
        /// <returns>The WPF presentation attribute appropriate for the given view and view model.</returns>
        public override MvxBasePresentationAttribute CreatePresentationAttribute(Type viewModelType, Type viewType)
        {
            // DockableViewBase<> is generic, so its closed forms are looked for in the base types.
            for (var type = viewType; type is not null; type = type.BaseType)
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(DockableViewBase<>))
                    return new DockablePresentationAttribute();

            return base.CreatePresentationAttribute(viewModelType, viewType);
        }

        /// <summary>
        /// Closes the specified view model.
        /// </summary>
        /// <param name="toClose">The view model to close.</param>
        /// <returns></returns>
        public override async Task<bool> Close(MvvmCross.ViewModels.IMvxViewModel toClose)
        {
            var dockableViewModel = toClose as IDockableViewModel;

            // Only panes registered in FrameworkElementsDictionary are searched. A match requires
            // the pane's content to be an IMvxWpfView whose view model is this same instance.
            var found = dockableViewModel is not null &&
                FrameworkElementsDictionary.Any(i => (i.Key as ContentPane)?.Content is IMvxWpfView view && view.ViewModel == toClose);

            // CloseDockableView always yields false, so a dockable view found here has its pane's
            // close command run and is then still passed on to base.Close.
            if (found)
                found = await CloseDockableView(dockableViewModel);

            if (found)
                return true;

            return await base.Close(toClose);
        }

        /// <summary>
        /// Presents the content indicated by the specified <paramref name="element" />,
        /// associated with the configuration indicated by the specified
        /// <paramref name="attribute" />.
        /// </summary>
        /// <param name="element">The element to show.</param>
        /// <param name="attribute">
        /// The presentation configuration associated with the
        /// specified <paramref name="element" />.
        /// </param>
        /// <param name="request">The MvvmCross View Model request.</param>
        /// <returns>
        /// True if the specified <paramref name="attribute" /> was handled; otherwise, false.
        /// </returns>
        protected Task<bool> ShowDockableView(FrameworkElement element, DockablePresentationAttribute attribute, MvvmCross.ViewModels.MvxViewModelRequest request)
        {
            ContentPane pane = GetContentPane(element, request);
            Guard.IsNotNull(pane, nameof(pane));

            // A pane that already sits inside a window is shown where it is. Only a pane that is
            // not yet in the visual tree is inserted into the layout.
            var existingWindow = pane.FindVisualAncestor<Window>();
            if (existingWindow is null)
            {
                DockPosition position = attribute.Position;
                bool insertAtBeginning = attribute.InsertAtBeginning;
                AddContentPane(pane, position, insertAtBeginning);
            }

            // Select the pane that has been shown
            var tabGroupPane = pane.FindVisualAncestor<ContentPane>()?.Parent as TabGroupPane;
            if (tabGroupPane is not null)
                tabGroupPane.SelectedItem = pane.FindVisualAncestor<ContentPane>();

            // A newly inserted pane is usually not yet in the visual tree, so this may return
            // early. HandlePaneLoaded repeats it once the pane loads.
            EnsurePaneDimensions(pane);

            return Task.FromResult(true);
        }

        /// <summary>
        /// Presents the window contents indicated by the specified
        /// <paramref name="element" />, associated with the configuration indicated by the
        /// specified <paramref name="attribute" />.
        /// </summary>
        /// <param name="element">The element to show.</param>
        /// <param name="attribute">
        /// The presentation configuration associated with the
        /// specified <paramref name="element" />.
        /// </param>
        /// <param name="request">The MvvmCross View Model request.</param>
        /// <returns>
        /// True if the specified <paramref name="attribute" /> was handled; otherwise, false.
        /// </returns>
        protected override async Task<bool> ShowWindow(FrameworkElement element, MvxWindowPresentationAttribute attribute, MvvmCross.ViewModels.MvxViewModelRequest request)
        {
            var mainWindow = WindowHelper.FindMainWindow();
            if (element == mainWindow && mainWindow.TryFindVisualChild<XamDockManager>(out var dockManager))
            {
                // Grab a reference to the application's dock manager
                dockManager.InitializePaneContent += HandleDockManagerInitializePaneContent;
                DockManager = dockManager;
            }

            var window = element as Window;
            // Only a window other than the main one that is not yet shown gets an owner here. The
            // owner has to be set before base.ShowWindow shows it.
            var owned = element != mainWindow && window is not null && !window.IsVisible;
            // Presentation display windows are left without an owner.
            var isPresentationWindow = element is PresentationDisplayView;

            // If not already owned, set the owner to the app's main window, or if one is available
            // to the appropriate dialog or window (dialogs may chain several levels deep)
            if (mainWindow is not  null && owned && !isPresentationWindow)
            {
                // Any error due to a potential race where a view model may resolve as visible in "TryGetLastFocused<>"
                // but will resolve as not-visible (closed) within this method
                try
                {
                    var owner = mainWindow;

                    var dialogResolved = Mvx.IoCProvider.Resolve<INavigationService>().TryGetLastFocused<IDialogViewModel>(out var ownerViewModel);
                    // The last focused dialog becomes the owner only while its window is still
                    // visible. Otherwise the main window is used, so nested dialogs chain to the
                    // dialog they came from.
                    if (dialogResolved && ownerViewModel.PlatformView is Window window1 && window1.IsVisible)
                        owner = window1;

                    window.Owner = owner;

                } catch (InvalidOperationException ex)
                {
                    Log.Warning($"Error assigning window owner: {ex.Message}", LogAspect.General, ex.ToString());
                }
            }

            // Where the WPF API does not run on Microsoft's WPF (Avalonia XPF) a default attribute replaces the incoming one, so its settings
            // are not passed to base.ShowWindow.
            if (!Platform.Runtime.IsMicrosoftWpf)
                attribute = new MvxWindowPresentationAttribute();

            return await base.ShowWindow(element, attribute, request);
        }

        /// <summary>
        /// Presents the element contents indicated by the specified
        /// <paramref name="element" />, associated with the configuration indicated by the
        /// specified <paramref name="attribute" />.
        /// </summary>
        /// <param name="element">The element to show.</param>
        /// <param name="attribute">
        /// The presentation configuration associated with the
        /// specified <paramref name="element" />.
        /// </param>
        /// <param name="request">The MvvmCross View Model request.</param>
        /// <returns>
        /// True if the specified <paramref name="attribute" /> was handled; otherwise, false.
        /// </returns>
        protected override Task<bool> ShowContentView(FrameworkElement element, MvxContentPresentationAttribute attribute, MvvmCross.ViewModels.MvxViewModelRequest request)
        {
            return base.ShowContentView(element, attribute, request);
        }

        /// <summary>
        /// Closes the specified view.
        /// </summary>
        /// <param name="toClose">The view model to close.</param>
        /// <returns>
        /// True if the specified <paramref name="toClose" /> was successfully closed;
        /// otherwise, false.
        /// </returns>
        protected Task<bool> CloseDockableView(IDockableViewModel toClose)
        {
            var pane = FrameworkElementsDictionary.FirstOrDefault(i => (i.Key as ContentPane)?.Content is IMvxWpfView view && view.ViewModel == toClose).Key as ContentPane;
            pane?.ExecuteCommand(ContentPaneCommands.Close);

            // The result is always false, even when a pane was found and its close command ran, so
            // callers never treat this as the final close.
            return Task.FromResult(false);
        }

        private FrameworkElement GetView(Type viewType, MvvmCross.ViewModels.MvxViewModelRequest request)
        {
            if (request is MvvmCross.ViewModels.MvxViewModelInstanceRequest viewModelRequest)
            {
                ServiceRegistration registration = default;
                // For an instance request whose view model is registered with View scope, an
                // existing pane hosting this view type is returned instead of a new view.
                // ShowDockableView then reuses that pane as is.
                if (viewModelRequest.ViewModelInstance is IViewModel view && ServiceRegistration.TryGetRegistration(view.GetType(), out registration))
                {
                    if (registration.InstanceScope == ServiceInstanceScope.View)
                    {
                        if (TryFindContentPane(viewType, out var contentPane))
                            return contentPane;
                    }
                }
            }

            return WpfViewLoader.CreateView(request);
        }

        private bool TryFindContentPane(Type contentType, out ContentPane found)
        {
            if (contentType is null)
            {
                found = null;
                return false;
            }

            // IsAssignableFrom returns false for a null type, so panes without content never
            // match.
            found = FindContentPane(cp => contentType.IsAssignableFrom(cp?.Content?.GetType()));

            return found is not null;
        }

        private bool TryFindContentPane(FrameworkElement content, out ContentPane found)
        {
            if (content is null)
            {
                found = null;
                return false;
            }

            found = FindContentPane(cp => cp == content || cp?.Content == content);

            return found is not null;
        }

        /// <summary>
        /// This is a depth-first search through tab groups and split panes that returns the first
        /// match in layout order. It yields null while no dock manager has been set.
        /// </summary>
        private ContentPane FindContentPane(Func<ContentPane, bool> predicate, IEnumerable panes = null)
        {
            panes ??= DockManager?.Panes;
            if (panes is null)
                return null;

            foreach (var item in panes)
            {
                if (item is ContentPane contentPane)
                {
                    if (predicate(contentPane))
                    {
                        return contentPane;
                    }
                }
                else
                if (item is TabGroupPane tabGroupPane)
                {
                    var pane = FindContentPane(predicate, tabGroupPane.Items);
                    if (pane is not null)
                        return pane;
                }
                else
                if (item is SplitPane splitPane)
                {
                    var pane = FindContentPane(predicate, splitPane.Panes);
                    if (pane is not null)
                        return pane;
                }
            }

            return null;
        }

        private void AddContentPane(ContentPane pane, DockPosition position, bool insertAtBeginning = false)
        {
            var paneGroup = GetPaneGroup(position, out var groupBeginIndex, out var groupPaneCount);

            // If pane is not nested, reuse an empty SplitPane in position
            // - otherwise a new SplitPane is inserted into the group
            if (!position.IsNested())
            {
                // The position's single existing SplitPane is reused only if it is empty. If there
                // is none, splitPane is null and "null != 0" is true, so a new one is created. For
                // example, a group holding one SplitPane that already has two panes gets a second
                // SplitPane.
                var splitPane = (groupPaneCount == 1) ? paneGroup[groupBeginIndex] as SplitPane : null;
                if (splitPane?.Panes.Count != 0)
                {
                    // The new SplitPane goes either before the group's first item or after its
                    // last. For example, with a group at index 2 holding 3 items, it goes at 2 or
                    // at 5.
                    var insertIndex = insertAtBeginning ? groupBeginIndex : groupBeginIndex + groupPaneCount;
                    splitPane = CreateSplitPane(position, isFirstInGroup: (groupPaneCount == 0));
                    paneGroup.Insert(insertIndex, splitPane);
                }

                // From here the TabGroupPane goes into the reused or new SplitPane, which is
                // empty, so it lands at index 0.
                groupBeginIndex = 0;
                groupPaneCount = 0;
                paneGroup = splitPane.Panes;
            }

            var tabGroupPane = new TabGroupPane
            {
                Name = $"TGP_{Guid.NewGuid():N}",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch
            };
            tabGroupPane.Items.Add(pane);

            var index = insertAtBeginning ? groupBeginIndex : groupBeginIndex + groupPaneCount;
            paneGroup.Insert(index, tabGroupPane);
        }

        private static void EnsurePaneDimensions(ContentPane pane)
        {
            var splitPane = pane.FindVisualAncestor<SplitPane>();
            var tabGroupPane = pane.FindVisualAncestor<TabGroupPane>();
            var paneContentType = pane.Content?.GetType();
            // A pane that is not yet inside a SplitPane and TabGroupPane is left alone. The Loaded
            // and InitializePaneContent handlers call this again later.
            if (tabGroupPane is null || splitPane is null || paneContentType is null)
                return;

            // Inherited attributes count too, because GetCustomAttributes is called with inherit
            // set to true.
            var attributes = paneContentType.GetCustomAttributes(true).OfType<DockablePresentationAttribute>();

            var location = XamDockManager.GetPaneLocation(splitPane);

            var minPaneHeight = attributes.Select(a => a.MinPaneHeight).DefaultIfEmpty().Min();
            var minPaneWidth = attributes.Select(a => a.MinPaneWidth).DefaultIfEmpty().Min();

            // Only minimums above 1 are applied, so 0 (also the value when the type has no
            // attribute) leaves MinHeight and MinWidth unchanged. When several attributes are
            // found, the smallest minimum wins. For example, 200 and 150 give 150.
            if (minPaneHeight > 1)
            {
                splitPane.MinHeight = minPaneHeight;
                tabGroupPane.MinHeight = minPaneHeight;
            }

            if (minPaneWidth > 1)
            {
                splitPane.MinWidth = minPaneWidth;
                tabGroupPane.MinWidth = minPaneWidth;
            }

            if (location.EqualsAny(PaneLocation.DockedBottom, PaneLocation.DockedRight))
            {
                var desiredHeight = attributes.Select(a => a.DesiredPaneHeight).DefaultIfEmpty().Max();
                var currentSplitPaneHeight = splitPane.Height;
                // A desired size is applied only while the split pane is auto-sized (NaN), so a
                // size already set on it is kept. For example, desired 250 with Height NaN gives
                // 250, and desired 250 with Height 300 stays 300. A NaN desired size resets a set
                // size back to auto. A desired size of 0 or less changes nothing.
                if (desiredHeight > 0 && double.IsNaN(currentSplitPaneHeight))
                    currentSplitPaneHeight = desiredHeight;
                else if (float.IsNaN(desiredHeight) && !double.IsNaN(currentSplitPaneHeight))
                    currentSplitPaneHeight = double.NaN;

                splitPane.Height = currentSplitPaneHeight;
            }
            else
            if (location.EqualsAny(PaneLocation.DockedLeft, PaneLocation.DockedTop))
            {
                var desiredWidth = attributes.Select(a => a.DesiredPaneWidth).DefaultIfEmpty().Max();
                var currentSplitPaneWidth = splitPane.Width;
                if (desiredWidth > 0 && double.IsNaN(currentSplitPaneWidth))
                    currentSplitPaneWidth = desiredWidth;
                else if (float.IsNaN(desiredWidth) && !double.IsNaN(currentSplitPaneWidth))
                    currentSplitPaneWidth = double.NaN;
                splitPane.Width = currentSplitPaneWidth;
            }
        }

        private ContentPane GetContentPane(FrameworkElement element, MvvmCross.ViewModels.MvxViewModelRequest request = null)
        {
            ContentPane pane = element as ContentPane;
            if (!(element is ContentPane))
                pane = element?.Parent as ContentPane;

            // An element that is neither a pane nor a pane's logical child is looked up in the
            // dock layout, either as a pane or as pane content. Only then is it wrapped in a new
            // pane.
            if (pane is null && !TryFindContentPane(element, out pane))
            {
                pane = new ContentPane { Name = $"CP_{Guid.NewGuid():N}", Content = element };
                if (string.IsNullOrEmpty(pane.SerializationId) && request is not null)
                {
                    // Drop the "OblaRo", "Windows" and "ViewModels" segments from the view model type name
                    var typeName = request.ViewModelType.FullName;
                    Guard.IsNotNull(typeName, nameof(typeName));

                    // Every segment equal to one of these names is dropped. For example,
                    // "OblaRo.Windows.ViewModels.Mixer.FaderViewModel" becomes
                    // "Mixer.FaderViewModel".
                    var segments = typeName.Split('.').Where(s => s != "OblaRo" && s != "Windows" && s != "ViewModels");
                    pane.SerializationId = segments.Join(".");
                }
            }

            Guard.IsNotNull(pane, nameof(pane));
            // Handlers are attached only when the pane is first registered, so showing the same
            // pane again does not subscribe twice. HandlePaneClosed removes the handlers and the
            // entry together.
            if (!FrameworkElementsDictionary.ContainsKey(pane))
            {
                pane.Loaded += HandlePaneLoaded;
                pane.Closed += HandlePaneClosed;
                FrameworkElementsDictionary.Add(pane, new Stack<FrameworkElement>());
            }

            // Closing removes the pane from the dock layout.
            pane.CloseAction = PaneCloseAction.RemovePane;

            // Set a fixed horizontal and vertical alignment
            pane.HorizontalAlignment = HorizontalAlignment.Stretch;
            pane.VerticalAlignment = VerticalAlignment.Stretch;
            pane.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            pane.VerticalContentAlignment = VerticalAlignment.Stretch;

            return pane;
        }

        private IList GetPaneGroup(DockPosition position, out int groupBeginIndex, out int groupPaneCount)
        {
            return GetPaneGroup(position.ToString(), DockManager.Panes, position.IsNested(), out groupBeginIndex, out groupPaneCount);
        }

        private IList GetPaneGroup(string positionName, IList panes, bool isNested, out int groupBeginIndex, out int groupPaneCount)
        {
            // Try to locate an existing ContentPane group/pane in the specified position
            // If found, move into the first matching Group/Pane (if nested)
            if (panes.TryFindFirstPane(positionName, out groupBeginIndex, out groupPaneCount))
            {
                if (isNested)
                {
                    var splitGroupPane = panes[groupBeginIndex] as SplitPane;

                    panes = splitGroupPane.Panes;
                    groupBeginIndex = 0;
                    groupPaneCount = splitGroupPane.Panes.Count;
                }

                return panes;
            }

            // Top-level order is Bottom, Left, Right, Top, Center, then the floating groups. Each
            // missing docked position is placed after the group before it, found by asking for
            // that group in turn. For example, with [DockedBottom_1, DockedLeft_1] and no right
            // group, Right is inserted at index 2.
            switch (positionName)
            {
                case nameof(DockPosition.DockedBottom):
                    var bottomSplitPane = CreateSplitPane(DockPosition.DockedBottom, isFirstInGroup: true);

                    panes.Insert(0, bottomSplitPane);
                    groupBeginIndex = 0;
                    groupPaneCount = 0;
                    return bottomSplitPane.Panes;

                case nameof(DockPosition.DockedLeft):
                    // Left is always ahead of Right, so skip to next high-level Group item
                    if (!panes.TryFindFirstPane(nameof(DockPosition.DockedBottom), out groupBeginIndex, out groupPaneCount))
                    {
                        groupBeginIndex = 0;
                        groupPaneCount = 0;
                    }
                    groupBeginIndex = groupBeginIndex + groupPaneCount;
                    groupPaneCount = 0;
                    return panes;

                case nameof(DockPosition.DockedRight):
                    // Right is always after Left, which is ahead of Bottom, so skip to next high-level Group item 
                    GetPaneGroup(DockPosition.DockedLeft, out groupBeginIndex, out groupPaneCount);
                    groupBeginIndex = groupBeginIndex + groupPaneCount;
                    groupPaneCount = 0;
                    return panes;

                case nameof(DockPosition.DockedTop):
                    // Top is always after Left/Right/Bottom, so skip to next high-level Group item
                    GetPaneGroup(DockPosition.DockedRight, out groupBeginIndex, out groupPaneCount);
                    groupBeginIndex = groupBeginIndex + groupPaneCount;
                    groupPaneCount = 0;
                    return panes;

                // Center is created only when missing. It sits after Top, has a vertical splitter
                // and uses DockedTop as its initial location.
                case nameof(DockPosition.DockedCenter):
                    GetPaneGroup(DockPosition.DockedTop, out groupBeginIndex, out groupPaneCount);
                    var centerSplitPane = CreateSplitPane(InitialPaneLocation.DockedTop, Orientation.Vertical, nameof(DockPosition.DockedCenter), isFirstInGroup: true);
                    var centerSplitPaneIndex = groupBeginIndex + groupPaneCount;

                    panes.Insert(centerSplitPaneIndex, centerSplitPane);
                    groupBeginIndex = 0;
                    groupPaneCount = 0;
                    return centerSplitPane.Panes;

                case nameof(DockPosition.DockedCenterLeft):
                case nameof(DockPosition.DockedCenterRight):
                    // Center-left and center-right live inside the Center split pane, which is
                    // created first if absent.
                    var centerPanes = GetPaneGroup(nameof(DockPosition.DockedCenter), panes, isNested: true, out var _, out var centerPanesCount);
                    if (centerPanes.TryFindFirstPane(positionName, out groupBeginIndex, out centerPanesCount))
                    {
                        var splitGroupPane = centerPanes[groupBeginIndex] as SplitPane;

                        panes = splitGroupPane.Panes;
                        groupBeginIndex = 0;
                        groupPaneCount = splitGroupPane.Panes.Count;
                        return panes;
                    }

                    // Insert centered left/right pane as [0] if left panel, or as [last] if right panel
                    var splitPane = CreateSplitPane(InitialPaneLocation.DockedTop, Orientation.Horizontal, positionName, isFirstInGroup: true);
                    // Center-left becomes the first child of Center, and center-right becomes the
                    // last.
                    var insertIndex = (positionName == nameof(DockPosition.DockedCenterLeft)) ? 0 : centerPanes.Count;

                    centerPanes.Insert(insertIndex, splitPane);
                    groupBeginIndex = 0;
                    groupPaneCount = 0;
                    return splitPane.Panes;

                // Floating groups take no part in the docked order, so they go after all others.
                // AddContentPane then makes their split pane with its floating initial location.
                case nameof(DockPosition.FloatingOnly):
                case nameof(DockPosition.DockableFloating):
                    groupBeginIndex = panes.Count;
                    groupPaneCount = 0;
                    return panes;

                default:
                    break;
            }

            // Position names that have no case above and no existing group end here, for example
            // Unspecified.
            Guard.ThrowUnexpected();
            return null;
        }

        private static SplitPane CreateSplitPane(DockPosition position, bool isFirstInGroup)
        {
            InitialPaneLocation? paneLocation = null;
            Orientation splitterOrientation = Orientation.Horizontal;

            if (TryGetInitialPaneLocation(position, out var location))
                paneLocation = location;

            if (position is DockPosition.DockedTop or DockPosition.DockedBottom)
                splitterOrientation = Orientation.Vertical;

            return CreateSplitPane(paneLocation, splitterOrientation, position.ToString(), isFirstInGroup);
        }

        private static SplitPane CreateSplitPane(InitialPaneLocation? location, Orientation splitterOrientation, string dockPositionName, bool isFirstInGroup)
        {
            // The first split pane of a position gets a fixed name such as "DockedBottom_1". Later
            // ones get a GUID suffix to keep names distinct.
            var id = isFirstInGroup ? "1" : $"{Guid.NewGuid():N}";

            var splitGroupPane = new SplitPane { Name = dockPositionName + "_" + id, SplitterOrientation = splitterOrientation, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
            if (location.HasValue)
                XamDockManager.SetInitialLocation(splitGroupPane, location.Value);

            return splitGroupPane;
        }

        /// <summary>
        /// Positions without a mapping return false, and the split pane then gets no initial
        /// location. The DockedTop value set in that case is not used.
        /// </summary>
        private static bool TryGetInitialPaneLocation(DockPosition position, out InitialPaneLocation location)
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

                case DockPosition.FloatingOnly:
                    location = InitialPaneLocation.FloatingOnly;
                    return true;

                case DockPosition.DockableFloating:
                    location = InitialPaneLocation.DockableFloating;
                    return true;

                default:
                    location = InitialPaneLocation.DockedTop;
                    return false;
            }
        }

        private void HandleDockManagerInitializePaneContent(object sender, InitializePaneContentEventArgs e)
        {
            var pane = e.NewPane;
            // Panes without a view model are skipped. The others are registered through
            // GetContentPane, which attaches handlers and sets the close action and alignment, and
            // are then sized.
            var viewModel = pane.GetViewModel();
            if (viewModel is null)
                return;

            pane = GetContentPane(pane);
            EnsurePaneDimensions(pane);
        }

        private void HandlePaneLoaded(object sender, RoutedEventArgs e)
        {
            EnsurePaneDimensions((ContentPane)sender);
        }

        private void HandlePaneClosed(object sender, PaneClosedEventArgs e)
        {
            var pane = (ContentPane)sender;
            pane.Closed -= HandlePaneClosed;
            pane.Loaded -= HandlePaneLoaded;

            // Removing the entry means Close and CloseDockableView no longer find this pane.
            if (FrameworkElementsDictionary.ContainsKey(pane))
                FrameworkElementsDictionary.Remove(pane);

            // Ensure the view is closed (this may have been initiated and completed from outside the view model itself, or via the XamDockManager)
            if (pane.Content is IView view && view.ViewModel is ICloseableViewModel viewModel && viewModel.IsClosing)
                viewModel.ViewClosed();
        }
    }
}
