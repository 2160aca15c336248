/*
 * Carries the outcome of one natural-language read query as a plain data object with no logic of
 * its own. Each JSON name is fixed by its attribute, so renaming a C# property leaves the wire
 * format unchanged, while editing an attribute string changes what clients receive.
 */
using System.Text.Json.Serialization;
using Talrenia.AI.ODataQuery.Models;

namespace Talrenia.AI.ODataQuery.Services;

/// <summary>
/// Response returned for a natural-language read query
/// </summary>
public class OrchestratedResponse
{
    [JsonPropertyName("confidence")]
    public double Confidence { get; set; }

    /// <summary>
    /// Nullable, so an unset count serializes as null and stays distinct from a real count of 0.
    /// </summary>
    [JsonPropertyName("totalCount")]
    public int? TotalCount { get; set; }

    [JsonPropertyName("isSuccessful")]
    public bool IsSuccessful { get; set; }

    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Timings are whole milliseconds held in int; one that is never assigned reads as 0.
    /// </summary>
    [JsonPropertyName("executionTimeMs")]
    public int ExecutionTimeMs { get; set; }

    [JsonPropertyName("totalExecutionTimeMs")]
    public int TotalExecutionTimeMs { get; set; }

    [JsonPropertyName("translationTimeMs")]
    public int TranslationTimeMs { get; set; }

    [JsonPropertyName("compilationTimeMs")]
    public int CompilationTimeMs { get; set; }

    [JsonPropertyName("tokenUsage")]
    public ODataTokenUsage? TokenUsage { get; set; }

    [JsonPropertyName("attemptNumber")]
    public int AttemptNumber { get; set; }

    [JsonPropertyName("maxRetries")]
    public int MaxRetries { get; set; }

    [JsonPropertyName("needsClarification")]
    public bool NeedsClarification { get; set; }

    [JsonPropertyName("clarificationQuestion")]
    public string? ClarificationQuestion { get; set; }

    [JsonPropertyName("usedCodeExecution")]
    public bool UsedCodeExecution { get; set; }

    [JsonPropertyName("generatedCode")]
    public string? GeneratedCode { get; set; }

    [JsonPropertyName("codeGenerationTimeMs")]
    public int CodeGenerationTimeMs { get; set; }

    [JsonPropertyName("codeExecutionTimeMs")]
    public int CodeExecutionTimeMs { get; set; }

    [JsonPropertyName("preFilterRecordCount")]
    public int? PreFilterRecordCount { get; set; }

    [JsonPropertyName("agentIterationsUsed")]
    public int AgentIterationsUsed { get; set; }

    [JsonPropertyName("agentFinalizationSource")]
    public string? AgentFinalizationSource { get; set; }

    [JsonPropertyName("pageInfo")]
    public PageInfo? PageInfo { get; set; }

    [JsonPropertyName("hasMoreResults")]
    public bool HasMoreResults { get; set; }

    [JsonPropertyName("nextPageToken")]
    public string? NextPageToken { get; set; }

    [JsonPropertyName("resultSummary")]
    public ResultSummary? ResultSummary { get; set; }

    /// <summary>
    /// Initialized to an empty string, so this and the other non-nullable strings are never null on
    /// a new instance.
    /// </summary>
    [JsonPropertyName("naturalLanguageQuery")]
    public string NaturalLanguageQuery { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to a fresh instance, so the property is non-null even if it is never assigned.
    /// </summary>
    [JsonPropertyName("dsl")]
    public ReadQueryDsl Dsl { get; set; } = new();

    [JsonPropertyName("oDataQuery")]
    public string ODataQuery { get; set; } = string.Empty;

    [JsonPropertyName("explanation")]
    public string Explanation { get; set; } = string.Empty;

    /// <summary>
    /// Lists start empty, so they serialize as [] rather than null and can be added to without a
    /// null check.
    /// </summary>
    [JsonPropertyName("suggestions")]
    public List<QuerySuggestion> Suggestions { get; set; } = new();

    /// <summary>
    /// Elements are typed as object, so System.Text.Json writes each one by its runtime type.
    /// </summary>
    [JsonPropertyName("results")]
    public List<object> Results { get; set; } = new();

    [JsonPropertyName("errors")]
    public List<string> Errors { get; set; } = new();

    [JsonPropertyName("retryAttempts")]
    public List<RetryAttempt> RetryAttempts { get; set; } = new();

    /// <summary>
    /// The initializer runs at construction, so unless it is overwritten this holds the UTC time
    /// the response object was created, not necessarily when the query ran.
    /// </summary>
    [JsonPropertyName("executedAt")]
    public DateTime ExecutedAt { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("codeWarnings")]
    public List<string> CodeWarnings { get; set; } = new();

    [JsonPropertyName("agentToolCalls")]
    public List<string> AgentToolCalls { get; set; } = new();
}
