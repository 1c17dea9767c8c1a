namespace ObmeLor.Models;

/// <summary>
/// Immutable location payload.
/// </summary>
public sealed record SimulatedLocation(
    string Name,
    double Latitude,
    double Longitude,
    double AltitudeMeters,
    double AccuracyMeters,
    DateTimeOffset UpdatedAtUtc);
