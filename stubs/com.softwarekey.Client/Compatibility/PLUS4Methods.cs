// Stand-in for the SoftwareKey licensing client (not served by the package registry).
using System;

namespace com.softwarekey.Client.Compatibility.ProtectionPLUS4
{
    /// <summary>
    /// The request codes of an activation by phone, made from this system's identity. The
    /// stand-in makes no codes: the licence server could not answer them.
    /// </summary>
    public static class PLUS4Methods
    {
        public static int GenerateUserCode1Value() =>
            throw new NotSupportedException("The licensing client makes no activation request codes.");

        public static int GenerateUserCode2Value() =>
            throw new NotSupportedException("The licensing client makes no activation request codes.");
    }
}
