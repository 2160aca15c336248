using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.OData.Extensions;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.Extensions.Logging;
using Microsoft.OData.Edm;
using Microsoft.OData.ModelBuilder;
using Microsoft.OData.UriParser;

namespace Talrenia.AI.ODataQuery.Services;

/// <summary>
/// Builds and caches one EDM model per CLR entity type, then parses OData query strings against it
/// without an incoming HTTP request.
/// </summary>
public class ODataModelBuilderService
{
    private readonly ILogger<ODataModelBuilderService> _logger;
    /// <summary>
    /// The cache is keyed only by CLR type, so a model built once is reused until ClearCache is
    /// called.
    /// </summary>
    private readonly ConcurrentDictionary<Type, IEdmModel> _modelCache = new();

    public ODataModelBuilderService(ILogger<ODataModelBuilderService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Builds an EdmModel for the specified entity type.
    /// The model is cached for performance. Uses reflection to call EntitySet with proper generic type.
    /// </summary>
    public IEdmModel BuildModel(Type entityType)
    {
        // Two threads missing at the same time may both build a model; TryAdd keeps the first, and
        // the other thread still returns its own equivalent copy.
        if (_modelCache.TryGetValue(entityType, out var cached))
        {
            return cached;
        }

        var builder = new ODataConventionModelBuilder();

        // Use reflection to call EntitySet<TEntity>(name) with the runtime type
        var method = typeof(ODataConventionModelBuilder).GetMethod(nameof(ODataConventionModelBuilder.EntitySet))
            ?? throw new InvalidOperationException("EntitySet method not found on ODataConventionModelBuilder");

        // The generic EntitySet<T> needs a compile-time type, so it is closed over the runtime
        // type and the set is named after the type's Name.
        method.MakeGenericMethod(entityType).Invoke(builder, [entityType.Name]);

        var model = builder.GetEdmModel();
        _modelCache.TryAdd(entityType, model);

        _logger.LogInformation("Built EDM model for entity type {EntityType}", entityType.Name);

        return model;
    }

    /// <summary>
    /// Builds ODataQueryOptions from the OData query string for the specified entity type.
    /// </summary>
    public ODataQueryOptions<TEntity> BuildQueryOptions<TEntity>(string odataQueryString, IQueryable<TEntity> source)
        where TEntity : class
    {
        // Build EDM model
        var model = BuildModel(typeof(TEntity));

        // Create ODataQueryContext
        var context = new ODataQueryContext(model, typeof(TEntity), null);

        // Create a minimal HttpContext with the OData query string
        var httpContext = new DefaultHttpContext();
        // ODataQueryOptions reads its options from an HttpRequest, so a fake GET request carries
        // the query string. Host and path are placeholders that the parser needs.
        httpContext.Request.Method = "GET";
        httpContext.Request.Scheme = "http";
        httpContext.Request.Host = new HostString("localhost");
        httpContext.Request.Path = $"/{typeof(TEntity).Name}";
        // The query string must not start with '?'; a leading one would be doubled here.
        httpContext.Request.QueryString = new QueryString($"?{odataQueryString}");

        // Create ODataQueryOptions with the proper context and request
        var queryOptions = new ODataQueryOptions<TEntity>(context, httpContext.Request);

        _logger.LogInformation("Built ODataQueryOptions for entity type {EntityType} with query string: {QueryString}",
            typeof(TEntity).Name, odataQueryString);

        return queryOptions;
    }

    /// <summary>
    /// Clears the model cache. Useful for testing or when schema changes.
    /// </summary>
    public void ClearCache()
    {
        _modelCache.Clear();
        _logger.LogInformation("Cleared EDM model cache");
    }
}
