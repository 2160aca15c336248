/*
 * Lets a Semantic Kernel model query Entity Framework Core data through three kernel functions
 * that run, count and check OData queries, limited to entity names in an allowlist. The factory
 * casts a plain DbContext to the concrete context type and builds a plugin, which pulls its
 * resolver, model builder, execution service, allowlist options and logger from the service
 * provider. execute_odata_query turns its parameters into an OData query string and calls the
 * generic builder and executor through reflection, closed over the resolved entity type. On
 * success it stores the full results and a ReadQueryDsl in the public Last* properties, which
 * get_last_query_count reads. Failures come back as JSON with an error field rather than as
 * exceptions.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.SemanticKernel;
using Talrenia.AI.ODataQuery.Models;
using Talrenia.AI.ODataQuery.Services;

namespace Talrenia.AI.ODataQuery.Plugins;

/// <summary>
/// Lets a caller that holds only a DbContext obtain a plugin closed over TDbContext, returned as
/// object.
/// </summary>
public class QueryExecutionPluginFactory<TDbContext> : IQueryExecutionPluginFactory where TDbContext : DbContext
{
    public object Create(IServiceProvider serviceProvider, DbContext dbContext)
    {
        // The explicit cast throws InvalidCastException when the context is not a TDbContext, so a
        // mismatch fails at creation rather than during a tool call.
        return new QueryExecutionPlugin<TDbContext>(serviceProvider, (TDbContext)dbContext);
    }
}

/// <summary>
/// One instance keeps the state of its last successful query; each new success overwrites the Last*
/// properties, so earlier results are no longer reachable here.
/// </summary>
public class QueryExecutionPlugin<TDbContext> where TDbContext : DbContext
{
    private readonly IServiceProvider _serviceProvider;
    private readonly TDbContext _dbContext;
    private readonly EntityResolverService _entityResolver;
    private readonly ODataModelBuilderService _modelBuilder;
    private readonly ODataExecutionService _executionService;
    /// <summary>
    /// Only keys of AllowedEntities are accepted as entity names by execute_odata_query and
    /// validate_odata_filter.
    /// </summary>
    private readonly QueryAllowlistOptions _allowlistOptions;
    private readonly ILogger _logger;

    /// <summary>
    /// Null until the first successful query; a failed query leaves the previous values in place.
    /// </summary>
    public List<object>? LastQueryResults { get; private set; }
    public Type? LastEntityType { get; private set; }
    public string? LastEntityName { get; private set; }
    public string? LastODataQuery { get; private set; }
    /// <summary>
    /// Records entity, top, select fields and ordering of the last success.
    /// </summary>
    public ReadQueryDsl? LastDsl { get; private set; }

    /// <summary>
    /// GetRequiredService throws InvalidOperationException for a missing registration, so
    /// misconfiguration surfaces when the plugin is built, not on the first tool call.
    /// </summary>
    public QueryExecutionPlugin(IServiceProvider serviceProvider, TDbContext dbContext)
    {
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));

        _entityResolver = serviceProvider.GetRequiredService<EntityResolverService>();
        _modelBuilder = serviceProvider.GetRequiredService<ODataModelBuilderService>();
        _executionService = serviceProvider.GetRequiredService<ODataExecutionService>();
        _allowlistOptions = serviceProvider.GetRequiredService<IOptions<QueryAllowlistOptions>>().Value;
        _logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<QueryExecutionPlugin<TDbContext>>();
    }

    /// <summary>
    /// Checks run in order, missing name, allowlist, clamping top, then navigation paths in select,
    /// and each rejection returns guidance JSON before any database access.
    /// </summary>
    [KernelFunction("execute_odata_query")]
    [Description("Execute an OData query against an entity. Use this to retrieve data after discovering the entity schema. Returns JSON results. IMPORTANT: For arithmetic comparisons (ratios, percentages, calculations), use ExecuteFilter from CodeExecution plugin instead.")]
    public async Task<string> ExecuteODataQueryAsync(
        [Description("Entity name from get_available_entities (e.g., 'Feature', 'Employee')")]
        string entityName,
        [Description("OData $filter expression (e.g., \"FeatureStatus eq 'Active'\"). Keep filters simple - use exact value matches only.")]
        string? filter = null,
        [Description("Comma-separated DIRECT field names only (e.g., 'IDFeature,FeatureName,BilledHours'). NEVER use navigation paths like 'Account/Name' - use expand parameter instead.")]
        string? select = null,
        [Description("OData $expand for related entities. Examples: 'Account($select=IDAccount,AccountName)' or 'Billings($select=Amount;$top=50)'. Use this instead of navigation paths in select.")]
        string? expand = null,
        [Description("Field to order by, optionally with 'asc' or 'desc' (e.g., 'FeatureName asc')")]
        string? orderBy = null,
        [Description("Maximum records to return (default: 100, max: 2000)")]
        int top = 100,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(entityName))
        {
            return JsonSerializer.Serialize(new { error = "Entity name is required" }, JsonOptions);
        }

        // Unknown names come back with the allowed keys so the model can pick a valid one.
        if (!_allowlistOptions.AllowedEntities.ContainsKey(entityName))
        {
            return JsonSerializer.Serialize(new
            {
                error = $"Entity '{entityName}' is not available for querying",
                availableEntities = _allowlistOptions.AllowedEntities.Keys.ToList()
            }, JsonOptions);
        }

        // For example, 0 or a negative value becomes 1 and 5000 becomes 2000.
        top = Math.Clamp(top, 1, 2000);

        // Check for navigation paths in select
        if (!string.IsNullOrWhiteSpace(select) && select.Contains('/'))
        {
            // For select 'Name, Account/AccountName, Account/IDAccount', navigations holds both
            // Account paths and suggestedExpands holds only 'Account', giving the hint
            // 'Account($select=...)'.
            var navigations = select.Split(',')
                .Select(f => f.Trim())
                .Where(f => f.Contains('/'))
                .ToList();

            var suggestedExpands = navigations
                .Select(f => f.Split('/')[0])
                .Distinct()
                .ToList();

            var expandExample = string.Join(", ", suggestedExpands.Select(n => $"{n}($select=...)"));

            return JsonSerializer.Serialize(new
            {
                error = "Navigation property paths are not allowed in $select - use $expand instead",
                navigationFieldsFound = navigations,
                correctUsage = $"Move navigation properties to the 'expand' parameter. Use: expand: \"{expandExample}\"",
                exampleParameters = $"select: 'IDAgreement,AgreementName', expand: 'Account($select=IDAccount,AccountName)'"
            }, JsonOptions);
        }

        try
        {
            _logger.LogInformation(
                "Executing OData query for {EntityName} with filter: {Filter}, select: {Select}, expand: {Expand}, orderBy: {OrderBy}, top: {Top}",
                entityName, filter ?? "(none)", select ?? "(all)", expand ?? "(none)", orderBy ?? "(none)", top);

            // Parts are joined with '&' in a fixed order with values inserted verbatim; $top is
            // always added and $skip is fixed at 0. For example, filter "Status eq 'Active'" with
            // top 100 gives "$filter=Status eq 'Active'&$top=100&$skip=0".
            var queryParts = new List<string>();

            if (!string.IsNullOrWhiteSpace(select))
                queryParts.Add($"$select={select}");
            if (!string.IsNullOrWhiteSpace(filter))
                queryParts.Add($"$filter={filter}");
            if (!string.IsNullOrWhiteSpace(expand))
                queryParts.Add($"$expand={expand}");
            if (!string.IsNullOrWhiteSpace(orderBy))
                queryParts.Add($"$orderby={orderBy}");
            queryParts.Add($"$top={top}");
            queryParts.Add("$skip=0");

            var odataQuery = string.Join("&", queryParts);

            // The type and the queryable come from the same name; the type closes both generic
            // methods below, so the two must describe the same entity.
            var entityType = _entityResolver.GetEntityType(entityName, _dbContext);
            var queryable = _entityResolver.GetQueryable(entityName, _dbContext);

            // Call BuildQueryOptions<T>() via reflection since it's generic
            var buildMethod = typeof(ODataModelBuilderService).GetMethod(nameof(ODataModelBuilderService.BuildQueryOptions))
                ?.MakeGenericMethod(entityType);
            // Null here means no method of that name was found; the throw lands in the catch below
            // and is returned as JSON.
            if (buildMethod == null)
            {
                throw new InvalidOperationException("BuildQueryOptions method not found");
            }

            // Exceptions thrown inside the invoked method arrive unwrapped, so the catch below sees
            // the real message.
            var queryOptions = buildMethod.Invoke(_modelBuilder, System.Reflection.BindingFlags.DoNotWrapExceptions, null, new object[] { odataQuery, queryable }, null)
                ?? throw new InvalidOperationException("BuildQueryOptions returned null");

            // Call ExecuteAsync<T>() via reflection
            var executeMethod = typeof(ODataExecutionService).GetMethod(nameof(ODataExecutionService.ExecuteAsync))
                ?.MakeGenericMethod(entityType);
            if (executeMethod == null)
            {
                throw new InvalidOperationException("ExecuteAsync method not found");
            }

            // Arguments are passed by position: queryable, the raw query string, the built
            // options, false and the token; the returned object is cast to Task<ExecuteResponse>
            // and awaited.
            var executeTask = executeMethod.Invoke(_executionService, new object[] { queryable, odataQuery, queryOptions, false, cancellationToken })
                ?? throw new InvalidOperationException("ExecuteAsync returned null");

            var result = await (Task<ExecuteResponse>)executeTask;

            // The reply carries the attempted query string and a keyword-based suggestion, and the
            // Last* properties keep their earlier values.
            if (!result.IsSuccessful)
            {
                _logger.LogWarning("Query execution failed: {Error}", result.ErrorMessage);
                return JsonSerializer.Serialize(new
                {
                    error = result.ErrorMessage,
                    attemptedQuery = odataQuery,
                    suggestion = GetErrorSuggestion(result.ErrorMessage ?? "")
                }, JsonOptions);
            }

            // Store full results - code plugins can apply C# filtering
            LastQueryResults = result.Results.ToList();
            // Entity type, name and query string are assigned together with the results, so they
            // describe the same query.
            LastEntityType = entityType;
            LastEntityName = entityName;
            LastODataQuery = odataQuery;

            // Built from the tool parameters, not parsed back out of the query string.
            LastDsl = BuildDslFromParameters(entityName, filter, select, expand, orderBy, top);

            _logger.LogInformation(
                "Query returned {Count} results in {ElapsedMs}ms",
                result.Results.Count, result.ExecutionTimeMs);

            // The model sees at most 50 records while the full set stays in LastQueryResults; 120
            // results give a 50-record preview and a note pointing to the rest.
            return JsonSerializer.Serialize(new
            {
                success = true,
                entity = entityName,
                query = odataQuery,
                resultCount = result.Results.Count,
                executionTimeMs = result.ExecutionTimeMs,
                results = result.Results.Take(50).ToList(), // Return first 50 for preview
                note = result.Results.Count > 50
                    ? $"Showing first 50 of {result.Results.Count} results. Use DataExploration tools to inspect more."
                    : $"All {result.Results.Count} results shown."
            }, JsonOptions);
        }
        catch (Exception ex)
        {
            // Failures from resolving, building or executing end here; the message goes back with
            // a suggestion and the Last* state is left unchanged.
            _logger.LogError(ex, "Error executing OData query for {EntityName}", entityName);
            return JsonSerializer.Serialize(new
            {
                error = ex.Message,
                entity = entityName,
                suggestion = GetErrorSuggestion(ex.Message)
            }, JsonOptions);
        }
    }

    /// <summary>
    /// Reads only stored state and touches no database; the null check tells "never run" apart from
    /// a query that returned zero rows.
    /// </summary>
    [KernelFunction("get_last_query_count")]
    [Description("Get the count of results from the last query execution. Use this to verify how many records are available for processing.")]
    public string GetLastQueryCount()
    {
        if (LastQueryResults == null)
        {
            return JsonSerializer.Serialize(new { error = "No query has been executed yet" }, JsonOptions);
        }

        return JsonSerializer.Serialize(new
        {
            entity = LastEntityName,
            resultCount = LastQueryResults.Count,
            entityType = LastEntityType?.Name
        }, JsonOptions);
    }

    [KernelFunction("validate_odata_filter")]
    [Description("Validate an OData filter expression without executing. Returns whether the filter is syntactically correct.")]
    public string ValidateFilter(
        [Description("Entity name to validate the filter against")]
        string entityName,
        [Description("OData $filter expression to validate")]
        string filter)
    {
        if (string.IsNullOrWhiteSpace(entityName))
        {
            return JsonSerializer.Serialize(new { isValid = false, error = "Entity name is required" }, JsonOptions);
        }

        if (string.IsNullOrWhiteSpace(filter))
        {
            return JsonSerializer.Serialize(new { isValid = false, error = "Filter expression is required" }, JsonOptions);
        }

        // Same allowlist gate as execute_odata_query, checked before any reflection work.
        if (!_allowlistOptions.AllowedEntities.TryGetValue(entityName, out var allowlist))
        {
            return JsonSerializer.Serialize(new
            {
                isValid = false,
                error = $"Entity '{entityName}' is not available for querying"
            }, JsonOptions);
        }

        try
        {
            // Validate by attempting to build the query without executing
            var entityType = _entityResolver.GetEntityType(entityName, _dbContext);
            var queryable = _entityResolver.GetQueryable(entityName, _dbContext);

            var buildMethod = typeof(ODataModelBuilderService).GetMethod(nameof(ODataModelBuilderService.BuildQueryOptions))
                ?.MakeGenericMethod(entityType);
            if (buildMethod == null)
            {
                throw new InvalidOperationException("BuildQueryOptions method not found");
            }

            // Only the query options are built and the filter parsed, with $top=1, and nothing runs
            // against the database.
            var testQuery = $"$filter={filter}&$top=1";
            // The options parse $filter lazily, so reading its clause makes an unknown field or bad
            // syntax throw here; reaching the next line means the filter was accepted.
            var options = buildMethod.Invoke(_modelBuilder, System.Reflection.BindingFlags.DoNotWrapExceptions, null, new object[] { testQuery, queryable }, null);
            _ = ((Microsoft.AspNetCore.OData.Query.ODataQueryOptions?)options)?.Filter?.FilterClause;

            return JsonSerializer.Serialize(new
            {
                isValid = true,
                entity = entityName,
                filter = filter,
                message = "Filter syntax is valid. Execute with execute_odata_query to run the query."
            }, JsonOptions);
        }
        catch (Exception ex)
        {
            // Any parse, resolve or reflection failure is reported as invalid with the message and
            // a suggestion.
            return JsonSerializer.Serialize(new
            {
                isValid = false,
                error = ex.Message,
                filter = filter,
                suggestion = GetErrorSuggestion(ex.Message)
            }, JsonOptions);
        }
    }

    /// <summary>
    /// Matches keywords in the lowercased message and the first match wins, so a message containing
    /// both "unknown" and "type" gets the field-name hint.
    /// </summary>
    private static string GetErrorSuggestion(string errorMessage)
    {
        var lowerError = errorMessage.ToLowerInvariant();

        // The regex needs whole words: "div", "divide", "mul" or "multiply" match, but "division"
        // does not.
        if (lowerError.Contains("arithmetic") || System.Text.RegularExpressions.Regex.IsMatch(lowerError, @"\b(div(ide)?|mul(tiply)?)\b"))
        {
            return "OData arithmetic expressions (div, mul, add, sub) are not supported in filters. " +
                   "Execute a simple query first, then use ExecuteFilter from CodeExecution plugin for arithmetic comparisons.";
        }

        if (lowerError.Contains("not found") || lowerError.Contains("unknown"))
        {
            return "Field name may be incorrect. Use get_entity_schema to see available field names.";
        }

        if (lowerError.Contains("syntax") || lowerError.Contains("parse"))
        {
            return "Check filter syntax. Use single quotes for strings (e.g., Status eq 'Active'). " +
                   "Use lowercase operators: eq, ne, gt, lt, ge, le, and, or, not.";
        }

        // Because this is a substring test, any remaining message that mentions a type, such as an
        // entity type, lands here.
        if (lowerError.Contains("type") || lowerError.Contains("convert"))
        {
            return "Value type mismatch. For strings use single quotes ('Active'). " +
                   "For numbers use no quotes (100). For booleans use true/false.";
        }

        // Reached only when no earlier keyword matched, so a navigation error that also says "not
        // found" gets the field-name hint instead.
        if (lowerError.Contains("navigation properties") || lowerError.Contains("path with multiple"))
        {
            return "Cannot use navigation property paths in $select (e.g., 'Related/Field'). " +
                   "Instead, query the base entity with only direct fields in $select. " +
                   "For related entity data, either query the related entity separately or use foreign key ID fields.";
        }

        // Fallback when no keyword matched.
        return "Use get_entity_schema to verify field names and types. Use get_field_values to discover valid filter values.";
    }

    /// <summary>
    /// Build a ReadQueryDsl from OData parameters for DSL inspection tools.
    /// </summary>
    private static ReadQueryDsl BuildDslFromParameters(string entityName, string? filter, string? select, string? expand, string? orderBy, int top)
    {
        // Select entries are split on commas with empties dropped and each trimmed, so "IDFeature,
        // FeatureName," becomes IDFeature and FeatureName.
        var dsl = new ReadQueryDsl
        {
            PrimaryEntity = entityName,
            Top = top
        };

        // Parse select fields into the Select list
        if (!string.IsNullOrWhiteSpace(select))
        {
            dsl.Select = select.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        // Parse orderBy
        if (!string.IsNullOrWhiteSpace(orderBy))
        {
            dsl.OrderBy = ParseOrderBy(orderBy);
        }

        return dsl;
    }

    private static List<OrderByDsl> ParseOrderBy(string orderBy)
    {
        var result = new List<OrderByDsl>();
        // Each comma part gives one entry: "Name desc, Created" yields Name with direction "desc"
        // and Created with no direction set. Tokens after the second are ignored, and the
        // direction is lowercased but not checked, so "DESC" becomes "desc".
        var parts = orderBy.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var part in parts)
        {
            var tokens = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var dsl = new OrderByDsl { Property = tokens[0] };
            if (tokens.Length > 1)
            {
                dsl.Direction = tokens[1].ToLowerInvariant();
            }
            result.Add(dsl);
        }
        return result;
    }

    /// <summary>
    /// Static and shared by all instances and calls, matching the indented camelCase style of the
    /// finalization replies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
