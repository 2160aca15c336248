/*
 * Turns a natural-language query into a ReadQueryDsl by calling an Azure OpenAI chat deployment
 * through Semantic Kernel, in one of two modes chosen by options. Every translation first takes a
 * one-slot semaphore shared by the whole process, so calls from all instances run one at a time,
 * retry waits included. In static mode the entity schemas are written into the system prompt, and
 * a single call returns JSON held to the DSL schema. In tool mode a first call lets the model call
 * entity-discovery functions on a per-request kernel clone, and a second call on the same history
 * asks for the schema-held JSON. Each model call goes through a loop that waits and repeats on
 * HTTP 429, and the reply becomes either a clarification request or the DSL with token counts,
 * confidence, warnings and suggestions.
 */
using Azure.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.AzureOpenAI;
using OpenAI.Chat;
using System.Diagnostics;
using Talrenia.AI.ODataQuery.Models;
using Talrenia.AI.ODataQuery.Plugins;
using ChatMessageContent = Microsoft.SemanticKernel.ChatMessageContent;

namespace Talrenia.AI.ODataQuery.Services;

/// <summary>
/// Holds one kernel built in the constructor and reuses it for every request; state that belongs to
/// one request (plugin, filter, chat history) lives in locals or in a kernel clone, so concurrent
/// callers share only the kernel and the static semaphore.
/// </summary>
public class AzureOpenAITranslationService
{
    /// <summary>
    /// Built once with the chat completion service only; the tool mode clones it before adding
    /// plugins so that request-specific functions never accumulate here.
    /// </summary>
    private readonly Kernel _kernel;
    private readonly AzureOpenAIOptions _options;
    private readonly ILogger<AzureOpenAITranslationService> _logger;
    /// <summary>
    /// Passed to the plugin (factory or direct constructor) so the discovery functions can resolve
    /// services, such as a database context, at call time.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Optional; when null, TranslateWithToolDiscoveryAsync falls back to a plugin typed on the
    /// base DbContext.
    /// </summary>
    private readonly IEntityDiscoveryPluginFactory? _pluginFactory;

    // Static semaphore for rate limit handling - ensures only one Azure OpenAI request at a time
    private static readonly SemaphoreSlim _requestSemaphore = new(1, 1);

    // Retry configuration for rate limit handling
    private const int MaxRateLimitRetries = 5;
    /// <summary>
    /// Combined with the Retry-After value in ExecuteWithRateLimitRetryAsync: each wait is the
    /// larger of 2000 * 2^(attempt-1) ms and the server's hint in milliseconds.
    /// </summary>
    private const int BaseRetryDelayMs = 2000; // 2 seconds base delay with exponential backoff

    /// <summary>
    /// Reads options, flips the process-wide Semantic Kernel diagnostics switch and builds the
    /// kernel; the switch is set again each time an instance is constructed, which has the same
    /// effect each time.
    /// </summary>
    public AzureOpenAITranslationService(
        IOptions<AzureOpenAIOptions> options,
        ILogger<AzureOpenAITranslationService> logger,
        ILoggerFactory loggerFactory,
        IServiceProvider serviceProvider,
        IEntityDiscoveryPluginFactory? pluginFactory = null)
    {
        _options = options.Value;
        _logger = logger;
        _serviceProvider = serviceProvider;
        _pluginFactory = pluginFactory;

        // Enable sensitive telemetry mode for Semantic Kernel - this makes SK emit detailed
        // traces through ILogger (and thus OpenTelemetry when configured in the host app)
        System.AppContext.SetSwitch("Microsoft.SemanticKernel.Experimental.GenAI.EnableOTelDiagnosticsSensitive", true);
        _logger.LogInformation("Semantic Kernel telemetry enabled (sensitive mode) - detailed traces will flow through ILogger");

        // The builder's service collection becomes the kernel's services, so the logger factory
        // registered next is what Semantic Kernel resolves for its own logging.
        var builder = Kernel.CreateBuilder();

        // Register ILoggerFactory so SK can discover OpenTelemetry providers when configured
        builder.Services.AddSingleton(loggerFactory);

        // Add Azure OpenAI using Azure Identity (Managed Identity) or API Key
        if (_options.UseManagedIdentity || string.IsNullOrEmpty(_options.ApiKey))
        {
            // Reached when managed identity is requested or when ApiKey is null or empty, so an
            // empty key silently selects DefaultAzureCredential rather than an empty API key.
            _logger.LogInformation("Initializing Semantic Kernel with Azure OpenAI and Managed Identity (DefaultAzureCredential)");
            builder.AddAzureOpenAIChatCompletion(
                deploymentName: _options.DeploymentName,
                endpoint: _options.Endpoint,
                credentials: new DefaultAzureCredential());
        }
        else
        {
            _logger.LogInformation("Initializing Semantic Kernel with Azure OpenAI and API Key");
            builder.AddAzureOpenAIChatCompletion(
                deploymentName: _options.DeploymentName,
                endpoint: _options.Endpoint,
                apiKey: _options.ApiKey);
        }

        // After Build the kernel's services are fixed; later GetRequiredService calls return the
        // chat service registered in one of the two branches above.
        _kernel = builder.Build();
    }

    /// <summary>
    /// Translates a natural language query into a structured DSL
    /// </summary>
    public virtual async Task<TranslateResponse> TranslateAsync(TranslateRequest request, CancellationToken cancellationToken = default)
    {
        // Plain translation is the error-feedback path with no previous DSL and no error, so the
        // user prompt carries no correction section and the same semaphore and mode choice apply.
        return await TranslateWithErrorFeedbackAsync(request, null, null, cancellationToken);
    }

