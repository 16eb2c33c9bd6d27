using System;
using System.Linq;

using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Graphics.Text;

namespace OblaRo.ViewModels
{
  /// <summary>
  /// Exposes one exhibit label field for editing; each selection setter writes its value through to
  /// the bound field, so the preview reflects what the user picks.
  /// </summary>
  public class ExhibitLabelFieldViewModel : ItemViewModel<ExhibitLabelField>
  {
    private Option<ExhibitLabelContent> _selectedContent;
    private Option<ExhibitNumberContent> _selectedExhibitNumberContent;
    private Option<float> _selectedFontSize;
    private Option<String> _selectedFontFamily;
    private Boolean _isBold;
    private Boolean _isItalic;
    private Int32 _labelNumber;

    /// <summary>
    /// The choices are built here and the current ones are read from the field; they are stored
    /// without going through the setters, so making the view model writes nothing back to the
    /// field.
    /// </summary>
    public ExhibitLabelFieldViewModel(ExhibitLabelField item, ExhibitStickerViewModel owner)
      : base(item, owner.ViewModelContext)
    {
      Owner = owner;

      ContentOptions = new Options<ExhibitLabelContent>(new[]
      {
        Option.Create("Blank", ExhibitLabelContent.Blank),
        Option.Create("Case Name", ExhibitLabelContent.CaseName),
        Option.Create("Custom Text", ExhibitLabelContent.CustomText),
        Option.Create("Exhibit Number", ExhibitLabelContent.ExhibitNumber)
      });

      ExhibitNumberContentOptions = new Options<ExhibitNumberContent>(new[]
      {
        Option.Create("Media ID", ExhibitNumberContent.MediaId),
        Option.Create("Name", ExhibitNumberContent.Name),
        Option.Create("Bates Number", ExhibitNumberContent.BatesNumber),
        Option.Create("Incremented Number", ExhibitNumberContent.IncrementedNumber)
      });

      // The families are those installed on the system.
      FontFamilyOptions = new Options<String>(
        owner.ViewModelContext.OblaRoContext.SystemInfo.FontFamilies.ReadOnly.Select(f => new Option<String>(f)));

      var format = item.TextStyle.Format;
      _selectedContent = ContentOptions.FirstOrDefault(o => o?.Value == item.Content);
      _selectedExhibitNumberContent = ExhibitNumberContentOptions.FirstOrDefault(o => o?.Value == item.ExhibitNumberContent);
      _selectedFontFamily = FontFamilyOptions.FirstOrDefault(o => o?.Value == format.FontFamily);
      _selectedFontSize = FontSizes.FirstOrDefault(o => o?.Value == format.FontSize)
        ?? BlankFontSizes.FirstOrDefault(o => o?.Value == format.FontSize);
      _isBold = format.Weight >= TextWeight.Bold;
      _isItalic = format.IsItalic;
    }

    protected override void BindItem(ExhibitLabelField item)
    {
      base.BindItem(item);

      // The subscription has to match the one removed in UnbindItem. If it is missing, a rebound
      // view model keeps refreshing the preview for a field it no longer shows.
      item.Changed += Item_Changed;
    }

    private void Item_Changed(Object sender, EventArgs e)
    {
      // Prefix and suffix text live only on the field, so these flags can only follow its Changed
      // event.
      OnPropertyChanged(nameof(HasPrefix));
      OnPropertyChanged(nameof(HasSuffix));

      // Any edit to the field can come quickly, for example while typing the prefix, so the
      // refresh is throttled here instead of running on each change.
      Owner.RefreshPreviewThrottled();
    }

    protected override void UnbindItem(ExhibitLabelField item)
    {
      base.UnbindItem(item);

      item.Changed -= Item_Changed;
    }

    public Boolean IsBlankSelected =>
      SelectedContent?.Value == ExhibitLabelContent.Blank;

    public Boolean IsCaseNameSelected =>
      SelectedContent?.Value == ExhibitLabelContent.CaseName;

    public Boolean IsCustomTextSelected =>
      SelectedContent?.Value == ExhibitLabelContent.CustomText;

    public Boolean IsExhibitNumberSelected =>
      SelectedContent?.Value == ExhibitLabelContent.ExhibitNumber;

    public Boolean IsExhibitNumberUsingDocName =>
      SelectedExhibitNumberContent?.Value == ExhibitNumberContent.Name;

    public Boolean IsExhibitNumberUsingDocID =>
      SelectedExhibitNumberContent?.Value == ExhibitNumberContent.MediaId;

    public Boolean IsExhibitNumberUsingDocBates =>
      SelectedExhibitNumberContent?.Value == ExhibitNumberContent.BatesNumber;

    public Boolean IsExhibitNumberIncremented =>
      SelectedExhibitNumberContent?.Value == ExhibitNumberContent.IncrementedNumber;

    public Boolean HasPrefix => !String.IsNullOrEmpty(Item.PrependValue);

    public Boolean HasSuffix => !String.IsNullOrEmpty(Item.AppendValue);

    public ExhibitStickerViewModel Owner { get; }
    public Options<ExhibitLabelContent> ContentOptions { get; }
    public Options<ExhibitNumberContent> ExhibitNumberContentOptions { get; }
    public Options<String> FontFamilyOptions { get; }

