/*
 * Read-only access to three path strings used with Kaldi.
 */
namespace OblaRo.Transcripts.Gentle;

public interface IKaldiResources
{
    string NnetGpuPath { get; }
    string WorkerPath { get; }
    string MkgraphPath { get; }
}