    /// <summary>
    /// Translates a natural language query with optional error feedback from a failed execution attempt.
    /// This enables the LLM to self-correct by understanding what went wrong.
    /// </summary>
    public virtual async Task<TranslateResponse> TranslateWithErrorFeedbackAsync(
        TranslateRequest request, 
        ReadQueryDsl? previousDsl,
        string? executionError,
        CancellationToken cancellationToken = default)
    {
        // Started before the semaphore wait, so the elapsed time the helpers log includes time
        // spent queued behind other requests.
        var stopwatch = Stopwatch.StartNew();
        var waitTime = Stopwatch.StartNew();
        
        // Queue requests to avoid hitting Azure OpenAI rate limits (HTTP 429)
        await _requestSemaphore.WaitAsync(cancellationToken);
        // waitTime measures only the queue wait; a wait of 100 ms or less is not logged, to keep
        // uncontended calls quiet.
        waitTime.Stop();
        if (waitTime.ElapsedMilliseconds > 100)
        {
            _logger.LogInformation("Request queued for {WaitMs}ms before acquiring semaphore", waitTime.ElapsedMilliseconds);
        }
        // The try starts after WaitAsync succeeds, so the finally releases only a slot that was
        // actually taken; a cancellation during the wait throws before the try and releases
        // nothing.
        try
        {
            _logger.LogInformation("Translating query: {Query} (Tool-based discovery: {UseTools})", request.NaturalLanguageQuery, _options.UseToolBasedSchemaDiscovery);

            // The mode is read per call from options; both helpers share the same user prompt
            // builder, response parsing and retry wrapper but differ in how schemas reach the
            // model.
            if (_options.UseToolBasedSchemaDiscovery)
            {
                return await TranslateWithToolDiscoveryAsync(request, previousDsl, executionError, stopwatch, cancellationToken);
            }

            return await TranslateWithStaticSchemaAsync(request, previousDsl, executionError, stopwatch, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error translating query");
            // A bare throw keeps the original stack trace, so callers see
            // AzureOpenAIRateLimitException, JSON parse errors and similar failures unchanged
            // after they are logged.
            throw;
        }
        finally
        {
            // Releasing in finally frees the single slot on success, clarification and failure
            // alike; without it the next request would wait forever.
            _requestSemaphore.Release();
        }
    }

    /// <summary>
    /// Translates using tool-based schema discovery (agentic approach)
    /// </summary>
    private async Task<TranslateResponse> TranslateWithToolDiscoveryAsync(
        TranslateRequest request,
        ReadQueryDsl? previousDsl,
        string? executionError,
        Stopwatch stopwatch,
        CancellationToken cancellationToken)
    {
        // Collects both phases' counts; the phase totals are set from each call's usage and the
        // aggregate prompt, completion and total are derived after phase 2.
        var tokenUsage = new ODataTokenUsage();
        var toolCallCount = 0;
        var phaseStopwatch = Stopwatch.StartNew(); // Track phase timing for diagnostics

        // Create a plugin instance with the available entities and database access
        // Use the factory if available (for generic DbContext support), otherwise create directly
        object entityDiscoveryPlugin;
        // The factory path gives the plugin whatever database typing the host registered; the
        // direct path still exposes the discovery functions, but field-value lookup has no usable
        // database behind it.
        if (_pluginFactory != null)
        {
            entityDiscoveryPlugin = _pluginFactory.Create(request.AvailableEntities, _serviceProvider);
            _logger.LogInformation("Created EntityDiscoveryPlugin via factory (database access enabled)");
        }
        else
        {
            // Fallback: create without database context - data lookup tool will return errors
            entityDiscoveryPlugin = new EntityDiscoveryPlugin<Microsoft.EntityFrameworkCore.DbContext>(
                request.AvailableEntities,
                _serviceProvider);
            _logger.LogWarning("No IEntityDiscoveryPluginFactory registered - get_field_values will not have database access");
        }

        // Create a clone of the kernel with the entity discovery plugin added
        // This avoids polluting the shared kernel with request-specific data
        var kernelWithPlugin = _kernel.Clone();
        // Functions are registered under the plugin name EntityDiscovery on the clone only, so
        // they are offered to the model in phase 1 and are absent from _kernel for phase 2.
        kernelWithPlugin.Plugins.AddFromObject(entityDiscoveryPlugin, "EntityDiscovery");

        // Add function call logging filter for debugging
        kernelWithPlugin.FunctionInvocationFilters.Add(new FunctionCallLoggingFilter(_logger));

        // The chat service is the same instance whether fetched from _kernel or the clone; which
        // functions the model may call depends on the kernel passed to each call.
        var chatService = _kernel.GetRequiredService<IChatCompletionService>();

        // Phase 1: Schema discovery with function calling
        _logger.LogInformation("Phase 1: Starting schema discovery with function calling at {ElapsedMs}ms", phaseStopwatch.ElapsedMilliseconds);

        // The discovery system prompt lists no schemas; the model must fetch them through the
        // tools, which keeps the prompt short when many entities are available.
        var systemPrompt = BuildSystemPromptForDiscovery(request);
        var userPrompt = BuildUserPromptWithErrorFeedback(request.NaturalLanguageQuery, request.Context, previousDsl, executionError);

        // Log prompt sizes for observability
        _logger.LogDebug("System prompt length: {Length} chars", systemPrompt.Length);
        _logger.LogDebug("User prompt: {Prompt}", userPrompt);

        // One history object serves both phases: phase 1 grows it with the tool calls and results,
        // and phase 2 appends its follow-up request to the same conversation.
        var discoveryHistory = new ChatHistory();
        discoveryHistory.AddSystemMessage(systemPrompt);
        discoveryHistory.AddUserMessage(userPrompt);

        // e.g. 4000 tokens limit; question 500 tokens → output 3500 tokens
        // MaxTokens limit prevents runaway token generation
        var discoverySettings = new AzureOpenAIPromptExecutionSettings
        {
            MaxTokens = _options.MaxTokens,
            FunctionChoiceBehavior = FunctionChoiceBehavior.Auto()
        };

        // Set this flag to fix the error "System.Text.Json.JsonException: The JSON value could not be converted to System.Nullable`1[System.Double]."
        discoverySettings.SetNewMaxCompletionTokensEnabled = true;
        _logger.LogInformation("Calling Azure OpenAI for Phase 1 at {ElapsedMs}ms...", phaseStopwatch.ElapsedMilliseconds);
        // Phase timings are taken from phaseStopwatch, which starts inside this method, so they
        // exclude the semaphore wait that the outer stopwatch includes.
        var phase1ApiStart = phaseStopwatch.ElapsedMilliseconds;

        // NOTE: If you see HTTP 429 (rate limit) errors from Azure OpenAI, your tenant has exceeded its
        // per-minute token quota (e.g., 10,000 TPM on S0 tier). The error message will include the Retry-After
        // header value. Consider: (1) upgrading to a higher quota tier, or (2) requesting a quota increase
        // in Azure Portal. Requests are retried with exponential backoff.
        var discoveryResponse = await ExecuteWithRateLimitRetryAsync(
            () => chatService.GetChatMessageContentAsync(
                discoveryHistory,
                discoverySettings,
                kernelWithPlugin,
                cancellationToken),
            "Phase 1 Schema Discovery",
            cancellationToken);

        var phase1ApiDuration = phaseStopwatch.ElapsedMilliseconds - phase1ApiStart;
        _logger.LogInformation("Phase 1 Azure OpenAI call completed in {DurationMs}ms", phase1ApiDuration);

        // Usage comes only from the final phase 1 response; the model's intermediate tool-calling
        // turns are not read here.
        var discoveryTokens = ExtractTokenUsage(discoveryResponse);
        tokenUsage.DiscoveryPhaseTokens = discoveryTokens.TotalTokens;

        // Count tool calls from the chat history (FunctionCallContent, not "tool" role)
        toolCallCount = discoveryHistory.Sum(m =>
            m.Role == AuthorRole.Assistant ? m.Items.Count(i => i is FunctionCallContent) : 0);

        // Besides the system and user messages, discoveryHistory now holds the assistant tool
        // calls and the tool results appended during automatic function invocation, which is what
        // the tool-call count above sums over.
        _logger.LogInformation("Phase 1 conversation history ({MessageCount} messages):", discoveryHistory.Count);

        foreach (var msg in discoveryHistory)
        {
            // Message text is cut to 200 characters plus "..." for the log; a null Content stays
            // null because the length comparison on null is false.
            var contentPreview = msg.Content?.Length > 200 ? msg.Content.Substring(0, 200) + "..." : msg.Content;
            _logger.LogInformation("  [{Role}] {ContentPreview}", msg.Role, contentPreview);

            foreach (var item in msg.Items)
            {
                if (item is FunctionCallContent fcc)
                {
                    _logger.LogInformation("    -> FunctionCall: {FunctionName}({Args})",
                        fcc.FunctionName, System.Text.Json.JsonSerializer.Serialize(fcc.Arguments));
                }
                else if (item is FunctionResultContent frc)
                {
                    // Tool results are previewed as text with the same 200-character cut, so large
                    // schema or value listings do not flood the log.
                    var resultPreview = frc.Result?.ToString();
                    if (resultPreview?.Length > 200) resultPreview = resultPreview.Substring(0, 200) + "...";
                    _logger.LogInformation("    <- FunctionResult: {FunctionName} = {Result}",
                        frc.FunctionName, resultPreview);
                }
            }
        }

        _logger.LogInformation("Phase 1 complete at {ElapsedMs}ms: {ToolCalls} tool calls, {Tokens} tokens",
            phaseStopwatch.ElapsedMilliseconds,
            toolCallCount,
            discoveryTokens.TotalTokens);

        // Phase 2: Generate the final DSL using structured output
        _logger.LogInformation("Phase 2: Generating DSL with structured output at {ElapsedMs}ms", phaseStopwatch.ElapsedMilliseconds);

        // The model's closing discovery text is added as an assistant turn; when it has no text, a
        // fixed placeholder keeps the turn order system, user, tool turns, assistant, user.
        discoveryHistory.AddAssistantMessage(discoveryResponse.Content ?? "Schema discovery complete.");

        // Ask for the final JSON DSL output based on the discovered schemas
        discoveryHistory.AddUserMessage("Now generate the JSON DSL output based on the schemas you discovered. Use the exact field names and navigation paths from the schemas.");

        // Use JSON schema-enforced structured output
        // This requires AzureOpenAIPromptExecutionSettings with ResponseFormat
        // Reference: https://learn.microsoft.com/en-us/semantic-kernel/concepts/ai-services/chat-completion/structured-outputs
        var sourceSchemaPath = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "Talrenia.AI.ODataQuery", "Schemas", "read-query-dsl-schema.json");
        // A schema file found four directories above the base directory, under the project's
        // Schemas folder, wins over the embedded copy; if neither exists, LoadEmbeddedSchema
        // throws InvalidOperationException.
        var jsonSchema = File.Exists(sourceSchemaPath)
            ? File.ReadAllText(sourceSchemaPath)
            : LoadEmbeddedSchema("Talrenia.AI.ODataQuery.Schemas.read-query-dsl-schema.json");
        // With strict mode the service holds the reply to this JSON schema, so the parsing below
        // can rely on the DSL shape, including the clarification fields.
        var responseFormat = ChatResponseFormat.CreateJsonSchemaFormat(
            jsonSchemaFormatName: "ReadQueryDsl",
            jsonSchema: BinaryData.FromString(jsonSchema),
            jsonSchemaFormatDescription: null,
            jsonSchemaIsStrict: true);

        // No FunctionChoiceBehavior is set here, and phase 2 runs on _kernel without the plugin,
        // so the model can only answer with the structured JSON.
        var translationSettings = new AzureOpenAIPromptExecutionSettings
        {
            MaxTokens = _options.MaxTokens,
            ResponseFormat = responseFormat,
            SetNewMaxCompletionTokensEnabled = true
        };

        _logger.LogInformation("Calling Azure OpenAI for Phase 2 at {ElapsedMs}ms...", phaseStopwatch.ElapsedMilliseconds);
        var phase2ApiStart = phaseStopwatch.ElapsedMilliseconds;

        // Passing _kernel rather than the clone keeps the discovery functions out of this call,
        // while the history still carries every schema fetched in phase 1.
        var response = await ExecuteWithRateLimitRetryAsync(
            () => chatService.GetChatMessageContentAsync(
                discoveryHistory,
                translationSettings,
                _kernel,
                cancellationToken),
            "Phase 2 DSL Generation",
            cancellationToken);

        var phase2ApiDuration = phaseStopwatch.ElapsedMilliseconds - phase2ApiStart;
        _logger.LogInformation("Phase 2 Azure OpenAI call completed in {DurationMs}ms", phase2ApiDuration);

        // Stopped as soon as the last model call returns, so the completion log below reports
        // queue plus model time, not parsing time.
        stopwatch.Stop();

        var translationTokens = ExtractTokenUsage(response);
        tokenUsage.TranslationPhaseTokens = translationTokens.TotalTokens;
        tokenUsage.ToolCallCount = toolCallCount;

        // Aggregate total tokens
        tokenUsage.PromptTokens = discoveryTokens.PromptTokens + translationTokens.PromptTokens;
        tokenUsage.CompletionTokens = discoveryTokens.CompletionTokens + translationTokens.CompletionTokens;
        // The total is rebuilt from summed prompt and completion counts rather than from each
        // phase's reported total; for example 1200+300 prompt and 150+400 completion give 2050.
        tokenUsage.TotalTokens = tokenUsage.PromptTokens + tokenUsage.CompletionTokens;

        _logger.LogInformation("Phase 2 complete at {ElapsedMs}ms: {Tokens} tokens. Total: {TotalTokens} tokens ({ToolCalls} tool calls)",
            phaseStopwatch.ElapsedMilliseconds,
            translationTokens.TotalTokens,
            tokenUsage.TotalTokens,
            toolCallCount);

        _logger.LogInformation("Generated DSL response: {DslResponse}", response.Content);

        // Handle response content
        var content = response.Content ?? throw new InvalidOperationException("Response content is null");

        // Parse throws JsonException on text that is not JSON; the document is disposed at method
        // exit because it rents pooled memory.
        using var jsonDoc = System.Text.Json.JsonDocument.Parse(content);
        var rootElement = jsonDoc.RootElement;

        // Check if clarification is needed
        if (rootElement.TryGetProperty("needsClarification", out var needsClarificationProp) &&
            needsClarificationProp.GetBoolean())
        {
            // GetBoolean above requires a JSON true or false; here a missing question falls back
            // to a generic sentence, while a JSON null question yields null.
            var clarificationQuestion = rootElement.TryGetProperty("clarificationQuestion", out var questionProp)
                ? questionProp.GetString()
                : "Additional information is needed to complete this query.";

            // A clarification result carries no DSL, confidence 0.0 and the token usage, so
            // callers can show the question and still account for the tokens spent.
            return new TranslateResponse
            {
                NeedsClarification = true,
                ClarificationQuestion = clarificationQuestion,
                Explanation = "Query requires clarification from user",
                Confidence = 0.0, // Low confidence since we need clarification
                TokenUsage = tokenUsage
            };
        }

        // The same text is deserialized a second time as a typed object; a literal null JSON value
        // makes Deserialize return null, which becomes an InvalidOperationException.
        var dsl = System.Text.Json.JsonSerializer.Deserialize<ReadQueryDsl>(content) ?? throw new InvalidOperationException("Failed to deserialize DSL");

        // Only the last response's finish reason counts, so phase 1 outcomes do not affect
        // confidence.
        var confidence = CalculateConfidence(response);

        var translateResponse = new TranslateResponse
        {
            Dsl = dsl,
            Explanation = $"Query translated using tool-based schema discovery",
            Confidence = confidence,
            Warnings = ExtractWarnings(dsl),
            Suggestions = GenerateSuggestions(request.NaturalLanguageQuery, dsl, request.AvailableEntities, confidence),
            TokenUsage = tokenUsage
        };

        _logger.LogInformation("Translation completed in {ElapsedMs}ms, total tokens: {TotalTokens} (discovery: {DiscoveryTokens}, translation: {TranslationTokens})",
            stopwatch.ElapsedMilliseconds,
            tokenUsage.TotalTokens,
            tokenUsage.DiscoveryPhaseTokens,
            tokenUsage.TranslationPhaseTokens);

        return translateResponse;
    }

