/*
 * Checks that the query validator accepts an OData query string that stays inside an entity's
 * allowlist, and that it reports each breach as one exact message. One shared validator from
 * Library.Get serves every test. Each call passes an entity name and a raw query, then reads
 * IsValid, Errors, EntityName and OriginalQuery from the result. The cases cover unknown entities,
 * denied fields and navigations, predicate and depth limits, suspicious patterns, $top bounds,
 * repeated options and options nested inside $expand.
 */
using Talrenia.AI.ODataQuery.Services;

namespace Talrenia.AI.ODataQuery.Tests;

public class ValidationTests
{
    private readonly ODataQueryValidationService _validator = Library.Get<ODataQueryValidationService>();

    [Fact]
    public void Validate_accepts_a_query_within_the_allowlist()
    {
        // One call exercises every option at once, with percent-encoded spaces and a lowercase
        // "name" that the test expects to be accepted.
        var result = _validator.Validate("Customer",
            "$select=Id,name&$filter=Status%20eq%20'Active'%20and%20contains(City,'O')&$orderby=CreditLimit desc,Id&$expand=Orders($select=Id)&$top=5&$skip=0");

        // The errors are joined into the failure message so a failing run shows why it was
        // rejected.
        Assert.True(result.IsValid, string.Join("; ", result.Errors));
        Assert.Equal("Customer", result.EntityName);
        // OriginalQuery must keep the query exactly as passed in, still percent-encoded.
        Assert.Contains("%20", result.OriginalQuery);
    }

    /// <summary>
    /// Several cases put an allowed part first, such as a repeated $filter or an $expand before
    /// $select, to prove later and repeated options are still checked. Four eq comparisons plus
    /// contains make 5 predicates against the maximum of 4, and the encoded %26 inside a literal
    /// must not hide the Secret comparison after it.
    /// </summary>
    [Theory]
    [InlineData("Invoice", "$top=1", "Entity 'Invoice' is not allowed for querying")]
    [InlineData("Customer", "$select=Id,Secret", "Field 'Secret' is not allowed in $select for entity 'Customer'")]
    [InlineData("Customer", "$filter=startswith(Secret,'a')", "Field 'Secret' is not allowed in $filter for entity 'Customer'")]
    [InlineData("Customer", "$orderby=Secret asc", "Field 'Secret' is not allowed in $orderby for entity 'Customer'")]
    [InlineData("Customer", "$expand=Invoices,Orders", "Navigation path 'Invoices' is not allowed for entity 'Customer'")]
    [InlineData("Customer", "$filter=Id eq 1 or Id eq 2 or Id eq 3 or Id eq 4 or contains(Name,'x')", "Filter has 5 predicates, which exceeds the maximum of 4")]
    [InlineData("Customer", "$filter=Name eq 'a'--", "Suspicious pattern detected in filter: '--'")]
    [InlineData("Customer", "$filter=Name eq 'xp_cmdshell'", "Suspicious pattern detected in filter: 'xp_'")]
    [InlineData("Customer", "$top=0", "$top value must be at least 1")]
    [InlineData("Customer", "$filter=Id eq 1&$filter=Secret eq 'a'", "Field 'Secret' is not allowed in $filter for entity 'Customer'")]
    [InlineData("Customer", "$expand=Orders($filter=Total gt 5)&$filter=Secret eq 'a'", "Field 'Secret' is not allowed in $filter for entity 'Customer'")]
    [InlineData("Customer", "$expand=Orders($select=Id)&$select=Secret", "Field 'Secret' is not allowed in $select for entity 'Customer'")]
    [InlineData("Customer", "$expand=Orders($select=Id,Customer)", "Field 'Customer' is not allowed in $select for entity 'Order'")]
    [InlineData("Customer", "$expand=Orders($filter=Total gt 5;$expand=Lines($filter=Id gt 1))", "Field 'Id' is not allowed in $filter for entity 'OrderLine'")]
    [InlineData("Customer", "$filter=Name eq 'Smith %26 Sons' and Secret eq 'a'", "Field 'Secret' is not allowed in $filter for entity 'Customer'")]
    [InlineData("Customer", "$filter=tolower(Secret) eq 'a'", "Field 'Secret' is not allowed in $filter for entity 'Customer'")]
    [InlineData("Customer", "$filter=Name eq Secret", "Field 'Secret' is not allowed in $filter for entity 'Customer'")]
    public void Validate_reports_each_breach(string entity, string query, string error)
    {
        var result = _validator.Validate(entity, query);

        Assert.False(result.IsValid);
        // Assert.Single fails on zero errors or on several, so each case pins exactly one message.
        Assert.Equal(error, Assert.Single(result.Errors));
    }

    [Fact]
    public void Expand_depth_counts_nested_expands_and_each_level_is_checked()
    {
        // Orders, then Lines, then Product gives depth 3 against a maximum of 2. Checking goes on
        // past the depth error, so Product is still rejected on OrderLine, and the two messages
        // come in that order.
        var result = _validator.Validate("Customer", "$expand=Orders($expand=Lines($expand=Product))");

        Assert.Equal(new[] { "Expand depth 3 exceeds maximum allowed depth of 2", "Navigation path 'Product' is not allowed for entity 'OrderLine'" }, result.Errors);
    }
}
