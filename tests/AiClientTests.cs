/*
 * Checks AiClient's request building and reply parsing for each provider format without the
 * network. Each test hands the client a FakeProvider whose callback asserts on the outgoing URL,
 * headers and parsed JSON body. The callback then builds a reply that echoes parts of that body.
 * The final assertion therefore checks both that the right data was sent and that the reply was
 * unpacked in order. Settings come from GetSettings on a fresh AppConfig.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace AiRunner.Tests;

public class AiClientTests
{
    /// <summary>
    /// Three turns ending in a user turn; replies echo its content, how?, and the turn count, 3.
    /// </summary>
    private static List<ChatMessage> History() => [new("user", "hi"), new("assistant", "hello"), new("user", "how?")];

    /// <summary>
    /// Explicit conversion of a JSON value; the node must hold a string.
    /// </summary>
    private static string Text(JsonNode? node) => (string)node!;

    [Fact]
    public async Task Gemini_sends_assistant_turns_as_model_and_joins_the_reply_parts()
    {
        var ps = new AppConfig().GetSettings("gemini");
        ps.ApiKey = "g-key";
        ps.Model = "gemini-test";
        var client = new AiClient(new FakeProvider((req, body) =>
        {
            Assert.Equal("https://generativelanguage.googleapis.com/v1beta/models/gemini-test:generateContent", req.RequestUri!.ToString());
            Assert.Equal("g-key", req.Headers.GetValues("x-goog-api-key").Single());
            var turns = body["contents"]!.AsArray();
            // The middle assistant turn must arrive renamed to model.
            Assert.Equal(["user", "model", "user"], turns.Select(t => Text(t!["role"])));
            // The reply splits its text over two parts, echo how? and /3, so the expected echo
            // how? /3 appears only if the parts are joined in order.
            return $$$"""{"candidates":[{"content":{"parts":[{"text":"echo {{{Text(turns[^1]!["parts"]![0]!["text"])}}}"},{"text":" /{{{turns.Count}}}"}]}}]}""";
        }));

        Assert.Equal("echo how? /3", await client.SendAsync("gemini", ps, History(), CancellationToken.None));
    }

    [Fact]
    public async Task Anthropic_sends_both_headers_and_max_tokens_and_joins_text_blocks()
    {
        var ps = new AppConfig().GetSettings("anthropic");
        ps.ApiKey = "a-key";
        var client = new AiClient(new FakeProvider((req, body) =>
        {
            Assert.Equal("https://api.anthropic.com/v1/messages", req.RequestUri!.ToString());
            Assert.Equal("a-key", req.Headers.GetValues("x-api-key").Single());
            Assert.Equal("2023-06-01", req.Headers.GetValues("anthropic-version").Single());
            // Only checks that a positive cap is sent, not its exact value.
            Assert.True((int)body["max_tokens"]! > 0);
            var turns = body["messages"]!.AsArray();
            // A tool_use block sits between two text blocks; the result only matches if the type
            // filter leaves it out of the join.
            return $$$"""{"content":[{"type":"text","text":"echo {{{Text(turns[^1]!["content"])}}}"},{"type":"tool_use","id":"t1"},{"type":"text","text":" /{{{turns.Count}}}"}]}""";
        }));

        Assert.Equal("echo how? /3", await client.SendAsync("anthropic", ps, History(), CancellationToken.None));
    }

    [Fact]
    public async Task OpenAi_sends_bearer_key_history_in_order_and_the_default_model()
    {
        // No Model is set, so the model echoed from the body shows the default chosen by
        // SendAsync.
        var ps = new AppConfig().GetSettings("openai");
        ps.ApiKey = "o-key";
        var client = new AiClient(new FakeProvider((req, body) =>
        {
            Assert.Equal("https://api.openai.com/v1/chat/completions", req.RequestUri!.ToString());
            Assert.Equal("Bearer o-key", req.Headers.Authorization!.ToString());
            // Each turn is echoed as role:content in sent order, so a reordered or relabelled
            // history changes the reply.
            var turns = body["messages"]!.AsArray().Select(m => $"{Text(m!["role"])}:{Text(m["content"])}");
            return $$$"""{"choices":[{"message":{"content":"{{{Text(body["model"])}}} {{{string.Join(" ", turns)}}}"}}]}""";
        }));

        Assert.Equal("gpt-4o-mini user:hi assistant:hello user:how?", await client.SendAsync("openai", ps, History(), CancellationToken.None));
    }

    [Fact]
    public async Task Custom_sends_keyless_to_the_saved_base_url_or_else_the_default()
    {
        var ps = new AppConfig().GetSettings("custom");
        // The trailing slash checks that the URL is joined without a double slash.
        ps.BaseUrl = "http://localhost:1234/v1/";
        var client = new AiClient(new FakeProvider((req, _) =>
        {
            // No ApiKey was set, so no Authorization header may be added.
            Assert.Null(req.Headers.Authorization);
            return $$$"""{"choices":[{"message":{"content":"{{{req.RequestUri}}}"}}]}""";
        }));

        Assert.Equal("http://localhost:1234/v1/chat/completions", await client.SendAsync("custom", ps, History(), CancellationToken.None));
        // An empty BaseUrl falls back to the provider's default base, expected here to be the
        // localhost:11434 one.
        ps.BaseUrl = "";
        Assert.Equal("http://localhost:11434/v1/chat/completions", await client.SendAsync("custom", ps, History(), CancellationToken.None));
    }

    [Fact]
    public async Task A_failed_reply_throws_with_the_status_and_the_providers_message()
    {
        var ps = new AppConfig().GetSettings("openai");
        ps.ApiKey = "wrong";
        var client = new AiClient(new FakeProvider(
            (req, _) => $$$"""{"error":{"message":"bad key {{{req.Headers.Authorization!.Parameter}}}"}}""", HttpStatusCode.Unauthorized));

        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => client.SendAsync("openai", ps, History(), CancellationToken.None));
        Assert.Contains("401", ex.Message);
        // The exception text must carry the error message, which here echoes the key sent in the
        // request.
        Assert.Contains("bad key wrong", ex.Message);
    }

    [Fact]
    public async Task Stop_during_a_request_ends_it_as_canceled()
    {
        var ps = new AppConfig().GetSettings("gemini");
        ps.ApiKey = "g-key";
        using var cts = new CancellationTokenSource();
        // The callback cancels the token while the request is in flight, so FakeProvider throws,
        // and the call must end as an OperationCanceledException or a subtype.
        var client = new AiClient(new FakeProvider((_, _) => { cts.Cancel(); return "{}"; }));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.SendAsync("gemini", ps, History(), cts.Token));
    }

    [Fact]
    public void An_unknown_provider_id_gives_the_first_provider()
    {
        Assert.Same(ProviderRegistry.All[0], ProviderRegistry.Get("no-such-provider"));
    }
}
