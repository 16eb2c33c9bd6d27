/*
 * Prints a media record to a path as PDF, optionally limited to a normalized layout range;
 * disposal is asynchronous.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Models;
using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.Media;

public interface IPdfPrinter : IAsyncDisposable
{
    Task Print(IMediaRecord record, string path, IExecutionStatus status);
    Task Print(IMediaRecord record, string path, Extent normalizedLayoutRange, IExecutionStatus status);
}
