/*
 * Checks that the variation service turns an original DSL query into titled alternatives, each
 * compiled to OData. The service is built once through a builder that allows all Customers fields
 * except Orders and all navigations, and only Id on Example.Order. Generate wraps a DSL JSON
 * string into a request with fixed natural-language and OData text. Tests read the Original entry
 * and the ordered Variations list.
 */
using Talrenia.AI.ODataQuery.Models;
using Talrenia.AI.ODataQuery.Services;

namespace Talrenia.AI.ODataQuery.Tests;

public class VariationTests
{
    /// <summary>
    /// An entity named in the plural, as the rules for default sorts and related entities expect.
    /// </summary>
    public class Customers
    {
        public int Id { get; set; }
        public string Status { get; set; } = string.Empty;
        public DateTime CreatedDate { get; set; }
        /// <summary>
        /// The builder denies Orders as a field but allows it as a navigation, and the expected
        /// "Include Orders" variation relies on that.
        /// </summary>
        public List<Example.Order> Orders { get; set; } = new();
    }

    private static readonly QueryVariationService Variations = Library.Get<QueryVariationService>(builder => builder
        .Entity<Customers>(e => e.Fields(f => f.AllowAll().Deny(c => c.Orders)).Navigations(n => n.AllowAll()))
        .Entity<Example.Order>(e => e.Fields(f => f.Allow(o => o.Id))));

    /// <summary>
    /// An empty type list puts no limit on kinds, as the first test shows by getting five different
    /// kinds back.
    /// </summary>
    private static Task<VariationsResponse> Generate(string dsl, int max = 10, params VariationType[] types) =>
        Variations.GenerateVariationsAsync(new VariationsRequest
        {
            OriginalNaturalLanguage = "customers",
            OriginalDsl = Library.Dsl(dsl),
            OriginalODataQuery = "$top=20",
            MaxVariations = max,
            RequestedTypes = types.ToList()
        });

    [Fact]
    public async Task GenerateVariations_offers_compiled_alternatives()
    {
        var response = await Generate("""
            {"primaryEntity":"Customers","filter":{"conditions":[{"property":"Status","operator":"eq","value":"Active"}]},"top":20}
            """);

        // Original echoes OriginalODataQuery unchanged, while each variation is compiled from its
        // own DSL.
        Assert.True(response.Original!.IsOriginal);
        Assert.Equal("$top=20", response.Original.ODataQuery);
        // Removing the filters leaves only "$top=20", and including Orders adds a nested $top=5.
        Assert.Equal(new[]
        {
            "$filter=Status eq 'Active'&$orderby=CreatedDate desc&$top=20",
            "$filter=Status eq 'Active'&$top=100",
            "$filter=Status eq 'Active'&$top=20&$skip=20",
            "$top=20",
            "$filter=Status eq 'Active'&$top=20&$expand=Orders($top=5)"
        }, response.Variations.Select(v => v.ODataQuery));
        Assert.Equal(new[] { "Sort by most recent", "Show more results (top 100)", "Show next page", "Remove all filters", "Include Orders" },
            response.Variations.Select(v => v.Title));
    }

    [Fact]
    public async Task GenerateVariations_reverses_sorts_widens_dates_and_limits_large_results()
    {
        // A maximum of 3 cuts the list to three. Reversing flips every sort key: Id with no
        // direction becomes desc, and Status desc becomes ascending, written with no suffix.
        var response = await Generate("""
            {"primaryEntity":"Customers","orderBy":[{"property":"Id"},{"property":"Status","direction":"desc"}],
             "filter":{"groups":[{"conditions":[{"property":"CreatedDate","operator":"ge","value":"2026-12-01","valueType":"date"}]}]},
             "expands":[{"path":"Orders"}]}
            """, 3);

        Assert.Equal(new[] { "Sort by Id (descending)", "Show top 10 only", "Expand time range" }, response.Variations.Select(v => v.Title));
        // Only the part from $orderby onward is compared.
        Assert.Equal("$orderby=Id desc,Status&$expand=Orders", response.Variations[0].ODataQuery[response.Variations[0].ODataQuery!.IndexOf("$orderby")..]);
        var widened = response.Variations[2].Dsl.Filter!.Groups![0].Conditions[0].Value!.ToString()!;
        // The widened start date must lie more than 89 days before now.
        Assert.True(DateTime.Parse(widened).ToUniversalTime() < DateTime.UtcNow.AddDays(-89));
    }

    [Fact]
    public async Task GenerateVariations_filters_by_type_and_drops_what_does_not_compile()
    {
        // Asking only for AlternateScope keeps just the more-results and next-page variations.
        var scopes = await Generate("""{"primaryEntity":"Customers","top":20}""", 10, VariationType.AlternateScope);
        // Invoices is not configured, so the test expects no variation to survive for it.
        var unknown = await Generate("""{"primaryEntity":"Invoices","top":20}""");

        Assert.Equal(new[] { "Show more results (top 100)", "Show next page" }, scopes.Variations.Select(v => v.Title));
        Assert.Empty(unknown.Variations);
    }
}
