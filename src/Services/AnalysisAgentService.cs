using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using Talrenia.AI.ODataQuery.Plugins;
using Talrenia.AI.ODataQuery.Scripting;

namespace Talrenia.AI.ODataQuery.Services;

/// <summary>
/// Service that orchestrates the analysis agent loop.
/// The agent uses tools to explore data, test filters, and produce final results.
/// </summary>
public class AnalysisAgentService
{
    private readonly CSharpScriptingService _scriptingService;
    private readonly ILogger<AnalysisAgentService> _logger;
    /// <summary>
    /// Upper bound on model round trips for one request; each iteration is one chat completion
    /// call, which may itself run several tool calls.
    /// </summary>
    private const int MaxIterations = 15;
    
    /// <summary>
    /// The embedded resource name for the system prompt.
    /// </summary>
    private const string SystemPromptResourceName = "Talrenia.AI.ODataQuery.Prompts.analysis-agent-system.txt";

    public AnalysisAgentService(
        CSharpScriptingService scriptingService,
        ILogger<AnalysisAgentService> logger)
    {
        // Dependencies are checked at construction so a missing registration fails before any
        // agent run starts.
        _scriptingService = scriptingService ?? throw new ArgumentNullException(nameof(scriptingService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Executes the analysis agent to filter/transform results based on user intent.
    /// </summary>
    public async Task<AnalysisAgentResult> ExecuteAsync(AnalysisAgentRequest request)
    {
        var stopwatch = Stopwatch.StartNew();
        var result = new AnalysisAgentResult();

        try
        {
            _logger.LogInformation(
                "Starting analysis agent for query: {Query}, Records: {Count}",
                request.UserQuery, request.Results.Count);

            // Get services from kernel
            var chatService = request.Kernel.GetRequiredService<IChatCompletionService>();
            
            // Create plugins with data context
            var dataExplorationPlugin = new DataExplorationPlugin(
                request.Results, 
                request.EntityType, 
                request.EntityName);
            
            var filterPreviewPlugin = new FilterPreviewPlugin(
                request.Results, 
                request.EntityType);
            
            var codePlugin = new CodeExecutionPlugin(
                _scriptingService,
                request.Results.ToList(),
                request.EntityName,
                request.SchemaDescription);
            
            // Delegates are passed instead of lists so finalization reads the code plugin's latest
            // execution results at the moment it is called, not at construction.
            var finalizePlugin = new FinalizeResultsPlugin(
                () => request.Results,
                () => codePlugin.LastExecutionResults);

            // Track finalization result
            List<object>? finalizedResults = null;
            string? finalizationExplanation = null;
            FinalizationSource? finalizationSource = null;

            // The handler writes into locals captured by this closure; the loop reads
            // finalizedResults after each model response to detect that a Finalize tool ran.
            finalizePlugin.OnFinalized += (sender, args) =>
            {
                finalizedResults = args.Results;
                finalizationExplanation = args.Explanation;
                finalizationSource = args.Source;
            };

            // Create analysis kernel with agent plugins
            var agentKernel = request.Kernel.Clone();
            agentKernel.Plugins.AddFromObject(dataExplorationPlugin, "DataExploration");
            agentKernel.Plugins.AddFromObject(filterPreviewPlugin, "FilterPreview");
            agentKernel.Plugins.AddFromObject(codePlugin, "CodeExecution");
            agentKernel.Plugins.AddFromObject(finalizePlugin, "Finalize");

            // Configure for function calling
            var settings = new OpenAIPromptExecutionSettings
            {
                FunctionChoiceBehavior = FunctionChoiceBehavior.Auto()
            };

            // Build initial messages
            var history = new ChatHistory();
            history.AddSystemMessage(GetSystemPrompt());
            history.AddUserMessage(BuildUserPrompt(request));

            // Track tool calls for debugging
            var iteration = 0;
            var toolCalls = new List<ToolCallRecord>();

            // Agent loop
            while (iteration < MaxIterations)
            {
                iteration++;
                _logger.LogDebug("Agent iteration {Iteration}", iteration);

                // Get response from AI
                var response = await chatService.GetChatMessageContentAsync(
                    history, 
                    settings, 
                    agentKernel, 
                    request.CancellationToken);

                // The response is appended before any exit so the history stays complete if the
                // loop continues.
                history.Add(response);

                // Check if we've been finalized (via plugin callback)
                if (finalizedResults != null)
                {
                    _logger.LogInformation(
                        "Agent finalized after {Iterations} iterations. Source: {Source}, Results: {Count}",
                        iteration, finalizationSource, finalizedResults.Count);

                    result.IsSuccessful = true;
                    result.Results = finalizedResults;
                    result.ResultCount = finalizedResults.Count;
                    result.Explanation = finalizationExplanation ?? "Analysis complete";
                    result.FinalizationSource = finalizationSource?.ToString() ?? "Unknown";
                    result.IterationsUsed = iteration;
                    result.ToolCalls = toolCalls;
                    break;
                }

                // Check for tool calls in response
                var toolCallsInResponse = response.Items
                    .OfType<FunctionCallContent>()
                    .ToList();

                // Log tool calls
                foreach (var tc in toolCallsInResponse)
                {
                    toolCalls.Add(new ToolCallRecord
                    {
                        Iteration = iteration,
                        PluginName = tc.PluginName ?? "Unknown",
                        FunctionName = tc.FunctionName,
                        Arguments = tc.Arguments == null ? null : System.Text.Json.JsonSerializer.Serialize(tc.Arguments)
                    });
                }

                // If no tool calls and no finalization, the agent is confused or done without finalizing
                if (!toolCallsInResponse.Any() && response.Content != null)
                {
                    _logger.LogWarning(
                        "Agent stopped without calling finalize. Last response: {Response}",
                        response.Content?.Substring(0, Math.Min(200, response.Content?.Length ?? 0)));

                    // Return original results if agent didn't finalize
                    result.IsSuccessful = true;
                    result.Results = request.Results;
                    result.ResultCount = request.Results.Count;
                    result.Explanation = "Agent completed without explicit finalization. Returning original results.";
                    result.IterationsUsed = iteration;
                    result.ToolCalls = toolCalls;
                    result.Warnings.Add("Agent did not call a finalization function");
                    break;
                }
            }

            // Check if we hit max iterations without finalizing, unless the last reply already
            // ended the loop without finalization
            if (iteration >= MaxIterations && finalizedResults == null && !result.IsSuccessful)
            {
                _logger.LogWarning("Agent hit maximum iterations ({Max})", MaxIterations);
                
                // Return last execution results or original
                result.IsSuccessful = true;
                // Whatever the agent last computed by script is returned even though it was never
                // finalized.
                result.Results = codePlugin.LastExecutionResults ?? request.Results;
                result.ResultCount = result.Results.Count;
                result.Explanation = "Analysis stopped due to iteration limit. Returning last available results.";
                result.IterationsUsed = MaxIterations;
                result.ToolCalls = toolCalls;
                result.Warnings.Add($"Maximum iterations ({MaxIterations}) reached");
            }

            stopwatch.Stop();
            result.ExecutionTimeMs = (int)stopwatch.ElapsedMilliseconds;

            _logger.LogInformation(
                "Analysis agent completed. Success: {Success}, Results: {Count}, Time: {Time}ms",
                result.IsSuccessful, result.ResultCount, result.ExecutionTimeMs);

            return result;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex, "Error in analysis agent");

            result.IsSuccessful = false;
            result.ErrorMessage = ex.Message;
            result.ExecutionTimeMs = (int)stopwatch.ElapsedMilliseconds;
            return result;
        }
    }

    /// <summary>
    /// Gets the system prompt for the agent, loaded from embedded resource file.
    /// </summary>
    private string GetSystemPrompt()
    {
        // The resource name must match the assembly default namespace plus the Prompts folder
        // path; if it does not match, the stream is null and the built-in prompt is used.
        var assembly = Assembly.GetExecutingAssembly();
        using var stream = assembly.GetManifestResourceStream(SystemPromptResourceName);
        
        if (stream != null)
        {
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        // Fallback to embedded prompt if resource not found
        return GetDefaultSystemPrompt();
    }

    /// <summary>
    /// Fallback system prompt if resource file is not available.
    /// </summary>
    private static string GetDefaultSystemPrompt()
    {
        // Tool names listed here must match the plugin function names the model can call, or the
        // model will ask for tools that do not exist.
        return @"You are a data analysis assistant. Your job is to analyze query results and filter/transform them according to the user's requirements.

## Available Tools

### Data Exploration
- **GetTotalCount**: Get total record count
- **PeekResults**: Sample N records to understand data structure
- **GetSchema**: Get field names and types
- **GetStatistics**: Get min/max/avg for numeric fields
- **GetDistinctValues**: See unique values for categorical fields
- **GetSummary**: Comprehensive overview of the data
- **SearchRecords**: Find records containing specific text

### Filter Testing
- **PreviewFilter**: Test a filter expression to see match count
- **CompareFilters**: Compare multiple filter expressions

### Code Execution
- **ExecuteCode**: Run C# code to filter/transform data
- **ExecuteFilter**: Shortcut for simple WHERE filters
- **ExecuteSort**: Sort results by field
- **GetExecutionContext**: See available variables and schema

### Finalization (REQUIRED - call one when done)
- **FinalizeWithCodeResults**: Return results from code execution
- **FinalizeWithOriginalResults**: Return all original results
- **FinalizeWithTop**: Return top N records
- **FinalizeWithSummary**: Return a summary instead of records

## Workflow

1. **Explore First**: Use GetSummary or PeekResults to understand the data
2. **Test Filters**: Use PreviewFilter to test expressions before committing
3. **Execute Analysis**: Use ExecuteCode or ExecuteFilter to process data
4. **Finalize**: ALWAYS call a Finalize function when done

## Important Rules

- ALWAYS call a Finalize function to complete the analysis
- Use GetStatistics for numeric analysis before complex code
- Use PreviewFilter to validate filter logic before ExecuteCode
- Keep code simple - prefer ExecuteFilter over complex ExecuteCode
- If the data already matches requirements, use FinalizeWithOriginalResults";
    }

    /// <summary>
    /// Builds the user prompt with context about the request.
    /// </summary>
    private static string BuildUserPrompt(AnalysisAgentRequest request)
    {
        var prompt = $@"## Analysis Request

**User Query:** {request.UserQuery}

**Entity:** {request.EntityName}
**Total Records:** {request.Results.Count}
";

        // Optional sections are added only when present, so a missing description, hint or field
        // list leaves no empty heading in the prompt.
        if (!string.IsNullOrEmpty(request.AnalysisDescription))
        {
            prompt += $"\n**Analysis Required:** {request.AnalysisDescription}\n";
        }

        if (!string.IsNullOrEmpty(request.ComputationHint))
        {
            prompt += $"\n**Computation Hint:** {request.ComputationHint}\n";
        }

        // The == true comparison treats a null list the same as an empty one.
        if (request.RequiredFields?.Any() == true)
        {
            prompt += $"\n**Key Fields:** {string.Join(", ", request.RequiredFields)}\n";
        }

        prompt += @"
Please analyze the data and return the appropriate results. Start by exploring the data, then apply any necessary filtering or transformation, and finally call a Finalize function.";

        return prompt;
    }
}

/// <summary>
/// Request for analysis agent execution.
/// </summary>
public class AnalysisAgentRequest
{
    /// <summary>
    /// The user's original query.
    /// </summary>
    public string UserQuery { get; set; } = string.Empty;
    
    /// <summary>
    /// The task-specific analysis description (e.g., "Find records with phone numbers starting with 601").
    /// This provides specific context for what needs to be done with the pre-fetched results.
    /// </summary>
    public string? AnalysisDescription { get; set; }
    
    /// <summary>
    /// Optional hint about what computation is needed.
    /// </summary>
    public string? ComputationHint { get; set; }
    
    /// <summary>
    /// The pre-fetched results to analyze.
    /// </summary>
    public List<object> Results { get; set; } = new();
    
    /// <summary>
    /// The entity type.
    /// </summary>
    public required Type EntityType { get; set; }
    
    /// <summary>
    /// The entity name.
    /// </summary>
    public string EntityName { get; set; } = string.Empty;
    
    /// <summary>
    /// Schema description for the AI.
    /// </summary>
    public string SchemaDescription { get; set; } = string.Empty;

    /// <summary>
    /// Required fields for the analysis.
    /// </summary>
    public List<string>? RequiredFields { get; set; }

    /// <summary>
    /// The kernel to use.
    /// </summary>
    public required Kernel Kernel { get; set; }

    /// <summary>
    /// Cancellation token.
    /// </summary>
    public CancellationToken CancellationToken { get; set; }
}

/// <summary>
/// Result from analysis agent execution.
/// </summary>
public class AnalysisAgentResult
{
    /// <summary>
    /// Whether the analysis was successful.
    /// </summary>
    public bool IsSuccessful { get; set; }
    
    /// <summary>
    /// The final results after analysis.
    /// </summary>
    public List<object> Results { get; set; } = new();
    
    /// <summary>
    /// Number of results returned.
    /// </summary>
    public int ResultCount { get; set; }
    
    /// <summary>
    /// Explanation of what was done.
    /// </summary>
    public string Explanation { get; set; } = string.Empty;
    
    /// <summary>
    /// How results were determined (CodeExecution, OriginalResults, Filtered, Summary).
    /// </summary>
    public string FinalizationSource { get; set; } = string.Empty;
    
    /// <summary>
    /// Number of iterations used.
    /// </summary>
    public int IterationsUsed { get; set; }
    
    /// <summary>
    /// Execution time in milliseconds.
    /// </summary>
    public int ExecutionTimeMs { get; set; }
    
    /// <summary>
    /// Tool calls made during analysis.
    /// </summary>
    public List<ToolCallRecord> ToolCalls { get; set; } = new();
    
    /// <summary>
    /// Error message if failed.
    /// </summary>
    public string? ErrorMessage { get; set; }
    
    /// <summary>
    /// Any warnings generated.
    /// </summary>
    public List<string> Warnings { get; set; } = new();
}

/// <summary>
/// Record of a tool call (for logging/debugging).
/// </summary>
public class ToolCallRecord
{
    public int Iteration { get; set; }
    public string PluginName { get; set; } = string.Empty;
    public string FunctionName { get; set; } = string.Empty;
    public string? Arguments { get; set; }
}
