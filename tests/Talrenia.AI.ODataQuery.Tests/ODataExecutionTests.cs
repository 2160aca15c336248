/*
 * Runs OData query strings against the seeded Customers set through the model builder and
 * execution service, and drives the query-execution plugin that the model calls as a tool. Each
 * test gets its own Shop, because xUnit builds a new class instance per test and Dispose deletes
 * that Shop's database file. Execute builds the query options first and then passes the same query
 * text and options to ExecuteAsync. The plugin tests read the plugin's JSON replies and the
 * last-result state it keeps between calls.
 */
using System.Text.Json;
using Example;
using Talrenia.AI.ODataQuery.Models;
using Talrenia.AI.ODataQuery.Plugins;
using Talrenia.AI.ODataQuery.Services;

namespace Talrenia.AI.ODataQuery.Tests;

public sealed class ODataExecutionTests : IDisposable
{
    private readonly Shop _shop = new();

    public void Dispose() => _shop.Dispose();

    /// <summary>
    /// The options must come from the same source that the query then runs on, so both calls use
    /// the one Customers set from the Shop's scoped context.
    /// </summary>
    private Task<ExecuteResponse> Execute(string query, bool includeCount = false)
    {
        var source = _shop.Db.Customers;
        var options = _shop.Get<ODataModelBuilderService>().BuildQueryOptions(query, source);
        return _shop.Get<ODataExecutionService>().ExecuteAsync(source, query, options, includeCount);
    }

    /// <summary>
    /// The factory returns the interface, so the cast is needed to reach the plugin's Last* members
    /// that the tests inspect.
    /// </summary>
    private QueryExecutionPlugin<ShopContext> Plugin() =>
        (QueryExecutionPlugin<ShopContext>)_shop.Get<IQueryExecutionPluginFactory>().Create(_shop.Services, _shop.Db);

    [Fact]
    public async Task ExecuteAsync_runs_filter_order_and_paging_with_the_filtered_count()
    {
        // Three customers are Active. Sorting them by CreditLimit descending, skipping one and
        // taking two gives Di and Bo, while TotalCount stays 3 because the count follows the
        // filter and not the paging. With no filter the count is 5, and without includeCount it
        // stays null.
        var response = await Execute("$filter=Status eq 'Active'&$orderby=CreditLimit desc&$top=2&$skip=1", includeCount: true);

        Assert.True(response.IsSuccessful, response.ErrorMessage);
        Assert.Equal(new[] { "Di", "Bo" }, response.Results.Cast<Customer>().Select(c => c.Name));
        Assert.Equal(3, response.TotalCount);
        Assert.Equal(5, (await Execute("$top=1", includeCount: true)).TotalCount);
        Assert.Null((await Execute("$top=1")).TotalCount);
    }

    [Fact]
    public async Task ExecuteAsync_unwraps_select_and_expand_into_dictionaries()
    {
        // With $select or $expand the rows are no longer Customer objects but dictionaries keyed
        // by property name. The expanded Orders arrive as a sequence of such dictionaries, sorted
        // by the nested $orderby so that 900 comes before 120. The CSV header takes its names from
        // the dictionary keys, and the test sorts them because it does not rely on their order.
        var response = await Execute("$select=Name&$expand=Orders($select=Total;$orderby=Total desc)&$filter=Name eq 'Ada'");

        var record = Assert.IsAssignableFrom<IDictionary<string, object?>>(Assert.Single(response.Results));
        Assert.Equal("Ada", record["Name"]);
        var orders = Assert.IsAssignableFrom<IEnumerable<object>>(record["Orders"]).Cast<IDictionary<string, object?>>();
        Assert.Equal(new object?[] { 900d, 120d }, orders.Select(o => o["Total"]));
        var csv = _shop.Get<ODataExecutionService>().ExportToCsv(response.Results).Split(Environment.NewLine);
        Assert.Equal(new[] { "Name", "Orders" }, csv[0].Split(',').Order());
        Assert.Contains("Ada", csv[1].Split(','));
    }

    [Fact]
    public async Task ExecuteAsync_reports_a_bad_query_as_a_failed_response()
    {
        // A misspelled property makes the response unsuccessful, with the name in the error
        // message and no rows, instead of throwing an exception.
        var response = await Execute("$filter=Nme eq 'x'");

        Assert.False(response.IsSuccessful);
        Assert.Contains("Nme", response.ErrorMessage);
        Assert.Empty(response.Results);
    }

    [Fact]
    public async Task ExportToCsv_writes_a_header_and_escaped_rows()
    {
        // Without $select the rows are the Customer objects themselves, so renaming the second
        // customer after execution shows up in the export.
        var response = await Execute("$orderby=Id&$top=2");
        var customers = response.Results.Cast<Customer>().ToList();
        customers[1].Name = "Bo, \"the\" second";

        var csv = _shop.Get<ODataExecutionService>().ExportToCsv(response.Results).Split(Environment.NewLine);

        // The header lists every Customer property, including Secret and Orders, because the
        // export reads the objects themselves and not the allowlist.
        Assert.StartsWith("Id,Name,Status,CreditLimit,City,CreatedDate,Secret,Orders", csv[0]);
        // A value that holds a comma or quotes is wrapped in quotes, with each inner quote
        // doubled. csv[2] is the edited customer with Id 2.
        Assert.StartsWith("2,\"Bo, \"\"the\"\" second\",Active,800,Bergen,", csv[2]);
        // With no rows the export is an empty string, without even a header line.
        Assert.Equal(string.Empty, _shop.Get<ODataExecutionService>().ExportToCsv(new List<object>()));
    }

