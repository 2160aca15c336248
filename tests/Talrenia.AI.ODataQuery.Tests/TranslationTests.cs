using System.Text.Json;
using Example;
using Microsoft.Extensions.Options;
using Talrenia.AI.ODataQuery.Models;
using Talrenia.AI.ODataQuery.Services;

namespace Talrenia.AI.ODataQuery.Tests;

public sealed class TranslationTests : IDisposable
{
    /// <summary>
    /// A DSL that asks for the Name and CreditLimit of Active customers with a CreditLimit over
    /// 1000, sorted by Name, returning at most 50 rows.
    /// </summary>
    private const string Dsl = """
        {"needsClarification":false,"clarificationQuestion":null,"primaryEntity":"Customer","select":["Name","CreditLimit"],
         "filter":{"logic":"and","conditions":[{"property":"Status","operator":"eq","value":"Active","valueType":null,"lambdaVariable":null,"lambdaCondition":null},
                                               {"property":"CreditLimit","operator":"gt","value":1000,"valueType":"number","lambdaVariable":null,"lambdaCondition":null}],"groups":null},
         "orderBy":[{"property":"Name","direction":"asc"}],"top":50,"skip":null,"expands":null,"analysis":null}
        """;

    /// <summary>
    /// Not readonly, because Translator swaps it for a Shop built without tool discovery.
    /// </summary>
    private Shop _shop = new();

    public void Dispose() => _shop.Dispose();

    private TranslateRequest Request() => new()
    {
        NaturalLanguageQuery = "active customers with a credit limit over 1000",
        AvailableEntities = _shop.Get<EntitySchemaBuilderService>().BuildSchemas(_shop.Get<IOptions<QueryAllowlistOptions>>().Value, _shop.Db)
    };

    private static JsonElement Body(string request) => JsonDocument.Parse(request).RootElement;

    /// <summary>
    /// The discovery mode is fixed when the Shop registers its options. Switching the mode
    /// therefore disposes the current Shop and its database and builds a new one.
    /// </summary>
    private AzureOpenAITranslationService Translator(bool toolDiscovery = true)
    {
        if (!toolDiscovery)
        {
            _shop.Dispose();
            _shop = new Shop(toolDiscovery: false);
        }
        return _shop.Get<AzureOpenAITranslationService>();
    }

    [Fact]
    public async Task TranslateAsync_discovers_with_tools_then_answers_in_the_schema_format()
    {
        var translator = Translator();
        // Four scripted turns: a single tool call, then two tool calls in one turn, then a plain
        // text reply that closes discovery, then the DSL as the answer to the translation phase.
        _shop.Model.CallTools(("EntityDiscovery-get_available_entities", new { }))
            .CallTools(("EntityDiscovery-get_entity_schema", new { entityName = "Customer" }), ("EntityDiscovery-get_field_values", new { entityName = "Customer", fieldName = "Status" }))
            .Reply("Customer has Status and CreditLimit.")
            .Reply(Dsl);

        var response = await translator.TranslateAsync(Request());

        // A DSL that needs no clarification gets a confidence of 0.9, and a complete DSL with a
        // top yields no warnings or suggestions.
        Assert.Equal(("Customer", 0.9, false), (response.Dsl!.PrimaryEntity, response.Confidence, response.NeedsClarification));
        Assert.Empty(response.Warnings);
        Assert.Empty(response.Suggestions);
        var usage = response.TokenUsage!;
        // The three tool calls come from the two tool turns, and the tokens are split between the
        // discovery phase and the translation phase.
        Assert.Equal(3, usage.ToolCallCount);
        Assert.True(usage.DiscoveryPhaseTokens > 0 && usage.TranslationPhaseTokens > 0);
        Assert.Equal(usage.PromptTokens + usage.CompletionTokens, usage.TotalTokens);

        var requests = _shop.Model.Requests;
        // There is one request per scripted turn. The first request advertises the discovery
        // tools, and the third ends with the get_field_values result that holds the counted Active
        // status. The fourth asks for a strict json_schema named ReadQueryDsl and offers no tools.
        Assert.Equal(4, requests.Count);
        Assert.Contains("EntityDiscovery-get_field_values", requests[0]);
        var toolResult = Body(requests[2]).GetProperty("messages").EnumerateArray().Last().GetProperty("content").GetString()!;
        Assert.Contains("\"value\": \"Active\"", toolResult);
        var format = Body(requests[3]).GetProperty("response_format");
        Assert.Equal(("json_schema", "ReadQueryDsl", true), (format.GetProperty("type").GetString(),
            format.GetProperty("json_schema").GetProperty("name").GetString(), format.GetProperty("json_schema").GetProperty("strict").GetBoolean()));
        Assert.False(Body(requests[3]).TryGetProperty("tools", out _));

        // The translated DSL compiles within the allowlist and runs on the database.
        var odata = _shop.Get<DslCompilerService>().Compile(response.Dsl).ODataQuery;
        // Ascending order is written without a direction. The query keeps within the allowlist's
        // limits: a top of 50 against 500, and two predicates against four.
        Assert.Equal("$select=Name,CreditLimit&$filter=Status eq 'Active' and CreditLimit gt 1000&$orderby=Name&$top=50", odata);
        var options = _shop.Get<ODataModelBuilderService>().BuildQueryOptions(odata, _shop.Db.Customers);
        var executed = await _shop.Get<ODataExecutionService>().ExecuteAsync(_shop.Db.Customers, odata, options);
        // Only Ada and Di are Active with a limit over 1000, and they come back sorted by name.
        Assert.Equal(new object?[] { "Ada", "Di" }, executed.Results.Cast<IDictionary<string, object?>>().Select(r => r["Name"]));
    }

