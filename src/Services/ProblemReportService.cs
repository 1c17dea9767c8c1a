/*
 * Posts a problem report as JSON to a fixed HTTPS endpoint, or to one given by an environment
 * variable, and reports success as a bool.
 */
using System.Net.Http;
using System.Net.Http.Json;
using ObmeLor.Models;

namespace ObmeLor.Services;

public sealed class ProblemReportService : IDisposable
{
    private static readonly Uri DefaultEndpoint = new("https://portal.example/api/portal/location-problem-reports");
    private readonly HttpClient _client = new() { Timeout = TimeSpan.FromSeconds(12) };

    public async Task<bool> TrySendAsync(ProblemReport report, CancellationToken cancellationToken = default)
    {
        var configured = Environment.GetEnvironmentVariable("BELRIMEX_PROBLEM_REPORT_URL");
        // An unset or blank variable selects the default endpoint. A set value is used only if it
        // is an absolute https URL, otherwise the call returns false without sending.
        var endpoint = string.IsNullOrWhiteSpace(configured) ? DefaultEndpoint : Uri.TryCreate(configured, UriKind.Absolute, out var parsed) && parsed.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ? parsed : null;
        if (endpoint is null) return false;
        using var response = await _client.PostAsJsonAsync(endpoint, report, cancellationToken);
        // Non-success statuses return false, while transport errors and timeouts propagate to the
        // caller.
        return response.IsSuccessStatusCode;
    }

    public void Dispose() => _client.Dispose();
}
