/*
 * Builds one non-streaming chat request per call and sends it through a single HttpClient. There
 * are three wire formats: Gemini, Anthropic, and the OpenAI chat-completions shape, which is used
 * for every other provider id. SendAsync resolves the provider, picks the model, and builds the
 * body with Post. After the response it either throws with the text from ErrorMessage or pulls the
 * reply out of the matching JSON layout, using Texts where the reply comes in parts. A handler
 * passed to the constructor replaces the network.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AiRunner;

/// <summary>Sends the conversation to a provider in its own request format and returns the reply text.</summary>
public class AiClient
{
    /// <summary>
    /// Shared by every SendAsync call on this instance; when a handler is given, all traffic goes
    /// to that handler.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>A handler, when given, answers in place of the network.</summary>
    public AiClient(HttpMessageHandler? handler = null) => _http = handler is null ? new() : new(handler);

    public async Task<string> SendAsync(string providerId, ProviderSettings ps, List<ChatMessage> history, CancellationToken ct)
    {
        var info = ProviderRegistry.Get(providerId);
        // A blank or whitespace Model falls back to the provider's default; the tests expect
        // gpt-4o-mini for an unset openai model.
        var model = string.IsNullOrWhiteSpace(ps.Model) ? info.DefaultModel : ps.Model;
        // Lazy role/content pairs used by the Anthropic and OpenAI-style bodies. Roles pass
        // through unchanged, so history roles must already be in those formats' terms.
        var turns = history.Select(m => new { role = m.Role, content = m.Content });
        HttpRequestMessage req;
        // Switches on info.Id rather than providerId, so an id the registry maps to another
        // provider is sent in that provider's format.
        switch (info.Id)
        {
            case "gemini":
                // Gemini names the assistant's turns "model".
                req = Post($"https://generativelanguage.googleapis.com/v1beta/models/{model}:generateContent", new
                {
                    contents = history.Select(m => new
                    {
                        role = m.Role == "assistant" ? "model" : "user",
                        parts = new[] { new { text = m.Content } },
                    }),
                });
                req.Headers.Add("x-goog-api-key", ps.ApiKey);
                break;
            case "anthropic":
                // A fixed 4096 cap is sent on every Anthropic call; the other two bodies send
                // none.
                req = Post("https://api.anthropic.com/v1/messages", new { model, max_tokens = 4096, messages = turns });
                req.Headers.Add("x-api-key", ps.ApiKey);
                req.Headers.Add("anthropic-version", "2023-06-01");
                break;
            default:
                // OpenAI's format, also spoken by OpenRouter and by OpenAI-compatible local servers.
                var baseUrl = info.Id switch
                {
                    "openrouter" => "https://openrouter.ai/api/v1",
                    "custom" => string.IsNullOrWhiteSpace(ps.BaseUrl) ? info.DefaultBaseUrl : ps.BaseUrl,
                    _ => "https://api.openai.com/v1",
                };
                req = Post(baseUrl.TrimEnd('/') + "/chat/completions", new { model, messages = turns });
                // The custom provider may run keyless.
                if (!string.IsNullOrWhiteSpace(ps.ApiKey)) req.Headers.Authorization = new("Bearer", ps.ApiKey);
                break;
        }

        using (req)
        {
            using var res = await _http.SendAsync(req, ct);
            // The body is read before the status check so a failure can report the provider's own
            // message.
            var body = await res.Content.ReadAsStringAsync(ct);
            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException($"{(int)res.StatusCode} {res.StatusCode}: {ErrorMessage(body)}");

            // Missing fields turn into null along the ?. chains, so an unexpected but valid JSON
            // shape mostly yields an empty string; a body that is not JSON throws from Parse.
            var json = JsonNode.Parse(body);
            // Gemini joins the parts of the first candidate; Anthropic joins only blocks typed
            // text, skipping ones such as tool_use; the OpenAI shape takes the first choice's
            // message content.
            return info.Id switch
            {
                "gemini" => Texts(json?["candidates"]?[0]?["content"]?["parts"]?.AsArray()),
                "anthropic" => Texts(json?["content"]?.AsArray().Where(b => (string?)b?["type"] == "text")),
                _ => (string?)json?["choices"]?[0]?["message"]?["content"] ?? "",
            };
        }
    }

    private static HttpRequestMessage Post(string url, object body) =>
        new(HttpMethod.Post, url) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };

    /// <summary>
    /// Null parts, or parts without text, add nothing: parts with texts a, none and b give ab, and
    /// a null list gives an empty string.
    /// </summary>
    private static string Texts(IEnumerable<JsonNode?>? parts) =>
        string.Concat(parts?.Select(p => (string?)p?["text"]) ?? []);

    /// <summary>The provider's own error.message when the body has one, else the body.</summary>
    private static string ErrorMessage(string body)
    {
        // Any parse failure, or an error without a message, falls back to the raw body, so a
        // non-JSON error page is reported as is.
        try { return (string?)JsonNode.Parse(body)?["error"]?["message"] ?? body; }
        catch (Exception) { return body; }
    }
}
