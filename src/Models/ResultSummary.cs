using System.Text.Json.Serialization;
using Talrenia.AI.ODataQuery.Services;

namespace Talrenia.AI.ODataQuery.Models;

/// <summary>
/// One page of results; HasMore is true while later pages exist.
/// </summary>
public class PaginatedResult<T>
{
    public PaginatedResult(List<T> items, int totalCount, int pageNumber, int pageSize)
    {
        Items = items;
        TotalCount = totalCount;
        PageNumber = pageNumber;
        PageSize = pageSize;
    }

    [JsonPropertyName("items")]
    public List<T> Items { get; }

    [JsonPropertyName("totalCount")]
    public int TotalCount { get; }

    [JsonPropertyName("pageNumber")]
    public int PageNumber { get; }

    [JsonPropertyName("pageSize")]
    public int PageSize { get; }

    [JsonPropertyName("hasMore")]
    public bool HasMore => (long)PageNumber * PageSize < TotalCount;

    [JsonPropertyName("nextPageToken")]
    public string? NextPageToken { get; set; }
}

/// <summary>
/// A page of untyped records.
/// </summary>
public class PaginatedResult : PaginatedResult<object?>
{
    public PaginatedResult(List<object?> items, int totalCount, int pageNumber, int pageSize)
        : base(items, totalCount, pageNumber, pageSize)
    {
    }
}

/// <summary>
/// A compressed view of a result set: count, samples, numeric statistics and value counts.
/// </summary>
public class ResultSummary
{
    [JsonPropertyName("entityName")]
    public string? EntityName { get; set; }

    [JsonPropertyName("totalCount")]
    public int TotalCount { get; set; }

    [JsonPropertyName("sampleRecords")]
    public List<object?> SampleRecords { get; set; } = new();

    [JsonPropertyName("numericFieldStats")]
    public Dictionary<string, FieldStatistics> NumericFieldStats { get; set; } = new();

    /// <summary>
    /// Per field, each value (as text) with its number of records, most frequent first.
    /// </summary>
    [JsonPropertyName("distinctValueCounts")]
    public Dictionary<string, Dictionary<string, int>> DistinctValueCounts { get; set; } = new();
}

public class FieldStatistics
{
    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("min")]
    public double Min { get; set; }

    [JsonPropertyName("max")]
    public double Max { get; set; }

    [JsonPropertyName("average")]
    public double Average { get; set; }
}

/// <summary>
/// Computes a ResultSummary from entity objects, dictionaries (ExpandoObject) or JSON objects.
/// </summary>
public class ResultSummaryBuilder
{
    private readonly List<object?> _results;
    private readonly string? _entityName;
    private int _sampleSize = ResultPaginationService.DefaultSampleSize;
    private string[] _numericFields = Array.Empty<string>();
    private string[] _categoricalFields = Array.Empty<string>();

    public ResultSummaryBuilder(List<object?>? results, string? entityName)
    {
        _results = results ?? new List<object?>();
        _entityName = entityName;
    }

    public ResultSummaryBuilder WithSampleSize(int sampleSize)
    {
        _sampleSize = sampleSize;
        return this;
    }

    public ResultSummaryBuilder WithNumericFields(params string[] fields)
    {
        _numericFields = fields;
        return this;
    }

    public ResultSummaryBuilder WithCategoricalFields(params string[] fields)
    {
        _categoricalFields = fields;
        return this;
    }

    public ResultSummary Build()
    {
        var summary = new ResultSummary
        {
            EntityName = _entityName,
            TotalCount = _results.Count,
            SampleRecords = _results.Take(Math.Max(0, _sampleSize)).ToList()
        };

        foreach (var field in _numericFields)
        {
            // Values that are missing, null or not numbers are left out of the figures.
            var values = _results
                .Select(r => GetFieldValue(r, field))
                .Where(v => v is int or long or short or byte or decimal or double or float or uint or ulong or ushort or sbyte)
                .Select(Convert.ToDouble)
                .ToList();
            if (values.Count == 0) continue;

            summary.NumericFieldStats[field] = new FieldStatistics
            {
                Count = values.Count,
                Min = values.Min(),
                Max = values.Max(),
                Average = values.Average()
            };
        }

        foreach (var field in _categoricalFields)
        {
            summary.DistinctValueCounts[field] = _results
                .GroupBy(r => GetFieldValue(r, field)?.ToString() ?? "null")
                .OrderByDescending(g => g.Count())
                .ToDictionary(g => g.Key, g => g.Count());
        }

        return summary;
    }

    /// <summary>
    /// Reads one field of a record by name, ignoring case; null when the record lacks it.
    /// </summary>
    internal static object? GetFieldValue(object? record, string field)
    {
        if (record == null) return null;
        return ResultPaginationService.GetProperties(record)
            .FirstOrDefault(p => string.Equals(p.Name, field, StringComparison.OrdinalIgnoreCase))
            .Value;
    }
}
