/*
 * Dialog contract yielding a PublishLockDialogResult for the records to publish, with
 * AdmitL1AndContinue as an async action.
 */
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Models;

namespace OblaRo.ViewModels.Presentation
{
    public interface IPublishLockDialogViewModel : IDialogViewModel<PublishLockDialogResult>
    {
        Task AdmitL1AndContinue();
        IReadOnlyArray<IMediaRecord> RecordsToPublish { get; set; }
    }
}
