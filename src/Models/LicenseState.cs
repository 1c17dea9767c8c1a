namespace ObmeLor.Models;

/// <summary>
/// License state for the local application.
/// </summary>
public enum LicenseState
{
    /// <summary>
    /// Active is zero, so an unset LicenseState value reads as Active.
    /// </summary>
    Active,
    ActivationRequired,
    Expired,
    ServerUnavailable,
    Invalid
}
