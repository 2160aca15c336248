/*
 * Turns a natural-language question into AI-written C# that is compiled and run against data that
 * is already loaded. ExecuteAsync wraps the request data in a ScriptGlobals object. It builds a
 * system prompt from the entity name, type cast, schema and optional data context, and hands both
 * to a retry loop. Each attempt asks the kernel's chat service for code, strips markdown fences,
 * compiles the code through CSharpScriptingService and runs it against that same globals object.
 * An error or a missing AnalysisResult feeds the reply and a correction prompt back into the chat
 * history. Success or failure comes back as a CodeExecutionResult rather than an exception.
 */
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.Extensions.Logging;
using Microsoft.CodeAnalysis.Scripting;

namespace Talrenia.AI.ODataQuery.Scripting;

/// <summary>
/// Request parameters for code execution
/// </summary>
public class CodeExecutionRequest
{
	/// <summary>
	/// Also sent as the user message that opens the chat history, and written to the log.
	/// </summary>
	public required string UserQuery { get; set; }
	public required Kernel Kernel { get; set; }
	/// <summary>
	/// Exposed to scripts as TransactionData and counted with GetDataCount for RecordCount, so an
	/// object that is not enumerable counts as 1.
	/// </summary>
	public required object Data { get; set; }
	public required string EntityTypeName { get; set; }
	public required string DataTypeCast { get; set; }
	public required string SchemaDescription { get; set; }
	public string? DataContext { get; set; }
	/// <summary>
	/// Total number of generation attempts, not extra retries: with 3 the model is asked at most
	/// three times, and zero or less means no attempt is made.
	/// </summary>
	public int MaxRetries { get; set; } = 3;
	public CancellationToken CancellationToken { get; set; }
	/// <summary>
	/// Called with a stage title and a message, once before generation and once after a completed
	/// run; it is not called when an exception ends ExecuteAsync.
	/// </summary>
	public Func<string, string, Task>? OnProgress { get; set; }
	/// <summary>
	/// Receives each attempt's parsed code before it is compiled, including attempts that later
	/// fail.
	/// </summary>
	public Func<string, Task>? OnCodeGenerated { get; set; }
}

/// <summary>
/// Result of code execution
/// </summary>
public class CodeExecutionResult
{
	public bool IsSuccessful { get; set; }
	/// <summary>
	/// Set only on success, to the AnalysisResult object the script wrote.
	/// </summary>
	public object? Results { get; set; }
	public int ResultCount { get; set; }
	public string? GeneratedCode { get; set; }
	public string? ErrorMessage { get; set; }
	public int RetryAttempts { get; set; }
	/// <summary>
	/// Measured across prompt building, every model call and every script run, then truncated to
	/// int.
	/// </summary>
	public int ExecutionTimeMs { get; set; }
	/// <summary>
	/// Filled only when the retry loop returns, with compiler warnings from every attempt; a script
	/// found in the compile cache adds none.
	/// </summary>
	public List<string> Warnings { get; set; } = new();
}

/// <summary>
/// Executes AI-generated C# code for data analysis
/// </summary>
public class CSharpCodeExecutor
{
	private readonly CSharpScriptingService _scriptingService;
	private readonly ILogger<CSharpCodeExecutor> _logger;

	public CSharpCodeExecutor(
		CSharpScriptingService scriptingService,
		ILogger<CSharpCodeExecutor> logger)
	{
		// Both dependencies are required, so a null throws at construction rather than on the
		// first query.
		_scriptingService = scriptingService ?? throw new ArgumentNullException(nameof(scriptingService));
		_logger = logger ?? throw new ArgumentNullException(nameof(logger));
	}

