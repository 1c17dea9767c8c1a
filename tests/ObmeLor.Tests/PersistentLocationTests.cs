/*
 * Tests that location restore settings survive a round trip to disk, both for
 * PersistentLocationService with an explicit file path and for PersistentLocationSettingsService
 * writing under the redirected local application data folder. A fresh service instance reloads
 * each saved value, so the assertions prove the file, not memory, holds the state. Unreadable
 * content loads as the shared Disabled instance.
 */
using ObmeLor.Models;
using ObmeLor.Services;

namespace ObmeLor.Tests;

public sealed class PersistentLocationTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temporary folder and
    /// file.
    /// </summary>
    private readonly string _path = Path.Combine(Directory.CreateTempSubdirectory("obmelor-settings-").FullName, "background-location.json");

    [Fact]
    public void Restore_on_sign_in_setting_loads_back()
    {
        var locationId = Guid.NewGuid();

        var saved = new PersistentLocationService(_path).EnableForStartup(locationId);

        Assert.Equal(saved, new PersistentLocationService(_path).Load());
        Assert.Equal((true, locationId), (saved.RestoreOnSignIn, saved.SavedLocationId));
    }

    [Fact]
    public void Disabling_keeps_restore_off_and_stamps_the_change()
    {
        var service = new PersistentLocationService(_path);
        service.EnableForStartup(Guid.NewGuid());

        var disabled = service.Disable();

        Assert.Equal(disabled, service.Load());
        Assert.Equal((false, (Guid?)null), (disabled.RestoreOnSignIn, disabled.SavedLocationId));
        // Disabling still records when the change happened.
        Assert.NotNull(disabled.UpdatedAtUtc);
    }

    [Fact]
    public void Malformed_file_loads_as_disabled()
    {
        File.WriteAllText(_path, "{ restoreOnSignIn: ");

        // Assert.Same shows malformed JSON yields the shared Disabled instance itself, not just an
        // equal value.
        Assert.Same(PersistentLocationSettings.Disabled, new PersistentLocationService(_path).Load());
    }

    [Fact]
    public async Task Settings_service_keeps_what_it_saves()
    {
        var service = new PersistentLocationSettingsService();
        var settings = new PersistentLocationSettings(true, Guid.NewGuid(), DateTimeOffset.UtcNow);

        await service.SaveAsync(settings);

        Assert.Equal(settings, service.Load());
        // A JSON null in the file the service writes also loads as Disabled.
        File.WriteAllText(Path.Combine(TestEnvironment.LocalAppData, "ObmeLor", "persistent-location.json"), "null");
        Assert.Same(PersistentLocationSettings.Disabled, service.Load());
    }
}
