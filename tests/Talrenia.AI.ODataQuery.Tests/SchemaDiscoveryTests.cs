/*
 * Builds entity schemas from the Shop's allowlist and database context, then checks what the
 * discovery plugin reports from them: entity lists, per-entity schemas, field search and distinct
 * values read from the database. The factory creates the plugin from the schemas and the service
 * provider; a plugin built from schemas alone has no database to query. The resolver's own checks
 * are also tested directly, including on a context whose column names differ from its property
 * names.
 */
using System.Text.Json;
using Example;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Talrenia.AI.ODataQuery.Models;
using Talrenia.AI.ODataQuery.Plugins;
using Talrenia.AI.ODataQuery.Services;

namespace Talrenia.AI.ODataQuery.Tests;

public sealed class SchemaDiscoveryTests : IDisposable
{
    private readonly Shop _shop = new();

    public void Dispose() => _shop.Dispose();

    private Dictionary<string, EntitySchema> Schemas() =>
        _shop.Get<EntitySchemaBuilderService>().BuildSchemas(_shop.Get<IOptions<QueryAllowlistOptions>>().Value, _shop.Db);

    private EntityDiscoveryPlugin<ShopContext> Plugin() =>
        (EntityDiscoveryPlugin<ShopContext>)_shop.Get<IEntityDiscoveryPluginFactory>().Create(Schemas(), _shop.Provider);

    [Fact]
    public void BuildSchemas_describes_the_allowed_fields_and_navigations()
    {
        var schemas = Schemas();

        var customer = schemas["Customer"];
        // Customer carries its own description and the synonym set in the allowlist.
        Assert.Equal(("A customer account", "client"), (customer.Description, string.Join(",", customer.Synonyms)));
        var status = customer.Fields.Single(f => f.Name == "Status");
        Assert.Equal(("string", "Account status: Active, Inactive or Suspended"), (status.Type, status.Description));
        // CLR types are reported by their short names.
        Assert.Equal(("double", "DateTime"), (customer.Fields.Single(f => f.Name == "CreditLimit").Type, customer.Fields.Single(f => f.Name == "CreatedDate").Type));
        var orders = Assert.Single(customer.Navigations);
        // Orders is Customer's only allowed navigation. Its target fields are exactly the four
        // Order fields that the allowlist admits.
        Assert.Equal(("Orders", "Order", "OneToMany"), (orders.Path, orders.TargetEntity, orders.RelationshipType));
        Assert.Equal(new[] { "CustomerId", "Id", "OrderDate", "Total" }, orders.TargetFields.Select(f => f.Name).Order());
        // Order, which has no description of its own, gets a generated one.
        Assert.Equal("Entity: Order", schemas["Order"].Description);
        // A second BuildSchemas call returns the same dictionary instance rather than building a
        // new one.
        Assert.Same(schemas, Schemas());
    }

    [Fact]
    public void EntityDiscovery_tools_list_describe_and_search_entities()
    {
        var plugin = Plugin();

        var entities = JsonDocument.Parse(plugin.GetAvailableEntities()).RootElement.EnumerateArray()
            .ToDictionary(e => e.GetProperty("name").GetString()!, e => (e.GetProperty("fieldCount").GetInt32(), e.GetProperty("navigationCount").GetInt32()));
        // Customer shows six fields because Secret and Orders are denied. OrderLine shows only
        // Product and Quantity and has no navigations.
        Assert.Equal((6, 1), entities["Customer"]);
        Assert.Equal((2, 0), entities["OrderLine"]);
        // Entity lookup ignores case and always answers with the declared name. Unknown or blank
        // names return null rather than an error object.
        Assert.Equal(plugin.GetEntitySchema("Customer"), plugin.GetEntitySchema("customer"));
        Assert.Equal("Customer", JsonDocument.Parse(plugin.GetEntitySchema("CUSTOMER")!).RootElement.GetProperty("name").GetString());
        Assert.Null(plugin.GetEntitySchema("Invoice"));
        Assert.Null(plugin.GetEntitySchema(" "));
        // The search matches field names, not entity names: "customer" finds Order through its
        // CustomerId field, while Customer has no matching field. An empty term gives an empty
        // JSON array.
        var found = JsonDocument.Parse(plugin.SearchEntitiesByField("customer")).RootElement;
        Assert.Equal("Order", Assert.Single(found.EnumerateArray()).GetProperty("entity").GetString());
        Assert.Equal("[]", plugin.SearchEntitiesByField(""));
    }

