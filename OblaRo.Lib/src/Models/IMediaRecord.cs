namespace OblaRo.Models;

/// <summary>
/// Represents an OblaRo media type.
/// </summary>
public interface IMediaRecord : ICaseRecord
{
    /// <summary>
    /// Occurs when the barcode property of the record has changed.
    /// </summary>
    event EventHandler BarcodeChanged;

    /// <summary>
    /// Source record this media draws from, when it has one.
    /// </summary>
    IMediaSourceRecord MediaSourceRecord { get; }

    /// <summary>
    /// Gets a string representation of the media's name.
    /// </summary>
    /// <param name="labelSettings">
    /// Specify this parameter to get a string representation of the media's
    /// name with a specification other than the media's label settings.
    /// </param>
    string GetLabel(OblaRo.Settings.IMediaLabelSettings? labelSettings = null);
    /// <summary>
    /// Read-only here; changes raise BarcodeChanged.
    /// </summary>
    string Barcode { get; }
    /// <summary>
    /// Identifier of the media; distinct from the database PrimaryKey.
    /// </summary>
    MediaId MediaId { get; }
    MediaType MediaType { get; set; }
    /// <summary>
    /// IsAdmitted and AdmittedOn describe admission together; AdmittedOn is null when there is no
    /// admission date.
    /// </summary>
    bool IsAdmitted { get; }
    DateTime? AdmittedOn { get; }
    IMediaAttributes Attributes { get; }
}
