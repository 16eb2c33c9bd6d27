using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using OblaRo.Extensions;
using OblaRo.Printing;
using OblaRo.Threading;

namespace OblaRo.Converters
{
   public sealed partial class PrinterPageToVisualConverter
   {
      /// <summary>
      /// Takes the host element and the print job page. The page is drawn into one cached visual
      /// in the background; the visual is returned at once and fills in as the page is drawn. A
      /// change of page cancels the running drawing and starts a new visual.
      /// </summary>
      public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
      {
         if (values == null || values.Length != 2)
         {
            return null;
         }

         var canvas = values[0] as FrameworkElement;

         // While the host is hidden and a visual exists, the cached page is left as it is.
         if (canvas?.IsVisible != true && _currentVisual != null)
         {
            return null;
         }

         var page = values[1] as PrintJobPage;

         CancellationTokenSource cts;
         DrawingVisual visual;

         lock (_lock)
         {
            // The same page keeps its visual.
            if (_current?.IsEquivalent(page) == true)
            {
               return _currentVisual;
            }

            _currentCts?.Cancel();
            _currentCts?.Dispose();
            _currentCts = null;

            _current = page;
            _currentVisual = null;

            if (page == null)
            {
               return null;
            }

            _currentCts = cts = new CancellationTokenSource();
            _currentVisual = visual = new DrawingVisual();
         }

         DrawContent(page, visual, new ExecutionStatus(cts.Token)).HandleFaulted();

         return visual;
      }
   }
}
