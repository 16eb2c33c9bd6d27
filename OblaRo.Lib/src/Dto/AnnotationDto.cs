/*
 * Converts Annotation drawing objects to and from an XML-serializable form. The constructor
 * captures the base drawing data plus the fields of each subtype: the source, connector, child
 * annotations, sync flag, corner radius and stroke thickness of a callout; the text of a text
 * annotation; and any media effects. CopyTo writes these back onto an existing annotation, and a
 * value that was not captured leaves the destination's own value in place.
 */
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Extensions;
using System.Linq;
using System.Xml.Serialization;

namespace OblaRo.Dto
{
  [XmlType("Annotation")]
  public class AnnotationDto : DrawingBaseDto<Annotation>
  {
    #region Constructor

    public AnnotationDto() : base($"{nameof(Annotation)}")
    {
    }

    public AnnotationDto(Annotation annotation) : base(annotation, nameof(Annotation))
    {
      if (annotation is CalloutAnnotation callout)
      {
        Source = new DrawingDto(callout.Source);
        Annotations = callout.Children.Annotations.ReadOnly.SelectToArray(a => new AnnotationDto(a));
        this.IsSyncingAnnotationsWithMedia = Dto.Create(callout.IsSyncingAnnotationsWithMedia);

        if (callout.Connector != null)
        {
          Connector = new DrawingDto(callout.Connector);
        }

        // Corner radius is recorded only when a Shape was captured, and stroke thickness only when
        // a Stroke style exists.
        if (Shape != null)
        {
          Shape.CornerRadius = Dto.Create(callout.CornerRadius);
        }

        if (Style?.Stroke != null)
        {
          Style.Stroke.Thickness = Dto.Create(callout.StrokeThickness);
        }
      }

      if (annotation is TextAnnotation text)
      {
        Text = Dto.Create(text.Text);
      }

      // MediaEffects stays null when the annotation has none.
      if (annotation.MediaEffects.Any())
      {
        MediaEffects = annotation.MediaEffects.Select(e => new EffectDto(e)).ToArray();
      }
    }

    #endregion Constructor

    public override void CopyTo(Annotation destination, bool deepCopy = false)
    {
      // Base drawing data is copied first, then each subtype check adds its own values on top.
      base.CopyTo(destination, deepCopy);

      if (destination is TextAnnotation textAnnotation &&
          Text.TryGetValue(out var text))
      {
        textAnnotation.Text = text;
      }

      if (destination is CalloutAnnotation callout)
      {
        if (Connector.TryCreate(out var connector))
        {
          connector.CopyTo(callout.Connector);
        }
        if (Source.TryCreate(out var source))
        {
          source.CopyTo(callout.Source);
        }

        // The "== true" test treats a null Shape the same as an absent value, so the assignment is
        // skipped.
        if (Shape?.CornerRadius.TryGetValue(out var cornerRadius) == true)
        {
          callout.CornerRadius = cornerRadius;
        }

        if (Style?.Stroke?.Thickness.TryGetValue(out var strokeThickness) == true)
        {
          callout.StrokeThickness = strokeThickness;
        }
      }

      if (destination is AnnotatedAnnotation annotated)
      {
        // Without a stored flag, the destination keeps its current sync setting, and that setting
        // still decides below whether the children are copied.
        if (IsSyncingAnnotationsWithMedia != null)
        {
          annotated.IsSyncingAnnotationsWithMedia = IsSyncingAnnotationsWithMedia.Value;
        }

        //Don't copy over annotations if they are going to be sync'ed anyway
        // ReSharper disable once InvertIf
        if (!annotated.IsSyncingAnnotationsWithMedia &&
            Annotations.TryCreateEach(out var items, false))
        {
          // Children are added after any the destination already holds.
          annotated.Children.AddRange(items);
        }
      }

      if (MediaEffects.TryCreateEach(out var effects, false))
      {
        // Effects are appended to the destination's existing effects.
        destination.MediaEffects.AddRange(effects);
      }
    }

    #region Property -- MediaEffects

    public EffectDto[] MediaEffects { get; set; }

    #endregion

    #region CalloutProperties

    public ValueDto<bool> IsSyncingAnnotationsWithMedia { get; set; }

    public DrawingDto Connector { get; set; }

    public DrawingDto Source { get; set; }

    public AnnotationDto[] Annotations { get; set; }

    #endregion

    #region TextProperties

    public StringDto Text { get; set; }

    #endregion
  }
}
