using Talrenia.AI.ODataQuery.Models;

namespace Talrenia.AI.ODataQuery.Plugins;

/// <summary>
///     Factory interface for constructing the Entity Discovery plugin instance.
/// </summary>
public interface IEntityDiscoveryPluginFactory
{
    /// <summary>
    /// Returns object, so callers must cast to the concrete plugin type.
    /// </summary>
    object Create(Dictionary<string, EntitySchema> schemas, IServiceProvider serviceProvider);
}
