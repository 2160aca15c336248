using System.Diagnostics;
using System.Dynamic;
using System.Text;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Query.Wrapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Talrenia.AI.ODataQuery.Models;

namespace Talrenia.AI.ODataQuery.Services;

/// <summary>
/// Runs a parsed OData query against an EF Core source and packs results, timing and an optional
/// total into an ExecuteResponse. Errors are caught and reported in the response, so callers get a
/// failed ExecuteResponse rather than an exception.
/// </summary>
public class ODataExecutionService
{
    private readonly ILogger<ODataExecutionService> _logger;

    public ODataExecutionService(ILogger<ODataExecutionService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Executes an OData query using ApplyTo and returns structured results.
    /// </summary>
    /// <param name="source">The source queryable</param>
    /// <param name="odataQueryString">The original OData query string (for tracking)</param>
    /// <param name="queryOptions">The ODataQueryOptions instance</param>
    /// <param name="includeCount">Whether to include total count</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>ExecuteResponse with query results</returns>
    public async Task<ExecuteResponse> ExecuteAsync<TEntity>(
        IQueryable<TEntity> source,
        string odataQueryString,
        ODataQueryOptions<TEntity> queryOptions,
        bool includeCount = false,
        CancellationToken cancellationToken = default) where TEntity : class
    {
        // The stopwatch covers the count query as well as the main query, so ExecutionTimeMs
        // includes both round trips when includeCount is set.
        var stopwatch = Stopwatch.StartNew();
        var response = new ExecuteResponse
        {
            CompiledODataQuery = odataQueryString
        };

        try
        {
            // Get total count BEFORE applying $top and $skip
            // This count includes all records matching the $filter but ignores pagination
            if (includeCount && queryOptions.Filter != null)
            {
                // Apply only the $filter to get accurate total count
                var settings = new ODataQuerySettings();
                // Only $filter is applied here, so $top and $skip do not shrink the total. With
                // 500 matching rows and $top=20, TotalCount is 500 while Results holds 20.
                var filteredQuery = (IQueryable<TEntity>)queryOptions.Filter.ApplyTo(source, settings);
                response.TotalCount = await filteredQuery.CountAsync(cancellationToken);
            }
            else if (includeCount)
            {
                // No filter, so count all records
                response.TotalCount = await source.CountAsync(cancellationToken);
            }

            // EnsureStableOrdering adds an ordering so paging with $skip gives repeatable pages.
            // HandleNullPropagation guards member access through null navigations in the generated
            // expression.
            var querySettings = new ODataQuerySettings
            {
                HandleNullPropagation = HandleNullPropagationOption.True,
                EnableConstantParameterization = true,
                EnsureStableOrdering = true
            };

            // Apply OData query options (filter, orderby, skip, top, expand, select, etc.)
            var result = queryOptions.ApplyTo(source, querySettings);

            // Convert result to list
            // Handle both IQueryable and non-queryable results to support $select and $expand
            List<object> results;
            // Without $select or $expand the result keeps the entity type and can run through EF
            // Core's async ToListAsync. The Cast is needed because List<TEntity> cannot be
            // assigned to List<object>.
            if (result is IQueryable<TEntity> typedQuery)
            {
                // No $select or $expand - can execute query asynchronously
                // Cast to object to avoid type variance issues
                var objectList = await typedQuery.ToListAsync(cancellationToken);
                results = objectList.Cast<object>().ToList();
            }
            else if (result is IQueryable queryable)
            {
                // $select or $expand was used
                // Contains special wrapper types like SelectSomeWrapper<TEntity, TSelectExpand>
                // These need to be converted to dictionaries to be serializable
                results = new List<object>();
                // Wrapper queryables are enumerated synchronously, so this branch blocks a thread
                // for the database call and does not observe the cancellation token.
                foreach (var item in queryable)
                {
                    results.Add(UnwrapSelectExpandWrapper(item));
                }
            }
            else
            {
                // Lands in the catch below, so it surfaces as an unsuccessful response with this
                // message.
                throw new InvalidOperationException("Unexpected query result type");
            }

            stopwatch.Stop();

            response.Results = results;
            // The cast truncates to int; only runs longer than about 24 days would overflow.
            response.ExecutionTimeMs = (int)stopwatch.ElapsedMilliseconds;
            response.IsSuccessful = true;

            _logger.LogInformation("Query executed successfully in {ElapsedMs}ms, returned {Count} results",
                stopwatch.ElapsedMilliseconds, results.Count);

            return response;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex, "Error executing OData query");

            response.IsSuccessful = false;
            // Only the exception message is returned; the stack trace goes to the log.
            response.ErrorMessage = ex.Message;
            response.ExecutionTimeMs = (int)stopwatch.ElapsedMilliseconds;

            return response;
        }
    }

    /// <summary>
    /// Exports query results to CSV format.
    /// </summary>
    public string ExportToCsv(List<object> results)
    {
        // An empty list yields an empty string, with no header row, because columns are taken from
        // the first item.
        if (!results.Any())
        {
            return string.Empty;
        }

        var csv = new StringBuilder();

        // Get properties from first item
        var first = results.First();
        // Every row is written with the first item's columns. Keys or properties absent from later
        // items come out as empty cells, and extra ones are dropped.
        var properties = GetProperties(first);

        // Write header
        csv.AppendLine(string.Join(",", properties.Select(p => EscapeCsvValue(p))));

        // Write rows
        foreach (var result in results)
        {
            var values = properties.Select(prop =>
            {
                var value = GetPropertyValue(result, prop);
                // Nulls become empty cells, the same as empty strings.
                return EscapeCsvValue(value?.ToString() ?? "");
            });
            csv.AppendLine(string.Join(",", values));
        }

        return csv.ToString();
    }

