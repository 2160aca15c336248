/*
 * Resolves an allowlisted entity name to a DbSet on the DbContext passed in, using reflection, and
 * counts the distinct values of one allowlisted column of that entity's table. GetQueryable checks
 * the name against the allowlist, then locates the DbSet through FindDbSetProperty. GetEntityType
 * uses the same lookup but does not consult the allowlist. GetDistinctFieldValuesAsync checks both
 * the entity and the field against the allowlist, then reads the table, schema and column names
 * from the EF model and runs a raw ADO.NET command. The allowlist is read once from options and
 * shared by every call, while the DbContext is supplied on each call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Talrenia.AI.ODataQuery.Models;
using Microsoft.Extensions.Options;

namespace Talrenia.AI.ODataQuery.Services
{
    public class EntityResolverService
    {
        /// <summary>
        /// Options value captured once at construction. AllowedEntities lookups use whatever
        /// comparer that dictionary was built with, so whether name matching ignores case depends
        /// on the configuration, not on this class.
        /// </summary>
        private readonly QueryAllowlistOptions _allowlistOptions;
        private readonly ILogger<EntityResolverService> _logger;

        public EntityResolverService(
            IOptions<QueryAllowlistOptions> allowlistOptions,
            ILogger<EntityResolverService> logger)
        {
            _allowlistOptions = allowlistOptions.Value;
            _logger = logger;
        }

        /// <summary>
        /// Checks run in a fixed order. A blank name throws ArgumentException, and a name missing
        /// from the allowlist throws EntityNotFoundException before any reflection. A missing DbSet
        /// property throws EntityNotFoundException, and a property whose value is null throws
        /// InvalidOperationException.
        /// </summary>
        public IQueryable GetQueryable(string entityName, DbContext dbContext)
        {
            if (string.IsNullOrWhiteSpace(entityName))
            {
                throw new ArgumentException("Entity name cannot be null or empty", nameof(entityName));
            }

            if (!_allowlistOptions.AllowedEntities.ContainsKey(entityName))
            {
                _logger.LogWarning("Entity {EntityName} not found in allowlist", entityName);
                throw new EntityNotFoundException($"Entity '{entityName}' is not in the allowlist");
            }

            var dbSetProperty = FindDbSetProperty(entityName, dbContext);
            
            if (dbSetProperty == null)
            {
                _logger.LogError("DbSet property not found for entity {EntityName}", entityName);
                throw new EntityNotFoundException($"Entity '{entityName}' not found in DbContext");
            }

            var dbSet = dbSetProperty.GetValue(dbContext);
            if (dbSet == null)
            {
                throw new InvalidOperationException($"DbSet for entity '{entityName}' is null");
            }

            // DbSet<T> implements IQueryable, so this cast holds for any property
            // FindDbSetProperty returns. The result stays a non-generic query root that still
            // carries its element type.
            var queryable = (IQueryable)dbSet;
            
            _logger.LogInformation("Successfully resolved entity {EntityName} to IQueryable via property {PropertyName}", 
                entityName, dbSetProperty.Name);
            
            return queryable;
        }

        /// <summary>
        /// Only public instance properties whose type is a constructed DbSet&lt;&gt; are
        /// considered. The first pass matches on the element type's name, and the second pass
        /// matches on the property's name against plural guesses. Both passes ignore case. Returns
        /// null when neither pass matches.
        /// </summary>
        private PropertyInfo? FindDbSetProperty(string entityName, DbContext dbContext)
        {
            var dbSetProperties = dbContext.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.PropertyType.IsGenericType && 
                           p.PropertyType.GetGenericTypeDefinition() == typeof(Microsoft.EntityFrameworkCore.DbSet<>))
                .ToList();

            // Worked example: "Category" gives the candidates Category, Categorys, Categoryes,
            // Categories. "Box" gives Box, Boxs, Boxes, Boxies, because TrimEnd removes nothing
            // when the name has no trailing y.
            var possibleNames = new List<string>
            {
                entityName,
                $"{entityName}s",
                $"{entityName}es",
                $"{entityName.TrimEnd('y')}ies"
            };

            // Element-type matches take precedence. With "order", DbSet<Order> is returned
            // whatever the property is called, even if another property is literally named
            // "Order".
            foreach (var property in dbSetProperties)
            {
                var genericType = property.PropertyType.GetGenericArguments()[0];
                if (genericType.Name.Equals(entityName, StringComparison.OrdinalIgnoreCase))
                {
                    return property;
                }
            }

            // Candidates are tried in list order, so an exact property name beats any pluralised
            // form. Within one candidate, the first property in reflection order wins.
            foreach (var candidate in possibleNames)
            {
                var property = dbSetProperties.FirstOrDefault(p => 
                    p.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase));
                
                if (property != null)
                {
                    return property;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the entity type for a given entity name
        /// </summary>
        /// <param name="entityName">Name of the entity</param>
        /// <param name="dbContext">Database context</param>
        /// <returns>Entity type</returns>
        /// <exception cref="EntityNotFoundException">Thrown when entity is not found</exception>
        public Type GetEntityType(string entityName, DbContext dbContext)
        {
            // Resolves the element type with the same rules as GetQueryable. No allowlist check is
            // made here, so callers that need one must make it first.
            var dbSetProperty = FindDbSetProperty(entityName, dbContext);
            
            if (dbSetProperty == null)
            {
                throw new EntityNotFoundException($"Entity '{entityName}' not found in DbContext");
            }

            var genericType = dbSetProperty.PropertyType.GetGenericArguments()[0];
            return genericType;
        }

        /// <summary>
        /// Gets distinct values for a specific field from a database entity
        /// </summary>
        /// <param name="entityName">Name of the entity</param>
        /// <param name="fieldName">Name of the field</param>
        /// <param name="dbContext">Database context</param>
        /// <param name="maxValues">Maximum number of distinct values to return (default: 50)</param>
        /// <returns>List of field values with their counts</returns>
        public async Task<List<FieldValueCount>> GetDistinctFieldValuesAsync(
            string entityName,
            string fieldName,
            DbContext dbContext,
            int maxValues = 50)
        {
            // Argument and allowlist checks happen before any reflection or database access. A
            // rejected request therefore never opens a connection.
            if (string.IsNullOrWhiteSpace(entityName))
            {
                throw new ArgumentException("Entity name cannot be null or empty", nameof(entityName));
            }

            if (string.IsNullOrWhiteSpace(fieldName))
            {
                throw new ArgumentException("Field name cannot be null or empty", nameof(fieldName));
            }

            if (!_allowlistOptions.AllowedEntities.ContainsKey(entityName))
            {
                _logger.LogWarning("Entity {EntityName} not found in allowlist for field value lookup", entityName);
                throw new EntityNotFoundException($"Entity '{entityName}' is not in the allowlist");
            }

            // Get the entity type
            var entityType = GetEntityType(entityName, dbContext);

            // Find the property on the entity type
            var propertyInfo = entityType.GetProperty(fieldName, 
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

            // GetProperty with IgnoreCase lets "name" resolve to a declared "Name" property. The
            // allowlist check below compares against that resolved declared name, not the caller's
            // spelling.
            if (propertyInfo == null)
            {
                _logger.LogWarning("Field {FieldName} not found on entity {EntityName}", 
                    fieldName, entityName);
                throw new ArgumentException($"Field '{fieldName}' not found on entity '{entityName}'");
            }

            // A null AllowedFields list rejects every field, the same as an allowlist that does
            // not contain the field.
            var allowedFields = _allowlistOptions.AllowedEntities[entityName].AllowedFields;
            if (allowedFields == null ||
                !allowedFields.Any(f => string.Equals(f, propertyInfo.Name, StringComparison.OrdinalIgnoreCase)))
            {
                _logger.LogWarning("Field {FieldName} not found in allowlist for entity {EntityName}",
                    fieldName, entityName);
                throw new ArgumentException($"Field '{fieldName}' is not in the allowlist for entity '{entityName}'");
            }

            // Resolve the queryable to validate the entity before generating SQL
            GetQueryable(entityName, dbContext);

            // FindEntityType returns null for a type that is not in the model. That leaves
            // tableName null, which trips the check below. The column name falls back to the
            // property name when the model has no matching property.
            var entityTypeMapping = dbContext.Model.FindEntityType(entityType);
            var tableName = entityTypeMapping?.GetTableName();
            // The SQL names the property's mapped column, which may differ from the property name
            var propertyName = entityTypeMapping?.FindProperty(propertyInfo.Name)?.GetColumnName() ?? propertyInfo.Name;

            // Also catches entity types that are in the model but not mapped to a table, for which
            // GetTableName yields null.
            if (string.IsNullOrEmpty(tableName))
            {
                throw new InvalidOperationException($"Could not determine table name for entity '{entityName}'");
            }

            _logger.LogInformation("Getting distinct values for {EntityName}.{FieldName} (table: {TableName})", 
                entityName, fieldName, tableName);

            var results = new List<FieldValueCount>();

            try
            {
                // Use raw SQL to get distinct values with counts, limited to maxValues
                var schema = entityTypeMapping?.GetSchema();
                // Example: schema "sales" and table "Orders" give [sales].[Orders]; with no schema
                // the result is [Orders]. Square brackets and TOP are SQL Server syntax, so the
                // query assumes that provider.
                var fullTableName = string.IsNullOrEmpty(schema) 
                    ? $"[{tableName}]"
                    : $"[{schema}].[{tableName}]";

                // NULL values form their own group. Rows are ordered by frequency, most common
                // first, and cut to maxValues. With maxValues 50 the query begins SELECT TOP (50);
                // with 0 it returns no rows.
                var sqlQuery = $@"
                SELECT TOP ({maxValues}) [{propertyName}] as Value, COUNT(*) as Count
                FROM {fullTableName}
                GROUP BY [{propertyName}]
                ORDER BY COUNT(*) DESC";

                // The command is created on the context's own connection and disposed by the using
                // block. The connection itself stays owned by the DbContext.
                using (var command = dbContext.Database.GetDbConnection().CreateCommand())
                {
                    command.CommandText = sqlQuery;
                    // Opening through the context, paired with the CloseConnectionAsync in
                    // finally, releases the connection even when reading throws.
                    await dbContext.Database.OpenConnectionAsync();

                    try
                    {
                        using var reader = await command.ExecuteReaderAsync();
                        while (await reader.ReadAsync())
                        {
                            // A SQL NULL becomes a null Value rather than a DBNull instance.
                            var value = reader.IsDBNull(0) ? null : reader.GetValue(0);
                            // COUNT(*) comes back as a SQL Server int, which is why GetInt32 is
                            // used here.
                            var count = reader.GetInt32(1);
                            results.Add(new FieldValueCount { Value = value, Count = count });
                        }
                    }
                    finally
                    {
                        await dbContext.Database.CloseConnectionAsync();
                    }

                    _logger.LogInformation(
                        "Found {Count} distinct values for {EntityName}.{FieldName}",
                        results.Count,
                        entityName,
                        fieldName);

                    return results;
                }
            }
            catch (Exception ex)
            {
                // A bare throw keeps the original stack trace. This handler only sees failures
                // from building the SQL onward; the validation exceptions above are thrown before
                // the try block.
                _logger.LogError(ex, "Error getting distinct values for {EntityName}.{FieldName}",
                    entityName, fieldName);
                throw;
            }
        }
    }

    /// <summary>
    /// Represents a field value and its occurrence count
    /// </summary>
    public class FieldValueCount
    {
        /// <summary>
        /// Holds the raw value returned by the provider, boxed, or null for a SQL NULL group.
        /// </summary>
        public object? Value { get; set; }
        public int Count { get; set; }
    }
    /// <summary>
    /// Exception thrown when an entity is not found in the allowlist or DbContext
    /// </summary>
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(string message) : base(message) { }
        public EntityNotFoundException(string message, Exception innerException) : base(message, innerException) { }
    }
}
