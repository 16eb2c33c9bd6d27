/*
 * Shows a record's date-time field as local-time text while the field itself holds universal time.
 * The popup editor seeds a date-time prompt from the media record's admission time and, when
 * confirmed, converts the choice back to universal time and passes it to SetValue, which validates
 * and saves.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using OblaRo;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Extensions;


namespace OblaRo.ViewModels
{
    public class DateTimePromptPropertyValue : WriteablePropertyValue
    {
        public DateTimePromptPropertyValue(string name, DataField field, IRecord record,
            PropertiesViewModel vm)
            : base(name, GetValueString(field, record), field, record, vm)
        {
            HasPopupEditor = true;
            ShowPopupCaption = "Edit Date and Time";
            // This replaces the base constructor's choice, which turns text editing on whenever
            // the field has a setter, so edits come only through the popup.
            CanEditAsText = false;
        }


        public override async Task ShowPopupEditor()
        {
            if (!ViewModelContext.Case.TryHold(out var caseContext))
                return;

            try
            {
                if (Record is IMediaRecord r)
                {
                    var vm = ViewModel.CreateDateTimePrompt();
                    // With no admission time recorded, the prompt starts at the current local
                    // time.
                    vm.DateTimeValue = r.AdmittedOn?.ToLocalTime() ?? DateTime.Now;
                    vm.DisplayName = "Edit Date and Time";
                    vm.Prompt = "Please enter a date and time:";
                    if (await vm.ShowDialog() == DialogResult.Yes)
                    {
                        await SetValue(vm.DateTimeValue.ToUniversalTime());
                    }
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                caseContext?.Dispose();
            }
        }


        protected sealed override object ConvertValueFromString(string value)
        {
            return DateTime.TryParse(value, null, DateTimeStyles.AssumeLocal, out var dt) ?
                dt : null;
        }


        protected sealed override string ConvertValueToString(object value)
        {
            return value is DateTime dt ? dt.ToLocalTime().ToString() : string.Empty;
        }


        /// <summary>
        /// This runs before the base constructor, so it reads the field directly; a value that is
        /// not a DateTime gives an empty string.
        /// </summary>
        protected static string GetValueString(DataField field, IRecord record)
        {
            return (field.GetValue(record) as DateTime?)?.ToLocalTime().ToString() ?? string.Empty;
        }
    }
}
