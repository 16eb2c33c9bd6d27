using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Spatial;
using Colors = OblaRo.Graphics.Colors;

namespace OblaRo.Settings;

/// <summary>
/// Settings for <see cref="ExhibitStickerAnnotation.Style"/>.
/// </summary>
/// <remarks>
/// <para><b><u>Developer Note</u></b></para>
/// <para>
/// Settings shared between annotations of the given <see cref="AnnotationType"/> should be placed in
/// derivatives of these classes so that existing properties of these classes do not need to be changed.
/// This is to maintain backwards compatibility when reading older superdocs.
/// </para>
/// </remarks>
public class ExhibitStickerSettings : FilledAnnotationSettings
{
	/// <summary>
	/// Initializes a default instance of <see cref="ExhibitStickerSettings"/>.
	/// </summary>
	public ExhibitStickerSettings()
	{
		// SetDefaults is virtual but sealed in this class, so calling it from the constructor runs
		// only this class's body and the base chain it calls. The property initializer for Fields
		// has already run by this point.
		SetDefaults();
	}


	/// <summary>
	/// Sets default values for all settings.
	/// </summary>
	[MemberNotNull
	(
		nameof(Fields), nameof(Offset), nameof(Size), nameof(Scale), nameof(RoundedCornerRadius)
	)]
	public override sealed void SetDefaults()
	{
		// The base defaults run first so that the stroke and fill values set below replace the
		// base values rather than being replaced by them.
		base.SetDefaults();

		// Stickers default to a solid black border 12 units thick on a yellow fill, with no stroke
		// pattern.
		StrokePattern = null;
		StrokeColor = Colors.Black;
		StrokeThickness = 12f;

		FillColor = Colors.Yellow;

		// The label area defaults to 96 by 72 at a scale of 1, so the default annotation size is
		// also 96 by 72. A scale of (2, 1) would give 192 by 72.
		Size = new(96f, 72f);
		Scale = new(1f, 1f);
		RoundedCornerRadius = new(12f, 12f);

		// Fields is get-only, so defaults empty the existing list instead of replacing it.
		// Anything holding or observing that list keeps the same instance.
		Fields.Clear();
	}


	/// <summary>
	/// Gets/sets a list of the <see cref="ExhibitLabelField"/> to show within this sticker.
	/// </summary>
	public ObservableList<ExhibitLabelField> Fields { get; } = [];

	/// <summary>
	/// Gets/sets the <see cref="AnchorPoint"/> reference point for the <see cref="ExhibitStickerAnnotation"/> relative
	/// to the center of the annotated media.
	/// </summary>
	public AnchorPoint ReferencePoint { get; set; }

	/// <summary>
	/// Gets/sets the offset from the <see cref="ReferencePoint"/> of the <see cref="ExhibitStickerAnnotation"/> relative
	/// to the center of the annotated media.
	/// </summary>
	public Vector Offset { get; set; }

	/// <summary>
	/// Gets/sets the size of the exhibit sticker label area
	/// (annotation size is based on this size and <see cref="Scale"/>).
	/// </summary>
	public Size Size { get; set; }

	/// <summary>
	/// Gets/sets the scale to apply to the size to calculate the annotation size.
	/// </summary>
	public Vector Scale { get; set; }

	/// <summary>
	/// Gets/sets the rounded corner radius for the sticker label.
	/// </summary>
	public Size RoundedCornerRadius
	{
		get => _roundedCornerRadius;
		// Only RoundedCornerRadius raises a change notification through Notifier. The other
		// geometry properties are plain auto-properties and raise none.
		set => Notifier.SetProperty(ref _roundedCornerRadius, value, nameof(RoundedCornerRadius));
	}


	/// <inheritdoc/>
	public override sealed bool IsEquivalent(object? other, Tolerance tolerance) =>
			IsEquivalent(other, false, tolerance);

	/// <summary>
	/// Determines whether the given object is equivalent to these settings using the default offset tolerance,
	/// optionally ignoring size and position.
	/// </summary>
	public bool IsEquivalent(object? other, bool ignoreSize) =>
			IsEquivalent(other, ignoreSize, Tolerance.DefaultOffset);

