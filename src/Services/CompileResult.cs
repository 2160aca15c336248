/*
 * Holds a compile outcome for JSON serialization: a validity flag, error messages and the
 * resulting OData query.
 */
using System.Text.Json.Serialization;

namespace Talrenia.AI.ODataQuery.Services;

public class CompileResult
{
	[JsonPropertyName("isValid")]
	public bool IsValid { get; set; }

	[JsonPropertyName("errors")]
	public List<string> Errors { get; set; } = new List<string>();

	[JsonPropertyName("oDataQuery")]
	public string ODataQuery { get; set; } = string.Empty;
}
