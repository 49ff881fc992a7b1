/*
 * Fingerprints a Windows machine from WMI: processor ID, baseboard serial and the MAC of a
 * physical network adapter, plus the hostname. Each WMI query catches its own errors and returns
 * an empty string, and empty parts are left out before the "|"-joined text is SHA-256 hashed and
 * Base64-encoded. An exception escaping the composite step switches to hashing hostname and user
 * name.
 */
using System.Management;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using NLog;

namespace AiVideoCutty.Services.Licensing;

/// <summary>
/// Windows WMI-based device fingerprinting — CPU ProcessorId,
/// BaseBoard SerialNumber, NIC MACAddress, hostname. SHA256-hashed +
/// Base64-encoded for forensic minimization (we send back a hash, never
/// the actual hardware serial). Breaks on hardware swap.
/// </summary>
[SupportedOSPlatform("windows")]
public class WindowsDeviceIdentifier : global::Licensing.Interfaces.IDeviceIdentifier
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public string GetDeviceId()
    {
        try
        {
            var components = new List<string>
            {
                GetProcessorId(),
                GetMotherboardSerial(),
                GetMacAddress(),
                Environment.MachineName,
            };
            // The order is processor, baseboard, MAC, hostname. Replacing any of those parts, or a
            // change in which adapter is returned first, changes the ID.
            var combined = string.Join("|", components.Where(s => !string.IsNullOrEmpty(s)));
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(combined)));
        }
        catch (Exception ex)
        {
            // This fallback has a different form from the composite ID and can differ between
            // users on the same machine.
            Logger.Warn(ex, "[DeviceId] WMI failed completely — using machine/user fallback");
            var fallback = Environment.MachineName + "|" + Environment.UserName;
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(fallback)));
        }
    }

    private static string GetProcessorId()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
            using var collection = searcher.Get();
            // Only the first returned instance is used; the using block disposes it before the
            // value is returned.
            foreach (ManagementObject obj in collection)
            {
                using (obj)
                {
                    return obj["ProcessorId"]?.ToString() ?? string.Empty;
                }
            }
        }
        catch (Exception ex) { Logger.Debug(ex, "[DeviceId] GetProcessorId failed"); }
        return string.Empty;
    }

    private static string GetMotherboardSerial()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
            using var collection = searcher.Get();
            foreach (ManagementObject obj in collection)
            {
                using (obj)
                {
                    return obj["SerialNumber"]?.ToString() ?? string.Empty;
                }
            }
        }
        catch (Exception ex) { Logger.Debug(ex, "[DeviceId] GetMotherboardSerial failed"); }
        return string.Empty;
    }

    private static string GetMacAddress()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT MACAddress FROM Win32_NetworkAdapter WHERE MACAddress IS NOT NULL AND PhysicalAdapter = TRUE AND NOT PNPDeviceID LIKE 'ROOT%'");
            using var collection = searcher.Get();
            foreach (ManagementObject obj in collection)
            {
                using (obj)
                {
                    var mac = obj["MACAddress"]?.ToString();
                    // Adapters with an empty MAC are skipped so that a later adapter can supply
                    // the value.
                    if (!string.IsNullOrEmpty(mac)) return mac;
                }
            }
        }
        catch (Exception ex) { Logger.Debug(ex, "[DeviceId] GetMacAddress failed"); }
        return string.Empty;
    }
}
