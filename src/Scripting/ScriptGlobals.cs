using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Talrenia.AI.ODataQuery.Scripting;

/// <summary>
/// Exposes analysis data and helper functions to AI-generated C# scripts
/// </summary>
public class ScriptGlobals
{
    private readonly IReadOnlyDictionary<string, object?> _parameters;

    public ScriptGlobals(IReadOnlyDictionary<string, object?>? parameters = null)
    {
        // A null dictionary becomes an empty one, so lookups return their defaults instead of
        // throwing.
        _parameters = parameters ?? new Dictionary<string, object?>();
    }
    /// <summary>
    /// The transaction data to analyze (set before script execution)
    /// </summary>
    public object? TransactionData { get; set; }
    /// <summary>
    /// The analysis result (set by script execution)
    /// </summary>
    public object? AnalysisResult { get; set; }
    /// <summary>
    /// Entity type name from the payload
    /// </summary>
    public string? EntityTypeName { get; set; }
    /// <summary>
    /// Record count from the payload
    /// </summary>
    public int RecordCount { get; set; }
    /// <summary>
    /// Get a parameter value by name with optional default
    /// </summary>
    /// <typeparam name="T">Expected type of the parameter</typeparam>
    /// <param name="name">Parameter name</param>
    /// <param name="defaultValue">Default value if parameter not found or cannot be converted</param>
    /// <returns>Parameter value or default</returns>
    public T GetParameter<T>(string name, T defaultValue = default!)
    {
        // A missing name returns defaultValue. A key that is present with a null value still goes
        // through the conversion below.
        if (!_parameters.TryGetValue(name, out var value))
            return defaultValue;
            
        try
        {
            // Handle JsonElement from deserialization
            if (value is JsonElement jsonElement)
            {
                // A JSON null, or a result that deserializes to null, falls back to defaultValue.
                // A shape mismatch throws and is caught below.
                var deserialized = JsonSerializer.Deserialize<T>(jsonElement);
                return deserialized ?? defaultValue;
            }
            
            // Handle direct type match
            if (value is T typedValue)
                return typedValue;
                
            // Try conversion - this is a last resort and may throw for incompatible types
            return (T)Convert.ChangeType(value, typeof(T))!;
        }
        catch
        {
            // Every conversion failure ends here, so scripts never see an exception from a badly
            // typed parameter, only the default.
            return defaultValue;
        }
    }
    /// <summary>
    /// Check if a parameter exists
    /// </summary>
    /// <param name="name">Parameter name</param>
    /// <returns>True if parameter exists</returns>
    public bool HasParameter(string name)
    {
        return _parameters.ContainsKey(name);
    }
    /// <summary>
    /// Get all parameter names
    /// </summary>
    public IEnumerable<string> ParameterNames => _parameters.Keys;
    /// <summary>
    /// Helper: Today's date
    /// </summary>
    public DateTime Today => DateTime.Now.Date;
    /// <summary>
    /// Helper: Start of current month
    /// </summary>
    public DateTime StartOfMonth => new DateTime(Today.Year, Today.Month, 1);
    /// <summary>
    /// Helper: Start of current year
    /// </summary>
    public DateTime StartOfYear => new DateTime(Today.Year, 1, 1);
    /// <summary>
    /// Helper: 30 days ago
    /// </summary>
    public DateTime ThirtyDaysAgo => Today.AddDays(-30);
    /// <summary>
    /// Helper: 60 days ago
    /// </summary>
    public DateTime SixtyDaysAgo => Today.AddDays(-60);
    /// <summary>
    /// Helper: 90 days ago
    /// </summary>
    public DateTime NinetyDaysAgo => Today.AddDays(-90);
    /// <summary>
    /// Helper: 3 months ago
    /// </summary>
    public DateTime ThreeMonthsAgo => Today.AddMonths(-3);
    /// <summary>
    /// Helper: 6 months ago
    /// </summary>
    public DateTime SixMonthsAgo => Today.AddMonths(-6);
    /// <summary>
    /// Helper: 1 year ago
    /// </summary>
    public DateTime OneYearAgo => Today.AddYears(-1);
    /// <summary>
    /// Helper method to get typed data
    /// </summary>
    public List<T>? GetDataAs<T>() where T : class
    {
        // The same list instance is returned, so changes a script makes to it also change
        // TransactionData.
        if (TransactionData is List<T> list)
            return list;

        // Any other sequence of T is copied into a new list.
        if (TransactionData is IEnumerable<T> enumerable)
            return enumerable.ToList();

        // Null data, or data of another element type, gives an empty list, so this method never
        // returns null.
        return new List<T>();
    }
    /// <summary>
    /// Set the analysis result
    /// </summary>
    public void SetResult<T>(IEnumerable<T> results)
    {
        // ToList runs any deferred query now, so later changes to its source do not alter the
        // stored result.
        AnalysisResult = results.ToList();
    }
    /// <summary>
    /// Set a single result item
    /// </summary>
    public void SetResult(object result)
    {
        AnalysisResult = result;
    }
}
/// <summary>
/// Helper class for aggregated results from AI scripts
/// </summary>
public class AnalysisResultItem
{
    /// <summary>
    /// Entity identifier (matches payload entity ID)
    /// </summary>
    public object? EntityId { get; set; }
    /// <summary>
    /// Display label (name, title, etc.)
    /// </summary>
    public string? DisplayName { get; set; }
    /// <summary>
    /// Category or group
    /// </summary>
    public string? Category { get; set; }
    /// <summary>
    /// Calculated/aggregated value
    /// </summary>
    public decimal? Value { get; set; }
    /// <summary>
    /// Secondary calculated value
    /// </summary>
    public decimal? SecondaryValue { get; set; }
    /// <summary>
    /// Summary string for this item
    /// </summary>
    public string? Summary { get; set; }
    /// <summary>
    /// Additional metadata
    /// </summary>
    public Dictionary<string, object?>? Metadata { get; set; }
}