    [Fact]
    public async Task Execute_odata_query_runs_and_keeps_the_last_results()
    {
        var plugin = Plugin();
        // Before any query has run, the count tool answers with an error object instead of a
        // count.
        Assert.Equal("No query has been executed yet", JsonDocument.Parse(plugin.GetLastQueryCount()).RootElement.GetProperty("error").GetString());

        // The arguments are entity, filter, select, expand, orderby and top. The requested top of
        // 5000 appears as 2000 in the composed query, and skip defaults to 0.
        var answer = JsonDocument.Parse(await plugin.ExecuteODataQueryAsync("Customer", "CreditLimit gt 1000", "Id,Name", null, "Name desc", 5000)).RootElement;

        Assert.True(answer.GetProperty("success").GetBoolean());
        Assert.Equal("$select=Id,Name&$filter=CreditLimit gt 1000&$orderby=Name desc&$top=2000&$skip=0", answer.GetProperty("query").GetString());
        Assert.Equal(4, answer.GetProperty("resultCount").GetInt32());
        Assert.Equal(("Customer", typeof(Customer), 4), (plugin.LastEntityName, plugin.LastEntityType, plugin.LastQueryResults!.Count));
        // The plugin also records the call as a DSL, splitting select into separate fields and
        // orderby into a property and a direction.
        Assert.Equal(("Customer", 2000, "Id|Name", "Name desc"), (plugin.LastDsl!.PrimaryEntity, plugin.LastDsl.Top, string.Join("|", plugin.LastDsl.Select!),
            $"{plugin.LastDsl.OrderBy![0].Property} {plugin.LastDsl.OrderBy[0].Direction}"));
        Assert.Equal(4, JsonDocument.Parse(plugin.GetLastQueryCount()).RootElement.GetProperty("resultCount").GetInt32());
    }

    [Fact]
    public async Task Execute_odata_query_refuses_and_reports_errors_without_losing_the_last_results()
    {
        var plugin = Plugin();
        // This Order query with top 0 leaves one row as the last result, and the failed calls
        // after it must not replace that row.
        await plugin.ExecuteODataQueryAsync("Order", top: 0);

        var outside = JsonDocument.Parse(await plugin.ExecuteODataQueryAsync("Invoice")).RootElement;
        // Navigation paths inside select are refused. The reply lists the offending paths and
        // gives a hint to use $expand with a nested $select.
        var path = JsonDocument.Parse(await plugin.ExecuteODataQueryAsync("Customer", select: "Id,Orders/Total,Orders/Id")).RootElement;
        var bad = JsonDocument.Parse(await plugin.ExecuteODataQueryAsync("Customer", filter: "Name mul 2 gt 1")).RootElement;

        Assert.Single(plugin.LastQueryResults!);
        Assert.Equal("Order", plugin.LastEntityName);
        Assert.Contains("Customer", outside.GetProperty("availableEntities").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal(new[] { "Orders/Total", "Orders/Id" }, path.GetProperty("navigationFieldsFound").EnumerateArray().Select(e => e.GetString()));
        Assert.Contains("Orders($select=...)", path.GetProperty("correctUsage").GetString());
        Assert.StartsWith("OData arithmetic", bad.GetProperty("suggestion").GetString());
        // The filter text is placed into the query as it is, so the trailing "&$orderby=" becomes
        // an empty $orderby option, and the resulting parse error is returned.
        var empty = JsonDocument.Parse(await plugin.ExecuteODataQueryAsync("Customer", filter: "Status eq 'Active'&$orderby=")).RootElement;
        Assert.Equal("The value for OData query '$orderby' cannot be empty.", empty.GetProperty("error").GetString());
        Assert.Equal("Entity name is required", JsonDocument.Parse(await plugin.ExecuteODataQueryAsync(" ")).RootElement.GetProperty("error").GetString());
    }

    [Fact]
    public void Validate_odata_filter_checks_the_filter_against_the_entity()
    {
        var plugin = Plugin();

        // ValidateFilter checks a filter without running it. An unknown property gives isValid
        // false, while an empty filter or an unknown entity gives an error message instead.
        Assert.True(JsonDocument.Parse(plugin.ValidateFilter("Customer", "Status eq 'Active'")).RootElement.GetProperty("isValid").GetBoolean());
        var unknown = JsonDocument.Parse(plugin.ValidateFilter("Customer", "Nme eq 'x'")).RootElement;
        Assert.False(unknown.GetProperty("isValid").GetBoolean());
        Assert.Equal("Filter expression is required", JsonDocument.Parse(plugin.ValidateFilter("Customer", "")).RootElement.GetProperty("error").GetString());
        Assert.Equal("Entity 'Invoice' is not available for querying", JsonDocument.Parse(plugin.ValidateFilter("Invoice", "Id eq 1")).RootElement.GetProperty("error").GetString());
    }
}
