namespace Talrenia.AI.ODataQuery.Services;

/// <summary>
///     Factory interface for instantiating the inner UnifiedQueryAgentService.
/// </summary>
public interface IUnifiedQueryAgentServiceFactory
{
    /// <summary>
    /// Returns object, so callers must cast the result themselves.
    /// </summary>
    object Create(IServiceProvider serviceProvider);
}
