/*
 * Drives AnalysisAgentService.ExecuteAsync against a scripted chat endpoint. Each test queues tool
 * calls and replies on _model, runs Analyze over three fixed customers, then checks the returned
 * records, FinalizationSource, Explanation, warnings and IterationsUsed. ToolAnswer reads back the
 * JSON a tool returned, taken from the next request the agent sent to the model. xUnit builds a
 * new instance for each test, and Dispose releases _model, so queued steps never carry over
 * between tests.
 */
using System.Text.Json;
using AzureOpenAI;
using Example;
using Microsoft.SemanticKernel;
using Talrenia.AI.ODataQuery.Services;

namespace Talrenia.AI.ODataQuery.Tests;

public sealed class AnalysisAgentTests : IDisposable
{
    /// <summary>
    /// Requests holds each request body as JSON text, in send order. Index 0 is the first prompt,
    /// and index n is the request sent after the n-th queued tool call was answered.
    /// </summary>
    private readonly ChatCompletionsStandIn _model = new();

    public void Dispose() => _model.Dispose();

    /// <summary>
    /// The limits 5000, 800 and 2500 are chosen so results can be traced: "CreditLimit &gt; 1000"
    /// keeps Ada and Cy, and "Status == Active" keeps Ada and Bo. The kernel is pointed at
    /// _model.Endpoint, so every chat call goes to the queued steps.
    /// </summary>
    private Task<AnalysisAgentResult> Analyze() => Library.Get<AnalysisAgentService>().ExecuteAsync(new AnalysisAgentRequest
    {
        UserQuery = "customers with a credit limit over 1000",
        AnalysisDescription = "keep limits over 1000",
        RequiredFields = new() { "CreditLimit" },
        Results = new List<object>
        {
            new Customer { Id = 1, Name = "Ada", Status = "Active", CreditLimit = 5000 },
            new Customer { Id = 2, Name = "Bo", Status = "Active", CreditLimit = 800 },
            new Customer { Id = 3, Name = "Cy", Status = "Inactive", CreditLimit = 2500 }
        },
        EntityType = typeof(Customer),
        EntityName = "Customer",
        Kernel = Kernel.CreateBuilder().AddAzureOpenAIChatCompletion("test", _model.Endpoint, "test-key").Build()
    });

    /// <summary>
    /// Casts every result to Customer, so it only suits finalizations that return records; the
    /// summary test reads its single record directly instead.
    /// </summary>
    private static string Names(AnalysisAgentResult result) => string.Join(",", result.Results.Cast<Customer>().Select(c => c.Name));

    /// <summary>
    /// The last message of a recorded request is the tool output answering the call queued just
    /// before that request.
    /// </summary>
    private string ToolAnswer(int request) =>
        JsonDocument.Parse(_model.Requests[request]).RootElement.GetProperty("messages").EnumerateArray().Last().GetProperty("content").GetString()!;

    [Fact]
    public async Task ExecuteAsync_explores_previews_filters_and_finalizes_with_code_results()
    {
        // All five tool rounds and the closing text are handled inside one agent iteration, which
        // is why IterationsUsed is asserted as 1 below.
        _model.CallTools(("DataExploration-GetStatistics", new { fieldName = "CreditLimit" }))
            .CallTools(("FilterPreview-PreviewFilter", new { expression = "x.Status == \"Active\"" }))
            .CallTools(("FilterPreview-CompareFilters", new { expressions = "x.CreditLimit > 1000|x.Name ==" }))
            .CallTools(("CodeExecution-ExecuteFilter", new { predicate = "x.CreditLimit > 1000" }))
            .CallTools(("Finalize-FinalizeWithCodeResults", new { explanation = "limits over 1000" }))
            .Reply("Done.");

        var result = await Analyze();

        Assert.True(result.IsSuccessful, result.ErrorMessage);
        // FinalizeWithCodeResults returns the two records kept by ExecuteFilter (Ada 5000, Cy
        // 2500), not all three originals.
        Assert.Equal(("Ada,Cy", "CodeExecution", "limits over 1000", 1), (Names(result), result.FinalizationSource, result.Explanation, result.IterationsUsed));
        // The first prompt carries the AnalysisDescription under an "Analysis Required" heading.
        Assert.Contains("**Analysis Required:** keep limits over 1000", _model.Requests[0]);
        Assert.Contains("\"max\": 5000", ToolAnswer(1));
        var preview = JsonDocument.Parse(ToolAnswer(2)).RootElement;
        // Two of three records are Active: 2 / 3 = 66.666..., reported to one decimal as 66.7.
        Assert.Equal((true, 2, 66.7), (preview.GetProperty("success").GetBoolean(), preview.GetProperty("matchCount").GetInt32(), preview.GetProperty("matchPercentage").GetDouble()));
        var compared = JsonDocument.Parse(ToolAnswer(3)).RootElement.GetProperty("comparisons");
        // The "|" separated expressions are evaluated one by one. The malformed "x.Name ==" gives
        // 0 matches and success false for its own entry without failing the valid one.
        Assert.Equal(new[] { (2, true), (0, false) }, compared.EnumerateArray().Select(c => (c.GetProperty("matchCount").GetInt32(), c.GetProperty("success").GetBoolean())));
    }

