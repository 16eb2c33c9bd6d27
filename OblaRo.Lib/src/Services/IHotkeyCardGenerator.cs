/*
 * Generates a hotkey card into a PDF file and reports progress through an execution status.
 */
using OblaRo.Threading;

namespace OblaRo.Services
{
    public interface IHotkeyCardGenerator
    {
        void Generate(string outputPdfPath, IExecutionStatus status);
    }
}
