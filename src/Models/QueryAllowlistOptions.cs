namespace Talrenia.AI.ODataQuery.Models;

/// <summary>
/// The entities, fields and links the assistant may query, with the query limits. Built by
/// QueryAllowlistBuilder.
/// </summary>
public class QueryAllowlistOptions
{
    public Dictionary<string, EntityAllowlist> AllowedEntities { get; set; } = new();

    public Dictionary<Type, EntityAllowlist> AllowedEntitiesByType { get; set; } = new();

    public int MaxTop { get; set; } = 1000;
    public int MaxExpandDepth { get; set; } = 2;
    public int MaxPredicates { get; set; } = 20;

    public string? BusinessRulesPath { get; set; }
}

/// <summary>
/// Allow list of one entity, named after its CLR type.
/// </summary>
public class EntityAllowlist
{
    public string EntityName { get; set; } = string.Empty;
    public List<string> AllowedFields { get; set; } = new();
    public List<NavigationAllowlist> AllowedNavigations { get; set; } = new();
    public List<string> Synonyms { get; set; } = new();
}

/// <summary>
/// One navigation the assistant may expand or use in a lambda.
/// </summary>
public class NavigationAllowlist
{
    public string Path { get; set; } = string.Empty;
    public Type TargetEntityType { get; set; } = typeof(object);
    public int MaxDepth { get; set; }
}
