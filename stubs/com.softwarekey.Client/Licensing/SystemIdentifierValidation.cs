// Stand-in for the SoftwareKey licensing client (not served by the package registry).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using com.softwarekey.Client.Acquirement;

namespace com.softwarekey.Client.Licensing
{
    /// <summary>One identifier of a system, of the type its algorithm names, and its value.</summary>
    public class SystemIdentifier
    {
        public SystemIdentifier(string type, string value)
        {
            Type = type;
            Value = value;
        }

        public string Type { get; }

        public string Value { get; }

        /// <summary>
        /// Reads this system's identifiers: the computer's name and the physical address of each
        /// network adapter (loopback and tunnel adapters have none), in address order.
        /// </summary>
        internal static List<SystemIdentifier> ReadCurrent()
        {
            var nic = new NicIdentifierAlgorithm().IdentifierType;
            var identifiers = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(a => a.Length > 0 && a.Any(c => c != '0'))
                .Distinct()
                .OrderBy(a => a, StringComparer.Ordinal)
                .Select(a => new SystemIdentifier(nic, a))
                .ToList();
            identifiers.Insert(0, new SystemIdentifier(new ComputerNameIdentifierAlgorithm().IdentifierType, Environment.MachineName));
            return identifiers;
        }
    }

    /// <summary>
    /// Checks a licence's authorized system identifiers against this system's: for a type, at
    /// least <see cref="RequiredMatches"/> of its authorized identifiers must be among the current
    /// ones (0 means all of them; a negative number leaves the type out of the check).
    /// </summary>
    public class SystemIdentifierValidation
    {
        /// <summary>The system identifiers do not match those the licence was activated on.</summary>
        private const int SystemChanged = 9400;

        private readonly IList<SystemIdentifier> _authorized;
        private readonly IList<SystemIdentifier> _current;

        public SystemIdentifierValidation(IList<SystemIdentifier> authorizedIdentifiers, IList<SystemIdentifier> currentIdentifiers)
        {
            _authorized = authorizedIdentifiers;
            _current = currentIdentifiers;
        }

        public int RequiredMatches { get; set; }

        public LicenseError LastError { get; private set; } = new LicenseError(0);

        public bool Validate(string identifierType)
        {
            if (RequiredMatches < 0)
                return true;

            var authorized = _authorized.Where(a => a.Type == identifierType).ToList();
            var matches = authorized.Count(a => _current.Any(c => c.Type == a.Type && c.Value == a.Value));
            if (matches >= (RequiredMatches > 0 ? RequiredMatches : authorized.Count))
                return true;

            LastError = new LicenseError(SystemChanged);
            return false;
        }
    }
}
