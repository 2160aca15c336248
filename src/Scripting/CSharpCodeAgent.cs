using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;

namespace Talrenia.AI.ODataQuery.Scripting;

/// <summary>
/// Provides result container for script globals
/// </summary>
public class CodeExecutionGlobals
{
    public List<dynamic> data { get; set; } = new();
}

/// <summary>
/// Configuration options for generating AI system prompts
/// </summary>
public class CodeAgentOptions
{
    /// <summary>
    /// The name of the entity type being analyzed (e.g., "ProposalTransaction", "Product")
    /// </summary>
    public required string EntityTypeName { get; set; }

    /// <summary>
    /// The C# type cast needed to access the data (e.g., "List&lt;ProposalTransaction&gt;", "List&lt;Product&gt;")
    /// </summary>
    public required string DataTypeCast { get; set; }

    /// <summary>
    /// Description of the available schema fields and types
    /// </summary>
    public required string SchemaDescription { get; set; }

    /// <summary>
    /// Optional data context computed from actual entities (sample data, code examples)
    /// </summary>
    public string? DataContext { get; set; }

    /// <summary>
    /// Optional custom instructions for what types of results to provide
    /// </summary>
    public string? CustomResultTypeDescription { get; set; }

    /// <summary>
    /// Optional custom code examples to include in the prompt
    /// </summary>
    public string? CustomExampleCode { get; set; }

    /// <summary>
    /// Optional list of additional namespaces the AI should be aware of
    /// </summary>
    public List<string> AdditionalImports { get; set; } = new();
}

/// <summary>
/// Helpers for C# code generation agents
/// </summary>
public static class CSharpCodeAgent
{
	/// <summary>
	/// Parses markdown code blocks from AI response
	/// </summary>
	public static string ParseMarkdownCodeBlock(string code)
	{
		// Null, empty or whitespace input is returned as is, without trimming.
		if (string.IsNullOrWhiteSpace(code)) return code;

		// Order matters: language-tagged fences are tried before the bare fence, and the first
		// match wins, so only the first code block is used.
		var patterns = new[]
		{
			@"```csharp\s*\n(.*?)\n```",
			@"```cs\s*\n(.*?)\n```",
			@"```c#\s*\n(.*?)\n```",
			@"```\s*\n(.*?)\n```"
		};

		foreach (var pattern in patterns)
		{
			var match = System.Text.RegularExpressions.Regex.Match(code, pattern, System.Text.RegularExpressions.RegexOptions.Singleline);
			if (match.Success)
				return match.Groups[1].Value.Trim();
		}

		// No fenced block found: the whole response is treated as code.
		return code.Trim();
	}

	/// <summary>
	/// Builds a retry prompt with execution error context
	/// </summary>
	public static string BuildRetryPrompt(string error, string entityTypeName)
	{
		return $@"The previous C# code failed with this error:

{error}

Please analyze this error carefully and fix the SPECIFIC issue.

IMPORTANT:
- DO NOT wrap the code in try-catch that returns empty results
- DO NOT give up on the analysis - fix the actual problem
- DO add proper null checks where needed (e.g., x.Field ?? defaultValue)
- DO verify you're using the correct field names and types

Common fixes:
- NullReferenceException: Add null checks (x.Field ?? defaultValue)
- InvalidCastException: Cast TransactionData to the correct type first
- Compilation error: Check for missing semicolons, unescaped braces in strings
- Missing field: Verify the field name matches the schema

Remember:
- Data is in TransactionData (already loaded)
- Write results to AnalysisResult
- End all statements with semicolons
- Use proper null handling with ?? operator";
	}
}
