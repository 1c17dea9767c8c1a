/*
 * Manages a device-bound commercial license lease. Activation posts a license code and the device
 * hash to the licensing API, and validation posts the stored access token instead. Each accepted
 * server reply is saved as a JSON lease in the Windows credential store. GetStatusAsync reads that
 * lease and rejects it locally if it belongs to another device or has expired; otherwise it asks
 * the server. When the server cannot be reached or answers unexpectedly, OfflineOrUnavailable
 * keeps the license active only within a grace window counted from the last successful validation.
 * Server rejections and unreadable local data delete the stored lease.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using ObmeLor.Models;

namespace ObmeLor.Services;

public sealed class LicenseService : IDisposable
{
    /// <summary>
    /// Single credential entry under which the serialized lease is written, read and deleted.
    /// </summary>
    private const string CredentialTarget = "ObmeLor/CommercialLicenseLease";
    /// <summary>
    /// How long after LastValidatedAtUtc a failed server check still reports Active; e.g. validated
    /// 70 hours ago passes, while 73 hours ago fails.
    /// </summary>
    private static readonly TimeSpan OfflineGracePeriod = TimeSpan.FromHours(72);
    public static readonly TimeSpan OnlineValidationInterval = TimeSpan.FromMinutes(5);
    private static readonly Uri DefaultApiBaseUri = new("https://licensing.example/api/portal/location-license/");
    private readonly HttpClient _client;

    public LicenseService(HttpMessageHandler? handler = null)
    {
        // With a supplied handler the client takes ownership of it, so disposing this service also
        // disposes the handler.
        _client = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: true);
        // The base address always ends in a slash, so relative paths such as "activate" are
        // appended to it rather than replacing its last segment.
        _client.BaseAddress = ResolveApiBaseUri();
        _client.Timeout = TimeSpan.FromSeconds(12);
        _client.DefaultRequestHeaders.UserAgent.ParseAdd("ObmeLor/" + AppVersion());
    }

    /// <summary>
    /// Local checks run first, and only a lease that matches this device and has not expired
    /// reaches the server.
    /// </summary>
    public async Task<LicenseStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var lease = ReadLease();
        if (lease is null)
        {
            return new LicenseStatus(LicenseState.ActivationRequired, "Activa esta copia con una licencia comercial de ObmeLor.");
        }

        var deviceHash = DeviceIdentityService.GetDeviceHash();
        bool deviceMatches;
        try
        {
            // Both hashes are hex strings compared as bytes in constant time; a malformed hex
            // value throws FormatException, which is treated as corrupt local data.
            deviceMatches = System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(lease.DeviceHash),
                Convert.FromHexString(deviceHash));
        }
        catch (FormatException)
        {
            ClearLease();
            return new LicenseStatus(LicenseState.Invalid, "La información local de licencia no es válida. Activa una licencia nueva.");
        }

        if (!deviceMatches)
        {
            ClearLease();
            return new LicenseStatus(LicenseState.Invalid, "La licencia pertenece a otro equipo. Activa una licencia válida para este dispositivo.");
        }
        // An expired lease is not cleared, so its plan and expiry can still be shown to the user.
        if (lease.ExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            return new LicenseStatus(LicenseState.Expired, "La licencia de ObmeLor venció. Renueva o activa una licencia nueva.", lease.Plan, lease.ExpiresAtUtc);
        }

        return await ValidateAsync(lease, deviceHash, cancellationToken);
    }

    public async Task<LicenseStatus> ActivateAsync(string licenseCode, CancellationToken cancellationToken = default)
    {
        // Trimming and upper-casing let codes typed with spaces or in lowercase match; anything
        // under 12 characters is rejected without a request.
        var normalizedCode = licenseCode.Trim().ToUpperInvariant();
        if (normalizedCode.Length < 12)
        {
            return new LicenseStatus(LicenseState.ActivationRequired, "Escribe una licencia válida.");
        }

        var deviceHash = DeviceIdentityService.GetDeviceHash();
        try
        {
            using var response = await _client.PostAsJsonAsync("activate",
                new ActivationRequest(normalizedCode, deviceHash, AppVersion()), cancellationToken);
            // These statuses mean the server rejected the code itself, while any other non-success
            // status is reported as the service being unavailable; neither path stores or clears a
            // lease.
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound)
            {
                return new LicenseStatus(LicenseState.Invalid, "La licencia no es válida, ya fue activada o no corresponde a este equipo.");
            }
            if (!response.IsSuccessStatusCode)
            {
                return new LicenseStatus(LicenseState.ServerUnavailable, "No se pudo completar la activación en este momento.");
            }

            var body = await response.Content.ReadFromJsonAsync<LicenseResponse>(cancellationToken);
            return StoreValidatedLease(body, deviceHash);
        }
        catch (HttpRequestException)
        {
            return new LicenseStatus(LicenseState.ServerUnavailable, "No se pudo conectar al servicio de licencias. Comprueba tu conexión e inténtalo de nuevo.");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation while the caller's token is not cancelled is the 12-second client
            // timeout; cancellation requested by the caller is not caught and propagates.
            return new LicenseStatus(LicenseState.ServerUnavailable, "El servicio de licencias tardó demasiado en responder.");
        }
        catch (JsonException)
        {
            return new LicenseStatus(LicenseState.ServerUnavailable, "El servicio de licencias devolvió una respuesta no válida.");
        }
    }

    private async Task<LicenseStatus> ValidateAsync(LicenseLease lease, string deviceHash, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _client.PostAsJsonAsync("validate",
                new ValidationRequest(lease.AccessToken, deviceHash, AppVersion()), cancellationToken);
            // A server rejection of the token removes the lease, so the next status check reports
            // that activation is required.
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound)
            {
                ClearLease();
                return new LicenseStatus(LicenseState.Invalid, "La licencia ya no está activa para este equipo.");
            }
            if (!response.IsSuccessStatusCode)
            {
                // Non-success statuses, connection errors, timeouts and unparsable bodies all fall
                // back to the offline grace rule rather than invalidating the lease.
                return OfflineOrUnavailable(lease);
            }

            var body = await response.Content.ReadFromJsonAsync<LicenseResponse>(cancellationToken);
            return StoreValidatedLease(body, deviceHash);
        }
        catch (HttpRequestException)
        {
            return OfflineOrUnavailable(lease);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return OfflineOrUnavailable(lease);
        }
        catch (JsonException)
        {
            return OfflineOrUnavailable(lease);
        }
    }

    private static LicenseStatus OfflineOrUnavailable(LicenseLease lease)
    {
        // Both conditions must hold; e.g. a lease expiring next month but last validated 80 hours
        // ago gives ServerUnavailable, still carrying the plan and expiry.
        return lease.ExpiresAtUtc > DateTimeOffset.UtcNow &&
               DateTimeOffset.UtcNow - lease.LastValidatedAtUtc <= OfflineGracePeriod
            ? new LicenseStatus(LicenseState.Active,
                "Licencia activa; se verificará de nuevo cuando haya conexión.", lease.Plan, lease.ExpiresAtUtc, IsOfflineGracePeriod: true)
            : new LicenseStatus(LicenseState.ServerUnavailable,
                "ObmeLor debe verificar la licencia. Conéctate a Internet e inténtalo de nuevo.", lease.Plan, lease.ExpiresAtUtc);
    }

    private LicenseStatus StoreValidatedLease(LicenseResponse? response, string deviceHash)
    {
        // A missing token or plan, or an expiry already in the past, is rejected; nothing is
        // written, so any previously stored lease stays.
        if (response is null || string.IsNullOrWhiteSpace(response.AccessToken) ||
            string.IsNullOrWhiteSpace(response.Plan) || response.ExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            return new LicenseStatus(LicenseState.Invalid, "La respuesta de licencia no es válida.");
        }

        // LastValidatedAtUtc is set to now, which restarts the offline grace window after every
        // successful activation or validation.
        var lease = new LicenseLease(response.AccessToken, deviceHash, response.Plan,
            response.ExpiresAtUtc, DateTimeOffset.UtcNow);
        WindowsCredentialStore.Write(CredentialTarget, "lease", JsonSerializer.Serialize(lease));
        return new LicenseStatus(LicenseState.Active, "Licencia comercial activa.", lease.Plan, lease.ExpiresAtUtc);
    }

    private static LicenseLease? ReadLease()
    {
        try
        {
            // A missing credential or blank payload yields null, which GetStatusAsync reports as
            // activation required; unparsable JSON deletes the entry.
            var payload = WindowsCredentialStore.Read(CredentialTarget)?.Password;
            return string.IsNullOrWhiteSpace(payload)
                ? null
                : JsonSerializer.Deserialize<LicenseLease>(payload);
        }
        catch (JsonException)
        {
            ClearLease();
            return null;
        }
    }

    private static void ClearLease() => WindowsCredentialStore.Delete(CredentialTarget);

    private static Uri ResolveApiBaseUri()
    {
        // The environment variable overrides the default endpoint; a value that is set but not an
        // absolute HTTPS URL throws from the constructor instead of falling back.
        var configured = Environment.GetEnvironmentVariable("BELRIMEX_LICENSE_API_URL");
        if (string.IsNullOrWhiteSpace(configured))
        {
            return DefaultApiBaseUri;
        }

        if (!Uri.TryCreate(configured, UriKind.Absolute, out var uri) ||
            !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("BELRIMEX_LICENSE_API_URL debe usar una URL HTTPS válida.");
        }

        // For example, a path ending in "/api" becomes "/api/", so the relative request paths
        // resolve beneath it.
        return uri.AbsoluteUri.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/");
    }

    /// <summary>
    /// This version is sent in the User-Agent header and in both request bodies; a fixed fallback
    /// is used when the assembly has no version.
    /// </summary>
    private static string AppVersion() => typeof(LicenseService).Assembly.GetName().Version?.ToString() ?? "3.0.3";

    public void Dispose() => _client.Dispose();

    /// <summary>
    /// The request and reply records are serialized by PostAsJsonAsync and ReadFromJsonAsync with
    /// web defaults, meaning camelCase names and case-insensitive reading.
    /// </summary>
    private sealed record ActivationRequest(string LicenseCode, string DeviceHash, string AppVersion);
    private sealed record ValidationRequest(string AccessToken, string DeviceHash, string AppVersion);
    private sealed record LicenseResponse(string AccessToken, string Plan, DateTimeOffset ExpiresAtUtc);
}
