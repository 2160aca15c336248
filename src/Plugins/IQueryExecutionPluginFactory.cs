using Microsoft.EntityFrameworkCore;

namespace Talrenia.AI.ODataQuery.Plugins;

/// <summary>
///     Factory interface for constructing the Query Execution/Run plugin instance.
/// </summary>
public interface IQueryExecutionPluginFactory
{
    /// <summary>
    /// Given the context the plugin queries against.
    /// </summary>
    object Create(IServiceProvider serviceProvider, DbContext dbContext);
}
