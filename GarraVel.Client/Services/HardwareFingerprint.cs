using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace GarraVel.Client.Services;

/// <summary>
/// Stabiler Gerätefingerabdruck: SHA-256 über Rechnername, Prozessorarchitektur und -anzahl und
/// die festen MAC-Adressen der Ethernet- und WLAN-Adapter.
/// </summary>
public static class HardwareFingerprint
{
    public static string CreateHash()
    {
        var macAddresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211)
            .Select(adapter => adapter.GetPhysicalAddress().ToString())
            .Where(address => address.Length > 0 && address.Any(digit => digit != '0'))
            .Distinct()
            .Order(StringComparer.Ordinal);

        var seed = string.Join('|',
            Environment.MachineName,
            RuntimeInformation.OSArchitecture,
            Environment.ProcessorCount,
            string.Join(',', macAddresses));

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed))).ToLowerInvariant();
    }
}
