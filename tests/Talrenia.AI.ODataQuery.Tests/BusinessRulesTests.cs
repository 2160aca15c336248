/*
 * Creates a temporary rules folder with two markdown documents, one of them in a subfolder, plus a
 * .txt file. It loads the folder through the service provider, then checks BusinessRulesService
 * parsing, search and summaries, and the JSON answers of BusinessRulesPlugin. Only two documents
 * come back, so subfolders are scanned and the .txt file is not read as a rule. Each test gets its
 * own folder, which Dispose deletes recursively.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.AI.ODataQuery.Plugins;
using Talrenia.AI.ODataQuery.Services;

namespace Talrenia.AI.ODataQuery.Tests;

public sealed class BusinessRulesTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("rules").FullName;

    public BusinessRulesTests()
    {
        // The front matter supplies title, summary, keywords and entities. The heading that
        // follows stays in Content but is not used as the title.
        File.WriteAllText(Path.Combine(_folder, "credit.md"), """
            ---
            title: Credit limits
            summary: How credit limits are granted
            keywords: credit, limit
            entities: Customer
            ---
            # Ignored heading

            Limits over 1000 need approval.
            """);
        Directory.CreateDirectory(Path.Combine(_folder, "orders"));
        // With no front matter, the title comes from the first heading and the summary from the
        // first paragraph after it; later paragraphs are not part of the summary.
        File.WriteAllText(Path.Combine(_folder, "orders", "totals.md"), """
            # Order totals

            Totals include tax. A customer credit check runs first.

            More text.
            """);
        File.WriteAllText(Path.Combine(_folder, "notes.txt"), "not a rule");
    }

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// The folder path reaches the service through Shop.Allowlist on the provider builder.
    /// </summary>
    private BusinessRulesService Load() =>
        Library.Provider(builder => Shop.Allowlist(builder, _folder)).GetRequiredService<BusinessRulesService>();

    [Fact]
    public void AddODataQuery_loads_the_rules_folder()
    {
        var rules = Load();

        Assert.True(rules.IsLoaded);
        var documents = rules.GetAllDocuments().OrderBy(d => d.Title).ToList();
        Assert.Equal(new[] { "Credit limits", "Order totals" }, documents.Select(d => d.Title));
        Assert.Equal(("How credit limits are granted", "credit|limit", "Customer"),
            (documents[0].Summary, string.Join("|", documents[0].Keywords), string.Join("|", documents[0].Entities)));
        Assert.StartsWith("# Ignored heading", documents[0].Content);
        Assert.Equal("Totals include tax. A customer credit check runs first.", documents[1].Summary);
        var summaries = rules.GetSummaries();
        // The summary text has a fixed header, one bullet per document as title and summary, and a
        // closing hint naming the search_business_rules tool.
        Assert.StartsWith("## Available Business Rules\n\n- **", summaries);
        Assert.Contains("- **Credit limits**: How credit limits are granted\n", summaries);
        Assert.Contains("- **Order totals**: Totals include tax. A customer credit check runs first.", summaries);
        Assert.EndsWith("\n\nUse `search_business_rules` tool to get full details on any topic.", summaries);
    }

    [Fact]
    public void A_missing_or_empty_path_loads_nothing()
    {
        // A path that does not exist and no path at all both leave the service unloaded, with
        // empty search results and an empty summary string.
        var missing = Library.Provider(builder => Shop.Allowlist(builder, Path.Combine(_folder, "none"))).GetRequiredService<BusinessRulesService>();
        var unset = Library.Get<BusinessRulesService>();

        Assert.False(missing.IsLoaded);
        Assert.False(unset.IsLoaded);
        Assert.Empty(missing.Search("credit"));
        Assert.Equal(string.Empty, unset.GetSummaries());
    }

    [Fact]
    public void Search_ranks_title_and_keywords_over_content()
    {
        var rules = Load();

        // "credit" appears in the title and keywords of Credit limits but only in the content of
        // Order totals, so the title match ranks first.
        Assert.Equal(new[] { "Credit limits", "Order totals" }, rules.Search("credit").Select(d => d.Title));
        // Terms are matched case-insensitively and scored together. Order totals hits "order" in
        // its title plus "tax" and "customer" in its content. Credit limits contains "customer"
        // only in its entities, so entities are searched too.
        Assert.Equal(new[] { "Order totals", "Credit limits" }, rules.Search("tax CUSTOMER order").Select(d => d.Title));
        // A whitespace-only query and a term found nowhere both return an empty sequence.
        Assert.Empty(rules.Search("  "));
        Assert.Empty(rules.Search("invoice"));
    }

    [Fact]
    public void BusinessRules_tools_answer_from_the_loaded_rules()
    {
        var plugin = new BusinessRulesPlugin(Load());

        var search = JsonDocument.Parse(plugin.SearchBusinessRules("limit")).RootElement;
        Assert.Equal((true, 1, "Credit limits"), (search.GetProperty("success").GetBoolean(), search.GetProperty("resultsCount").GetInt32(),
            search.GetProperty("rules")[0].GetProperty("title").GetString()));
        // A blank query is answered with an error message instead of a search.
        Assert.Equal("No search query provided.", JsonDocument.Parse(plugin.SearchBusinessRules(" ")).RootElement.GetProperty("error").GetString());
        Assert.False(JsonDocument.Parse(plugin.SearchBusinessRules("invoice")).RootElement.GetProperty("success").GetBoolean());

        Assert.Equal(2, JsonDocument.Parse(plugin.ListBusinessRules()).RootElement.GetProperty("documentCount").GetInt32());
        // A plugin over an unloaded service reports success false for the list tool.
        Assert.False(JsonDocument.Parse(new BusinessRulesPlugin(Library.Get<BusinessRulesService>()).ListBusinessRules()).RootElement.GetProperty("success").GetBoolean());

        // Entity lookup ignores case: "customer" finds the document declaring entity Customer.
        var entity = JsonDocument.Parse(plugin.GetEntityRules("customer")).RootElement;
        Assert.Equal((1, "Credit limits"), (entity.GetProperty("rulesCount").GetInt32(), entity.GetProperty("rules")[0].GetProperty("title").GetString()));
        // No document names Order as an entity, so the tool falls back to keyword search.
        Assert.Equal("Order totals", JsonDocument.Parse(plugin.GetEntityRules("Order")).RootElement.GetProperty("rules")[0].GetProperty("title").GetString());
        Assert.Equal("No entity name provided.", JsonDocument.Parse(plugin.GetEntityRules("")).RootElement.GetProperty("error").GetString());
    }
}
