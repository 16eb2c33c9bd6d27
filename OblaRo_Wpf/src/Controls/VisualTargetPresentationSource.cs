using System.Windows;
using System.Windows.Media;

namespace OblaRo.Controls;

/// <summary>
/// Presents a visual tree built on another thread through a HostVisual: the tree's root is the
/// root of a VisualTarget on that thread, and is laid out at its desired size.
/// </summary>
public class VisualTargetPresentationSource : PresentationSource
{
	private readonly VisualTarget _visualTarget;

	/// <summary>
	/// Must be created on the thread that builds the hosted tree.
	/// </summary>
	public VisualTargetPresentationSource(HostVisual hostVisual)
	{
		_visualTarget = new VisualTarget(hostVisual);
	}

	public override Visual RootVisual
	{
		get => _visualTarget.RootVisual;
		set
		{
			var oldRoot = _visualTarget.RootVisual;
			_visualTarget.RootVisual = value;
			RootChanged(oldRoot, value);

			if (value is UIElement root)
			{
				root.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
				root.Arrange(new Rect(root.DesiredSize));
			}
		}
	}

	/// <summary>
	/// The source lives as long as its host.
	/// </summary>
	public override bool IsDisposed => false;

	protected override CompositionTarget GetCompositionTargetCore()
	{
		return _visualTarget;
	}
}
