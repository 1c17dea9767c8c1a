/*
 * Tests WindowsLocationOverrideService, which publishes or clears a simulated position through
 * Windows Device Portal. It runs against a local HTTPS portal in _portal that checks credentials
 * and records the override flag and coordinates. InitializeAsync points the address and credential
 * settings at that portal before each test, and DisposeAsync restores them and shuts the portal
 * down. Single tests replace one setting or the whole portal with a LoopbackHttpsServer to drive
 * failures: rejected credentials, a missing address, an unreadable state and requests that never
 * answer. The last test checks DevicePortalOverrideStateParser directly.
 */
using Microsoft.AspNetCore.Http;
using ObmeLor.Models;
using ObmeLor.Services;
using ObmeLor.Stubs;

namespace ObmeLor.Tests;

/// <summary>
/// Runs alone with the other machine-state tests because it changes process environment variables.
/// </summary>
[Collection(MachineStateCollection.Name)]
public sealed class LocationOverrideTests : IAsyncLifetime
{
    /// <summary>
    /// Accepts only this user name and password, the same pair InitializeAsync configures, so a
    /// test that changes either one is refused.
    /// </summary>
    private readonly DevicePortalStandIn _portal = new("obmelor", "Belrimex1!secreto");
    private IDisposable? _settings;

    /// <summary>
    /// One position shared by all tests; its coordinates are what the apply test expects to find in
    /// the portal.
    /// </summary>
    private static readonly SimulatedLocation Madrid = new("Madrid", 40.4168, -3.7038, 0, 3, DateTimeOffset.UtcNow);

    public Task InitializeAsync()
    {
        // A field initializer cannot read _portal, so the settings are applied here, before each
        // test.
        _settings = TestEnvironment.Settings(
            ("BELRIMEX_WDP_URL", _portal.Address.AbsoluteUri),
            ("BELRIMEX_WDP_USERNAME", "obmelor"),
            ("BELRIMEX_WDP_PASSWORD", "Belrimex1!secreto"));
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        _settings?.Dispose();
        await _portal.DisposeAsync();
    }

    [Fact]
    public async Task Apply_publishes_and_verifies_the_position()
    {
        using var service = new WindowsLocationOverrideService();

        var result = await service.ApplyAsync(Madrid);

        // Passing the message as the failure text shows why an apply failed.
        Assert.True(result.Succeeded, result.Message);
        Assert.True(_portal.OverrideEnabled);
        Assert.Equal((40.4168, -3.7038), (_portal.Latitude, _portal.Longitude));
    }

    [Fact]
    public async Task Apply_with_wrong_credentials_names_them()
    {
        // Overrides only the password for this test. Disposing puts back the value InitializeAsync
        // set.
        using var _ = TestEnvironment.Settings(("BELRIMEX_WDP_PASSWORD", "otra-clave-distinta"));
        using var service = new WindowsLocationOverrideService();

        var result = await service.ApplyAsync(Madrid);

        Assert.Equal(new WindowsLocationOverrideResult(false, "Device Portal rechazó las credenciales configuradas."), result);
        // No coordinates reached the portal after the credentials were refused.
        Assert.Null(_portal.Latitude);
    }

    [Fact]
    public async Task Apply_without_device_portal_says_it_is_not_enabled()
    {
        // A null value removes the variable, so the service has no portal address.
        using var _ = TestEnvironment.Settings(("BELRIMEX_WDP_URL", null));
        using var service = new WindowsLocationOverrideService();

        var result = await service.ApplyAsync(Madrid);

        Assert.False(result.Succeeded);
        Assert.Contains("no está habilitado", result.Message);
    }

    [Fact]
    public async Task Clear_after_apply_ends_with_the_override_disabled()
    {
        using var service = new WindowsLocationOverrideService();
        // Clear runs after a real apply, so the portal starts with the override enabled.
        await service.ApplyAsync(Madrid);

        var result = await service.ClearAsync();

        Assert.Equal(new WindowsLocationOverrideResult(true, "Windows volvió a sus fuentes normales de ubicación."), result);
        Assert.False(_portal.OverrideEnabled);
    }

    [Fact]
    public async Task Clear_with_an_unreadable_override_state_says_so()
    {
        // This server answers the override state query with HTML and every other request with an
        // empty response, so only the state read can fail.
        await using var portal = new LoopbackHttpsServer(context =>
            context.Request.Method == "GET" && context.Request.Path == "/ext/location/override"
                ? context.Response.WriteAsync("<html>Device Portal</html>")
                : Task.CompletedTask);
        using var _ = TestEnvironment.Settings(("BELRIMEX_WDP_URL", portal.Address.AbsoluteUri));
        using var service = new WindowsLocationOverrideService();

        var result = await service.ClearAsync();

        Assert.Equal(new WindowsLocationOverrideResult(false, "Windows devolvió un estado de ubicación no reconocido."), result);
    }

    [Fact]
    public async Task Apply_when_a_portal_request_hangs_reports_the_timeout()
    {
        // The handler waits until the client aborts, so the request ends only when the service's
        // own timeout gives up.
        await using var portal = new LoopbackHttpsServer(context => Task.Delay(Timeout.Infinite, context.RequestAborted));
        using var _ = TestEnvironment.Settings(("BELRIMEX_WDP_URL", portal.Address.AbsoluteUri));
        using var service = new WindowsLocationOverrideService();

        var result = await service.ApplyAsync(Madrid);

        Assert.False(result.Succeeded);
        Assert.StartsWith("Windows Device Portal no respondió", result.Message);
    }

    [Fact]
    public async Task Clear_when_a_portal_request_hangs_reports_the_timeout()
    {
        // Same hanging portal; clearing reports that the removal was not confirmed in time.
        await using var portal = new LoopbackHttpsServer(context => Task.Delay(Timeout.Infinite, context.RequestAborted));
        using var _ = TestEnvironment.Settings(("BELRIMEX_WDP_URL", portal.Address.AbsoluteUri));
        using var service = new WindowsLocationOverrideService();

        var result = await service.ClearAsync();

        Assert.Equal(new WindowsLocationOverrideResult(false, "Windows no confirmó a tiempo que la ubicación fue retirada."), result);
    }

    /// <summary>
    /// Property name matching ignores case. A non-boolean value or a body that is not an object is
    /// unreadable, and an unreadable body leaves the out value false.
    /// </summary>
    [Theory]
    [InlineData("{\"enabled\":false}", true, false)]
    [InlineData("{\"Enabled\":true}", true, true)]
    [InlineData("{\"enabled\":\"no\"}", false, false)]
    [InlineData("[true]", false, false)]
    [InlineData("", false, false)]
    public void Override_state_is_read_only_from_a_boolean_flag(string body, bool readable, bool enabled)
    {
        Assert.Equal(readable, DevicePortalOverrideStateParser.TryRead(body, out var value));
        Assert.Equal(enabled, value);
    }
}
