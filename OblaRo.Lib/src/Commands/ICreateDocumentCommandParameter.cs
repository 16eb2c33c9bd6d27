namespace OblaRo.Commands;

/// <summary>
///   Represents the parameter used by the <see cref="ICreateDocumentCommand"/>: the media records to group into a
///   new document.
/// </summary>

public interface ICreateDocumentCommandParameter : IRecordCommandParameter
{
}
