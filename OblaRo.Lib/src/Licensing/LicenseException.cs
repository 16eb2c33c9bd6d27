using System;

namespace OblaRo.Licensing
{
    /// <summary>
    /// A license failed to load or validate; <see cref="State"/> tells why.
    /// </summary>
    public class LicenseException : Exception
    {
        public LicenseException(LicenseState state)
            : base(state.GetCaption())
        {
            State = state;
        }

        public LicenseException(LicenseState state, Exception innerException)
            : base(state.GetCaption(), innerException)
        {
            State = state;
        }

        public LicenseState State { get; }
    }
}