    /// <summary>
    /// Dictionary rows, including ExpandoObject results from $select/$expand, give their keys in
    /// stored order; other objects give their public instance properties by reflection.
    /// </summary>
    private List<string> GetProperties(object obj)
    {
        // Handle dictionaries (from $select/$expand)
        if (obj is IDictionary<string, object?> dict)
        {
            return dict.Keys.ToList();
        }

        // Handle reflection properties
        return obj.GetType().GetProperties().Select(p => p.Name).ToList();
    }

    private object? GetPropertyValue(object obj, string propertyName)
    {
        // Handle dictionaries (from $select/$expand)
        if (obj is IDictionary<string, object?> dict)
        {
            return dict.TryGetValue(propertyName, out var value) ? value : null;
        }

        // Handle reflection properties
        return obj.GetType().GetProperty(propertyName)?.GetValue(obj);
    }

    private string EscapeCsvValue(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        // Values holding a comma, quote or newline are quoted with inner quotes doubled. For
        // example, a "b becomes "a ""b".
        if (value.Contains(',') || value.Contains('"') || value.Contains('\n'))
        {
            return $"\"{value.Replace("\"", "\"\"")}\"";
        }

        return value;
    }

    /// <summary>
    /// Unwraps OData select/expand wrapper types into materialized objects.
    /// SelectSomeAndInheritance wrappers need to be converted to dictionaries to be serializable.
    /// </summary>
    /// <param name="item">The item that may be a wrapper type</param>
    /// <returns>Materialized object with only the state values</returns>
    private object UnwrapSelectExpandWrapper(object item)
    {
        // Check if this is an OData select/expand wrapper by checking for ISelectExpandWrapper interface
        if (item is ISelectExpandWrapper wrapper)
        {
            // Get the dictionary of selected/expanded properties
            var dict = wrapper.ToDictionary();

            // Recursively unwrap any nested wrappers
            var cleanedDict = UnwrapDictionaryValues(dict);

            // Convert to ExpandoObject for clean serialization (no type info)
            return ToExpandoObject(cleanedDict);
        }

        // Not a wrapper, return as-is
        return item;
    }

    /// <summary>
    /// Converts a dictionary to an ExpandoObject for clean serialization.
    /// Recursively converts nested dictionaries and collections.
    /// </summary>
    private object ToExpandoObject(IDictionary<string, object?> dictionary)
    {
        // ExpandoObject is used through its IDictionary view so keys can be set by name at
        // runtime.
        var expando = new ExpandoObject() as IDictionary<string, object?>;

        foreach (var kvp in dictionary)
        {
            if (kvp.Value is IDictionary<string, object?> nestedDict)
            {
                // Recursively convert nested dictionaries to ExpandoObjects
                expando[kvp.Key] = ToExpandoObject(nestedDict);
            }
            else if (kvp.Value is IEnumerable<object> list && kvp.Value is not string)
            {
                // Convert collections, converting any dictionary items to ExpandoObjects
                var convertedList = new List<object>();
                foreach (var element in list)
                {
                    if (element is IDictionary<string, object?> listDict)
                    {
                        convertedList.Add(ToExpandoObject(listDict));
                    }
                    else
                    {
                        convertedList.Add(element);
                    }
                }
                expando[kvp.Key] = convertedList;
            }
            else
            {
                expando[kvp.Key] = kvp.Value;
            }
        }

        return expando;
    }

    /// <summary>
    /// Recursively unwraps nested select/expand wrappers in dictionary values.
    /// </summary>
    /// <param name="dictionary">Dictionary to unwrap</param>
    /// <returns>Dictionary with all nested wrappers unwrapped</returns>
    private IDictionary<string, object?> UnwrapDictionaryValues(IDictionary<string, object?> dictionary)
    {
        var unwrappedDict = new Dictionary<string, object?>();

        foreach (var kvp in dictionary)
        {
            // Nested wrappers come from $expand. They become plain dictionaries here, and
            // ToExpandoObject later turns them into ExpandoObjects.
            if (kvp.Value is ISelectExpandWrapper nestedWrapper)
            {
                // Recursively unwrap nested wrapper
                unwrappedDict[kvp.Key] = UnwrapDictionaryValues(nestedWrapper.ToDictionary());
            }
            else if (kvp.Value is IEnumerable<object> collection)
            {
                // Handle collections (e.g., expanded navigation properties)
                var unwrappedCollection = new List<object>();
                foreach (var item in collection)
                {
                    if (item is ISelectExpandWrapper itemWrapper)
                    {
                        unwrappedCollection.Add(UnwrapDictionaryValues(itemWrapper.ToDictionary()));
                    }
                    else
                    {
                        unwrappedCollection.Add(item);
                    }
                }
                unwrappedDict[kvp.Key] = unwrappedCollection;
            }
            else
            {
                unwrappedDict[kvp.Key] = kvp.Value;
            }
        }

        return unwrappedDict;
    }
}
