/*
 * Optimizes a PDF by running the qpdf executable bundled for the host architecture, then
 * optionally replacing its pages with rendered images. Optimize checks the input, deletes any
 * existing output and picks a free output path. It writes that path back into the parameters
 * before RunQpdf builds the command line from them. RunQpdf polls the process once a second, kills
 * it on cancellation, and maps exit codes to exceptions. RasterizePdf renders pages to PNGs in a
 * temp folder, builds a new PDF from them and moves it over the qpdf output.
 */
using System.Diagnostics;
using System.IO;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Utils;

namespace OblaRo.Media;

///<summary>Provides control over the compression and optimization of pdf files.</summary>
[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IPdfOptimizer))]
public class QpdfOptimizer : ServiceBase, IPdfOptimizer
{
    /// <summary>
    /// The process of the current run, kept so disposal and output callbacks can kill it.
    /// </summary>
    Process? _qpdfProcess;
    public QpdfOptimizer(IMediaContext mediaContext, Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
    {
        MediaContext = mediaContext;
    }

    public IMediaContext MediaContext { get; }
    public Task Optimize(string inputPdfPath, string outputPdfPath, IExecutionStatus status)
    {
        return Optimize(new PdfOptimizerParameters() { InputFilePath = inputPdfPath, OutputFilePath = outputPdfPath }, status);
    }

    public async Task Optimize(PdfOptimizerParameters parameters, IExecutionStatus status)
    {
        if (!File.Exists(parameters.InputFilePath))
        {
            throw new FileNotFoundException("Input file not found", parameters.InputFilePath);
        }

        // The ! only suppresses nullability analysis; the check below still handles null.
        string outputFilePath = parameters.OutputFilePath!;

        if (outputFilePath == null)
        {
            throw new ArgumentException("No output path specified");
        }

        if (File.Exists(outputFilePath))
        {
            await MediaContext.UnloadMedia(outputFilePath);
            File.Delete(outputFilePath);
        }

        // The free path may differ from the requested one; storing it back makes qpdf and the
        // rasterize step use the same file.
        outputFilePath = OblaRoContext.FileManager.GetFirstAvailableFilePath(outputFilePath);
        parameters.OutputFilePath = outputFilePath;

        await RunQpdf(parameters, status);

        if (parameters.RasterizeContents)
        {
            status.PercentComplete = 0.5f;
            status.Message = "Rasterizing '" + Path.GetFileName(outputFilePath) + "'";
            await RasterizePdf(outputFilePath, status.ToRange(0.5f));
        }

        // Catches a run that reported success but wrote no file.
        if (File.Exists(outputFilePath) == false)
        {
            throw new Exception("Failed to save optimized PDF");
        }
    }

    protected override async ValueTask DisposeAsyncCore()
    {
        await base.DisposeAsyncCore();

        await _qpdfProcess.KillWithRetries();

        _qpdfProcess = null;
    }

    private void KillQpdfProcess()
    {
        // Fire-and-forget kill for the output callbacks, which cannot await; faults go to
        // HandleFaulted instead of the caller.
        _ = _qpdfProcess.KillWithRetries().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    private ProcessStartInfo GenerateStartInfo(PdfOptimizerParameters parameters)
    {

        string arguments = parameters.ToArguments().Join(" ");
        string architectureName = Globals.Platform.Runtime.GetArchitectureName(true);
        string toolPath = $"qpdf-{architectureName}/qpdf.exe";
        // The executable is expected in the install folder, under a qpdf-<architecture> subfolder.
        string path = Path.Combine(OblaRoContext.Paths.InstallFolder, toolPath);

        if (!File.Exists(path))
        {
            throw new InvalidOperationException("Can't locate qpdf.");
        }

        return new ProcessStartInfo
        {
            Arguments = arguments,
            FileName = path,
            CreateNoWindow = true,
            RedirectStandardInput = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetTempPath()
        };
    }

    private async Task RunQpdf(PdfOptimizerParameters parameters, IExecutionStatus status)
    {
        // Handlers insert at index 0, so element 0 is the last line qpdf wrote on either stream.
        var receivedMessagesLog = new List<string>();
        var startInfo = GenerateStartInfo(parameters);
        CancellationToken token = status.CancellationToken;

        Log.Info($"Begin qpdf process. Arguments: '{startInfo.Arguments}' ({this})", LogAspect.IO_Export);

        try
        {
            using var process = Process.Start(startInfo);
            // Stored before the null check so disposal and callbacks can reach the process; the
            // using disposes it when the method exits.
            _qpdfProcess = process;

            if (process == null)
            {
                throw new InvalidOperationException("Qpdf process is not running.");
            }

            // Also checks cancellation on each output line, so the process can be stopped between
            // polls.
            process.OutputDataReceived += (sender, received) =>
            {
                if (token.IsCancellationRequested)
                {
                    KillQpdfProcess();
                }

                if (received.Data != null)
                {
                    receivedMessagesLog.Insert(0, received.Data);
                }
            };

            process.ErrorDataReceived += (sender, received) =>
            {
                if (token.IsCancellationRequested)
                {
                    KillQpdfProcess();
                }

                if (received.Data != null)
                {
                    receivedMessagesLog.Insert(0, received.Data);
                }
            };

            // Reading starts only after both handlers are attached, so no early lines are lost.
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();

            // Keeps polling after a cancellation kill until HasExited turns true.
            while (!process.HasExited)
            {
                if (token.IsCancellationRequested)
                {
                    await process.KillWithRetries();
                }

                await Task.Delay(1000);
            }

            // The parameterless wait also lets redirected output finish reaching the handlers.
            process.WaitForExit();

            if (process.ExitCode is not 0 and not 1)
            {
                // A killed process exits with a failing code, so cancellation is raised before the
                // code is mapped.
                token.ThrowIfCancellationRequested();

                switch (process.ExitCode)
                {
                    // Exit code 3 is accepted like 0 and 1.
                    case 3:
                        {
                            break;
                        }
                    case -1073741571: //0xc00000fd unknown problem - likely a stack overflow
                        {
                            throw new Exception("Optimization failed due to an unknown problem.");
                        }
                    default:
                        {
                            // For example, exit code 2 with last line "x" gives "2: x". If qpdf
                            // wrote nothing, the index throws, and the general catch wraps that
                            // error.
                            throw new Exception($"{process.ExitCode}: {receivedMessagesLog[0]}");
                        }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown first so cancellation escapes the catch-all below unwrapped.
            throw;
        }
        catch (Exception ex) when (ex.Message.EndsWith("xref not found"))
        {
            // Matches a default-case message whose tail, qpdf's last line, ends in "xref not
            // found".
            throw new Exception("Failed to locate the cross-reference table within the PDF.", ex);
        }
        catch (Exception ex)
        {
            // Every other failure, including the switch's own exceptions, is wrapped with the
            // original as the inner exception.
            throw new Exception("Optimization failed due to an unknown problem.", ex);
        }
        finally
        {
            Log.Info($"End qpdf process. ({this})", LogAspect.IO_Export);
        }
    }

    private async Task RasterizePdf(string pdfPath, IExecutionStatus status)
    {
        var pdf = MediaContext.MediaProvider.GetPdfDocument(pdfPath, true);
        int pageCount = pdf.GetPageCount();
        var imagePaths = new string[pageCount];
        string newFilePath;

        using (var temp = new OblaRo.IO.TempFolder(MediaContext.FileManager))
        {
            using (pdf.HoldReference())
            {
                var pageProgress = status.ToRange(0.7f);
                // Each page adds 1/pageCount to the page sub-range, e.g. 0.25 for 4 pages.
                float pageEach = 1f / pageCount;
                float parallelPageProgress = 0;

                Parallel.For(0, pageCount, (i) =>
                {
                    // Images are named and stored by zero-based index, so page order survives
                    // parallel rendering; GetPage is one-based.
                    string pageFileName = $"{i}.png";
                    string pagePath = Path.Combine(temp.Path, pageFileName);

                    var pageImage = pdf.GetPage(i + 1);
                    pageImage.Save(pagePath, 4096);
                    imagePaths[i] = pagePath;

                    pageProgress.PercentComplete = parallelPageProgress += pageEach;
                });
            }

            // It's not safe to write to the same file we're currently reading
            newFilePath = Path.ChangeExtension(pdfPath, ".rasterizing.pdf");
            // If the name is taken, a free variant is used.
            newFilePath = MediaContext.FileManager.GetFirstAvailableFilePath(newFilePath);

            MediaContext.PdfToolkit.CreatePdf(imagePaths, newFilePath, status.ToRange(0.3f));
            await Task.Delay(1000);       // Give time for file to settle

            // The qpdf output is removed, and the rasterized file then takes its path.
            await OblaRoContext.FileManager.DeleteWithRetries(pdfPath);

            File.Move(newFilePath, pdfPath);
        }
    }
}
