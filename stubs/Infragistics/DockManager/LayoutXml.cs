// Stand-in for the Infragistics WPF dock manager (not served by the package registry).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace Infragistics.Windows.DockManager
{
    /// <summary>
    /// The layout of a dock manager as XML: its docked split panes and those of its document
    /// area, with their tab groups and content panes (by name and serialization ID).
    /// </summary>
    internal static class LayoutXml
    {
        public static string Save(XamDockManager dockManager)
        {
            // This stub writes only the docked split panes and those of the document area, with
            // each pane's name, orientation, initial location, size, tab selection and
            // content-pane settings. The Infragistics layout also records where floating panes sit
            // and which panes are unpinned; this stub saves neither.
            var root = new XElement("xamDockManager", new XAttribute("version", 1),
                new XElement("panes", dockManager.Panes.Select(SavePane)));
            if (dockManager.Content is DocumentContentHost host)
                root.Add(new XElement("documentContentHost", host.Panes.Select(SavePane)));
            return root.ToString();
        }

        /// <summary>Replaces the dock manager's panes by those of <paramref name="layout"/>.</summary>
        /// <returns>The content panes made anew, whose content is still to be filled in.</returns>
        public static IReadOnlyList<ContentPane> Load(XamDockManager dockManager, string layout)
        {
            var root = XElement.Parse(layout);
            var host = dockManager.Content as DocumentContentHost;

            // Content panes of the current layout are kept when the new one names them.
            var existing = dockManager.Panes.Cast<FrameworkElement>().Concat(host?.Panes ?? Enumerable.Empty<SplitPane>())
                .SelectMany(ContentPanesOf)
                .Where(p => !string.IsNullOrEmpty(p.Name))
                .GroupBy(p => p.Name)
                .ToDictionary(g => g.Key, g => g.First());
            var loader = new Loader(existing);

            var docked = root.Element("panes")?.Elements("splitPane").Select(e => (SplitPane)loader.LoadPane(e)).ToList() ?? new List<SplitPane>();
            var document = root.Element("documentContentHost")?.Elements("splitPane").Select(e => (SplitPane)loader.LoadPane(e)).ToList();

            // Kept panes leave their old containers before they join the new ones.
            foreach (var pane in existing.Values)
                Detach(pane);

            dockManager.Panes.Clear();
            foreach (var pane in docked)
                dockManager.Panes.Add(pane);
            if (host is not null && document is not null)
            {
                host.Panes.Clear();
                foreach (var pane in document)
                    host.Panes.Add(pane);
            }

            loader.AttachContentPanes();
            return loader.Created;
        }

        private static XElement SavePane(FrameworkElement pane)
        {
            switch (pane)
            {
                case SplitPane split:
                    var element = new XElement("splitPane", NameOf(split),
                        new XAttribute("splitterOrientation", split.SplitterOrientation),
                        split.Panes.Select(SavePane));
                    if (split.ReadLocalValue(XamDockManager.InitialLocationProperty) != DependencyProperty.UnsetValue)
                        element.Add(new XAttribute("initialLocation", XamDockManager.GetInitialLocation(split)));
                    AddSize(element, split);
                    return element;

                case TabGroupPane tabGroup:
                    return new XElement("tabGroupPane", NameOf(tabGroup),
                        new XAttribute("selectedIndex", tabGroup.SelectedIndex),
                        tabGroup.Items.OfType<ContentPane>().Select(SavePane));

                case ContentPane content:
                    return new XElement("contentPane", NameOf(content),
                        new XAttribute("serializationId", content.SerializationId ?? string.Empty),
                        new XAttribute("closeAction", content.CloseAction),
                        new XAttribute("visibility", content.Visibility));

                default:
                    return new XElement("pane", NameOf(pane));
            }
        }

        private static void Detach(ContentPane pane)
        {
            switch (DockLayout.GetOwner(pane))
            {
                case TabGroupPane tabGroup: tabGroup.Items.Remove(pane); break;
                case SplitPane split: split.Panes.Remove(pane); break;
            }
        }

        private static IEnumerable<ContentPane> ContentPanesOf(FrameworkElement pane)
        {
            switch (pane)
            {
                case ContentPane content: return new[] { content };
                case TabGroupPane tabGroup: return tabGroup.Items.OfType<ContentPane>().ToList();
                case SplitPane split: return split.Panes.SelectMany(ContentPanesOf).ToList();
                default: return Enumerable.Empty<ContentPane>();
            }
        }

        private static XAttribute NameOf(FrameworkElement pane) => new XAttribute("name", pane.Name ?? string.Empty);

        private static void AddSize(XElement element, FrameworkElement pane)
        {
            if (!double.IsNaN(pane.Width))
                element.Add(new XAttribute("width", pane.Width.ToString(CultureInfo.InvariantCulture)));
            if (!double.IsNaN(pane.Height))
                element.Add(new XAttribute("height", pane.Height.ToString(CultureInfo.InvariantCulture)));
        }

        private static double ReadSize(XElement element, string name) =>
            double.TryParse((string)element.Attribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var size) ? size : double.NaN;
    
        /// <summary>Makes the panes of a layout; content panes join their containers last.</summary>
        private sealed class Loader
        {
            private readonly IDictionary<string, ContentPane> _existing;
            private readonly List<(ContentPane Pane, FrameworkElement Container)> _contentPanes = new List<(ContentPane, FrameworkElement)>();
            private readonly Dictionary<TabGroupPane, int> _selectedIndexes = new Dictionary<TabGroupPane, int>();

            public Loader(IDictionary<string, ContentPane> existing)
            {
                _existing = existing;
            }

            public List<ContentPane> Created { get; } = new List<ContentPane>();

            public FrameworkElement LoadPane(XElement element)
            {
                var name = (string)element.Attribute("name") ?? string.Empty;
                switch (element.Name.LocalName)
                {
                    case "splitPane":
                        var split = new SplitPane { Name = name };
                        if (Enum.TryParse((string)element.Attribute("splitterOrientation"), out Orientation orientation))
                            split.SplitterOrientation = orientation;
                        if (Enum.TryParse((string)element.Attribute("initialLocation"), out InitialPaneLocation location))
                            XamDockManager.SetInitialLocation(split, location);
                        split.Width = ReadSize(element, "width");
                        split.Height = ReadSize(element, "height");
                        foreach (var child in element.Elements().Select(LoadPane).Where(p => p is not null))
                        {
                            if (child is ContentPane contentPane)
                                _contentPanes.Add((contentPane, split));
                            else
                                split.Panes.Add(child);
                        }
                        return split;

                    case "tabGroupPane":
                        var tabGroup = new TabGroupPane { Name = name };
                        foreach (var child in element.Elements("contentPane").Select(LoadPane).OfType<ContentPane>())
                            _contentPanes.Add((child, tabGroup));
                        _selectedIndexes[tabGroup] = (int?)element.Attribute("selectedIndex") ?? 0;
                        return tabGroup;

                    case "contentPane":
                        if (!_existing.TryGetValue(name, out var pane))
                        {
                            pane = new ContentPane { Name = name };
                            Created.Add(pane);
                        }
                        pane.SerializationId = (string)element.Attribute("serializationId");
                        if (Enum.TryParse((string)element.Attribute("closeAction"), out PaneCloseAction closeAction))
                            pane.CloseAction = closeAction;
                        if (Enum.TryParse((string)element.Attribute("visibility"), out Visibility visibility))
                            pane.Visibility = visibility;
                        return pane;

                    default:
                        return null;
                }
            }

            /// <summary>Puts each content pane in its new container, once it has left its old one.</summary>
            public void AttachContentPanes()
            {
                foreach (var (pane, container) in _contentPanes)
                {
                    switch (container)
                    {
                        case TabGroupPane tabGroup: tabGroup.Items.Add(pane); break;
                        case SplitPane split: split.Panes.Add(pane); break;
                    }
                }
                foreach (var selected in _selectedIndexes.Where(s => s.Value >= 0 && s.Value < s.Key.Items.Count))
                    selected.Key.SelectedIndex = selected.Value;
            }
        }
    }
}