    [Fact]
    public async Task Original_results_are_blocked_while_code_results_exist_until_forced()
    {
        // The first FinalizeWithOriginalResults comes after ExecuteFilter has kept 2 records, so
        // it is refused. Only the repeat with forceOriginal true goes through.
        _model.CallTools(("CodeExecution-ExecuteFilter", new { predicate = "x.CreditLimit > 1000" }))
            .CallTools(("Finalize-FinalizeWithOriginalResults", new { explanation = "all" }))
            .CallTools(("Finalize-FinalizeWithOriginalResults", new { explanation = "all", forceOriginal = true }))
            .Reply("Done.");

        var result = await Analyze();

        Assert.Equal(("Ada,Bo,Cy", "Original"), (Names(result), result.FinalizationSource));
        // ToolAnswer(2) is the reply to the first, unforced finalize call; its warning states how
        // many code results exist.
        Assert.StartsWith("BLOCKED: You have 2 results", JsonDocument.Parse(ToolAnswer(2)).RootElement.GetProperty("warning").GetString());
    }

    /// <summary>
    /// In "2, x,0,9" the non-number x and the out-of-range 9 are skipped, spaces are tolerated and
    /// the given order is kept, giving Cy,Ada. FinalizeWithTop takes records in input order.
    /// FinalizeWithCodeResults with no prior code run falls back to the original records.
    /// </summary>
    [Theory]
    [InlineData("Finalize-FinalizeWithIndices", """{"indices":"2, x,0,9"}""", "IndexSelection", "Cy,Ada")]
    [InlineData("Finalize-FinalizeWithTop", """{"count":2}""", "TopN", "Ada,Bo")]
    [InlineData("Finalize-FinalizeWithCodeResults", "{}", "Original", "Ada,Bo,Cy")]
    public async Task Records_can_be_finalized_by_index_or_top(string tool, string arguments, string source, string names)
    {
        // The arguments are passed as a parsed JsonElement so each row can supply its own JSON
        // shape.
        _model.CallTools((tool, JsonDocument.Parse(arguments).RootElement)).Reply("Done.");

        var result = await Analyze();

        Assert.Equal((source, names), (result.FinalizationSource, Names(result)));
    }

    [Fact]
    public async Task A_summary_finalizes_with_one_summary_record()
    {
        _model.CallTools(("Finalize-FinalizeWithSummary", new { summary = "Two customers exceed 1000", count = 2 })).Reply("Done.");

        var result = await Analyze();

        // A summary replaces the records with one SummaryResult. TotalRecordsAnalyzed is the input
        // count of 3, while Count echoes the model's value of 2.
        var summary = Assert.IsType<Plugins.SummaryResult>(Assert.Single(result.Results));
        Assert.Equal(("Summary", "Two customers exceed 1000", 2, 3), (result.FinalizationSource, result.Explanation, summary.Count, summary.TotalRecordsAnalyzed));
    }

    [Fact]
    public async Task A_text_reply_without_finalize_returns_the_original_results()
    {
        // A plain text reply ends the loop after one iteration, keeps the original records and
        // adds one warning.
        _model.Reply("They all look fine.");

        var result = await Analyze();

        Assert.Equal(("Ada,Bo,Cy", 1), (Names(result), result.IterationsUsed));
        Assert.Equal("Agent did not call a finalization function", Assert.Single(result.Warnings));
    }

    [Fact]
    public async Task The_iteration_limit_returns_the_last_code_results()
    {
        // The code run leaves Bo as the current code results. The fifteen empty replies that
        // follow neither finalize nor end the loop, so the limit of 15 is reached and those code
        // results are returned.
        _model.CallTools(("CodeExecution-ExecuteFilter", new { predicate = "x.Name == \"Bo\"" }));
        for (var i = 0; i < 15; i++) _model.Reply(null);

        var result = await Analyze();

        Assert.Equal(("Bo", 15), (Names(result), result.IterationsUsed));
        Assert.Equal("Maximum iterations (15) reached", Assert.Single(result.Warnings));
    }

    [Theory]
    [InlineData("CodeExecution-ExecuteCode", "code", "result = System.IO.File.ReadAllLines(\"customers.csv\");")]
    [InlineData("FilterPreview-PreviewFilter", "expression", "System.IO.File.Exists(\"customers.csv\")")]
    public async Task Code_that_touches_files_is_refused_by_the_tools(string tool, string argument, string code)
    {
        // The argument is keyed by each tool's own parameter name, code or expression.
        _model.CallTools((tool, new Dictionary<string, string> { [argument] = code })).Reply("Done.");

        await Analyze();

        var answer = JsonDocument.Parse(ToolAnswer(1)).RootElement;
        Assert.False(answer.GetProperty("success").GetBoolean());
        // The tools report the refusal as JSON with success false rather than throwing to the
        // agent.
        Assert.StartsWith("Script is insecure and cannot be run: Forbidden type: File", answer.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Code_that_runs_past_its_token_times_out()
    {
        // The plugin is built directly with a single record and no agent, so only ExecuteCode's
        // own handling of cancellation is exercised.
        var plugin = new Plugins.CodeExecutionPlugin(new Scripting.CSharpScriptingService(), new List<object> { 1 }, "Customer", "");
        // The loop would run for billions of steps. The one-second token stops it, and the plugin
        // answers with the timeout error text asserted below.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(1));

        var answer = JsonDocument.Parse(await plugin.ExecuteCode("long n = 0; while (n < 4_000_000_000) n++; result = n;", cancellation.Token)).RootElement;

        Assert.Equal("Code execution timed out after 30 seconds", answer.GetProperty("error").GetString());
    }
}
