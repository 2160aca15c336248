/*
 * Builds alternative read queries from an original query request using fixed rules, then compiles
 * each one into an OData query string. GenerateVariationsAsync records the original unchanged,
 * gets candidates from GenerateRuleBasedVariations, filters them by the requested types, trims
 * them to the maximum count and compiles each with DslCompilerService. Each rule edits its own
 * deep copy of the original query, made by CloneDsl through a JSON round trip, so the request's
 * query object is not modified. Small lookup tables keyed by entity name supply default sort
 * fields and related entities.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Talrenia.AI.ODataQuery.Models;

namespace Talrenia.AI.ODataQuery.Services;

/// <summary>
/// Service for generating query variations and suggestions.
/// </summary>
public class QueryVariationService 
{
    private readonly DslCompilerService _compilerService;
    private readonly ILogger<QueryVariationService> _logger;

    /// <summary>
    /// Both dependencies are required; a null for either throws ArgumentNullException at
    /// construction.
    /// </summary>
    public QueryVariationService(
        DslCompilerService compilerService,
        ILogger<QueryVariationService> logger)
    {
        _compilerService = compilerService ?? throw new ArgumentNullException(nameof(compilerService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Generates query variations based on the original request.
    /// Uses rule-based approach for variations (no LLM call needed).
    /// </summary>
    public async Task<VariationsResponse> GenerateVariationsAsync(
        VariationsRequest request,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var response = new VariationsResponse();

        try
        {
            // A failure anywhere in this block is logged and rethrown with a bare throw, so
            // callers see the original exception and stack trace. GenerationTimeMs is set only
            // when the method succeeds.
            _logger.LogInformation("Generating variations for query on entity: {Entity}", 
                request.OriginalDsl.PrimaryEntity);

            // Always include the original query
            response.Original = new QueryVariation
            {
                Id = Guid.NewGuid(),
                Type = VariationType.AlternateSorting,
                Title = "Original Query",
                Description = "Your original query",
                NaturalLanguage = request.OriginalNaturalLanguage,
                Dsl = CloneDsl(request.OriginalDsl),
                ODataQuery = request.OriginalODataQuery,
                IsOriginal = true
            };

            // Generate variations using rule-based approach
            var variations = GenerateRuleBasedVariations(request);

            // Filter by requested types if specified
            if (request.RequestedTypes?.Any() == true)
            {
                // Type filtering runs before the MaxVariations limit, so the limit counts only
                // variations of the requested types.
                variations = variations
                    .Where(v => request.RequestedTypes.Contains(v.Type))
                    .ToList();
            }

            // Limit to max variations
            variations = variations.Take(request.MaxVariations).ToList();

            // Compile each variation
            foreach (var variation in variations)
            {
                // The original itself is not compiled here; it keeps the OData string passed in
                // the request.
                var compileResult = _compilerService.Compile(variation.Dsl);
                if (compileResult.IsValid)
                {
                    variation.ODataQuery = compileResult.ODataQuery;
                }
                else
                {
                    _logger.LogWarning("Failed to compile variation '{Title}': {Errors}", 
                        variation.Title, string.Join("; ", compileResult.Errors));
                }
            }

            // The rule builders never set ODataQuery, so a variation that failed to compile still
            // has none and is dropped here, along with any that compiled to an empty string.
            response.Variations = variations.Where(v => !string.IsNullOrEmpty(v.ODataQuery)).ToList();
            
            stopwatch.Stop();
            response.GenerationTimeMs = (int)stopwatch.ElapsedMilliseconds;

            _logger.LogInformation("Generated {Count} variations in {ElapsedMs}ms", 
                response.Variations.Count, response.GenerationTimeMs);

            return response;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating query variations");
            throw;
        }
    }

    /// <summary>
    /// Generates variations using rule-based logic (faster, no LLM call).
    /// </summary>
    private List<QueryVariation> GenerateRuleBasedVariations(VariationsRequest request)
    {
        // Rules run in a fixed order, which matters because the MaxVariations limit keeps the
        // earliest entries. The sorting and scope rules always add one entry each, so there are
        // between two and five candidates.
        var variations = new List<QueryVariation>();
        var dsl = request.OriginalDsl;

        // 1. Sorting variation - reverse order or different sort
        if (dsl.OrderBy?.Any() == true)
        {
            var reversedVariation = CloneDsl(dsl);
            // Every sort key is flipped, but the title and wording name only the first key. For
            // example, [Name asc, Date desc] becomes [Name desc, Date asc], titled "Sort by Name
            // (descending)".
            reversedVariation.OrderBy = dsl.OrderBy.Select(o => new OrderByDsl
            {
                Property = o.Property,
                Direction = GetOppositeDirection(o.Direction)
            }).ToList();

            var firstSort = dsl.OrderBy.First();
            var direction = GetOppositeDirection(firstSort.Direction);
            
            variations.Add(new QueryVariation
            {
                Type = VariationType.AlternateSorting,
                Title = $"Sort by {firstSort.Property} ({GetDirectionLabel(direction)})",
                Description = "View results in reverse order",
                NaturalLanguage = $"{request.OriginalNaturalLanguage} sorted {GetDirectionLabel(direction)} by {firstSort.Property.ToLowerInvariant()}",
                Dsl = reversedVariation
            });
        }
        else
        {
            // Add a sort if none exists - example: sort by date descending
            var sortedVariation = CloneDsl(dsl);
            // Any existing sort is replaced by a single descending key taken from the per-entity
            // table.
            sortedVariation.OrderBy = new List<OrderByDsl>
            {
                new OrderByDsl
                {
                    Property = GetDefaultSortProperty(dsl.PrimaryEntity),
                    Direction = "desc"
                }
            };

            variations.Add(new QueryVariation
            {
                Type = VariationType.AlternateSorting,
                Title = "Sort by most recent",
                Description = "Order results by date (newest first)",
                NaturalLanguage = request.OriginalNaturalLanguage + " sorted by date descending",
                Dsl = sortedVariation
            });
        }

        // 2. Scope variation - expand or limit results
        if (dsl.Top.HasValue && dsl.Top.Value < 100)
        {
            var expandedVariation = CloneDsl(dsl);
            // A Top of 20 becomes 100, while a Top of 50 or more is capped at 200 (50 × 5 = 250,
            // capped to 200).
            expandedVariation.Top = Math.Min(dsl.Top.Value * 5, 200);
            
            variations.Add(new QueryVariation
            {
                Type = VariationType.AlternateScope,
                Title = $"Show more results (top {expandedVariation.Top})",
                Description = "Expand the result set to see more data",
                NaturalLanguage = $"{request.OriginalNaturalLanguage} (show top {expandedVariation.Top})",
                Dsl = expandedVariation
            });
        }
        else if (!dsl.Top.HasValue || dsl.Top.Value > 50)
        {
            // Reached when Top is null or 100 or more, because every Top below 100 takes the
            // branch above.
            var limitedVariation = CloneDsl(dsl);
            limitedVariation.Top = 10;
            
            variations.Add(new QueryVariation
            {
                Type = VariationType.AlternateScope,
                Title = "Show top 10 only",
                Description = "Focus on the most relevant results",
                NaturalLanguage = request.OriginalNaturalLanguage + " (top 10 only)",
                Dsl = limitedVariation
            });
        }

        // 3. Time range variation - if there's a date filter
        var dateVariation = GenerateDateVariation(dsl, request.OriginalNaturalLanguage);
        // The next-page entry is offered only when no date condition was found.
        if (dateVariation != null)
        {
            variations.Add(dateVariation);
        }
        else if (dsl.Top.HasValue && dsl.Top.Value >= 10)
        {
            // Without a date filter, offer the next page of results instead
            var nextPageVariation = CloneDsl(dsl);
            // Skip is set to the original page size and replaces any Skip already present. For
            // example, Top 10 gives Skip 10, and the description reads "Skip to results 11 and
            // beyond".
            nextPageVariation.Skip = dsl.Top; // This acts as "next page" effectively
            variations.Add(new QueryVariation
            {
                Type = VariationType.AlternateScope,
                Title = "Show next page",
                Description = $"Skip to results {(dsl.Top ?? 0) + 1} and beyond",
                NaturalLanguage = request.OriginalNaturalLanguage + " (next page)",
                Dsl = nextPageVariation
            });
        }

        // 4. Filter relaxation - if there are strict filters
        if (dsl.Filter?.Conditions?.Any() == true || dsl.Filter?.Groups?.Any() == true)
        {
            // The whole filter is dropped, including any groups. Top is capped at 50, so a null
            // Top becomes 50 and a Top of 20 stays 20.
            var relaxedVariation = CloneDsl(dsl);
            relaxedVariation.Filter = null; // Simple approach: remove all filters
            relaxedVariation.Top = Math.Min(dsl.Top ?? 100, 50);
            
            variations.Add(new QueryVariation
            {
                Type = VariationType.AlternateScope,
                Title = "Remove all filters",
                Description = "See all data without filter restrictions",
                NaturalLanguage = $"Show all {dsl.PrimaryEntity.ToLowerInvariant()} (no filters)",
                Dsl = relaxedVariation
            });
        }

        // 5. Add field expansion if relevant - expand related entity
        if (dsl.Expands == null || !dsl.Expands.Any())
        {
            var expandedFieldsVariation = CloneDsl(dsl);
            // Entities missing from the lookup table return an empty string, and then no expand
            // variation is added.
            var relatedEntity = GetCommonRelatedEntity(dsl.PrimaryEntity);
            if (!string.IsNullOrEmpty(relatedEntity))
            {
                expandedFieldsVariation.Expands = new List<ExpandDsl> 
                { 
                    new ExpandDsl { Path = relatedEntity, Top = 5 } 
                };

                variations.Add(new QueryVariation
                {
                    Type = VariationType.AlternateFields,
                    Title = $"Include {relatedEntity}",
                    Description = $"Expand query to include related {relatedEntity.ToLowerInvariant()} data",
                    NaturalLanguage = request.OriginalNaturalLanguage + $" with {relatedEntity.ToLowerInvariant()}",
                    Dsl = expandedFieldsVariation
                });
            }
        }

        return variations;
    }

    /// <summary>
    /// The search runs against the original query, but the edit is applied to the clone. The clone
    /// is a separate object graph, so its conditions are matched by property name. If no matching
    /// condition uses ge or gt, the clone's filter is left as it was, but the variation is still
    /// returned.
    /// </summary>
    private QueryVariation? GenerateDateVariation(ReadQueryDsl dsl, string originalNaturalLanguage)
    {
        // Look for date conditions in filter
        var dateCondition = FindDateCondition(dsl.Filter);
        if (dateCondition == null)
            return null;

        var variation = CloneDsl(dsl);
        
        // Modify date condition to be broader
        ModifyDateFilter(variation.Filter, dateCondition.Property);

        return new QueryVariation
        {
            Type = VariationType.AlternateTimeRange,
            Title = "Expand time range",
            Description = "Include data from a longer period",
            NaturalLanguage = originalNaturalLanguage + " (extended time range)",
            Dsl = variation
        };
    }

    /// <summary>
    /// Matching is a case-insensitive substring test on the property name, so names such as
    /// "OrderDate", "CreatedBy" or "UpdateTime" all count. Top-level conditions are checked first,
    /// then each group's conditions in order, and the first match wins.
    /// </summary>
    private ConditionDsl? FindDateCondition(FilterDsl? filter)
    {
        if (filter == null) return null;

        var dateCondition = filter.Conditions?.FirstOrDefault(c =>
            c.Property.Contains("Date", StringComparison.OrdinalIgnoreCase) ||
            c.Property.Contains("Created", StringComparison.OrdinalIgnoreCase) ||
            c.Property.Contains("Modified", StringComparison.OrdinalIgnoreCase) ||
            c.Property.Contains("Time", StringComparison.OrdinalIgnoreCase));

        if (dateCondition != null) return dateCondition;

        foreach (var group in filter.Groups ?? Enumerable.Empty<FilterGroupDsl>())
        {
            dateCondition = group.Conditions.FirstOrDefault(c =>
                c.Property.Contains("Date", StringComparison.OrdinalIgnoreCase) ||
                c.Property.Contains("Created", StringComparison.OrdinalIgnoreCase) ||
                c.Property.Contains("Modified", StringComparison.OrdinalIgnoreCase) ||
                c.Property.Contains("Time", StringComparison.OrdinalIgnoreCase));
            if (dateCondition != null) return dateCondition;
        }

        return null;
    }

    /// <summary>
    /// Every condition on the given property is updated, both at the top level and inside each
    /// group, but only if it uses ge or gt. Upper bounds and equality checks are left untouched.
    /// </summary>
    private void ModifyDateFilter(FilterDsl? filter, string dateProperty)
    {
        if (filter == null) return;

        // Look for simple date comparisons and move start date back
        if (filter.Conditions != null)
        {
            foreach (var condition in filter.Conditions.Where(c => c.Property == dateProperty))
            {
                if (condition.Operator == "ge" || condition.Operator == "gt")
                {
                    // Move date back by 90 days as a simple variation
                    var newDate = DateTime.UtcNow.AddDays(-90);
                    // The lower bound is set to 90 days before the current UTC time, not 90 days
                    // before the old value. It is written as a quoted string in the form
                    // yyyy-MM-ddTHH:mm:ssZ and parsed, so Value receives the root element of a
                    // JSON string.
                    condition.Value = System.Text.Json.JsonDocument.Parse($"\"{newDate:yyyy-MM-ddTHH:mm:ssZ}\"").RootElement;
                }
            }
        }

        // Handle conditions inside groups
        if (filter.Groups != null)
        {
            foreach (var group in filter.Groups)
            {
                foreach (var condition in group.Conditions.Where(c => c.Property == dateProperty))
                {
                    if (condition.Operator == "ge" || condition.Operator == "gt")
                    {
                        var newDate = DateTime.UtcNow.AddDays(-90);
                        condition.Value = System.Text.Json.JsonDocument.Parse($"\"{newDate:yyyy-MM-ddTHH:mm:ssZ}\"").RootElement;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only "desc", in any case, maps to "asc". Null, "asc" or any other text maps to "desc", so
    /// "DESC" gives "asc" and null gives "desc".
    /// </summary>
    private static string GetOppositeDirection(string? direction)
    {
        return direction?.ToLowerInvariant() == "desc" ? "asc" : "desc";
    }

    /// <summary>
    /// Callers here pass only the output of GetOppositeDirection, so the input is always "asc" or
    /// "desc".
    /// </summary>
    private static string GetDirectionLabel(string direction)
    {
        return direction.ToLowerInvariant() == "desc" ? "descending" : "ascending";
    }

    /// <summary>
    /// The entity name is matched case-insensitively, so "Orders" gives "OrderDate", and any name
    /// not listed falls back to "CreatedDate".
    /// </summary>
    private static string GetDefaultSortProperty(string entityName)
    {
        // Common date/time fields for each entity type
        return entityName.ToLowerInvariant() switch
        {
            "orders" => "OrderDate",
            "invoices" => "InvoiceDate",
            "customers" => "CreatedDate",
            "products" => "ModifiedDate",
            _ => "CreatedDate"
        };
    }

    /// <summary>
    /// The entity name is matched case-insensitively, so "Customers" gives "Orders". An empty
    /// string means there is no known related entity.
    /// </summary>
    private static string GetCommonRelatedEntity(string entityName)
    {
        // Common related entities for each primary entity type
        return entityName.ToLowerInvariant() switch
        {
            "customers" => "Orders",
            "orders" => "OrderDetails",
            "products" => "Category",
            "invoices" => "LineItems",
            "employees" => "Manager",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Serializing and deserializing gives a deep copy, so changing a clone's OrderBy, Top, Skip,
    /// Filter or Expands never reaches the original. Only members that System.Text.Json reads and
    /// writes are copied. If original is null, the serializer writes "null" and a new empty
    /// ReadQueryDsl is returned instead.
    /// </summary>
    private static ReadQueryDsl CloneDsl(ReadQueryDsl original)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(original);
        return System.Text.Json.JsonSerializer.Deserialize<ReadQueryDsl>(json) 
            ?? new ReadQueryDsl();
    }
}
