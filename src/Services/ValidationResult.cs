/*
 * Pairs a validity flag and error list with a value of type T.
 */
namespace Talrenia.AI.ODataQuery.Services;

public class ValidationResult<T>
{
    public bool IsValid { get; set; }
    public T Value { get; set; }
    public List<string> Errors { get; set; } = new();
}
