/*
 * Locates the aligner folder through the library paths. It builds a resource record with the
 * worker and graph-builder executable paths, the model folder, and a lexicon read as UTF-8 from
 * langdir/words.txt.
 */
using System.IO;
using OblaRo.IO;

namespace OblaRo.Transcripts.Gentle;

public class GentleResources : IGentleResources, IKaldiResources
{
    public static GentleResources Load(IPaths paths)
    {
        string aligner = paths.GetLibraryPath("aligner");

        using StreamReader wordsFile = new(Path.Combine(aligner, "langdir", "words.txt"), System.Text.Encoding.UTF8);

        return new GentleResources()
        {
            NnetGpuPath = "model",
            WorkerPath = Path.Combine(aligner, "OblaRo Transcription Worker.exe"),
            MkgraphPath = Path.Combine(aligner, "OblaRo Language Processor.exe"),
            Lexicon = Metasentence.LoadLexicon(wordsFile)
        };
    }

    public required ILexicon Lexicon { get; init; }

    /// <summary>
    /// The model folder is kept relative, and KaldiWorker starts the worker with its executable's
    /// folder as the working directory.
    /// </summary>
    public required string NnetGpuPath { get; init; }

    public required string WorkerPath { get; init; }

    public required string MkgraphPath { get; init; }
}
