/*
 * Checks DslCompilerService.Compile, which turns a JSON query description from Library.Dsl into an
 * OData query string checked against the allowlist set up by the test helpers. Compile returns
 * IsValid with ODataQuery, or a list of Errors. The Compile helper asserts success, and Refusal
 * asserts exactly one error. The tests cover every operator, date values, lambda filters, expands
 * and their limits, and the refusals for entities, fields and navigations outside the allowlist.
 */
using Talrenia.AI.ODataQuery.Services;

namespace Talrenia.AI.ODataQuery.Tests;

public class DslCompilerTests
{
    private readonly DslCompilerService _compiler = Library.Get<DslCompilerService>();

    private string Compile(string json)
    {
        var result = _compiler.Compile(Library.Dsl(json));
        // The errors are joined into the assertion message so a failing case shows why it was
        // refused.
        Assert.True(result.IsValid, string.Join("; ", result.Errors));
        return result.ODataQuery;
    }

    private string Refusal(string json)
    {
        var result = _compiler.Compile(Library.Dsl(json));
        Assert.False(result.IsValid);
        return Assert.Single(result.Errors);
    }

    [Fact]
    public void Compile_turns_a_full_dsl_into_an_odata_query()
    {
        var odata = Compile("""
            {"primaryEntity":"Customer","select":["Id","Name"],
             "filter":{"logic":"and","conditions":[{"property":"Status","operator":"eq","value":"Active"}],
                       "groups":[{"logic":"or","conditions":[{"property":"CreditLimit","operator":"gt","value":1000},
                                                             {"property":"City","operator":"eq","value":"O'Neil"}]}]},
             "orderBy":[{"property":"Name","direction":"desc"},{"property":"Id"}],"top":10,"skip":5,
             "expands":[{"path":"Orders","select":["Id","Total"],"filter":{"conditions":[{"property":"Total","operator":"ge","value":100}]},
                         "orderBy":[{"property":"Total","direction":"desc"}],"top":500,
                         "nestedExpands":[{"path":"Lines","select":["Product"],"top":900,"skip":1}]}]}
            """);

        // Top-level conditions are joined by "and" and the "or" group follows in parentheses. The
        // quote in O'Neil is doubled. An ascending order omits its direction. Expand options are
        // separated by ";" inside parentheses. The nested $top values of 500 and 900 are written
        // as 200, while the top-level 10 stays.
        Assert.Equal("$select=Id,Name&$filter=Status eq 'Active' and (CreditLimit gt 1000 or City eq 'O''Neil')"
            + "&$orderby=Name desc,Id&$top=10&$skip=5"
            + "&$expand=Orders($select=Id,Total;$filter=Total ge 100;$orderby=Total desc;$top=200;$expand=Lines($select=Product;$top=200;$skip=1))",
            odata);
    }

    [Theory]
    [InlineData("eq", "\"a\"", "Name eq 'a'")]
    [InlineData("ne", "true", "Name ne true")]
    [InlineData("gt", "1.5", "Name gt 1.5")]
    [InlineData("ge", "2", "Name ge 2")]
    [InlineData("lt", "null", "Name lt null")]
    [InlineData("le", "3", "Name le 3")]
    [InlineData("contains", "\"x\"", "contains(Name,'x')")]
    [InlineData("startswith", "\"x\"", "startswith(Name,'x')")]
    [InlineData("endswith", "\"x\"", "endswith(Name,'x')")]
    [InlineData("isnull", "null", "Name eq null")]
    [InlineData("ISNOTNULL", "null", "Name ne null")]
    [InlineData("in", "[\"a\",\"b\"]", "(Name eq 'a' or Name eq 'b')")]
    [InlineData("notin", "[1]", "not ((Name eq 1))")]
    public void Compile_writes_each_operator(string op, string value, string expected)
    {
        // Operator names ignore case (ISNOTNULL). isnull and isnotnull become comparisons with
        // null. "in" expands to an "or" chain in parentheses, and "notin" wraps that chain in
        // "not". Strings are quoted, and numbers, booleans and null are not.
        Assert.Equal($"$filter={expected}",
            Compile($$$"""{"primaryEntity":"Customer","filter":{"conditions":[{"property":"Name","operator":"{{{op}}}","value":{{{value}}}}]}}"""));
    }

