using System.Text;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Talrenia.AI.ODataQuery.Models;
using System.Web;
using System.Text.RegularExpressions;

namespace Talrenia.AI.ODataQuery.Services;

/// <summary>
/// Service for validating OData queries against entity schemas and allowlists
/// </summary>
public class ODataQueryValidationService
{
    private readonly QueryAllowlistOptions _allowlistOptions;
    private readonly ILogger<ODataQueryValidationService> _logger;

    // Regex patterns for OData query parsing
    // These four are matched against each option on its own, so one nested in $expand is not read
    // as a top-level option
    private static readonly Regex SelectPattern = new(@"^\??\$select=(.+)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex FilterPattern = new(@"^\??\$filter=(.+)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex OrderByPattern = new(@"^\??\$orderby=(.+)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex ExpandPattern = new(@"^\??\$expand=(.+)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex TopPattern = new(@"\$top=(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex SkipPattern = new(@"\$skip=(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Pattern to extract field names from filter expressions: left of a comparison, first in
    // contains/startswith/endswith, or right of a comparison, in a function's arguments or after a
    // parenthesis, where no function name, lambda variable or keyword stands
    private static readonly Regex FieldInFilterPattern = new(@"(\w+)\s+(?:eq|ne|gt|ge|lt|le)\s+|(?:contains|startswith|endswith)\s*\(\s*(\w+)\s*,|(?<=(?:\b(?:eq|ne|gt|ge|lt|le)\s+|[(,]\s*))(?!(?:true|false|null|not)\b)([A-Za-z_]\w*)\b(?!\s*[(:])", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public ODataQueryValidationService(
        IOptions<QueryAllowlistOptions> allowlistOptions,
        ILogger<ODataQueryValidationService> logger)
    {
        // Both dependencies are required; a missing options wrapper or logger fails at
        // construction rather than on the first query.
        _allowlistOptions = allowlistOptions?.Value ?? throw new ArgumentNullException(nameof(allowlistOptions));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Validates an OData query against entity allowlists and security rules
    /// </summary>
    /// <param name="entityName">The entity name to validate against</param>
    /// <param name="odataQuery">The OData query string to validate</param>
    /// <returns>Validation result with errors and warnings</returns>
    public ODataValidationResult Validate(string entityName, string odataQuery)
    {
        // The result carries the entity name and the raw, undecoded query so callers can report
        // exactly what was submitted.
        var result = new ODataValidationResult
        {
            EntityName = entityName,
            OriginalQuery = odataQuery
        };

        // Any exception below becomes a validation error and IsValid stays false, so a parsing
        // failure never yields a passing result.
        try
        {
            _logger.LogDebug("Validating OData query for entity {Entity}: {Query}", entityName, odataQuery);

            // Get entity allowlist
            if (!_allowlistOptions.AllowedEntities.TryGetValue(entityName, out var entityAllowlist))
            {
                // Entity lookup comes first; an unknown entity returns at once without inspecting
                // any query option.
                result.Errors.Add($"Entity '{entityName}' is not allowed for querying");
                return result;
            }

            // Parse query components; options are split at '&' before they are decoded, so an
            // encoded ampersand stays inside its value
            var decodedQuery = HttpUtility.UrlDecode(odataQuery);
            var decodedOptions = odataQuery.Split('&').Select(HttpUtility.UrlDecode).ToList();

            // Validate $select fields
            // Each option is checked wherever it occurs; a repeated option such as a second
            // $filter is examined too.
            foreach (var selectMatch in decodedOptions.Select(o => SelectPattern.Match(o!)).Where(m => m.Success))
            {
                var selectValue = selectMatch.Groups[1].Value;
                var selectResult = ValidateSelect(selectValue, entityAllowlist, entityName);
                result.Errors.AddRange(selectResult.Errors);
                result.Warnings.AddRange(selectResult.Warnings);
            }

            // Validate $filter expressions
            foreach (var filterMatch in decodedOptions.Select(o => FilterPattern.Match(o!)).Where(m => m.Success))
            {
                var filterValue = filterMatch.Groups[1].Value;
                var filterResult = ValidateFilter(filterValue, entityAllowlist, entityName);
                result.Errors.AddRange(filterResult.Errors);
                result.Warnings.AddRange(filterResult.Warnings);
            }

            // Validate $orderby fields
            foreach (var orderByMatch in decodedOptions.Select(o => OrderByPattern.Match(o!)).Where(m => m.Success))
            {
                var orderByValue = orderByMatch.Groups[1].Value;
                var orderByResult = ValidateOrderBy(orderByValue, entityAllowlist, entityName);
                result.Errors.AddRange(orderByResult.Errors);
                result.Warnings.AddRange(orderByResult.Warnings);
            }

            // Validate $expand navigations
            foreach (var expandMatch in decodedOptions.Select(o => ExpandPattern.Match(o!)).Where(m => m.Success))
            {
                var expandValue = expandMatch.Groups[1].Value;
                var expandResult = ValidateExpand(expandValue, entityAllowlist, entityName);
                result.Errors.AddRange(expandResult.Errors);
                result.Warnings.AddRange(expandResult.Warnings);
            }

            // Validate $top limits
            var topMatch = TopPattern.Match(decodedQuery);
            // TopPattern accepts digits only, so a negative $top never matches here and this
            // branch can only see zero; a value beyond int range fails TryParse and is skipped.
            if (topMatch.Success && int.TryParse(topMatch.Groups[1].Value, out var topValue))
            {
                if (topValue < 1)
                {
                    result.Errors.Add("$top value must be at least 1");
                }
            }

            // Validate $skip limits
            var skipMatch = SkipPattern.Match(decodedQuery);
            // For the same reason this check cannot trigger: "\d+" never captures a minus sign,
            // and an overflowing value fails TryParse.
            if (skipMatch.Success && int.TryParse(skipMatch.Groups[1].Value, out var skipValue))
            {
                if (skipValue < 0)
                {
                    result.Errors.Add("$skip value must be non-negative");
                }
            }

            // Warnings never affect validity; only errors do.
            result.IsValid = !result.Errors.Any();

            if (result.IsValid)
            {
                _logger.LogInformation("OData query validation passed for entity {Entity}", entityName);
            }
            else
            {
                _logger.LogWarning("OData query validation failed for entity {Entity}: {Errors}", 
                    entityName, string.Join("; ", result.Errors));
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating OData query for entity {Entity}", entityName);
            result.Errors.Add($"Query validation error: {ex.Message}");
            return result;
        }
    }

    private ValidationComponentResult ValidateSelect(string selectValue, EntityAllowlist entityAllowlist, string entityName)
    {
        var result = new ValidationComponentResult();
        // An empty $select value yields one empty field, which is not in the allowlist and is
        // reported as an error.
        var selectedFields = selectValue.Split(',').Select(f => f.Trim()).ToList();

        foreach (var field in selectedFields)
        {
            // Handle nested property access (e.g., "Product/Name")
            var baseField = field.Split('/')[0];
            
            // Only the segment before the first '/' is checked, so "Product/Name" passes when
            // "Product" is an allowed field, whatever follows.
            if (!entityAllowlist.AllowedFields.Contains(baseField, StringComparer.OrdinalIgnoreCase))
            {
                result.Errors.Add($"Field '{baseField}' is not allowed in $select for entity '{entityName}'");
            }
        }

        return result;
    }

    private ValidationComponentResult ValidateFilter(string filterValue, EntityAllowlist entityAllowlist, string entityName)
    {
        var result = new ValidationComponentResult();

        // Count predicates (approximate, but good enough for abuse prevention)
        var predicateCount = Regex.Matches(filterValue, @"\s+(eq|ne|gt|ge|lt|le)\s+", RegexOptions.IgnoreCase).Count;
        // Operator and function counts are summed, so "contains(Name,'a') and Price gt 5" counts
        // as 2.
        predicateCount += Regex.Matches(filterValue, @"\b(contains|startswith|endswith)\s*\(", RegexOptions.IgnoreCase).Count;

        if (predicateCount > _allowlistOptions.MaxPredicates)
        {
            result.Errors.Add($"Filter has {predicateCount} predicates, which exceeds the maximum of {_allowlistOptions.MaxPredicates}");
        }

        // Extract and validate fields used in filter; string literals are blanked first so their
        // words are not read as fields
        var filterFields = FieldInFilterPattern.Matches(Regex.Replace(filterValue, "'[^']*'", "''"))
            .SelectMany(m => new[] { m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value })
            .Where(f => !string.IsNullOrEmpty(f));

        foreach (var field in filterFields)
        {
            if (!entityAllowlist.AllowedFields.Contains(field, StringComparer.OrdinalIgnoreCase))
            {
                result.Errors.Add($"Field '{field}' is not allowed in $filter for entity '{entityName}'");
            }
        }

        // Check for potentially dangerous patterns
        var dangerousPatterns = new[] { "--", ";", "/*", "*/", "xp_", "exec ", "execute " };
        foreach (var pattern in dangerousPatterns)
        {
            // Every pattern found adds its own error, so one filter can produce several.
            if (filterValue.Contains(pattern, StringComparison.OrdinalIgnoreCase))
            {
                result.Errors.Add($"Suspicious pattern detected in filter: '{pattern}'");
            }
        }

        return result;
    }

    private ValidationComponentResult ValidateOrderBy(string orderByValue, EntityAllowlist entityAllowlist, string entityName)
    {
        var result = new ValidationComponentResult();
        var orderFields = orderByValue.Split(',').Select(f => f.Trim()).ToList();

        foreach (var orderField in orderFields)
        {
            // Remove direction (asc/desc) to get field name
            var fieldName = orderField.Split(' ')[0].Trim();
            
            if (!entityAllowlist.AllowedFields.Contains(fieldName, StringComparer.OrdinalIgnoreCase))
            {
                result.Errors.Add($"Field '{fieldName}' is not allowed in $orderby for entity '{entityName}'");
            }
        }

        return result;
    }

    private ValidationComponentResult ValidateExpand(string expandValue, EntityAllowlist entityAllowlist, string entityName)
    {
        var result = new ValidationComponentResult();

        // Check expand depth (rough calculation based on nested parentheses)
        var maxDepth = CountExpandDepth(expandValue);
        // Depth starts at 1 for the top level, so "Orders($expand=Lines)" has depth 2.
        if (maxDepth > _allowlistOptions.MaxExpandDepth)
        {
            result.Errors.Add($"Expand depth {maxDepth} exceeds maximum allowed depth of {_allowlistOptions.MaxExpandDepth}");
        }

        // Extract navigation property names
        var nestedOptions = new Dictionary<string, string>();
        var navigationPaths = ExtractNavigationPaths(expandValue, nestedOptions);

        foreach (var navPath in navigationPaths)
        {
            // Top-level paths are compared against the allowlist; the options nested in an allowed
            // path are validated as a query of its target entity.
            var navigation = entityAllowlist.AllowedNavigations
                .FirstOrDefault(n => n.Path.Equals(navPath, StringComparison.OrdinalIgnoreCase));

            if (navigation == null)
            {
                result.Errors.Add($"Navigation path '{navPath}' is not allowed for entity '{entityName}'");
            }
            else if (nestedOptions.TryGetValue(navPath, out var options))
            {
                var nestedResult = Validate(
                    _allowlistOptions.AllowedEntitiesByType.TryGetValue(navigation.TargetEntityType, out var target) ? target.EntityName : navigation.TargetEntityType.Name,
                    NestedQuery(options));
                result.Errors.AddRange(nestedResult.Errors);
                result.Warnings.AddRange(nestedResult.Warnings);
            }
        }

        return result;
    }

    private int CountExpandDepth(string expandValue)
    {
        // Starting at 1 means an expand with no nested $expand reports depth 1. Each nested $expand
        // adds a level until the parenthesis around it closes; other parentheses add none.
        var maxDepth = 1;
        var currentDepth = 1;
        var parentheses = 0;
        var expandLevels = new Stack<int>();

        for (var i = 0; i < expandValue.Length; i++)
        {
            var c = expandValue[i];
            if (c == '(')
            {
                parentheses++;
            }
            else if (c == ')')
            {
                parentheses--;
                while (expandLevels.Count > 0 && expandLevels.Peek() > parentheses)
                {
                    expandLevels.Pop();
                    currentDepth--;
                }
            }
            else if (string.Compare(expandValue, i, "$expand=", 0, 8, StringComparison.OrdinalIgnoreCase) == 0)
            {
                expandLevels.Push(parentheses);
                currentDepth++;
                maxDepth = Math.Max(maxDepth, currentDepth);
            }
        }

        return maxDepth;
    }

    private List<string> ExtractNavigationPaths(string expandValue, Dictionary<string, string> nestedOptions)
    {
        // Simple parser to extract navigation property names from expand expression, with the
        // options nested in each name's parentheses
        var paths = new List<string>();
        var parts = new StringBuilder();
        var nested = new StringBuilder();
        var parenthesesCount = 0;

        foreach (char c in expandValue)
        {
            // Text inside parentheses is skipped, so "Orders($select=Id),Customer" yields "Orders"
            // and "Customer".
            if (c == '(')
            {
                // A name is saved when its opening parenthesis arrives, and is not saved again at
                // the following comma because the buffer is cleared.
                if (parenthesesCount == 0 && parts.Length > 0)
                {
                    paths.Add(parts.ToString().Trim());
                    parts.Clear();
                }
                if (parenthesesCount > 0)
                {
                    nested.Append(c);
                }
                parenthesesCount++;
            }
            else if (c == ')')
            {
                // Unbalanced ')' can drive this negative, after which later top-level names are no
                // longer collected.
                parenthesesCount--;
                if (parenthesesCount > 0)
                {
                    nested.Append(c);
                }
                else if (parenthesesCount == 0 && paths.Count > 0)
                {
                    nestedOptions[paths[^1]] = nested.ToString();
                    nested.Clear();
                }
            }
            else if (c == ',' && parenthesesCount == 0)
            {
                // Empty segments such as those from ",," or a trailing comma are dropped.
                if (parts.Length > 0)
                {
                    paths.Add(parts.ToString().Trim());
                }
                parts.Clear();
            }
            else if (parenthesesCount == 0)
            {
                parts.Append(c);
            }
            else
            {
                nested.Append(c);
            }
        }

        // The final name has no trailing comma, so it is collected here.
        if (parts.Length > 0)
        {
            paths.Add(parts.ToString().Trim());
        }

        return paths;
    }

    /// <summary>
    /// Turns options nested in an expand, separated by ';' outside parentheses, into a query whose
    /// options each decode back to themselves
    /// </summary>
    private static string NestedQuery(string nestedOptions)
    {
        var query = new StringBuilder();
        var depth = 0;

        foreach (char c in nestedOptions)
        {
            depth += c == '(' ? 1 : c == ')' ? -1 : 0;
            query.Append(c == ';' && depth == 0 ? "&" : c is '%' or '&' or '+' ? Uri.HexEscape(c) : c.ToString());
        }

        return query.ToString();
    }
}

#region Validation Models

/// <summary>
/// Internal validation component result
/// </summary>
internal class ValidationComponentResult
{
    /// <summary>
    /// Both lists start empty so Validate can merge them without null checks.
    /// </summary>
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}

/// <summary>
/// Public validation result for OData queries
/// </summary>
public class ODataValidationResult
{
    /// <summary>
    /// Set only after all checks run; an early return or exception leaves it false.
    /// </summary>
    [JsonPropertyName("isValid")]
    public bool IsValid { get; set; }

    [JsonPropertyName("entityName")]
    public string EntityName { get; set; } = string.Empty;

    [JsonPropertyName("originalQuery")]
    public string OriginalQuery { get; set; } = string.Empty;

    [JsonPropertyName("errors")]
    public List<string> Errors { get; set; } = new();

    [JsonPropertyName("warnings")]
    public List<string> Warnings { get; set; } = new();
}

#endregion
