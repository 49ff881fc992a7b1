/*
 * Builds a device fingerprint on Linux and macOS by collecting hardware identifiers plus the
 * hostname, joining the non-empty ones with "|" and returning the SHA-256 hash of that text as
 * Base64. Each probe catches its own errors, logs at debug level and returns an empty string, so a
 * missing source simply drops out of the join. Only an exception escaping the composite step
 * switches to the hostname-plus-user-name fallback. The macOS class gets its identifiers by
 * running system_profiler and scanning its text output line by line.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using NLog;

namespace AiVideoCutty.Services.Licensing;

/// <summary>
/// Linux implementation: machine-id + product_uuid + hostname, SHA256-hashed.
/// Returns opaque SHA256 base64 — zero PII leakage in the binary.
///
/// Multitenant VPS subtlety: on shared host hardware running many VMs,
/// all guest VMs may share the same /sys/class/dmi/id/product_uuid because
/// the hypervisor abstracts hardware differently than bare metal.
/// /etc/machine-id, however, is generated per VM at first boot. Including it
/// in the composite hash prevents device-ID collision across tenants on the
/// same physical host.
/// </summary>
[SupportedOSPlatform("linux")]
public class LinuxDeviceIdentifier : global::Licensing.Interfaces.IDeviceIdentifier
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public string GetDeviceId()
    {
        try
        {
            // The order is machine-id, product_uuid, hostname; changing it changes every resulting
            // ID.
            var components = new List<string>
            {
                GetMachineId(),
                GetProductUuid(),
                Environment.MachineName,
            };
            // Empty parts are dropped before joining, so machine-id "m1", an unreadable
            // product_uuid and hostname "box" hash the text "m1|box". The ID therefore changes if
            // a part later becomes readable, for example when run as root.
            var combined = string.Join("|", components.Where(s => !string.IsNullOrEmpty(s)));
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(combined)));
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "[DeviceId] machine-id + DMI lookup failed — using machine/user fallback");
            // The fallback includes the user name, so it can differ between users on one machine
            // and has a different form from the composite ID.
            var fallback = Environment.MachineName + "|" + Environment.UserName;
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(fallback)));
        }
    }

    private static string GetMachineId()
    {
        try
        {
            // /etc/machine-id is the systemd-generated unique machine identifier.
            if (File.Exists("/etc/machine-id"))
                return File.ReadAllText("/etc/machine-id").Trim();
            // This path is read only when /etc/machine-id does not exist; an existing but empty
            // /etc/machine-id yields an empty string without checking here.
            if (File.Exists("/var/lib/dbus/machine-id"))
                return File.ReadAllText("/var/lib/dbus/machine-id").Trim();
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "[DeviceId] GetMachineId failed");
        }
        // An empty string means no value, and GetDeviceId filters it out of the join.
        return string.Empty;
    }

    private static string GetProductUuid()
    {
        try
        {
            // /sys/class/dmi/id/product_uuid requires root in some distros;
            // falls back gracefully if unreadable.
            if (File.Exists("/sys/class/dmi/id/product_uuid"))
                return File.ReadAllText("/sys/class/dmi/id/product_uuid").Trim();
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "[DeviceId] GetProductUuid failed (permission denied without root is expected)");
        }
        return string.Empty;
    }
}

/// <summary>
/// macOS implementation via <c>system_profiler SPHardwareDataType</c> —
/// {Hardware UUID, Serial Number, hostname} → SHA256-hashed.
/// </summary>
[SupportedOSPlatform("macos")]
public class MacDeviceIdentifier : global::Licensing.Interfaces.IDeviceIdentifier
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private const int SystemProfilerTimeoutMs = 5000;

    public string GetDeviceId()
    {
        try
        {
            var (hardwareUuid, serialNumber) = GetHardwareInfo();
            var components = new List<string>
            {
                hardwareUuid,
                serialNumber,
                Environment.MachineName,
            };
            var combined = string.Join("|", components.Where(s => !string.IsNullOrEmpty(s)));
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(combined)));
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "[DeviceId] system_profiler failed completely — using machine/user fallback");
            var fallback = Environment.MachineName + "|" + Environment.UserName;
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(fallback)));
        }
    }

    private static (string HardwareUuid, string SerialNumber) GetHardwareInfo()
    {
        var uuid = string.Empty;
        var serial = string.Empty;
        try
        {
            var output = ExecuteCommand("system_profiler", "SPHardwareDataType");
            var lines = output.Split('\n');
            foreach (var line in lines)
            {
                // The broader "UUID:" test also matches any other line containing that text; the
                // first matching line wins because uuid is then non-empty.
                if ((line.Contains("Hardware UUID:") || line.Contains("UUID:")) && string.IsNullOrEmpty(uuid))
                {
                    // Only the segment after the first colon and before any second colon is taken,
                    // trimmed.
                    var parts = line.Split(':');
                    if (parts.Length > 1) uuid = parts[1].Trim();
                    continue;
                }
                // The first line containing "Serial Number" wins; the continue above keeps one
                // line from filling both values.
                if (line.Contains("Serial Number") && string.IsNullOrEmpty(serial))
                {
                    var parts = line.Split(':');
                    if (parts.Length > 1) serial = parts[1].Trim();
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "[DeviceId] GetHardwareInfo parsing failed");
        }
        return (uuid, serial);
    }

    private static string ExecuteCommand(string command, string arguments)
    {
        Process? process = null;
        try
        {
            process = Process.Start(new ProcessStartInfo
            {
                FileName = command,
                Arguments = arguments,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (process is null) return string.Empty;
            // Stdout is read to the end before the exit wait, so the 5000 ms limit applies only
            // after the output stream closes. On timeout the whole process tree is killed and an
            // empty string returned, which GetHardwareInfo parses as no data.
            var output = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(SystemProfilerTimeoutMs))
            {
                Logger.Warn("[DeviceId] {Command} timed out after {Timeout}ms — killing", command, SystemProfilerTimeoutMs);
                try { process.Kill(entireProcessTree: true); } catch { }
                return string.Empty;
            }
            return output;
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "[DeviceId] ExecuteCommand failed for {Command}", command);
        }
        finally
        {
            // Disposal runs on every path, including early returns and caught exceptions.
            process?.Dispose();
        }
        return string.Empty;
    }
}
