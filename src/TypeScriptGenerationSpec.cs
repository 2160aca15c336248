/*
 * Registers C# model types with TypeGen so that it writes a matching TypeScript definition for
 * each one. The registrations cover the query DSL, chat, raw-query, variation, translation, token
 * usage, schema, summary, streaming, background execution, conversation, saved-query and
 * validation models, taken from the Models, Models.Api and Services namespaces imported here.
 * Classes are emitted as interfaces and the two enums as TypeScript enums.
 */
using Talrenia.AI.ODataQuery.Models;
using Talrenia.AI.ODataQuery.Models.Api;
using Talrenia.AI.ODataQuery.Services;
using TypeGen.Core.SpecGeneration;

namespace Talrenia.AI.ODataQuery;

/// <summary>
/// Subclasses TypeGen's GenerationSpec, whose AddInterface and AddEnum calls record which types the
/// generator emits.
/// </summary>
public class TypeScriptGenerationSpec : GenerationSpec
{
    /// <summary>
    /// TypeGen runs this hook before it writes any files, so a model must be registered here to get
    /// a TypeScript definition.
    /// </summary>
    public override void OnBeforeGeneration(OnBeforeGenerationArgs args)
    {
        // DSL Models
        AddInterface<ReadQueryDsl>();
        // Each AddInterface call emits one TypeScript interface for the named class; the group
        // comments only organize the list and do not change the output.
        AddInterface<FilterDsl>();
        AddInterface<FilterGroupDsl>();
        AddInterface<ConditionDsl>();
        AddInterface<OrderByDsl>();
        AddInterface<ExpandDsl>();
        AddInterface<NestedExpandDsl>();
        AddInterface<AnalysisDsl>();
        AddInterface<LambdaFilterDsl>();
        AddInterface<LambdaConditionDsl>();

        // Chat API Models
        AddInterface<ChatRequest>();
        AddInterface<ChatResponse>();
        AddInterface<QueryInfo>();
        AddInterface<ResultsInfo>();
        AddInterface<ExecutionMetrics>();

        // Raw Query Models
        AddInterface<RawQueryExecutionRequest>();
        AddInterface<RawQueryExecutionResponse>();

        // Variations Models
        AddInterface<VariationsRequest>();
        AddInterface<VariationsResponse>();
        AddInterface<QueryVariation>();

        // Translate Models
        AddInterface<TranslateRequest>();
        AddInterface<TranslateResponse>();
        AddInterface<ExecuteRequest>();
        AddInterface<ExecuteResponse>();
        AddInterface<QuerySuggestion>();

        // Token Usage
        AddInterface<ODataTokenUsage>();

        // Schema Models
        AddInterface<EntitySchema>();
        AddInterface<FieldSchema>();
        AddInterface<NavigationSchema>();

        // Summary Models
        AddInterface<EntitySummary>();
        AddInterface<PageInfo>();
        AddInterface<ResultSummary>();
        AddInterface<FieldStatistics>();

        // Streaming Models
        AddEnum<StreamEventType>();
        AddInterface<StreamEvent>();
        AddInterface<StatusEventData>();
        AddInterface<ToolCallEventData>();
        AddInterface<ToolResultEventData>();
        AddInterface<TextDeltaEventData>();
        AddInterface<ErrorEventData>();

        // Enums
        AddEnum<VariationType>();

        // Background Execution API Models
        AddInterface<ExecutionInitiationResponse>();
        AddInterface<ExecutionStatusResponse>();
        AddInterface<CancellationResponse>();
        AddInterface<HealthCheckResponse>();
        // ApiResponse is generic, so it is registered in its closed form, with object as the type
        // argument.
        AddInterface<ApiResponse<object>>();

        // Conversation API Models
        AddInterface<CreateConversationRequest>();
        AddInterface<CreateConversationResponse>();
        AddInterface<ConversationDetailResponse>();
        AddInterface<ConversationListResponse>();
        AddInterface<ConversationSummary>();
        AddInterface<MessageResponse>();
        AddInterface<AddMessageRequest>();
        AddInterface<AddMessageResponse>();
        AddInterface<UpdateTitleRequest>();

        // Saved Queries API Models
        AddInterface<CreateSavedQueryRequest>();
        AddInterface<SavedQueryResponse>();
        AddInterface<SavedQueryListResponse>();
        AddInterface<UpdateSavedQueryRequest>();
        AddInterface<ResyncSavedQueryRequest>();
        AddInterface<NameAvailabilityResponse>();
        // A new API model needs its own line in the matching group, or the TypeScript side will
        // have no definition for it.
        AddInterface<InstantReplayResult>();

        // Validation
        AddInterface<ODataValidationResult>();
    }
}
