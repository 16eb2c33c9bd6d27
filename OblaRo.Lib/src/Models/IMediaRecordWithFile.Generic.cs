namespace OblaRo.Models;

/// <summary>
/// A media record whose file opens as <typeparamref name="TFile"/>, such as an audiovisual file or
/// an imageable document.
/// </summary>
public interface IMediaRecordWithFile<out TFile> : IMediaRecordWithFile
    where TFile : class
{
}
