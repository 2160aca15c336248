/*
 * Runs the DataExplorationPlugin tools over three customers and reads each tool's JSON answer. The
 * first test passes Customer objects. The second passes ExpandoObject records holding only Name
 * and CreditLimit, which shows that the schema and field lookups follow the fields present in the
 * records rather than the declared entity type.
 */
using System.Dynamic;
using System.Text.Json;
using Example;
using Talrenia.AI.ODataQuery.Plugins;

namespace Talrenia.AI.ODataQuery.Tests;

public class DataExplorationTests
{
    /// <summary>
    /// The statistics below trace from these values: min 800, max 5000, average (5000 + 800 + 2500)
    /// / 3 = 2766.67. Oslo appears twice.
    /// </summary>
    private static readonly List<object> Entities = new()
    {
        new Customer { Id = 1, Name = "Ada", Status = "Active", CreditLimit = 5000, City = "Oslo" },
        new Customer { Id = 2, Name = "Bo", Status = "Active", CreditLimit = 800, City = "Bergen" },
        new Customer { Id = 3, Name = "Cy", Status = "Inactive", CreditLimit = 2500, City = "Oslo" }
    };

    private static JsonElement Call(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void Tools_explore_entity_records()
    {
        var plugin = new DataExplorationPlugin(Entities, typeof(Customer), "Customer");

        Assert.Equal(3, Call(plugin.GetTotalCount()).GetProperty("totalCount").GetInt32());
        // Record properties come back with camelCase names, so Name is read as "name".
        Assert.Equal("Ada", Call(plugin.PeekResults(1)).GetProperty("records")[0].GetProperty("name").GetString());
        var fields = Call(plugin.GetSchema()).GetProperty("fields").EnumerateArray().ToDictionary(f => f.GetProperty("name").GetString()!, f => f.GetProperty("type").GetString());
        // Types are reported by CLR type name, so a generic list shows as "List`1".
        Assert.Equal(("Double", "String", "List`1"), (fields["CreditLimit"], fields["City"], fields["Orders"]));
        // The lower-case "creditLimit" still resolves, so field names are matched ignoring case.
        var stats = Call(plugin.GetStatistics("creditLimit")).GetProperty("statistics");
        Assert.Equal((800d, 5000d, 2766.67), (stats.GetProperty("min").GetDouble(), stats.GetProperty("max").GetDouble(), Math.Round(stats.GetProperty("average").GetDouble(), 2)));
        // With a limit of 1, distinctCount still counts both cities, while the values list is cut
        // to the most frequent one, Oslo with 2.
        var values = Call(plugin.GetDistinctValues("City", 1));
        Assert.Equal((2, "Oslo", 2), (values.GetProperty("distinctCount").GetInt32(), values.GetProperty("values")[0].GetProperty("value").GetString(), values.GetProperty("values")[0].GetProperty("count").GetInt32()));
        Assert.Equal(3, Call(plugin.GetSummary()).GetProperty("totalCount").GetInt32());
        // Search ignores case and looks at field values, matching both Oslo records.
        Assert.Equal(2, Call(plugin.SearchRecords("oslo")).GetProperty("matchCount").GetInt32());
    }

    [Fact]
    public void Tools_explore_expando_records_and_refuse_unknown_fields()
    {
        var records = Entities.Cast<Customer>().Select(c =>
        {
            IDictionary<string, object?> record = new ExpandoObject();
            record["Name"] = c.Name;
            record["CreditLimit"] = c.CreditLimit;
            return (object)record;
        }).ToList();
        // The entity name may be null.
        var plugin = new DataExplorationPlugin(records, typeof(Customer), null);

        // Two fields, taken from the expando keys although typeof(Customer) is passed.
        Assert.Equal(2, Call(plugin.GetSchema()).GetProperty("fields").GetArrayLength());
        Assert.Equal(5000, Call(plugin.GetStatistics("CreditLimit")).GetProperty("statistics").GetProperty("max").GetDouble());
        Assert.Equal(1, Call(plugin.SearchRecords("bo")).GetProperty("matchCount").GetInt32());
        var unknown = Call(plugin.GetDistinctValues("Status"));
        Assert.Equal("Field 'Status' not found", unknown.GetProperty("error").GetString());
        // The unknown-field error lists the available fields in the order the keys were added.
        Assert.Equal(new[] { "Name", "CreditLimit" }, unknown.GetProperty("availableFields").EnumerateArray().Select(f => f.GetString()));
        Assert.Equal("No field name specified", Call(plugin.GetStatistics(" ")).GetProperty("error").GetString());
        // A field with no numeric values, such as a string, gets its own error instead of empty
        // statistics.
        Assert.Equal("Field 'Name' has no numeric values", Call(plugin.GetStatistics("Name")).GetProperty("error").GetString());
    }
}
