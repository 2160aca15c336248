/*
 * Holds one retry attempt's number, query text, error message and time, with JSON names fixed by
 * attributes for System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace Talrenia.AI.ODataQuery.Services;

/// <summary>
/// Represents a single retry attempt.
/// </summary>
public class RetryAttempt
{
    [JsonPropertyName("attemptNumber")]
    public int AttemptNumber { get; set; }
    
    /// <summary>
    /// The serialized name is exactly "oDataQuery", whatever naming policy the serializer uses.
    /// </summary>
    [JsonPropertyName("oDataQuery")]
    public string ODataQuery { get; set; } = string.Empty;
    
    [JsonPropertyName("errorMessage")]
    public string ErrorMessage { get; set; } = string.Empty;
    
    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; }
}
