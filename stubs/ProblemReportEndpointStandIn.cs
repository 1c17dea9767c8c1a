// Stand-in for the problem-report endpoint, which is not reachable here: a message handler placed
// behind ProblemReportService's client that records each report it receives and accepts it.
using System.Net;
using System.Net.Http.Json;
using ObmeLor.Models;

namespace ObmeLor.Stubs;

public sealed class ProblemReportEndpointStandIn : HttpMessageHandler
{
    public List<(Uri Endpoint, ProblemReport Report)> Received { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var report = await request.Content!.ReadFromJsonAsync<ProblemReport>(cancellationToken);
        Received.Add((request.RequestUri!, report!));
        return new HttpResponseMessage(HttpStatusCode.Accepted) { RequestMessage = request };
    }
}
