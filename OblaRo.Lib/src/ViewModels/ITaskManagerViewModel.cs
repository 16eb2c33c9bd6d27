/*
 * Dialog model that lists work items in an observable list with a main message and a footer
 * message.
 */
using OblaRo.Collections;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

public interface ITaskManagerViewModel : IDialogViewModel
{
    ObservableList<IWork> Work { get; }
    string Message { get; set; }
    string FooterMessage { get; set; }
}
