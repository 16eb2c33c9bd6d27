/*
 * Declares clipboard access for plain text and for record arrays. Setting either is awaitable, and
 * reading text is asynchronous while reading records is synchronous.
 */
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Services
{
    public interface IClipboardService
    {
        Task Set(string value);
        Task Set(IReadOnlyArray<IRecord> records);
        Task<ClipboardResult<string>> GetText();
        ClipboardResult<IReadOnlyArray<IRecord>> GetRecords();
        bool HasText { get; }
        bool HasRecords { get; }
    }
}
