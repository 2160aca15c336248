/*
 * Builds the list of navigation allowlist entries for TEntity. With adds entries shaped by a
 * nested builder, and AllowAll adds reflected navigation properties when Build runs. Deny filters
 * paths, and DenyAllExcept switches to a strict whitelist. Build checks the whitelist mode first,
 * then AllowAll, then plain explicit entries. Explicit entries keep their own depth over
 * discovered ones with the same name.
 */
using System.Linq.Expressions;
using System.Reflection;
using Talrenia.AI.ODataQuery.Models;
using Talrenia.AI.ODataQuery.Utilities;

namespace Talrenia.AI.ODataQuery.Builders;

public class NavigationRulesBuilder<TEntity>
{
    private readonly List<NavigationAllowlist> _navigations = new();
    private readonly HashSet<string> _deniedNavigations = new();
    private bool _allowAll;
    private int _allowAllMaxDepth = 1;
    private bool _denyAllExceptMode;

    public NavigationRulesBuilder<TEntity> With<TNav>(Expression<Func<TEntity, object?>> navigationExpression,
        Action<NavigationBuilder<TNav>> configure) where TNav : class
    {
        var path = ExpressionUtility.GetPropertyName(navigationExpression);
        var builder = new NavigationBuilder<TNav>(path);
        configure(builder);
        _navigations.Add(builder.Build());
        return this;
    }

    public NavigationRulesBuilder<TEntity> AllowAll(int maxDepth = 1)
    {
        _allowAll = true;
        _allowAllMaxDepth = maxDepth;
        return this;
    }

    public NavigationRulesBuilder<TEntity> Deny(params Expression<Func<TEntity, object?>>[] navigations)
    {
        foreach (var nav in navigations)
        {
            var name = ExpressionUtility.GetPropertyName(nav);
            _deniedNavigations.Add(name);
        }

        return this;
    }

    public NavigationRulesBuilder<TEntity> DenyAllExcept(params Expression<Func<TEntity, object?>>[] navigations)
    {
        _denyAllExceptMode = true;
        // Clearing drops earlier With entries; With calls made afterwards still append. Deny has
        // no effect once this mode is on.
        _navigations.Clear();

        foreach (var nav in navigations)
        {
            var name = ExpressionUtility.GetPropertyName(nav);
            var prop = typeof(TEntity).GetProperty(name);
            // A name that is not a public property of TEntity is skipped without error. Each kept
            // path gets depth 1.
            if (prop != null)
            {
                var targetType = GetNavigationTargetType(prop);
                _navigations.Add(new NavigationAllowlist
                {
                    Path = name,
                    TargetEntityType = targetType,
                    MaxDepth = 1
                });
            }
        }

        return this;
    }

    /// <summary>
    /// A collection counts when its element is a class other than string, so List&lt;Order&gt;
    /// passes and List&lt;int&gt; fails. A generic type that fails the collection test falls to the
    /// class check below, as does a non-generic type.
    /// </summary>
    private static bool IsNavigationProperty(PropertyInfo prop)
    {
        var type = prop.PropertyType;
        if (type.IsGenericType)
        {
            var genericDef = type.GetGenericTypeDefinition();
            // The last check catches other generic collections whose only type argument is the
            // element type; a type with more arguments, such as a dictionary, is not one of them.
            if (genericDef == typeof(ICollection<>) || genericDef == typeof(IEnumerable<>) ||
                genericDef == typeof(IList<>) || genericDef == typeof(List<>) || genericDef == typeof(HashSet<>) ||
                (type.GetGenericArguments().Length == 1 && typeof(ICollection<>).MakeGenericType(type.GetGenericArguments()).IsAssignableFrom(type)))
            {
                var elemType = type.GetGenericArguments()[0];
                return elemType.IsClass && elemType != typeof(string);
            }
        }

        return type.IsClass && type != typeof(string) && type != typeof(byte[]) && !type.IsPrimitive &&
               !type.IsArray;
    }

    /// <summary>
    /// For a generic type whose first argument is a class other than string, that argument is the
    /// target, so ICollection&lt;Order&gt; gives Order.
    /// </summary>
    private static Type GetNavigationTargetType(PropertyInfo prop)
    {
        var type = prop.PropertyType;
        if (type.IsGenericType)
        {
            var elemType = type.GetGenericArguments()[0];
            if (elemType.IsClass && elemType != typeof(string))
            {
                return elemType;
            }
        }

        // Unwraps nullable value types, so int? gives int. Any other type is returned as is.
        return Nullable.GetUnderlyingType(type) ?? type;
    }

    internal List<NavigationAllowlist> Build()
    {
        if (_denyAllExceptMode)
        {
            // ONLY whitelisted navigations (typed navigation capability)
            return _navigations.ToList();
        }

        if (_allowAll)
        {
            // Paths set through With are excluded from discovery, so their configured MaxDepth
            // stands.
            var explicitPaths = _navigations.Select(n => n.Path).ToHashSet();
            // Only public instance properties are scanned. Each discovered entry takes the
            // AllowAll depth, 1 by default.
            var autoDiscovered = typeof(TEntity).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(IsNavigationProperty)
                .Where(p => !explicitPaths.Contains(p.Name))
                .Where(p => !_deniedNavigations.Contains(p.Name))
                .Select(p => new NavigationAllowlist
                {
                    Path = p.Name,
                    TargetEntityType = GetNavigationTargetType(p),
                    MaxDepth = _allowAllMaxDepth
                })
                .ToList();

            // Deny also removes explicit With entries, not only discovered ones.
            var result = _navigations.Where(n => !_deniedNavigations.Contains(n.Path)).ToList();
            result.AddRange(autoDiscovered);
            return result;
        }

        return _navigations.Where(n => !_deniedNavigations.Contains(n.Path)).ToList();
    }
}
