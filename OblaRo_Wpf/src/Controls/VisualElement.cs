using System;
using System.Windows;
using System.Windows.Media;

namespace OblaRo.Controls;

/// <summary>
/// An element that hosts one visual (such as a HostVisual whose content renders on another
/// thread) in the element tree.
/// </summary>
public class VisualElement : FrameworkElement
{
	private Visual? _child;

	public Visual? Child
	{
		get => _child;
		set
		{
			if (ReferenceEquals(_child, value))
				return;

			if (_child is not null)
				RemoveVisualChild(_child);

			_child = value;

			if (value is not null)
				AddVisualChild(value);

			InvalidateMeasure();
		}
	}

	protected override int VisualChildrenCount => _child is null ? 0 : 1;

	protected override Visual GetVisualChild(int index)
	{
		if (_child is null || index != 0)
			throw new ArgumentOutOfRangeException(nameof(index));

		return _child;
	}
}
