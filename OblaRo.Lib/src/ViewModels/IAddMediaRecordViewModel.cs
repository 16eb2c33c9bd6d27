/*
 * Dialog view model with a nullable parent target, child index, source kind and an async
 * AddCurrent.
 */
using OblaRo.Models;

namespace OblaRo.ViewModels;

public interface IAddMediaRecordViewModel : IDialogViewModel
{
    Task AddCurrent();
    IParentRecord? TargetRecord  { get; set; }
    int TargetChildIndex  { get; set; }
    AddMediaBy SourceType  { get; set; }
}
