/*
 * Turns lambda field selectors into names and resolves them into one field list when Build is
 * called. Build picks one of three modes: DenyAllExcept wins over everything, then AllowAll, then
 * the explicit allow list. Hash sets drop repeated names. Call order matters, since DenyAllExcept
 * clears earlier Allow entries while later Allow calls still extend its whitelist.
 */
using System.Linq.Expressions;
using System.Reflection;
using Talrenia.AI.ODataQuery.Utilities;

namespace Talrenia.AI.ODataQuery.Builders;

public class FieldRuleBuilder<TEntity>
{
    private readonly HashSet<string> _allowedFields = new();
    private readonly HashSet<string> _deniedFields = new();
    private bool _allowAll;
    private bool _denyAllExceptMode;

    public FieldRuleBuilder<TEntity> Allow(params Expression<Func<TEntity, object?>>[] fields)
    {
        foreach (var field in fields)
        {
            var name = ExpressionUtility.GetPropertyName(field);
            _allowedFields.Add(name);
        }

        return this;
    }

    public FieldRuleBuilder<TEntity> Deny(params Expression<Func<TEntity, object?>>[] fields)
    {
        foreach (var field in fields)
        {
            var name = ExpressionUtility.GetPropertyName(field);
            _deniedFields.Add(name);
        }

        return this;
    }

    public FieldRuleBuilder<TEntity> AllowAll()
    {
        _allowAll = true;
        return this;
    }

    public FieldRuleBuilder<TEntity> DenyAllExcept(params Expression<Func<TEntity, object?>>[] fields)
    {
        _denyAllExceptMode = true;
        // Clearing discards names from earlier Allow calls, so the whitelist holds only these
        // fields plus any Allow calls made afterwards.
        _allowedFields.Clear();
        foreach (var field in fields)
        {
            var name = ExpressionUtility.GetPropertyName(field);
            _allowedFields.Add(name);
        }

        return this;
    }

    internal List<string> Build()
    {
        // Deny entries are ignored here, even when they name a whitelisted field.
        if (_denyAllExceptMode)
        {
            // allowedFields as stored are the whitelist; no additional properties from type enumeration
            return _allowedFields.ToList();
        }

        // Allow entries play no part in this mode. For example, properties Id, Name and Secret
        // with Deny(Secret) yield Id and Name.
        if (_allowAll)
        {
            // Start with all public properties, remove denied.
            var allProps = typeof(TEntity).GetProperties()
                .Select(p => p.Name)
                .ToHashSet();
            allProps.ExceptWith(_deniedFields);
            return allProps.ToList();
        }

        // explicit allow list minus denied
        return _allowedFields.Except(_deniedFields).ToList();
    }
}