    /// <summary>
    /// Translates using static schema (original approach with full schemas in prompt)
    /// </summary>
    private async Task<TranslateResponse> TranslateWithStaticSchemaAsync(
        TranslateRequest request,
        ReadQueryDsl? previousDsl,
        string? executionError,
        Stopwatch stopwatch,
        CancellationToken cancellationToken)
    {
        // The static mode puts every schema from the request into the system prompt, so prompt
        // size grows with the number of entities and fields.
        var systemPrompt = BuildSystemPrompt(request);
        var userPrompt = BuildUserPromptWithErrorFeedback(request.NaturalLanguageQuery, request.Context, previousDsl, executionError);

        var chatService = _kernel.GetRequiredService<IChatCompletionService>();

        // Same disk-then-embedded lookup as the tool mode; the disk file is read fresh on each
        // call, so edits to it take effect without a rebuild.
        var sourceSchemaPath = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "Talrenia.AI.ODataQuery", "Schemas", "read-query-dsl-schema.json");
        var jsonSchema = File.Exists(sourceSchemaPath)
            ? File.ReadAllText(sourceSchemaPath)
            : LoadEmbeddedSchema("Talrenia.AI.ODataQuery.Schemas.read-query-dsl-schema.json");
        // File.Exists is checked a second time only to label the source in the debug log.
        _logger.LogDebug("Using schema from: {SchemaSource}, length: {Length} chars",
            File.Exists(sourceSchemaPath) ? "DISK" : "EMBEDDED", jsonSchema.Length);
        var responseFormat = ChatResponseFormat.CreateJsonSchemaFormat(
            jsonSchemaFormatName: "ReadQueryDsl",
            jsonSchema: BinaryData.FromString(jsonSchema),
            jsonSchemaFormatDescription: null,
            jsonSchemaIsStrict: true);

