/*
 * Binds a property row to one field of one record. Value reads the field through
 * ConvertValueToString, and setting Value converts the text and runs SetValue without awaiting it.
 * SetValue checks whether the value changed, runs the overridable Validate, writes the field and
 * asks the view model to save the record. If the save fails or throws, it restores the previous
 * value.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Extensions;


namespace OblaRo.ViewModels
{
    public partial class WriteablePropertyValue : PropertyValue
    {
        public WriteablePropertyValue(string name, DataField field, IRecord record,
            PropertiesViewModel vm) :
            this(name, null, field, record, vm)
        { }


        /// <summary>
        /// The row is writeable, and editable as text, when the field has a setter.
        /// </summary>
        public WriteablePropertyValue(string name, string? value, DataField field, IRecord record,
            PropertiesViewModel vm) :
            base(name, value)
        {
            Field = field;
            Record = record;
            ViewModel = vm;
            IsWriteable = field.CanSetValue;
            CanEditAsText = IsWriteable;
        }


        public virtual Task ShowPopupEditor()
        {
            // The default has no popup, so it completes at once.
            return Task.CompletedTask;
        }


        // Refresh view when underlying values have changed.
        public void RefreshValue(string value)
        {
            // When the field has no setter, or there is no field, nothing changes and no
            // notification is raised.
            if (Field?.CanSetValue != true)
                return;

            if (Value != value)
                Field.SetValue(Record, ConvertValueFromString(value));

            OnPropertyChanged(nameof(Value));
        }


        protected virtual Task<bool> Validate(object value)
        {
            return Task.FromResult(true);
        }


        protected virtual string ConvertValueToString(object value)
        {
            return value?.ToString() ?? string.Empty;
        }


        protected virtual object ConvertValueFromString(string value)
        {
            return value;
        }


        protected async Task SetValue(object value)
        {
            if (Field?.CanSetValue != true)
                return;

            var previous = Field.GetValue(Record);

            var dirty = previous != value;
            // A string field that was null or empty and receives only whitespace counts as
            // unchanged, so blank input never triggers validation or a save.
            if (Field.Type == typeof(string) &&
                string.IsNullOrEmpty(previous as string) &&
                string.IsNullOrWhiteSpace(value as string))
            {
                dirty = false;
            }
            if (dirty)
            {
                if (await Validate(value))
                {
                    var didSave = false;
                    try
                    {
                        Field.SetValue(Record, value);
                        didSave = await ViewModel.SaveChanges(Record);
                    }
                    catch (Exception) { }
                    finally
                    {
                        // This covers both a save that reports failure and an exception from the
                        // setter or the save, which the catch above swallows.
                        if (!didSave)
                            Field.SetValue(Record, previous); // call the setter directly
                    }
                }
            }

            // The notification is raised whether or not anything was saved, so the view rereads
            // Value and shows what the field actually holds.
            OnPropertyChanged(nameof(Value));
        }


        protected PropertiesViewModel ViewModel { get; }


        protected IViewModelContext ViewModelContext => ViewModel.ViewModelContext;


        public IRecord Record { get; }


        public DataField Field { get; }


        public sealed override string Value
        {
            get
            {
                return ConvertValueToString(Field.GetValue(Record)) ?? string.Empty;
            }
            set
            {
                // The task is not awaited; faults go to HandleFaulted under the
                // background-operation log aspect.
                SetValue(ConvertValueFromString(value)).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            }
        }
    }
}
