/*
 * Applies a location in two ordered steps: the Windows location step runs first, and time zone
 * synchronization runs only if it succeeded. When the first step fails, TimeZone is left null,
 * which TimeZoneAttempted reports as not attempted.
 */
namespace ObmeLor.Services;

public sealed record LocationApplicationStep(bool Succeeded, string Message);

public sealed record LocationApplicationWorkflowResult(
    LocationApplicationStep WindowsLocation,
    LocationApplicationStep? TimeZone)
{
    public bool TimeZoneAttempted => TimeZone is not null;
}

public static class LocationApplicationWorkflow
{
    public static async Task<LocationApplicationWorkflowResult> ExecuteAsync(
        Func<CancellationToken, Task<LocationApplicationStep>> applyWindowsLocation,
        Func<CancellationToken, Task<LocationApplicationStep>> synchronizeTimeZone,
        CancellationToken cancellationToken = default)
    {
        // The same token is passed to both steps, and exceptions from either delegate are not
        // caught and reach the caller.
        var windowsLocation = await applyWindowsLocation(cancellationToken);
        if (!windowsLocation.Succeeded)
        {
            return new LocationApplicationWorkflowResult(windowsLocation, null);
        }

        var timeZone = await synchronizeTimeZone(cancellationToken);
        return new LocationApplicationWorkflowResult(windowsLocation, timeZone);
    }
}
