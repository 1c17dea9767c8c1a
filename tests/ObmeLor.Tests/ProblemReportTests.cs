/*
 * Tests ProblemReportService sending a consented report to the endpoint named by the report URL
 * setting. It sends through an HTTP handler in _endpoint that records each endpoint and the
 * decoded report. CreateService swaps the private HttpClient by reflection, so no request leaves
 * the process. ProblemReportInstallationId is checked to return a stable id kept in a file under
 * local application data.
 */
using System.Reflection;
using ObmeLor.Models;
using ObmeLor.Services;
using ObmeLor.Stubs;

namespace ObmeLor.Tests;

/// <summary>
/// Runs alone with the other machine-state tests because it changes environment variables and
/// writes the shared local data folder.
/// </summary>
[Collection(MachineStateCollection.Name)]
public sealed class ProblemReportTests
{
    private readonly ProblemReportEndpointStandIn _endpoint = new();

    /// <summary>
    /// Relies on the private field named _client; if it is renamed, GetField returns null and the
    /// test fails here.
    /// </summary>
    private ProblemReportService CreateService()
    {
        var service = new ProblemReportService();
        typeof(ProblemReportService).GetField("_client", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(service, new HttpClient(_endpoint));
        return service;
    }

    private static ProblemReport Report() => new(ProblemReportInstallationId.GetOrCreate(), "apply-location",
        "Device Portal no respondió.", "1.0.0.0", "Windows 11", DateTimeOffset.UtcNow, "Pasó al aplicar.");

    [Fact]
    public async Task Consented_report_reaches_the_endpoint_with_its_fields()
    {
        using var _ = TestEnvironment.Settings(("BELRIMEX_PROBLEM_REPORT_URL", "https://127.0.0.1:9/reportes"));
        using var service = CreateService();
        var report = Report();

        // Success comes back as true, and the report arrives at the configured address.
        Assert.True(await service.TrySendAsync(report));

        var (endpoint, received) = Assert.Single(_endpoint.Received);
        Assert.Equal("https://127.0.0.1:9/reportes", endpoint.AbsoluteUri);
        // The report is compared by value, so every field must survive serialization and decoding.
        Assert.Equal(report, received);
    }

    [Fact]
    public async Task Non_https_endpoint_sends_nothing()
    {
        using var _ = TestEnvironment.Settings(("BELRIMEX_PROBLEM_REPORT_URL", "http://127.0.0.1:9/reportes"));
        using var service = CreateService();

        // A plain http address is refused before sending: the call returns false and nothing is
        // recorded.
        Assert.False(await service.TrySendAsync(Report()));
        Assert.Empty(_endpoint.Received);
    }

    [Fact]
    public void Installation_id_is_kept_between_reports()
    {
        // Two calls return the same id, and the file that keeps it exists.
        Assert.Equal(ProblemReportInstallationId.GetOrCreate(), ProblemReportInstallationId.GetOrCreate());
        Assert.True(File.Exists(Path.Combine(TestEnvironment.LocalAppData, "ObmeLor", "support-installation-id")));
    }
}
