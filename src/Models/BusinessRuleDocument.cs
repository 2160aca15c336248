/*
 * Holds one business rule document as a plain data object whose six properties map to camelCase
 * JSON names through System.Text.Json attributes. Strings start empty and lists start as empty
 * lists, so a field missing from the JSON keeps that default instead of null.
 */
using System.Text.Json.Serialization;

namespace Talrenia.AI.ODataQuery.Models;

/// <summary>
/// Represents a business rule document used by the AI system
/// </summary>
public class BusinessRuleDocument
{
    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("summary")]
    public string Summary { get; set; } = string.Empty;

    [JsonPropertyName("keywords")]
    public List<string> Keywords { get; set; } = new();

    [JsonPropertyName("entities")]
    public List<string> Entities { get; set; } = new();

    [JsonPropertyName("content")]
    public string Content { get; set; } = string.Empty;

    [JsonPropertyName("filePath")]
    public string FilePath { get; set; } = string.Empty;
}
