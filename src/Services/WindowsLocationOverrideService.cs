/*
 * Pushes a simulated coordinate to Windows through the local Windows Device Portal REST endpoints,
 * removes it again, and verifies each change by reading it back. ApplyAsync and ClearAsync
 * serialize on one semaphore because they share the HttpClient, the endpoint and the HTTPS-session
 * flag. Each operation resolves the portal address and credentials from environment variables, the
 * credential store or the registry, and builds the client with EnsureClient. It runs the HTTPS
 * handshake call once per client, then sends JSON PUTs and checks them with GETs. Connection
 * errors, timeouts and HTTP failures come back as results with a message; caller cancellation
 * propagates.
 */
using System.Net.Http.Headers;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using ObmeLor.Models;
using Microsoft.Win32;

namespace ObmeLor.Services;

/// <summary>
/// Publica la coordenada simulada en el proveedor global de Windows usando
/// Windows Device Portal.
/// </summary>
public sealed class WindowsLocationOverrideService : IDisposable
{
    /// <summary>
    /// DiscoverSettings reads this key only when no override URL is set.
    /// </summary>
    private const string DevicePortalRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WebManagement\Service";
    /// <summary>
    /// This limit bounds a whole ApplyAsync or ClearAsync call, including the clear-verification
    /// polling and its delays.
    /// </summary>
    private static readonly TimeSpan ApplyTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// A null naming policy keeps anonymous-object names exactly as written (enabled, latitude,
    /// longitude). Case-insensitive reading lets such lowercase JSON fill the DevicePortalPosition
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions DevicePortalJsonOptions = new()
    {
        PropertyNamingPolicy = null,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Allows one apply or clear at a time, since both replace or use _client, _endpoint and
    /// _secureSessionPrepared.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// EnsureClient replaces this client; it stays null until an operation reaches EnsureClient.
    /// </summary>
    private HttpClient? _client;
    private Uri? _endpoint;
    /// <summary>
    /// True once setSslState succeeded for the current client; EnsureClient resets it.
    /// </summary>
    private bool _secureSessionPrepared;
    private bool _disposed;

    public async Task<WindowsLocationOverrideResult> ApplyAsync(
        SimulatedLocation location,
        CancellationToken cancellationToken = default)
    {
        // A disposed instance throws here, whereas ClearAsync returns a failure result instead.
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Coordinates are validated before waiting on the gate, so an invalid request never queues
        // behind another operation.
        if (!GlobalLocationPolicy.Contains(location.Latitude, location.Longitude))
        {
            return new WindowsLocationOverrideResult(false, "Las coordenadas de ubicación no son válidas.");
        }

        // The gate is taken before the try, so the finally releases it only after it was acquired;
        // a cancelled wait throws without releasing.
        await _gate.WaitAsync(cancellationToken);
        // The linked source caps the whole operation at 30 seconds, while the per-request client
        // timeout is 8 seconds; a caller cancellation still propagates because the catch filters
        // below only swallow these two timeouts.
        using var applyTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        applyTimeout.CancelAfter(ApplyTimeout);
        var operationToken = applyTimeout.Token;
        try
        {
            // Settings are rediscovered on every apply, so credential or port changes apply to the
            // next call.
            var settings = DiscoverSettings();
            if (settings is null)
            {
                return new WindowsLocationOverrideResult(
                    false,
                    "Windows Device Portal no está habilitado. Activa Developer Mode y Device Portal en Configuración > Sistema > Avanzado.");
            }

            if (settings.RequiresAuthentication &&
                (string.IsNullOrWhiteSpace(settings.Username) || string.IsNullOrWhiteSpace(settings.Password)))
            {
                return new WindowsLocationOverrideResult(
                    false,
                    "Device Portal requiere credenciales. Reinicia ObmeLor para ejecutar la configuración automática.");
            }

            // EnsureClient always builds a new client and clears _secureSessionPrepared, so on
            // HTTPS every apply repeats the setSslState call.
            EnsureClient(settings);
            var secureSession = await PrepareSecureSessionAsync(operationToken);
            if (!secureSession.Succeeded)
            {
                return secureSession;
            }

            // Override mode is enabled before the position is sent; if enabling fails, no position
            // is published.
            using var overrideResponse = await PutAsync(
                "ext/location/override",
                new { enabled = true },
                operationToken);
            if (!overrideResponse.IsSuccessStatusCode)
            {
                return FailureForResponse(overrideResponse, "activar el modo de ubicación");
            }

            using var positionResponse = await PutAsync(
                "ext/location/position",
                new
                {
                    latitude = location.Latitude,
                    longitude = location.Longitude
                },
                operationToken);
            if (!positionResponse.IsSuccessStatusCode)
            {
                return FailureForResponse(positionResponse, "publicar las coordenadas");
            }

            // The position is read back through the same client to confirm that the portal stored
            // it.
            using var verification = await _client!.GetAsync("ext/location/position", operationToken);
            if (!verification.IsSuccessStatusCode)
            {
                return FailureForResponse(verification, "verificar la ubicación publicada");
            }

            var publishedPosition = await verification.Content
                .ReadFromJsonAsync<DevicePortalPosition>(DevicePortalJsonOptions, operationToken);
            // Example: a requested 40.4168 and a published 40.4168007 differ by 7e-7 and pass,
            // while 40.416802 differs by 2e-6 and fails. A JSON body of null also fails.
            const double tolerance = 1e-6;
            if (publishedPosition is null ||
                Math.Abs(publishedPosition.Latitude - location.Latitude) > tolerance ||
                Math.Abs(publishedPosition.Longitude - location.Longitude) > tolerance)
            {
                return new WindowsLocationOverrideResult(
                    false,
                    "Device Portal respondió, pero la verificación no coincidió.");
            }

            return new WindowsLocationOverrideResult(
                true,
                "Ubicación global de Windows sincronizada y verificada.");
        }
        catch (HttpRequestException exception)
        {
            return new WindowsLocationOverrideResult(
                false,
                $"No se pudo conectar con Windows Device Portal: {exception.Message}");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new WindowsLocationOverrideResult(
                false,
                "Windows Device Portal no respondió en 30 segundos. Reinicia Windows y confirma que Device Portal esté habilitado en Configuración > Sistema > Avanzado.");
        }
        catch (JsonException exception)
        {
            // This catch is reached when the verification body cannot be deserialized into a
            // position.
            return new WindowsLocationOverrideResult(
                false,
                $"Device Portal devolvió una respuesta inválida: {exception.Message}");
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<WindowsLocationOverrideResult> ClearAsync(CancellationToken cancellationToken = default)
    {
        // Unlike ApplyAsync, a disposed instance yields a failure result instead of throwing.
        if (_disposed)
        {
            return new WindowsLocationOverrideResult(false, "El servicio de ubicación ya fue cerrado.");
        }

        await _gate.WaitAsync(cancellationToken);
        using var clearTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        clearTimeout.CancelAfter(ApplyTimeout);
        var operationToken = clearTimeout.Token;
        try
        {
            // A client left by an earlier call is reused as is, along with its prepared HTTPS
            // session. Settings are read only when no client exists yet.
            if (_client is null)
            {
                var settings = DiscoverSettings();
                if (settings is null)
                {
                    return new WindowsLocationOverrideResult(
                        false,
                        "Windows Device Portal no está disponible para quitar la ubicación.");
                }

                if (settings.RequiresAuthentication &&
                    (string.IsNullOrWhiteSpace(settings.Username) || string.IsNullOrWhiteSpace(settings.Password)))
                {
                    return new WindowsLocationOverrideResult(
                        false,
                        "Faltan las credenciales locales necesarias para quitar la ubicación.");
                }

                EnsureClient(settings);
                var secureSession = await PrepareSecureSessionAsync(operationToken);
                if (!secureSession.Succeeded)
                {
                    return secureSession;
                }
            }

            using var response = await PutAsync(
                "ext/location/override",
                new { enabled = false },
                operationToken);
            if (!response.IsSuccessStatusCode)
            {
                return FailureForResponse(response, "quitar la ubicación aplicada");
            }

            // Polls up to six times with 500 ms between reads and no wait after the last read.
            // That adds at most 2.5 s of delay, all inside the 30-second limit.
            for (var attempt = 0; attempt < 6; attempt++)
            {
                using var verification = await _client!.GetAsync("ext/location/override", operationToken);
                if (!verification.IsSuccessStatusCode)
                {
                    return FailureForResponse(verification, "verificar que la ubicación fue retirada");
                }

                var verificationBody = await verification.Content.ReadAsStringAsync(operationToken);
                // Output the parser cannot read ends the operation with a failure instead of
                // retrying.
                if (!DevicePortalOverrideStateParser.TryRead(verificationBody, out var enabled))
                {
                    return new WindowsLocationOverrideResult(
                        false,
                        "Windows devolvió un estado de ubicación no reconocido.");
                }

                if (!enabled)
                {
                    return new WindowsLocationOverrideResult(
                        true,
                        "Windows volvió a sus fuentes normales de ubicación.");
                }

                if (attempt < 5)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(500), operationToken);
                }
            }

            return new WindowsLocationOverrideResult(
                false,
                "Windows recibió la solicitud, pero el modo de ubicación seguía activo.");
        }
        catch (HttpRequestException exception)
        {
            return new WindowsLocationOverrideResult(
                false,
                $"No se pudo conectar con Windows para quitar la ubicación: {exception.Message}");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new WindowsLocationOverrideResult(
                false,
                "Windows no confirmó a tiempo que la ubicación fue retirada.");
        }
        finally
        {
            _gate.Release();
        }
    }

    private static DevicePortalSettings? DiscoverSettings()
    {
        var overrideUrl = Environment.GetEnvironmentVariable("BELRIMEX_WDP_URL");
        var username = Environment.GetEnvironmentVariable("BELRIMEX_WDP_USERNAME");
        var password = Environment.GetEnvironmentVariable("BELRIMEX_WDP_PASSWORD");

        // If either environment credential is missing, both are replaced from the credential
        // store, and they become null when the store returns nothing. A lone environment username
        // is not kept.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            var credential = WindowsCredentialStore.Read();
            username = credential?.Username;
            password = credential?.Password;
        }

        // An override URL must be absolute and loopback; otherwise null is returned without
        // falling back to the registry. With an override, authentication is required only when
        // both credentials are present.
        if (!string.IsNullOrWhiteSpace(overrideUrl))
        {
            if (!Uri.TryCreate(overrideUrl, UriKind.Absolute, out var overrideEndpoint) ||
                !overrideEndpoint.IsLoopback)
            {
                return null;
            }

            return new DevicePortalSettings(
                EnsureTrailingSlash(overrideEndpoint),
                !string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password),
                username,
                password);
        }

