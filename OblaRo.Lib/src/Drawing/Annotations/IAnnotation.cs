namespace OblaRo.Drawing.Annotations;

/// <summary>
/// An annotation drawn onto media or onto another annotation.
/// </summary>
public interface IAnnotation : IAnnotationDrawing
{
}
