/*
 * Exposes business rules lookups to a Semantic Kernel model as three kernel functions, each
 * returning a JSON string rather than throwing. All three read from the one BusinessRulesService
 * held in a field. GetEntityRules matches entity names exactly, ignoring case, and falls back to
 * SearchBusinessRules when nothing matches, so its reply can take either function's shape.
 * Failures come back as objects with success set to false and an error or message field.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.SemanticKernel;
using Talrenia.AI.ODataQuery.Services;

namespace Talrenia.AI.ODataQuery.Plugins;

/// <summary>
/// Semantic Kernel plugin that provides on-demand access to business rules documentation
/// </summary>
public class BusinessRulesPlugin
{
    private readonly BusinessRulesService _rulesService;

    public BusinessRulesPlugin(BusinessRulesService rulesService)
    {
        // Rejecting null here lets every kernel function use _rulesService without its own null
        // check.
        _rulesService = rulesService ?? throw new ArgumentNullException(nameof(rulesService));
    }

    [KernelFunction("search_business_rules"), Description("Search business rules documentation by keyword. Use this to find detailed rules about specific topics like 'invoicing', 'overbudget', 'utilization', entity names like 'Feature' or 'Agreement', or business concepts like 'billable time'.")]
    public string SearchBusinessRules(
        [Description("Search keywords (e.g., 'invoice', 'overbudget', 'Feature', 'billable')")]
        string query)
    {
        // A blank or whitespace-only query returns failure JSON before the service is called, so
        // Search never receives blank text from this method.
        if (string.IsNullOrWhiteSpace(query))
        {
            return JsonSerializer.Serialize(new { success = false, error = "No search query provided." });
        }

        var results = _rulesService.Search(query);

        // An empty result is reported as success false, with a suggestion that points the model to
        // list_business_rules so it can retry with known topics.
        if (results.Count == 0)
        {
            return JsonSerializer.Serialize(new
            {
                success = false,
                message = $"No business rules found matching '{query}'.",
                suggestion = "Try broader keywords or check list_business_rules for available topics."
            });
        }

        var response = new
        {
            success = true,
            resultsCount = results.Count,
            rules = results.Select(d => new
            {
                title = d.Title,
                entities = d.Entities,
                content = d.Content
            })
        };

        // Successful replies are indented, while the failure replies above use compact default
        // serialization.
        return JsonSerializer.Serialize(response, new JsonSerializerOptions { WriteIndented = true });
    }

    [KernelFunction("list_business_rules"), Description("List all available business rules documents with their summaries. Use this to see what business rules documentation is available before searching.")]
    public string ListBusinessRules()
    {
        // Either an unloaded service or one with zero documents produces the same error reply.
        if (!_rulesService.IsLoaded || _rulesService.DocumentCount == 0)
        {
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = "No business rules documents are loaded."
            });
        }

        // This projection is lazy and is only enumerated when the response is serialized below.
        var documents = _rulesService.GetAllDocuments().Select(d => new
        {
            title = d.Title,
            summary = d.Summary,
            keywords = d.Keywords,
            entities = d.Entities
        });

        var response = new
        {
            success = true,
            documentCount = _rulesService.DocumentCount,
            documents = documents
        };

        return JsonSerializer.Serialize(response, new JsonSerializerOptions { WriteIndented = true });
    }

    [KernelFunction("get_entity_rules"), Description("Get business rules that apply to a specific entity. Use this when you need to understand the business logic for entities like Feature, Agreement, TimeEntry, etc.")]
    public string GetEntityRules(
        [Description("Entity name to find rules for (e.g., 'Feature', 'Agreement', 'TimeEntry')")]
        string entityName)
    {
        if (string.IsNullOrWhiteSpace(entityName))
        {
            return JsonSerializer.Serialize(new { success = false, error = "No entity name provided." });
        }

        var allDocs = _rulesService.GetAllDocuments();
        // The match is exact apart from case: "feature" finds an entity listed as "Feature", but
        // "Features" finds nothing and goes to the fallback.
        var relevantDocs = allDocs.Where(d =>
            d.Entities.Any(e => e.Equals(entityName, StringComparison.OrdinalIgnoreCase))
        ).ToList();

        // The fallback returns search-shaped JSON, with resultsCount and per-rule entities instead
        // of the entity and rulesCount fields built below.
        if (relevantDocs.Count == 0)
        {
            // Fall back to keyword search
            return SearchBusinessRules(entityName);
        }

        var response = new
        {
            success = true,
            entity = entityName,
            rulesCount = relevantDocs.Count,
            rules = relevantDocs.Select(d => new
            {
                title = d.Title,
                content = d.Content
            })
        };

        return JsonSerializer.Serialize(response, new JsonSerializerOptions { WriteIndented = true });
    }
}
