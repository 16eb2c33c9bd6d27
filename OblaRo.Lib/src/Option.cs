using OblaRo.Collections;

namespace OblaRo
{
	/// <summary>
	/// A named value that can be selected. Selection can be held locally or delegated to a getter
	/// and setter that keep it outside the option.
	/// </summary>
	public class Option<T> : ObservableObject
	{
		public event EventHandler? SelectedChanged;

		private readonly Action<T>? _isSelectedSetter;
		private readonly Func<T, bool>? _isSelectedGetter;
		private bool _isSelected;
		private string _name;

		public Option(T value,
			Action<T>? isSelectedSetter = null,
			Func<T, bool>? isSelectedGetter = null)
			: this(null, value, isSelectedSetter, isSelectedGetter)
		{
		}

		public Option(string? name, T value,
			Action<T>? isSelectedSetter = null,
			Func<T, bool>? isSelectedGetter = null)
		{
			_name = name ?? value?.ToString() ?? "None";
			Value = value;
			_isSelectedSetter = isSelectedSetter;
			_isSelectedGetter = isSelectedGetter;
		}

		public override string ToString() => Name;

		/// <summary>
		/// The exact runtime type must match; the values are compared by equivalence where they
		/// have it, otherwise by equality.
		/// </summary>
		public override bool IsEquivalent(object? other, Tolerance tolerance)
		{
			if (other?.GetType() != GetType() || other is not Option<T> option)
				return false;

			if (Value is IEquivalence equivalence)
				return equivalence.IsEquivalent(option.Value, tolerance);

			return EqualityComparer<T>.Default.Equals(Value, option.Value);
		}

		public void RaiseIsSelectedPropertyChanged()
		{
			OnPropertyChanged(nameof(IsSelected));
		}

		/// <summary>
		/// Tells bindings that the value changed inside, as Value itself never changes.
		/// </summary>
		public void RaiseValuePropertyChanged()
		{
			OnPropertyChanged(nameof(Value));
		}

		public string Name
		{
			get => _name;
			protected set => Notifier.SetProperty(ref _name, value);
		}

		public T Value { get; }

		public bool IsSelected
		{
			// When a getter is given, the local flag is ignored for reads.
			get => _isSelectedGetter?.Invoke(Value) ?? _isSelected;
			set
			{
				// Only selecting goes through the setter; deselecting only updates the local flag.
				if (value && _isSelectedSetter is not null)
				{
					_isSelectedSetter(Value);
					OnPropertyChanged(nameof(IsSelected));
				}
				else
				{
					Notifier.SetProperty(ref _isSelected, value);
				}

				Notifier.RaiseEvent(SelectedChanged, false);
			}
		}

		public bool IsDefault { get; set; }
	}

	/// <summary>
	/// A list of options; null entries are separators. The default option is kept at
	/// <see cref="DefaultValuePosition"/>, apart from the others.
	/// </summary>
	public class Options<T> : ObservableList<Option<T>?>
	{
		public event EventHandler<ItemEventArgs<Option<T>>>? ItemSelectedChanged;

		public Options()
		{
		}

		/// <summary>
		/// Starts with the given options, as a copy of another list.
		/// </summary>
		public Options(IEnumerable<Option<T>?> items)
			: base(items)
		{
		}

		public IReadOnlyArray<Option<T>> GetOptions()
		{
			return GetNonDefaultOptions();
		}

		/// <summary>
		/// Adds an option for the value, named by the value, as a collection initializer does.
		/// </summary>
		public void Add(T value) => Add(Option.Create(value));

		public void SetOptions(IReadOnlyArray<Option<T>> items)
		{
			SetItems(items);
		}

		public IReadOnlyArray<Option<T>> GetNonDefaultOptions()
		{
			return ReadOnly.Where(v => v?.IsDefault == false).Select(v => v!).ToReadOnly();
		}

		protected override void OnBeginChanging(ICollectionBuilder<Option<T>?> items)
		{
			base.OnBeginChanging(items);

			var defaultItem = items.LastOrDefault(i => i?.IsDefault ?? false)
				?? ReadOnly.LastOrDefault(i => i?.IsDefault ?? false);
			if (defaultItem is null)
				return;

			switch (DefaultValuePosition)
			{
				case OptionPosition.First:
					if (items.IndexOf(defaultItem) != 0)
					{
						items.Remove(defaultItem);
						while (items.Remove(null)) ;
						items.Insert(0, defaultItem);
						items.Insert(1, null);
					}
					break;

				case OptionPosition.Last:
					if (items.IndexOf(defaultItem) != items.Count - 1)
					{
						items.Remove(defaultItem);
						while (items.Remove(null)) ;
						items.Add(null);
						items.Add(defaultItem);
					}
					break;
			}
		}

		protected override void OnEndChanging(ICollectionChanges<Option<T>?> items)
		{
			base.OnEndChanging(items);

			foreach (var removed in items.Removed)
			{
				if (removed is not null)
					removed.SelectedChanged -= HandleItemSelected;
			}

			foreach (var added in items.Added)
			{
				if (added is not null)
					added.SelectedChanged += HandleItemSelected;
			}
		}

		private void HandleItemSelected(object? sender, EventArgs e)
		{
			if (sender is Option<T> item)
				Notifier.RaiseEvent(ItemSelectedChanged, ItemEventArgs.Create(item), false);
		}

		public OptionPosition DefaultValuePosition { get; set; }
	}

	public static class Option
	{
		public static Option<T> Create<T>(T value,
			Action<T>? isSelectedSetter = null,
			Func<T, bool>? isSelectedGetter = null)
		{
			return new Option<T>(value, isSelectedSetter, isSelectedGetter);
		}

		/// <summary>
		/// IsSelected is set after construction, so with no setter this only sets the local flag.
		/// </summary>
		public static Option<T> Create<T>(string name, T value, bool isSelected = false)
		{
			return new Option<T>(name, value)
			{
				IsSelected = isSelected
			};
		}

		public static Option<T> Create<T>(string name, T value,
			Action<T>? isSelectedSetter, Func<T, bool> isSelectedGetter)
		{
			return new Option<T>(name, value, isSelectedSetter, isSelectedGetter);
		}
	}
}
