/*
 * Gives the model read-only views of results already fetched, as kernel functions that each return
 * an indented JSON string. Failures such as a blank or unknown field come back as JSON objects
 * with an error member instead of exceptions, so the model can read them and try again. Field
 * names come from the first record, or from the entity type when there are none, and are matched
 * ignoring case. Statistics and value counts come from ResultSummaryBuilder, and the overview from
 * ResultPaginationService. Every call reads the current contents of the results list.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.SemanticKernel;
using Talrenia.AI.ODataQuery.Models;
using Talrenia.AI.ODataQuery.Services;

namespace Talrenia.AI.ODataQuery.Plugins;

/// <summary>
/// Semantic Kernel plugin that lets the model look at results already fetched: counts, samples,
/// field types, statistics, value frequencies and text search. Records may be entity objects,
/// dictionaries (ExpandoObject from $select/$expand) or JSON objects.
/// </summary>
public class DataExplorationPlugin
{
    private readonly List<object> _results;
    private readonly Type _entityType;
    private readonly string? _entityName;
    /// <summary>
    /// The camel-case policy renames properties of entity records; keys of dictionary records are
    /// kept as they are, since no dictionary key policy is set.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public DataExplorationPlugin(List<object> results, Type entityType, string? entityName)
    {
        _results = results ?? throw new ArgumentNullException(nameof(results));
        _entityType = entityType ?? throw new ArgumentNullException(nameof(entityType));
        _entityName = entityName;
    }

    [KernelFunction]
    [Description("Get the total number of records in the current results.")]
    public string GetTotalCount()
    {
        return JsonSerializer.Serialize(new { entity = _entityName, totalCount = _results.Count }, _jsonOptions);
    }

    [KernelFunction]
    [Description("Return the first N records to see the structure and values of the data.")]
    public string PeekResults(
        [Description("Number of records to return (default 5)")]
        int count = 5)
    {
        // A count of zero or less returns no records but still reports the total.
        return JsonSerializer.Serialize(new
        {
            totalCount = _results.Count,
            records = _results.Take(Math.Max(0, count)).ToList()
        }, _jsonOptions);
    }

    [KernelFunction]
    [Description("Get the field names and their types in the current results.")]
    public string GetSchema()
    {
        // With no records first is null, so each type comes from the entity's property of that
        // exact name. A null value in the first record falls back the same way, e.g. a null City
        // reports String. Names the entity type lacks whose first value is null report unknown.
        var first = _results.FirstOrDefault();
        var fields = FieldNames().Select(name => new
        {
            name,
            type = ResultSummaryBuilder.GetFieldValue(first, name)?.GetType().Name
                ?? _entityType.GetProperty(name)?.PropertyType.Name
                ?? "unknown"
        }).ToList();

        return JsonSerializer.Serialize(new { entity = _entityName ?? _entityType.Name, fields }, _jsonOptions);
    }

    [KernelFunction]
    [Description("Get count, min, max and average of a numeric field.")]
    public string GetStatistics(
        [Description("Name of a numeric field")]
        string fieldName)
    {
        var error = CheckField(fieldName);
        if (error != null) return error;

        // CheckField matched the name ignoring case, and the builder reads values ignoring case
        // too. The stats key is the name exactly as given, so the lookup below uses the same
        // string.
        var summary = new ResultSummaryBuilder(_results.Cast<object?>().ToList(), _entityName)
            .WithNumericFields(fieldName)
            .Build();
        // No entry means no value was numeric, e.g. Status, whose values are strings.
        if (!summary.NumericFieldStats.TryGetValue(fieldName, out var stats))
        {
            return JsonSerializer.Serialize(new { error = $"Field '{fieldName}' has no numeric values" }, _jsonOptions);
        }

        return JsonSerializer.Serialize(new { field = fieldName, statistics = stats }, _jsonOptions);
    }

    [KernelFunction]
    [Description("Get the distinct values of a field with how often each occurs, most frequent first.")]
    public string GetDistinctValues(
        [Description("Name of the field")]
        string fieldName,
        [Description("Maximum number of values to return (default 20)")]
        int maxValues = 20)
    {
        var error = CheckField(fieldName);
        if (error != null) return error;

        // Build adds an entry for each categorical field, so this index finds one even with no
        // results; null values are counted under the text null.
        var counts = new ResultSummaryBuilder(_results.Cast<object?>().ToList(), _entityName)
            .WithCategoricalFields(fieldName)
            .Build()
            .DistinctValueCounts[fieldName];

        // distinctCount counts every distinct value before the maxValues cut: three statuses with
        // maxValues 2 give distinctCount 3 and two listed values.
        return JsonSerializer.Serialize(new
        {
            field = fieldName,
            distinctCount = counts.Count,
            values = counts.Take(Math.Max(0, maxValues)).Select(kv => new { value = kv.Key, count = kv.Value }).ToList()
        }, _jsonOptions);
    }

    [KernelFunction]
    [Description("Get an overview of the results: record count, sample records, numeric statistics and common values.")]
    public string GetSummary()
    {
        // A fresh service with a null logger is built on each call, so this summary logs nothing.
        var summary = new ResultPaginationService(Microsoft.Extensions.Logging.Abstractions.NullLogger<ResultPaginationService>.Instance)
            .CreateAutoSummary(_results.Cast<object?>().ToList(), _entityName);
        return JsonSerializer.Serialize(summary, _jsonOptions);
    }

    [KernelFunction]
    [Description("Find records where any field contains the given text (case-insensitive).")]
    public string SearchRecords(
        [Description("Text to look for")]
        string searchText,
        [Description("Maximum number of records to return (default 10)")]
        int maxResults = 10)
    {
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return JsonSerializer.Serialize(new { error = "No search text specified" }, _jsonOptions);
        }

        // A record matches when any property's text contains the search text, ignoring case. Null
        // values are skipped and numbers match as text, so 50 matches a CreditLimit of 5000.
        // matchCount counts all matches before maxResults trims the list.
        var matches = _results
            .Where(r => ResultPaginationService.GetProperties(r)
                .Any(p => p.Value?.ToString()?.Contains(searchText, StringComparison.OrdinalIgnoreCase) == true))
            .ToList();

        return JsonSerializer.Serialize(new
        {
            searchText,
            matchCount = matches.Count,
            records = matches.Take(Math.Max(0, maxResults)).ToList()
        }, _jsonOptions);
    }

    /// <summary>
    /// Field names of the first record, or of the entity type when there are no records.
    /// </summary>
    private List<string> FieldNames()
    {
        // With records, only the first one's shape is used. With none, every public property of
        // the type is listed, navigation collections included.
        return _results.Count > 0
            ? ResultPaginationService.GetProperties(_results[0]).Select(p => p.Name).ToList()
            : _entityType.GetProperties().Select(p => p.Name).ToList();
    }

    private string? CheckField(string fieldName)
    {
        if (string.IsNullOrWhiteSpace(fieldName))
        {
            return JsonSerializer.Serialize(new { error = "No field name specified" }, _jsonOptions);
        }

        var available = FieldNames();
        // Matching ignores case, so creditlimit passes; a miss returns the available names to
        // steer the next call.
        if (!available.Contains(fieldName, StringComparer.OrdinalIgnoreCase))
        {
            return JsonSerializer.Serialize(new
            {
                error = $"Field '{fieldName}' not found",
                availableFields = available
            }, _jsonOptions);
        }

        // Null tells the caller the field is usable.
        return null;
    }
}
