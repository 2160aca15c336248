using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;
using Talrenia.AI.ODataQuery.Models;

namespace Talrenia.AI.ODataQuery.Services;

/// <summary>
/// Orchestrator for OData queries using the unified agent service
/// </summary>
public class ODataQueryOrchestrator<TDbContext> where TDbContext : DbContext
{
    /// <summary>
    /// Typed orchestrator for callers that know the DbContext type at compile time.
    /// </summary>
    private readonly UnifiedQueryAgentService<TDbContext> _agentService;
    private readonly Kernel _kernel;
    private readonly ILogger<ODataQueryOrchestrator<TDbContext>> _logger;

    /// <summary>
    /// Initializes a new instance with dependency injection
    /// </summary>
    /// <param name="agentService">The unified query agent service (resolved via DI)</param>
    /// <param name="kernel">The Semantic Kernel instance</param>
    /// <param name="logger">Logger instance</param>
    public ODataQueryOrchestrator(
        UnifiedQueryAgentService<TDbContext> agentService,
        Kernel kernel,
        ILogger<ODataQueryOrchestrator<TDbContext>> logger)
    {
        _agentService = agentService ?? throw new ArgumentNullException(nameof(agentService));
        _kernel = kernel ?? throw new ArgumentNullException(nameof(kernel));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Executes an agentic OData query with multi-turn reasoning and self-correction.
    /// </summary>
    /// <param name="naturalLanguageQuery">Natural language query string</param>
    /// <param name="dbContext">Database context containing the entities to query</param>
    /// <param name="includeCount">Whether to include total count (optional, defaults to false)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <param name="progress">Optional progress reporter for real-time streaming events</param>
    /// <returns>OrchestratedResponse with results, reasoning steps, and execution metrics</returns>
    public async Task<OrchestratedResponse> ExecuteQueryAsync(
        string naturalLanguageQuery,
        TDbContext dbContext,
        bool includeCount = false,
        CancellationToken cancellationToken = default,
        IProgress<StreamEvent>? progress = null)
    {
        // Covers the whole agent pipeline. The agent service's result has its TotalExecutionTimeMs
        // overwritten with this measurement.
        var stopwatch = Stopwatch.StartNew();

        _logger.LogInformation("Starting agentic query execution for: {Query}", naturalLanguageQuery);

        try
        {
            // Create unified request
            var request = new UnifiedQueryRequest<TDbContext>
            {
                Kernel = _kernel,
                NaturalLanguageQuery = naturalLanguageQuery,
                DbContext = dbContext,
                IncludeCount = includeCount,
                CancellationToken = cancellationToken
            };

            // Execute unified agent pipeline with progress streaming
            var response = await _agentService.ExecuteAsync(request, progress);

            stopwatch.Stop();
            response.TotalExecutionTimeMs = (int)stopwatch.ElapsedMilliseconds;

            _logger.LogInformation(
                "Agentic query completed in {ElapsedMs}ms. Success: {Success}, Results: {Count}, Iterations: {Iterations}",
                stopwatch.ElapsedMilliseconds, 
                response.IsSuccessful, 
                response.Results?.Count ?? 0,
                response.AgentIterationsUsed);

            return response;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex, "Error during agentic query execution");

            // Failures return a fresh response, so reasoning steps or partial results gathered
            // before the exception are not kept.
            return new OrchestratedResponse
            {
                NaturalLanguageQuery = naturalLanguageQuery,
                IsSuccessful = false,
                ErrorMessage = ex.Message,
                TotalExecutionTimeMs = (int)stopwatch.ElapsedMilliseconds,
                ExecutedAt = DateTime.UtcNow
            };
        }
    }
}

/// <summary>
/// Orchestrator for OData queries using the unified agent service (Non-Generic / Dynamic)
/// </summary>
public class ODataQueryOrchestrator
{
    /// <summary>
    /// Orchestrator for callers holding only a DbContext instance. It builds the generic request
    /// and calls the agent service through reflection.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly Kernel _kernel;
    private readonly ILogger<ODataQueryOrchestrator> _logger;

