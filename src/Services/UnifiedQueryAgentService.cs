namespace Talrenia.AI.ODataQuery.Services;

using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using Talrenia.AI.ODataQuery.Models;
using Talrenia.AI.ODataQuery.Plugins;
using Talrenia.AI.ODataQuery.Scripting;

/// <summary>
/// Service that uses LLM function calling to orchestrate query execution
/// in a unified conversational manner. The LLM decides which tools to call
/// and when, handling iterative exploration and complexity escalation.
/// </summary>
/// <typeparam name="TDbContext">The EF Core DbContext type for schema discovery</typeparam>
public class UnifiedQueryAgentService<TDbContext>
  where TDbContext : Microsoft.EntityFrameworkCore.DbContext
{
  private readonly IServiceProvider _serviceProvider;
  private readonly EntitySchemaBuilderService _schemaBuilder;
  private readonly CSharpScriptingService _scriptingService;
  private readonly BusinessRulesService _businessRulesService;
  private readonly QueryAllowlistOptions _allowlistOptions;
  private readonly ILogger<UnifiedQueryAgentService<TDbContext>> _logger;

  /// <summary>
  /// Maximum number of LLM round-trips before forcing a response
  /// </summary>
  private const int MaxIterations = 25;

  /// <summary>
  /// Path to the system prompt resource
  /// </summary>
  private const string SystemPromptResourceName = "Talrenia.AI.ODataQuery.Prompts.unified-query-agent-system.txt";

  public UnifiedQueryAgentService(
    IServiceProvider serviceProvider,
    EntitySchemaBuilderService schemaBuilder,
    CSharpScriptingService scriptingService,
    BusinessRulesService businessRulesService,
    IOptions<QueryAllowlistOptions> allowlistOptions,
    ILogger<UnifiedQueryAgentService<TDbContext>> logger)
  {
    this._serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
    this._schemaBuilder = schemaBuilder ?? throw new ArgumentNullException(nameof(schemaBuilder));
    this._scriptingService = scriptingService ?? throw new ArgumentNullException(nameof(scriptingService));
    this._businessRulesService = businessRulesService ?? throw new ArgumentNullException(nameof(businessRulesService));
    this._allowlistOptions = allowlistOptions?.Value ?? throw new ArgumentNullException(nameof(allowlistOptions));
    this._logger = logger ?? throw new ArgumentNullException(nameof(logger));
  }

  /// <summary>
  /// Executes a natural language query using LLM orchestration with tool calling
  /// </summary>
  /// <param name="request">The query request</param>
  /// <returns>The orchestrated response with results</returns>
  public Task<OrchestratedResponse> ExecuteAsync(UnifiedQueryRequest<TDbContext> request)
  {
    return this.ExecuteAsync(request, null);
  }

  /// <summary>
  /// Executes a natural language query using LLM orchestration with tool calling,
  /// streaming progress events for real-time feedback.
  /// </summary>
  /// <param name="request">The query request</param>
  /// <param name="progress">Optional progress reporter for streaming events</param>
  /// <returns>The orchestrated response with results</returns>
  public async Task<OrchestratedResponse> ExecuteAsync(
    UnifiedQueryRequest<TDbContext> request,
    IProgress<StreamEvent>? progress)
  {
    var stopwatch = Stopwatch.StartNew();
    // Created before the try so the catch block can return it with the query text and start time
    // already set.
    var response = new OrchestratedResponse
    {
      NaturalLanguageQuery = request.NaturalLanguageQuery,
      ExecutedAt = DateTime.UtcNow
    };

    try
    {
      this._logger.LogInformation("Starting unified query agent for: {Query}", request.NaturalLanguageQuery);
      progress?.Report(StreamEventFactory.Status("Starting query processing...", 0, "initialization"));

      // Build entity schemas for context
      var schemas = this._schemaBuilder.BuildSchemas(this._allowlistOptions, request.DbContext);
      progress?.Report(StreamEventFactory.Status($"Discovered {schemas.Count} queryable entities", step: "discovery"));

      // Get chat completion service from kernel
      var chatService = request.Kernel.GetRequiredService<IChatCompletionService>();

      // Create schema discovery plugin
      var schemaPlugin = new EntityDiscoveryPlugin<TDbContext>(schemas, this._serviceProvider);

      // Create query execution plugin
      var queryPlugin = new QueryExecutionPlugin<TDbContext>(this._serviceProvider, request.DbContext);

      // Track finalized results (if agent calls finalize directly)
      List<object>? finalizedResults = null;
      string? finalizationExplanation = null;
      FinalizationSource? finalizationSource = null;

      // Track tool calls for debugging
      var toolCalls = new List<ToolCallRecord>();

      // Track timing for separate query and code execution measurement
      long queryExecutionTimeMs = 0;
      long codeExecutionTimeMs = 0;

      // Track if exploration/finalization plugins have been added
      bool explorationPluginsAdded = false;
      List<object>? exploredResults = null;
      DataExplorationPlugin? explorationPlugin = null;
      CodeExecutionPlugin? codeExecutionPlugin = null;
      FinalizeResultsPlugin? finalizePlugin = null;

      // Create a new kernel with plugins for the agent
      var agentKernel = request.Kernel.Clone();
      // The plugins go onto a clone, so the caller's kernel keeps its own plugin set and can be
      // reused across requests.
      agentKernel.Plugins.AddFromObject(schemaPlugin, "EntityDiscovery");
      agentKernel.Plugins.AddFromObject(queryPlugin, "QueryExecution");

      // Add BusinessRulesPlugin if rules are loaded
      if (this._businessRulesService.IsLoaded && this._businessRulesService.DocumentCount > 0)
      {
        // Uses the same loaded-and-non-empty test as GetSystemPrompt, so the rules tool and the
        // rule summaries in the prompt appear together.
        var businessRulesPlugin = new BusinessRulesPlugin(this._businessRulesService);
        agentKernel.Plugins.AddFromObject(businessRulesPlugin, "BusinessRules");
        this._logger.LogDebug("Added BusinessRulesPlugin with {Count} documents", this._businessRulesService.DocumentCount);
      }

      // Configure execution settings with auto function choice
      var executionSettings = new OpenAIPromptExecutionSettings
      {
        FunctionChoiceBehavior = FunctionChoiceBehavior.Auto(autoInvoke: false)
      };

      // Build the chat history with system prompt
      var history = new ChatHistory();
      history.AddSystemMessage(this.GetSystemPrompt());
      history.AddUserMessage(BuildUserPrompt(request));

      // Agent loop - continue until the agent finalizes, responds with text, or max iterations
      int iteration = 0;

      // Each pass is one streamed model turn, followed by running every tool call it issued, in
      // order.
      while (iteration < MaxIterations)
      {
        // Cancellation is checked once per turn here. Inside a turn it is left to the streaming
        // and tool calls that receive the token.
        request.CancellationToken.ThrowIfCancellationRequested();
        iteration++;

        this._logger.LogDebug("Agent iteration {Iteration}", iteration);

        // Dynamically add exploration plugins after query execution, and build them again over a
        // later query's results
        if (queryPlugin.LastQueryResults != null && queryPlugin.LastQueryResults != exploredResults)
        {
          // A new query result set replaces all three result-bound plugins. The old instances are
          // removed first so the new ones can be registered under the same names, and the model
          // never sees tools bound to an earlier result list. The trigger compares list
          // references, so a rebuild happens whenever QueryExecution exposes a different list
          // object.
          foreach (var staleName in new[] { "DataExploration", "CodeExecution", "Finalize" })
          {
            if (agentKernel.Plugins.TryGetPlugin(staleName, out var stalePlugin))
            {
              agentKernel.Plugins.Remove(stalePlugin);
            }
          }
          // Remembers which list the current exploration plugins are bound to.
          exploredResults = queryPlugin.LastQueryResults;

          this._logger.LogDebug(
            "Query executed with {Count} results. Adding exploration plugins.",
            queryPlugin.LastQueryResults.Count);

          // Create exploration plugins
          explorationPlugin = new DataExplorationPlugin(
            queryPlugin.LastQueryResults,
            queryPlugin.LastEntityType!,
            queryPlugin.LastEntityName);

          // GetService returns null when no logger is registered, so the plugin may receive a null
          // logger.
          var codeLogger = this._serviceProvider.GetService<ILogger<CodeExecutionPlugin>>();
          codeExecutionPlugin = new CodeExecutionPlugin(
            this._scriptingService,
            queryPlugin.LastQueryResults,
            queryPlugin.LastEntityName,
            GetSchemaDescription(schemas, queryPlugin.LastEntityName),
            codeLogger);

          // Both lambdas are read at call time. The first returns whatever query results are
          // current. The second reads the captured codeExecutionPlugin variable, which is
          // reassigned on each rebuild, so it points at the newest code plugin rather than the one
          // that existed when this finalize plugin was created.
          finalizePlugin = new FinalizeResultsPlugin(
            () => queryPlugin.LastQueryResults,
            () => codeExecutionPlugin.LastExecutionResults);

          // Subscribe to finalization events
          finalizePlugin.OnFinalized += (sender, args) =>
          {
            // Only the first finalization is kept. Any later Finalize call in the same or a later
            // turn is ignored, so the returned results are those of the earliest finalize.
            if (finalizedResults == null)
            {
              finalizedResults = args.Results;
              finalizationExplanation = args.Explanation;
              finalizationSource = args.Source;
            }
          };

          // Add plugins to the agent kernel
          agentKernel.Plugins.AddFromObject(explorationPlugin, "DataExploration");
          agentKernel.Plugins.AddFromObject(codeExecutionPlugin, "CodeExecution");
          agentKernel.Plugins.AddFromObject(finalizePlugin, "Finalize");

          explorationPluginsAdded = true;
          progress?.Report(StreamEventFactory.Status($"Query executed - {queryPlugin.LastQueryResults.Count} results from {queryPlugin.LastEntityName}", iteration, "query_complete"));
        }

        // Stream LLM response for real-time text output
        var contentBuilder = new StringBuilder();
        // Tool calls arrive split across streamed chunks. The builder reassembles names and
        // argument fragments into whole calls once streaming ends.
        var functionCallBuilder = new FunctionCallContentBuilder();
        AuthorRole? streamedRole = null;

        await foreach (var streamingContent in chatService.GetStreamingChatMessageContentsAsync(
          history,
          executionSettings,
          agentKernel,
          request.CancellationToken))
        {
          // The role is taken from the first chunk that carries one, because later chunks may omit
          // it. Assistant is the fallback when none did.
          streamedRole ??= streamingContent.Role;

          if (!string.IsNullOrEmpty(streamingContent.Content))
          {
            contentBuilder.Append(streamingContent.Content);
            progress?.Report(StreamEventFactory.TextDelta(streamingContent.Content));
          }

          // Track function calls as they're streamed
          functionCallBuilder.Append(streamingContent);
        }

        // Build the complete message
        var aiResponse = new ChatMessageContent(
          streamedRole ?? AuthorRole.Assistant,
          contentBuilder.ToString());

        // Add function calls to the message
        foreach (var functionCall in functionCallBuilder.Build())
        {
          // The calls must be part of the assistant message placed in history. Each tool result
          // added below refers to its call and has to follow the message that issued it.
          aiResponse.Items.Add(functionCall);
        }

        // Add AI response to history
        history.Add(aiResponse);

        // Check if there were tool calls
        var functionCalls = aiResponse.Items.OfType<FunctionCallContent>().ToList();

        foreach (var call in functionCalls)
        {
          string pluginName = call.PluginName ?? "Unknown";
          string functionName = call.FunctionName;

          // Record tool call
          toolCalls.Add(new ToolCallRecord
          {
            Iteration = iteration,
            PluginName = pluginName,
            FunctionName = functionName,
            Arguments = call.Arguments == null ? null : JsonSerializer.Serialize(call.Arguments)
          });

          this._logger.LogDebug(
            "Tool call [{Iteration}]: {Plugin}.{Function}",
            iteration, pluginName, functionName);

          // Report tool call to progress
          var toolArgs = call.Arguments?.ToDictionary(kv => kv.Key, kv => kv.Value);
          progress?.Report(StreamEventFactory.ToolCall(pluginName, functionName, toolArgs));

          // Track timing for query vs code execution
          long startTime = Stopwatch.GetTimestamp();

          try
          {
            // Tools are invoked here rather than by the connector (autoInvoke is false), so each
            // call can be timed, reported and turned into an error result. A null plugin name
            // becomes "Unknown", and none of the plugins added in this method is registered under
            // that name.
            var result = await agentKernel.InvokeAsync(
              pluginName,
              functionName,
              call.Arguments ?? new KernelArguments(),
              request.CancellationToken);

            var resultContent = new FunctionResultContent(call, result);

            // Calculate elapsed time and add to appropriate bucket
            double elapsedMs = Stopwatch.GetElapsedTime(startTime).TotalMilliseconds;

            // Only execute_odata_query counts as query time, and anything in CodeExecution counts
            // as code time. Other tools, including validate_odata_filter, fall into the remainder
            // reported as TranslationTimeMs. Each call's time is truncated to whole milliseconds
            // before summing.
            this._logger.LogDebug(
              "Tool result [{Iteration}]: {Plugin}.{Function} completed in {ElapsedMs}ms",
              iteration, pluginName, functionName, elapsedMs);

          // Categorize timing by plugin
          if (pluginName == "QueryExecution" && functionName == "execute_odata_query")
          {
            // OData query execution time
            queryExecutionTimeMs += (long)elapsedMs;
          }
          else if (pluginName == "CodeExecution")
          {
            // Code execution (filters, sorts, custom code)
            codeExecutionTimeMs += (long)elapsedMs;
          }

            // Report successful tool result
            var resultSummary = result?.ToString();
            // Keeps the progress summary short: a 250-character result is sent as its first 100
            // characters plus "...", 103 in all. The full result still goes into history.
            if (resultSummary?.Length > 100)
            {
              resultSummary = resultSummary[..100] + "...";
            }
            progress?.Report(StreamEventFactory.ToolResult(pluginName, functionName, true, resultSummary, (int)elapsedMs));

            history.Add(new ChatMessageContent(
              AuthorRole.Tool,
              new ChatMessageContentItemCollection { resultContent }));
          }
          catch (Exception ex)
          {
            this._logger.LogWarning(ex, "Tool error [{Iteration}]: {Plugin}.{Function}", iteration, pluginName, functionName);

            // A failing tool does not end the run. Its message goes back to the model as the tool
            // result, so the next turn can correct the call. The elapsed time of a failed call is
            // not added to either timing bucket.
            var errorContent = new FunctionResultContent(
              call,
              $"Error: {ex.Message}");

            double elapsedMs = Stopwatch.GetElapsedTime(startTime).TotalMilliseconds;

            // Report tool error
            progress?.Report(StreamEventFactory.ToolResult(pluginName, functionName, false, ex.Message, (int)elapsedMs));

            history.Add(new ChatMessageContent(
              AuthorRole.Tool,
              new ChatMessageContentItemCollection { errorContent }));
          }
        }

        // Check if agent has finalized
        if (finalizedResults != null)
        {
          // Checked only after every call in this turn has run, so tool calls that follow a
          // Finalize in the same batch are still executed and recorded.
          this._logger.LogInformation(
            "Agent finalized after {Iterations} iterations. Source: {Source}, Results: {Count}",
            iteration, finalizationSource, finalizedResults.Count);

          response.IsSuccessful = true;
          response.Results = finalizedResults;
          response.TotalCount = finalizedResults.Count;
          response.Explanation = finalizationExplanation ?? "Query complete";
          // Confidence is fixed per exit path, not computed: 0.9 explicit finalize, 0.7
          // auto-return, 0.6 iteration limit, 0.3 clarification, 0.2 no query, 0.1 exception.
          response.Confidence = 0.9;
          response.AgentIterationsUsed = iteration;
          response.AgentFinalizationSource = finalizationSource?.ToString();
          response.AgentToolCalls = toolCalls.Select(tc => $"{tc.PluginName}.{tc.FunctionName}").ToList();

          // Set diagnostic fields
          response.ODataQuery = BuildODataQueryFromPlugin(queryPlugin);
          response.Dsl = queryPlugin.LastDsl;
          response.ExecutionTimeMs = (int)queryExecutionTimeMs;
          response.CodeExecutionTimeMs = (int)codeExecutionTimeMs;

          // If code execution was used, add diagnostics for it
          if (finalizationSource == FinalizationSource.CodeExecution && codeExecutionPlugin != null)
          {
            response.UsedCodeExecution = true;
            // The pre-filter count is that of the most recent query result set, the one the code
            // ran over.
            response.PreFilterRecordCount = queryPlugin.LastQueryResults?.Count;
            response.GeneratedCode = codeExecutionPlugin.LastGeneratedCode;
          }

          // Report finalization
          progress?.Report(StreamEventFactory.Status($"Query finalized - returning {finalizedResults.Count} results", iteration, "finalized"));

          break;
        }

        // If no tool calls, LLM responded with text
        if (!functionCalls.Any() && aiResponse.Content != null)
        {
          if (queryPlugin.LastQueryResults != null)
          {
            this._logger.LogInformation(
              "Text response without tool call. Iteration={Iteration}, ExplorationPluginsAdded={Added}, MaxIter-2={MaxMinus2}",
              iteration, explorationPluginsAdded, MaxIterations - 2);

            // Exploration tools available - nudge the agent to use them or finalize
            if (explorationPluginsAdded && iteration < MaxIterations - 2)
            {
              // Nudging stops once iteration reaches MaxIterations - 2. With 25, that leaves
              // iterations 23 to 25 to auto-return the results instead of asking again.
              this._logger.LogInformation("Nudging agent to use ExecuteFilter or Finalize. Iteration: {Iteration}", iteration);
              history.AddUserMessage("You have query results but haven't finalized. If you need to apply arithmetic filters (like percentage calculations or comparisons between fields), use ExecuteFilter now. Otherwise, call a Finalize function to return the results. DO NOT output more text - use a tool.");
              continue;
            }

            // Query results exist - return them (agent just didn't call finalize explicitly)
            this._logger.LogWarning(
              "Agent stopped without calling finalize. Returning query results. Last response: {Response}",
              aiResponse.Content[..Math.Min(200, aiResponse.Content.Length)]);
            response.IsSuccessful = true;
            // Code-execution results take precedence over the raw query results whenever the
            // current code plugin holds any.
            response.Results = codeExecutionPlugin?.LastExecutionResults ?? queryPlugin.LastQueryResults;
            // Results is non-null here because this branch requires LastQueryResults.
            response.TotalCount = response.Results.Count;
            response.Explanation = aiResponse.Content ?? "Query complete (auto-finalized)";
            response.Confidence = 0.7; // Slightly lower confidence since not explicitly finalized
            response.AgentIterationsUsed = iteration;
            response.AgentToolCalls = toolCalls.Select(tc => $"{tc.PluginName}.{tc.FunctionName}").ToList();

            // Set diagnostic fields
            response.ODataQuery = BuildODataQueryFromPlugin(queryPlugin);
            response.Dsl = queryPlugin.LastDsl;
            response.ExecutionTimeMs = (int)queryExecutionTimeMs;
            response.CodeExecutionTimeMs = (int)codeExecutionTimeMs;

            if (codeExecutionPlugin?.LastExecutionResults != null && codeExecutionPlugin.LastGeneratedCode != null)
            {
              response.UsedCodeExecution = true;
              response.GeneratedCode = codeExecutionPlugin.LastGeneratedCode;
              response.PreFilterRecordCount = queryPlugin.LastQueryResults?.Count;
            }

            // Recorded as an error note even though the response counts as successful.
            response.Errors.Add("Agent did not call a finalization function - results auto-returned");
            break;
          }

          // No query was executed yet - check if this looks like clarification needed
          // Simple heuristic: if the response is asking a question, treat as clarification
          var lowerContent = aiResponse.Content.ToLowerInvariant();
          // Reached only when no query has run yet. "clarif" matches clarify and clarification. A
          // "which" anywhere plus any question mark also counts, e.g. "Which project do you
          // mean?".
          if (lowerContent.Contains("clarif") ||
              lowerContent.Contains("what do you mean") ||
              (lowerContent.Contains("which") && lowerContent.Contains("?")))
          {
            this._logger.LogInformation("Agent requesting clarification: {Response}", aiResponse.Content);
            response.IsSuccessful = false;
            response.NeedsClarification = true;
            response.ClarificationQuestion = aiResponse.Content;
            response.Confidence = 0.3;
            response.AgentIterationsUsed = iteration;
            response.AgentToolCalls = toolCalls.Select(tc => $"{tc.PluginName}.{tc.FunctionName}").ToList();
            break;
          }

          // No query executed at all
          this._logger.LogWarning("Agent stopped without executing query or finalizing. Response: {Response}", aiResponse.Content);
          response.IsSuccessful = false;
          response.ErrorMessage = "Agent could not process the query. " + aiResponse.Content;
          response.Confidence = 0.2;
          response.AgentIterationsUsed = iteration;
          response.AgentToolCalls = toolCalls.Select(tc => $"{tc.PluginName}.{tc.FunctionName}").ToList();
          break;
        }
      }

      // Handle max iterations reached, unless the agent's last reply already ended the loop with a
      // clarification or an error
      if (iteration >= MaxIterations && !response.IsSuccessful && finalizedResults == null &&
          !response.NeedsClarification && response.ErrorMessage == null)
      {
        // Reached only when the loop ran out of iterations. A break on the last iteration sets
        // IsSuccessful, finalizedResults, NeedsClarification or ErrorMessage, and each of those
        // excludes this block.
        this._logger.LogWarning("Agent hit maximum iterations ({Max})", MaxIterations);

        // If we have query results but didn't finalize, return them
        if (queryPlugin.LastQueryResults != null)
        {
          response.IsSuccessful = true;
          response.Results = codeExecutionPlugin?.LastExecutionResults ?? queryPlugin.LastQueryResults;
          response.TotalCount = response.Results.Count;
          response.Explanation = "Query stopped due to iteration limit. Returning available results.";
          response.Confidence = 0.6;
          response.ODataQuery = BuildODataQueryFromPlugin(queryPlugin);
          response.Dsl = queryPlugin.LastDsl;
          response.ExecutionTimeMs = (int)queryExecutionTimeMs;
          response.CodeExecutionTimeMs = (int)codeExecutionTimeMs;

          if (codeExecutionPlugin?.LastExecutionResults != null && codeExecutionPlugin.LastGeneratedCode != null)
          {
            response.UsedCodeExecution = true;
            response.GeneratedCode = codeExecutionPlugin.LastGeneratedCode;
            response.PreFilterRecordCount = queryPlugin.LastQueryResults?.Count;
          }
        }
        else
        {
          response.IsSuccessful = false;
          response.ErrorMessage = $"Maximum iterations ({MaxIterations}) reached without completing query.";
          response.Confidence = 0.1;
        }

        // Reported as MaxIterations, since this block runs only after all of them were used.
        response.AgentIterationsUsed = MaxIterations;
        response.AgentToolCalls = toolCalls.Select(tc => $"{tc.PluginName}.{tc.FunctionName}").ToList();
        response.Errors.Add($"Maximum iterations ({MaxIterations}) reached");
      }

      // The clock stops before suggestion generation, so that extra model call is not part of
      // TotalExecutionTimeMs.
      stopwatch.Stop();
      response.TotalExecutionTimeMs = (int)stopwatch.ElapsedMilliseconds;
      // Whatever is not query or code time, mostly model round-trips, counts as translation time.
      // Example: total 5000, query 1200 and code 300 give 3500. The value is clamped at 0 so it is
      // never negative.
      int remainingTime = response.TotalExecutionTimeMs - response.ExecutionTimeMs - response.CodeExecutionTimeMs;
      response.TranslationTimeMs = Math.Max(0, remainingTime);

      // Generate AI suggestions for low-confidence queries
      if (response.IsSuccessful && response.Confidence < 0.7)
      {
        try
        {
          // Suggestions are requested only for successful responses below 0.7. Of the confidence
          // values set above (0.9 finalized, 0.7 auto-returned, 0.6 iteration limit), only the
          // iteration-limit path qualifies. A failure here leaves Suggestions unset and the
          // response otherwise unchanged.
          var suggestions = await this.GenerateAISuggestionsAsync(
            request, schemas, queryPlugin.LastEntityName, request.CancellationToken);
          response.Suggestions = suggestions;
        }
        catch (Exception ex)
        {
          this._logger.LogWarning(ex, "Failed to generate AI suggestions for low-confidence query");
          // Continue without suggestions - non-fatal
        }
      }

      this._logger.LogInformation(
        "Unified agent completed. Success: {Success}, Results: {Count}, Time: {Time}ms, Iterations: {Iterations}, Confidence: {Confidence}",
        response.IsSuccessful,
        response.Results.Count,
        response.TotalExecutionTimeMs,
        response.AgentIterationsUsed,
        response.Confidence);

      return response;
    }
    catch (Exception ex)
    {
      // Every exception, including the OperationCanceledException from a cancelled token, ends
      // here and is returned as a failed response instead of being rethrown.
      stopwatch.Stop();
      this._logger.LogError(ex, "Error in unified query agent");

      response.IsSuccessful = false;
      response.ErrorMessage = ex.Message;
      response.Confidence = 0.1;
      response.TotalExecutionTimeMs = (int)stopwatch.ElapsedMilliseconds;

      return response;
    }
  }

  /// <summary>
  /// Gets the system prompt for the agent, loading from embedded resource
  /// </summary>
  private string GetSystemPrompt()
  {
    var assembly = Assembly.GetExecutingAssembly();

    // The resource name must match the embedded resource's manifest name exactly. If it does not,
    // the built-in default prompt is used without any log entry. Business rule summaries are
    // appended to either one.
    using var stream = assembly.GetManifestResourceStream(SystemPromptResourceName);
    string basePrompt;
    if (stream != null)
    {
      using var reader = new StreamReader(stream);
      basePrompt = reader.ReadToEnd();
    }
    else
    {
      basePrompt = GetDefaultSystemPrompt();
    }

    // Append business rules summaries if available
    if (this._businessRulesService.IsLoaded && this._businessRulesService.DocumentCount > 0)
    {
      var rulesSummaries = this._businessRulesService.GetSummaries();
      if (!string.IsNullOrEmpty(rulesSummaries))
      {
        basePrompt = $"{basePrompt}\n\n{rulesSummaries}";
        this._logger.LogDebug("Appended business rules summaries to system prompt");
      }
    }

    return basePrompt;
  }

  /// <summary>
  /// Default system prompt if resource not found
  /// </summary>
  private static string GetDefaultSystemPrompt()
  {
    return """
      You are a data query assistant. Your job is to understand natural language queries and retrieve the correct data.

      ## Available Tools

      ### Entity Discovery (Phase 1)
      - **get_available_entities**: List all queryable entities with field counts
      - **get_entity_schema**: Get detailed fields and relationships for an entity
      - **get_field_values**: Get distinct values for a field (ALWAYS use before filtering!)
      - **search_entities_by_field**: Find entities containing a specific field

      ### Query Execution (Phase 2)
      - **execute_odata_query**: Execute an OData query against an entity
      - **validate_odata_filter**: Test if a filter expression is valid
      - **get_last_query_count**: Get count from last executed query

      ### Data Exploration (Available after query execution)
      - **GetTotalCount**: Get total record count
      - **PeekResults**: Sample records to understand data structure
      - **GetStatistics**: Get min/max/avg for numeric fields
      - **GetDistinctValues**: See unique values for categorical fields

      ### Code Execution (Available after query execution)
      - **ExecuteFilter**: Apply a C# WHERE filter for complex conditions
      - **ExecuteSort**: Sort results by field
      - **ExecuteCode**: Run custom C# code on results

      ### Finalization (REQUIRED - call when done)
      - **FinalizeWithCodeResults**: Return results from code execution
      - **FinalizeWithOriginalResults**: Return query results as-is
      - **FinalizeWithTop**: Return top N records
      - **FinalizeWithSummary**: Return a summary instead of records

      ## Workflow

      1. **Discover**: Call get_available_entities to find relevant entities
      2. **Schema**: Call get_entity_schema to understand fields
      3. **Values**: Call get_field_values for status/type fields BEFORE filtering
      4. **Query**: Call execute_odata_query with appropriate filters
      5. **Refine**: If arithmetic/calculations needed, use ExecuteFilter
      6. **Finalize**: ALWAYS call a Finalize function to complete

      ## CRITICAL RULES

      1. **ALWAYS call get_field_values before filtering on status/type/category fields**
         - Never guess status values like "Open", "Active", "Pending"
         - Always verify actual values exist in the database

      2. **OData does NOT support arithmetic in filters**
         - WRONG: $filter=BilledHours div EstimatedHours lt 0.5
         - RIGHT: Execute query first, then use ExecuteFilter for calculations
         - Example: ExecuteFilter("(decimal)x.BilledHours / (decimal)x.EstimatedHours < 0.5m")

      3. **Keep OData queries simple**
         - Filter by exact values: Status eq 'Active'
         - Select needed fields: $select=ID,Name,Hours
         - Use CodeExecution for anything complex

      4. **ALWAYS call a Finalize function**
         - FinalizeWithCodeResults if you used ExecuteFilter/ExecuteCode
         - FinalizeWithOriginalResults if OData query returned what was needed
         - Never stop without finalizing

      5. **Ask for clarification when needed**
         - If the query is ambiguous, ask the user
         - If you can't determine the right entity, ask
         - If date ranges are unspecified, ask
      """;
  }

  /// <summary>
  /// Builds the user prompt from the request
  /// </summary>
  private static string BuildUserPrompt(UnifiedQueryRequest<TDbContext> request)
  {
    // The query text is placed verbatim between double quotes, without escaping.
    return $"""
      ## User Query

      "{request.NaturalLanguageQuery}"

      Please analyze this query, discover the appropriate entity, and retrieve the requested data.
      Remember to:
      1. Start with get_available_entities to find the right entity
      2. Use get_field_values before filtering on any status/type fields
      3. Execute the query with appropriate filters
      4. Apply any needed arithmetic/calculations with ExecuteFilter
      5. Call a Finalize function when done
      """;
  }

  /// <summary>
  /// Gets a brief schema description for the entity
  /// </summary>
  private static string GetSchemaDescription(Dictionary<string, EntitySchema> schemas, string entityName)
  {
    // An entity missing from the schema map yields an empty description rather than an error.
    if (!schemas.TryGetValue(entityName, out var schema))
    {
      return string.Empty;
    }

    var builder = new StringBuilder();
    builder.AppendLine($"Entity: {schema.Name}");
    if (!string.IsNullOrEmpty(schema.Description))
    {
      builder.AppendLine($"Description: {schema.Description}");
    }
    builder.AppendLine("Fields:");
    foreach (var field in schema.Fields)
    {
      builder.AppendLine($"  - {field.Name} ({field.Type})");
    }

    return builder.ToString();
  }

  /// <summary>
  /// Builds an OData query string from the last captured OData call info.
  /// </summary>
  private static string BuildODataQueryFromPlugin(QueryExecutionPlugin<TDbContext> queryPlugin)
  {
    // Use the real captured OData query string
    return queryPlugin.LastODataQuery ?? string.Empty;
  }

  /// <summary>
  /// JSON serializer options for AI suggestions parsing
  /// </summary>
  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    WriteIndented = true,
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
  };

  /// <summary>
  /// Generates AI-powered suggestions for low-confidence queries.
  /// Called when the query result has confidence below threshold.
  /// </summary>
  private async Task<List<QuerySuggestion>> GenerateAISuggestionsAsync(
    UnifiedQueryRequest<TDbContext> request,
    Dictionary<string, EntitySchema> schemas,
    string? entityName,
    CancellationToken cancellationToken)
  {
    var chatService = request.Kernel.GetRequiredService<IChatCompletionService>();

    // Build context about the entity if available
    var entityContext = "";
    if (!string.IsNullOrEmpty(entityName) && schemas.TryGetValue(entityName, out var schema))
    {
      // Type names are compared as exact strings, so only these five qualify (a "DateTime?" field
      // would not). At most the first 10 matches in schema order are listed.
      var fieldNames = schema.Fields
        .Where(f => f.Type == "string" || f.Type == "DateTime" || f.Type == "int" || f.Type == "bool" || f.Type == "decimal")
        .Select(f => $"{f.Name} ({f.Type})")
        .Take(10)
        .ToList();

      entityContext = $"\nEntity: {entityName}\nAvailable fields: {string.Join(", ", fieldNames)}";
    }

    // The $$ raw string keeps single braces in the JSON sample literal; only {{...}} interpolates.
    var suggestionPrompt = $$"""
      The user asked: "{{request.NaturalLanguageQuery}}"
      {{entityContext}}

      The query had low confidence. Generate exactly 3 alternative query suggestions that might better express what the user wants.

      For each suggestion, provide:
      1. A refined query text (natural language, not technical)
      2. A brief description explaining how it differs or why it might help

      Respond in this exact JSON format:
      [
        {"text": "suggested query 1", "description": "why this might help"},
        {"text": "suggested query 2", "description": "why this might help"},
        {"text": "suggested query 3", "description": "why this might help"}
      ]

      Focus on:
      - Adding specificity (filters, date ranges, status values)
      - Simplifying complex queries
      - Clarifying ambiguous terms
      - Using actual field names from the entity if relevant
      """;

    var history = new ChatHistory();
    history.AddUserMessage(suggestionPrompt);

    var settings = new OpenAIPromptExecutionSettings
    {
      Temperature = 0.3f, // Slightly creative but mostly deterministic
      MaxTokens = 500
    };

    try
    {
      var result = await chatService.GetChatMessageContentAsync(
        history,
        settings,
        request.Kernel,
        cancellationToken);

      var responseText = result.Content?.Trim() ?? "";

      // Try to extract JSON from the response
      if (responseText.Contains("```"))
      {
        // Remove markdown code blocks
        var jsonStart = responseText.IndexOf('[');
        var jsonEnd = responseText.LastIndexOf(']');
        if (jsonStart >= 0 && jsonEnd > jsonStart)
        {
          responseText = responseText[jsonStart..(jsonEnd + 1)];
        }
      }

      // The camel-case policy lets "text" and "description" in the reply bind to the suggestion's
      // properties.
      var suggestions = JsonSerializer.Deserialize<List<QuerySuggestion>>(responseText, JsonOptions);
      this._logger.LogDebug("Generated {Count} AI suggestions for query: {Query}",
        suggestions?.Count ?? 0, request.NaturalLanguageQuery);

      return suggestions ?? new List<QuerySuggestion>();
    }
    catch (JsonException ex)
    {
      // Only JSON errors are handled here. Model-call failures propagate to the caller, which logs
      // them and drops the suggestions.
      this._logger.LogWarning(ex, "Failed to parse AI suggestions JSON");
      return new List<QuerySuggestion>();
    }
  }

}
