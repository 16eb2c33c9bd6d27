/*
 * Defines observable settings for how media items are labeled at four levels and, for the tree
 * view, how level-one items are sorted. The generic base holds the four label field masks and the
 * page line font weight, and its setters raise LabelChanged before PropertyChanged. The tree class
 * adds a sort field and direction with their own SortChanged event. SetDefaults and CopyTo chain
 * from the derived class into the base, so an override must call the base to keep label values in
 * step.
 */
using OblaRo.Models;
using System;

namespace OblaRo.Settings;

/// <summary>
/// A new tree settings instance applies defaults in its constructor, so it starts sorted by barcode
/// ascending with the base label defaults.
/// </summary>
public class MediaTreeSettings : MediaLabelSettingsBase<MediaTreeSettings>
{
    private MediaSortField _l1SortField;
    private bool _isL1SortedAscending;

    public MediaTreeSettings()
    {
        // SetDefaults is sealed, so no further subclass can override this virtual call made from
        // the constructor before that subclass's own fields are initialized.
        SetDefaults();
    }

    public sealed override void SetDefaults()
    {
        // The base runs first, so the label masks and font weight are set before the sort values;
        // every assignment goes through a setter and can raise change events.
        base.SetDefaults();
        L1SortField = MediaSortField.Barcode;
        IsL1SortAscending = true;
    }

    public override void CopyTo(MediaTreeSettings destination, bool deepCopy = false)
    {
        // The base copies the four label masks and the font weight; only the sort pair is added
        // here.
        base.CopyTo(destination, deepCopy);
        destination.L1SortField = L1SortField;
        destination.IsL1SortAscending = IsL1SortAscending;
    }

    protected void OnSortChanged() => SortChanged?.Invoke(this, EventArgs.Empty);

    public event EventHandler SortChanged;

    public MediaSortField L1SortField
    {
        get => _l1SortField;
        set
        {
            // When SetProperty returns false, neither SortChanged nor PropertyChanged fires;
            // otherwise SortChanged is raised first, then PropertyChanged.
            if (!Notifier.SetProperty(ref _l1SortField, value, out _, true, nameof(L1SortField))) return;
            OnSortChanged();
            OnPropertyChanged(nameof(L1SortField));
        }
    }

    public bool IsL1SortAscending
    {
        get => _isL1SortedAscending;
        set
        {
            // Uses the same order as the sort field: SortChanged is raised, then PropertyChanged,
            // and nothing fires when SetProperty returns false.
            if (!Notifier.SetProperty(ref _isL1SortedAscending, value, out _, true, nameof(IsL1SortAscending))) return;
            OnSortChanged();
            OnPropertyChanged(nameof(IsL1SortAscending));
        }
    }
}

public class MediaLabelSettings : MediaLabelSettingsBase<MediaLabelSettings>
{
    /// <summary>
    /// Each read builds and returns a new instance.
    /// </summary>
    public static IMediaLabelSettings Name
    {
        get
        {
            var settings = new MediaLabelSettings();
            // SetDefaults is called explicitly because this class has no constructor that does it;
            // it sets the font weight to bold before the four masks are replaced with Name alone.
            settings.SetDefaults();
            settings.L1LabelFields = MediaLabelField.Name;
            settings.L2LabelFields = MediaLabelField.Name;
            settings.L3LabelFields = MediaLabelField.Name;
            settings.L4LabelFields = MediaLabelField.Name;
            return settings;
        }
    }
}

/// <summary>
/// The self-referencing constraint lets CopyTo take the concrete derived type as its destination,
/// and new() allows TSelf to be created generically.
/// </summary>
public class MediaLabelSettingsBase<TSelf> : Settings<TSelf>, IMediaLabelSettings
    where TSelf : MediaLabelSettingsBase<TSelf>, new()
{
    private MediaLabelField _l1LabelFields;
    private MediaLabelField _l2LabelFields;
    private MediaLabelField _l3LabelFields;
    private MediaLabelField _l4LabelFields;

    private int _pageLineFontWeight;

    public override void SetDefaults()
    {
        L1LabelFields = MediaLabelField.Barcode | MediaLabelField.Name;
        // Level two is the only default that adds BatesNumber to barcode and name.
        L2LabelFields = MediaLabelField.Barcode | MediaLabelField.Name | MediaLabelField.BatesNumber;
        L3LabelFields = MediaLabelField.Barcode | MediaLabelField.Name;
        L4LabelFields = MediaLabelField.Barcode | MediaLabelField.Name;
        PageLineFontWeight = Constants.FontWeightBold;
    }

    public override void CopyTo(TSelf destination, bool deepCopy = false)
    {
        // Values go through the destination's setters, so the destination raises its own events
        // for each value its SetProperty accepts.
        destination.L1LabelFields = L1LabelFields;
        destination.L2LabelFields = L2LabelFields;
        destination.L3LabelFields = L3LabelFields;
        destination.L4LabelFields = L4LabelFields;

        destination.PageLineFontWeight = PageLineFontWeight;
    }

    protected void OnLabelChanged() => LabelChanged?.Invoke(this, EventArgs.Empty);

    public event EventHandler LabelChanged;

    public MediaLabelField L1LabelFields
    {
        get => _l1LabelFields;
        set
        {
            if (!Notifier.SetProperty(ref _l1LabelFields, value, out _, true, nameof(L1LabelFields))) return;
            OnLabelChanged();
            OnPropertyChanged(nameof(L1LabelFields));
        }
    }

    public MediaLabelField L2LabelFields
    {
        get => _l2LabelFields;
        set
        {
            if (!Notifier.SetProperty(ref _l2LabelFields, value, out _, true, nameof(L2LabelFields))) return;
            OnLabelChanged();
            OnPropertyChanged(nameof(L2LabelFields));
        }
    }

    public MediaLabelField L3LabelFields
    {
        get => _l3LabelFields;
        set
        {
            if (!Notifier.SetProperty(ref _l3LabelFields, value, out _, true, nameof(L3LabelFields))) return;
            OnLabelChanged();
            OnPropertyChanged(nameof(L3LabelFields));
        }
    }

    public MediaLabelField L4LabelFields
    {
        get => _l4LabelFields;
        set
        {
            if (!Notifier.SetProperty(ref _l4LabelFields, value, out _, true, nameof(L4LabelFields))) return;
            OnLabelChanged();
            OnPropertyChanged(nameof(L4LabelFields));
        }
    }

    public int PageLineFontWeight
    {
        get => _pageLineFontWeight;
        set
        {
            // A font weight change also raises LabelChanged, so label listeners react to it as
            // they do to the masks.
            if (!Notifier.SetProperty(ref _pageLineFontWeight, value, out _, true, nameof(PageLineFontWeight))) return;
            OnLabelChanged();
            OnPropertyChanged(nameof(PageLineFontWeight));
        }
    }
}
