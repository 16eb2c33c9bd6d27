/*
 * Represents a selectable choice that wraps a struct value and a display name, and a list of such
 * choices that keeps a default choice at one end and reports its items' selection changes.
 * Selection can be delegated to a setter and getter keyed by the value; otherwise a local flag is
 * used. While a change is being built, the list separates the default item from the others with a
 * null entry. It weakly subscribes to each added item's SelectedChanged so it can raise
 * ItemSelectedChanged.
 */
using OblaRo.Extensions;
using System;
using System.Collections.Generic;
using OblaRo.Spatial;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Input;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.ViewModels;

namespace OblaRo
{
	public class ValueOption<TValue> : ObservableObject where TValue : struct
	{
		public event EventHandler? SelectedChanged;

		public ValueOption(TValue value,
			Action<TValue>? isSelectedSetter = null,
			Func<TValue, bool>? isSelectedGetter = null)
		{
			_name = AutoName(value);
			Value = value;
			_isSelectedSetter = isSelectedSetter;
			_isSelectedGetter = isSelectedGetter;
		}

		public ValueOption(string? name, TValue value,
			Action<TValue>? isSelectedSetter = null,
			Func<TValue, bool>? isSelectedGetter = null)
		{
			_name = name ?? string.Empty;
			Value = value;
			_isSelectedSetter = isSelectedSetter;
			_isSelectedGetter = isSelectedGetter;
		}

		public override string ToString()
		{
			return Name ?? base.ToString();
		}

		/// <summary>
		/// Only an exact runtime type match can be equivalent. The values are compared with
		/// TryCheckEquivalence under the tolerance first, and plain default equality is used only
		/// when that gives no result.
		/// </summary>
		public override bool IsEquivalent(object? other, Tolerance tolerance)
		{
			if (other?.GetType() != GetType())
				return false;

			if (other is not ValueOption<TValue> value)
				return false;

			if (this.Value.TryCheckEquivalence(value.Value, tolerance, out var isEquivalent))
				return isEquivalent;

			return EqualityComparer<TValue>.Default.Equals(this.Value, value.Value);
		}

		/// <summary>
		/// Raises the IsSelected notification without setting anything, for when the state the
		/// getter reads changes outside this object.
		/// </summary>
		public void RaiseIsSelectedPropertyChanged()
		{
			OnPropertyChanged(nameof(IsSelected));
		}

		/// <summary>
		/// Zero floats give "None", and 2.5f gives "2.5 pt". A size with a zero side gives "None",
		/// because that case is tested before the square one. A 3 by 3 size gives "3 pt", and 3 by
		/// 4.5 gives "3 x 4.5 pt". Other types use ToString.
		/// </summary>
		private static string AutoName(object? value)
		{
			switch (value)
			{
				case float floatValue when floatValue.IsEquivalentToZero():
				case null:
					return "None";

				case float floatValue:
					return $"{floatValue:0.##} pt";

				case Size size when size.Width.IsEquivalentToZero() || size.Height.IsEquivalentToZero():
					return "None";

				case Size size when size.Width.IsEquivalent(size.Height):
					return $"{size.Width:0.##} pt";

				case Size size:
					return $"{size.Width:0.##} x {size.Height:0.##} pt";

				default:
					return value.ToString();
			}
		}

		private readonly Action<TValue>? _isSelectedSetter;
		private readonly Func<TValue, bool>? _isSelectedGetter;
		private bool _isSelected;
		private string _name;

		public string Name
		{
			get => _name;
			protected set => Notifier.SetProperty(ref _name, value);
		}

		public TValue Value { get; }

		public bool IsSelected
		{
			get
			{
				// When a getter is supplied, only it decides, and the local flag is ignored.
				return _isSelectedGetter?.Invoke(Value) ?? _isSelected;
			}
			set
			{
				// Only selecting goes through the setter. Deselecting just clears the local flag,
				// which a supplied getter still overrides on reads.
				if (value && _isSelectedSetter is not null)
				{
					_isSelectedSetter(Value);
					OnPropertyChanged(nameof(IsSelected));
				}
				else
				{
					Notifier.SetProperty(ref _isSelected, value);
				}
				// Raised on every set, even when the value did not change.
				Notifier.RaiseEvent(SelectedChanged, false);
			}
		}