    [Fact]
    public async Task Static_schema_mode_lists_the_schemas_in_one_call()
    {
        var translator = Translator(toolDiscovery: false);
        var filter = Dsl.IndexOf("\"filter\"");
        // The reply is the DSL with its filter set to null, built from the text before "filter"
        // and everything from "orderBy" onward, and with top set to null as well.
        _shop.Model.Reply(Dsl[..filter] + "\"filter\":null," + Dsl[Dsl.IndexOf("\"orderBy\"")..].Replace("\"top\":50", "\"top\":null"));

        var response = await translator.TranslateAsync(Request());

        Assert.Equal(("Customer", "Query translated successfully"), (response.Dsl!.PrimaryEntity, response.Explanation));
        // Without a top, the response gives a warning and three suggestions built from the query
        // text: a filter on the first fields, a limit of 50 and a date range.
        Assert.Equal("No limit specified or limit is very high. Consider adding a reasonable 'top' value.", Assert.Single(response.Warnings));
        Assert.Equal(new[] { "active customers with a credit limit over 1000 where id equals [value]",
            "active customers with a credit limit over 1000 limit to 50", "active customers with a credit limit over 1000 from the last 30 days" },
            response.Suggestions.Select(s => s.Text));
        Assert.Equal("Add a filter on id, name, status to narrow down results", response.Suggestions[0].Description);
        Assert.True(response.TokenUsage!.TotalTokens > 0);
        // Static mode makes one request. Its system message lists each schema's description, its
        // fields with type and description, and its navigations with the fields of their target.
        var system = Body(Assert.Single(_shop.Model.Requests)).GetProperty("messages")[0].GetProperty("content").GetString()!;
        Assert.Contains("Customer:\n  Description: A customer account", system);
        Assert.Contains("    - Status (string): Account status: Active, Inactive or Suspended", system);
        Assert.Contains("    - Orders → Order (OneToMany)\n      Available fields on Order: Id, CustomerId, Total, OrderDate", system);
    }

    [Fact]
    public async Task Error_feedback_carries_the_previous_dsl_and_the_error()
    {
        var translator = Translator(toolDiscovery: false);
        _shop.Model.Reply(Dsl);

        await translator.TranslateWithErrorFeedbackAsync(Request(), Library.Dsl(Dsl), "Field 'Nme' not allowed");

        // The second message is the user's. It carries the error and the previous DSL, serialized
        // with camelCase names and indentation.
        var user = Body(_shop.Model.Requests[0]).GetProperty("messages")[1].GetProperty("content").GetString()!;
        Assert.Contains("A previous translation attempt failed with this error:\nError: Field 'Nme' not allowed", user);
        Assert.Contains("\"primaryEntity\": \"Customer\"", user);
    }

    [Fact]
    public async Task A_clarification_reply_asks_the_user()
    {
        var translator = Translator();
        // Even in tool mode, a first reply without tool calls ends discovery. A clarification DSL
        // then gives a confidence of 0 and no Dsl.
        _shop.Model.Reply("Need a period.").Reply("""{"needsClarification":true,"clarificationQuestion":"Which period?","primaryEntity":""}""");

        var response = await translator.TranslateAsync(Request());

        Assert.Equal((true, "Which period?", 0.0, null), (response.NeedsClarification, response.ClarificationQuestion, response.Confidence, response.Dsl));
        Assert.Equal(0, response.TokenUsage!.ToolCallCount);
    }

    [Fact]
    public async Task A_rate_limit_is_retried_with_backoff()
    {
        var translator = Translator(toolDiscovery: false);
        // One 429 response with a 1 ms retry-after is followed by a normal reply, so the retry
        // succeeds on the second request.
        _shop.Model.Fail(429, "Rate limit reached. Please retry after 1 second.", retryAfterMs: 1).Reply(Dsl);

        var response = await translator.TranslateAsync(Request());

        Assert.Equal("Customer", response.Dsl!.PrimaryEntity);
        Assert.Equal(2, _shop.Model.Requests.Count);
    }

    [Fact]
    public async Task Rate_limits_past_every_retry_end_in_a_rate_limit_exception()
    {
        var translator = Translator(toolDiscovery: false);
        // Five 429 responses exhaust the retries. The exception reports five attempts and a wait
        // of one second, and PendingTurns of 0 shows that every queued failure was used.
        _shop.Model.Fail(429, "Rate limit reached. Please retry after 1 second.", retryAfterMs: 1, times: 5);

        var error = await Assert.ThrowsAsync<AzureOpenAIRateLimitException>(() => translator.TranslateAsync(Request()));

        Assert.Equal((1, 5), (error.RetryAfterSeconds, error.AttemptsMade));
        Assert.Equal("The AI service is experiencing high demand. Please wait 1 seconds and try again.", error.Message);
        Assert.Equal(0, _shop.Model.PendingTurns);
    }
}