        // Create execution settings with ResponseFormat for strict JSON schema validation
        // Reference: https://learn.microsoft.com/en-us/semantic-kernel/concepts/ai-services/chat-completion/structured-outputs
        var executionSettings = new AzureOpenAIPromptExecutionSettings
        {
            MaxTokens = _options.MaxTokens,
            ResponseFormat = responseFormat,
            SetNewMaxCompletionTokensEnabled = true
        };

        // A fresh two-message history per call; unlike the tool mode there is no follow-up turn.
        var chatHistory = new ChatHistory();
        chatHistory.AddSystemMessage(systemPrompt);
        chatHistory.AddUserMessage(userPrompt);

        // A single call with the schema-held format; rate-limit retries happen inside the wrapper
        // while this request still holds the semaphore.
        var response = await ExecuteWithRateLimitRetryAsync(
            () => chatService.GetChatMessageContentAsync(
                chatHistory,
                executionSettings,
                _kernel,
                cancellationToken),
            "Static Schema Translation",
            cancellationToken);

        // Stopped before parsing, matching the tool mode, so the logged time covers queueing and
        // model time only.
        stopwatch.Stop();

        var content = response.Content ?? throw new InvalidOperationException("Response content is null");
        // Usage here comes from one call, so the phase-specific fields and the tool-call count of
        // ODataTokenUsage stay at their defaults.
        var tokenUsage = ExtractTokenUsage(response);

        using var jsonDoc = System.Text.Json.JsonDocument.Parse(content);
        var rootElement = jsonDoc.RootElement;

        // Check if clarification is needed
        if (rootElement.TryGetProperty("needsClarification", out var needsClarificationProp) &&
            needsClarificationProp.GetBoolean())
        {
            var clarificationQuestion = rootElement.TryGetProperty("clarificationQuestion", out var questionProp)
                ? questionProp.GetString()
                : "Additional information is needed to complete this query.";

            return new TranslateResponse
            {
                NeedsClarification = true,
                ClarificationQuestion = clarificationQuestion,
                Explanation = "Query requires clarification from user",
                Confidence = 0.0,
                TokenUsage = tokenUsage
            };
        }

        // Parsing mirrors the tool mode: a clarification check on the raw JSON, then typed
        // deserialization that throws on a null result.
        var dsl = System.Text.Json.JsonSerializer.Deserialize<ReadQueryDsl>(content) ?? throw new InvalidOperationException("Failed to deserialize DSL");

        var confidence = CalculateConfidence(response);

        var result = new TranslateResponse
        {
            Dsl = dsl,
            Explanation = ExtractExplanation(response),
            Confidence = confidence,
            Warnings = ExtractWarnings(dsl),
            Suggestions = GenerateSuggestions(request.NaturalLanguageQuery, dsl, request.AvailableEntities, confidence),
            TokenUsage = tokenUsage
        };

        // The null-conditional guards against TokenUsage being null even though ExtractTokenUsage
        // always returns an object.
        _logger.LogInformation("Translation completed in {ElapsedMs}ms, tokens: {TotalTokens}", stopwatch.ElapsedMilliseconds, result.TokenUsage?.TotalTokens ?? 0);

