/*
 * Produces a DrawingVisual preview for a print page from two bound values: a hosting element and a
 * PrinterPageInfo. It caches one page and its visual, and returns the cached visual while the
 * bound page stays equivalent. On a page change it cancels any drawing still running, creates a
 * fresh visual, starts drawing it asynchronously, and returns it right away so it fills in as
 * drawing completes. The cached page, visual and cancellation source are shared state, and _lock
 * guards them.
 */
namespace OblaRo.Windows.Converters
{
   using System;
   using System.Globalization;
   using System.Threading;
   using System.Threading.Tasks;
   using System.Windows;
   using System.Windows.Data;
   using System.Windows.Media;

   using OblaRo.Extensions;
   using OblaRo.Services;
   using OblaRo.Threading;
   using OblaRo.Windows.Services;

   public sealed class PrinterPageToVisualConverter
      : IMultiValueConverter
   {
      #region Public Methods

      public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
      {
         // Exactly two values are expected: the hosting element and the page.
         if (values == null || values.Length != 2)
         {
            return null;
         }

         var canvas = values[0] as FrameworkElement;

         // While the host is hidden and a visual already exists, nothing is returned and the cache
         // is left as it is. A host that is not a FrameworkElement gives null here, not false, so
         // conversion proceeds.
         if (canvas?.IsVisible == false && _currentVisual != null)
         {
            return null;
         }

         var page = values[1] as PrinterPageInfo;

         var cts = _currentCts;
         var visual = _currentVisual;

         lock (_lock)
         {
            visual = _currentVisual;

            // If the visual matches our current content, then just return
            // the pre-aggregated content
            if (_current?.IsEquivalent(page) == true)
            {
               return visual;
            }

            // If the visual has changed, if there's any I/O running
            // dispose.
            _currentCts?.Cancel();
            // Cancelling before disposing lets a DrawContent still running see the request and
            // stop.
            _currentCts?.Dispose();
            _currentCts = null;

            // Update the property
            _current = page;
            _currentVisual = null;

            // If no content specified, simply return a null
            if (page == null)
            {
               // A null page clears the cache and shows nothing.
               return null;
            }

            // If we have content but don't have a visual, create new.
            _currentCts = cts = new CancellationTokenSource();
            _currentVisual = visual = new DrawingVisual();
         }

         var status = new ExecutionStatus(cts.Token);
         // The draw task is not awaited, so Convert returns without waiting for rendering.
         DrawContent(page, visual, status).HandleFaulted();

         return visual;
      }

      public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
      {
         throw new NotImplementedException();
      }

      #endregion Public Methods

      #region Private Methods

      /// <summary>
      /// Draws the page into the given visual using the print context's PrintService. It leaves the
      /// visual blank if the service is a different kind.
      /// </summary>
      private async Task DrawContent(PrinterPageInfo page, DrawingVisual visual, IExecutionStatus status)
      {
         var token = status.CancellationToken;

         if (page.PrintContext.PrintService is not PrintService service)
         {
            return;
         }

         var vm = page.PrintContext.CreatePreviewModel();

         try
         {
            // Short delay to give printing a chance to abort if we're jumping page...
            await Task.Delay(100);

            if (token.IsCancellationRequested)
            {
               return;
            }

            await service.DrawPage(page, vm, visual, 1, status);

            if (token.IsCancellationRequested)
            {
               // Hiding the visual keeps a draw that was superseded partway through from showing.
               visual.Opacity = 0;
            }
         }
         catch (OperationCanceledException)
         {
            visual.Opacity = 0;
         }
      }

      #endregion Private Methods

      #region Private Data Members

      /// <summary>
      /// Guards _current, _currentVisual and _currentCts against overlapping Convert calls.
      /// </summary>
      private readonly object _lock = new();
      private PrinterPageInfo _current;
      private DrawingVisual _currentVisual;
      private CancellationTokenSource _currentCts;

      #endregion Private Data Members
   }
}
