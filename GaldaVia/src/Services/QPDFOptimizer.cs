/*
 * Optimizes a PDF by running a bundled qpdf executable as a child process, then optionally
 * replaces the result with a rasterized copy. The running process sits in a field so cancellation,
 * the output callbacks and disposal can all kill it. Rasterizing renders each page to PNG in a
 * temporary folder, builds a new PDF from those images and moves it over the optimized file.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Threading;
using OblaRo.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Services;

[ServiceRegistration(ServiceInstanceScope.TransientThread, typeof(IPdfOptimizer))]
public class QpdfOptimizer : ServiceBase, IPdfOptimizer
{
  public IMediaContext MediaContext { get; }

  private Process _qpdfProcess;

  public QpdfOptimizer(IMediaContext mediaContext, Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
  {
    this.MediaContext = mediaContext;
  }

  public Task Optimize(string inputPdfPath, string outputPdfPath, IExecutionStatus status)
  {
    return this.Optimize(new PdfOptimizerParameters() { InputPath = inputPdfPath, OutputPath = outputPdfPath }, status);
  }

  public async Task Optimize(PdfOptimizerParameters parameters, IExecutionStatus status)
  {
    if (!File.Exists(parameters.InputPath))
    {
      throw new FileNotFoundException("Input file not found", parameters.InputPath);
    }

    var outputPath = parameters.OutputPath;
    // An existing output is released by the media context before deletion so the file can be
    // removed.
    if (File.Exists(outputPath))
    {
      await this.MediaContext.UnloadMedia(outputPath);
      File.Delete(outputPath);
    }

    // The free path returned here, not parameters.OutputPath, is what gets rasterized and checked
    // at the end.
    outputPath = this.OblaRoContext.FileManager.GetFirstAvailableFilePath(outputPath);
    await this.RunQpdf(parameters, outputPath, status);

    if (parameters.RasterizePDF)
    {
      status.PercentComplete = 0.5f;
      status.Message = $"Rasterizing '{Path.GetFileName(outputPath)}'";
      await this.RasterizePdf(outputPath, status.ToRange(0.5f));
    }

    if (!File.Exists(outputPath))
    {
      throw new Exception("Failed to save optimized PDF");
    }
  }

  protected override async ValueTask DisposeAsyncCore()
  {
    await base.DisposeAsyncCore();

    await ProcessHelper.KillWithRetries(this._qpdfProcess);
    this._qpdfProcess = null;
  }

  private void KillQpdfProcess()
  {
    // Used from the output callbacks, which cannot await; the kill runs in the background and its
    // faults go to HandleFaulted.
    _ = ProcessHelper.KillWithRetries(this._qpdfProcess).HandleFaulted();
  }

  private ProcessStartInfo GenerateStartInfo(PdfOptimizerParameters parameters, string outputPath)
  {
    var startInfoArgs = parameters.ToArguments().Join(" ");
    // A missing executable throws before any process starts.
    var qpdfPath = Path.Combine(this.OblaRoContext.Paths.InstallFolder, $"qpdf-{Globals.Platform.Runtime.GetArchitectureName(true)}/qpdf.exe");

    if (!File.Exists(qpdfPath))
    {
      throw new InvalidOperationException("Can't locate qpdf.");
    }

    return new ProcessStartInfo()
    {
      Arguments = startInfoArgs,
      FileName = qpdfPath,
      CreateNoWindow = true,
      RedirectStandardInput = false,
      RedirectStandardOutput = true,
      RedirectStandardError = true,
      UseShellExecute = false,
      WindowStyle = ProcessWindowStyle.Hidden,
      WorkingDirectory = Path.GetTempPath()
    };
  }

  private async Task RunQpdf(PdfOptimizerParameters parameters, string outputPath, IExecutionStatus status)
  {
    List<string> receivedMessagesLog = [];
    var startInfo = this.GenerateStartInfo(parameters, outputPath);
    var token = status.CancellationToken;
    Log.Info($"Begin qpdf process. Arguments: '{startInfo.Arguments}' ({this})");

    try
    {
      using (this._qpdfProcess = Process.Start(startInfo)!)
      {
        if (this._qpdfProcess == null)
        {
          throw new InvalidOperationException("Qpdf process is not running.");
        }

        this._qpdfProcess.OutputDataReceived += (object sender, DataReceivedEventArgs received) =>
        {
          if (token.IsCancellationRequested)
          {
            this.KillQpdfProcess();
          }

          if (received.Data != null)
          {
            // The newest line goes to index 0, so receivedMessagesLog[0] is the last message from
            // either stream.
            receivedMessagesLog.Insert(0, received.Data);
          }
        };

        this._qpdfProcess.ErrorDataReceived += (object sender, DataReceivedEventArgs received) =>
        {
          if (token.IsCancellationRequested)
          {
            this.KillQpdfProcess();
          }

          if (received.Data != null)
          {
            receivedMessagesLog.Insert(0, received.Data);
          }
        };

        this._qpdfProcess.BeginErrorReadLine();
        this._qpdfProcess.BeginOutputReadLine();

        // Polls each second rather than awaiting exit, so cancellation kills qpdf even while it
        // prints nothing.
        while (!this._qpdfProcess.HasExited)
        {
          if (token.IsCancellationRequested)
          {
            await ProcessHelper.KillWithRetries(this._qpdfProcess);
          }

          await Task.Delay(1000);
        }

        // Waits for the redirected streams to drain so the last lines reach the log before the
        // exit code is read.
        this._qpdfProcess.WaitForExit();

        // Exit codes 0, 1 and 3 all count as success.
        if (this._qpdfProcess.ExitCode != 0 && this._qpdfProcess.ExitCode != 1)
        {
          // A killed process exits nonzero, so cancellation surfaces as OperationCanceledException
          // before the code is judged.
          token.ThrowIfCancellationRequested();

          switch (this._qpdfProcess.ExitCode)
          {
            case 3:
              break;
            case unchecked((int)0xC00000FD):
              throw new Exception($"Optimization failed due to an unknown problem.");
            default:
              // With no output at all the index throws, and the generic catch below wraps that.
              throw new Exception($"{this._qpdfProcess.ExitCode}: {receivedMessagesLog[0]}");
          }
        }
      }
    }
    catch (OperationCanceledException)
    {
      throw;
    }
    catch (Exception ex) when (ex.Message.EndsWith("xref not found"))
    {
      // Everything else, including the exit-code exceptions above, is wrapped in the generic
      // message.
      throw new Exception($"Failed to locate the cross-reference table within the PDF.", ex);
    }
    catch (Exception ex)
    {
      throw new Exception($"Optimization failed due to an unknown problem.", ex);
    }
    finally
    {
      Log.Info($"End qpdf process. ({this})");
    }
  }

  private async Task RasterizePdf(string pdfPath, IExecutionStatus s)
  {
    var pdf = MediaContext.MediaProvider.GetPdfDocument(pdfPath, true);    // Get The document
    var pageCount = pdf.GetPageCount();

    var imagePaths = new string[pageCount];

    using (var temp = new TempFolder(MediaContext.FileManager))
    {
      using (pdf.HoldReference())
      {
        var pageProgress = s.ToRange(0.7f);
        // With 4 pages pageEach is 0.25, so progress reaches 1 after the last page.
        var pageEach = 1f / pageCount;
        var parallelPageProgress = 0f;

        // Iterate pages
        Parallel.For(0, pageCount, i =>
        {
          ////Draw regular image
          var fileName = $"{i}.png";

          var imagePath = Path.Combine(temp.Path, fileName);
          pdf.GetPage(i + 1).Save(imagePath, 4096);
          // Storing by index keeps page order although pages finish in any order.
          imagePaths[i] = imagePath;

          // Update status
          pageProgress.PercentComplete = parallelPageProgress += pageEach;
        });
      }

      // Generate PDF from the processed images
      var newFilePath = Path.ChangeExtension(pdfPath, ".rasterizing.pdf");
      // For "report.pdf" this is "report.rasterizing.pdf", or a free variant of it.
      newFilePath = MediaContext.FileManager.GetFirstAvailableFilePath(newFilePath);

      var generationProgress = s.ToRange(0.3f);
      // The rebuilt PDF is later moved onto the original path once the original is deleted.
      MediaContext.PdfBuilder.Generate(imagePaths, newFilePath, generationProgress);

      // This could be an issue with the temporary folder getting deleted before the
      // image file is loaded, so giving fileloader time to load them
      await Task.Delay(1000);

      // Get rid of the original PDF
      await this.OblaRoContext.FileManager.DeleteWithRetries(pdfPath, 1000, 10000);

      // Replace it with the newly generated one
      File.Move(newFilePath, pdfPath);
    }
  }
}