	/// <summary>
	/// Processes a natural language query using AI-generated C# code
	/// </summary>
	public async Task<CodeExecutionResult> ExecuteAsync(CodeExecutionRequest request)
	{
		var stopwatch = System.Diagnostics.Stopwatch.StartNew();
		var result = new CodeExecutionResult();

		try
		{
			_logger.LogInformation("Starting C# code execution for query: {Query}", request.UserQuery);

			// Build script globals
			var scriptGlobals = new ScriptGlobals(null)
			{
				TransactionData = request.Data,
				EntityTypeName = request.EntityTypeName,
				RecordCount = GetDataCount(request.Data)
			};

			if (request.OnProgress != null)
			{
				await request.OnProgress("Generating Code", "AI is writing C# analysis code...");
			}

			// Generate and execute with retry loop
			var (generatedCode, warnings) = await GenerateAndExecuteWithRetryAsync(
				request.Kernel,
				BuildSystemPrompt(new CodeAgentOptions
				{
					EntityTypeName = request.EntityTypeName,
					DataTypeCast = request.DataTypeCast,
					SchemaDescription = request.SchemaDescription,
					DataContext = request.DataContext
				}),
				request,
				scriptGlobals);

			// These are filled even when no attempt wrote a result, so a caller can still inspect
			// the last code produced.
			result.GeneratedCode = generatedCode;
			result.Warnings = warnings;

			// Check if results were written
			if (scriptGlobals.AnalysisResult == null)
			{
				// Reached when the retry loop returned without AnalysisResult set, for example
				// after every run completed without assigning it.
				result.IsSuccessful = false;
				result.ErrorMessage = "Script executed but did not write to AnalysisResult";
				_logger.LogWarning("Script did not write results to AnalysisResult");
			}
			else
			{
				result.IsSuccessful = true;
				result.Results = scriptGlobals.AnalysisResult;
				// ResultCount follows GetDataCount, so a single result that is not enumerable
				// counts as 1.
				result.ResultCount = GetDataCount(scriptGlobals.AnalysisResult);

				_logger.LogInformation("C# code execution successful. Found {Count} results", result.ResultCount);
			}

			if (request.OnProgress != null)
			{
				await request.OnProgress("Analysis Complete", $"Found {result.ResultCount} results");
			}
		}
		catch (Exception ex)
		{
			// Catches every failure, including a SecurityException rethrown by the retry loop, the
			// InvalidOperationException thrown once retries are used up, and a missing chat
			// service, and reports only its message.
			_logger.LogError(ex, "C# code execution failed");
			result.IsSuccessful = false;
			result.ErrorMessage = ex.Message;
		}

		stopwatch.Stop();
		result.ExecutionTimeMs = (int)stopwatch.ElapsedMilliseconds;

		return result;
	}

