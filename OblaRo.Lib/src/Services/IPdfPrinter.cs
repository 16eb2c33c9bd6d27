/*
 * Prints a media record to a path asynchronously, optionally limited to a normalized layout
 * Extent; instances are disposed asynchronously.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Models;
using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.Services;

public interface IPdfPrinter : IAsyncDisposable
{
    Task Print(IMediaRecord record, string path, IExecutionStatus status);
    Task Print(IMediaRecord record, string path, Extent normalizedLayoutRange, IExecutionStatus status);
}
