/*
 * Holds whether a saved location is restored at sign-in; Disabled is the default.
 */
namespace ObmeLor.Models;

public sealed record PersistentLocationSettings(
    bool RestoreOnSignIn,
    Guid? SavedLocationId,
    DateTimeOffset? UpdatedAtUtc)
{
    public static PersistentLocationSettings Disabled { get; } = new(false, null, null);
}
