using System.Text.Json.Serialization;

namespace ObmeLor.Models;

/// <param name="IsOfflineGracePeriod">True cuando el arranque se concedió mientras la API
/// no estaba disponible y aplica el periodo máximo sin validación remota.</param>
public sealed record LicenseStatus(
    LicenseState State,
    string Message,
    string? Plan = null,
    DateTimeOffset? ExpiresAtUtc = null,
    bool IsOfflineGracePeriod = false)
{
    /// <summary>
    /// Only Active allows use. Active with IsOfflineGracePeriod set still counts as usable.
    /// </summary>
    public bool CanUseApplication => State == LicenseState.Active;
}

/// <summary>Caché local de la última licencia válida.</summary>
internal sealed record LicenseLease(
    [property: JsonPropertyName("accessToken")] string AccessToken,
    [property: JsonPropertyName("deviceHash")] string DeviceHash,
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("expiresAtUtc")] DateTimeOffset ExpiresAtUtc,
    [property: JsonPropertyName("lastValidatedAtUtc")] DateTimeOffset LastValidatedAtUtc);
