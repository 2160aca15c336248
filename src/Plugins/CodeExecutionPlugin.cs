using System.ComponentModel;
using System.Security;
using System.Text.Json;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;
using Talrenia.AI.ODataQuery.Scripting;

namespace Talrenia.AI.ODataQuery.Plugins;

/// <summary>
/// SK Plugin that gives the LLM agency to filter/transform data using C# LINQ expressions.
/// This enables complex filtering that OData cannot express (like "Sprint piece" requiring nav property traversal).
/// </summary>
public class CodeExecutionPlugin
{
    /// <summary>
    /// The timeout message below states "30 seconds" as literal text, so it must change together
    /// with this value.
    /// </summary>
    private static readonly TimeSpan ExecutionTimeout = TimeSpan.FromSeconds(30);

    private readonly CSharpScriptingService _scriptingService;
    private readonly List<object> _results;
    private readonly string _entityName;
    private readonly string _schemaDescription;
    private readonly JsonSerializerOptions _jsonOptions;
    private readonly ILogger? _logger;
    private readonly string _instanceId;

    // Store the last execution's filtered results so we can access them after the agent completes
    private List<object>? _lastExecutionResults;

    // Store the last generated code for debugging
    private string? _lastGeneratedCode;

    /// <summary>
    /// Gets the results from the last code execution (if any).
    /// Used by the agent services to retrieve filtered results after SK agent completes.
    /// </summary>
    public List<object>? LastExecutionResults
    {
        get
        {
            // Every read of this property writes a debug log entry.
            _logger?.LogDebug(
                "[CodePlugin-{InstanceId}] LastExecutionResults accessed: {HasResults} ({Count} items)",
                _instanceId,
                _lastExecutionResults != null ? "HasResults" : "NULL",
                _lastExecutionResults?.Count ?? 0);
            return _lastExecutionResults;
        }
    }

    /// <summary>
    /// Gets the last generated C# code from the agent.
    /// </summary>
    public string? LastGeneratedCode => _lastGeneratedCode;

    /// <summary>
    /// Creates a new CodeExecutionPlugin.
    /// </summary>
    /// <param name="scriptingService">The Roslyn scripting service for code execution.</param>
    /// <param name="results">The results to filter/transform (already fetched from OData).</param>
    /// <param name="entityName">The entity type name being queried.</param>
    /// <param name="schemaDescription">Description of the entity schema for context.</param>
    /// <param name="logger">Optional logger for diagnostics.</param>
    public CodeExecutionPlugin(
        CSharpScriptingService scriptingService,
        List<object> results,
        string entityName,
        string schemaDescription,
        ILogger? logger = null)
    {
        _scriptingService = scriptingService ?? throw new ArgumentNullException(nameof(scriptingService));
        _results = results ?? throw new ArgumentNullException(nameof(results));
        _entityName = entityName ?? throw new ArgumentNullException(nameof(entityName));
        // A null schema is serialized as "" by GetExecutionContext.
        _schemaDescription = schemaDescription ?? string.Empty;
        _logger = logger;
        // Used only to tell instances apart in log lines.
        _instanceId = GetHashCode().ToString("X8"); // Unique ID for this instance
        _jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        _logger?.LogDebug(
            "[CodePlugin-{InstanceId}] Created with {Count} input results for entity {Entity}",
            _instanceId, _results.Count, _entityName);
    }

