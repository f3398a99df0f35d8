/*
 * Holds the fixed list of chat providers, each with display text, a default model and an optional
 * key page. MainWindow fills its combo box from All in list order and looks entries up with Get.
 */
namespace AiRunner;

/// <summary>Catalog of chat providers AiRunner can talk to. Users enter their own API key per provider.</summary>
public class ProviderInfo
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Icon { get; init; }
    public required string Blurb { get; init; }
    public string DefaultModel { get; init; } = "";
    /// <summary>
    /// Marks an endpoint-based entry: MainWindow shows the base URL box for it and lets it send
    /// without an API key.
    /// </summary>
    public bool UsesBaseUrl { get; init; }
    public string DefaultBaseUrl { get; init; } = "";
    public string KeyUrl { get; init; } = "";
}

public static class ProviderRegistry
{
    public static readonly List<ProviderInfo> All = new()
    {
        new() { Id = "gemini", Name = "Google Gemini", Icon = "✨", Blurb = "Google Generative Language API",
                DefaultModel = "gemini-1.5-flash",
                KeyUrl = "https://aistudio.google.com/app/apikey" },
        new() { Id = "openai", Name = "OpenAI", Icon = "🟢", Blurb = "ChatGPT / GPT models",
                DefaultModel = "gpt-4o-mini",
                KeyUrl = "https://platform.openai.com/api-keys" },
        new() { Id = "anthropic", Name = "Anthropic Claude", Icon = "🧠", Blurb = "Claude models",
                DefaultModel = "claude-3-5-sonnet-latest",
                KeyUrl = "https://console.anthropic.com/settings/keys" },
        new() { Id = "openrouter", Name = "OpenRouter", Icon = "🔀", Blurb = "One key, many models",
                DefaultModel = "openai/gpt-4o-mini",
                KeyUrl = "https://openrouter.ai/keys" },
        new() { Id = "custom", Name = "Custom / Local", Icon = "🖥\uFE0F", Blurb = "Any OpenAI-compatible endpoint (Ollama, LM Studio, vLLM…)",
                DefaultModel = "llama3.1", UsesBaseUrl = true, DefaultBaseUrl = "http://localhost:11434/v1",
                KeyUrl = "" },
    };

    /// <summary>
    /// An unknown id returns the first entry instead of null, so callers always get a provider.
    /// </summary>
    public static ProviderInfo Get(string id) => All.FirstOrDefault(p => p.Id == id) ?? All[0];
}
