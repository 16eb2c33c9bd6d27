/*
 * Reports whether any network interface that is not loopback, and whose name and description do
 * not contain "virtual" in any casing, is operationally up. No host reachability is tested.
 */
using OblaRo.Collections;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace OblaRo.Net;

public static class NetworkHelper
{
    #region Methods

    public static bool IsNetworkConnected()
        => NetworkInterface.GetAllNetworkInterfaces().Any(ni =>
                ni.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && !ni.Name.ToLower().Contains("virtual")
                && !ni.Description.ToLower().Contains("virtual")
                && ni.OperationalStatus == OperationalStatus.Up);

    #endregion Methods
}
