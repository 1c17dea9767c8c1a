/*
 * Tests the location rules: LocationSimulatorService accepting or rejecting coordinates,
 * LocationApplicationWorkflow skipping its time zone step when the first step fails, and the
 * GlobalLocationPolicy bounds. None of these tests touch environment or registry state, so they
 * need no shared collection.
 */
using ObmeLor.Services;

namespace ObmeLor.Tests;

public sealed class LocationTests
{
    [Fact]
    public void Good_coordinates_become_the_current_location()
    {
        var simulator = new LocationSimulatorService();

        // The name is trimmed and the coordinates are kept as given.
        simulator.SetLocation(-34.6037, -58.3816, name: "  Buenos Aires ");

        Assert.Equal(("Buenos Aires", -34.6037, -58.3816), (simulator.Current.Name, simulator.Current.Latitude, simulator.Current.Longitude));
    }

    /// <summary>
    /// The rows are a NaN latitude, a latitude above 90, a longitude below -180 and a negative
    /// accuracy. Each one throws, and Assert.Same proves Current is still the same object.
    /// </summary>
    [Theory]
    [InlineData(double.NaN, 0, 3)]
    [InlineData(90.5, 0, 3)]
    [InlineData(0, -180.1, 3)]
    [InlineData(0, 0, -1)]
    public void Rejected_coordinates_leave_the_current_location(double latitude, double longitude, double accuracy)
    {
        var simulator = new LocationSimulatorService();
        var before = simulator.Current;

        Assert.Throws<ArgumentOutOfRangeException>(() => simulator.SetLocation(latitude, longitude, accuracyMeters: accuracy));
        Assert.Same(before, simulator.Current);
    }

    [Fact]
    public async Task Failed_windows_step_leaves_the_time_zone_unattempted()
    {
        var timeZoneCalls = 0;

        // The first step fails, so the counter in the second delegate stays at zero.
        var result = await LocationApplicationWorkflow.ExecuteAsync(
            _ => Task.FromResult(new LocationApplicationStep(false, "Device Portal no respondió.")),
            _ =>
            {
                timeZoneCalls++;
                return Task.FromResult(new LocationApplicationStep(true, "Zona horaria cambiada."));
            });

        Assert.False(result.TimeZoneAttempted);
        Assert.Equal(0, timeZoneCalls);
    }

    /// <summary>
    /// Both extreme corners count as inside, so the bounds are inclusive. A point just past 90, or
    /// one with an infinite coordinate, is outside.
    /// </summary>
    [Theory]
    [InlineData(90, 180, true)]
    [InlineData(-90, -180, true)]
    [InlineData(90.0001, 0, false)]
    [InlineData(0, double.PositiveInfinity, false)]
    public void Globe_includes_its_edges_and_only_finite_points(double latitude, double longitude, bool inside)
    {
        Assert.Equal(inside, GlobalLocationPolicy.Contains(latitude, longitude));
    }
}
