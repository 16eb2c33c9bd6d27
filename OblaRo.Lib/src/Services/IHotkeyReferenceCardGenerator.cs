/*
 * Contract for writing a hotkey reference card to a PDF file.
 */
using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.Services
{
    public interface IHotkeyReferenceCardGenerator
    {
        Task Generate(string outputPdfPath, IExecutionStatus status);
    }
}