		/// <summary>
		/// Marks the item that ValueOptions moves to one end and leaves out of
		/// GetNonDefaultOptions.
		/// </summary>
		public bool IsDefault { get; set; }
	}

	public class ValueOptions<TValue> : ObservableList<ValueOption<TValue>> where TValue : struct
	{
		public event EventHandler<ItemEventArgs<ValueOption<TValue>>>? ItemSelectedChanged;

		public IReadOnlyArray<ValueOption<TValue>> GetOptions()
		{
			return GetNonDefaultOptions();
		}

		public void SetOptions(IReadOnlyArray<ValueOption<TValue>> items)
		{
			SetItems(items);
		}

		public IReadOnlyArray<ValueOption<TValue>> GetNonDefaultOptions()
		{
			// Excludes the default item and the null separators; WhereNotNull only narrows the
			// type.
			return ReadOnly.Where(v => v?.IsDefault == false).WhereNotNull().ToReadOnly();
		}

		/// <summary>
		/// The default item is looked for in the incoming items first, then in the current list, in
		/// which case it is added to the incoming items. If it is not already at the chosen end, it
		/// and every null are removed, then it is reinserted with a single null beside it. For
		/// example, with First, [a, D, b] becomes [D, null, a, b], and with Last it becomes [a, b,
		/// null, D]. Any other position moves nothing.
		/// </summary>
		protected override void OnBeginChanging(ICollectionBuilder<ValueOption<TValue>> items)
		{
			base.OnBeginChanging(items);

			var defaultItem = items.LastOrDefault(i => i?.IsDefault ?? false);
			if (defaultItem is null)
			{
				defaultItem = ReadOnly.LastOrDefault(i => i?.IsDefault ?? false);
				if (defaultItem is null)
					return;
			}
			switch (DefaultValuePosition)
			{
				case OptionPosition.First:
					if (items.IndexOfEquivalent(defaultItem) != 0)
					{
						items.Remove(defaultItem);
						while (items.Remove(null)) ;
						items.Insert(0, defaultItem);
						items.Insert(1, null);
					}
					break;

				case OptionPosition.Last:
					if (items.IndexOfEquivalent(defaultItem) != items.Count - 1)
					{
						items.Remove(defaultItem);
						while (items.Remove(null)) ;
						items.Add(null);
						items.Add(defaultItem);
					}
					break;
			}
		}

		protected override void OnEndChanging(ICollectionChanges<ValueOption<TValue>> items)
		{
			base.OnEndChanging(items);

			// Null separators are skipped; only added items are subscribed.
			foreach (ValueOption<TValue>? add in items.Added)
			{
				if (add is null)
					continue;

				add.WeakSubscribe(nameof(ValueOption<TValue>.SelectedChanged), HandleItemSelected);
			}
		}

		/// <summary>
		/// A sender that is not a ValueOption&lt;TValue&gt; becomes null through the as cast, and
		/// Guard.IsNotNull rejects it.
		/// </summary>
		private void HandleItemSelected(object? sender, EventArgs e)
		{
			var item = sender as ValueOption<TValue>;
			Guard.IsNotNull(item);

			Notifier.RaiseEvent(ItemSelectedChanged, ItemEventArgs.Create(item), false);
		}

		public OptionPosition DefaultValuePosition { get; set; }
	}

	public static class ValueOption
	{
		public static ValueOption<TValue> Create<TValue>(TValue value,
			Action<TValue>? isSelectedSetter = null,
			Func<TValue, bool>? isSelectedGetter = null)
			where TValue : struct
		{
			return new ValueOption<TValue>(value, isSelectedSetter, isSelectedGetter);
		}

		/// <summary>
		/// Assigns through IsSelected, so with no setter or getter it only stores the flag, and
		/// SelectedChanged is raised before anyone can subscribe.
		/// </summary>
		public static ValueOption<TValue> Create<TValue>(string name, TValue value, bool isSelected = false)
			where TValue : struct
		{
			return new ValueOption<TValue>(name, value)
				{
					IsSelected = isSelected
				};
		}

		/// <summary>
		/// Unlike the other overloads, this one requires a getter.
		/// </summary>
		public static ValueOption<TValue> Create<TValue>(string name, TValue value,
			Action<TValue>? isSelectedSetter, Func<TValue, bool> isSelectedGetter)
			where TValue : struct
		{
			return new ValueOption<TValue>(name, value, isSelectedSetter, isSelectedGetter);
		}
	}
}
