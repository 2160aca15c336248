/*
 * Lists five finalization sources, from Original through Summary.
 */
namespace Talrenia.AI.ODataQuery.Plugins;

public enum FinalizationSource
{
    Original,
    CodeExecution,
    IndexSelection,
    TopN,
    Summary
}
