namespace AiRunner;

/// <summary>One chat turn.</summary>
public record ChatMessage(string Role, string Content);
