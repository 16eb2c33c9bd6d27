namespace OblaRo.Drawing.Animation;

/// <summary>
/// A scene that presents a designation: its video with the designated transcript text.
/// </summary>
public interface IDesignationAnimation : IMediaAnimation
{
}
