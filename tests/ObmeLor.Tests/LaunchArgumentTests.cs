using Microsoft.Win32;
using ObmeLor.Services;

namespace ObmeLor.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel, which keeps the shared registry,
/// credentials and settings consistent.
/// </summary>
[Collection(MachineStateCollection.Name)]
public sealed class LaunchArgumentTests
{
    [Fact]
    public void Background_launch_removes_only_the_legacy_run_entry()
    {
        using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
        run.SetValue("ObmeLor", "\"C:\\Program Files\\ObmeLor\\ObmeLor.exe\" --background");
        run.SetValue("OtherApp", "other.exe");

        LegacySessionStateCleanup.RemoveLegacyStartupRegistration();

        Assert.Null(run.GetValue("ObmeLor"));
        Assert.Equal("other.exe", run.GetValue("OtherApp"));
        // The registry is static and shared, so the test removes what it added.
        run.DeleteValue("OtherApp", throwOnMissingValue: false);
    }

    [Fact]
    public void Elevated_configuration_outside_windows_fails_with_its_diagnostic()
    {
        var exitCode = WindowsDevicePortalBootstrapService.ConfigureElevated();

        // Outside Windows the elevated setup ends with code 30 and writes its reason to the setup
        // log.
        Assert.Equal(30, exitCode);
        var diagnostic = File.ReadAllText(Path.Combine(AppDataPaths.CommonRoot, "Logs", "windows-device-portal-setup.txt"));
        Assert.Contains("Versión no compatible", diagnostic);
    }

    [Fact]
    public async Task Automatic_configuration_outside_windows_names_the_required_version()
    {
        var progress = new List<DevicePortalBootstrapProgress>();

        var result = await WindowsDevicePortalBootstrapService.EnsureConfiguredAsync(new Progress<DevicePortalBootstrapProgress>(progress.Add));

        Assert.False(result.Succeeded);
        Assert.Contains("build 17763", result.Message);
        // The version check fails before any step, so no progress is reported.
        Assert.Empty(progress);
    }
}
