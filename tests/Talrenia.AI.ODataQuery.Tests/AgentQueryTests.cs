using System.Text.Json;
using Example;
using Talrenia.AI.ODataQuery.Models;
using Talrenia.AI.ODataQuery.Services;

namespace Talrenia.AI.ODataQuery.Tests;

public sealed class AgentQueryTests : IDisposable
{
    private const string Question = "active customers with a credit limit over 1000";
    private readonly Shop _shop = new();
    /// <summary>
    /// Filled in report order. Tests index into it by position, so event order is part of what they
    /// check.
    /// </summary>
    private readonly List<StreamEvent> _events = new();

    public void Dispose() => _shop.Dispose();

    private Task<OrchestratedResponse> Ask() =>
        _shop.Get<ODataQueryOrchestrator<ShopContext>>().ExecuteQueryAsync(Question, _shop.Db, progress: new Progress(_events.Add));

    /// <summary>
    /// Report calls the action at once on the reporting thread. System's Progress&lt;T&gt; would
    /// instead post each callback to a captured context or the thread pool, and _events could then
    /// still be filling after ExecuteQueryAsync returns.
    /// </summary>
    private sealed class Progress(Action<StreamEvent> report) : IProgress<StreamEvent>
    {
        public void Report(StreamEvent value) => report(value);
    }

    /// <summary>
    /// The model names tools as Plugin-Function. The response's AgentToolCalls lists them as
    /// Plugin.Function.
    /// </summary>
    private void ScriptQuery() => _shop.Model.CallTools(("QueryExecution-execute_odata_query",
        new { entityName = "Customer", filter = "Status eq 'Active'", select = "Id,Name,CreditLimit" }));

    /// <summary>
    /// Each result is cast to a string-keyed dictionary and read at "Name", so a result of any
    /// other shape throws here rather than failing an assertion.
    /// </summary>
    private static string Names(OrchestratedResponse response) =>
        string.Join(",", response.Results.Select(r => ((IDictionary<string, object?>)r)["Name"]));

    [Fact]
    public async Task ExecuteQuery_runs_the_tools_the_model_calls_and_returns_the_finalized_records()
    {
        // Five turns, five iterations. The Active query returns three customers
        // (PreFilterRecordCount 3), and the credit predicate keeps Ada and Di.
        _shop.Model.CallTools(("EntityDiscovery-get_available_entities", new { }))
            .CallTools(("EntityDiscovery-get_field_values", new { entityName = "Customer", fieldName = "Status" }));
        ScriptQuery();
        _shop.Model.CallTools(("CodeExecution-ExecuteFilter", new { predicate = "x.CreditLimit > 1000" }))
            .CallTools(("Finalize-FinalizeWithCodeResults", new { explanation = "filtered" }));

        var response = await Ask();

        Assert.True(response.IsSuccessful, response.ErrorMessage);
        Assert.Equal("Ada,Di", Names(response));
        // The call gave no top or skip, so $top=100&$skip=0 and Dsl.Top 100 are the values the
        // test expects the run to add by itself.
        Assert.Equal(("$select=Id,Name,CreditLimit&$filter=Status eq 'Active'&$top=100&$skip=0", "Customer", 100),
            (response.ODataQuery, response.Dsl.PrimaryEntity, response.Dsl.Top));
        Assert.Equal((true, "result = data.Where(x => x.CreditLimit > 1000).ToList();", 3, "CodeExecution", 5, "filtered"),
            (response.UsedCodeExecution, response.GeneratedCode, response.PreFilterRecordCount, response.AgentFinalizationSource, response.AgentIterationsUsed, response.Explanation));
        Assert.Equal(new[] { "EntityDiscovery.get_available_entities", "EntityDiscovery.get_field_values", "QueryExecution.execute_odata_query",
            "CodeExecution.ExecuteFilter", "Finalize.FinalizeWithCodeResults" }, response.AgentToolCalls);
        // Two Status events open the run, a Status at index 8 (step query_complete) follows the
        // query's result, and one closes it. Each of the five tools adds a ToolCall then a
        // ToolResult, which gives 14 events.
        Assert.Equal("Status,Status,ToolCall,ToolResult,ToolCall,ToolResult,ToolCall,ToolResult,Status,ToolCall,ToolResult,ToolCall,ToolResult,Status",
            string.Join(",", _events.Select(e => e.Type)));
        Assert.Equal("query_complete", ((StatusEventData)_events[8].Data!).Step);
        Assert.Contains("\\u0022Active\\u0022", ((ToolResultEventData)_events[5].Data!).Summary!.Replace("\"", "\\u0022"));

        // Each tool ran once: one request a turn, and the later tools were offered only after the query.
        var requests = _shop.Model.Requests;
        Assert.Equal(5, requests.Count);
        // requests[2] is the request the query call answered, so requests[3] is the first one sent
        // after query results exist.
        Assert.DoesNotContain("Finalize-FinalizeWithCodeResults", requests[2]);
        Assert.Contains("Finalize-FinalizeWithCodeResults", requests[3]);
        Assert.Contains("DataExploration-GetStatistics", requests[3]);
    }

