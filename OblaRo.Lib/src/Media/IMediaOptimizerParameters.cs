namespace OblaRo.Media;

/// <summary>
/// The options of one kind of media optimization (PDF documents through qpdf, audio and video
/// through the encoder); the optimizer is chosen by the options' type.
/// </summary>
public interface IMediaOptimizerParameters
{
}
