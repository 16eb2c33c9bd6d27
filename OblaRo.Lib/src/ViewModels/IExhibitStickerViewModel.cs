using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.ViewModels;

/// <summary>
/// An interface for a view-providing model that prompts the user for exhibit sticker settings.
/// </summary>
public interface IExhibitStickerViewModel : IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
{
	/// <summary>
	/// Gets the exhibit sticker settings to apply.
	/// </summary>
	ExhibitStickerSettings GetStickerSettings();

	/// <summary>
	/// Gets the settings for a custom template.
	/// </summary>
	ExhibitStickerSettings CustomTemplateSettings { get; }

	/// <summary>
	/// Gets the placements.
	/// </summary>
	List<ExhibitStickerPlacement> Placements { get; }

	/// <summary>
	/// Gets or sets a value indicating whether any selection of settings apply to all placements.
	/// </summary>
	bool AreFieldsApplyToAll { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the sticker color should be applied to all placements.
	/// </summary>
	bool IsSelectedColorApplyToAll { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the sticker stroke thickness should be applied to all placements.
	/// </summary>
	bool IsStrokeThicknessApplyToAll { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the corner radius should be applied to all placements.
	/// </summary>
	bool IsCornerRadiusApplyToAll { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the scale should be applied to all placements.
	/// </summary>
	bool IsScaleApplyToAll { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the user can delete all stickerson all pages.
	/// </summary>
	bool CanDeleteAllStickers { get; set; }
}