	/// <summary>
	/// Generates code and executes with retry loop on failure
	/// </summary>
	private async Task<(string Code, List<string> Warnings)> GenerateAndExecuteWithRetryAsync(
		Kernel kernel,
		string systemPrompt,
		CodeExecutionRequest request,
		ScriptGlobals scriptGlobals)
	{
		// Throws if the kernel has no IChatCompletionService; ExecuteAsync turns that into an
		// ErrorMessage.
		var chatCompletionService = kernel.GetRequiredService<IChatCompletionService>();
		// One history serves all attempts: the system prompt, then the user query, then after each
		// failed attempt the model's raw reply and a correction message, so the next attempt sees
		// its earlier code and the error.
		var chatHistory = new ChatHistory();
		chatHistory.AddSystemMessage(systemPrompt);
		chatHistory.AddUserMessage(request.UserQuery);

		string? lastCode = null;
		var allWarnings = new List<string>();
		int attempt = 0;

		while (attempt < request.MaxRetries)
		{
			attempt++;
			_logger.LogInformation("Code generation attempt {Attempt}/{MaxRetries}", attempt, request.MaxRetries);

			// Generate code
			var response = await chatCompletionService.GetChatMessageContentAsync(
				chatHistory,
				cancellationToken: request.CancellationToken);

			// A null reply becomes an empty string, which ParseMarkdownCodeBlock returns
			// unchanged.
			var rawResponse = response.Content ?? "";
			_logger.LogDebug("Raw AI response:\n{Response}", rawResponse);

			// The fenced patterns are tried in the order csharp, cs, c#, then a bare fence, and
			// the first match wins; a reply without fences is used whole, trimmed.
			lastCode = CSharpCodeAgent.ParseMarkdownCodeBlock(rawResponse);
			_logger.LogDebug("Parsed code:\n{Code}", lastCode);

			if (request.OnCodeGenerated != null)
			{
				await request.OnCodeGenerated(lastCode);
			}

			// The same scriptGlobals instance is reused across attempts, so an AnalysisResult from
			// a failed run is cleared first.
			scriptGlobals.AnalysisResult = null;
			try
			{
				// Compile and execute
				var scriptHash = CSharpScriptingService.ComputeHash(lastCode);
				// The hash of the code keys the compile cache, so code identical to an earlier
				// attempt or request skips compilation; size-limit, security and compile failures
				// throw here and are not cached.
				var (compiledScript, warnings) = await _scriptingService.GetOrCompileScriptAsync<ScriptGlobals>(lastCode, scriptHash);
				allWarnings.AddRange(warnings);

				if (warnings.Count > 0)
				{
					_logger.LogWarning("Compilation warnings: {Warnings}", string.Join(", ", warnings));
				}

				// Execute the script
				await _scriptingService.ExecuteAsync<ScriptGlobals>(
					compiledScript,
					scriptGlobals,
					request.CancellationToken);

				// Check if AnalysisResult was set
				if (scriptGlobals.AnalysisResult != null)
				{
					_logger.LogInformation("Code executed successfully on attempt {Attempt}", attempt);
					// The returned warnings cover all attempts, not only this one.
					return (lastCode, allWarnings);
				}

				// Script ran but didn't write results
				var noResultsError = CSharpCodeAgent.BuildRetryPrompt(
					"Script executed successfully but did not write to AnalysisResult. " +
					"You MUST assign your results to the AnalysisResult variable.",
					request.EntityTypeName);

				// The raw reply, fences included, is added as the assistant turn. On the last
				// attempt these messages are added but never sent; the loop then ends and
				// ExecuteAsync reports the missing result.
				chatHistory.AddAssistantMessage(rawResponse);
				chatHistory.AddUserMessage(noResultsError);
			}
			catch (System.Security.SecurityException ex)
			{
				// Security violation - never retry
				_logger.LogError(ex, "Security violation in generated code");
				// Rethrown past the retry handling below, so the model gets no second try;
				// ExecuteAsync still catches it and reports its message.
				throw;
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "Code execution failed on attempt {Attempt}", attempt);

				// With MaxRetries 3, failures on attempts 1 and 2 each add a retry prompt. A
				// failure on attempt 3 throws "Code execution failed after 3 attempts: ..." with
				// the original exception as the inner exception.
				if (attempt < request.MaxRetries)
				{
					var retryPrompt = CSharpCodeAgent.BuildRetryPrompt(ex.Message, request.EntityTypeName);
					chatHistory.AddAssistantMessage(rawResponse);
					chatHistory.AddUserMessage(retryPrompt);
				}
				else
				{
					// Retry limit exceeded
					throw new InvalidOperationException(
						$"Code execution failed after {request.MaxRetries} attempts: {ex.Message}", ex);
				}
			}
		}