    [Fact]
    public void Compile_writes_dates_unquoted_and_adds_the_local_offset_to_bare_datetimes()
    {
        // The offset is taken for the same local time as the bare datetime in the DSL, so the
        // expected text matches the machine's zone, including daylight saving.
        var offset = TimeZoneInfo.Local.GetUtcOffset(new DateTime(2026, 1, 5, 10, 0, 0));
        var sign = offset < TimeSpan.Zero ? "-" : "+";
        var odata = Compile("""
            {"primaryEntity":"Customer","filter":{"logic":"OR","conditions":[
              {"property":"CreatedDate","operator":"ge","value":"2026-01-05","valueType":"date"},
              {"property":"CreatedDate","operator":"lt","value":"2026-01-05T10:00:00","valueType":"date"},
              {"property":"CreatedDate","operator":"lt","value":"2026-01-05T10:00:00Z","valueType":"date"},
              {"property":"CreatedDate","operator":"eq","value":"soon') or (1 eq 1","valueType":"date"}]}}
            """);

        // A date-only value stays as written, a bare datetime gets the local offset as sign and
        // hh:mm, and a trailing Z is kept. A value that is not a date is quoted as a string with
        // its quote doubled, so it stays one literal. "OR" in upper case is accepted.
        Assert.Equal($"$filter=CreatedDate ge 2026-01-05 or CreatedDate lt 2026-01-05T10:00:00{sign}{offset:hh\\:mm}"
            + " or CreatedDate lt 2026-01-05T10:00:00Z or CreatedDate eq 'soon'') or (1 eq 1'", odata);
    }

    [Fact]
    public void Compile_writes_lambdas_on_allowed_navigations()
    {
        var odata = Compile("""
            {"primaryEntity":"Customer","filter":{"conditions":[
              {"property":"Orders","operator":"any","lambdaVariable":"o","lambdaCondition":{"logic":"or","conditions":[
                {"property":"Total","operator":"gt","value":100},{"property":"OrderDate","operator":"isnull"}]}},
              {"property":"Orders","operator":"all","lambdaVariable":"p","lambdaCondition":{"conditions":[
                {"property":"Total","operator":"le","value":1000}]}}]}}
            """);

        // Inner properties are prefixed with the lambda variable, the inner "or" logic is kept,
        // and the two outer conditions are joined by the default "and".
        Assert.Equal("$filter=Orders/any(o: o/Total gt 100 or o/OrderDate eq null) and Orders/all(p: p/Total le 1000)", odata);
    }

