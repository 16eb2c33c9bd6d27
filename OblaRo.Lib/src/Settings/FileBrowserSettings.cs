/*
 * Stores which optional columns a file browser shows. By default the size and type columns are
 * visible and both date columns are hidden. Because the generic base is typed to this class,
 * CopyTo receives a FileBrowserSettings and copies each flag without a type check.
 */
namespace OblaRo.Settings;

public class FileBrowserSettings : Settings<FileBrowserSettings>
{
  private bool _isSizeColumnVisible;
  private bool _isTypeColumnVisible;
  private bool _isCreatedDateColumnVisible;
  private bool _isModifiedDateColumnVisible;

  public FileBrowserSettings()
  {
    SetDefaults();
  }

  /// <summary>
  /// Every flag is set here. There is no base.SetDefaults call, so resetting touches only these
  /// four values.
  /// </summary>
  public sealed override void SetDefaults()
  {
    IsSizeColumnVisible = true;
    IsTypeColumnVisible = true;
    IsCreatedDateColumnVisible = false;
    IsModifiedDateColumnVisible = false;
  }

  public override void CopyTo(FileBrowserSettings destination, bool deepCopy = false)
  {
    base.CopyTo(destination, deepCopy);

    // The destination must not be null, since each flag is assigned straight onto it. The order of
    // these four assignments does not matter.
    destination.IsSizeColumnVisible = IsSizeColumnVisible;
    destination.IsTypeColumnVisible = IsTypeColumnVisible;
    destination.IsModifiedDateColumnVisible = IsModifiedDateColumnVisible;
    destination.IsCreatedDateColumnVisible = IsCreatedDateColumnVisible;
  }

  public bool IsSizeColumnVisible
  {
    get => _isSizeColumnVisible;
    set => this.Notifier.SetProperty(ref _isSizeColumnVisible, value);
  }

  public bool IsTypeColumnVisible
  {
    get => _isTypeColumnVisible;
    set => this.Notifier.SetProperty(ref _isTypeColumnVisible, value);
  }

  public bool IsModifiedDateColumnVisible
  {
    get => _isModifiedDateColumnVisible;
    set => this.Notifier.SetProperty(ref _isModifiedDateColumnVisible, value);
  }

  public bool IsCreatedDateColumnVisible
  {
    get => _isCreatedDateColumnVisible;
    set => this.Notifier.SetProperty(ref _isCreatedDateColumnVisible, value);
  }
}
