using Microsoft.Extensions.Logging;
using Talrenia.AI.ODataQuery.Models;

namespace Talrenia.AI.ODataQuery.Services;

/// <summary>
/// Service for paginating query results and creating compressed summaries.
/// </summary>
public class ResultPaginationService
{
    private readonly ILogger<ResultPaginationService> _logger;
    
    /// <summary>
    /// Default page size for paginated results.
    /// </summary>
    public const int DefaultPageSize = 50;
    
    /// <summary>
    /// Maximum allowed page size.
    /// </summary>
    public const int MaxPageSize = 500;
    
    /// <summary>
    /// Default number of sample records to include in summaries.
    /// </summary>
    public const int DefaultSampleSize = 5;
    
    public ResultPaginationService(ILogger<ResultPaginationService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }
    
    /// <summary>
    /// Paginates query results.
    /// </summary>
    /// <typeparam name="T">The type of records.</typeparam>
    /// <param name="source">The source records.</param>
    /// <param name="pageNumber">The 1-based page number.</param>
    /// <param name="pageSize">The number of records per page.</param>
    /// <returns>A paginated result containing the page data and metadata.</returns>
    public PaginatedResult<T> Paginate<T>(IEnumerable<T> source, int pageNumber = 1, int pageSize = DefaultPageSize)
    {
        pageNumber = Math.Max(1, pageNumber);
        pageSize = Math.Clamp(pageSize, 1, MaxPageSize);
        
        // An existing IList is reused as is. Anything else is materialised once, so Count and Skip
        // do not each re-run a lazy sequence.
        var sourceList = source as IList<T> ?? source.ToList();
        var totalCount = sourceList.Count;
        // Rounds up, so 101 items at 50 per page gives 3 pages. An empty source gives 0 pages
        // while pageNumber stays 1.
        var totalPages = (int)Math.Ceiling((double)totalCount / pageSize);
        
        // A page beyond the end yields an empty item list, not an error.
        var skip = (pageNumber - 1) * pageSize;
        var pageItems = sourceList.Skip(skip).Take(pageSize).ToList();
        
        var result = new PaginatedResult<T>(pageItems, totalCount, pageNumber, pageSize);
        
        if (result.HasMore)
        {
            // The token carries the clamped size. A request for 1000 per page becomes 500, so the
            // token for page 2 decodes to "2:500".
            result.NextPageToken = GeneratePageToken(pageNumber + 1, pageSize);
        }
        
        _logger.LogDebug(
            "Paginated {TotalCount} items: page {PageNumber}/{TotalPages}, {ItemCount} items returned",
            totalCount, pageNumber, totalPages, pageItems.Count);
        
        return result;
    }
    
    /// <summary>
    /// Paginates query results from an untyped enumerable.
    /// </summary>
    public PaginatedResult Paginate(IEnumerable<object?> source, int pageNumber = 1, int pageSize = DefaultPageSize)
    {
        pageNumber = Math.Max(1, pageNumber);
        pageSize = Math.Clamp(pageSize, 1, MaxPageSize);
        
        // Same single materialisation as the typed overload.
        var sourceList = source as IList<object?> ?? source.ToList();
        var totalCount = sourceList.Count;
        
        var skip = (pageNumber - 1) * pageSize;
        var pageItems = sourceList.Skip(skip).Take(pageSize).ToList();
        
        var result = new PaginatedResult(pageItems, totalCount, pageNumber, pageSize);
        
        if (result.HasMore)
        {
            result.NextPageToken = GeneratePageToken(pageNumber + 1, pageSize);
        }
        
        return result;
    }
    
    /// <summary>
    /// Gets a specific page from a source list using a page token.
    /// </summary>
    public PaginatedResult<T> GetPage<T>(IEnumerable<T> source, string pageToken)
    {
        var (pageNumber, pageSize) = ParsePageToken(pageToken);
        return Paginate(source, pageNumber, pageSize);
    }
    
    /// <summary>
    /// Gets a specific page from an untyped source using a page token.
    /// </summary>
    public PaginatedResult GetPage(IEnumerable<object?> source, string pageToken)
    {
        var (pageNumber, pageSize) = ParsePageToken(pageToken);
        return Paginate(source, pageNumber, pageSize);
    }
    
    /// <summary>
    /// Creates a compressed summary of query results.
    /// </summary>
    /// <param name="results">The query results.</param>
    /// <param name="entityName">The entity name.</param>
    /// <param name="numericFields">Fields to calculate numeric statistics for.</param>
    /// <param name="categoricalFields">Fields to calculate distinct value counts for.</param>
    /// <param name="sampleSize">Number of sample records to include.</param>
    /// <returns>A compressed summary.</returns>
    public ResultSummary CreateSummary(
        List<object?>? results, 
        string? entityName = null,
        string[]? numericFields = null,
        string[]? categoricalFields = null,
        int sampleSize = DefaultSampleSize)
    {
        var builder = new ResultSummaryBuilder(results, entityName)
            .WithSampleSize(sampleSize);
        
        // Null or empty arrays leave the builder without numeric statistics.
        if (numericFields?.Length > 0)
        {
            builder.WithNumericFields(numericFields);
        }
        
        if (categoricalFields?.Length > 0)
        {
            builder.WithCategoricalFields(categoricalFields);
        }
        
        var summary = builder.Build();
        
        _logger.LogDebug(
            "Created summary for {EntityName}: {TotalCount} records, {SampleCount} samples, {NumericFieldCount} numeric stats, {CategoricalFieldCount} categorical stats",
            entityName ?? "unknown", summary.TotalCount, summary.SampleRecords.Count, 
            summary.NumericFieldStats.Count, summary.DistinctValueCounts.Count);
        
        return summary;
    }
    
