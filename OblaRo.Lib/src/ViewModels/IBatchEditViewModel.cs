/*
 * Dialog view model with a string value provider field, untyped items and a flag suppressing ID
 * validation.
 */
using OblaRo.Collections;
using OblaRo.Data;

namespace OblaRo.ViewModels;

public interface IBatchEditViewModel : IDialogViewModel
{
    IValueProvider<string> Field { get; set; }
    IReadOnlyArray<object> Items { get; set; }
    bool SuppressIDValidation { get; set; }
}
