using System.Net;
using System.Text.Json.Nodes;

namespace AiRunner.Tests;

/// <summary>Answers in place of a provider, computed from the request it gets; nothing leaves the machine.</summary>
public class FakeProvider(Func<HttpRequestMessage, JsonNode, string> answer, HttpStatusCode status = HttpStatusCode.OK) : HttpMessageHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var reply = answer(request, JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!);
        // A real connection ends when the caller's token is cancelled mid-request.
        ct.ThrowIfCancellationRequested();
        return new(status) { Content = new StringContent(reply) };
    }
}
