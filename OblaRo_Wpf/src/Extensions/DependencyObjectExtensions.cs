/*
 * Helpers for walking WPF element trees and refreshing bindings. The searches mix visual and
 * logical parents or children, so elements are found whether a template or content placed them.
 * The binding refreshers use these walks to reach every TextBox and every locally bound property
 * below an element. They then push values to the source, pull them to the target, or both.
 */
using OblaRo.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace OblaRo.Extensions;

public static class DependencyObjectExtensions
{
	/// <summary>
	/// Waits on a thread-pool thread, then runs the action synchronously on the dispatcher that
	/// owns d. The returned task completes only after the action has run, and it faults if the
	/// action throws.
	/// </summary>
	public static Task InvokeDelayed(this DependencyObject d, Action action, int delayMilliseconds = 100)
	{
		return Task.Run(async () =>
		{
			await Task.Delay(delayMilliseconds);
			d.Dispatcher.Invoke(action);
		});
	}

	public static T? FindVisualAncestor<T>(this DependencyObject current, bool followTemplatedParents)
		where T : DependencyObject
	{
		// The cast to Func<T, bool>? lets the compiler infer T and routes the call to the
		// predicate overload with no filter.
		return FindVisualAncestor(current, (Func<T, bool>?)null, followTemplatedParents);
	}

	public static T? FindVisualAncestor<T>(this DependencyObject current, Func<T, bool>? predicate = null, bool followTemplatedParents = false)
		where T : DependencyObject
	{
		predicate ??= p => true;

		DependencyObject? node = current;
		
		while (node != null)
		{
			if (node is T t && predicate(t))
			{
				return t;
			}

			
			DependencyObject?
				parent = (node as FrameworkElement)?.Parent ??
							(node as FrameworkContentElement)?.Parent ??
							VisualTreeHelper.GetParent(node);

			// An element at the root of a template can have neither a logical nor a visual parent.
			// Following TemplatedParent lets the climb continue into the control that applied the
			// template; if that is null too, the loop ends.
			if (parent == null && followTemplatedParents && node is FrameworkElement templated)
			{
				node = templated.TemplatedParent;
				continue;
			}

			node = parent;
		}

		return null;
	}

	public static bool TryFindVisualChild<T>(this DependencyObject parent, out T? foundChild)
		where T : DependencyObject
	{
		return TryFindVisualChild(parent, child => true, out foundChild);
	}

	public static bool TryFindVisualChild<T>(this DependencyObject parent, Func<T, bool> predicate, out T? foundChild)
		where T : DependencyObject
	{
		foundChild = null;
		if (parent == null)
			return false;

		List<T> children = FindVisualChildren(parent, predicate).ToList();
		if (children.Count == 0)
			return false;

		foundChild = children.First();
		return true;
	}

	/// <summary>
	/// Lazily yields matching descendants of parent, not parent itself, in depth-first pre-order.
	/// Each level merges visual children with logical children not already among them. The
	/// predicate filters only what is yielded; the walk still descends into nodes that do not
	/// match.
	/// </summary>
	public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject parent, Func<T, bool>? predicate = null) where T : DependencyObject
	{
		List<DependencyObject> children = new();

		predicate ??= t => true;

		// VisualTreeHelper throws for anything that is not a Visual or Visual3D, so content
		// elements contribute logical children only.
		if (parent is Visual || parent is Visual3D)
		{
			int count = VisualTreeHelper.GetChildrenCount(parent);
			for (int i = 0; i < count; i++)
			{
				children.Add(VisualTreeHelper.GetChild(parent, i));
			}
		}

		foreach (DependencyObject childAsLogical in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
		{
			if (!children.Contains(childAsLogical))
				children.Add(childAsLogical);
		}

		foreach (DependencyObject child in children)
		{
			if (child is T t && predicate(t))
				yield return t;

			foreach (T childOfChild in FindVisualChildren(child, predicate))
			{
				yield return childOfChild;
			}
		}
	}

	public static IEnumerable<DependencyObject> EnumerateVisualChildren(this DependencyObject dependencyObject)
	{
		for (var i = 0; i < VisualTreeHelper.GetChildrenCount(dependencyObject); i++)
		{
			yield return VisualTreeHelper.GetChild(dependencyObject, i);
		}
	}

	public static IEnumerable<DependencyObject> EnumerateVisualDescendants(this DependencyObject dependencyObject)
	{
		yield return dependencyObject;

		foreach (var child in dependencyObject.EnumerateVisualChildren())
		foreach (var descendants in child.EnumerateVisualDescendants())
		{
			yield return descendants;
		}
	}

	#region Bindings

	public static void UpdateBindingSources(this DependencyObject dependencyObject)
	{
		UpdateBindings(dependencyObject, BindingUpdateDirection.UpdateViewModelFromView);
	}

	public static void UpdateBindingTargets(this DependencyObject dependencyObject)
	{
		UpdateBindings(dependencyObject, BindingUpdateDirection.UpdateViewFromViewModel);
	}

	public static void UpdateBindings(this DependencyObject dependencyObject, BindingUpdateDirection direction = BindingUpdateDirection.Both)
	{
		// Example: UpdateViewModelFromView gives doUpdateSources true and doUpdateTargets false,
		// so the private overload receives doNotUpdateSources false and doNotUpdateTargets true.
		var doUpdateSources = direction is BindingUpdateDirection.UpdateViewModelFromView or BindingUpdateDirection.Both;
		var doUpdateTargets = direction is BindingUpdateDirection.UpdateViewFromViewModel or BindingUpdateDirection.Both;

		UpdateBindings(dependencyObject, !doUpdateSources, !doUpdateTargets);
	}


	private static void UpdateBindings(this DependencyObject dependencyObject, bool doNotUpdateSources = false, bool doNotUpdateTargets = false)
	{
		if (!doNotUpdateSources)
		{
			foreach (TextBox textBox in dependencyObject.FindVisualChildren<TextBox>())
			{
				textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
			}
		}

		foreach (var element in dependencyObject.EnumerateVisualDescendants())
		{
			// Only properties with a local value are enumerated, so a binding applied through a
			// style setter is not refreshed here.
			LocalValueEnumerator locals = element.GetLocalValueEnumerator();

			while (locals.MoveNext())
			{
				var property = locals.Current.Property;
				BindingExpressionBase? expression = BindingOperations.GetBindingExpressionBase(element, property);
				if (expression != null)
				{
					// Sources are updated before targets, so when both run, the view's current
					// values are written back first and then read again from the source.
					if (!doNotUpdateSources)
						expression.UpdateSource();
					if (!doNotUpdateTargets)
						expression.UpdateTarget();
				}
			}
		}
	}

	public static void UpdateBindingSources(this Application application)
	{
		foreach (object window in application.Windows)
		{
			((DependencyObject)window).UpdateBindingSources();
		}
	}

	public static void UpdateBindingTargets(this Application application)
	{
		foreach (object window in application.Windows)
		{
			((DependencyObject)window).UpdateBindingTargets();
		}
	}

	#endregion
}