    /// <summary>
    /// Creates a summary with auto-detected numeric and categorical fields.
    /// </summary>
    public ResultSummary CreateAutoSummary(
        List<object?>? results,
        string? entityName = null,
        int sampleSize = DefaultSampleSize,
        int maxNumericFields = 5,
        int maxCategoricalFields = 5)
    {
        var (numericFields, categoricalFields) = DetectFieldTypes(results, maxNumericFields, maxCategoricalFields);
        
        // When nothing is detected, empty arrays are passed on, and CreateSummary treats them as
        // not requested.
        return CreateSummary(results, entityName, numericFields.ToArray(), categoricalFields.ToArray(), sampleSize);
    }
    
    private (List<string> Numeric, List<string> Categorical) DetectFieldTypes(
        List<object?>? results,
        int maxNumeric,
        int maxCategorical)
    {
        var numericFields = new List<string>();
        var categoricalFields = new List<string>();
        
        if (results == null || results.Count == 0)
        {
            return (numericFields, categoricalFields);
        }
        
        // Only the first record is inspected. A field that is null there is skipped even if later
        // rows hold values.
        var sample = results.First();
        var properties = GetProperties(sample!);
        
        // The caps keep the first fields in enumeration order, and later matches are dropped.
        foreach (var (name, value) in properties)
        {
            if (value == null) continue;
            
            if (IsNumericType(value))
            {
                if (numericFields.Count < maxNumeric)
                    numericFields.Add(name);
            }
            else if (IsCategoricalType(value))
            {
                if (categoricalFields.Count < maxCategorical)
                    categoricalFields.Add(name);
            }
        }
        
        return (numericFields, categoricalFields);
    }
    
    internal static IEnumerable<(string Name, object? Value)> GetProperties(object obj)
    {
        if (obj is IDictionary<string, object?> dict)
        {
            return dict.Select(kvp => (kvp.Key, kvp.Value));
        }
        
        // Only JSON objects are enumerated by name. Other element kinds fall through to
        // reflection.
        if (obj is System.Text.Json.JsonElement jsonElement && jsonElement.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            return jsonElement.EnumerateObject().Select(p => (p.Name, (object?)GetJsonValue(p.Value)));
        }
        
        // Reads the public properties of the runtime type through reflection; indexers take
        // arguments and are left out.
        return obj.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0).Select(p => (p.Name, p.GetValue(obj)));
    }
    
    private static object? GetJsonValue(System.Text.Json.JsonElement element)
    {
        return element.ValueKind switch
        {
            System.Text.Json.JsonValueKind.Number => element.TryGetDecimal(out var d) ? d : element.GetDouble(),
            System.Text.Json.JsonValueKind.String => element.GetString(),
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.False => false,
            System.Text.Json.JsonValueKind.Null => null,
            _ => element.ToString()
        };
    }
    
    private static bool IsNumericType(object? value)
    {
        return value is int or long or short or byte or decimal or double or float or
               uint or ulong or ushort or sbyte;
    }
    
    private static bool IsCategoricalType(object? value)
    {
        // Strings over 100 characters are treated as free text and are not counted as categories.
        return value is string s && s.Length <= 100 || 
               value is bool || 
               value is Enum;
    }
    
    private static string GeneratePageToken(int pageNumber, int pageSize)
    {
        var token = $"{pageNumber}:{pageSize}";
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(token));
    }
    
    /// <summary>
    /// Tokens are Base64 of "page:size". Bad Base64, a wrong part count or a non-integer part falls
    /// back to page 1 at the default size instead of throwing. The decoded values are not
    /// range-checked here, because Paginate clamps them again.
    /// </summary>
    private static (int PageNumber, int PageSize) ParsePageToken(string token)
    {
        try
        {
            var decoded = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(token));
            var parts = decoded.Split(':');
            if (parts.Length == 2 && int.TryParse(parts[0], out var pageNumber) && 
                int.TryParse(parts[1], out var pageSize))
            {
                return (pageNumber, pageSize);
            }
        }
        catch
        {
            // Invalid token
        }
        
        return (1, ResultPaginationService.DefaultPageSize);
    }
    
    /// <summary>
    /// Estimates the token count for a result set (rough approximation for LLM context).
    /// </summary>
    public int EstimateTokenCount(IEnumerable<object?> results)
    {
        // Rough estimate: ~4 characters per token for JSON
        var json = System.Text.Json.JsonSerializer.Serialize(results);
        // Truncates, so results under 4 characters count as 0 tokens.
        return json.Length / 4;
    }
    
    /// <summary>
    /// Recommends a page size based on estimated record size to stay under token budget.
    /// </summary>
    public int RecommendPageSize(List<object?> results, int tokenBudget = 2000)
    {
        if (results.Count == 0) return DefaultPageSize;
        
        // Estimate avg record size from sample
        var sampleSize = Math.Min(5, results.Count);
        var sampleTokens = EstimateTokenCount(results.Take(sampleSize).ToList());
        // Integer division. Five records serialising to 1000 characters give 250 tokens, 50 per
        // record, and 2000 / 50 = 40 per page. Records under one token each average to 0.
        var avgTokensPerRecord = sampleTokens / sampleSize;
        
        // Covers the zero average, which would otherwise divide by zero below.
        if (avgTokensPerRecord <= 0) return DefaultPageSize;
        
        var recommended = tokenBudget / avgTokensPerRecord;
        // Never below 10, even when one record alone exceeds the budget.
        return Math.Clamp(recommended, 10, MaxPageSize);
    }
}
