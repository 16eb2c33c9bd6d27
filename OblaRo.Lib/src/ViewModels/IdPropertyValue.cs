/*
 * Checks edits to a record's ID before WriteablePropertyValue saves them. An ID is rejected with a
 * warning when it is blank, when a record that is not a Deposition has an ID that fails the
 * barcode check, or when the repository already holds a media record with that ID that is not this
 * one.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Data;
using OblaRo.Services;


namespace OblaRo.ViewModels
{
    public class IdPropertyValue : WriteablePropertyValue
    {
        public IdPropertyValue(DataField field, IRecord record, PropertiesViewModel vm)
            : base("ID", field, record, vm) { }


        protected override async Task<bool> Validate(object value)
        {
            if (!ViewModelContext.Case.TryHold(out var caseContext))
                return false;

            try
            {
                var id = value as string;
                // Deposition records skip the barcode format check and need only a non-blank ID.
                var isMediaRecord = Record is Deposition;

                if (string.IsNullOrWhiteSpace(id) ||
                    (!isMediaRecord && !BarcodeHelper.IsValidId(id)))
                {
                    var warning = $"The media ID '{value}' is not valid." + Str.Nl2 +
                        "Please use a valid ID consisting only of letters and numbers.";
                    await ViewModel.NavigationService.ShowWarningDialog(warning, "Error");
                    return false;
                }

                var repo = caseContext.Repository;
                IReadOnlyArray<IMediaRecord> res;
                using (var r = await repo.OpenRead())
                {
                    res = await r.FindByMediaId(id);
                }

                var found = res.Count > 0;
                // Exactly one hit that is equivalent to this record means the ID is already this
                // record's own, so it is allowed. Two or more hits are rejected even if one of
                // them is this record.
                var match = res.Count == 1 && res[0].IsEquivalent(Record);

                if (found && !match)
                {
                    var warning = $"The media ID '{value}' is already in use. {Str.Nl2}" +
                        "Please choose a different media ID.";

                    await ViewModel.NavigationService.ShowWarningDialog(warning, "Error");
                    return false;
                }

                return true;
            }
            finally
            {
                caseContext?.Dispose();
            }
        }
    }
}
