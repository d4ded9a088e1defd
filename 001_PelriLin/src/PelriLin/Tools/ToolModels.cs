using System.Text.Json;

namespace PelriLin.Tools
{
    /// <summary>
    /// Describes a tool the agent can invoke: its name, description, parameter schema and handler.
    /// </summary>
    public class ToolDefinition
    {
        public required string Name { get; set; }
        public required string Description { get; set; }
        public required JsonSchema Parameters { get; set; }
        public required Func<JsonElement, Task<ToolResult>> ExecuteAsync { get; set; }
        public string Category { get; set; } = "general";
    }

    /// <summary>
    /// A tool invocation requested by the LLM.
    /// </summary>
    public class ToolCall
    {
        public required string Id { get; set; }
        public required string Name { get; set; }
        public JsonElement Arguments { get; set; }
    }

    /// <summary>
    /// Outcome of a tool invocation.
    /// </summary>
    public class ToolResult
    {
        public bool Success { get; set; }
        public string? Content { get; set; }
        public object? Data { get; set; }
        public List<string>? ImageDataUrls { get; set; }
    }

    /// <summary>
    /// JSON schema describing a tool's parameters.
    /// </summary>
    public class JsonSchema
    {
        public string Type { get; set; } = "object";
        public Dictionary<string, JsonSchemaProperty> Properties { get; set; } = new();
        public List<string> Required { get; set; } = new();
    }

    /// <summary>
    /// A single property within a tool's parameter schema.
    /// </summary>
    public class JsonSchemaProperty
    {
        public required string Type { get; set; }
        public string? Description { get; set; }
        public List<string>? Enum { get; set; }
        public JsonSchema? Items { get; set; }
        public object? Default { get; set; }
        public double? Minimum { get; set; }
        public double? Maximum { get; set; }
    }
}
