/*
 * Models the agent's progress events: an envelope with a type, an untyped payload and a UTC
 * creation time, plus one payload class per kind. StreamEventFactory pairs each type with its
 * payload class: Status, TextDelta, ToolCall and ToolResult. Consumers can therefore cast Data by
 * Type.
 */
using System.Text.Json.Serialization;

namespace Talrenia.AI.ODataQuery.Models;

/// <summary>
/// One progress event of the query agent.
/// </summary>
public class StreamEvent
{
    [JsonPropertyName("type")]
    public StreamEventType Type { get; set; }

    /// <summary>
    /// Declared as object, so System.Text.Json writes the properties of the payload's runtime type.
    /// </summary>
    [JsonPropertyName("data")]
    public object? Data { get; set; }

    /// <summary>
    /// Set when the event object is created, in UTC, not when a consumer receives it.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

public class StatusEventData
{
    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Optional; it stays null when the caller omits it and is written as null.
    /// </summary>
    [JsonPropertyName("iteration")]
    public int? Iteration { get; set; }

    [JsonPropertyName("step")]
    public string? Step { get; set; }
}

public class ToolCallEventData
{
    [JsonPropertyName("pluginName")]
    public string PluginName { get; set; } = string.Empty;

    [JsonPropertyName("functionName")]
    public string FunctionName { get; set; } = string.Empty;

    /// <summary>
    /// Null when the caller passes no arguments.
    /// </summary>
    [JsonPropertyName("arguments")]
    public Dictionary<string, object?>? Arguments { get; set; }
}

public class ToolResultEventData
{
    [JsonPropertyName("pluginName")]
    public string PluginName { get; set; } = string.Empty;

    [JsonPropertyName("functionName")]
    public string FunctionName { get; set; } = string.Empty;

    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("summary")]
    public string? Summary { get; set; }

    /// <summary>
    /// Whole milliseconds measured by the caller; the factory stores them unchanged.
    /// </summary>
    [JsonPropertyName("elapsedMs")]
    public int ElapsedMs { get; set; }
}

public class TextDeltaEventData
{
    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;
}

/// <summary>
/// Builds the events the query agent reports.
/// </summary>
public static class StreamEventFactory
{
    public static StreamEvent Status(string message, int? iteration = null, string? step = null) =>
        new() { Type = StreamEventType.Status, Data = new StatusEventData { Message = message, Iteration = iteration, Step = step } };

    public static StreamEvent TextDelta(string text) =>
        new() { Type = StreamEventType.TextDelta, Data = new TextDeltaEventData { Text = text } };

    public static StreamEvent ToolCall(string pluginName, string functionName, Dictionary<string, object?>? arguments) =>
        new() { Type = StreamEventType.ToolCall, Data = new ToolCallEventData { PluginName = pluginName, FunctionName = functionName, Arguments = arguments } };

    public static StreamEvent ToolResult(string pluginName, string functionName, bool success, string? summary, int elapsedMs) =>
        new()
        {
            Type = StreamEventType.ToolResult,
            Data = new ToolResultEventData { PluginName = pluginName, FunctionName = functionName, Success = success, Summary = summary, ElapsedMs = elapsedMs }
        };
}
