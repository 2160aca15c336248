/*
 * Runs one natural-language query end to end against a scripted chat model. Given the arguments
 * typescript and a folder, it instead only writes the TypeScript models and exits. The query path
 * builds a per-process SQLite file and registers the shop context, the model endpoint and the
 * query allow list in one service collection. It then seeds the data, queues the model's tool
 * calls, runs the orchestrator from a scope and prints the response and the event types. The
 * model's turns are queued before ExecuteQueryAsync runs.
 */
using System.Text.Json;
using AzureOpenAI;
using Example;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.SemanticKernel;
using Talrenia.AI.ODataQuery;
using Talrenia.AI.ODataQuery.Models;
using Talrenia.AI.ODataQuery.Services;
using TypeGen.Core.Generator;

// dotnet run --project example -- typescript <folder>: writes the TypeScript models.
if (args.Length == 2 && args[0] == "typescript")
{
    // The second argument is the output folder; the program returns here before any database file
    // or model is created.
    Console.WriteLine($"Wrote {new Generator().Generate(new TypeScriptGenerationSpec(), args[1])}");
    return;
}

// The Azure OpenAI stand-in plays the model; its turns are scripted below.
using var model = new ChatCompletionsStandIn();
// The process id in the name gives concurrent runs separate files; the file is deleted after the
// results are printed.
var databasePath = Path.Combine(Path.GetTempPath(), $"odataquery-example-{Environment.ProcessId}.db");

var services = new ServiceCollection();
services.AddDbContext<ShopContext>(options => ShopContext.Configure(options, databasePath));
// The options and the kernel's chat service point at the same endpoint and key, so every chat
// request reaches the scripted model.
services.Configure<AzureOpenAIOptions>(options =>
{
    options.Endpoint = model.Endpoint;
    options.ApiKey = "example-key";
    options.DeploymentName = "example";
});
services.AddKernel().AddAzureOpenAIChatCompletion("example", model.Endpoint, "example-key");
// Customer exposes every field except Secret and the Orders collection, which stays reachable only
// as a navigation of depth 1; Order exposes just four fields, and all its navigations go one level
// deep.
services.AddODataQuery<ShopContext>(allowlist => allowlist
    .SetLimits(maxTop: 500, maxExpandDepth: 2, maxPredicates: 10)
    .Entity<Customer>(entity => entity
        .Fields(fields => fields.AllowAll().Deny(c => c.Secret, c => c.Orders))
        .Navigations(navigations => navigations.With<Order>(c => c.Orders, nav => nav.MaxDepth(1)))
        .Synonyms("client", "account"))
    .Entity<Order>(entity => entity
        .Fields(fields => fields.DenyAllExcept(o => o.Id, o => o.CustomerId, o => o.Total, o => o.OrderDate))
        .Navigations(navigations => navigations.AllowAll(1))));

await using var provider = services.BuildServiceProvider();
using var scope = provider.CreateScope();
// The orchestrator is registered per scope, so it and the context both come from this scope rather
// than the root provider.
var db = scope.ServiceProvider.GetRequiredService<ShopContext>();
db.Seed();

const string question = "active customers with a credit limit over 1000";
// Each CallTools call scripts one turn, in order: list entities, check which Status values exist,
// query active customers, narrow them with a C# predicate, then finalize. Tool names are the
// plugin and function joined by a hyphen.
model
    .CallTools(("EntityDiscovery-get_available_entities", new { }))
    .CallTools(("EntityDiscovery-get_field_values", new { entityName = "Customer", fieldName = "Status" }))
    .CallTools(("QueryExecution-execute_odata_query",
        new { entityName = "Customer", filter = "Status eq 'Active'", select = "Id,Name,Status,CreditLimit" }))
    .CallTools(("CodeExecution-ExecuteFilter", new { predicate = "x.CreditLimit > 1000" }))
    .CallTools(("Finalize-FinalizeWithCodeResults", new { explanation = "Active customers with a credit limit over 1000" }));

// SynchronousProgress appends on the reporting thread, so once the await finishes the list holds
// the events in report order.
var events = new List<StreamEvent>();
var orchestrator = scope.ServiceProvider.GetRequiredService<ODataQueryOrchestrator<ShopContext>>();
var response = await orchestrator.ExecuteQueryAsync(question, db, progress: new SynchronousProgress(events.Add));

var json = new JsonSerializerOptions { WriteIndented = true };
Console.WriteLine($"Question:  {question}");
Console.WriteLine($"Success:   {response.IsSuccessful} {response.ErrorMessage}");
Console.WriteLine($"OData:     {response.ODataQuery}");
Console.WriteLine($"C# filter: {response.GeneratedCode}");
Console.WriteLine($"Tools:     {string.Join(", ", response.AgentToolCalls)}");
Console.WriteLine($"Events:    {string.Join(", ", events.Select(e => e.Type))}");
Console.WriteLine($"Records:   {JsonSerializer.Serialize(response.Results, json)}");
File.Delete(databasePath);

/// <summary>
/// Reports each event on the caller's thread, in order.
/// </summary>
internal sealed class SynchronousProgress(Action<StreamEvent> report) : IProgress<StreamEvent>
{
    /// <summary>
    /// Unlike Progress&lt;T&gt;, no synchronization context is captured, so the delegate runs
    /// inline on the reporting thread.
    /// </summary>
    public void Report(StreamEvent value) => report(value);
}
