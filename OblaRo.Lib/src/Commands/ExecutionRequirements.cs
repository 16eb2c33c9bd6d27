/*
 * Settable conditions and timings for running a command; the class itself enforces none of them.
 */
using System;

namespace OblaRo.Commands
{
    public class ExecutionRequirements
    {
        public bool ValidLicense { get; set; }
        public bool ActiveCase { get; set; }
        public bool MainThread { get; set; }
        public TimeSpan ElapsedDurationSinceLastExecution { get; set; }
        public TimeSpan DelayBeforeExecution { get; set; }
    }
}
