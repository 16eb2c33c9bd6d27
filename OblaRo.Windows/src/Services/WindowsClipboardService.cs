/*
 * Keeps copied records in process memory and puts a plain-text form of them on the Windows
 * clipboard. Every Windows Forms clipboard call runs through the main-thread dispatcher. Each Set
 * first clears the stored records, so records read back always come from the most recent Set.
 * Deleted records are filtered out when records are read or checked, not when they are stored.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Windows.Services
{
    /// <summary>
    /// As a singleton, the one stored record array is shared by every consumer of the clipboard
    /// service.
    /// </summary>
    [ServiceRegistration(
        ServiceInstanceScope.Singleton,
        typeof(IClipboardService)
    )]
    public class WindowsClipboardService : ClipboardService
    {
        public WindowsClipboardService(
            IClipboardSerializer serializer,
            Lazy<IOblaRoContext> oblaRoContext
        ) : base(serializer, oblaRoContext)
        {
        }

        /// <summary>
        /// Clearing the records first means a later GetRecords reports no records after a string
        /// was copied.
        /// </summary>
        public override async Task Set(string value)
        {
            ClipboardRecords = ReadOnlyArray<IRecord>.Empty;
            await OblaRoContext.MainThreadDispatcher.InvokeAsync(
                () => System.Windows.Forms.Clipboard.SetDataObject(value)
            );
        }

        public override Task Set(IReadOnlyArray<IRecord> records)
        {
            ClipboardRecords = ReadOnlyArray<IRecord>.Empty;
            // For null or empty input the records stay empty and the system clipboard is not
            // touched, so any text already on it remains.
            if (records == null || records.Count == 0)
            {
                return Task.CompletedTask;
            }
            ClipboardRecords = records;

            return OblaRoContext.MainThreadDispatcher.InvokeAsync(
                () =>
                {
                    // If the records are of mixed types, neither branch sets text and an empty
                    // data object is placed on the clipboard.
                    var obj = new System.Windows.Forms.DataObject();
                    if (records.All(r => r is IMediaRecord))
                    {
                        IEnumerable<string> barcodes =
                            records
                                .Cast<IMediaRecord>()
                                .Select(r => r.Barcode);
                        var barcodesStr =
                            string.Join(Str.Nl, barcodes);
                        obj.SetText(barcodesStr);
                    }
                    if (records.All(r => r is Notebook))
                    {
                        // A notebook gives its attachment's barcode, or else its name, and null
                        // values are dropped. For example, one notebook with attachment barcode
                        // "A1" and one without an attachment named "N" give "A1", then Str.Nl,
                        // then "N".
                        IEnumerable<string> barcodes =
                            records
                                .Cast<Notebook>()
                                .Select(
                                    r => r.Attachment?.Barcode ??
                                        r.Name
                                )
                                .WhereNotNull();
                        var barcodesStr =
                            string.Join(Str.Nl, barcodes);
                        obj.SetText(barcodesStr);
                    }

                    System.Windows.Forms.Clipboard.SetDataObject(obj);
                }
            );
        }

        /// <summary>
        /// Returns a failed result when the clipboard has no text or GetText returns null.
        /// </summary>
        public override Task<ClipboardResult<string>>
            GetText()
        {
            return OblaRoContext.MainThreadDispatcher.InvokeAsync(
                () =>
                {
                    if (System.Windows.Forms.Clipboard
                        .ContainsText())
                    {
                        var text =
                            System.Windows.Forms.Clipboard
                                .GetText();
                        if (text != null)
                        {
                            return new ClipboardResult<string>(
                                true,
                                text
                            );
                        }
                    }
                    return new ClipboardResult<string>(
                        false
                    );
                }
            );
        }

        public override
            ClipboardResult<IReadOnlyArray<IRecord>>
            GetRecords()
        {
            // If every stored record has been deleted since it was copied, the result is empty and
            // a failed result is returned.
            var result =
                ClipboardRecords?
                    .Where(r => !r.IsDeleted)
                    .ToReadOnly();
            if (result == null || result.Count == 0)
            {
                return new ClipboardResult<IReadOnlyArray
                    <IRecord>
                >(
                    false
                );
            }
            return new ClipboardResult<IReadOnlyArray<IRecord>
            >(
                true,
                result
            );
        }

        private IReadOnlyArray<IRecord> ClipboardRecords { get; set; }

        public override bool HasText =>
            System.Windows.Forms.Clipboard.ContainsText();

        /// <summary>
        /// The comparison with true turns a null record array into false.
        /// </summary>
        public override bool HasRecords =>
            ClipboardRecords?
                .Where(r => !r.IsDeleted)
                .Any() ==
            true;
    }
}
