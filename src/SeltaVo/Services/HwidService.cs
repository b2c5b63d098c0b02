/*
 * Computes once a lowercase hex SHA-256 of a machine identifier: the first existing Linux
 * machine-id file, otherwise machine name, processor count and OS version joined with pipes.
 */
using System.Security.Cryptography;
using System.Text;

namespace SeltaVo.Services;

/// <summary>Bu cihazın sabit kimliği: makine kimliğinin SHA-256'sı (64 hex karakter).</summary>
public static class HwidService
{
    public static string Hwid { get; } = Convert.ToHexStringLower(
        SHA256.HashData(Encoding.UTF8.GetBytes(MachineIdentity())));

    private static string MachineIdentity()
    {
        foreach (var file in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            if (File.Exists(file))
                return File.ReadAllText(file).Trim();
        }

        return Environment.MachineName + "|" + Environment.ProcessorCount + "|" + Environment.OSVersion;
    }
}
