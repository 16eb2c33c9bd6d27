/*
 * Renders one print-job page into a DrawingVisual for preview through the page's WPF print
 * service. DrawContent takes its cancellation token from the status object, builds a preview model
 * from the print context, waits briefly, and then runs the actual drawing on the visual's
 * dispatcher. A cancelled draw hides the visual by setting its opacity to 0.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Data;
using System.Globalization;
using OblaRo.Printing;
using System.Windows.Threading;
using System.Threading.Tasks;
using OblaRo.ViewModels.Printing;
using OblaRo.Threading;
using OblaRo.Extensions;
using System.Threading;
using OblaRo.Services;



namespace OblaRo.Converters
{
   public sealed partial class PrinterPageToVisualConverter : IMultiValueConverter
   {
      PrintJobPage _current;
      DrawingVisual _currentVisual;
      CancellationTokenSource _currentCts;
      readonly object _lock = new object();



      public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
      {
         throw new NotImplementedException();
      }



      /// <summary>
      /// Returns quietly when the print service is not an IWpfPrintService; the cast to
      /// IPrintViewModelContext throws if the context does not implement it.
      /// </summary>
      async Task DrawContent(PrintJobPage page, DrawingVisual visual, IExecutionStatus status)
      {
         var token = status.CancellationToken;
         var service = page.PrintContext.PrintService as IWpfPrintService;
         if (service == null)
            return;


         var vm = ((IPrintViewModelContext)page.PrintContext).CreatePreviewModel();


         // A draw whose token is cancelled during this 100 ms wait never reaches the dispatcher.
         await Task.Delay(100);
         if (token.IsCancellationRequested)
            return;

         var dispatcher = visual.Dispatcher;
         if (dispatcher != null)
         {
            // InvokeAsync with an async lambda yields a DispatcherOperation wrapping a Task;
            // awaiting twice waits for the drawing itself to finish, not just for the lambda to
            // start. The visual is touched only on its own dispatcher thread.
            await await dispatcher.InvokeAsync
            (
               async () =>
               {
                  try
                  {
                     await service.DrawPage(page, vm, visual, 1d, status);

                     // A cancellation observed after DrawPage returns also hides the possibly
                     // incomplete visual.
                     if (token.IsCancellationRequested)
                        visual.Opacity = 0;
                  }
                  catch (OperationCanceledException)
                  {
                     // Only cancellation is handled here; any other exception from DrawPage
                     // reaches the caller of DrawContent.
                     visual.Opacity = 0;
                     return;
                  }//end try-catch



                  return;
               }
            );//end dispatcher
         }//end if
      }//end method

   }//end class
}//end ns
