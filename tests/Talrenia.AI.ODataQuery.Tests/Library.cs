using System.Text.Json;
using Example;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Talrenia.AI.ODataQuery.Builders;
using Talrenia.AI.ODataQuery.Models;

namespace Talrenia.AI.ODataQuery.Tests;

/// <summary>
/// The library registered through AddODataQuery without a database, for the jobs that need none.
/// </summary>
public static class Library
{
    public static ServiceProvider Provider(Action<QueryAllowlistBuilder>? allowlist = null) =>
        new ServiceCollection()
            .AddODataQuery<ShopContext>(allowlist ?? (builder => Shop.Allowlist(builder)))
            .BuildServiceProvider();

    public static T Get<T>(Action<QueryAllowlistBuilder>? allowlist = null) where T : notnull =>
        Provider(allowlist).GetRequiredService<T>();

    public static QueryAllowlistOptions Options(Action<QueryAllowlistBuilder> allowlist) =>
        Get<IOptions<QueryAllowlistOptions>>(allowlist).Value;

    /// <summary>
    /// A DSL read from JSON, as the model's reply is, so values arrive as JsonElement.
    /// </summary>
    public static ReadQueryDsl Dsl(string json) => JsonSerializer.Deserialize<ReadQueryDsl>(json)!;
}
