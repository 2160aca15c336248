using Talrenia.AI.ODataQuery.Models;

namespace Talrenia.AI.ODataQuery.Builders;

/// <summary>
/// Rules for one record type: its fields, its links and the other names users call it by. The
/// allow list is named after the CLR type.
/// </summary>
public class EntityBuilder<TEntity>
{
    private readonly FieldRuleBuilder<TEntity> _fields = new();
    private readonly NavigationRulesBuilder<TEntity> _navigations = new();
    private readonly List<string> _synonyms = new();

    public EntityBuilder<TEntity> Fields(Action<FieldRuleBuilder<TEntity>> configure)
    {
        configure(_fields);
        return this;
    }

    public EntityBuilder<TEntity> Navigations(Action<NavigationRulesBuilder<TEntity>> configure)
    {
        configure(_navigations);
        return this;
    }

    public EntityBuilder<TEntity> Synonyms(params string[] synonyms)
    {
        _synonyms.AddRange(synonyms);
        return this;
    }

    internal EntityAllowlist Build() => new()
    {
        EntityName = typeof(TEntity).Name,
        AllowedFields = _fields.Build(),
        AllowedNavigations = _navigations.Build(),
        Synonyms = _synonyms.ToList()
    };
}
