using PelriLin.Tools;

namespace PelriLin.Abstractions;

/// <summary>
/// Role of a message in the conversation.
/// </summary>
public enum MessageRole
{
    System,
    User,
    Assistant,
    Tool
}

/// <summary>
/// A single message in a conversation, used for LLM API communication.
/// </summary>
public class ChatMessage
{
    /// <summary>
    /// The role of this message sender.
    /// </summary>
    public MessageRole Role { get; set; }

    /// <summary>
    /// Text content of the message.
    /// </summary>
    public string? Content { get; set; }

    /// <summary>
    /// Data URLs of images attached to the message (e.g. for a current screenshot).
    /// Each entry should be a data URL such as "data:image/png;base64,AAAA...".
    /// </summary>
    public List<string>? ImageDataUrls { get; set; }

    /// <summary>
    /// Optional level of detail for the attached images ("low", "high", "auto"). Providers that
    /// support this (OpenAI) send it per image part; others ignore it.
    /// </summary>
    public string? ImageDetail { get; set; }

    /// <summary>
    /// Tool calls made by the assistant (only present on assistant messages with tool use).
    /// </summary>
    public List<ToolCall>? ToolCalls { get; set; }

    /// <summary>
    /// The tool call ID this message is a response to (only on tool result messages).
    /// </summary>
    public string? ToolCallId { get; set; }
}

/// <summary>
/// Request to send to an LLM provider.
/// </summary>
public class ChatRequest
{
    /// <summary>
    /// System prompt that defines the agent's behavior and context.
    /// </summary>
    public string? SystemPrompt { get; set; }

    /// <summary>
    /// Conversation history (user/assistant/tool messages).
    /// </summary>
    public List<ChatMessage> Messages { get; set; } = new();

    /// <summary>
    /// Temperature for response generation (0.0 = deterministic, 1.0 = creative).
    /// </summary>
    public double Temperature { get; set; } = 0.7;

    /// <summary>
    /// Maximum tokens to generate. Null = provider default.
    /// </summary>
    public int? MaxTokens { get; set; }

    /// <summary>
    /// Model to use. Null = provider default.
    /// </summary>
    public string? Model { get; set; }

    /// <summary>
    /// Reasoning effort level for models that support it (e.g., o1, o3, o4).
    /// Valid values: "low", "medium", "high". Null = use model default.
    /// When set, the provider should include reasoning_effort in API requests.
    /// </summary>
    public string? ReasoningEffort { get; set; }
}

/// <summary>
/// Complete response from an LLM provider.
/// </summary>
public class ChatResponse
{
    /// <summary>
    /// Text content of the response (may be null if only tool calls).
    /// </summary>
    public string? Content { get; set; }

    /// <summary>
    /// Tool calls requested by the assistant (if any).
    /// </summary>
    public List<ToolCall>? ToolCalls { get; set; }

    /// <summary>
    /// Why the response finished.
    /// </summary>
    public FinishReason FinishReason { get; set; }

    /// <summary>
    /// Token usage information.
    /// </summary>
    public UsageInfo? Usage { get; set; }
}

/// <summary>
/// A chunk of a streaming response.
/// </summary>
public class ChatResponseChunk
{
    /// <summary>
    /// Text delta to append to the response.
    /// </summary>
    public string? Delta { get; set; }

    /// <summary>
    /// Tool call delta (for streaming tool calls incrementally).
    /// </summary>
    public ToolCallDelta? ToolCallDelta { get; set; }

    /// <summary>
    /// Whether this is the final chunk in the stream.
    /// </summary>
    public bool IsComplete { get; set; }

    /// <summary>
    /// Finish reason (only set on the final chunk).
    /// </summary>
    public FinishReason? FinishReason { get; set; }
}

/// <summary>
/// Incremental tool call data from streaming.
/// Fragments are assembled into complete ToolCall objects by the provider.
/// </summary>
public class ToolCallDelta
{
    /// <summary>
    /// Index of the tool call being built (for parallel tool calls).
    /// </summary>
    public int Index { get; set; }

    /// <summary>
    /// Tool call ID (typically only on the first delta).
    /// </summary>
    public string? Id { get; set; }

    /// <summary>
    /// Tool name (typically only on the first delta).
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Fragment of the JSON arguments string to append.
    /// </summary>
    public string? ArgumentsFragment { get; set; }
}

/// <summary>
/// LLM token usage information.
/// </summary>
public class UsageInfo
{
    /// <summary>
    /// Tokens consumed by the input (system prompt + messages).
    /// </summary>
    public int InputTokens { get; set; }

    /// <summary>
    /// Tokens generated in the output.
    /// </summary>
    public int OutputTokens { get; set; }

    /// <summary>
    /// Total tokens used (input + output).
    /// </summary>
    public int TotalTokens => InputTokens + OutputTokens;

    /// <summary>
    /// Estimated cost in USD (if calculable from provider pricing).
    /// </summary>
    public decimal? EstimatedCost { get; set; }
}

/// <summary>
/// Why the LLM stopped generating.
/// </summary>
public enum FinishReason
{
    /// <summary>
    /// Natural stop — model finished its response.
    /// </summary>
    Stop,

    /// <summary>
    /// Model wants to call one or more tools.
    /// </summary>
    ToolUse,

    /// <summary>
    /// Hit the max token limit.
    /// </summary>
    MaxTokens,

    /// <summary>
    /// An error occurred during generation.
    /// </summary>
    Error,

    /// <summary>
    /// Content was filtered.
    /// </summary>
    ContentFilter
}