        return result;
    }

    /// <summary>
    /// Builds a simplified system prompt for tool-based schema discovery
    /// </summary>
    private string BuildSystemPromptForDiscovery(TranslateRequest request)
    {
        // Include current date/time context
        var now = DateTime.Now;
        // Date and time zone come from the host's local clock, so relative phrases like "last
        // week" are resolved against server time, not the caller's.
        var timeZone = TimeZoneInfo.Local.DisplayName;

        // The interpolated raw string carries only the date/time header; the guidelines are a
        // separate non-interpolated raw string because their JSON examples use braces that would
        // otherwise be parsed as interpolation holes.
        var prompt = $"""
            CURRENT DATE/TIME CONTEXT:
            Today is {now:dddd, MMMM d, yyyy} at {now:h:mm tt} ({timeZone}).
            Use this as reference for relative dates like "last week", "last 30 days", "this month", etc.
            All dates in the database are stored in local time (not UTC).
            When generating date values, use format: YYYY-MM-DD (for date-only) or YYYY-MM-DDTHH:mm:ss (for datetime).
            Do NOT include timezone suffix (Z or +/-offset) - the system will handle timezone normalization.


            """ + """
            You are a query translation assistant. Convert natural language queries into a structured JSON format for OData V4 queries.

            IMPORTANT: This system uses OData V4 protocol. OData V4 does NOT support path-based property selection (e.g., 'Navigation/Property') in $select clauses. You MUST use $expand with nested $select for navigation properties.

            IMPORTANT: Use the provided tools to discover available entities and their schemas:
            1. First call get_available_entities() to see what data is available to query
            2. Call get_entity_schema(entityName) for each entity you need to query
            3. If unsure which entity contains a specific field, use search_entities_by_field(fieldName)
            4. CRITICAL: If you need to filter by a status, type, category, or any field where the user expects specific values, call get_field_values(entityName, fieldName) to discover the actual values in the database. NEVER guess status codes like 'Open', 'Active', or 'Closed' - always verify with this tool first. Example: if user asks for "open projects", call get_field_values("Feature", "FeatureStatus") to find what status values actually exist.

            After discovering the relevant schemas, you will generate a JSON DSL output.

            CLARIFICATION PROTOCOL:
            If the query is ambiguous or lacks critical information needed to generate a valid query, you MUST ask for clarification instead of guessing.
            Common cases requiring clarification:
            - Date range is unspecified for time-based queries (e.g., "show employee hours" without a time period)
            - Business logic is ambiguous and can't be determined from schema alone
            - Entity relationship is unclear
            - Multiple interpretations are equally valid

            To request clarification, set 'needsClarification' to true and provide a 'clarificationQuestion' in your response.
            The clarification question should be user-friendly and non-technical.

            Guidelines:
            - CRITICAL: Use EXACT field names from the discovered schemas - NEVER invent, abbreviate, or modify field names
            - CRITICAL: Only use fields that are EXPLICITLY listed in the entity's schema response
            - CRITICAL: Common field name mistakes to AVOID:
              WRONG: 'TimeEntryId'  →  RIGHT: 'IDTimeEntry' (use exact schema name)
              WRONG: 'Date'         →  RIGHT: 'StartDateTime' (use exact schema name)
              WRONG: 'Hours'        →  RIGHT: 'TimeWorked' (use exact schema name)
              WRONG: 'Description'  →  RIGHT: 'Notes' (use exact schema name)
              WRONG: 'IsBillable'   →  Field does NOT exist on TimeEntry; use ActivityTypeNavigation.IsBillable via $expand
            - CRITICAL: If a field doesn't exist in the schema, DO NOT use it. Check the schema response carefully.
            - CRITICAL: The 'select' array can ONLY contain direct field names from the primary entity
              WRONG: ['Navigation/FieldName'] - path notation is NOT allowed in select
              RIGHT: Use 'expands' to include navigation data with nested 'select'
            - CRITICAL: For related entity data, use 'expands' with navigation path and nested 'select':
              Example: To get Employee.FirstName via TimeEntry.ParentWorkItemOwnerEmployee:
                expands: [{ path: "ParentWorkItemOwnerEmployee", select: ["FirstName", "LastName"] }]
            - For joins/related data, use the 'expands' array with exact navigation paths from the schema
            - Keep filters simple and use appropriate operators (eq, ne, gt, ge, lt, le, contains, startswith, endswith)
            - If the user does not specify a result limit, default to 1000 records (top: 1000). If the user requests a specific number, use that value.
            - CRITICAL: For date/datetime field comparisons, you MUST set 'valueType' to 'date' in the condition
            - For numeric comparisons, set 'valueType' to 'number' for clarity
            - IMPORTANT: Set 'filter' to null when no filtering is needed
            - IMPORTANT: Set 'expands' to null when no navigation expansion is needed

            ANALYSIS BLOCK (C# Code Execution):
            When OData cannot express the required logic, use the 'analysis' block to trigger C# code execution on the results.
            MUST use 'analysis' when the query involves:
            1. ARITHMETIC COMPARISONS between fields: "utilization over 80%", "profit margin", "percentage calculations"
            2. AGGREGATIONS across related data: "total hours across all projects", "sum of values by category"
            3. COMPUTED VALUES: "calculated efficiency", "derived metrics", "ratios"
            4. COMPLEX BUSINESS LOGIC: "underutilized resources", "at-risk projects"

            NOTE: For COLLECTION PREDICATES (filtering parents by child conditions), use LAMBDA expressions (any/all operators) instead of 'analysis' - they are more efficient.

            LAMBDA EXPRESSIONS (any/all) FOR COLLECTION PREDICATES:
            For queries that filter parent records based on child collection conditions, use lambda operators.
            This is MUCH more efficient than using 'analysis' block with $expand because it uses SQL EXISTS subqueries.
            
            USE LAMBDAS FOR:
            - "agreements with unbilled items" → AgreementBillings/any(b: b.InvoiceNumber eq null)
            - "orders with pending shipments" → OrderItems/any(i: i.Status eq 'Pending')
            - "customers with overdue invoices" → Invoices/any(inv: inv.DueDate lt 2024-01-01)
            
            Lambda syntax in DSL:
            {
              "filter": {
                "logic": "and",
                "conditions": [
                  {
                    "property": "AgreementBillings",  // Navigation property name
                    "operator": "any",                 // or "all"
                    "value": null,                       // Not used for lambdas
                    "valueType": null,
                    "lambdaVariable": "b",             // Variable name for the lambda
                    "lambdaCondition": {
                      "logic": "and",
                      "conditions": [
                        { "property": "InvoiceNumber", "operator": "isnull", "value": null, "valueType": null }
                      ]
                    }
                  }
                ],
                "groups": null
              }
            }
            
            CRITICAL: When using lambda expressions on a navigation, do NOT include that navigation in 'expands'.
            The lambda filter handles the child data efficiently via EXISTS - expanding would cause EF Core errors.
            
            BAD (causes error):
              "filter": { "conditions": [{ "property": "AgreementBillings", "operator": "any", ... }] },
              "expands": [{ "path": "AgreementBillings", ... }]  // ERROR: Can't expand what's in lambda!
            
            GOOD:
              "filter": { "conditions": [{ "property": "AgreementBillings", "operator": "any", ... }] },
              "expands": null  // Lambda handles child filtering - no expand needed

            WHEN TO USE 'analysis' BLOCK INSTEAD OF LAMBDAS:
            Use 'analysis' ONLY when you need arithmetic/computed comparisons that OData cannot express:
            - "utilization over 80%" (requires: BillableHours / TotalHours calculation)
            - "profit margin" (requires: arithmetic between fields)
            - Aggregations like "total hours across all projects"

            When using analysis:
            - Set analysis.description: Natural language description (e.g., "Calculate utilization as billable hours / total hours")
            - Set analysis.analysisType: "filter" (reduce results), "aggregate" (compute summaries), or "rank" (order by computed value)
            - Set analysis.requiredFields: List ALL fields needed for the calculation (e.g., ["BillableHours", "InternalHours"])
            - Set analysis.computationHint: Optional formula hint (e.g., "(BillableHours / (BillableHours + InternalHours)) * 100")

            Example for "show employees with utilization percentage":
            {
              "primaryEntity": "TimeEntry",
              "select": ["IDEmployee", "BillableHours", "InternalHours"],
              "analysis": {
                "description": "Calculate % utilization as billable time divided by total time",
                "analysisType": "aggregate",
                "requiredFields": ["BillableHours", "InternalHours"],
                "computationHint": "(BillableHours / (BillableHours + InternalHours)) * 100"
              }
            }

            IMPORTANT: If the query does NOT require computed values or aggregation, set 'analysis' to null.

            """;

        // The prompt names four tools and the fields needsClarification, clarificationQuestion,
        // select, expands, filter and analysis; renaming those functions or DSL properties
        // requires matching edits here.
        return prompt;
    }

    /// <summary>
    /// Returns an all-zero usage object when metadata lacks a Usage entry, so callers can add
    /// counts without null checks.
    /// </summary>
    private ODataTokenUsage ExtractTokenUsage(ChatMessageContent response)
    {
        ODataTokenUsage tokenUsage = new ODataTokenUsage();

        // The == true comparison treats both a null Metadata and a missing key as no usage.
        if (response.Metadata?.TryGetValue("Usage", out var usage) == true && usage != null)
        {
            // Use reflection to access Usage properties
            var usageType = usage.GetType();
            // Properties are looked up by name at run time, so any usage object exposing
            // InputTokenCount, OutputTokenCount and TotalTokenCount works; a missing property
            // gives null.
            var inputTokens = usageType.GetProperty("InputTokenCount")?.GetValue(usage);
            var outputTokens = usageType.GetProperty("OutputTokenCount")?.GetValue(usage);
            var totalTokens = usageType.GetProperty("TotalTokenCount")?.GetValue(usage);

            // Only boxed int values are accepted; null or any other type becomes 0, for example an
            // absent OutputTokenCount leaves CompletionTokens at 0.
            tokenUsage.PromptTokens = inputTokens is int inTokens ? inTokens : 0;
            tokenUsage.CompletionTokens = outputTokens is int outTokens ? outTokens : 0;
            tokenUsage.TotalTokens = totalTokens is int totTokens ? totTokens : 0;
        }
        return tokenUsage;
    }


    /// <summary>
    /// Builds the static-mode prompt in three parts: interpolated date header, generated entity
    /// listing, then fixed guidelines; the guidelines refer to "the schemas above", so the order
    /// matters.
    /// </summary>
    private string BuildSystemPrompt(TranslateRequest request)
    {
        // Include current date/time context
        var now = DateTime.Now;
        var timeZone = TimeZoneInfo.Local.DisplayName;

        // This interpolated block contains no literal braces, which is why it can be interpolated,
        // while the later block with JSON examples is not.
        var prompt = $"""
            CURRENT DATE/TIME CONTEXT:
            Today is {now:dddd, MMMM d, yyyy} at {now:h:mm tt} ({timeZone}).
            Use this as reference for relative dates like "last week", "last 30 days", "this month", etc.
            All dates in the database are stored in local time (not UTC).
            When generating date values, use format: YYYY-MM-DD (for date-only) or YYYY-MM-DDTHH:mm:ss (for datetime).
            Do NOT include timezone suffix (Z or +/-offset) - the system will handle timezone normalization.

            You are a query translation assistant. Convert natural language queries into a structured JSON format for OData V4 queries.

            IMPORTANT: This system uses OData V4 protocol. OData V4 does NOT support path-based property selection (e.g., 'Navigation/Property') in $select clauses. You MUST use $expand with nested $select for navigation properties.

            Available entities and their schemas:

            """;

        // With no entities supplied the prompt still says schemas follow but lists none, leaving
        // the model only the guidelines.
        if (request.AvailableEntities != null)
        {
            foreach (var (entityName, schema) in request.AvailableEntities)
            {
                // For an entity named Order with a field Total of type decimal, this produces a
                // heading "Order:", its description, then "    - Total (decimal)" with ":
                // description" added only when one is set.
                prompt += $"\n{entityName}:\n";
                prompt += $"  Description: {schema.Description}\n";
                prompt += $"  Fields:\n";
                foreach (var field in schema.Fields)
                {
                    prompt += $"    - {field.Name} ({field.Type})";
                    if (!string.IsNullOrEmpty(field.Description))
                        prompt += $": {field.Description}";
                    prompt += "\n";
                }

                // Fields, Navigations and TargetFields are enumerated without null checks, so each
                // schema must supply non-null collections.
                if (schema.Navigations.Any())
                {
                    prompt += $"  Navigations (use $expand with nested $select for these):\n";
                    foreach (var nav in schema.Navigations)
                    {
                        prompt += $"    - {nav.Path} → {nav.TargetEntity} ({nav.RelationshipType})\n";

                        // Include target entity fields to ensure LLM uses correct field names in $expand
                        if (nav.TargetFields.Any())
                        {
                            // Target field names are listed on one comma-separated line so the
                            // model can fill nested select lists in expands with exact names.
                            prompt += $"      Available fields on {nav.TargetEntity}: {string.Join(", ", nav.TargetFields.Select(f => f.Name))}\n";
                        }
                    }
                }
            }
        }

        // Non-interpolated raw string; its closing delimiter's indentation is stripped from every
        // line, so re-indenting the delimiter changes the text sent to the model.
        prompt += """


            CLARIFICATION PROTOCOL:
            If the query is ambiguous or lacks critical information needed to generate a valid query, you MUST ask for clarification instead of guessing.
            Common cases requiring clarification:
            - Date range is unspecified for time-based queries (e.g., "show employee hours" without a time period)
            - Business logic is ambiguous and can't be determined from schema alone
            - Entity relationship is unclear
            - Multiple interpretations are equally valid

            To request clarification, set 'needsClarification' to true and provide a 'clarificationQuestion' in your response.
            The clarification question should be user-friendly and non-technical.

            Guidelines:
            - CRITICAL: Use EXACT field names from the schemas above - NEVER invent, abbreviate, or modify field names
              Example: If schema shows 'CompanyName', use 'CompanyName' (NOT 'Name')
              Example: If schema shows 'Address1', use 'Address1' (NOT 'Address')
              Example: If schema shows 'IDCompany', use 'IDCompany' (NOT 'Id' or 'CompanyId')
            - CRITICAL: Common field name mistakes to AVOID:
              WRONG: 'TimeEntryId'  →  RIGHT: 'IDTimeEntry' (use exact schema name)
              WRONG: 'Date'         →  RIGHT: 'StartDateTime' (use exact schema name)
              WRONG: 'Hours'        →  RIGHT: 'TimeWorked' (use exact schema name)
              WRONG: 'Description'  →  RIGHT: 'Notes' (use exact schema name)
              WRONG: 'IsBillable'   →  Field does NOT exist on TimeEntry; use ActivityTypeNavigation.IsBillable via $expand
            - CRITICAL: If a field doesn't exist in the schema, DO NOT use it
            - CRITICAL: Only use fields that are explicitly listed in the entity's Fields section above
            - CRITICAL: The 'select' array can ONLY contain direct field names from the primary entity (e.g., ['FieldA', 'FieldB'])
              WRONG: ['Navigation/FieldName'] - this is NOT allowed in select
              RIGHT: Use 'expands' to include navigation data with nested 'select'
            - CRITICAL: For related entity data, use 'expands' with navigation path and nested 'select':
              Example: To get Employee.FirstName via TimeEntry.ParentWorkItemOwnerEmployee:
                "expands": [{ "path": "ParentWorkItemOwnerEmployee", "select": ["FirstName", "LastName"] }]
              NEVER put 'ParentWorkItemOwnerEmployee/FirstName' in the main 'select' array
            - For joins/related data, use the 'expands' array with exact navigation paths from the Navigations section
            - Keep filters simple and use appropriate operators (eq, ne, gt, ge, lt, le, contains, startswith, endswith)
            - If the user does not specify a result limit, default to 1000 records (top: 1000). If the user requests a specific number, use that value.
            - CRITICAL: For date/datetime field comparisons, you MUST set 'valueType' to 'date' in the condition
              Example: { "property": "StartDate", "operator": "ge", "value": "2024-01-01", "valueType": "date" }
              Or with time: { "property": "StartDate", "operator": "ge", "value": "2024-01-01T08:00:00", "valueType": "date" }
              This tells the system to format the value as an OData DateTimeOffset literal (unquoted)
            - For numeric comparisons, set 'valueType' to 'number' for clarity
            - For string comparisons (default), you can set 'valueType' to 'string' or null
            - IMPORTANT: Set 'filter' to null when no filtering is needed (not empty arrays or empty objects)
            - IMPORTANT: Set 'expands' to null when no navigation expansion is needed (not empty arrays)
            - IMPORTANT: Set 'conditions' and 'groups' to null in filters when not used (not empty arrays)
            - When in doubt about a field name, refer back to the entity schema and use the exact name shown

            ANALYSIS BLOCK (C# Code Execution):
            When OData cannot express the required logic, use the 'analysis' block to trigger C# code execution on the results.
            MUST use 'analysis' when the query involves:
            1. ARITHMETIC COMPARISONS between fields: "utilization over 80%", "profit margin", "percentage calculations"
            2. AGGREGATIONS across related data: "total hours across all projects", "sum of values by category"
            3. COMPUTED VALUES: "calculated efficiency", "derived metrics", "ratios"
            4. COMPLEX BUSINESS LOGIC: "underutilized resources", "at-risk projects"

            NOTE: For COLLECTION PREDICATES (filtering parents by child conditions), use LAMBDA expressions (any/all operators) instead of 'analysis' - they are more efficient.
            
            LAMBDA EXPRESSIONS (any/all) FOR COLLECTION PREDICATES:
            For queries that filter parent records based on child collection conditions, use lambda operators.
            This is MUCH more efficient than using 'analysis' block with $expand because it uses SQL EXISTS subqueries.
            
            USE LAMBDAS FOR:
            - "agreements with unbilled items" → AgreementBillings/any(b: b.InvoiceNumber eq null)
            - "orders with pending shipments" → OrderItems/any(i: i.Status eq 'Pending')
            - "customers with overdue invoices" → Invoices/any(inv: inv.DueDate lt 2024-01-01)
            
            Lambda syntax in DSL:
            {
              "filter": {
                "logic": "and",
                "conditions": [
                  {
                    "property": "AgreementBillings",  // Navigation property name
                    "operator": "any",                 // or "all"
                    "value": null,                       // Not used for lambdas
                    "valueType": null,
                    "lambdaVariable": "b",             // Variable name for the lambda
                    "lambdaCondition": {
                      "logic": "and",
                      "conditions": [
                        { "property": "InvoiceNumber", "operator": "isnull", "value": null, "valueType": null }
                      ]
                    }
                  }
                ],
                "groups": null
              }
            }
            
            CRITICAL: When using lambda expressions on a navigation, do NOT include that navigation in 'expands'.
            The lambda filter handles the child data efficiently via EXISTS - expanding would cause EF Core errors.
            
            BAD (causes error):
              "filter": { "conditions": [{ "property": "AgreementBillings", "operator": "any", ... }] },
              "expands": [{ "path": "AgreementBillings", ... }]  // ERROR: Can't expand what's in lambda!
            
            GOOD:
              "filter": { "conditions": [{ "property": "AgreementBillings", "operator": "any", ... }] },
              "expands": null  // Lambda handles child filtering - no expand needed

            WHEN TO USE 'analysis' BLOCK INSTEAD OF LAMBDAS:
            Use 'analysis' ONLY when you need arithmetic/computed comparisons that OData cannot express:
            - "utilization over 80%" (requires: BillableHours / TotalHours calculation)
            - "profit margin" (requires: arithmetic between fields)
            - Aggregations like "total hours across all projects"

            When using analysis:
            - Set analysis.description: Natural language description (e.g., "Calculate utilization as billable hours / total hours")
            - Set analysis.analysisType: "filter" (reduce results), "aggregate" (compute summaries), or "rank" (order by computed value)
            - Set analysis.requiredFields: List ALL fields needed for the calculation (e.g., ["BillableHours", "InternalHours"])
            - Set analysis.computationHint: Optional formula hint (e.g., "(BillableHours / (BillableHours + InternalHours)) * 100")

            Example for "show employees with utilization percentage":
            {
              "primaryEntity": "TimeEntry",
              "select": ["IDEmployee", "BillableHours", "InternalHours"],
              "analysis": {
                "description": "Calculate % utilization as billable time divided by total time",
                "analysisType": "aggregate",
                "requiredFields": ["BillableHours", "InternalHours"],
                "computationHint": "(BillableHours / (BillableHours + InternalHours)) * 100"
              }
            }

            IMPORTANT: If the query does NOT require computed values or aggregation, set 'analysis' to null.

            """;

        return prompt;
    }

    private string BuildUserPrompt(string query, string? context)
    {
        // Delegates with both feedback arguments null, so the correction section is never added.
        return BuildUserPromptWithErrorFeedback(query, context, null, null);
    }

    /// <summary>
    /// Builds the user prompt with optional error feedback for self-correction
    /// </summary>
    private string BuildUserPromptWithErrorFeedback(string query, string? context, ReadQueryDsl? previousDsl, string? executionError)
    {
        // The natural-language query is placed verbatim after a fixed instruction and a blank
        // line.
        var prompt = $"Translate this query to the structured format:\n\n{query}";

        // Context is appended only when non-empty; null and "" both leave it out.
        if (!string.IsNullOrEmpty(context))
        {
            prompt += $"\n\nAdditional context: {context}";
        }

        // Add error feedback for self-correction
        if (previousDsl != null && !string.IsNullOrEmpty(executionError))
        {
            // Feedback needs both a previous DSL and a non-empty error; either one alone adds
            // nothing, so the retry prompt matches a first attempt.
            var previousJson = System.Text.Json.JsonSerializer.Serialize(previousDsl, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            });

            // The $$ prefix makes {{...}} the interpolation holes, so the single braces in the
            // example condition stay literal JSON text.
            prompt += $$"""
            
            
            IMPORTANT: A previous translation attempt failed with this error:
            Error: {{executionError}}
            
            Previous DSL that caused the error:
            {{previousJson}}
            
            Please fix the issue. Common fixes:
            - For 'binary operator with incompatible types' with dates: Set valueType to "date" for date/datetime conditions
              Example: { "property": "StartDate", "operator": "ge", "value": "2024-01-01", "valueType": "date" }
            - For 'binary operator with incompatible types' with numbers: Set valueType to "number" and use numeric values
            - For field not found errors: Check the exact field names in the schema above
            - For navigation errors: Use exact navigation paths from the schema
            """;
        }

        return prompt;
    }

    private string ExtractExplanation(ChatMessageContent response)
    {
        return "Query translated successfully";
    }

    private double CalculateConfidence(ChatMessageContent response)
    {
        // FinishReason is read through the metadata indexer and compared as text; only the exact
        // value "Stop" gives 0.9, anything else, including a length cut-off, gives 0.7.
        var finishReason = response.Metadata?["FinishReason"]?.ToString();
        return finishReason == "Stop" ? 0.9 : 0.7;
    }

    /// <summary>
    /// Warnings are advisory and never block the result; the list is empty when neither rule
    /// matches.
    /// </summary>
    private List<string> ExtractWarnings(ReadQueryDsl dsl)
    {
        var warnings = new List<string>();

        // A null Top or one above 1000 warns; the prompts' default of 1000 itself does not, for
        // example Top 1000 gives no warning while 1001 does.
        if (dsl.Top == null || dsl.Top > 1000)
        {
            warnings.Add("No limit specified or limit is very high. Consider adding a reasonable 'top' value.");
        }

        // More than three expands warns; exactly three does not, and a null list is skipped.
        if (dsl.Expands != null && dsl.Expands.Count > 3)
        {
            warnings.Add("Multiple expands may impact performance.");
        }

        return warnings;
    }

    /// <summary>
    /// Loads an embedded schema resource as a fallback when the original file is not available
    /// </summary>
    private static string LoadEmbeddedSchema(string resourceName)
    {
        // Looks in the assembly that contains this class; the resource name must match the
        // embedded file's manifest name exactly, including namespace and folder segments.
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Embedded resource '{resourceName}' not found");
        // Both reader and stream are disposed when the method returns, after the whole resource
        // has been read into one string.
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Generates contextual follow-up suggestions based on the query, DSL, and schemas
    /// </summary>
    private List<QuerySuggestion> GenerateSuggestions(
        string originalQuery,
        ReadQueryDsl dsl,
        Dictionary<string, EntitySchema>? schemas,
        double confidence)
    {
        // Suggestions are added in a fixed priority order (filter, sorting, limit, date range,
        // related data), and only the first three survive the final Take(3).
        var suggestions = new List<QuerySuggestion>();
        // Lowercased once, invariantly, so the keyword checks for date wording are
        // case-insensitive.
        var queryLower = originalQuery.ToLowerInvariant();

        // The early exit needs confidence of at least 0.9 and a non-null Top below 1000; a null
        // Top fails the pattern, so a query without a limit still gets suggestions.
        if (confidence >= 0.9 && dsl.Top is < 1000)
        {
            // High confidence query - limited room for improvement
            return suggestions;
        }

        // Get schema for the primary entity to suggest important fields
        if (schemas?.TryGetValue(dsl.PrimaryEntity, out var primarySchema) == true)
        {
            // Suggest filters on important but unfiltered fields
            var unfilteredKeyFields = primarySchema.Fields
                .Where(f => f.Type is "string" or "DateTime" or "int" or "bool")
                .Take(3)
                .ToList();

            if (unfilteredKeyFields.Any() && (dsl.Filter == null || confidence < 0.7))
            {
                // Candidate fields are the first three whose type name is exactly string,
                // DateTime, int or bool, in schema order; the suggestion text uses only the first,
                // lowercased.
                var fieldNames = string.Join(", ", unfilteredKeyFields.Select(f => f.Name.ToLowerInvariant()));
                // For a query "open orders" whose first matching field is Status, the text becomes
                // "open orders where status equals [value]".
                suggestions.Add(new QuerySuggestion
                {
                    Text = $"{originalQuery} where {unfilteredKeyFields.First().Name.ToLowerInvariant()} equals [value]",
                    Description = $"Add a filter on {fieldNames} to narrow down results"
                });
            }
        }

        // Suggest sorting if not already sorted
        if (dsl.OrderBy == null || !dsl.OrderBy.Any())
        {
            // An OrderBy that is null or empty both count as unsorted.
            suggestions.Add(new QuerySuggestion
            {
                Text = $"{originalQuery} sorted by [field name]",
                Description = "Add sorting to organize results in a meaningful way"
            });
        }

        // Suggest limiting if not already limited
        if (dsl.Top is null or > 100)
        {
            // Top null or above 100 triggers this, so the default of 1000 always gets a "limit to
            // 50" suggestion.
            suggestions.Add(new QuerySuggestion
            {
                Text = $"{originalQuery} limit to 50",
                Description = "Add a limit to improve performance and focus on top results"
            });
        }

        // Suggest date range filtering for time-based queries
        var hasDateReference = queryLower.Contains("today") || queryLower.Contains("yesterday") ||
            queryLower.Contains("last") || queryLower.Contains("recent") ||
            queryLower.Contains("this week") || queryLower.Contains("this month");

        // Matching is by substring on the lowercased query, so any of the listed words anywhere in
        // the text suppresses the date-range suggestion.
        if (!hasDateReference)
        {
            suggestions.Add(new QuerySuggestion
            {
                Text = $"{originalQuery} from the last 30 days",
                Description = "Add a date range to focus on recent data"
            });
        }

        // Suggest including related information if schema has navigations
        if (schemas?.TryGetValue(dsl.PrimaryEntity, out var schemaForExpands) == true &&
            schemaForExpands.Navigations.Any())
        {
            // Suggested only when the DSL has no expands at all; the first navigation in schema
            // order is offered.
            if (dsl.Expands == null || !dsl.Expands.Any())
            {
                // The entity's navigation list is known to be non-empty here because of the Any
                // check above.
                var firstNav = schemaForExpands.Navigations.First();
                suggestions.Add(new QuerySuggestion
                {
                    Text = $"{originalQuery} including {firstNav.TargetEntity.ToLowerInvariant()} details",
                    Description = $"Include related {firstNav.TargetEntity} data for more context"
                });
            }
        }

        // Return up to 3 most relevant suggestions
        return suggestions.Take(3).ToList();
    }

    /// <summary>
    /// Executes an operation with retry logic for rate limit (429) errors.
    /// Uses exponential backoff between retries.
    /// </summary>
    private async Task<T> ExecuteWithRateLimitRetryAsync<T>(
        Func<Task<T>> operation,
        string operationName,
        CancellationToken cancellationToken)
    {
        // attempt counts failed rate-limited calls; MaxRateLimitRetries is thus the total number
        // of calls, including the first one.
        var attempt = 0;
        var lastRetryAfterSeconds = 0;
        Exception? lastException = null;

        // The loop exits only through a successful return, an exception the filter rejects, or the
        // break after the last allowed attempt.
        while (attempt < MaxRateLimitRetries)
        {
            try
            {
                // The delegate is invoked afresh on each attempt, so every retry sends a new
                // request with the same history and settings.
                return await operation();
            }
            catch (Exception ex) when (IsRateLimitException(ex, out var retryAfter))
            {
                // The when filter runs before the catch is entered; exceptions it rejects
                // propagate unchanged and are never retried.
                attempt++;
                lastException = ex;
                lastRetryAfterSeconds = retryAfter;

                // On the fifth rate-limited failure no further wait is scheduled; control leaves
                // the loop and the dedicated exception is thrown.
                if (attempt >= MaxRateLimitRetries)
                {
                    _logger.LogWarning(
                        "Rate limit exceeded for {Operation}. All {MaxRetries} retry attempts exhausted. Last retry-after: {RetryAfterSeconds}s",
                        operationName,
                        MaxRateLimitRetries,
                        retryAfter);
                    // With Retry-After 10, the waits before attempts two to five are
                    // max(2000,10000), max(4000,10000), max(8000,10000) and max(16000,10000) ms,
                    // i.e. 10 s, 10 s, 10 s, 16 s; the fifth failure then throws.
                    break;
                }

                // Calculate delay with exponential backoff
                // Base delay: 2s, 4s, 8s, 16s, 32s
                var delay = Math.Max(
                    BaseRetryDelayMs * (int)Math.Pow(2, attempt - 1),
                    retryAfter * 1000); // Respect Retry-After header if provided

                // The retry log reports the computed delay and the raw Retry-After so the two
                // sources of the wait can be told apart.
                _logger.LogWarning(
                    "Rate limit (HTTP 429) hit for {Operation}. Attempt {Attempt}/{MaxRetries}. Waiting {DelayMs}ms before retry. Retry-After header: {RetryAfterSeconds}s",
                    operationName,
                    attempt,
                    MaxRateLimitRetries,
                    delay,
                    retryAfter);

                // The wait honours cancellation: a cancelled token throws TaskCanceledException,
                // which leaves this method and releases the semaphore in the caller's finally.
                await Task.Delay(delay, cancellationToken);
            }
        }

        // Throw a rate limit exception that propagates to the caller
        throw new AzureOpenAIRateLimitException(
            $"The AI service is experiencing high demand. Please wait {lastRetryAfterSeconds} seconds and try again.",
            lastRetryAfterSeconds,
            attempt,
            lastException);
    }

    /// <summary>
    /// Determines if an exception is a rate limit (HTTP 429) error and extracts retry-after value
    /// </summary>
    private static bool IsRateLimitException(Exception ex, out int retryAfterSeconds)
    {
        // Ten seconds is the default wait whenever a 429 is seen but no retry hint can be parsed;
        // the out value is also set on the paths that return false.
        retryAfterSeconds = 10;

        // Check ClientResultException (System.ClientModel) for 429 status
        if (ex is System.ClientModel.ClientResultException clientEx && clientEx.Status == 429)
        {
            // The hint is parsed from the exception message text, not from response headers; no
            // recognisable phrase yields the 10-second default.
            retryAfterSeconds = ExtractRetryAfterSeconds(clientEx.Message) ?? 10;
            return true;
        }

        // Check HttpRequestException for 429 status
        if (ex is System.Net.Http.HttpRequestException httpEx && httpEx.Message.Contains("429"))
        {
            // Matched by the text "429" anywhere in the message, with no status check, and always
            // given the 10-second default.
            retryAfterSeconds = 10;
            return true;
        }

        // Check RequestFailedException from Azure SDK
        if (ex is Azure.RequestFailedException azureEx && azureEx.Status == 429)
        {
            // Azure SDK failures are treated like client-model failures: status 429 plus a hint
            // parsed from the message.
            retryAfterSeconds = ExtractRetryAfterSeconds(azureEx.Message) ?? 10;
            return true;
        }

        // Check inner exceptions
        if (ex.InnerException != null)
        {
            // Wrapped exceptions are checked recursively, so a 429 buried in an inner exception
            // still counts; the out value comes from whichever level matched, and any exception
            // with an inner one returns its result here.
            return IsRateLimitException(ex.InnerException, out retryAfterSeconds);
        }

        // Check for AggregateException with any rate limit inside
        if (ex is AggregateException aggEx)
        {
            foreach (var innerEx in aggEx.InnerExceptions)
            {
                if (IsRateLimitException(innerEx, out retryAfterSeconds))
                    return true;
            }
        }

        // Every other failure is reported as not rate-limited, which makes the retry loop rethrow
        // it at once.
        return false;
    }

    /// <summary>
    /// Attempts to extract Retry-After value from error messages like "Please retry after 15 seconds"
    /// </summary>
    private static int? ExtractRetryAfterSeconds(string? message)
    {
        // Null or empty messages give null, so callers apply their own default.
        if (string.IsNullOrEmpty(message))
            return null;

        // Match patterns like "retry after 15 seconds" or "retry-after: 15" or "wait 15 seconds"
        var patterns = new[]
        {
            @"Retry after (\d+) seconds?",
            @"retry-after:\s*(\d+)",
            @"wait (\d+) seconds?"
        };

        // Patterns are tried in order and the first one that matches with a parsable number wins;
        // for "Please retry after 15 seconds", the first pattern matches case-insensitively and 15
        // is returned.
        foreach (var pattern in patterns)
        {
            var match = System.Text.RegularExpressions.Regex.Match(message, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // A digit run too long for int fails TryParse, and the next pattern is tried instead
            // of throwing.
            if (match.Success && int.TryParse(match.Groups[1].Value, out var seconds))
            {
                return seconds;
            }
        }

        // No pattern matched, so the caller keeps its 10-second default.
        return null;
    }
}