    public Option<ExhibitNumberContent> SelectedExhibitNumberContent
    {
      get => _selectedExhibitNumberContent;
      set
      {
        // Returns early when the value is unchanged, so re-selecting the same option neither
        // writes to the field nor refreshes the preview.
        if (!Notifier.SetProperty(ref _selectedExhibitNumberContent, value, out _))
        {
          return;
        }

        // A null selection still clears the Is... flags and refreshes the preview, but the field
        // keeps its previous number source.
        if (value != null)
        {
          Item.ExhibitNumberContent = value.Value;
        }

        // The input controls that use this + IsGenerated option enabling
        // still haven't updated yet, because the setter action is still running, so
        // be need to do some manual property update notifications
        // for derived properties.
        OnPropertyChanged(nameof(IsExhibitNumberIncremented));
        OnPropertyChanged(nameof(IsExhibitNumberUsingDocBates));
        OnPropertyChanged(nameof(IsExhibitNumberUsingDocID));
        OnPropertyChanged(nameof(IsExhibitNumberUsingDocName));

        // Refreshes right away instead of through the throttled path, so a new number source shows
        // at once. A fault in the refresh is only logged and never reaches the setter.
        Owner.RefreshPreview()
          .HandleFaulted(LogAspect.Tasks_BackgroundOperation);

        OnPropertyChanged(nameof(SelectedExhibitNumberContent));
      }
    }

    public Option<String> SelectedFontFamily
    {
      get => _selectedFontFamily;
      set
      {
        if (!Notifier.SetProperty(ref _selectedFontFamily, value, out _))
        {
          return;
        }

        if (value != null)
        {
          // This writes into the format object that already exists, so nothing announces the
          // change until the raise that follows.
          Item.TextStyle.Format.FontFamily = value.Value;
          // This changes a property within the FormatSettings object
          // (it's not assinging a new value to SelectedStyle) so we need
          // to manually raise the event (this usually only happens
          // in response to Settings after the ViewModel has already updated its properties).
          Item.TextStyle.RaiseFormatPropertyChanged();
        }

        Owner.RefreshPreview()
          .HandleFaulted(LogAspect.Tasks_BackgroundOperation);

        OnPropertyChanged(nameof(SelectedFontFamily));
      }
    }

    public Options<float> FontSizes { get; } = new Options<float>
    {
      6f,
      7f,
      8f,
      9f,
      10f,
      11f,
      12f,
      13f,
      14f,
      15f,
      16f,
      18f,
      20f,
      22f,
      24f,
      28f,
      32f      
    };

    private static Options<float> DefaultFontSizes { get; } = new Options<float>
    {
      6f,
      7f,
      8f,
      9f,
      10f,
      11f,
      12f,
      13f,
      14f,
      15f,
      16f,
      18f,
      20f,
      22f,
      24f,
      28f,
      32f      
    };

    /// <summary>
    /// Copies every default size from 6 through 32 and then adds the larger sizes from 36 upward,
    /// so a blank field can use much bigger type than other content.
    /// </summary>
    public Options<float> BlankFontSizes { get; } = new Options<float>(DefaultFontSizes)
    {
      36f,
      44f,
      48f,
      56f,
      64f,
      72f,
      84f,
      96f,
      108f,
      120f,
      144f,
      160f,
      196f,
      224f
    };


    public Option<ExhibitLabelContent> SelectedContent
    {
      get => _selectedContent;
      set
      {
        if (!Notifier.SetProperty(ref _selectedContent, value, out _))
        {
          return;
        }

        if (value != null)
        {
          Item.Content = value.Value;
        }

        OnPropertyChanged(nameof(IsBlankSelected));
        OnPropertyChanged(nameof(IsCaseNameSelected));
        OnPropertyChanged(nameof(IsCustomTextSelected));
        OnPropertyChanged(nameof(IsExhibitNumberSelected));

        OnPropertyChanged(nameof(SelectedContent));
      }
    }

    public Option<float> SelectedFontSize
    {
      get => _selectedFontSize;
      set
      {
        // The font size is written to the format, then the format change is raised and the preview
        // refreshed, like the font family.
        if (!Notifier.SetProperty(ref _selectedFontSize, value, out _))
        {
          return;
        }

        if (value != null)
        {
          Item.TextStyle.Format.FontSize = value.Value;
          Item.TextStyle.RaiseFormatPropertyChanged();
        }

        Owner.RefreshPreview()
          .HandleFaulted(LogAspect.Tasks_BackgroundOperation);

        OnPropertyChanged(nameof(SelectedFontSize));
      }
    }

    public Boolean IsBold
    {
      get => _isBold;
      set
      {
        if (!Notifier.SetProperty(ref _isBold, value, out _))
        {
          return;
        }

        // 700 and 400 are the conventional bold and normal weights; unchecking Bold always resets
        // to 400, even if the field started at another weight.
        var weight = value ? TextWeight.Bold : TextWeight.Normal;

        Item.TextStyle.Format.Weight = weight;

        // Trigger .Item setter to update DataGrid,
        // since we've modified styles preferences
        // that aren't bound implicitly like form input controls.
        OnPropertyChanged(nameof(Item));

        OnPropertyChanged(nameof(IsBold));
      }
    }

    public Boolean IsItalic
    {
      get => _isItalic;
      set
      {
        if (!Notifier.SetProperty(ref _isItalic, value, out _))
        {
          return;
        }

        Item.TextStyle.Format.IsItalic = value;

        // Trigger .Item setter to update DataGrid,
        // since we've modified styles preferences
        // that aren't bound implicitly like form input controls.
        OnPropertyChanged(nameof(Item));

        OnPropertyChanged(nameof(IsItalic));
      }
    }

    public Int32 LabelNumber
    {
      get => _labelNumber;
      set
      {
        // This only stores the number and notifies the view. It never writes to the field and
        // never refreshes the preview.
        if (!Notifier.SetProperty(ref _labelNumber, value, out _))
        {
          return;
        }

        OnPropertyChanged(nameof(LabelNumber));
      }
    }
  }
}
