/*
 * Writes a media record to an image file path, with or without explicit settings. Implementers are
 * asynchronously disposable, so callers await DisposeAsync when done.
 */
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using System;
using System.Threading.Tasks;

namespace OblaRo.Services
{
    public interface IImageWriter : IAsyncDisposable
    {
        Task Write(IMediaRecord record, string path, IExecutionStatus status);
        Task Write(IMediaRecord record, string path, ImageWriterSettings settings, IExecutionStatus status);
    }
}
