using System.Text.Json.Serialization;

namespace Talrenia.AI.ODataQuery.Models;

/// <summary>
/// Structured read query produced by the model and compiled into an OData query string.
/// </summary>
public class ReadQueryDsl
{
    [JsonPropertyName("primaryEntity")]
    public string PrimaryEntity { get; set; } = string.Empty;

    [JsonPropertyName("select")]
    public List<string>? Select { get; set; }

    [JsonPropertyName("filter")]
    public FilterDsl? Filter { get; set; }

    [JsonPropertyName("orderBy")]
    public List<OrderByDsl>? OrderBy { get; set; }

    [JsonPropertyName("top")]
    public int? Top { get; set; }

    [JsonPropertyName("skip")]
    public int? Skip { get; set; }

    [JsonPropertyName("expands")]
    public List<ExpandDsl>? Expands { get; set; }

    [JsonPropertyName("analysis")]
    public AnalysisDsl? Analysis { get; set; }
}

/// <summary>
/// Top-level filter: conditions and nested groups joined by Logic ("and" or "or").
/// </summary>
public class FilterDsl
{
    [JsonPropertyName("logic")]
    public string Logic { get; set; } = "and";

    [JsonPropertyName("conditions")]
    public List<ConditionDsl>? Conditions { get; set; }

    [JsonPropertyName("groups")]
    public List<FilterGroupDsl>? Groups { get; set; }
}

/// <summary>
/// A parenthesised group of conditions joined by its own Logic.
/// </summary>
public class FilterGroupDsl
{
    [JsonPropertyName("logic")]
    public string Logic { get; set; } = "and";

    [JsonPropertyName("conditions")]
    public List<ConditionDsl> Conditions { get; set; } = new();
}

/// <summary>
/// One comparison, or an any/all lambda over a collection navigation.
/// </summary>
public class ConditionDsl
{
    [JsonPropertyName("property")]
    public string Property { get; set; } = string.Empty;

    [JsonPropertyName("operator")]
    public string Operator { get; set; } = string.Empty;

    /// <summary>
    /// Arrives as a JsonElement when deserialized.
    /// </summary>
    [JsonPropertyName("value")]
    public object? Value { get; set; }

    [JsonPropertyName("valueType")]
    public string? ValueType { get; set; }

    [JsonPropertyName("lambdaVariable")]
    public string? LambdaVariable { get; set; }

    [JsonPropertyName("lambdaCondition")]
    public LambdaFilterDsl? LambdaCondition { get; set; }
}

/// <summary>
/// The body of an any/all lambda.
/// </summary>
public class LambdaFilterDsl
{
    [JsonPropertyName("logic")]
    public string Logic { get; set; } = "and";

    [JsonPropertyName("conditions")]
    public List<LambdaConditionDsl>? Conditions { get; set; }
}

/// <summary>
/// A comparison on a field of the lambda's target entity.
/// </summary>
public class LambdaConditionDsl
{
    [JsonPropertyName("property")]
    public string Property { get; set; } = string.Empty;

    [JsonPropertyName("operator")]
    public string Operator { get; set; } = string.Empty;

    [JsonPropertyName("value")]
    public object? Value { get; set; }

    [JsonPropertyName("valueType")]
    public string? ValueType { get; set; }
}

public class OrderByDsl
{
    [JsonPropertyName("property")]
    public string Property { get; set; } = string.Empty;

    [JsonPropertyName("direction")]
    public string? Direction { get; set; }
}

/// <summary>
/// An expanded navigation with its own query options and one further level of expands.
/// </summary>
public class ExpandDsl : NestedExpandDsl
{
    [JsonPropertyName("nestedExpands")]
    public List<NestedExpandDsl>? NestedExpands { get; set; }
}

/// <summary>
/// An expanded navigation with its own query options.
/// </summary>
public class NestedExpandDsl
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    [JsonPropertyName("select")]
    public List<string>? Select { get; set; }

    [JsonPropertyName("filter")]
    public FilterDsl? Filter { get; set; }

    [JsonPropertyName("orderBy")]
    public List<OrderByDsl>? OrderBy { get; set; }

    [JsonPropertyName("top")]
    public int? Top { get; set; }

    [JsonPropertyName("skip")]
    public int? Skip { get; set; }
}

/// <summary>
/// Asks for C# code execution on the results when OData cannot express the logic.
/// </summary>
public class AnalysisDsl
{
    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("analysisType")]
    public string? AnalysisType { get; set; }

    [JsonPropertyName("requiredFields")]
    public List<string>? RequiredFields { get; set; }

    [JsonPropertyName("computationHint")]
    public string? ComputationHint { get; set; }
}