    [Theory]
    [InlineData("""{"primaryEntity":"Secret"}""", "Entity 'Secret' is not in the allowlist")]
    [InlineData("""{"primaryEntity":"Customer","select":["Name","Secret"]}""", "Fields not allowed for Customer: Secret")]
    [InlineData("""{"primaryEntity":"Customer","filter":{"conditions":[{"property":"Secret","operator":"eq","value":1}]}}""", "Field 'Secret' not allowed for Customer")]
    [InlineData("""{"primaryEntity":"Customer","orderBy":[{"property":"Secret"}]}""", "Field 'Secret' not allowed for Customer")]
    [InlineData("""{"primaryEntity":"Customer","expands":[{"path":"Invoices"}]}""", "Navigation path 'Invoices' not allowed for Customer")]
    [InlineData("""{"primaryEntity":"Customer","expands":[{"path":"Orders","select":["Customer"]}]}""", "Fields not allowed for Orders: Customer")]
    [InlineData("""{"primaryEntity":"Order","filter":{"conditions":[{"property":"Customer","operator":"any","lambdaVariable":"c","lambdaCondition":{"conditions":[{"property":"Name","operator":"eq","value":"a"}]}}]}}""", "Navigation path 'Customer' not allowed for Order")]
    [InlineData("""{"primaryEntity":"Customer","filter":{"conditions":[{"property":"Orders","operator":"any","lambdaVariable":"o","lambdaCondition":{"conditions":[{"property":"Secret","operator":"eq","value":1}]}}]}}""", "Fields not allowed for Orders: Secret")]
    [InlineData("""{"primaryEntity":"Customer","filter":{"conditions":[{"property":"Orders","operator":"any","lambdaVariable":"o/x","lambdaCondition":{"conditions":[]}}]}}""", "Lambda variable 'o/x' is not a valid identifier")]
    [InlineData("""{"primaryEntity":"Customer","filter":{"conditions":[{"property":"Orders","operator":"any","lambdaCondition":{"conditions":[]}}]}}""", "Lambda operator 'any' requires lambdaVariable")]
    [InlineData("""{"primaryEntity":"Customer","filter":{"conditions":[{"property":"Orders","operator":"any","lambdaVariable":"o"}]}}""", "Lambda operator 'any' requires lambdaCondition")]
    [InlineData("""{"primaryEntity":"Customer","filter":{"conditions":[{"property":"Orders","operator":"any","lambdaVariable":"o","lambdaCondition":{"conditions":[]}}]}}""", "Lambda expression must contain at least one condition")]
    [InlineData("""{"primaryEntity":"Customer","filter":{"conditions":[{"property":"Name","operator":"like","value":"a"}]}}""", "Compilation error: Operator 'like' is not supported")]
    [InlineData("""{"primaryEntity":"Customer","filter":{"conditions":[{"property":"Name","operator":"in","value":[]}]}}""", "Compilation error: 'in' operator requires at least one value")]
    [InlineData("""{"primaryEntity":"Customer","filter":{"conditions":[{"property":"Name","operator":"in","value":"a"}]}}""", "Compilation error: 'in' operator requires an array value")]
    [InlineData("""{"primaryEntity":"Customer","filter":{"groups":[{"conditions":[]}]}}""", "Filter group must contain at least one condition")]
    [InlineData("""{"primaryEntity":"Customer","filter":{"conditions":[{"property":"Id","operator":"gt","value":1},{"property":"Id","operator":"gt","value":2}],"groups":[{"conditions":[{"property":"Id","operator":"gt","value":3},{"property":"Id","operator":"gt","value":4},{"property":"Id","operator":"gt","value":5}]}]}}""", "Filter exceeds maximum predicates limit of 4")]
    [InlineData("""{"primaryEntity":"Customer","filter":{"conditions":[{"property":"Id","operator":"gt","value":1},{"property":"Id","operator":"gt","value":2},{"property":"Id","operator":"gt","value":3},{"property":"Id","operator":"gt","value":4},{"property":"Id","operator":"gt","value":5}]}}""", "Filter exceeds maximum predicates limit of 4")]
    public void Compile_refuses_what_the_allowlist_and_rules_forbid(string json, string error)
    {
        Assert.Equal(error, Refusal(json));
    }

    [Fact]
    public void Compile_refuses_expands_deeper_than_the_limit()
    {
        // The second SetLimits argument is the expand depth reported in the errors: with 1, a
        // nested expand is refused, and with 0, any expand is.
        var shallow = Library.Get<DslCompilerService>(builder => Shop.Allowlist(builder).SetLimits(500, 1, 4));
        var nested = shallow.Compile(Library.Dsl("""{"primaryEntity":"Customer","expands":[{"path":"Orders","nestedExpands":[{"path":"Lines"}]}]}"""));
        var none = Library.Get<DslCompilerService>(builder => Shop.Allowlist(builder).SetLimits(500, 0, 4))
            .Compile(Library.Dsl("""{"primaryEntity":"Customer","expands":[{"path":"Orders"}]}"""));

        Assert.Equal("Nested expand depth exceeds maximum of 1", Assert.Single(nested.Errors));
        Assert.Equal("Expand depth exceeds maximum of 0", Assert.Single(none.Errors));
        // Under the default allowlist, Lines leads to OrderLine, whose navigations do not include
        // Customer.
        Assert.Equal("Navigation path 'Customer' not allowed for OrderLine", Refusal(
            """{"primaryEntity":"Order","expands":[{"path":"Lines","nestedExpands":[{"path":"Customer"}]}]}"""));
    }
}
