namespace Talrenia.AI.ODataQuery.Models.Api;

// API models named only by TypeScriptGenerationSpec; no line of the library reads or writes a
// member of them, so they stay empty here.
public class ApiResponse<T> { }
public class ExecutionInitiationResponse { }
public class ExecutionStatusResponse { }
public class CancellationResponse { }
public class HealthCheckResponse { }

// Conversation API
public class CreateConversationRequest { }
public class CreateConversationResponse { }
public class ConversationDetailResponse { }
public class ConversationListResponse { }
public class ConversationSummary { }
public class MessageResponse { }
public class AddMessageRequest { }
public class AddMessageResponse { }
public class UpdateTitleRequest { }

// Saved Queries API
public class CreateSavedQueryRequest { }
public class SavedQueryResponse { }
public class SavedQueryListResponse { }
public class UpdateSavedQueryRequest { }
public class ResyncSavedQueryRequest { }
public class NameAvailabilityResponse { }
public class InstantReplayResult { }
