/*
 * Three prompt dialogs, for numbers, timecodes and date-times, each override PrepareValue to
 * classify the entered text into flags (empty, unparseable, above or below range) that combine
 * into IsValid. PrepareValue clears its flags first and sets at most one of the empty and parse
 * flags. It always returns the text unchanged. Each flag setter also raises IsValid and, where it
 * applies, IsOutOfRange, so bindings on the combined properties refresh. The typed value
 * properties parse Value on demand and fall back to a default when it cannot be used.
 */
using OblaRo.Extensions;

namespace OblaRo.ViewModels;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(INumericPromptDialogViewModel))]
public class NumericPromptDialogViewModel : PromptDialogViewModel, INumericPromptDialogViewModel {

  #region Initialization

  public NumericPromptDialogViewModel(IViewModelContext viewModelContext) : base(viewModelContext) {
  }

  #endregion
  #region Data Validation

  protected override string? PrepareValue(string? v) {
    IsOutOfRangeAbove = false;
    IsOutOfRangeBelow = false;
    IsNaN = false;
    IsEmpty = false;

    // Whitespace counts as empty, and the early return leaves both range flags cleared.
    if (string.IsNullOrWhiteSpace(v)) {
      IsEmpty = true;
      return v;
    }

    // Parsing uses the current culture, so the accepted decimal separator follows the user's
    // settings.
    if (!decimal.TryParse(v, out var decimalValue)) {
      IsNaN = true;
      return v;
    }

    var decimalPlaces = AllowedDecimalPlaces;

    // Truncates toward zero to AllowedDecimalPlaces before the range check. With 2 places the
    // factor is 100 and the step 0.01, so 3.14159 − (3.14159 % 0.01) gives 3.14. Likewise −3.14159
    // gives −3.14, because the remainder keeps the dividend's sign. With 0 places nothing is
    // truncated.
    if (decimalPlaces > 0) {
      var factor = (decimal)Math.Pow(10, decimalPlaces);

      decimalValue -= decimalValue % (1 / factor);
    }

    // Only these checks see the truncated number. With Maximum 10 and 2 places, "10.004" is in
    // range, yet NumericValue still parses the text as 10.004.
    if (decimalValue > Maximum) {
      IsOutOfRangeAbove = true;
    }

    if (decimalValue < Minimum) {
      IsOutOfRangeBelow = true;
    }

    return v;
  }

  #endregion
  #region Bindable Properties

  public bool IsValid => !IsNaN && !IsOutOfRange && !IsEmpty;

  public bool IsNaN {
    get => _isNaN;
    set {
      if (!Notifier.SetProperty(ref _isNaN, value, out _, true, nameof(IsNaN)))
        return;

      OnPropertyChanged(nameof(IsValid));
      OnPropertyChanged(nameof(IsNaN));
    }
  }

  public bool IsEmpty {
    get => _isEmpty;
    set {
      if (!Notifier.SetProperty(ref _isEmpty, value, out _, true, nameof(IsEmpty)))
        return;

      OnPropertyChanged(nameof(IsValid));
      OnPropertyChanged(nameof(IsEmpty));
    }
  }

  public bool IsOutOfRangeAbove {
    get => _isOutOfRangeAbove;
    set {
      if (!Notifier.SetProperty(ref _isOutOfRangeAbove, value, out _, true, nameof(IsOutOfRangeAbove)))
        return;

      OnPropertyChanged(nameof(IsValid));
      OnPropertyChanged(nameof(IsOutOfRange));
      OnPropertyChanged(nameof(IsOutOfRangeAbove));
    }
  }

  public bool IsOutOfRangeBelow {
    get => _isOutOfRangeBelow;
    set {
      if (!Notifier.SetProperty(ref _isOutOfRangeBelow, value, out _, true, nameof(IsOutOfRangeBelow)))
        return;

      OnPropertyChanged(nameof(IsValid));
      OnPropertyChanged(nameof(IsOutOfRange));
      OnPropertyChanged(nameof(IsOutOfRangeBelow));
    }
  }

  public bool IsOutOfRange
    => IsOutOfRangeAbove || IsOutOfRangeBelow;

  public decimal Maximum {
    get => _maximum;
    set => Notifier.SetProperty(ref _maximum, value);
  }

  public decimal Minimum {
    get => _minimum;
    set => Notifier.SetProperty(ref _minimum, value);
  }

  /// <summary>
  /// Plain auto-property without change notification; it is read only inside PrepareValue.
  /// </summary>
  public int AllowedDecimalPlaces { get; set; }

  public decimal NumericValue {
    // Returns 0 instead of parsing whenever any flag marks the text invalid, including an
    // out-of-range number.
    get => IsValid ? decimal.Parse(Value!) : 0;
    set => Value = value.ToString();
  }

  #endregion
  #region Fields