    [Fact]
    public async Task Code_after_a_second_query_runs_over_the_second_querys_results()
    {
        // The Active query returns three customers and the Inactive one returns only Cy. A
        // PreFilterRecordCount of 1 shows the filter ran over the later result set.
        ScriptQuery();
        _shop.Model.CallTools(("QueryExecution-execute_odata_query", new { entityName = "Customer", filter = "Status eq 'Inactive'", select = "Id,Name,CreditLimit" }))
            .CallTools(("CodeExecution-ExecuteFilter", new { predicate = "x.CreditLimit > 1000" }))
            .CallTools(("Finalize-FinalizeWithCodeResults", new { explanation = "filtered" }));

        var response = await Ask();

        Assert.Equal(("Cy", 1), (Names(response), response.PreFilterRecordCount));
    }

    [Fact]
    public async Task The_non_generic_orchestrator_runs_the_agent_through_the_factory()
    {
        ScriptQuery();
        // A count of 1 keeps the first of the three Active customers, Ada. No code ran, so
        // UsedCodeExecution stays false.
        _shop.Model.CallTools(("Finalize-FinalizeWithTop", new { count = 1 }));

        var response = await _shop.Get<ODataQueryOrchestrator>().ExecuteQueryAsync(Question, _shop.Db);

        Assert.True(response.IsSuccessful, response.ErrorMessage);
        Assert.Equal(("Ada", "TopN", false), (Names(response), response.AgentFinalizationSource, response.UsedCodeExecution));
    }

    [Fact]
    public async Task A_text_reply_after_a_query_is_nudged_then_the_query_results_are_returned()
    {
        ScriptQuery();
        // One query turn plus 22 text replies makes 23 iterations. The test expects the run to
        // stop after the 22nd reply and return all three queried customers, with confidence 0.7
        // and the last reply as Explanation.
        for (var i = 0; i < 22; i++) _shop.Model.Reply($"Here you are {i}");

        var response = await Ask();

        Assert.True(response.IsSuccessful);
        Assert.Equal(("Ada,Bo,Di", 0.7, 23, "Here you are 21"), (Names(response), response.Confidence, response.AgentIterationsUsed, response.Explanation));
        Assert.Equal("Agent did not call a finalization function - results auto-returned", Assert.Single(response.Errors));
        // Requests[2] follows the first text reply after the query, so the nudge must already be
        // in it.
        Assert.Contains("You have query results but haven't finalized", _shop.Model.Requests[2]);
        Assert.Contains(StreamEventType.TextDelta, _events.Select(e => e.Type));
        Assert.Empty(response.Suggestions);
    }

