/*
 * Contract to suspend case activity asynchronously, resume it, and report a count.
 */
using System.Threading.Tasks;

namespace OblaRo
{
    public interface ICaseActivity
    {
        Task SuspendCaseActivity();
        void ResumeCaseActivity();
        int CaseActivityCount { get; }
    }
}