  bool _isOutOfRangeAbove;
  bool _isOutOfRangeBelow;
  bool _isNaN;
  bool _isEmpty;

  /// <summary>
  /// The default bounds admit any value from −999,999,999 to 999,999,999 unless callers narrow
  /// them.
  /// </summary>
  decimal _maximum = 999999999;
  decimal _minimum = -999999999;

  #endregion
}

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ITimecodePromptDialogViewModel))]
public class TimecodePromptDialogViewModel : PromptDialogViewModel, ITimecodePromptDialogViewModel {
  #region Conversions

  /// <summary>
  /// Accepts plain seconds, or colon-separated parts filled in from the right. "90" and "1:30" both
  /// mean one minute thirty seconds, while "1:02:03" is hours, minutes and seconds. Returns null
  /// when parsing fails or the seconds overflow a TimeSpan.
  /// </summary>
  static TimeSpan? StringToTimecode(string s) {
    var timecodeString = s;
    var colonCount = s.Count(c => c == ':');

    // A bare number, fractions included, goes through TimeSpan.FromSeconds and is rendered as
    // d.hh:mm:ss.fff so the final TimeSpan.TryParse reads it back.
    if (colonCount == 0 && double.TryParse(timecodeString, out var seconds)) {
      try {
        timecodeString = TimeSpan.FromSeconds(seconds).ToString(@"d\.hh\:mm\:ss\.fff");
      } catch (OverflowException) {
        return null;
      }
    } else if (colonCount < 2) {
      // TimeSpan.TryParse reads "1:30" as hours and minutes, so one colon gets a single "00:"
      // prefix ("00:1:30"). Text with no colons that is not a number gets two prefixes and is left
      // to the final parse.
      timecodeString = "00:" + timecodeString;

      if (colonCount < 1) {
        timecodeString = "00:" + timecodeString;
      }
    }

    return TimeSpan.TryParse(timecodeString, out var time) ? time : null;
  }

  static string TimecodeToString(TimeSpan timecode) {
    // The day part is written only from one day up; 90 seconds gives 00:01:30.000.
    if (timecode.TotalDays >= 1) {
      return timecode.ToString(@"d\.hh\:mm\:ss\.fff");
    }

    return timecode.ToString(@"hh\:mm\:ss\.fff");
  }

  #endregion
  #region Initialization

  public TimecodePromptDialogViewModel(IViewModelContext viewModelContext) : base(viewModelContext) {
  }

  #endregion
  #region Data Validation

  protected override string? PrepareValue(string? v) {
    IsOutOfRangeAbove = false;
    IsOutOfRangeBelow = false;
    IsBadFormat = false;
    IsEmpty = false;

    if (string.IsNullOrWhiteSpace(v)) {
      IsEmpty = true;
      return v;
    }

    if (StringToTimecode(v) is not { } time) {
      IsBadFormat = true;
      return v;
    }

    // Builds a readable caption from the non-zero parts, e.g. "1:02:03.5" gives "1 hour, 2
    // minutes, 3.50 seconds". It is reached only for parseable text, so other input leaves the
    // previous caption in place.
    var strings = new List<string>();

    // Whole days come from TotalDays, since Hours covers only the remainder below 24.
    if (time.TotalDays >= 1)
      strings.Add(Humanizer.ToQuantityExtensions.ToQuantity("day", Math.Floor(time.TotalDays)));

    if (time.Hours >= 1)
      strings.Add(Humanizer.ToQuantityExtensions.ToQuantity("hour", time.Hours));

    if (time.Minutes >= 1)
      strings.Add(Humanizer.ToQuantityExtensions.ToQuantity("minute", time.Minutes));

    if (time.Seconds > 0 || time.Milliseconds > 0) {
      var seconds = (double)time.Seconds + ((double)time.Milliseconds / 1000d);

      // Whole seconds use the default format, and 1 to 9 milliseconds use three decimals so they
      // still show. Larger fractions use two decimals.
      if (time.Milliseconds < 1) {
        strings.Add(Humanizer.ToQuantityExtensions.ToQuantity("second", seconds));
      } else if (time.Milliseconds < 10) {
        strings.Add(Humanizer.ToQuantityExtensions.ToQuantity("second", seconds, "N3"));
      } else {
        strings.Add(Humanizer.ToQuantityExtensions.ToQuantity("second", seconds, "N2"));
      }
    }

    TimecodeCaption = strings.Join(", ");

    // The defaults are the TimeSpan extremes, so nothing is out of range until callers set the
    // bounds.
    if (time > Maximum) {
      IsOutOfRangeAbove = true;
    }

    if (time < Minimum) {
      IsOutOfRangeBelow = true;
    }

    return v;
  }

  #endregion
  #region Bindable Properties

  public bool IsValid => !IsBadFormat && !IsOutOfRange && !IsEmpty;

