using Microsoft.Win32;

namespace ObmeLor.Services;

public static class LegacySessionStateCleanup
{
    private const string RunRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string LegacyStartupValueName = "ObmeLor";

    /// <summary>
    /// Removes the sign-in entry that older versions registered to launch --background; the other
    /// Run entries stay, and a missing entry is not an error.
    /// </summary>
    public static void RemoveLegacyStartupRegistration()
    {
        using var runKey = Registry.CurrentUser.OpenSubKey(RunRegistryPath, writable: true);
        runKey?.DeleteValue(LegacyStartupValueName, throwOnMissingValue: false);
    }
}
