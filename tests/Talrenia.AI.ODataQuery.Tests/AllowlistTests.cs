/*
 * Checks how the allowlist builder turns per-entity field and navigation rules into options.
 * Library.Options runs a builder callback, and the tests read the result by entity name
 * (AllowedEntities) and by CLR type (AllowedEntitiesByType). Where rules conflict, each test pins
 * the precedence it expects. The last test covers the helper that turns lambdas into property
 * paths.
 */
using Example;
using Talrenia.AI.ODataQuery.Utilities;

namespace Talrenia.AI.ODataQuery.Tests;

public class AllowlistTests
{
    [Fact]
    public void AddODataQuery_builds_the_allowlist_into_both_maps()
    {
        // Builds the same allowlist Shop uses, with "rules" as the business-rules folder, then
        // reads back its limits and per-entity rules.
        var options = Library.Options(builder => Shop.Allowlist(builder, "rules"));

        Assert.Equal((500, 2, 4, "rules"), (options.MaxTop, options.MaxExpandDepth, options.MaxPredicates, options.BusinessRulesPath));
        Assert.Equal(new[] { "Customer", "Order", "OrderLine" }, options.AllowedEntities.Keys.Order());
        var customer = options.AllowedEntitiesByType[typeof(Customer)];
        // Both maps must hold the same instance, not equal copies, so a change seen through one
        // map shows in the other.
        Assert.Same(options.AllowedEntities["Customer"], customer);
        Assert.Equal(new[] { "City", "CreatedDate", "CreditLimit", "Id", "Name", "Status" }, customer.AllowedFields.Order());
        Assert.Equal(new[] { "client" }, customer.Synonyms);
        var orders = Assert.Single(customer.AllowedNavigations);
        Assert.Equal(("Orders", typeof(Order), 1), (orders.Path, orders.TargetEntityType, orders.MaxDepth));
        // Order's only navigation has depth 2, while Customer's Orders link has depth 1, so depths
        // are set per entity.
        Assert.Equal(2, options.AllowedEntities["Order"].AllowedNavigations.Single().MaxDepth);
    }

    [Fact]
    public void Field_rules_follow_their_precedence()
    {
        // For Order, Allow is overridden by AllowAll, which takes every property, and Deny then
        // strips Customer and Lines, leaving four fields. For OrderLine, Allow gives Product and
        // Quantity, and Deny removes Quantity.
        var options = Library.Options(builder => builder
            .Entity<Customer>(e => e.Fields(f => f.AllowAll().Deny(c => c.Secret).DenyAllExcept(c => c.Name, c => c.Id).Deny(c => c.Id)))
            .Entity<Order>(e => e.Fields(f => f.Allow(o => o.Total, o => o.Id).AllowAll().Deny(o => o.Customer, o => o.Lines)))
            .Entity<OrderLine>(e => e.Fields(f => f.Allow(l => l.Product, l => l.Quantity).Deny(l => l.Quantity))));

        // DenyAllExcept wins and ignores Deny; AllowAll beats the allow list; Allow minus Deny.
        Assert.Equal(new[] { "Id", "Name" }, options.AllowedEntities["Customer"].AllowedFields.Order());
        Assert.Equal(new[] { "CustomerId", "Id", "OrderDate", "Total" }, options.AllowedEntities["Order"].AllowedFields.Order());
        Assert.Equal(new[] { "Product" }, options.AllowedEntities["OrderLine"].AllowedFields);
    }

    [Fact]
    public void Navigation_rules_follow_their_precedence()
    {
        var options = Library.Options(builder => builder
            .Entity<Customer>(e => e.Navigations(n => n.With<Order>(c => c.Orders, nav => nav.MaxDepth(3)).DenyAllExcept(c => c.Orders, c => c.Name)))
            .Entity<Order>(e => e.Navigations(n => n.With<OrderLine>(o => o.Lines, nav => nav.MaxDepth(3)).AllowAll(2)))
            .Entity<OrderLine>(e => e.Navigations(n => n.With<Order>(l => l.Product, nav => { }).AllowAll().Deny(l => l.Product))));

        // DenyAllExcept drops the With entry, gives depth 1, and counts Name too since it is a property.
        var customer = options.AllowedEntities["Customer"].AllowedNavigations;
        Assert.Equal(new[] { ("Orders", typeof(Order), 1), ("Name", typeof(string), 1) },
            customer.Select(n => (n.Path, n.TargetEntityType, n.MaxDepth)));
        // AllowAll keeps the With depth and discovers the other links at its own depth.
        var order = options.AllowedEntities["Order"].AllowedNavigations;
        Assert.Equal(new[] { ("Lines", typeof(OrderLine), 3), ("Customer", typeof(Customer), 2) },
            order.Select(n => (n.Path, n.TargetEntityType, n.MaxDepth)));
        // Deny removes explicit entries too.
        Assert.Empty(options.AllowedEntities["OrderLine"].AllowedNavigations);
    }

    /// <summary>
    /// Tags is a generic property with two type arguments, which AllowAll must handle without
    /// failing.
    /// </summary>
    private class Tagged
    {
        public int Id { get; set; }
        public Dictionary<string, Order> Tags { get; set; } = new();
    }

    [Fact]
    public void AllowAll_builds_over_a_property_with_two_type_arguments()
    {
        var options = Library.Options(builder => builder.Entity<Tagged>(e => e.Navigations(n => n.AllowAll())));

        // The dictionary property is expected to be discovered as a navigation named after the
        // property.
        Assert.Equal(new[] { "Tags" }, options.AllowedEntities["Tagged"].AllowedNavigations.Select(n => n.Path));
    }

    [Fact]
    public void ExpressionUtility_reads_property_paths_and_rejects_the_rest()
    {
        // A member chain gives a dotted path through each property. A method call in the body is
        // rejected with ArgumentException, and a null expression with ArgumentNullException.
        Assert.Equal("Customer.Name", ExpressionUtility.GetPropertyName<Order>(o => o.Customer!.Name));
        Assert.Equal("Total", ExpressionUtility.GetDottedPath<Order>(o => o.Total));
        Assert.Throws<ArgumentException>(() => ExpressionUtility.GetPropertyName<Order>(o => o.Total.ToString()));
        Assert.Throws<ArgumentNullException>(() => ExpressionUtility.GetPropertyName<Order>(null!));
    }
}
