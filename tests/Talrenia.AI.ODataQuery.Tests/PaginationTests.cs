/*
 * Tests the result pagination service without a database, resolving it from the library's own
 * registration. Summaries read typed objects, expando dictionaries and JsonElement records. Paging
 * hands out Base64 tokens that carry a page number and a page size, and GetPage reads these tokens
 * back.
 */
using System.Dynamic;
using System.Text;
using System.Text.Json;
using Example;
using Talrenia.AI.ODataQuery.Services;

namespace Talrenia.AI.ODataQuery.Tests;

public class PaginationTests
{
    private readonly ResultPaginationService _pages = Library.Get<ResultPaginationService>();

    /// <summary>
    /// Ids run from 1 to count, every third customer is Inactive, and CreditLimit is the Id times
    /// 100; City is not set.
    /// </summary>
    private static List<object?> Customers(int count) => Enumerable.Range(1, count)
        .Select(i => (object?)new Customer { Id = i, Name = $"C{i}", Status = i % 3 == 0 ? "Inactive" : "Active", CreditLimit = i * 100 })
        .ToList();

    [Fact]
    public void CreateAutoSummary_detects_fields_and_computes_their_figures()
    {
        // With six customers, CreditLimit spans 100 to 600 with an average of 350. Ids 3 and 6
        // make two customers Inactive, and only two of the six records are kept as samples.
        var summary = _pages.CreateAutoSummary(Customers(6), "Customer", sampleSize: 2);

        Assert.Equal(("Customer", 6, 2), (summary.EntityName, summary.TotalCount, summary.SampleRecords.Count));
        var limit = summary.NumericFieldStats["CreditLimit"];
        Assert.Equal((6, 100d, 600d, 350d), (limit.Count, limit.Min, limit.Max, limit.Average));
        // Only numeric properties get figures, listed in property order; string properties get
        // distinct-value counts instead.
        Assert.Equal(new[] { "Id", "CreditLimit" }, summary.NumericFieldStats.Keys);
        Assert.Equal(new Dictionary<string, int> { ["Active"] = 4, ["Inactive"] = 2 }, summary.DistinctValueCounts["Status"]);
        // City is null on the first record, so it is not detected; Name and Status are.
        Assert.Equal(new[] { "Name", "Status", "Secret" }, summary.DistinctValueCounts.Keys);
    }

    [Fact]
    public void CreateSummary_reads_dictionaries_and_json_records()
    {
        dynamic expando = new ExpandoObject();
        expando.Total = 10;
        expando.Kind = "a";
        var json = JsonSerializer.Deserialize<JsonElement>("""{"Total": 30.5, "Kind": "b"}""");

        // Explicit field lists are matched by name regardless of case, so "total" finds Total, and
        // the stats keep the caller's spelling. The null record adds no numeric value, which
        // leaves the count at 2, but it is counted under "null" for Kind.
        var summary = _pages.CreateSummary(new List<object?> { expando, json, null }, null, new[] { "total" }, new[] { "Kind" });

        Assert.Equal((2, 10d, 30.5d), (summary.NumericFieldStats["total"].Count, summary.NumericFieldStats["total"].Min, summary.NumericFieldStats["total"].Max));
        Assert.Equal(new Dictionary<string, int> { ["a"] = 1, ["b"] = 1, ["null"] = 1 }, summary.DistinctValueCounts["Kind"]);
        // When no field lists are given, CreateSummary detects no numeric fields.
        Assert.Empty(_pages.CreateSummary(Customers(2)).NumericFieldStats);
    }

    [Fact]
    public void CreateAutoSummary_takes_no_records_and_plain_values()
    {
        Assert.Equal(0, _pages.CreateAutoSummary(null).TotalCount);
        // For plain strings, the only numeric field detected is the string's Length property.
        Assert.Equal(new[] { "Length" }, _pages.CreateAutoSummary(new List<object?> { "Oslo", "Bergen" }).NumericFieldStats.Keys);
    }

    [Fact]
    public void Paginate_pages_and_hands_out_tokens()
    {
        // There are 101 items at the default size of 50 per page. Page 2 holds items 51 to 100 and
        // has more, and its token names page 3 of size 50. Page 3 holds only item 101, so it has
        // no more pages and no token.
        var typed = _pages.Paginate(Enumerable.Range(1, 101), pageNumber: 2);
        var last = _pages.GetPage(Enumerable.Range(1, 101), typed.NextPageToken!);
        // A page number of 0 is raised to 1 and a size of 1000 is capped at 500. A page past the
        // end is empty rather than an error.
        var clamped = _pages.Paginate(Customers(3), pageNumber: 0, pageSize: 1000);

        Assert.Equal((50, 51, true), (typed.Items.Count, typed.Items[0], typed.HasMore));
        Assert.Equal("3:50", Encoding.UTF8.GetString(Convert.FromBase64String(typed.NextPageToken!)));
        Assert.Equal((101, 3, false, null), (Assert.Single(last.Items), last.PageNumber, last.HasMore, last.NextPageToken));
        Assert.Equal((3, 1, 500, false), (clamped.Items.Count, clamped.PageNumber, clamped.PageSize, clamped.HasMore));
        Assert.Empty(_pages.Paginate(Customers(3), pageNumber: 5).Items);
    }

    [Theory]
    [InlineData("not base64!")]
    [InlineData("MTI=")]
    [InlineData("YTpi")]
    public void GetPage_with_a_bad_token_gives_the_first_page(string token)
    {
        // Each malformed token falls back to page 1 at the default size of 50.
        var page = _pages.GetPage(Customers(60), token);

        Assert.Equal((1, 50, 50, true), (page.PageNumber, page.PageSize, page.Items.Count, page.HasMore));
    }

    [Fact]
    public void Token_estimates_and_page_size_follow_the_serialized_size()
    {
        // Five records of 398 characters each are estimated at 501 tokens, about 100 per record.
        // The default budget recommends 20 records per page and a budget of 50 recommends 10,
        // while an empty list or a single small value falls back to DefaultPageSize.
        var records = Enumerable.Range(0, 5).Select(_ => (object?)new string('x', 398)).ToList();

        Assert.Equal(501, _pages.EstimateTokenCount(records));
        Assert.Equal(20, _pages.RecommendPageSize(records));
        Assert.Equal(10, _pages.RecommendPageSize(records, tokenBudget: 50));
        Assert.Equal(ResultPaginationService.DefaultPageSize, _pages.RecommendPageSize(new List<object?>()));
        Assert.Equal(ResultPaginationService.DefaultPageSize, _pages.RecommendPageSize(new List<object?> { 1 }));
    }
}
