/*
 * Kinds of streamed events, written to JSON by member name.
 */
using System.Text.Json.Serialization;

namespace Talrenia.AI.ODataQuery.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum StreamEventType
{
    Status,
    ToolCall,
    ToolResult,
    TextDelta,
    Complete,
    Error
}
