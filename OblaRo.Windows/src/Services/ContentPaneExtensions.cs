/*
 * Connects Infragistics dock panes to MvvmCross views and view models. GetViewModel returns the
 * view model already bound to a pane's view. If there is none, it uses the pane's SerializationId
 * to find a type in ViewPresenter.Types, builds a view and view model through the IoC container,
 * and attaches both to the pane. The other helpers find a run of named panes in a group and
 * convert between DockPosition and the dock manager's PaneLocation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Windows.DockManager;
using OblaRo.Extensions;
using OblaRo.ViewModels;
using OblaRo.Services;
using OblaRo.Views;
using MvvmCross;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.Views;

namespace OblaRo.Windows.Services
{
	public static class ContentPaneExtensions
	{
		public static IDockableViewModel GetViewModel(this ContentPane pane)
		{
			var vm = (pane.Content as IView)?.ViewModel as IDockableViewModel;
			if (vm is not null) { return vm; }

			var typeName = pane.SerializationId;
			if (!string.IsNullOrEmpty(typeName))
			{
				Type viewType = null;
				var split = typeName.Split('.');
				// When the last segment has no leading "I", the matching interface is tried first,
				// so "App.Views.Editor" is looked up as a type ending in "App.Views.IEditor".
				if (!split.LastOrDefault()?.StartsWith("I") ?? false)
				{
					var iName = $"{StringExtensions.Join(split.Take(split.Length - 1), ".", int.MaxValue)}.I{split.Last()}";
					viewType = ViewPresenter.Types.FirstOrDefault(i => i.IsInterface && (i.FullName?.EndsWith(iName) ?? false));
				}
				if (viewType is null)
				{
					// Fallback is a suffix match on the id itself, and the first matching type in
					// ViewPresenter.Types wins.
					viewType = ViewPresenter.Types.FirstOrDefault(t => t.FullName?.EndsWith(typeName) ?? false);
				}
				if (viewType is null) { return null; }

				var mvxViewType = Mvx.IoCProvider.Resolve<IMvxViewsContainer>().GetViewType(viewType);
				var vCtrl = Mvx.IoCProvider.Resolve<IMvxWpfViewLoader>().CreateView(mvxViewType);
				// The view model is resolved from the same type used to look up the view, so that
				// type must be registered in the container and implement IDockableViewModel or the
				// cast throws.
				var dvm = (IDockableViewModel)Mvx.IoCProvider.Resolve(viewType);
				pane.Content = vCtrl;
				vCtrl.DataContext = dvm;
				return dvm;
			}

			return null;
		}

		/// <summary>
		/// Finds the first contiguous run of elements named with the given prefix and an
		/// underscore. For names [a, Left_1, Left_2, b] and "Left", the result is index 1 and count
		/// 2. An empty group gives -1 and 0.
		/// </summary>
		public static bool TryFindFirstPane(this IList group, string dockPositionName, out int groupSplitPaneIndex, out int groupSplitPaneCount)
		{
			groupSplitPaneIndex = -1;
			groupSplitPaneCount = 0;
			foreach (var o in group)
			{
				if (groupSplitPaneCount == 0) { groupSplitPaneIndex++; }
				if (o is FrameworkElement p && p.HasDockPositionName(dockPositionName)) { groupSplitPaneCount++; }
				else if (groupSplitPaneCount > 0) { break; }
			}
			return groupSplitPaneCount > 0;
		}

		public static bool HasDockPositionName(this FrameworkElement p, string dockPositionName) =>
			p?.Name?.StartsWith(dockPositionName + "_") ?? false;

		public static PaneLocation ToPaneLocation(this DockPosition position)
		{
			switch (position)
			{
				case DockPosition.DockedLeft: return PaneLocation.DockedLeft;
				case DockPosition.DockedRight: return PaneLocation.DockedRight;
				case DockPosition.DockedTop: return PaneLocation.DockedTop;
				case DockPosition.DockedBottom: return PaneLocation.DockedBottom;
				case DockPosition.FloatingOnly: return PaneLocation.FloatingOnly;
				case DockPosition.DockableFloating: return PaneLocation.Floating;
				case DockPosition.Unspecified:
				// Unspecified and any value not listed map to Unknown.
				default: return PaneLocation.Unknown;
			}
		}

		public static DockPosition GetDockPosition(this SplitPane pane)
		{
			switch (XamDockManager.GetPaneLocation(pane))
			{
				case PaneLocation.DockedLeft: return DockPosition.DockedLeft;
				case PaneLocation.DockedTop: return DockPosition.DockedTop;
				case PaneLocation.DockedBottom: return DockPosition.DockedBottom;
				case PaneLocation.DockedRight:
				// An unpinned pane is reported as right whatever side it was unpinned from.
				case PaneLocation.Unpinned: return DockPosition.DockedRight;
				case PaneLocation.Floating: return DockPosition.DockableFloating;
				case PaneLocation.FloatingOnly: return DockPosition.FloatingOnly;
				case PaneLocation.Unknown:
				// Unknown and any value not listed map to Unspecified.
				default: return DockPosition.Unspecified;
			}
		}
	}
}
