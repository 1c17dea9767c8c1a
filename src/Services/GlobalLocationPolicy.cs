namespace ObmeLor.Services;

public static class GlobalLocationPolicy
{
    /// <summary>
    /// True for finite coordinates on the globe, edges included; NaN and infinities are outside.
    /// </summary>
    public static bool Contains(double latitude, double longitude) =>
        double.IsFinite(latitude) && double.IsFinite(longitude) &&
        latitude is >= -90 and <= 90 &&
        longitude is >= -180 and <= 180;
}
