/*
 * Flags for publish limits, where AdmittedOnly is an alias of the single flag, value 1.
 */
using System;

namespace OblaRo.Settings
{
    [Flags]
    public enum PublishRestrictions
    {
        None = 0,
        Flag_Admitted = 1,
        AdmittedOnly = Flag_Admitted
    }
}
