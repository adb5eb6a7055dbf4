/*
 * Lists this machine's IPv4 addresses, taken from the unicast addresses of interfaces that are up
 * and not loopback.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace IxdeRex.Desktop.Services;

public sealed class NetworkInfo : INetworkInfo
{
    /// <summary>IPv4 de las interfaces activas, sin la de loopback.</summary>
    public IReadOnlyList<string> GetAllIPv4() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
        .Select(a => a.Address.ToString())
        .ToList();

    /// <summary>
    /// The first listed address is the default; if no interface qualifies, it falls back to
    /// 127.0.0.1.
    /// </summary>
    public string GetLocalIPv4() => GetAllIPv4().FirstOrDefault() ?? "127.0.0.1";
}
