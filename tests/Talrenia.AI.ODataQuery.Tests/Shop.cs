using AzureOpenAI;
using Example;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.SemanticKernel;
using Talrenia.AI.ODataQuery;
using Talrenia.AI.ODataQuery.Builders;
using Talrenia.AI.ODataQuery.Models;

namespace Talrenia.AI.ODataQuery.Tests;

/// <summary>
/// The example's shop on a fresh SQLite file, registered through AddODataQuery, with the Azure
/// OpenAI stand-in as the model.
/// </summary>
public sealed class Shop : IDisposable
{
    private readonly string _databasePath = Path.Combine(Path.GetTempPath(), $"shop-{Guid.NewGuid():N}.db");
    private readonly IServiceScope _scope;

    /// <summary>
    /// An allowlist argument replaces the default allowlist entirely, so businessRulesPath then has
    /// no effect. toolDiscovery is fixed at this point, so a different mode needs a new Shop.
    /// </summary>
    public Shop(string? businessRulesPath = null, Action<QueryAllowlistBuilder>? allowlist = null, bool toolDiscovery = true)
    {
        var services = new ServiceCollection();
        services.AddDbContext<ShopContext>(options => ShopContext.Configure(options, _databasePath));
        services.Configure<AzureOpenAIOptions>(options =>
        {
            options.Endpoint = Model.Endpoint;
            options.ApiKey = "test-key";
            options.DeploymentName = "test";
            options.UseToolBasedSchemaDiscovery = toolDiscovery;
        });
        services.AddKernel().AddAzureOpenAIChatCompletion("test", Model.Endpoint, "test-key");
        services.AddODataQuery<ShopContext>(allowlist ?? (builder => Allowlist(builder, businessRulesPath)));
        Provider = services.BuildServiceProvider();
        // Scoped services such as ShopContext resolve once within this scope, so Db returns the
        // same context for the whole life of the Shop.
        _scope = Provider.CreateScope();
        Db.Seed();
    }

    public ChatCompletionsStandIn Model { get; } = new();
    public ServiceProvider Provider { get; }
    public IServiceProvider Services => _scope.ServiceProvider;
    public ShopContext Db => Services.GetRequiredService<ShopContext>();
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public static QueryAllowlistBuilder Allowlist(QueryAllowlistBuilder builder, string? businessRulesPath = null)
    {
        // The limits allow at most 500 rows, an expand depth of 2 and four predicates. Customer
        // allows every field except Secret and the Orders collection, which is reached only as a
        // navigation one level deep. Order admits four named fields and the Lines navigation, and
        // OrderLine admits only Product and Quantity.
        builder
            .SetLimits(maxTop: 500, maxExpandDepth: 2, maxPredicates: 4)
            .Entity<Customer>(entity => entity
                .Fields(fields => fields.AllowAll().Deny(c => c.Secret, c => c.Orders))
                .Navigations(navigations => navigations.With<Order>(c => c.Orders, nav => nav.MaxDepth(1)))
                .Synonyms("client"))
            .Entity<Order>(entity => entity
                .Fields(fields => fields.DenyAllExcept(o => o.Id, o => o.CustomerId, o => o.Total, o => o.OrderDate))
                .Navigations(navigations => navigations.With<OrderLine>(o => o.Lines, nav => { })))
            .Entity<OrderLine>(entity => entity.Fields(fields => fields.Allow(l => l.Product, l => l.Quantity)));
        if (businessRulesPath != null) builder.SetBusinessRulesPath(businessRulesPath);
        return builder;
    }

    public void Dispose()
    {
        // The scope is disposed before the provider, and the pools are cleared before the file is
        // deleted.
        _scope.Dispose();
        Provider.Dispose();
        Model.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(_databasePath);
    }
}
