using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace ObmeLor.Tests;

/// <summary>
/// Tests that change the BELRIMEX_* settings, the registry or the credential store run here, one at
/// a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class MachineStateCollection
{
    public const string Name = "Machine state";
}

internal static class TestEnvironment
{
    /// <summary>
    /// LocalApplicationData resolves through XDG_DATA_HOME here, so the program's per-user files
    /// land in a temporary folder.
    /// </summary>
    [ModuleInitializer]
    internal static void PointAppDataAtTemporaryFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("obmelor-data-").FullName);

    public static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public static void SetMachineGuid(string machineGuid) =>
        Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography", writable: true)
            .SetValue("MachineGuid", machineGuid);

    /// <summary>
    /// Sets the given environment settings until disposed, then puts back what was there.
    /// </summary>
    public static IDisposable Settings(params (string Name, string? Value)[] settings)
    {
        var previous = settings.Select(setting => (setting.Name, Environment.GetEnvironmentVariable(setting.Name))).ToArray();
        foreach (var (name, value) in settings) Environment.SetEnvironmentVariable(name, value);
        return new Restore(previous);
    }

    private sealed class Restore((string Name, string? Value)[] previous) : IDisposable
    {
        public void Dispose()
        {
            foreach (var (name, value) in previous) Environment.SetEnvironmentVariable(name, value);
        }
    }
}
