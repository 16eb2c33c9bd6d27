// Stand-in for the Infragistics WPF dock manager (not served by the package registry).
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://infragistics.com/DockManager", "Infragistics.Windows.DockManager")]
[assembly: XmlnsPrefix("http://infragistics.com/DockManager", "igDock")]
