/*
 * Base for work delegates bound to one case context, set at construction and never replaced.
 */
using OblaRo.Services;

namespace OblaRo.Threading
{
    public abstract class CaseScopedWorkDelegate : WorkDelegate
    {
        protected CaseScopedWorkDelegate (ICaseContext caseContext)
        {
            CaseContext = caseContext;
        }

        public ICaseContext CaseContext { get; }
    }
}
