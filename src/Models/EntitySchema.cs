/*
 * Shapes the schema data given to the model as JSON with fixed lower camel-case names. An entity
 * carries its fields, navigations and synonyms, and each navigation carries the fields of its
 * target. EntitySummary is the short per-entity line, with counts instead of lists.
 */
using System.Text.Json.Serialization;

namespace Talrenia.AI.ODataQuery.Models;

/// <summary>
/// Allowed fields and navigations of one entity, as shown to the model.
/// </summary>
public class EntitySchema
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so an entity without a description serializes the member as null.
    /// </summary>
    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("fields")]
    public List<FieldSchema> Fields { get; set; } = new();

    [JsonPropertyName("navigations")]
    public List<NavigationSchema> Navigations { get; set; } = new();

    [JsonPropertyName("synonyms")]
    public List<string> Synonyms { get; set; } = new();
}

public class FieldSchema
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string? Description { get; set; }
}

public class NavigationSchema
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    [JsonPropertyName("targetEntity")]
    public string TargetEntity { get; set; } = string.Empty;

    [JsonPropertyName("relationshipType")]
    public string RelationshipType { get; set; } = string.Empty;

    /// <summary>
    /// Target fields sit on the navigation itself, so one entity's schema also shows what an expand
    /// of that link can select.
    /// </summary>
    [JsonPropertyName("targetFields")]
    public List<FieldSchema> TargetFields { get; set; } = new();
}

/// <summary>
/// One line of get_available_entities.
/// </summary>
public class EntitySummary
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>
    /// A count, not the field list, keeps each summary line short.
    /// </summary>
    [JsonPropertyName("fieldCount")]
    public int FieldCount { get; set; }

    [JsonPropertyName("navigationCount")]
    public int NavigationCount { get; set; }
}
