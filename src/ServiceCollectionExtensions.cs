using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Talrenia.AI.ODataQuery.Builders;
using Talrenia.AI.ODataQuery.Models;
using Talrenia.AI.ODataQuery.Plugins;
using Talrenia.AI.ODataQuery.Scripting;
using Talrenia.AI.ODataQuery.Services;

namespace Talrenia.AI.ODataQuery;

/// <summary>
/// Registers the query services for one DbContext type.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Builds the allowlist, loads the business rules from its path and registers every service.
    /// The caller registers its DbContext, its Semantic Kernel Kernel and AzureOpenAIOptions.
    /// </summary>
    public static IServiceCollection AddODataQuery<TDbContext>(
        this IServiceCollection services,
        Action<QueryAllowlistBuilder> configure)
        where TDbContext : DbContext
    {
        var builder = new QueryAllowlistBuilder();
        configure(builder);
        var allowlist = builder.Build();

        services.AddLogging();
        services.AddSingleton(Options.Create(allowlist));
        services.AddSingleton(sp =>
        {
            var rules = new BusinessRulesService(sp.GetRequiredService<ILogger<BusinessRulesService>>());
            rules.LoadFromDirectory(allowlist.BusinessRulesPath ?? string.Empty);
            return rules;
        });

        // Caches and stateless services live once; what works on a DbContext lives per scope.
        services.AddSingleton<EntitySchemaBuilderService>();
        services.AddSingleton<EntityResolverService>();
        services.AddSingleton<ODataModelBuilderService>();
        services.AddSingleton<ODataExecutionService>();
        services.AddSingleton<DslCompilerService>();
        services.AddSingleton<ODataQueryValidationService>();
        services.AddSingleton<QueryVariationService>();
        services.AddSingleton<ResultPaginationService>();
        services.AddSingleton<CSharpScriptingService>();
        services.AddSingleton<CSharpCodeExecutor>();
        services.AddSingleton<AnalysisAgentService>();
        services.AddSingleton<AzureOpenAITranslationService>();
        services.AddSingleton<IUnifiedQueryAgentServiceFactory, UnifiedQueryAgentServiceFactory<TDbContext>>();
        services.AddSingleton<IQueryExecutionPluginFactory, QueryExecutionPluginFactory<TDbContext>>();
        services.AddSingleton<IEntityDiscoveryPluginFactory, EntityDiscoveryPluginFactory<TDbContext>>();
        services.AddScoped<UnifiedQueryAgentService<TDbContext>>();
        services.AddScoped<ODataQueryOrchestrator<TDbContext>>();
        services.AddScoped<ODataQueryOrchestrator>();

        return services;
    }
}
