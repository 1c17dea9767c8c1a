// Stand-in for the commercial licence server, which is not reachable here: a message handler that
// LicenseService sends through, recording each request and refusing every activation and
// validation with 403, so no lease is ever issued and no run reaches an active licence.
using System.Net;

namespace ObmeLor.Stubs;

public sealed class LicenseServerStandIn : HttpMessageHandler
{
    public List<Uri> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request.RequestUri!);
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden) { RequestMessage = request });
    }
}
