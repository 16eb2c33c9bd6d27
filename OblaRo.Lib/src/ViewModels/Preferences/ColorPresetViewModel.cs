using MvvmCross.Base;
using MvvmCross.ViewModels;
using OblaRo.Commands;
using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Preferences
{
    /// <summary>
    /// A view model representing a color preset.
    /// </summary>
    public class ColorPresetViewModel : ViewModelBase
    {
        private Color _color;
        private int _preset;

        /// <summary>
        /// Initializes a new instance of the <see cref="ColorPresetViewModel"/> class.
        /// </summary>
        /// <param name="command">The color preset command.</param>
        /// <param name="viewModelContext">The view model context.</param>
        public ColorPresetViewModel(IHotkeyCommand command, IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            this.Command = command;
            // A deep clone, so the preset's hotkey can be edited without changing the command's
            // hotkey until it is applied.
            this.Hotkey = command.Hotkey.Clone(true);

            this.AppSettings = command.CommandContext.AppSettings;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // The display text is built from the preset index, so changing Preset changes how the
            // item is listed.
            return $"Color Preset #{this.Preset}";
        }

        /// <summary>
        /// Gets the application settings.
        /// </summary>
        public IAppSettings AppSettings { get; }
        /// <summary>
        /// Gets the color preset command.
        /// </summary>
        public IHotkeyCommand Command { get; }
        /// <summary>
        /// Gets the hotkey.
        /// </summary>
        public IHotkey Hotkey { get; }

        /// <summary>
        /// Gets and sets the color of the preset.
        /// </summary>
        public Color Color
        {
            get => this._color;
            set => this.Notifier.SetProperty(ref this._color, value);
        }
        /// <summary>
        /// Gets and sets the preset index.
        /// </summary>
        public int Preset
        {
            get => this._preset;
            set => this.Notifier.SetProperty(ref this._preset, value);
        }
    }
}
