using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MeldeNix.Core.Platform;

/// <summary>A stable identifier of this machine, from which the registration request code is made.</summary>
public static class DeviceFingerprint
{
    public static string Get()
    {
        string id = "";
        foreach (var file in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            try { if (File.Exists(file)) id = File.ReadAllText(file).Trim(); } catch { }
            if (id.Length > 0) break;
        }
        if (id.Length == 0) id = Environment.MachineName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)));
    }
}
