using PelriLin.Tools;

namespace PelriLin.Abstractions;

/// <summary>
/// Abstraction over LLM providers (OpenAI, Claude, etc.).
/// Each provider implements this interface to handle API-specific details
/// while exposing a common interface to the agent.
/// </summary>
public interface ILLMProvider
{
    /// <summary>
    /// Name identifier for the provider (e.g., "openai", "claude").
    /// </summary>
    string ProviderName { get; }

    /// <summary>
    /// Send a chat completion request and get a complete response.
    /// </summary>
    Task<ChatResponse> CompleteAsync(ChatRequest request, CancellationToken ct = default);

    /// <summary>
    /// Send a chat completion request with tool definitions.
    /// The LLM may respond with tool calls that need to be executed.
    /// </summary>
    Task<ChatResponse> CompleteWithToolsAsync(
        ChatRequest request,
        IEnumerable<ToolDefinition> tools,
        CancellationToken ct = default);

    /// <summary>
    /// Stream a chat completion response token by token.
    /// </summary>
    IAsyncEnumerable<ChatResponseChunk> StreamAsync(ChatRequest request, CancellationToken ct = default);
}