        using var key = Registry.LocalMachine.OpenSubKey(DevicePortalRegistryPath);
        if (key is null)
        {
            return null;
        }

        var useDefaultAuthorizer = Convert.ToInt32(key.GetValue("UseDefaultAuthorizer", defaultValue: 1)) != 0;
        var portValueName = useDefaultAuthorizer ? "HttpsPort" : "HttpPort";
        var rawPort = key.GetValue(portValueName);
        // The port must be stored as an integer value between 1 and 65535. A string value, a
        // missing value or 0 makes the portal count as unavailable.
        if (rawPort is not int port || port is < 1 or > 65535)
        {
            return null;
        }

        var scheme = useDefaultAuthorizer ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
        return new DevicePortalSettings(
            new Uri($"{scheme}://127.0.0.1:{port}/"),
            useDefaultAuthorizer,
            username,
            password);
    }

    private void EnsureClient(DevicePortalSettings settings)
    {
        // Disposing the old client also drops its handler's cookies and cached authentication.
        _client?.Dispose();
        // Credentials are sent up front, and cookies set by responses such as setSslState go with
        // later requests. A redirect is returned as its own response instead of being followed.
        var handler = new HttpClientHandler
        {
            PreAuthenticate = true,
            UseCookies = true,
            AllowAutoRedirect = false
        };

        if (settings.RequiresAuthentication)
        {
            // Example: dev becomes auto-dev, while AUTO-dev is kept as is. Callers reject blank
            // credentials before reaching this branch, so Username is not null here.
            var username = settings.Username!.StartsWith("auto-", StringComparison.OrdinalIgnoreCase)
                ? settings.Username
                : $"auto-{settings.Username}";
            handler.Credentials = new NetworkCredential(username, settings.Password);
        }

        if (settings.Endpoint.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            // WDP uses a machine-generated certificate. Accept it only for the
            // computer's loopback endpoint; authenticated remote WDP traffic is
            // intentionally unsupported here.
            handler.ServerCertificateCustomValidationCallback = (request, _, _, _) =>
                request.RequestUri?.IsLoopback == true;
        }

        // Each request has its own 8-second limit inside the operation's 30-second token.
        _client = new HttpClient(handler)
        {
            BaseAddress = settings.Endpoint,
            Timeout = TimeSpan.FromSeconds(8)
        };
        _endpoint = settings.Endpoint;
        // A new client needs its own setSslState call before its HTTPS requests.
        _secureSessionPrepared = false;
    }

    private async Task<WindowsLocationOverrideResult> PrepareSecureSessionAsync(CancellationToken cancellationToken)
    {
        // Nothing is sent for HTTP endpoints, or once the current client has been prepared.
        if (_secureSessionPrepared || !_endpoint!.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return new WindowsLocationOverrideResult(true, string.Empty);
        }

        using var response = await _client!.GetAsync(
            "api/authorize/setSslState?sslState=https&remember=false",
            cancellationToken);
        // Any status below 400 counts as success here, including a 3xx, since redirects are not
        // followed.
        if ((int)response.StatusCode >= 400)
        {
            return FailureForResponse(response, "confirmar la conexión HTTPS local");
        }

        // The flag is set only after success, so a failed attempt is retried on the next call that
        // uses the same client.
        _secureSessionPrepared = true;
        return new WindowsLocationOverrideResult(true, string.Empty);
    }

    private async Task<HttpResponseMessage> PutAsync(
        string relativePath,
        object value,
        CancellationToken cancellationToken)
    {
        // The request is disposed after sending, while the response goes back to the caller, who
        // disposes it.
        using var request = new HttpRequestMessage(HttpMethod.Put, relativePath)
        {
            Content = new StringContent(
                JsonSerializer.Serialize(value, DevicePortalJsonOptions),
                Encoding.UTF8,
                "application/json")
        };
        return await _client!.SendAsync(request, cancellationToken);
    }

    private static WindowsLocationOverrideResult FailureForResponse(HttpResponseMessage response, string operation)
    {
        // A 401 gets a credentials message. Any other status names the operation; for example, a
        // 404 while publishing gives "Device Portal no pudo publicar las coordenadas: HTTP 404."
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            return new WindowsLocationOverrideResult(
                false,
                "Device Portal rechazó las credenciales configuradas.");
        }

        return new WindowsLocationOverrideResult(
            false,
            $"Device Portal no pudo {operation}: HTTP {(int)response.StatusCode}.");
    }

    private static Uri EnsureTrailingSlash(Uri endpoint)
    {
        return endpoint.AbsolutePath.EndsWith("/", StringComparison.Ordinal)
            ? endpoint
            : new Uri(endpoint.AbsoluteUri + "/");
    }

    /// <summary>
    /// Calling this again does nothing. After disposal, ApplyAsync throws and ClearAsync returns a
    /// failure result.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _client?.Dispose();
        _gate.Dispose();
    }

    private sealed record DevicePortalSettings(
        Uri Endpoint,
        bool RequiresAuthentication,
        string? Username,
        string? Password);

    /// <summary>
    /// This record receives the verification GET; its property names match the JSON without regard
    /// to case.
    /// </summary>
    private sealed record DevicePortalPosition(double Latitude, double Longitude);
}
