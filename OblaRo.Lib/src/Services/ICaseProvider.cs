/*
 * Opens a case from a path and closes it; both report success as a bool.
 */
using OblaRo.Threading;

namespace OblaRo.Services;

public interface ICaseProvider : ICaseContextSource
{
    Task<bool> OpenCase(string casePath, IExecutionStatus status);
    Task<bool> CloseCase();

    bool IsCaseOpen { get; }
}
