/*
 * Media attributes with an editable rotation in degrees.
 */
using OblaRo.Collections;

namespace OblaRo.Models;

public interface IAnnotateableAttributes : IMediaAttributes
{
    float RotationDegrees { get; set; }
}
