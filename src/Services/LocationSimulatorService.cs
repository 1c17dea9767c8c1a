/*
 * Keeps the one current simulated location, swapping the whole record under a lock so readers
 * always see a complete value. SetLocation validates its input before it replaces anything, so an
 * invalid call throws and leaves the previous location in place.
 */
using ObmeLor.Models;

namespace ObmeLor.Services;

public sealed class LocationSimulatorService
{
    /// <summary>
    /// Starting value. Going by the argument order in SetLocation, that is 10 m altitude and 3 m
    /// accuracy, stamped when the service is created.
    /// </summary>
    private SimulatedLocation _current = new("100 Sample Avenue, Example City", 40.507432899035, -74.263360167444, 10, 3, DateTimeOffset.UtcNow);
    private readonly object _sync = new();

    public SimulatedLocation Current
    {
        get { lock (_sync) return _current; }
    }

    public SimulatedLocation SetLocation(double latitude, double longitude, double altitudeMeters = 0, double accuracyMeters = 3, string name = "Ubicación personalizada")
    {
        Validate(latitude, longitude, altitudeMeters, accuracyMeters);
        // A null or blank name falls back to the default label, and other names are trimmed.
        var updated = new SimulatedLocation(string.IsNullOrWhiteSpace(name) ? "Ubicación personalizada" : name.Trim(), latitude, longitude, altitudeMeters, accuracyMeters, DateTimeOffset.UtcNow);
        lock (_sync) _current = updated;
        return updated;
    }

    private static void Validate(double latitude, double longitude, double altitudeMeters, double accuracyMeters)
    {
        // The bounds are inclusive. NaN and infinities fail IsFinite first, because NaN would slip
        // past the range comparisons.
        if (!double.IsFinite(latitude) || latitude is < -90 or > 90)
        {
            throw new ArgumentOutOfRangeException(nameof(latitude), "La latitud debe estar entre -90 y 90.");
        }

        if (!double.IsFinite(longitude) || longitude is < -180 or > 180)
        {
            throw new ArgumentOutOfRangeException(nameof(longitude), "La longitud debe estar entre -180 y 180.");
        }

        // Altitude may be negative, and only non-finite values are refused.
        if (!double.IsFinite(altitudeMeters))
        {
            throw new ArgumentOutOfRangeException(nameof(altitudeMeters), "La altitud debe ser un número válido.");
        }

        // An accuracy of zero is allowed.
        if (!double.IsFinite(accuracyMeters) || accuracyMeters < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(accuracyMeters), "La precisión no puede ser negativa.");
        }
    }
}