    /// <summary>
    /// Execute C# code to filter or transform the current data set.
    /// The code has access to 'data' (the current results).
    /// </summary>
    /// <param name="code">C# code that should assign to 'result' variable</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>JSON result of execution with row count or error message</returns>
    [KernelFunction]
    [Description(@"Execute C# code to filter, transform, or analyze the data.

IMPORTANT: Do NOT include 'using' statements - System, System.Linq, and System.Collections.Generic are already imported.

Your code has access to:
- 'data' variable: List<dynamic> containing all query results
- 'result' variable: Assign your filtered/transformed results here

Example: result = data.Where(x => x.Status == ""Active"" && x.Price > 100).ToList();")]
    public async Task<string> ExecuteCode(
        [Description("C# code that processes 'data' and assigns results to 'result' variable. Do NOT include 'using' statements.")]
        string code,
        CancellationToken cancellationToken = default)
    {
        // Only the first 200 characters of the code are logged.
        _logger?.LogDebug(
            "[CodePlugin-{InstanceId}] ExecuteCode called with: {Code}",
            _instanceId, code?.Substring(0, Math.Min(200, code?.Length ?? 0)));

        // Empty or whitespace code is rejected before compiling and reported as JSON, not thrown.
        if (string.IsNullOrWhiteSpace(code))
        {
            _logger?.LogWarning(
                "[CodePlugin-{InstanceId}] ExecuteCode failed: No code provided",
                _instanceId);
            return JsonSerializer.Serialize(new { success = false, error = "No code provided" }, _jsonOptions);
        }

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // Wrap user code to capture result
            var wrappedCode = $@"
                object result = null;
                {code}
                result";

            // The Microsoft.CSharp binder assembly is needed for dynamic member access such as
            // x.Status. These imports must match the lists given in the ExecuteCode description
            // and GetExecutionContext.
            var scriptOptions = ScriptOptions.Default
                .AddReferences(typeof(object).Assembly)
                .AddReferences(typeof(Enumerable).Assembly)
                .AddReferences(typeof(Microsoft.CSharp.RuntimeBinder.Binder).Assembly)
                .AddImports("System", "System.Linq", "System.Collections.Generic");

            // Every call starts again from the full input list, not from the previous call's
            // output, so two calls do not chain.
            var globals = new CodeExecutionGlobals
            {
                data = _results
            };

            _logger?.LogDebug(
                "[CodePlugin-{InstanceId}] Executing script with {Count} input records",
                _instanceId, _results.Count);

            // The script is checked for forbidden APIs before it runs; records are read by dynamic
            // member access, so dynamic operations are let through.
            var script = CSharpScript.Create<object>(wrappedCode, scriptOptions, typeof(CodeExecutionGlobals));
            // The analysis runs on the compilation before RunAsync, so a rejected script never
            // executes. The SecurityException is caught by the general handler and returned as an
            // error with its type name.
            var (isSecure, violations) = new ScriptSecurityAnalyzer(new ScriptSecurityOptions { AllowDynamicOperations = true })
                .AnalyzeScript((CSharpCompilation)script.GetCompilation());
            if (!isSecure)
            {
                throw new SecurityException($"Script is insecure and cannot be run: {string.Join(", ", violations)}");
            }

            // Execute with timeout; the script runs off this thread, so the wait ends at the
            // timeout even when the script never checks the token
            using var timeoutCts = new CancellationTokenSource(ExecutionTimeout);
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, cancellationToken);

            // ReturnValue is the trailing `result` expression of the wrapped script. Both the
            // timeout and the caller's token raise OperationCanceledException here, which lands in
            // the timeout handler below.
            var evalResult = (await Task.Run(() => script.RunAsync(globals, cancellationToken: linkedCts.Token), linkedCts.Token)
                .WaitAsync(linkedCts.Token)).ReturnValue;

            stopwatch.Stop();

            // Null means the code never assigned `result`, which starts as null, or assigned null
            // to it. In that case the previous call's stored results and code are kept.
            if (evalResult != null)
            {
                // The last successful call wins. Failed calls leave LastExecutionResults and
                // LastGeneratedCode as they were.
                _lastExecutionResults = ConvertToObjectList(evalResult);
                _lastGeneratedCode = code;

                _logger?.LogInformation(
                    "[CodePlugin-{InstanceId}] ExecuteCode SUCCESS: {ResultCount} results stored (input: {InputCount})",
                    _instanceId, _lastExecutionResults.Count, _results.Count);

                // Only three rows go into the reply. The full list stays in LastExecutionResults.
                var sampleResults = _lastExecutionResults.Take(3).ToList();
                // filterRatio is a percentage with one decimal: 12 of 80 rows gives 15.0. An empty
                // input gives 0 instead of dividing by zero.
                return JsonSerializer.Serialize(new
                {
                    success = true,
                    inputRows = _results.Count,
                    resultRows = _lastExecutionResults.Count,
                    filterRatio = _results.Count > 0 ? Math.Round((double)_lastExecutionResults.Count / _results.Count * 100, 1) : 0,
                    sampleResults = sampleResults,
                    executionMs = (int)stopwatch.ElapsedMilliseconds
                }, _jsonOptions);
            }

            _logger?.LogWarning(
                "[CodePlugin-{InstanceId}] ExecuteCode returned NULL result",
                _instanceId);

            return JsonSerializer.Serialize(new 
            { 
                success = false, 
                error = "Code executed but result was null. Make sure to assign a value to 'result'."
            }, _jsonOptions);
        }
        catch (CompilationErrorException ex)
        {
            // Only the first three diagnostics are returned. The hint is chosen by matching their
            // message text, so it depends on the compiler's wording.
            var errors = ex.Diagnostics.Select(d => d.GetMessage()).Take(3).ToList();
            _logger?.LogWarning(
                "[CodePlugin-{InstanceId}] ExecuteCode COMPILATION ERROR: {Errors}",
                _instanceId, string.Join("; ", errors));

            // Provide specific guidance for common issues
            var guidance = errors.Any(e => e.Contains("using clause must precede", StringComparison.OrdinalIgnoreCase) ||
                                           e.Contains("using directive", StringComparison.OrdinalIgnoreCase))
                ? "Do NOT include 'using' statements in your code. System, System.Linq, and System.Collections.Generic are already imported. Remove all 'using' lines and try again."
                : "Check syntax. Use 'x.FieldName' for properties. String comparisons need quotes.";

            return JsonSerializer.Serialize(new
            {
                success = false,
                error = "Compilation error",
                details = errors,
                hint = guidance
            }, _jsonOptions);
        }
        catch (OperationCanceledException)
        {
            // This is also reached when the caller cancels, yet the reply still reports a timeout.
            _logger?.LogWarning(
                "[CodePlugin-{InstanceId}] ExecuteCode TIMEOUT",
                _instanceId);

            return JsonSerializer.Serialize(new 
            { 
                success = false, 
                error = "Code execution timed out after 30 seconds" 
            }, _jsonOptions);
        }
        catch (Exception ex)
        {
            // Script runtime errors, such as a member missing on a dynamic record, end here. They
            // are returned as JSON rather than rethrown.
            _logger?.LogWarning(ex,
                "[CodePlugin-{InstanceId}] ExecuteCode RUNTIME ERROR: {Message}",
                _instanceId, ex.Message);

            return JsonSerializer.Serialize(new 
            { 
                success = false, 
                error = ex.Message,
                type = ex.GetType().Name
            }, _jsonOptions);
        }
    }