		// Reached only when the loop ran out of attempts without an error ending it and without
		// AnalysisResult being set; lastCode is null only if no attempt ran.
		return (lastCode ?? "", allWarnings);
	}

	/// <summary>
	/// Builds the system prompt for the C# code generation agent
	/// </summary>
	private static string BuildSystemPrompt(CodeAgentOptions options)
	{
		// Left empty when DataContext is null or empty, so the prompt then has no Data Context
		// heading at all.
		var dataContextSection = string.IsNullOrEmpty(options.DataContext) ? "" : @"

## Data Context
" + options.DataContext + @"

**CRITICAL:** The data context above shows you information about the actual data.
- Use the exact field names and values shown
- Reference descriptions to understand what each field means
- DO NOT guess at values - use only what you see above
";

		// In this interpolated verbatim string, doubled braces come out as single literal braces
		// and doubled quotes as single quotes. The template therefore shows new AnalysisResultItem
		// { ... } and $"Reason: {x.SomeField}" to the model, and DataTypeCast is inserted at each
		// place the cast is mentioned.
		return $@"You are a data analysis expert. Analyze {options.EntityTypeName} data by writing C# LINQ code.

## CRITICAL: Data is Already Loaded

The data you need is ALREADY AVAILABLE in the TransactionData variable:
- **TransactionData** - {options.DataTypeCast} containing all records loaded via OData
- You do NOT need to load data or make HTTP calls
- Just write LINQ queries against the in-memory list

## Output Requirements

You MUST write results to the AnalysisResult variable.

Use AnalysisResultItem for structured output:
- EntityId: Primary identifier of the entity
- DisplayName: Human-readable name
- Category: Classification/grouping
- Value: Primary numeric value
- SecondaryValue: Comparison value (optional)
- Summary: Human-readable explanation
- Metadata: Additional key-value data (optional)

## Schema
{options.SchemaDescription}
{dataContextSection}

## Code Structure Template

```csharp
// Data is already in TransactionData (cast to correct type)
var data = ({options.DataTypeCast})TransactionData;

// Apply your analysis logic using LINQ
var results = data
    .Where(x => /* your filter condition */)
    .Select(x => new AnalysisResultItem
    {{
        EntityId = x.Id,
        DisplayName = x.Name,
        Category = ""Category"",
        Value = x.SomeNumericField,
        Summary = $""Reason: {{x.SomeField}}""
    }})
    .ToList();

// Write to output variable (REQUIRED)
AnalysisResult = results;
```

## Available Types

Available namespaces: System, System.Linq, System.Collections.Generic, Talrenia.AI.ODataQuery.Scripting

Available from Talrenia.AI.ODataQuery.Scripting:
- AnalysisResultItem: Structured result item with EntityId, DisplayName, Category, Value, SecondaryValue, Summary, Metadata
- ScriptGlobals: Provides GetDataAs<T>(), SetResult(), and helper date properties

Helper date properties:
- Today, StartOfMonth, StartOfYear
- ThirtyDaysAgo, SixtyDaysAgo, NinetyDaysAgo
- ThreeMonthsAgo, SixMonthsAgo, OneYearAgo

## Error Handling Rules (CRITICAL)

When you encounter errors:

✅ DO:
- Carefully read the error message to understand the root cause
- Fix the SPECIFIC issue (wrong variable name, missing null check, incorrect type cast)
- Add defensive null checks where appropriate (e.g., x.Field ?? defaultValue)
- Use proper LINQ patterns (.Where() before .Select())

❌ DON'T:
- Wrap everything in try-catch blocks that hide errors
- Return empty results when an error occurs
- Catch exceptions and silently fail
- Give up on the analysis - work harder to fix the actual issue

## Critical C# Syntax Rules

✅ CORRECT:
- Use TransactionData directly (already loaded)
- Cast to {options.DataTypeCast} first
- End all statements with semicolons
- Use $""{{value}}"" for string interpolation (escape braces)
- Write to AnalysisResult (DO NOT return values)
- Handle nulls: x.Field ?? defaultValue, string.IsNullOrEmpty()

❌ WRONG - These cause errors:
- Loading data via HTTP or OData (data is already loaded)
- Missing semicolons at end of statements
- Unescaped {{ }} in string interpolation
- Returning a value (write to AnalysisResult instead)
- Using undefined types or missing namespaces

## What NOT to Generate

- ❌ Do NOT include using statements (namespaces already imported)
- ❌ Do NOT define classes or methods (write executable code only)
- ❌ Do NOT return values - write to AnalysisResult
- ❌ Do NOT load data - it's already loaded
- ❌ Do NOT wrap in try-catch that hides errors

## Key Rules Summary

1. Data is pre-loaded in TransactionData
2. Cast TransactionData to {options.DataTypeCast}
3. Write results to AnalysisResult
4. Handle nulls properly
5. Use .Where() before .Select() for performance
6. End ALL statements with semicolons

Begin analysis now.";
	}

	/// <summary>
	/// Uses ICollection.Count when available and otherwise enumerates everything; null gives 0 and
	/// any other object gives 1. A string is enumerable but not an ICollection, so "abc" counts 3.
	/// </summary>
	private static int GetDataCount(object? data)
	{
		if (data == null) return 0;
		if (data is System.Collections.ICollection collection) return collection.Count;
		if (data is System.Collections.IEnumerable enumerable) return enumerable.Cast<object>().Count();
		return 1;
	}
}
