/*
 * Holds the file paths to register, plus a destination notebook, an insertion index and a
 * CreateNotebooks flag.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Commands
{
    public class RegisterMediaParameter : IRegisterMediaParameter
    {
        /// <summary>
        /// Leaves Paths null until it is set.
        /// </summary>
        public RegisterMediaParameter()
        {
        }

        public RegisterMediaParameter(IReadOnlyArray<string> paths)
        {
            Paths = paths;
        }

        public IReadOnlyArray<string> Paths { get; set; }

        public Notebook AddToDestinationNotebook { get; set; }
        public int AddToDestinationAtIndex { get; set; }

        public bool CreateNotebooks { get; set; }
    }
}
