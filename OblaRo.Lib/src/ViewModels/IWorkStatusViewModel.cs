/*
 * Declares a view model pairing a work queue with a settable current work item.
 */
using OblaRo.Threading;

namespace OblaRo.ViewModels
{
   public interface IWorkStatusViewModel : IViewModel
   {
      IWorkQueue  Queue { get; }
      IWork       Work  { get; set; }
   }
}
