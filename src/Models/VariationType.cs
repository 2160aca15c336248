/*
 * Lists five variation kinds, from sorting through scope.
 */
namespace Talrenia.AI.ODataQuery.Models;

public enum VariationType
{
    AlternateSorting,
    AlternateGrouping,
    AlternateTimeRange,
    AlternateFields,
    AlternateScope
}