    [Theory]
    [InlineData("Which customers do you mean?", true, 0.3, null)]
    [InlineData("I cannot answer that.", false, 0.2, "Agent could not process the query. I cannot answer that.")]
    public async Task A_text_reply_before_any_query_asks_back_or_fails(string reply, bool clarification, double confidence, string? error)
    {
        // Only one turn is queued, so the run must end on this reply without another request.
        _shop.Model.Reply(reply);

        var response = await Ask();

        Assert.False(response.IsSuccessful);
        // For a question, ClarificationQuestion echoes the reply and ErrorMessage stays null. For
        // the other row, ErrorMessage wraps the reply and no question is set.
        Assert.Equal((clarification, clarification ? reply : null, confidence, error),
            (response.NeedsClarification, response.ClarificationQuestion, response.Confidence, response.ErrorMessage));
    }

    [Fact]
    public async Task A_failing_tool_sends_its_error_back_to_the_model()
    {
        // The drop_table call is expected to fail as a tool. Its error goes back to the model,
        // whose text reply then becomes a clarification.
        _shop.Model.CallTools(("QueryExecution-drop_table", new { name = "Customer" })).Reply("Which table?");

        var response = await Ask();

        Assert.True(response.NeedsClarification);
        var failed = (ToolResultEventData)_events.Single(e => e.Type == StreamEventType.ToolResult).Data!;
        Assert.False(failed.Success);
        // Requests[1] is the request sent after the failed call, and its last message must be the
        // tool message carrying that error.
        var tool = JsonDocument.Parse(_shop.Model.Requests[1]).RootElement.GetProperty("messages").EnumerateArray().Last();
        Assert.Equal("tool", tool.GetProperty("role").GetString());
        Assert.StartsWith("Error: ", tool.GetProperty("content").GetString());
    }

    [Fact]
    public async Task At_the_iteration_limit_the_query_results_come_back_with_suggestions()
    {
        ScriptQuery();
        // One query plus 24 count calls fills the 25 iterations. The Reply is queued as a 26th
        // turn: a fenced JSON list of two suggestions, which is expected to be parsed into
        // Suggestions.
        for (var i = 0; i < 24; i++) _shop.Model.CallTools(("QueryExecution-get_last_query_count", new { }));
        _shop.Model.Reply("```json\n[{\"text\": \"active customers in Oslo\", \"description\": \"narrower\"}, {\"text\": \"b\", \"description\": \"c\"}]\n```");

        var response = await Ask();

        Assert.True(response.IsSuccessful);
        Assert.Equal((25, 0.6, "Ada,Bo,Di"), (response.AgentIterationsUsed, response.Confidence, Names(response)));
        Assert.Equal("Maximum iterations (25) reached", Assert.Single(response.Errors));
        Assert.Equal(("active customers in Oslo", "narrower"), (response.Suggestions[0].Text, response.Suggestions[0].Description));
        Assert.Equal(2, response.Suggestions.Count);
        // The last request, the one the suggestion Reply answers, is expected to list the entity's
        // fields as "Name (type)".
        var prompt = _shop.Model.Requests[^1];
        Assert.Contains("CreatedDate (DateTime)", prompt);
        Assert.Contains("Name (string)", prompt);
    }

    [Fact]
    public async Task Loaded_business_rules_join_the_prompt_and_the_tools()
    {
        // Each run gets a fresh temporary folder holding one markdown rule, and Shop is built over
        // it so that the rule is loaded at startup.
        var folder = Directory.CreateTempSubdirectory("rules").FullName;
        File.WriteAllText(Path.Combine(folder, "credit.md"), "# Credit\n\nActive means paying.\n");
        using var shop = new Shop(folder);
        shop.Model.CallTools(("BusinessRules-search_business_rules", new { query = "credit" })).Reply("I cannot answer that.");

        await shop.Get<ODataQueryOrchestrator<ShopContext>>().ExecuteQueryAsync(Question, shop.Db);

        // The rule's heading and body are expected in the first request as one bullet, with the
        // heading in bold.
        Assert.Contains("- **Credit**: Active means paying.", shop.Model.Requests[0]);
        // Requests[1] follows the search call, so its last message is the tool result, which must
        // carry the rule text.
        Assert.Contains("Active means paying", JsonDocument.Parse(shop.Model.Requests[1]).RootElement.GetProperty("messages").EnumerateArray().Last().GetProperty("content").GetString());
        Directory.Delete(folder, true);
    }
}
