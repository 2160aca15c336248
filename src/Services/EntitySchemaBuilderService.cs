/*
 * Builds a description of each allowlisted entity's fields and navigations from the EF model, CLR
 * reflection and Description attributes, and caches the result by allowlist content. BuildSchemas
 * hashes the allowlist into a key and returns the cached dictionary on a hit. On a miss,
 * BuildSchemasInternal resolves each entity's CLR type, then calls BuildFieldSchemas and
 * BuildNavigationSchemas. Navigations reuse BuildFieldSchemas for their target's own allowlisted
 * fields. Failures are logged and skipped per entity, field or navigation, so a partial dictionary
 * is returned instead of an exception. The cache is the only shared state and lasts until
 * ClearCache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Talrenia.AI.ODataQuery.Models;

namespace Talrenia.AI.ODataQuery.Services
{
    /// <summary>
    /// Service for building complete entity schemas from allowlists and DbContext
    /// </summary>
    public class EntitySchemaBuilderService
    {
        private readonly ILogger<EntitySchemaBuilderService> _logger;
        /// <summary>
        /// Keyed by the SHA-256 hex of the serialized allowlist. The DbContext is not part of the
        /// key, so the context used on the first build for a given allowlist decides the cached
        /// result. Cached dictionaries are handed out directly, so all callers share the same
        /// instances.
        /// </summary>
        private readonly ConcurrentDictionary<string, Dictionary<string, EntitySchema>> _schemaCache = new();

        public EntitySchemaBuilderService(ILogger<EntitySchemaBuilderService> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Clears the cache of built schemas
        /// </summary>
        public void ClearCache()
        {
            // The next BuildSchemas call after this rebuilds every schema from scratch.
            _schemaCache.Clear();
            _logger.LogInformation("Entity schema cache cleared");
        }

        /// <summary>
        /// Builds all entity schemas from allowlists and DbContext
        /// </summary>
        public Dictionary<string, EntitySchema> BuildSchemas(
            QueryAllowlistOptions options,
            DbContext dbContext)
        {
            // Two option objects with identical content produce the same key, so object identity
            // does not matter.
            var cacheKey = GenerateCacheKey(options);
            
            if (_schemaCache.TryGetValue(cacheKey, out var cachedSchemas))
            {
                _logger.LogDebug("Returning cached entity schemas for {EntityCount} entities (cache key: {CacheKey})",
                    cachedSchemas.Count,
                    cacheKey.Substring(0, Math.Min(16, cacheKey.Length)));
                return cachedSchemas;
            }

            // Two concurrent misses both build. TryAdd keeps whichever result is stored first, but
            // each caller still receives the dictionary it built itself.
            var schemas = BuildSchemasInternal(options, dbContext);
            
            _schemaCache.TryAdd(cacheKey, schemas);
            _logger.LogInformation("Built and cached {SchemaCount} entity schemas (cache key: {CacheKey})",
                schemas.Count,
                cacheKey.Substring(0, Math.Min(16, cacheKey.Length)));

            return schemas;
        }

        /// <summary>
        /// Generates a cache key from the allowlist configuration
        /// </summary>
        private string GenerateCacheKey(QueryAllowlistOptions options)
        {
            // Captures entity names, allowed fields, navigation path, target type and MaxDepth,
            // plus synonyms, with each target type reduced to a name string. Because the key
            // follows dictionary enumeration order, the same entries in a different order give a
            // different key. AllowedNavigations must be non-null or Select throws.
            var serialized = JsonSerializer.Serialize(
                options.AllowedEntities.ToDictionary(
                    kvp => kvp.Key,
                    kvp => new
                    {
                        Fields = kvp.Value.AllowedFields,
                        Navigations = kvp.Value.AllowedNavigations.Select(nav => new
                        {
                            nav.Path,
                            FullName = nav.TargetEntityType.FullName ?? nav.TargetEntityType.Name,
                            nav.MaxDepth
                        }).ToList(),
                        kvp.Value.Synonyms
                    }),
                new JsonSerializerOptions
                {
                    WriteIndented = false,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                });

            using var sha256 = SHA256.Create();
            var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(serialized));
            // Produces 64 uppercase hex characters. The log lines above show only the first 16.
            return Convert.ToHexString(hash);
        }

        private Dictionary<string, EntitySchema> BuildSchemasInternal(
            QueryAllowlistOptions options,
            DbContext dbContext)
        {
            var schemas = new Dictionary<string, EntitySchema>();

            _logger.LogInformation("Building entity schemas for {EntityCount} configured entities",
                options.AllowedEntities.Count);

            // Each entity is wrapped in its own try, so one failure drops only that entity from
            // the result.
            foreach (var (entityName, allowlist) in options.AllowedEntities)
            {
                try
                {
                    // Matching uses the exact, case-sensitive CLR short name among the model's
                    // entity types. This is stricter than EntityResolverService, which matches
                    // DbSet element or property names and ignores case.
                    var entityType = GetEntityTypeFromDbContext(entityName, dbContext);
                    if (entityType == null)
                    {
                        _logger.LogWarning("Entity type not found for entity: {EntityName}", entityName);
                        continue;
                    }

                    var entitySchema = new EntitySchema
                    {
                        Name = entityName,
                        Description = GetEntityDescription(entityType),
                        Fields = BuildFieldSchemas(entityType, allowlist.AllowedFields),
                        Navigations = BuildNavigationSchemas(entityType, allowlist.AllowedNavigations, options),
                        Synonyms = allowlist.Synonyms ?? new List<string>()
                    };

                    // Keyed by the configured entity name, which always equals the CLR short name
                    // because of the lookup above.
                    schemas[entityName] = entitySchema;

                    _logger.LogDebug("Built schema for entity {EntityName}: {FieldCount} fields, {NavigationCount} navigations",
                        entityName, entitySchema.Fields.Count, entitySchema.Navigations.Count);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error building schema for entity: {EntityName}", entityName);
                }
            }

            _logger.LogInformation("Successfully built {SchemaCount} entity schemas", schemas.Count);
            return schemas;
        }

        private string? GetEntityDescription(Type entityType)
        {
            var descriptionAttr = entityType.GetCustomAttributes(typeof(DescriptionAttribute), false)
                .FirstOrDefault() as DescriptionAttribute;
            // Without a Description attribute declared directly on the type (inherited ones are
            // ignored), the result is "Entity: Order" for an Order type.
            return descriptionAttr?.Description ?? $"Entity: {entityType.Name}";
        }

        /// <summary>
        /// Each configured name is looked up with the case-sensitive GetProperty(string). Names
        /// that do not match are skipped with a warning. The schema keeps the configured spelling
        /// as the field name. A null allowedFields list makes the loop throw, and that exception is
        /// caught by the caller's per-entity handler.
        /// </summary>
        private List<FieldSchema> BuildFieldSchemas(Type entityType, List<string> allowedFields)
        {
            var fields = new List<FieldSchema>();

            foreach (var fieldName in allowedFields)
            {
                try
                {
                    var property = entityType.GetProperty(fieldName);
                    if (property == null)
                    {
                        _logger.LogWarning("Property not found: {EntityType}.{PropertyName}", 
                            entityType.Name, fieldName);
                        continue;
                    }

                    var descriptionAttr = property.GetCustomAttributes(typeof(DescriptionAttribute), false)
                        .FirstOrDefault() as DescriptionAttribute;

                    fields.Add(new FieldSchema
                    {
                        Name = fieldName,
                        Type = GetSimpleTypeName(property.PropertyType),
                        Description = descriptionAttr?.Description
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error building field schema for {EntityType}.{PropertyName}",
                        entityType.Name, fieldName);
                }
            }

            return fields;
        }

        /// <summary>
        /// Each navigation is handled independently. A missing property or a thrown error skips
        /// only that navigation.
        /// </summary>
        private List<NavigationSchema> BuildNavigationSchemas(
            Type entityType,
            List<NavigationAllowlist> navigations,
            QueryAllowlistOptions options)
        {
            var navigationSchemas = new List<NavigationSchema>();

            foreach (var nav in navigations)
            {
                try
                {
                    // Get the navigation property
                    var property = entityType.GetProperty(nav.Path);
                    if (property == null)
                    {
                        _logger.LogWarning("Navigation property not found: {EntityType}.{PropertyName}",
                            entityType.Name, nav.Path);
                        continue;
                    }

                    // Determine relationship type
                    var propertyType = property.PropertyType;
                    string relationshipType;
                    string targetEntityName;

                    // Example: List<OrderLine> yields OneToMany with target "OrderLine", while
                    // Customer yields ManyToOne with target "Customer". A string, an array (which
                    // is not a generic type, so OrderLine[] yields "OrderLine[]") and non-generic
                    // collections all fall into the ManyToOne branch.
                    if (typeof(System.Collections.IEnumerable).IsAssignableFrom(propertyType) &&
                        propertyType.IsGenericType)
                    {
                        // Collection navigation (one-to-many)
                        relationshipType = "OneToMany";
                        var elementType = propertyType.GetGenericArguments()[0];
                        targetEntityName = elementType.Name;
                    }
                    else
                    {
                        // Single navigation (many-to-one)
                        relationshipType = "ManyToOne";
                        targetEntityName = propertyType.Name;
                    }

                    // Get allowed fields for target entity to build complete schema
                    var targetFields = new List<FieldSchema>();
                    // Target fields are looked up by the configured TargetEntityType, while
                    // TargetEntity is named from the reflected property type, so the two can
                    // differ. Only one level of target fields is included, and MaxDepth is read
                    // only by the cache key in this class.
                    if (options.AllowedEntitiesByType.TryGetValue(nav.TargetEntityType, out var targetAllowlist))
                    {
                        targetFields = BuildFieldSchemas(nav.TargetEntityType, targetAllowlist.AllowedFields);
                        _logger.LogDebug("Found {FieldCount} allowed fields for navigation target {TargetEntity}",
                            targetFields.Count, targetEntityName);
                    }
                    else
                    {
                        _logger.LogWarning("No allowlist found for navigation target type: {TargetType}",
                            nav.TargetEntityType.Name);
                    }

                    navigationSchemas.Add(new NavigationSchema
                    {
                        Path = nav.Path,
                        TargetEntity = targetEntityName,
                        RelationshipType = relationshipType,
                        TargetFields = targetFields
                    });

                    _logger.LogDebug("Built navigation schema: {EntityType}.{NavigationPath} → {TargetEntity} ({RelationshipType}) with {FieldCount} target fields",
                        entityType.Name, nav.Path, targetEntityName, relationshipType, targetFields.Count);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error building navigation schema for {EntityType}.{NavigationPath}",
                        entityType.Name, nav.Path);
                }
            }

            return navigationSchemas;
        }

        private string GetSimpleTypeName(Type type)
        {
            // Nullable types are unwrapped first, so int? becomes Int32 and then "int". Unlisted
            // types pass their CLR name through unchanged, for example "TimeSpan", an enum's own
            // name, or "List`1".
            var underlyingType = Nullable.GetUnderlyingType(type) ?? type;
            
            return underlyingType.Name switch
            {
                "Int32" => "int",
                "Int64" => "long",
                "String" => "string",
                "Boolean" => "bool",
                "DateTime" => "DateTime",
                "DateTimeOffset" => "DateTimeOffset",
                "Decimal" => "decimal",
                "Double" => "double",
                "Single" => "float",
                "Guid" => "Guid",
                "Byte" => "byte",
                "Int16" => "short",
                _ => underlyingType.Name
            };
        }

        private Type? GetEntityTypeFromDbContext(string entityName, DbContext dbContext)
        {
            var entityTypes = dbContext.Model.GetEntityTypes();
            // Matching ignores namespaces, so when two model types share a short name, the first
            // in model enumeration order wins. A null result makes the caller skip that entity.
            var entityType = entityTypes.FirstOrDefault(e => e.ClrType.Name == entityName);
            return entityType?.ClrType;
        }
    }
}
