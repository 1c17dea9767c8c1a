using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ObmeLor.Services;

public static class DeviceIdentityService
{
    private const string CryptographyRegistryPath = @"SOFTWARE\Microsoft\Cryptography";

    /// <summary>
    /// SHA-256 of the registry's MachineGuid as uppercase hex, so it stays the same on this device
    /// and never exposes the GUID itself.
    /// </summary>
    public static string GetDeviceHash()
    {
        using var key = Registry.LocalMachine.OpenSubKey(CryptographyRegistryPath);
        var machineGuid = key?.GetValue("MachineGuid")?.ToString();
        if (string.IsNullOrWhiteSpace(machineGuid))
        {
            throw new InvalidOperationException("No se pudo leer la identidad de este equipo.");
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machineGuid.Trim())));
    }
}
