/*
 * Tests the startup checks: WindowsPlatformProbe and LocationPolicyProbe produce
 * PreflightCheckResult items, and PreflightReport folds them into one status. The constructor
 * clears three registry values so each test starts from unset policy and consent, and Seed writes
 * or deletes a single value. Tests either run probes and inspect check ids and statuses, or call
 * the static evaluators and build reports from hand-made checks.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using ObmeLor.Models;
using ObmeLor.Services.Preflight;

namespace ObmeLor.Tests;

/// <summary>
/// Writes the registry, so it runs alone with the other machine-state tests.
/// </summary>
[Collection(MachineStateCollection.Name)]
public sealed class PreflightTests
{
    private const string LocationPolicies = @"SOFTWARE\Policies\Microsoft\Windows\LocationAndSensors";
    private const string AppPrivacyPolicies = @"SOFTWARE\Policies\Microsoft\Windows\AppPrivacy";
    private const string LocationConsent = @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location";

    /// <summary>
    /// Every test starts with the three values absent; the theory rows then set only what they
    /// need.
    /// </summary>
    public PreflightTests()
    {
        Seed(Registry.LocalMachine, LocationPolicies, "DisableLocation", null);
        Seed(Registry.LocalMachine, AppPrivacyPolicies, "LetAppsAccessLocation", null);
        Seed(Registry.CurrentUser, LocationConsent, "Value", null);
    }

    [Fact]
    public async Task Start_probes_make_a_report_that_blocks_outside_windows()
    {
        IPreflightProbe[] probes = [new WindowsPlatformProbe(), new LocationPolicyProbe()];
        var checks = new List<PreflightCheckResult>();
        // Only probes scoped to every start run, and the checks keep probe order and then each
        // probe's own order.
        foreach (var probe in probes.Where(probe => probe.Scopes.Contains(PreflightRunScope.EveryStart)))
        {
            checks.AddRange(await probe.RunAsync());
        }

        var report = new PreflightReport(DateTimeOffset.UtcNow, checks);

        Assert.Equal(PreflightStatus.Blocked, report.Status);
        // The platform check is the only blocking one, while the three location checks are still
        // reported.
        Assert.Equal("windows.platform", Assert.Single(report.BlockingChecks).Id);
        Assert.Equal(["windows.platform", "location.service", "location.policy", "location.desktop-apps"], checks.Select(check => check.Id));
    }

    /// <summary>
    /// Each row gives the three registry values and the expected policy and desktop-app statuses.
    /// DisableLocation 1 blocks the policy check, and LetAppsAccessLocation 2, or 1 with a Deny
    /// consent, blocks desktop apps. With no values, or with 0, 0 and Allow, desktop apps stay at a
    /// warning rather than a pass.
    /// </summary>
    [Theory]
    [InlineData(null, null, null, PreflightStatus.Pass, PreflightStatus.Warning)]
    [InlineData(1, null, null, PreflightStatus.Blocked, PreflightStatus.Warning)]
    [InlineData(null, 2, null, PreflightStatus.Pass, PreflightStatus.Blocked)]
    [InlineData(null, 1, "Deny", PreflightStatus.Pass, PreflightStatus.Blocked)]
    [InlineData(0, 0, "Allow", PreflightStatus.Pass, PreflightStatus.Warning)]
    public async Task Location_policy_reads_the_registry(int? disableLocation, int? letAppsAccessLocation, string? consent,
        PreflightStatus policy, PreflightStatus desktopApps)
    {
        Seed(Registry.LocalMachine, LocationPolicies, "DisableLocation", disableLocation);
        Seed(Registry.LocalMachine, AppPrivacyPolicies, "LetAppsAccessLocation", letAppsAccessLocation);
        Seed(Registry.CurrentUser, LocationConsent, "Value", consent);

        var checks = await new LocationPolicyProbe().RunAsync();

        // The service check is a warning in every row, whatever values are seeded.
        Assert.Equal(PreflightStatus.Warning, checks.Single(check => check.Id == "location.service").Status);
        Assert.Equal(policy, checks.Single(check => check.Id == "location.policy").Status);
        Assert.Equal(desktopApps, checks.Single(check => check.Id == "location.desktop-apps").Status);
    }

    private static void Seed(RegistryKey root, string path, string name, object? value)
    {
        // CreateSubKey opens the key or creates it, and deleting tolerates a value that is already
        // absent, so clearing can be repeated.
        using var key = root.CreateSubKey(path, writable: true);
        if (value is null) key.DeleteValue(name, throwOnMissingValue: false);
        else key.SetValue(name, value);
    }

    [Fact]
    public void Report_status_is_the_worst_of_its_checks()
    {
        // Only the status varies, so the report is tested on status alone.
        static PreflightCheckResult Check(PreflightStatus status) => new("id", "name", status, "", "", "", false, false);

        // An empty report passes, the label for a warning is WARNING, and the worst status wins
        // whatever its position.
        Assert.Equal(PreflightStatus.Pass, new PreflightReport(DateTimeOffset.UtcNow, []).Status);
        Assert.Equal("WARNING", new PreflightReport(DateTimeOffset.UtcNow, [Check(PreflightStatus.Pass), Check(PreflightStatus.Warning)]).StatusLabel);
        Assert.Equal(PreflightStatus.Blocked, new PreflightReport(DateTimeOffset.UtcNow, [Check(PreflightStatus.Warning), Check(PreflightStatus.Blocked), Check(PreflightStatus.Pass)]).Status);
    }

    [Fact]
    public void Build_and_architecture_checks_block_only_below_their_limits()
    {
        // 17763 passes and 17762 blocks, so 17763 is the lowest accepted build. Arm64 passes and
        // X86 blocks.
        Assert.Equal(PreflightStatus.Pass, WindowsPlatformProbe.EvaluateBuild(17763).Status);
        Assert.Equal(PreflightStatus.Blocked, WindowsPlatformProbe.EvaluateBuild(17762).Status);
        Assert.Equal(PreflightStatus.Pass, WindowsPlatformProbe.EvaluateArchitecture(Architecture.Arm64).Status);
        Assert.Equal(PreflightStatus.Blocked, WindowsPlatformProbe.EvaluateArchitecture(Architecture.X86).Status);
    }
}
