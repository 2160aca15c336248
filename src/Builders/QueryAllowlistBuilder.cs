/*
 * Collects limits, a business rules path and per-entity allowlists into one options object that
 * Build returns. Entity runs the caller's configuration on a fresh EntityBuilder. It then stores
 * the result under both its EntityName and its CLR type. Registering the same name or type again
 * overwrites the earlier entry.
 */
using Talrenia.AI.ODataQuery.Models;

namespace Talrenia.AI.ODataQuery.Builders;

public class QueryAllowlistBuilder
{
    private readonly QueryAllowlistOptions _options = new();

    public QueryAllowlistBuilder SetLimits(int maxTop, int maxExpandDepth, int maxPredicates)
    {
        _options.MaxTop = maxTop;
        _options.MaxExpandDepth = maxExpandDepth;
        _options.MaxPredicates = maxPredicates;
        return this;
    }

    public QueryAllowlistBuilder SetBusinessRulesPath(string path)
    {
        _options.BusinessRulesPath = path;
        return this;
    }

    public QueryAllowlistBuilder Entity<TEntity>(Action<EntityBuilder<TEntity>> configure)
    {
        var builder = new EntityBuilder<TEntity>();
        configure(builder);
        var allowlist = builder.Build();
        _options.AllowedEntities[allowlist.EntityName] = allowlist;
        _options.AllowedEntitiesByType[typeof(TEntity)] = allowlist;
        return this;
    }

    internal QueryAllowlistOptions Build() => _options;
}