	/// <summary>
	/// Determines whether the given object is equivalent to these settings, optionally ignoring size and position.
	/// </summary>
	public bool IsEquivalent(object? other, bool ignoreSize, Tolerance tolerance)
	{
		// The base comparison runs first, so a null or unrelated object is rejected by the base
		// rules before the type test below.
		if (!base.IsEquivalent(other, tolerance))
			return false;

		if (other is not ExhibitStickerSettings s)
			return false;

		// When ignoreSize is true, size, reference point and offset are all skipped. Scale, corner
		// radius and fields are still compared.
		if (!ignoreSize)
		{
			if (!Size.IsEquivalent(s.Size, tolerance))
				return false;
			// ReferencePoint is compared exactly, while the other geometry values are compared
			// within the tolerance.
			if (ReferencePoint != s.ReferencePoint)
				return false;
			if (!Offset.IsEquivalent(s.Offset, tolerance))
				return false;
		}

		if (!Scale.IsEquivalent(s.Scale, tolerance))
			return false;
		if (!RoundedCornerRadius.IsEquivalent(s.RoundedCornerRadius, tolerance))
			return false;

		// Fields are compared in order, so the same fields listed in a different order count as
		// different.
		return Fields.IsSequenceEquivalent(s.Fields, tolerance);
	}

	/// <inheritdoc/>
	public virtual void CopyTo(AnnotationSettings destination, bool copyPosition, bool deepCopy)
	{
		// The base copy always runs, even when destination is not sticker settings. In that case
		// only the base settings are transferred.
		base.CopyTo(destination, deepCopy);

		if (destination is ExhibitStickerSettings destinationStickerSettings)
		{
			// A shallow copy shares the same field items with the source. A deep copy gives the
			// destination its own clones of them.
			destinationStickerSettings.Fields.SetItems((deepCopy) ?
				Fields.ReadOnly.SelectClonesToReadOnly(deepCopy: true) : Fields.ReadOnly);
			destinationStickerSettings.RoundedCornerRadius = RoundedCornerRadius;
			destinationStickerSettings.Scale = Scale;
			destinationStickerSettings.Size = Size;
			// Position is copied only on request, so copying a style does not move an existing
			// sticker.
			if (copyPosition)
			{
				destinationStickerSettings.ReferencePoint = ReferencePoint;
				destinationStickerSettings.Offset = Offset;
			}
		}
	}

	/// <inheritdoc/>
	public sealed override void CopyTo(AnnotationSettings destination, bool deepCopy = false) =>
			CopyTo(destination, false, deepCopy);

	/// <inheritdoc/>
	public override void CopyTo(Annotation destination, bool deepCopy = false)
	{
		base.CopyTo(destination, deepCopy);

		// The corner radius is applied only when the annotation uses the sticker style and its
		// shape is a Rectangle. Other shapes keep their own radius.
		if ((destination.Style is ExhibitStickerStyle) &&
			(destination.Shape is Rectangle rectangle))
			rectangle.CornerRadius = RoundedCornerRadius;
	}


	/// <inheritdoc/>
	protected override void FillSerializableFields(IDataFields fields)
	{
		base.FillSerializableFields(fields);

		// These keys are the names used to read and write stored settings. Renaming a key stops
		// older saved values from loading into that property.
		fields.ForType<ExhibitStickerSettings>()
			.Add("Size", r => r.Size, (r, v) => r.Size = v)
			.Add("Scale", r => r.Scale, (r, v) => r.Scale = v)
			.Add("RoundedCornerRadius", r => r.RoundedCornerRadius, (r, v) => r.RoundedCornerRadius = v)
			.Add("ReferencePoint", r => r.ReferencePoint, (r, v) => r.ReferencePoint = v)
			.Add("Offset", r => r.Offset, (r, v) => r.Offset = v)

			.AddListField("Fields", r => r.Fields);
	}


	/// <inheritdoc/>
	public override AnnotationSettings CloneEmpty() => new ExhibitStickerSettings();


	private Size _roundedCornerRadius;
}