  public bool IsBadFormat {
    get => _isBadFormat;
    set {
      if (!Notifier.SetProperty(ref _isBadFormat, value, out _, true, nameof(IsBadFormat)))
        return;

      OnPropertyChanged(nameof(IsValid));
      OnPropertyChanged(nameof(IsBadFormat));
    }
  }

  public bool IsEmpty {
    get => _isEmpty;
    set {
      if (!Notifier.SetProperty(ref _isEmpty, value, out _, true, nameof(IsEmpty)))
        return;

      OnPropertyChanged(nameof(IsValid));
      OnPropertyChanged(nameof(IsEmpty));
    }
  }

  public bool IsOutOfRangeAbove {
    get => _isOutOfRangeAbove;
    set {
      if (!Notifier.SetProperty(ref _isOutOfRangeAbove, value, out _, true, nameof(IsOutOfRangeAbove)))
        return;

      OnPropertyChanged(nameof(IsValid));
      OnPropertyChanged(nameof(IsOutOfRange));
      OnPropertyChanged(nameof(IsOutOfRangeAbove));
    }
  }

  public bool IsOutOfRangeBelow {
    get => _isOutOfRangeBelow;
    set {
      if (!Notifier.SetProperty(ref _isOutOfRangeBelow, value, out _, true, nameof(IsOutOfRangeBelow)))
        return;

      OnPropertyChanged(nameof(IsValid));
      OnPropertyChanged(nameof(IsOutOfRange));
      OnPropertyChanged(nameof(IsOutOfRangeBelow));
    }
  }

  public bool IsOutOfRange
    => IsOutOfRangeAbove || IsOutOfRangeBelow;

  public TimeSpan Maximum {
    get => _maximum;
    set => Notifier.SetProperty(ref _maximum, value);
  }

  public TimeSpan Minimum {
    get => _minimum;
    set => Notifier.SetProperty(ref _minimum, value);
  }

  public TimeSpan TimecodeValue {
    // Falls back to a zero TimeSpan when the text does not parse. Unlike NumericValue it does not
    // consult IsValid, so an out-of-range time is still returned.
    get => StringToTimecode(Value!) is { } time ? time : default;
    set => Value = TimecodeToString(value);
  }

  public string TimecodeCaption {
    get => _timecodeCaption;
    set => Notifier.SetProperty(ref _timecodeCaption, value);
  }

  #endregion
  #region Fields

  bool _isOutOfRangeAbove;
  bool _isOutOfRangeBelow;
  bool _isEmpty;
  bool _isBadFormat;

  TimeSpan _maximum = TimeSpan.MaxValue;
  TimeSpan _minimum = TimeSpan.MinValue;

  string _timecodeCaption = string.Empty;

  #endregion
}

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IDateTimePromptDialogViewModel))]
public class DateTimePromptDialogViewModel : PromptDialogViewModel, IDateTimePromptDialogViewModel {

  #region Initialization

  public DateTimePromptDialogViewModel(IViewModelContext viewModelContext) : base(viewModelContext) {
  }

  #endregion
  #region Data Validation

  protected override string? PrepareValue(string? v) {
    IsBadFormat = false;
    IsEmpty = false;

    if (string.IsNullOrWhiteSpace(v)) {
      IsEmpty = true;
      return v;
    }

    // Parsing uses the current culture, and no range is checked, so any parseable date-time is
    // valid.
    if (!DateTime.TryParse(v, out var date)) {
      IsBadFormat = true;
      return v;
    }

    // The caption uses the culture's long date and long time forms and is refreshed only for
    // parseable text.
    DateTimeCaption = date.ToLongDateString() + " " + date.ToLongTimeString();

    return v;
  }

  #endregion
  #region Bindable Properties

  public bool IsValid => !IsBadFormat && !IsEmpty;

  public bool IsBadFormat {
    get => _isBadFormat;
    set {
      if (!Notifier.SetProperty(ref _isBadFormat, value, out _, true, nameof(IsBadFormat)))
        return;

      OnPropertyChanged(nameof(IsValid));
      OnPropertyChanged(nameof(IsBadFormat));
    }
  }

  public bool IsEmpty {
    get => _isEmpty;
    set {
      if (!Notifier.SetProperty(ref _isEmpty, value, out _, true, nameof(IsEmpty)))
        return;

      OnPropertyChanged(nameof(IsValid));
      OnPropertyChanged(nameof(IsEmpty));
    }
  }

  public DateTime DateTimeValue {
    // Yields DateTime.MinValue for empty or unparseable text.
    get => IsValid ? DateTime.Parse(Value!) : DateTime.MinValue;
    set => Value = value.ToTranscriptDateTimeString(false);
  }

  public string DateTimeCaption {
    get => _dateTimeCaption;
    set => Notifier.SetProperty(ref _dateTimeCaption, value);
  }

  #endregion
  #region Fields

  bool _isEmpty;
  bool _isBadFormat;

  string _dateTimeCaption = string.Empty;

  #endregion
}
