/*
 * Carries a confirmed output path together with how a clash with an existing file is to be
 * handled, which defaults to Unknown when not given.
 */
#nullable enable annotations

using System.IO;
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.ViewModels;

#nullable restore

namespace OblaRo.Services;

public readonly struct OutputFilePathConfirmationResult
{
    public OutputFilePathConfirmationResult(string path, PathConflictHandling conflictHandling = PathConflictHandling.Unknown)
    {
        Path = path;
        ConflictHandling = conflictHandling;
    }

    public string Path { get; }
    public PathConflictHandling ConflictHandling { get; }
}
