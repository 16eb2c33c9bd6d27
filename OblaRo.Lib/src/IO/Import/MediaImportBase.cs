using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Dto;
using OblaRo.Models;
using OblaRo.Threading;
using System;
using System.Threading.Tasks;

namespace OblaRo.IO.Import
{
  /// <summary>
  /// Base type for importing media records.
  /// </summary>
  public abstract class MediaImportBase<TDto> : IMediaImport where TDto : DataTransferObject
  {
    /// <summary>
    /// Initializes the instance.
    /// </summary>
    public MediaImportBase(IReadOnlyArray<TDto> sources, IFileImport file)
    {
      // The sources array is stored by reference and not copied, so containment checks on DTOs
      // find the same instances the caller passed in.
      File = file;
      Sources = sources;

      // Everything starts empty rather than null, so IsEmpty and Concat can read the counts before
      // Import has run.
      DisplayName = string.Empty;
      ImportedMedia = ReadOnlyArray<IMediaRecord>.Empty;
      ImportedMediaKeys = ReadOnlyArray<MediaDatabaseKey>.Empty;
      Errors = ReadOnlyArray<Exception>.Empty;
    }

    /// <summary>
    /// Gets the owning file.
    /// </summary>
    public IFileImport File { get; }

    /// <summary>
    /// Gets the name of the module importing the data.
    /// </summary>
    public string DisplayName { get; set; }

    /// <summary>
    /// Gets the import context in which the data is located.
    /// </summary>
    public IImportContext ImportContext => File.ImportContext;

    /// <summary>
    /// Gets the set of DTO's being imported.
    /// </summary>
    /// <remarks>
    /// Using the direct collection reference as the container is a <see cref="DataTransferObject"/>
    /// is intentional, so our necessary <see cref="DataTransferObject.ContainedIn(Dto.DataTransferObject)"/>methods work.
    /// </remarks>
    public IReadOnlyArray<TDto> Sources { get; }

    /// <summary>
    /// Gets the set of media records that were successfully imported.
    /// </summary>
    public IReadOnlyArray<IMediaRecord> ImportedMedia { get; protected set; }

    /// <summary>
    /// Gets the set of media keys that were imported.
    /// </summary>
    public IReadOnlyArray<MediaDatabaseKey> ImportedMediaKeys { get; protected set; }

    /// <summary>
    /// Failures are collected here instead of being thrown, so one bad source does not end the
    /// whole import.
    /// </summary>
    public IReadOnlyArray<Exception> Errors { get; protected set; }

    /// <summary>
    /// The rule matches MediaImportResult.IsEmpty: a result counts as empty only when both media
    /// and keys are empty.
    /// </summary>
    public bool IsEmpty => ImportedMedia.Count == 0 && ImportedMediaKeys.Count == 0;

    public abstract Task Import(IExecutionStatus status);
  }
}