    [Fact]
    public async Task Get_field_values_counts_distinct_values_in_the_database()
    {
        // Entity and field names are resolved regardless of case and echoed back in their declared
        // form. There are three statuses, and Active, held by three customers, comes first.
        var values = JsonDocument.Parse(await Plugin().GetFieldValuesAsync("customer", "status")).RootElement;

        Assert.Equal(("Customer", "Status", 3), (values.GetProperty("entityName").GetString(), values.GetProperty("fieldName").GetString(), values.GetProperty("totalDistinctValues").GetInt32()));
        var first = values.GetProperty("values")[0];
        Assert.Equal(("Active", 3), (first.GetProperty("value").GetString(), first.GetProperty("count").GetInt32()));
    }

    [Fact]
    public async Task Get_field_values_refuses_what_it_cannot_answer()
    {
        var plugin = Plugin();
        // Secret exists on Customer but is denied, so it is reported as not found, and the fields
        // listed are the allowed ones. These replies use PascalCase keys, unlike the other tools.
        var secret = JsonDocument.Parse(await plugin.GetFieldValuesAsync("Customer", "Secret")).RootElement;
        // Built without a service provider, the plugin answers with a note instead of querying the
        // database.
        var offline = JsonDocument.Parse(await new EntityDiscoveryPlugin<ShopContext>(Schemas()).GetFieldValuesAsync("Customer", "City")).RootElement;

        Assert.Equal("Field 'Secret' not found on entity 'Customer'", secret.GetProperty("Error").GetString());
        Assert.Contains("Status", secret.GetProperty("AvailableFields").EnumerateArray().Select(f => f.GetString()));
        Assert.Equal("Entity 'Invoice' not found", JsonDocument.Parse(await plugin.GetFieldValuesAsync("Invoice", "Id")).RootElement.GetProperty("Error").GetString());
        Assert.Equal("Field name is required", JsonDocument.Parse(await plugin.GetFieldValuesAsync("Customer", "")).RootElement.GetProperty("Error").GetString());
        Assert.StartsWith("Database access not available", offline.GetProperty("Note").GetString());

        var resolver = _shop.Get<EntityResolverService>();
        // The resolver itself throws instead of returning error JSON: an ArgumentException for a
        // denied field and an EntityNotFoundException for an unknown entity.
        var refused = await Assert.ThrowsAsync<ArgumentException>(() => resolver.GetDistinctFieldValuesAsync("Customer", "Secret", _shop.Db));
        Assert.Equal("Field 'Secret' is not in the allowlist for entity 'Customer'", refused.Message);
        await Assert.ThrowsAsync<EntityNotFoundException>(() => resolver.GetDistinctFieldValuesAsync("Invoice", "Id", _shop.Db));
        // A limit of 4 returns every distinct city, null included. The order is not checked, so
        // both sides are sorted.
        Assert.Equal(new object?[] { "Oslo", "Bergen", null, "Tromsø" }.Order(), (await resolver.GetDistinctFieldValuesAsync("Customer", "City", _shop.Db, 4)).Select(v => v.Value).Order());
    }

    /// <summary>
    /// Maps City to the column city_name, so a query that used the property name as the column name
    /// would fail on this context.
    /// </summary>
    private class MappedShopContext(DbContextOptions<ShopContext> options) : ShopContext(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder) =>
            modelBuilder.Entity<Customer>().Property(c => c.City).HasColumnName("city_name");
    }

    [Fact]
    public async Task Field_values_are_read_from_the_mapped_column()
    {
        // The test uses its own temporary file so this schema does not share the Shop's database.
        var path = Path.Combine(Path.GetTempPath(), $"mapped-{Guid.NewGuid():N}.db");
        var options = new DbContextOptionsBuilder<ShopContext>();
        ShopContext.Configure(options, path);
        using (var mapped = new MappedShopContext(options.Options))
        {
            mapped.Seed();

            // With a limit of 1, one value comes back: Oslo, held by two customers.
            var values = await _shop.Get<EntityResolverService>().GetDistinctFieldValuesAsync("Customer", "City", mapped, 1);

            Assert.Equal(("Oslo", 2), (values.Single().Value, values.Single().Count));
        }
        // Pooled SQLite connections keep the file open, so the pools are cleared before the file
        // is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(path);
    }
}
