/*
 * Implements the clipboard service on the Windows Forms clipboard, keeping copied records in
 * memory and putting only a text rendering of them on the system clipboard. Both Set methods and
 * GetText run through the main thread dispatcher, while HasText reads the clipboard on the calling
 * thread. Setting plain text clears the stored records, so GetRecords and HasRecords report only
 * the latest record copy, minus records since marked deleted.
 */
#nullable enable

using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.Services;

[ServiceRegistration(ServiceInstanceScope.Singleton, new[] { typeof(IClipboardService) })]
public class WindowsFormsClipboardService(IClipboardSerializer serializer, Lazy<IOblaRoContext> oblaRoContext) : ClipboardService(serializer, oblaRoContext)
{
	// Instead of importing those records to this app, we just store them
	// internally, and return them when asked for them.
	IReadOnlyArray<IRecord>? ClipboardRecords { get; set; } = ReadOnlyArray<IRecord>.Empty;

	public override async Task Set(string value)
	{
		// Cleared first so records from an earlier copy are not returned once text replaces the
		// clipboard.
		ClipboardRecords = ReadOnlyArray<IRecord>.Empty;

		await OblaRoContext.MainThreadDispatcher
			.InvokeAsync(() => Clipboard.SetDataObject((object)value));
	}

	public override Task Set(IReadOnlyArray<IRecord> records)
	{
		ClipboardRecords = ReadOnlyArray<IRecord>.Empty;

		// A null or empty list leaves the store empty and does not touch the system clipboard.
		if (records is null || records.Count is 0)
		{
			return Task.CompletedTask;
		}

		ClipboardRecords = records;

		return OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
		{
			var dataObject = new DataObject();

			// Mixed record types get a data object without text; two notebooks, one with
			// attachment barcode A1 and one unattached named N, become A1 and N joined by Str.Nl.
			if (records.All(r => r is IMediaRecord))
			{
				var clipboardBarcodes = records.Cast<IMediaRecord>().Select(r => r.Barcode);
				var clipboardText = string.Join(Str.Nl, clipboardBarcodes);
				dataObject.SetText(clipboardText);
			}

			if (records.All(r => r is Notebook))
			{
				var clipboardNotebooks = records.Cast<Notebook>().Select(r => r.Attachment?.Barcode ?? r.Name);
				var clipboardText = string.Join(Str.Nl, clipboardNotebooks.WhereNotNull());
				dataObject.SetText(clipboardText);
			}

			Clipboard.SetDataObject((object)dataObject);
		});
	}

	public override Task<ClipboardResult<string?>> GetText()
	{
		return OblaRoContext.MainThreadDispatcher
			.InvokeAsync(() =>
			{
				if (Clipboard.ContainsText() is true && Clipboard.GetText() is string text)
				{
					return new ClipboardResult<string?>(true, text);
				}
				else
				{
					return new ClipboardResult<string?>(false, null);
				}
			});
	}

	public override ClipboardResult<IReadOnlyArray<IRecord>?> GetRecords()
	{
		// Deleted records are filtered at read time, so an all-deleted store reports failure.
		var result = ClipboardRecords?.Where(r => !r.IsDeleted).ToReadOnly();

		if (result is null || result.Count is 0)
		{
			return new(false, null);
		}

		return new(true, result);
	}

	public override bool HasText => Clipboard.ContainsText();
	public override bool HasRecords => ClipboardRecords?.Where(r => !r.IsDeleted).Any() == true;
}
