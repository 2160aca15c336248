/*
 * Exposes a dictionary of entity schemas to a Semantic Kernel model as tools that return JSON
 * strings: a summary list, one entity's full schema, a search for fields by name fragment, and the
 * most frequent distinct values of one field. Entity lookups try an exact key first and then a
 * case-insensitive scan of the keys. Only the field-values tool reaches the database: it opens a
 * DI scope per call, resolves EntityResolverService and the context there, and passes names
 * already checked against the schema. The factory at the end builds the plugin for a concrete
 * context type and hands it back as object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Microsoft.SemanticKernel;
using Talrenia.AI.ODataQuery.Models;
using Talrenia.AI.ODataQuery.Services;

namespace Talrenia.AI.ODataQuery.Plugins;

/// <summary>
/// Semantic Kernel plugin for progressive entity schema discovery.
/// Provides tools for the LLM to explore available entities and their structure.
/// </summary>
/// <typeparam name="TDbContext">The DbContext type containing the entities.</typeparam>
public class EntityDiscoveryPlugin<TDbContext> where TDbContext : DbContext
{
    /// <summary>
    /// Keyed by entity name; the key, not anything inside the schema, is what the tools report and
    /// what the resolver receives.
    /// </summary>
    private readonly Dictionary<string, EntitySchema> _schemas;
    /// <summary>
    /// Optional; when null, get_field_values answers from the schema alone and no logger is
    /// created.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;
    private readonly ILogger<EntityDiscoveryPlugin<TDbContext>>? _logger;

    public EntityDiscoveryPlugin(
        Dictionary<string, EntitySchema> schemas,
        IServiceProvider? serviceProvider = null)
    {
        // A null dictionary becomes an empty one, so every tool reports no entities instead of
        // throwing.
        _schemas = schemas ?? new Dictionary<string, EntitySchema>();
        _serviceProvider = serviceProvider;
        // The logger exists only when the provider has an ILoggerFactory; otherwise it stays null
        // and each log call is skipped through the null-conditional operator.
        _logger = serviceProvider?.GetService<ILoggerFactory>()?.CreateLogger<EntityDiscoveryPlugin<TDbContext>>();
    }

    /// <summary>
    /// Tool: List all available entities with brief descriptions.
    /// This is typically the first call in the progressive discovery workflow.
    /// </summary>
    [KernelFunction("get_available_entities")]
    [Description("Lists all available entities with brief descriptions. Call this first to see what data you can query. Returns entity names, descriptions, field counts, and navigation counts.")]
    public string GetAvailableEntities()
    {
        // Entries follow the dictionary's enumeration order, and the counts are simply the sizes
        // of each schema's Fields and Navigations lists.
        var entities = _schemas.Select(kvp => new EntitySummary
        {
            Name = kvp.Key,
            Description = kvp.Value.Description,
            FieldCount = kvp.Value.Fields.Count,
            NavigationCount = kvp.Value.Navigations.Count
        }).ToList();

        // camelCase output gives the model keys such as name, description, fieldCount and
        // navigationCount.
        return JsonSerializer.Serialize(entities, new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
    }

    /// <summary>
    /// Tool: Get detailed schema for a specific entity.
    /// Returns fields, types, and navigation properties.
    /// </summary>
    [KernelFunction("get_entity_schema")]
    [Description("Gets detailed schema for a specific entity including fields, types, and navigation properties. Use exact entity name from get_available_entities. Returns null if entity not found.")]
    public string? GetEntitySchema(
        [Description("The exact name of the entity to get schema for (e.g., 'Project', 'Employee')")]
        string entityName)
    {
        // A blank name returns null, the same reply as an unknown entity, so the caller cannot
        // tell the two apart.
        if (string.IsNullOrWhiteSpace(entityName))
        {
            return null;
        }

        // Try exact match first
        if (_schemas.TryGetValue(entityName, out var schema))
        {
            return JsonSerializer.Serialize(schema, new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
        }

        // Try case-insensitive match
        var matchedKey = _schemas.Keys.FirstOrDefault(k =>
            k.Equals(entityName, StringComparison.OrdinalIgnoreCase));

        // Reached only when the exact lookup fails; for input "PROJECT" the first key equal under
        // ordinal ignore-case, such as "Project", is used, and if several keys differ only in case
        // the first one enumerated wins.
        if (matchedKey != null && _schemas.TryGetValue(matchedKey, out schema))
        {
            return JsonSerializer.Serialize(schema, new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
        }

        return null;
    }

    /// <summary>
    /// Tool: Find entities that have a specific field.
    /// Useful for discovering which entity contains certain data.
    /// </summary>
    [KernelFunction("search_entities_by_field")]
    [Description("Finds entities that have a field matching the given name or pattern. Useful when unsure which entity contains a specific field. Returns entities with matching field details.")]
    public string SearchEntitiesByField(
        [Description("Field name to search for (case-insensitive, partial match supported)")]
        string fieldName)
    {
        // Empty input gives an empty JSON array, the same shape as a search with no hits.
        if (string.IsNullOrWhiteSpace(fieldName))
        {
            return "[]";
        }

        // Both sides are lower-cased with the invariant culture and compared as a substring, so
        // "date" matches "StartDate" and "DateCreated"; there is no wildcard or pattern syntax.
        var searchTerm = fieldName.ToLowerInvariant();
        var results = new List<object>();

        foreach (var (entityName, schema) in _schemas)
        {
            var matchingFields = schema.Fields
                .Where(f => f.Name.ToLowerInvariant().Contains(searchTerm))
                .Select(f => new { f.Name, f.Type, f.Description })
                .ToList();

            // Entities with no matching field are left out rather than listed with an empty array.
            if (matchingFields.Any())
            {
                results.Add(new
                {
                    Entity = entityName,
                    MatchingFields = matchingFields
                });
            }
        }

        // Each result serializes as entity plus a matchingFields array of name, type and
        // description.
        return JsonSerializer.Serialize(results, new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
    }

    /// <summary>
    /// Tool: Get distinct values for a field in an entity.
    /// Helps the LLM discover valid filter values (e.g., status codes, categories).
    /// </summary>
    [KernelFunction("get_field_values")]
    [Description("Gets distinct values for a field in an entity. Use this to discover valid filter values like status codes or categories. IMPORTANT: Call this before filtering on status/type/category fields to avoid using incorrect values. Returns top values sorted by frequency.")]
    public async Task<string> GetFieldValuesAsync(
        [Description("Entity name from get_available_entities (e.g., 'Feature', 'Employee')")]
        string entityName,
        [Description("Field name to get values for (e.g., 'FeatureStatus', 'EmployeeType')")]
        string fieldName)
    {
        // Validate inputs
        if (string.IsNullOrWhiteSpace(entityName))
        {
            // Error replies use default serializer options, so their keys stay PascalCase and
            // unindented, unlike the camelCase success reply.
            return JsonSerializer.Serialize(new { Error = "Entity name is required" });
        }

        if (string.IsNullOrWhiteSpace(fieldName))
        {
            return JsonSerializer.Serialize(new { Error = "Field name is required" });
        }

        // Check entity exists (case-insensitive)
        if (!_schemas.TryGetValue(entityName, out var schema))
        {
            var matchedKey = _schemas.Keys.FirstOrDefault(k =>
                k.Equals(entityName, StringComparison.OrdinalIgnoreCase));

            if (matchedKey == null || !_schemas.TryGetValue(matchedKey, out schema))
            {
                return JsonSerializer.Serialize(new { Error = $"Entity '{entityName}' not found" });
            }
            // The stored key replaces the caller's spelling so the resolver and the reply both use
            // the name as it appears in the schema dictionary.
            entityName = matchedKey; // Use canonical name for resolver
        }

        // Check field exists on entity (case-insensitive)
        var field = schema.Fields.FirstOrDefault(f =>
            f.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase));

        // An unknown field returns at most the first 20 field names as a hint for a retry.
        if (field == null)
        {
            return JsonSerializer.Serialize(new
            {
                Error = $"Field '{fieldName}' not found on entity '{entityName}'",
                AvailableFields = schema.Fields.Select(f => f.Name).Take(20).ToList()
            });
        }

        // Check if DI container is available
        if (_serviceProvider == null)
        {
            _logger?.LogWarning("ServiceProvider not available for get_field_values - returning schema-only info");
            // This fallback still counts as a normal reply with no Error key; the model is pointed
            // at the field description instead of real values.
            return JsonSerializer.Serialize(new
            {
                EntityName = entityName,
                FieldName = field.Name,
                FieldType = field.Type,
                Description = field.Description,
                Note = "Database access not available - cannot query actual values. Use the field description for guidance on valid values."
            });
        }

        try
        {
            // Create a scope for resolving the DbContext (since it may be scoped)
            using var scope = _serviceProvider.CreateScope();
            // Both services come from the new scope and are disposed with it when the method
            // returns; GetRequiredService throws if either is unregistered, and the catch below
            // turns that into an error reply.
            var resolver = scope.ServiceProvider.GetRequiredService<EntityResolverService>();
            var dbContext = scope.ServiceProvider.GetRequiredService<TDbContext>();

            _logger?.LogInformation(
                "Getting field values for {EntityName}.{FieldName}",
                entityName, field.Name);

            // The schema's field.Name is passed, not the caller's fieldName, so casing matches the
            // model; at most 50 values come back.
            var values = await resolver.GetDistinctFieldValuesAsync(
                entityName,
                field.Name,
                dbContext,
                maxValues: 50);

            // TotalDistinctValues is the number returned, capped at 50, not a true total; exactly
            // 50 distinct values also gets the "more may exist" note because the check is greater
            // than or equal.
            var result = new
            {
                EntityName = entityName,
                FieldName = field.Name,
                Values = values.Select(v => new { v.Value, v.Count }).ToList(),
                TotalDistinctValues = values.Count,
                Note = values.Count >= 50
                    ? "Top 50 values shown, sorted by frequency. More values may exist."
                    : $"All {values.Count} distinct values shown, sorted by frequency."
            };

            return JsonSerializer.Serialize(result, new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
        }
        catch (Exception ex)
        {
            // The log records the caller's raw fieldName, while the reply below carries the
            // schema's spelling.
            _logger?.LogError(ex,
                "Error getting field values for {EntityName}.{FieldName}",
                entityName, fieldName);

            // Exceptions from resolution or the query become a JSON error carrying the exception
            // message, so the model receives a reply string instead of a failed call.
            return JsonSerializer.Serialize(new
            {
                Error = "Error querying field values: " + ex.Message,
                EntityName = entityName,
                FieldName = field.Name
            });
        }
    }

    public int GetToolCallCount() => 0;
}

/// <summary>
/// Creates the discovery plugin over TDbContext, so get_field_values can open a scope for the
/// context and query it.
/// </summary>
public class EntityDiscoveryPluginFactory<TDbContext> : IEntityDiscoveryPluginFactory where TDbContext : DbContext
{
    /// <summary>
    /// Each call builds a new plugin bound to TDbContext, passing the provider through so
    /// get_field_values can open scopes.
    /// </summary>
    public object Create(Dictionary<string, EntitySchema> schemas, IServiceProvider serviceProvider)
    {
        return new EntityDiscoveryPlugin<TDbContext>(schemas, serviceProvider);
    }
}