    /// <summary>
    /// Execute a simple filter expression. Shortcut for common filtering without writing full code.
    /// </summary>
    /// <param name="predicate">LINQ Where predicate (e.g., "x.Status == \"Active\"")</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>JSON result</returns>
    [KernelFunction]
    [Description("Execute a simple LINQ Where filter. Shortcut for common filtering without writing full code.")]
    public async Task<string> ExecuteFilter(
        [Description("LINQ Where predicate (e.g., 'x.Status == \"Active\" && x.Price > 100')")]
        string predicate,
        CancellationToken cancellationToken = default)
    {
        // The predicate becomes the lambda body with parameter x. It goes through the same
        // analysis and timeout as ExecuteCode.
        var code = $"result = data.Where(x => {predicate}).ToList();";
        return await ExecuteCode(code, cancellationToken);
    }

    /// <summary>
    /// Execute a sort operation on the data.
    /// </summary>
    /// <param name="field">Field name to sort by</param>
    /// <param name="direction">Sort direction: "asc" or "desc"</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>JSON result</returns>
    [KernelFunction]
    [Description("Sort the results by a field. Use for ordering before finalization.")]
    public async Task<string> ExecuteSort(
        [Description("Field to sort by (e.g., 'Price', 'Name')")]
        string field,
        [Description("Sort direction: 'asc' or 'desc'")]
        string direction = "asc",
        CancellationToken cancellationToken = default)
    {
        // Any direction other than "desc", compared case-insensitively, sorts ascending.
        var orderMethod = direction.ToLowerInvariant() == "desc" ? "OrderByDescending" : "OrderBy";
        // The field text is used as a member name on the dynamic record.
        var code = $"result = data.{orderMethod}(x => x.{field}).ToList();";
        return await ExecuteCode(code, cancellationToken);
    }

    /// <summary>
    /// Get information about the current execution context.
    /// </summary>
    /// <returns>JSON with context info</returns>
    [KernelFunction]
    [Description("Get information about the execution context including entity schema and available data.")]
    public string GetExecutionContext()
    {
        return JsonSerializer.Serialize(new
        {
            entity = _entityName,
            inputRows = _results.Count,
            schema = _schemaDescription,
            hasExecutionResults = _lastExecutionResults != null,
            executionResultCount = _lastExecutionResults?.Count ?? 0,
            availableVariables = new[] { "data - List<dynamic> containing all query results", "result - Variable to assign your filtered/transformed results" },
            availableNamespaces = new[] { "System", "System.Linq", "System.Collections.Generic" }
        }, _jsonOptions);
    }

    /// <summary>
    /// Converts the evaluation result to a list of objects.
    /// </summary>
    private static List<object> ConvertToObjectList(object results)
    {
        // Through covariance this matches sequences of reference types. A List<int> does not match
        // and falls to the next branch, where each item is boxed.
        if (results is IEnumerable<object> objects)
        {
            return objects.ToList();
        }
        // A string is enumerable but is kept whole: "abc" becomes ["abc"], not three characters.
        if (results is System.Collections.IEnumerable enumerable and not string)
        {
            return enumerable.Cast<object>().ToList();
        }
        // A scalar result such as a count becomes a one-item list: 42 becomes [42].
        return new List<object> { results };
    }
}
