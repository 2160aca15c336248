using System.Text.Json.Serialization;

namespace Talrenia.AI.ODataQuery.Models;

public class ChatRequest
{
    [JsonPropertyName("conversationId")]
    public Guid? ConversationId { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// When true, re-execute the last query with fresh security context instead of using instant replay.
    /// Use this when data may have changed since the last query.
    /// </summary>
    [JsonPropertyName("retryPrevious")]
    public bool RetryPrevious { get; set; }

    [JsonPropertyName("entityType")]
    public string? EntityType { get; set; }
}

public class ChatResponse
{
    /// <summary>
    /// Non-nullable, so it reads Guid.Empty if never assigned.
    /// </summary>
    [JsonPropertyName("conversationId")]
    public Guid ConversationId { get; set; }

    [JsonPropertyName("messageId")]
    public Guid MessageId { get; set; }

    /// <summary>
    /// Query and Results start as empty objects. TokenUsage and Metrics stay null until assigned,
    /// despite their non-nullable types.
    /// </summary>
    [JsonPropertyName("query")]
    public QueryInfo Query { get; set; } = new();

    [JsonPropertyName("results")]
    public ResultsInfo Results { get; set; } = new();

    [JsonPropertyName("tokenUsage")]
    public ODataTokenUsage TokenUsage { get; set; } = null!;

    [JsonPropertyName("metrics")]
    public ExecutionMetrics Metrics { get; set; } = null!;

    /// <summary>
    /// Both lists start empty, so callers can append without a null check.
    /// </summary>
    [JsonPropertyName("warnings")]
    public List<string> Warnings { get; set; } = new();

    [JsonPropertyName("errors")]
    public List<string> Errors { get; set; } = new();

    /// <summary>
    /// When true, the AI needs more information from the user before it can proceed.
    /// The ClarificationQuestion contains what to ask.
    /// </summary>
    [JsonPropertyName("needsClarification")]
    public bool NeedsClarification { get; set; } = false;

    /// <summary>
    /// Question to ask the user when NeedsClarification is true
    /// </summary>
    [JsonPropertyName("clarificationQuestion")]
    public string? ClarificationQuestion { get; set; }

    /// <summary>
    /// Set in UTC when the response object is created, not when it is sent.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("usedInstantReplayFallback")]
    public bool UsedInstantReplayFallback { get; set; } = false;

    [JsonPropertyName("instantReplayFallbackReason")]
    public string? InstantReplayFallbackReason { get; set; }
}