    /// <summary>
    /// Initializes a new instance with dependency injection
    /// </summary>
    /// <param name="serviceProvider">The service provider</param>
    /// <param name="kernel">The Semantic Kernel instance</param>
    /// <param name="logger">Logger instance</param>
    public ODataQueryOrchestrator(
        IServiceProvider serviceProvider,
        Kernel kernel,
        ILogger<ODataQueryOrchestrator> logger)
    {
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _kernel = kernel ?? throw new ArgumentNullException(nameof(kernel));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Executes an agentic OData query using the specified DbContext instance.
    /// </summary>
    /// <param name="naturalLanguageQuery">Natural language query string</param>
    /// <param name="dbContext">The DbContext instance</param>
    /// <param name="includeCount">Whether to include total count (optional, defaults to false)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <param name="progress">Optional progress reporter for real-time streaming events</param>
    /// <returns>OrchestratedResponse with results, reasoning steps, and execution metrics</returns>
    public async Task<OrchestratedResponse> ExecuteQueryAsync(
        string naturalLanguageQuery,
        DbContext dbContext,
        bool includeCount = false,
        CancellationToken cancellationToken = default,
        IProgress<StreamEvent>? progress = null)
    {
        var stopwatch = Stopwatch.StartNew();

        _logger.LogInformation("Starting agentic query execution for: {Query}", naturalLanguageQuery);

        try
        {
            // Create the Generic Service instance for the specific DbContext using our factory
            var factory = _serviceProvider.GetRequiredService<IUnifiedQueryAgentServiceFactory>();
            // A new agent service is created through the factory on every call rather than
            // resolved once.
            var agentService = factory.Create(_serviceProvider);

            var dbContextType = dbContext.GetType();
            // Request type and property lookups are cached per DbContext type so reflection
            // metadata is built once per type.
            var cached = _reflectionCache.GetOrAdd(dbContextType, CreateReflectionMetadata);

            // Invoke ExecuteAsync via reflection
            var serviceType = agentService.GetType();
            // Picks the first public ExecuteAsync with exactly two parameters. Any other
            // two-parameter overload with that name could be chosen instead, depending on
            // reflection order.
            var executeMethod = serviceType.GetMethods()
                .FirstOrDefault(m => m.Name == "ExecuteAsync" && m.GetParameters().Length == 2);

            if (executeMethod == null)
            {
                throw new InvalidOperationException($"ExecuteAsync(request, progress) method not found on agent service type {serviceType.Name}");
            }

            // Create request instance via reflection
            var requestObj = Activator.CreateInstance(cached.RequestType)
                ?? throw new InvalidOperationException($"Failed to create instance of {cached.RequestType.Name}");

            // Set properties on the request via cached accessors
            cached.KernelProperty.SetValue(requestObj, _kernel);
            // These names must match UnifiedQueryRequest's properties. A mismatch throws
            // InvalidOperationException when the metadata is first built, and the catch below
            // reports it as a failed response.
            cached.NaturalLanguageQueryProperty.SetValue(requestObj, naturalLanguageQuery);
            cached.DbContextProperty.SetValue(requestObj, dbContext);
            cached.IncludeCountProperty.SetValue(requestObj, includeCount);
            cached.CancellationTokenProperty.SetValue(requestObj, cancellationToken);

            // Execute the pipeline via reflection
            var taskObj = executeMethod.Invoke(agentService, [requestObj, progress]);
            if (taskObj == null) throw new InvalidOperationException("ExecuteAsync returned null");

            // The cast requires ExecuteAsync to return exactly Task<OrchestratedResponse>. A
            // ValueTask or other task type throws InvalidCastException here.
            var response = await (Task<OrchestratedResponse>)taskObj;

            stopwatch.Stop();
            response.TotalExecutionTimeMs = (int)stopwatch.ElapsedMilliseconds;

            _logger.LogInformation(
                "Agentic query completed in {ElapsedMs}ms. Success: {Success}, Results: {Count}, Iterations: {Iterations}",
                stopwatch.ElapsedMilliseconds,
                response.IsSuccessful,
                response.Results?.Count ?? 0,
                response.AgentIterationsUsed);

            return response;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex, "Error during agentic query execution");

            return new OrchestratedResponse
            {
                NaturalLanguageQuery = naturalLanguageQuery,
                IsSuccessful = false,
                ErrorMessage = ex.Message,
                TotalExecutionTimeMs = (int)stopwatch.ElapsedMilliseconds,
                ExecutedAt = DateTime.UtcNow
            };
        }
    }

    /// <summary>
    /// Static, so the metadata is shared by all instances and lives for the life of the process.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, ReflectionMetadata> _reflectionCache = new();

    private sealed class ReflectionMetadata
    {
        public required Type RequestType { get; init; }
        public required System.Reflection.PropertyInfo KernelProperty { get; init; }
        public required System.Reflection.PropertyInfo NaturalLanguageQueryProperty { get; init; }
        public required System.Reflection.PropertyInfo DbContextProperty { get; init; }
        public required System.Reflection.PropertyInfo IncludeCountProperty { get; init; }
        public required System.Reflection.PropertyInfo CancellationTokenProperty { get; init; }
    }

    private static ReflectionMetadata CreateReflectionMetadata(Type dbContextType)
    {
        // Closes UnifiedQueryRequest over the runtime DbContext type. This throws if the type does
        // not satisfy the generic constraint.
        var requestType = typeof(UnifiedQueryRequest<>).MakeGenericType(dbContextType);

        return new ReflectionMetadata
        {
            RequestType = requestType,
            KernelProperty = requestType.GetProperty("Kernel") ?? throw new InvalidOperationException($"Property 'Kernel' not found on {requestType.Name}"),
            NaturalLanguageQueryProperty = requestType.GetProperty("NaturalLanguageQuery") ?? throw new InvalidOperationException($"Property 'NaturalLanguageQuery' not found on {requestType.Name}"),
            DbContextProperty = requestType.GetProperty("DbContext") ?? throw new InvalidOperationException($"Property 'DbContext' not found on {requestType.Name}"),
            IncludeCountProperty = requestType.GetProperty("IncludeCount") ?? throw new InvalidOperationException($"Property 'IncludeCount' not found on {requestType.Name}"),
            CancellationTokenProperty = requestType.GetProperty("CancellationToken") ?? throw new InvalidOperationException($"Property 'CancellationToken' not found on {requestType.Name}"),
        };
    }
}
