/*
 * Holds one navigation allowlist entry for a property path and target TNav. Its depth defaults to
 * 2 until MaxDepth replaces it, and Build returns this same instance.
 */
using Talrenia.AI.ODataQuery.Models;

namespace Talrenia.AI.ODataQuery.Builders;

public class NavigationBuilder<TNav> where TNav : class
{
    private readonly NavigationAllowlist _allowlist;

    internal NavigationBuilder(string path)
    {
        _allowlist = new NavigationAllowlist
        {
            Path = path,
            TargetEntityType = typeof(TNav),
            MaxDepth = 2
        };
    }

    public NavigationBuilder<TNav> MaxDepth(int maxDepth)
    {
        _allowlist.MaxDepth = maxDepth;
        return this;
    }

    internal NavigationAllowlist Build() => _allowlist;
}
