using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PelteTix.UI.Licensing;

/// <summary>
/// The id a license is bound to: the SHA-256 (hex) of this machine's own identity - the SMBIOS
/// UUID through WMI on Windows, the systemd/D-Bus machine id elsewhere - so the raw identifier
/// never leaves the machine. Only when neither can be read does the machine name stand in.
/// </summary>
public static class MachineFingerprint
{
    private static readonly Lazy<string> s_id = new(ComputeId);

    /// <summary>Computed once per session (WMI is slow), then the same string every call.</summary>
    public static string GetId() => s_id.Value;

    public static string GetMachineName() => Environment.MachineName;

    private static string ComputeId()
    {
        string identity = ReadIdentity();
        if (identity.Length == 0) identity = "name:" + Environment.MachineName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("PelteTix/" + identity)));
    }

    private static string ReadIdentity()
    {
        if (OperatingSystem.IsWindows())
        {
            try { return string.Join("|", WmiQuery.Strings("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID")); }
            catch (Exception) { return ""; }
        }
        foreach (string path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            try
            {
                if (File.Exists(path))
                {
                    string id = File.ReadAllText(path).Trim();
                    if (id.Length > 0) return id;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return "";
    }
}
