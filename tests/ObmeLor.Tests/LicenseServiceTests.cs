/*
 * Tests the licence check and activation of LicenseService against a recording HTTP handler in
 * _server, whose Requests list shows whether a call reached the network. Each test seeds a fixed
 * machine GUID and clears the lease credential first. It may then write a lease with StoreLease,
 * and it asserts the resulting LicenseState, the request URIs and whether the stored lease
 * survived. The licence address setting is set for every test and put back in Dispose.
 */
using System.Text.Json;
using ObmeLor.Models;
using ObmeLor.Services;
using ObmeLor.Stubs;

namespace ObmeLor.Tests;

/// <summary>
/// Shares the collection that runs one test at a time, because these tests write the registry, the
/// credential store and process environment variables that other test classes also touch.
/// </summary>
[Collection(MachineStateCollection.Name)]
public sealed class LicenseServiceTests : IDisposable
{
    private const string LeaseTarget = "ObmeLor/CommercialLicenseLease";
    /// <summary>
    /// Created as a field initializer, so the loopback HTTPS licence address is in place before any
    /// LicenseService is constructed. Refusals come from _server, and the one test that bypasses it
    /// expects nothing to answer at that address.
    /// </summary>
    private readonly IDisposable _settings = TestEnvironment.Settings(("BELRIMEX_LICENSE_API_URL", "https://127.0.0.1:1/licencias"));
    private readonly LicenseServerStandIn _server = new();

    public LicenseServiceTests()
    {
        // xUnit builds a new instance for each test, so the registry MachineGuid and an empty
        // lease slot are reset before every test.
        TestEnvironment.SetMachineGuid("7c1d0e52-4a7b-4f57-9a39-0d5f1c2b3a44");
        WindowsCredentialStore.Delete(LeaseTarget);
    }

    public void Dispose()
    {
        // Removes any lease a test stored before the environment settings are restored.
        WindowsCredentialStore.Delete(LeaseTarget);
        _settings.Dispose();
    }

    /// <summary>
    /// Writes a serialized LicenseLease under the same credential target the service reads, so a
    /// test can choose the device hash and the expiry.
    /// </summary>
    private static void StoreLease(string deviceHash, DateTimeOffset expiresAtUtc) =>
        WindowsCredentialStore.Write(LeaseTarget, "lease", JsonSerializer.Serialize(
            new LicenseLease("token", deviceHash, "Pro", expiresAtUtc, DateTimeOffset.UtcNow)));

    [Fact]
    public async Task Start_without_a_lease_asks_for_activation()
    {
        using var service = new LicenseService(_server);

        var status = await service.GetStatusAsync();

        Assert.Equal(LicenseState.ActivationRequired, status.State);
        Assert.False(status.CanUseApplication);
        // With no stored lease the status is decided locally, so no request is made.
        Assert.Empty(_server.Requests);
    }

    [Fact]
    public async Task Lease_of_another_device_is_invalid_and_removed()
    {
        // Uses a hash other than this machine's, so the lease fails the device comparison and is
        // deleted.
        StoreLease(Convert.ToHexString(new byte[32]), DateTimeOffset.UtcNow.AddDays(30));
        using var service = new LicenseService(_server);

        var status = await service.GetStatusAsync();

        Assert.Equal(LicenseState.Invalid, status.State);
        Assert.Null(WindowsCredentialStore.Read(LeaseTarget));
    }

    [Fact]
    public async Task Expired_lease_is_reported_without_a_request_and_kept()
    {
        // The lease belongs to this machine but expired one minute ago, so it is reported from the
        // stored data alone and left in place.
        StoreLease(DeviceIdentityService.GetDeviceHash(), DateTimeOffset.UtcNow.AddMinutes(-1));
        using var service = new LicenseService(_server);

        var status = await service.GetStatusAsync();

        Assert.Equal(LicenseState.Expired, status.State);
        Assert.Empty(_server.Requests);
        Assert.NotNull(WindowsCredentialStore.Read(LeaseTarget));
    }

    [Fact]
    public async Task Valid_lease_refused_online_is_invalid_and_removed()
    {
        StoreLease(DeviceIdentityService.GetDeviceHash(), DateTimeOffset.UtcNow.AddDays(30));
        using var service = new LicenseService(_server);

        var status = await service.GetStatusAsync();

        Assert.Equal(LicenseState.Invalid, status.State);
        // Exactly one request goes out, to the validate path appended to the configured base
        // address. _server refuses it, so the lease is deleted.
        Assert.Equal("https://127.0.0.1:1/licencias/validate", Assert.Single(_server.Requests).AbsoluteUri);
        Assert.Null(WindowsCredentialStore.Read(LeaseTarget));
    }

    [Fact]
    public async Task Activation_sends_the_code_to_the_licence_server_which_refuses_it()
    {
        using var service = new LicenseService(_server);

        // Surrounding spaces do not cause a local refusal: the code still goes to the activate
        // path, and the refusal leaves no lease stored.
        var status = await service.ActivateAsync("  abcd-efgh-ijkl ");

        Assert.Equal(LicenseState.Invalid, status.State);
        Assert.Equal("https://127.0.0.1:1/licencias/activate", Assert.Single(_server.Requests).AbsoluteUri);
        Assert.Null(WindowsCredentialStore.Read(LeaseTarget));
    }

    [Fact]
    public async Task Short_code_is_refused_without_a_request()
    {
        using var service = new LicenseService(_server);

        // Two groups are one short of the codes sent elsewhere, so the service answers with a
        // fixed message and sends nothing.
        var status = await service.ActivateAsync(" ABCD-EFGH  ");

        Assert.Equal(new LicenseStatus(LicenseState.ActivationRequired, "Escribe una licencia válida."), status);
        Assert.Empty(_server.Requests);
    }

    [Fact]
    public async Task Unreachable_licence_server_is_unavailable()
    {
        // Without _server the service uses its own connection to the loopback port, where nothing
        // answers.
        using var service = new LicenseService();

        var status = await service.ActivateAsync("ABCD-EFGH-IJKL");

        Assert.Equal(LicenseState.ServerUnavailable, status.State);
    }

    [Fact]
    public void Licence_address_must_be_https()
    {
        // A plain http address makes the constructor throw. The using puts the field's address
        // back afterwards.
        using var _ = TestEnvironment.Settings(("BELRIMEX_LICENSE_API_URL", "http://127.0.0.1/"));

        Assert.Throws<InvalidOperationException>(() => new LicenseService());
    }
}
