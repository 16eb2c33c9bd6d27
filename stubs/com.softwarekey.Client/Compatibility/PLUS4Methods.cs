// Stand-in for the SoftwareKey licensing client (not served by the package registry).
using System;
using System.Collections.Generic;
using com.softwarekey.Client.Licensing;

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

        public static int GenerateUserCode2Value(List<SystemIdentifier> identifiers) =>
            throw new NotSupportedException("The licensing client makes no activation request codes.");
    }
}
