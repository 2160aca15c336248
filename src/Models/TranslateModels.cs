/*
 * Data shapes for translating a question into a query DSL, for reporting one OData execution, and
 * for asking for and returning query variations, all exchanged as JSON. A TranslateRequest yields
 * a TranslateResponse that carries a ReadQueryDsl. A VariationsRequest, built from an original
 * question, DSL and OData string, yields a VariationsResponse of QueryVariation items. Every
 * property has its JSON name fixed by JsonPropertyName, so renaming a C# property leaves the wire
 * format unchanged.
 */
using System.Text.Json.Serialization;

namespace Talrenia.AI.ODataQuery.Models;

/// <summary>
/// A question to translate, with the schemas the model may use.
/// </summary>
public class TranslateRequest
{
    [JsonPropertyName("naturalLanguageQuery")]
    public string NaturalLanguageQuery { get; set; } = string.Empty;

    [JsonPropertyName("context")]
    public string? Context { get; set; }

    /// <summary>
    /// Keyed by entity name; left null when the JSON omits it.
    /// </summary>
    [JsonPropertyName("availableEntities")]
    public Dictionary<string, EntitySchema>? AvailableEntities { get; set; }
}

/// <summary>
/// The translated DSL, or a clarification question when NeedsClarification is set.
/// </summary>
public class TranslateResponse
{
    /// <summary>
    /// Nullable, so a reader must check for null before compiling or running it.
    /// </summary>
    [JsonPropertyName("dsl")]
    public ReadQueryDsl? Dsl { get; set; }

    [JsonPropertyName("explanation")]
    public string Explanation { get; set; } = string.Empty;

    /// <summary>
    /// Stays 0 unless the code that fills the response sets it.
    /// </summary>
    [JsonPropertyName("confidence")]
    public double Confidence { get; set; }

    /// <summary>
    /// Starts as an empty list, so callers can append without a null check.
    /// </summary>
    [JsonPropertyName("warnings")]
    public List<string> Warnings { get; set; } = new();

    [JsonPropertyName("suggestions")]
    public List<QuerySuggestion> Suggestions { get; set; } = new();

    [JsonPropertyName("tokenUsage")]
    public ODataTokenUsage? TokenUsage { get; set; }

    [JsonPropertyName("needsClarification")]
    public bool NeedsClarification { get; set; }

    [JsonPropertyName("clarificationQuestion")]
    public string? ClarificationQuestion { get; set; }
}

public class QuerySuggestion
{
    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// Tokens spent on one translation; the phase figures are set in tool-based discovery mode.
/// </summary>
public class ODataTokenUsage
{
    [JsonPropertyName("promptTokens")]
    public int PromptTokens { get; set; }

    [JsonPropertyName("completionTokens")]
    public int CompletionTokens { get; set; }

    /// <summary>
    /// A plain stored value, not derived from the two fields above, so whoever fills the usage must
    /// set it too, for example 1200 prompt plus 300 completion gives 1500.
    /// </summary>
    [JsonPropertyName("totalTokens")]
    public int TotalTokens { get; set; }

    /// <summary>
    /// Stays 0 outside tool-based discovery mode, like the two phase figures below.
    /// </summary>
    [JsonPropertyName("discoveryPhaseTokens")]
    public int DiscoveryPhaseTokens { get; set; }

    [JsonPropertyName("translationPhaseTokens")]
    public int TranslationPhaseTokens { get; set; }

    [JsonPropertyName("toolCallCount")]
    public int ToolCallCount { get; set; }
}

/// <summary>
/// Outcome of one OData execution.
/// </summary>
public class ExecuteResponse
{
    [JsonPropertyName("isSuccessful")]
    public bool IsSuccessful { get; set; }

    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; set; }

    [JsonPropertyName("compiledODataQuery")]
    public string CompiledODataQuery { get; set; } = string.Empty;

    [JsonPropertyName("results")]
    public List<object> Results { get; set; } = new();

    /// <summary>
    /// Nullable, so "not counted" stays distinct from a count of zero.
    /// </summary>
    [JsonPropertyName("totalCount")]
    public int? TotalCount { get; set; }

    [JsonPropertyName("executionTimeMs")]
    public int ExecutionTimeMs { get; set; }
}

/// <summary>
/// One alternative of a query; ODataQuery stays empty when its DSL does not compile.
/// </summary>
public class QueryVariation
{
    /// <summary>
    /// A new Guid is made on each construction, including deserialization; an id present in the
    /// JSON then replaces it.
    /// </summary>
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    [JsonPropertyName("type")]
    public VariationType Type { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("naturalLanguage")]
    public string NaturalLanguage { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to an empty ReadQueryDsl rather than null, whose PrimaryEntity is an empty string.
    /// </summary>
    [JsonPropertyName("dsl")]
    public ReadQueryDsl Dsl { get; set; } = new();

    [JsonPropertyName("oDataQuery")]
    public string? ODataQuery { get; set; }

    /// <summary>
    /// False unless set, so a variation counts as an alternative by default.
    /// </summary>
    [JsonPropertyName("isOriginal")]
    public bool IsOriginal { get; set; }
}

public class VariationsRequest
{
    [JsonPropertyName("originalNaturalLanguage")]
    public string OriginalNaturalLanguage { get; set; } = string.Empty;

    [JsonPropertyName("originalDsl")]
    public ReadQueryDsl OriginalDsl { get; set; } = new();

    [JsonPropertyName("originalODataQuery")]
    public string OriginalODataQuery { get; set; } = string.Empty;

    /// <summary>
    /// Null or empty asks for every type.
    /// </summary>
    [JsonPropertyName("requestedTypes")]
    public List<VariationType>? RequestedTypes { get; set; }

    /// <summary>
    /// Applies when the JSON gives no maxVariations.
    /// </summary>
    [JsonPropertyName("maxVariations")]
    public int MaxVariations { get; set; } = 5;
}

public class VariationsResponse
{
    /// <summary>
    /// Nullable, so a response may carry variations without an original.
    /// </summary>
    [JsonPropertyName("original")]
    public QueryVariation? Original { get; set; }

    [JsonPropertyName("variations")]
    public List<QueryVariation> Variations { get; set; } = new();

    [JsonPropertyName("generationTimeMs")]
    public int GenerationTimeMs { get; set; }
}

// Named by the TypeScript spec or by a property type only; no line reads or writes a member.
public class ExecuteRequest { }
public class RawQueryExecutionRequest { }
public class RawQueryExecutionResponse { }
public class QueryInfo { }
public class ResultsInfo { }
public class ExecutionMetrics { }
public class PageInfo { }
public class ErrorEventData { }
