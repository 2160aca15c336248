/*
 * Compiles a structured read-query description into an OData query string, checking every
 * selected, filtered, sorted and expanded property against configured allowlists. Compile looks up
 * the primary entity's allowlist by name, then builds $select, $filter, $orderby, $top, $skip and
 * $expand in that order and joins them with '&'. Filters pass through CompileFilter to
 * CompileCondition, which either formats one comparison via FormatValue or, for any/all, hands off
 * to CompileLambdaExpression and CompileLambdaCondition. Expands find each navigation's target
 * through the by-type registry to get its fields and navigations. The first failing check ends
 * compilation, and exceptions thrown on the way become errors in Compile.
 */
using Talrenia.AI.ODataQuery.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace Talrenia.AI.ODataQuery.Services;

public class DslCompilerService
{
    /// <summary>
    /// Caps $top inside first-level and nested expands: a requested Top of 500 becomes 200, while
    /// 50 stays 50. The top-level $top in Compile is not capped.
    /// </summary>
    private const int MaxExpandTop = 200; // Default max items per expanded collection

    /// <summary>
    /// Holds the options value read once in the constructor; every allowlist lookup and the
    /// MaxPredicates and MaxExpandDepth limits come from this instance.
    /// </summary>
    private readonly QueryAllowlistOptions _allowlistOptions;
    private readonly ILogger<DslCompilerService> _logger;

    public DslCompilerService(
        IOptions<QueryAllowlistOptions> allowlistOptions,
        ILogger<DslCompilerService> logger)
    {
        _allowlistOptions = allowlistOptions.Value;
        _logger = logger;
    }

    /// <summary>
    /// Gets available fields for an entity type from the registry
    /// </summary>
    private List<string> GetAllowedFieldsForEntity(Type entityType)
    {
        // Keyed by CLR type, unlike AllowedEntities, which Compile looks up by entity name.
        // Expands use this registry because a navigation records its target as a Type.
        if (_allowlistOptions.AllowedEntitiesByType.TryGetValue(entityType, out var allowlist))
        {
            return allowlist.AllowedFields;
        }

        _logger.LogWarning("Entity type {EntityType} not found in allowlist. Available types: {AvailableTypes}", 
            entityType.FullName, 
            string.Join(", ", _allowlistOptions.AllowedEntitiesByType.Keys.Select(t => t.Name)));
        
        // An empty list makes every later field check fail, so an unregistered target type shows
        // up as "not allowed" errors rather than an exception. This list also belongs to no
        // allowlist, so an any/all condition checked against it finds no owning navigation in
        // CompileCondition.
        return new List<string>();
    }

    /// <summary>
    /// Gets the allowlist for an entity type (used for nested expands to access navigations)
    /// </summary>
    private EntityAllowlist? GetAllowlistForEntity(Type entityType)
    {
        // Same lookup as GetAllowedFieldsForEntity, but returns the whole allowlist so nested
        // expands can read the target's AllowedNavigations.
        if (_allowlistOptions.AllowedEntitiesByType.TryGetValue(entityType, out var allowlist))
        {
            return allowlist;
        }

        _logger.LogWarning("Entity type {EntityType} not found in allowlist. Available types: {AvailableTypes}", 
            entityType.FullName, 
            string.Join(", ", _allowlistOptions.AllowedEntitiesByType.Keys.Select(t => t.Name)));
        
        // Null lets CompileExpands report a specific error naming the missing target type and the
        // navigation that led to it.
        return null;
    }

    /// <summary>
    /// Returns a CompileResult whose IsValid is set only after every requested clause compiled. On
    /// the first failure that step's errors are copied in, the partial query is dropped and
    /// ODataQuery is not set. Example: Select [Id, Name], Top 10 and Skip 20 give
    /// "$select=Id,Name&amp;$top=10&amp;$skip=20".
    /// </summary>
    public CompileResult Compile(ReadQueryDsl dsl)
    {
        var result = new CompileResult();
        var odataParts = new List<string>();

        // NotSupportedException for an unknown operator and ArgumentException from the in/notin
        // handling are thrown deep inside filter compilation. The catch below turns them into a
        // "Compilation error" entry, so callers get a result object instead of an exception.
        try
        {
            // Validate entity
            if (!_allowlistOptions.AllowedEntities.TryGetValue(dsl.PrimaryEntity, out var entityAllowlist))
            {
                // An unknown primary entity name stops compilation before any clause is built.
                result.Errors.Add($"Entity '{dsl.PrimaryEntity}' is not in the allowlist");
                return result;
            }

            // Log available fields for debugging
            _logger.LogInformation("Entity '{EntityName}' has {FieldCount} allowed fields: [{Fields}]", 
                dsl.PrimaryEntity, 
                entityAllowlist.AllowedFields.Count,
                string.Join(", ", entityAllowlist.AllowedFields.Take(20)));

            // Build $select
            if (dsl.Select != null && dsl.Select.Any())
            {
                // The allowlist's own AllowedFields list is passed on to the select, filter and
                // orderby steps. CompileCondition relies on this same list instance to find the
                // owning allowlist again for any/all conditions.
                var selectResult = CompileSelect(dsl.Select, entityAllowlist.AllowedFields, dsl.PrimaryEntity);
                if (!selectResult.IsValid)
                {
                    result.Errors.AddRange(selectResult.Errors);
                    return result;
                }
                odataParts.Add($"$select={selectResult.Value}");
            }

            // Build $filter
            if (dsl.Filter != null)
            {
                // Only process filter if it has conditions or groups
                var hasConditions = dsl.Filter.Conditions != null && dsl.Filter.Conditions.Any();
                var hasGroups = dsl.Filter.Groups != null && dsl.Filter.Groups.Any();
                
                // A filter object with neither conditions nor groups is skipped here, so no
                // $filter is emitted. CompileFilter itself would reject such a filter as empty.
                if (hasConditions || hasGroups)
                {
                    // The predicate count starts at 0; the MaxPredicates limit is enforced inside
                    // CompileFilter as conditions are counted.
                    var filterResult = CompileFilter(dsl.Filter, entityAllowlist.AllowedFields, dsl.PrimaryEntity, 0);
                    if (!filterResult.IsValid)
                    {
                        result.Errors.AddRange(filterResult.Errors);
                        return result;
                    }
                    odataParts.Add($"$filter={filterResult.Value}");
                }
            }

            // Build $orderby
            if (dsl.OrderBy != null && dsl.OrderBy.Any())
            {
                var orderByResult = CompileOrderBy(dsl.OrderBy, entityAllowlist.AllowedFields, dsl.PrimaryEntity);
                if (!orderByResult.IsValid)
                {
                    result.Errors.AddRange(orderByResult.Errors);
                    return result;
                }
                odataParts.Add($"$orderby={orderByResult.Value}");
            }

            // Build $top
            if (dsl.Top.HasValue)
            {
                // Top and Skip are written as given, without range checks.
                odataParts.Add($"$top={dsl.Top.Value}");
            }

            // Build $skip
            if (dsl.Skip.HasValue)
            {
                odataParts.Add($"$skip={dsl.Skip.Value}");
            }

            // Build $expand
            if (dsl.Expands != null && dsl.Expands.Any())
            {
                // Depth 0 marks navigations directly under the primary entity; CompileExpands
                // compares it against MaxExpandDepth.
                var expandResult = CompileExpands(dsl.Expands, entityAllowlist, dsl.PrimaryEntity, 0);
                if (!expandResult.IsValid)
                {
                    result.Errors.AddRange(expandResult.Errors);
                    return result;
                }
                odataParts.Add($"$expand={expandResult.Value}");
            }

            // Because parts are appended in a fixed order, the output always reads $select,
            // $filter, $orderby, $top, $skip, $expand, with absent clauses left out. A DSL that
            // requests nothing yields an empty query string that is still marked valid.
            result.ODataQuery = string.Join("&", odataParts);
            result.IsValid = true;

            _logger.LogInformation("Compiled DSL for entity {Entity}: {Query}", dsl.PrimaryEntity, result.ODataQuery);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error compiling DSL");
            result.Errors.Add($"Compilation error: {ex.Message}");
        }

        return result;
    }

    /// <summary>
    /// Each requested field must appear in allowedFields. List.Contains compares strings ordinally,
    /// so the match is case-sensitive. All rejected names are reported together: requesting [Id,
    /// Secret, Foo] with only Id allowed yields "Fields not allowed for X: Secret, Foo".
    /// </summary>
    private ValidationResult<string> CompileSelect(List<string> fields, List<string> allowedFields, string entityName)
    {
        var result = new ValidationResult<string>();

        // allowedFields parameter is passed from the caller (via registry or fallback)

        var notAllowed = fields.Where(f => !allowedFields.Contains(f)).ToList();
        if (notAllowed.Any())
        {
            result.Errors.Add($"Fields not allowed for {entityName}: {string.Join(", ", notAllowed)}");
            return result;
        }

        // Fields keep their requested order and are joined with commas and no spaces. Duplicates
        // are passed through as written.
        result.Value = string.Join(",", fields);
        result.IsValid = true;
        return result;
    }

    /// <summary>
    /// Builds the filter text from the top-level conditions followed by one parenthesised clause
    /// per group, all joined with the filter's own logic. Example: condition A eq 1 plus an
    /// or-group of B eq 2 and C eq 3, under and-logic, gives "A eq 1 and (B eq 2 or C eq 3)". Any
    /// failing condition returns its errors at once.
    /// </summary>
    private ValidationResult<string> CompileFilter(FilterDsl filter, List<string> allowedFields, string entityName, int predicateCount = 0)
    {
        var result = new ValidationResult<string>();
        
        // This check only rejects a caller-supplied starting count; every entry point passes 0, so
        // the real limit comes from the condition counts checked below.
        if (predicateCount > _allowlistOptions.MaxPredicates)
        {
            result.Errors.Add($"Filter exceeds maximum predicates limit of {_allowlistOptions.MaxPredicates}");
            return result;
        }

        var conditions = new List<string>();

        // Process top-level conditions
        if (filter.Conditions != null && filter.Conditions.Any())
        {
            foreach (var condition in filter.Conditions)
            {
                var conditionResult = CompileCondition(condition, allowedFields, entityName);
                if (!conditionResult.IsValid)
                {
                    result.Errors.AddRange(conditionResult.Errors);
                    return result;
                }
                conditions.Add(conditionResult.Value!);
                predicateCount++;
            }

            // Checked only after all top-level conditions have compiled: with MaxPredicates 5, six
            // top-level conditions all compile and then fail here.
            if (predicateCount > _allowlistOptions.MaxPredicates)
            {
                result.Errors.Add($"Filter exceeds maximum predicates limit of {_allowlistOptions.MaxPredicates}");
                return result;
            }
        }

        // Process nested groups
        if (filter.Groups != null && filter.Groups.Any())
        {
            foreach (var group in filter.Groups)
            {
                // The whole group is counted before any of it is compiled, so a group that would
                // cross MaxPredicates is rejected as a unit. Top-level conditions are counted too,
                // and were checked against the limit on their own above.
                if (predicateCount + (group.Conditions?.Count ?? 0) > _allowlistOptions.MaxPredicates)
                {
                    // Example: with MaxPredicates 5, three top-level conditions and a group of
                    // three give 3 + 3 = 6, so the group is refused before any of its conditions
                    // compile.
                    result.Errors.Add($"Filter exceeds maximum predicates limit of {_allowlistOptions.MaxPredicates}");
                    return result;
                }

                var groupConditions = new List<string>();
                if (group.Conditions != null && group.Conditions.Any())
                {
                    foreach (var condition in group.Conditions)
                    {
                        var conditionResult = CompileCondition(condition, allowedFields, entityName);
                        if (!conditionResult.IsValid)
                        {
                            result.Errors.AddRange(conditionResult.Errors);
                            return result;
                        }
                        groupConditions.Add(conditionResult.Value!);
                        predicateCount++;
                    }
                }
                
                // Reached when a group's Conditions is null or empty. An empty group is therefore
                // an error, not something silently dropped.
                if (!groupConditions.Any())
                {
                    result.Errors.Add($"Filter group must contain at least one condition");
                    return result;
                }

                // Any value other than "or", in any letter case, gives "and". The parentheses make
                // the group's logic bind before the outer join.
                var groupLogic = group.Logic.ToLowerInvariant() == "or" ? " or " : " and ";
                conditions.Add("(" + string.Join(groupLogic, groupConditions) + ")");
            }
        }

        // Only reachable when the filter had no conditions and no groups, because each group
        // either adds a clause or returns an error.
        if (!conditions.Any())
        {
            result.Errors.Add("Filter must contain at least one condition or nested filter");
            return result;
        }

        // The top-level join uses filter.Logic independently of each group's logic. An and-group
        // inside an or-filter keeps its meaning because of its parentheses.
        var filterLogic = filter.Logic.ToLowerInvariant() == "or" ? " or " : " and ";
        result.Value = string.Join(filterLogic, conditions);
        result.IsValid = true;
        return result;
    }

    /// <summary>
    /// Produces one OData predicate for a condition. The any/all branch validates the navigation
    /// and the lambda's fields, then returns early. Every other operator is checked against
    /// allowedFields and mapped through a switch. Operators are matched case-insensitively, and an
    /// unknown one throws NotSupportedException, which reaches the catch in Compile.
    /// </summary>
    private ValidationResult<string> CompileCondition(ConditionDsl condition, List<string> allowedFields, string entityName)
    {
        var result = new ValidationResult<string>();

        // Handle lambda expression operators (any, all)
        var operatorLower = condition.Operator.ToLowerInvariant();
        if (operatorLower == "any" || operatorLower == "all")
        {
            // The collection must be an allowed navigation of the entity that owns these fields
            var ownerAllowlist = _allowlistOptions.AllowedEntities.Values
                .Concat(_allowlistOptions.AllowedEntitiesByType.Values)
                .FirstOrDefault(a => ReferenceEquals(a.AllowedFields, allowedFields));
            // The owning allowlist is found by reference identity between allowedFields and each
            // allowlist's AllowedFields list, searching name-keyed entries before type-keyed ones.
            // A separate list with equal contents would not match, and the empty list returned for
            // an unregistered type matches nothing, so the lambda is refused as a disallowed
            // navigation.
            var lambdaNavigation = ownerAllowlist?.AllowedNavigations
                .FirstOrDefault(n => n.Path == condition.Property);

            if (lambdaNavigation == null)
            {
                result.Errors.Add($"Navigation path '{condition.Property}' not allowed for {entityName}");
                return result;
            }

            // A blank variable skips this check and is rejected later in CompileLambdaExpression.
            // Otherwise names such as "1x" or "a-b" fail here, because the variable is written
            // unquoted into the filter text.
            if (!string.IsNullOrWhiteSpace(condition.LambdaVariable) && !IsODataIdentifier(condition.LambdaVariable))
            {
                result.Errors.Add($"Lambda variable '{condition.LambdaVariable}' is not a valid identifier");
                return result;
            }

            // Properties inside the lambda are checked against the navigation target's allowed fields
            var lambdaTargetFields = GetAllowedFieldsForEntity(lambdaNavigation.TargetEntityType);
            // Only the property names of the inner conditions are checked, against the navigation
            // target's fields. A missing LambdaCondition gives an empty list and passes here, then
            // CompileLambdaExpression rejects it.
            var lambdaNotAllowed = (condition.LambdaCondition?.Conditions ?? new List<LambdaConditionDsl>())
                .Where(c => !lambdaTargetFields.Contains(c.Property))
                .Select(c => c.Property)
                .ToList();

            if (lambdaNotAllowed.Any())
            {
                result.Errors.Add($"Fields not allowed for {condition.Property}: {string.Join(", ", lambdaNotAllowed)}");
                return result;
            }

            var lambdaResult = CompileLambdaExpression(condition, entityName);
            if (!lambdaResult.IsValid)
            {
                result.Errors.AddRange(lambdaResult.Errors);
                return result;
            }
            // The lambda text is the whole predicate. The field check below is skipped because
            // Property names a navigation here, not a field.
            result.Value = lambdaResult.Value;
            result.IsValid = true;
            return result;
        }

        // Validate property is allowed
        if (!allowedFields.Contains(condition.Property))
        {
            result.Errors.Add($"Field '{condition.Property}' not allowed for {entityName}");
            return result;
        }

        // Example: Property Name, operator contains and the JSON string O'Brien give
        // "contains(Name,'O''Brien')". isnull ignores Value and gives "Name eq null". For notin,
        // an in over Status with [1, 2] becomes "not ((Status eq 1 or Status eq 2))".
        var odata = operatorLower switch
        {
            "eq" => $"{condition.Property} eq {FormatValue(condition.Value, condition.ValueType)}",
            "ne" => $"{condition.Property} ne {FormatValue(condition.Value, condition.ValueType)}",
            "gt" => $"{condition.Property} gt {FormatValue(condition.Value, condition.ValueType)}",
            "ge" => $"{condition.Property} ge {FormatValue(condition.Value, condition.ValueType)}",
            "lt" => $"{condition.Property} lt {FormatValue(condition.Value, condition.ValueType)}",
            "le" => $"{condition.Property} le {FormatValue(condition.Value, condition.ValueType)}",
            "contains" => $"contains({condition.Property},{FormatValue(condition.Value, condition.ValueType)})",
            "startswith" => $"startswith({condition.Property},{FormatValue(condition.Value, condition.ValueType)})",
            "endswith" => $"endswith({condition.Property},{FormatValue(condition.Value, condition.ValueType)})",
            "isnull" => $"{condition.Property} eq null",
            "isnotnull" => $"{condition.Property} ne null",
            "in" => CompileInOperator(condition.Property, condition.Value, condition.ValueType),
            "notin" => $"not ({CompileInOperator(condition.Property, condition.Value, condition.ValueType)})",
            _ => throw new NotSupportedException($"Operator '{condition.Operator}' is not supported")
        };

        result.Value = odata;
        result.IsValid = true;
        return result;
    }

    /// <summary>
    /// Compiles lambda expression operators (any, all) for OData navigation property filtering.
    /// Example: "Items/any(item: item/ProductId eq 101)"
    /// </summary>
    private ValidationResult<string> CompileLambdaExpression(ConditionDsl condition, string entityName)
    {
        // Builds Property/operator(variable: body). The operator is copied into the output exactly
        // as written in the DSL, so its letter case matches the input rather than the lower-cased
        // form used for matching.
        var result = new ValidationResult<string>();

        // Validate lambda variable is provided
        if (string.IsNullOrWhiteSpace(condition.LambdaVariable))
        {
            result.Errors.Add($"Lambda operator '{condition.Operator}' requires lambdaVariable");
            return result;
        }

        // Validate lambda condition exists
        if (condition.LambdaCondition == null)
        {
            result.Errors.Add($"Lambda operator '{condition.Operator}' requires lambdaCondition");
            return result;
        }

        // Compile the lambda condition
        // Lambda conditions reference the lambda variable directly (e.g., "ProductId" -> "item/ProductId")
        // We prefix properties with "{lambdaVariable}/" to scope them to the navigation property
        var lambdaConditions = new List<string>();
        // A LambdaCondition whose Conditions is null leaves the list empty and falls through to
        // the "at least one condition" error below.
        if (condition.LambdaCondition.Conditions != null)
        {
            foreach (var lambdaCond in condition.LambdaCondition.Conditions)
            {
                // Each inner condition is compiled on its own; the first failure returns its
                // errors.
                var lambdaResult = CompileLambdaCondition(lambdaCond, condition.LambdaVariable);
                if (!lambdaResult.IsValid)
                {
                    result.Errors.AddRange(lambdaResult.Errors);
                    return result;
                }
                lambdaConditions.Add(lambdaResult.Value!);
            }
        }
        
        if (!lambdaConditions.Any())
        {
            result.Errors.Add($"Lambda expression must contain at least one condition");
            return result;
        }

        // Null Logic, or anything other than "or", joins with "and". Example: variable item with
        // inner conditions ProductId eq 101 and Quantity gt 2 on Items gives "Items/any(item:
        // item/ProductId eq 101 and item/Quantity gt 2)".
        var lambdaLogic = condition.LambdaCondition.Logic?.ToLowerInvariant() == "or" ? " or " : " and ";
        var lambdaExpression = string.Join(lambdaLogic, lambdaConditions);

        // Format: Property/operator(lambdaVariable: condition)
        // Example: Items/any(item: item/ProductId eq 101)
        result.Value = $"{condition.Property}/{condition.Operator}({condition.LambdaVariable}: {lambdaExpression})";
        result.IsValid = true;

        _logger.LogDebug("Compiled lambda expression: {Lambda}", result.Value);
        return result;
    }

    /// <summary>
    /// Compiles a condition within a lambda expression, scoping properties to the lambda variable.
    /// Example: condition with Property "ProductId" in lambda "item" becomes "item/ProductId"
    /// </summary>
    private ValidationResult<string> CompileLambdaCondition(LambdaConditionDsl condition, string lambdaVariable)
    {
        // Supports the comparison and string-function operators of CompileCondition but not
        // in/notin. Those, or any other operator, throw NotSupportedException, which is caught in
        // Compile. Property names are not checked here because CompileCondition already checked
        // them against the navigation target's fields.
        var result = new ValidationResult<string>();

        // Scope the property to the lambda variable: "ProductId" becomes "item/ProductId"
        var scopedProperty = $"{lambdaVariable}/{condition.Property}";

        // Compile operator
        var odata = condition.Operator.ToLowerInvariant() switch
        {
            "eq" => $"{scopedProperty} eq {FormatValue(condition.Value, condition.ValueType)}",
            "ne" => $"{scopedProperty} ne {FormatValue(condition.Value, condition.ValueType)}",
            "gt" => $"{scopedProperty} gt {FormatValue(condition.Value, condition.ValueType)}",
            "ge" => $"{scopedProperty} ge {FormatValue(condition.Value, condition.ValueType)}",
            "lt" => $"{scopedProperty} lt {FormatValue(condition.Value, condition.ValueType)}",
            "le" => $"{scopedProperty} le {FormatValue(condition.Value, condition.ValueType)}",
            "contains" => $"contains({scopedProperty},{FormatValue(condition.Value, condition.ValueType)})",
            "startswith" => $"startswith({scopedProperty},{FormatValue(condition.Value, condition.ValueType)})",
            "endswith" => $"endswith({scopedProperty},{FormatValue(condition.Value, condition.ValueType)})",
            "isnull" => $"{scopedProperty} eq null",
            "isnotnull" => $"{scopedProperty} ne null",
            _ => throw new NotSupportedException($"Operator '{condition.Operator}' is not supported in lambda expressions")
        };

        result.Value = odata;
        result.IsValid = true;
        return result;
    }

    /// <summary>
    /// Accepts only a JsonElement holding an array; any other value throws ArgumentException, and
    /// so does an empty array. Each element is formatted through FormatValue with the same
    /// valueType, then expanded into or-joined equality tests: Status with [1, 2] gives "(Status eq
    /// 1 or Status eq 2)".
    /// </summary>
    private string CompileInOperator(string property, object value, string? valueType = null)
    {
        if (value is JsonElement jsonElement && jsonElement.ValueKind == JsonValueKind.Array)
        {
            var values = jsonElement.EnumerateArray()
                .Select(v => FormatValue(v, valueType))
                .ToList();
            
            if (!values.Any())
                throw new ArgumentException("'in' operator requires at least one value");

            // Expand to multiple 'eq' comparisons joined with 'or'
            return "(" + string.Join(" or ", values.Select(v => $"{property} eq {v}")) + ")";
        }

        throw new ArgumentException("'in' operator requires an array value");
    }

    /// <summary>
    /// Turns a DSL value into an OData literal. A JsonElement, the form System.Text.Json gives for
    /// object-typed values, is handled by its JSON kind. Other CLR values fall through to the type
    /// switch at the end, and null becomes the literal null.
    /// </summary>
    private string FormatValue(object? value, string? valueType = null)
    {
        if (value == null)
            return "null";

        if (value is JsonElement jsonElement)
        {
            // Handle date/datetime values - ensure timezone for SQL Server compatibility
            if (valueType?.ToLowerInvariant() == "date" && jsonElement.ValueKind == JsonValueKind.String)
            {
                // With valueType "date" in any case and a JSON string value, the text is written
                // as an unquoted OData date/time literal when possible.
                var dateStr = jsonElement.GetString() ?? "";
                
                // Check if it's a datetime without timezone (common from AI)
                // OData format for SQL Server needs: 2025-11-27T00:00:00Z or with timezone
                if (dateStr.Contains('T') && !dateStr.EndsWith("Z", StringComparison.OrdinalIgnoreCase) &&
                    !dateStr.Contains('+') && (dateStr.LastIndexOf('-') < dateStr.IndexOf('T')))
                {
                    // No timezone offset, add local timezone
                    if (DateTime.TryParse(dateStr, out var parsedDate))
                    {
                        // The test above matches text that has a T, no trailing Z, no '+' and no
                        // '-' after the T, meaning it carries no offset. For a yyyy-MM-ddTHH:mm:ss
                        // value, the local zone's offset for that moment is appended, such as
                        // +02:00. Text ending in -05:00 has a '-' after the T and is left alone.
                        // If DateTime.TryParse fails, the text stays unchanged.
                        var localOffset = TimeZoneInfo.Local.GetUtcOffset(parsedDate);
                        // The hh\:mm TimeSpan format does not print a sign, so a negative offset
                        // is negated and the minus sign is added by hand: -5 hours becomes
                        // "-05:00".
                        var offsetString = localOffset >= TimeSpan.Zero 
                            ? $"+{localOffset:hh\\:mm}" 
                            : $"-{localOffset.Negate():hh\\:mm}";
                        dateStr = $"{dateStr}{offsetString}";
                        _logger.LogDebug("Normalized datetime with local offset: {DateString}", dateStr);
                    }
                }
                
                // Only date/time characters may be written unquoted into the filter
                if (!dateStr.All(ch => char.IsDigit(ch) || "-:.+TZtz".Contains(ch)))
                    return $"'{EscapeODataString(dateStr)}'";

                // Reached only when every character is a digit or one of -:.+TZtz, so the bare
                // text cannot hold quotes or spaces. Something like "today" is quoted and escaped
                // as an ordinary string instead.
                return dateStr;
            }
            
            // For values other than dates, strings are quoted and escaped, and numbers keep their
            // raw JSON text, so 1.50 stays 1.50 rather than becoming 1.5. Arrays and objects throw
            // NotSupportedException, so an array given to eq fails compilation.
            return jsonElement.ValueKind switch
            {
                JsonValueKind.String => $"'{EscapeODataString(jsonElement.GetString() ?? "")}'",
                JsonValueKind.Number => jsonElement.ToString(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Null => "null",
                _ => throw new NotSupportedException($"Value type {jsonElement.ValueKind} not supported")
            };
        }

        // For CLR values, a bool becomes lower-case true/false, and a DateTime is written as its
        // own year-to-second components followed by Z with no conversion. Types not listed, such
        // as float or Guid, are written as quoted, escaped strings of their ToString text.
        return value switch
        {
            string s => $"'{EscapeODataString(s)}'",
            bool b => b.ToString().ToLowerInvariant(),
            int or long or double or decimal => value.ToString()!,
            DateTime dt => $"{dt:yyyy-MM-ddTHH:mm:ssZ}",
            _ => $"'{EscapeODataString(value.ToString() ?? "")}'"
        };
    }

    private string EscapeODataString(string value)
    {
        // Doubling single quotes is how OData escapes a string literal: O'Brien becomes O''Brien,
        // so the quote stays inside the surrounding literal.
        return value.Replace("'", "''");
    }

    /// <summary>
    /// True only for a non-empty name that starts with a letter or underscore and contains only
    /// letters, digits and underscores: "item" and "_x1" pass, "" and "1x" fail. char.IsLetter also
    /// accepts non-ASCII letters.
    /// </summary>
    private static bool IsODataIdentifier(string value)
    {
        return value.Length > 0
            && (char.IsLetter(value[0]) || value[0] == '_')
            && value.All(ch => char.IsLetterOrDigit(ch) || ch == '_');
    }

    /// <summary>
    /// Every property must be an allowed field, and the first rejected one stops the loop.
    /// Direction "desc" in any case adds " desc", while null or any other value leaves the default
    /// ascending order. Example: Name with asc and CreatedOn with desc give "Name,CreatedOn desc".
    /// </summary>
    private ValidationResult<string> CompileOrderBy(List<OrderByDsl> orderBys, List<string> allowedFields, string entityName)
    {
        var result = new ValidationResult<string>();

        var orderByParts = new List<string>();

        foreach (var orderBy in orderBys)
        {
            if (!allowedFields.Contains(orderBy.Property))
            {
                result.Errors.Add($"Field '{orderBy.Property}' not allowed for {entityName}");
                return result;
            }

            var direction = orderBy.Direction?.ToLowerInvariant() == "desc" ? " desc" : "";
            orderByParts.Add($"{orderBy.Property}{direction}");
        }

        result.Value = string.Join(",", orderByParts);
        result.IsValid = true;
        return result;
    }

    /// <summary>
    /// Builds comma-separated Path(options) clauses, with options separated by ';' in the order
    /// $select, $filter, $orderby, $top, $skip, $expand. Second-level expands are compiled inside
    /// this loop rather than by calling this method again, so only depth and depth + 1 are compared
    /// with the limit. Example: "Orders($select=Id;$top=200;$expand=Lines($select=Sku))".
    /// </summary>
    private ValidationResult<string> CompileExpands(List<ExpandDsl> expands, EntityAllowlist entityAllowlist, string entityName, int depth)
    {
        var result = new ValidationResult<string>();

        // Compile passes depth 0, so a MaxExpandDepth of 0 or less rejects every expand.
        if (depth >= _allowlistOptions.MaxExpandDepth)
        {
            result.Errors.Add($"Expand depth exceeds maximum of {_allowlistOptions.MaxExpandDepth}");
            return result;
        }

        var expandParts = new List<string>();

        foreach (var expand in expands)
        {
            // Find navigation allowlist
            var navAllowlist = entityAllowlist.AllowedNavigations
                .FirstOrDefault(n => n.Path == expand.Path);

            // Paths are matched exactly and case-sensitively against the parent's
            // AllowedNavigations.
            if (navAllowlist == null)
            {
                result.Errors.Add($"Navigation path '{expand.Path}' not allowed for {entityName}");
                return result;
            }

            // Get allowed fields for target entity dynamically
            var targetAllowedFields = GetAllowedFieldsForEntity(navAllowlist.TargetEntityType);

            // Build expand options
            var expandOptions = new List<string>();

            if (expand.Select != null && expand.Select.Any())
            {
                // Select, filter and orderby inside an expand are checked against the target
                // type's fields. The navigation path stands in as the entity name in error
                // messages.
                var selectResult = CompileSelect(expand.Select, targetAllowedFields, expand.Path);
                if (!selectResult.IsValid)
                {
                    result.Errors.AddRange(selectResult.Errors);
                    return result;
                }
                expandOptions.Add($"$select={selectResult.Value}");
            }

            if (expand.Filter != null)
            {
                // Only process filter if it has conditions or groups
                var hasConditions = expand.Filter.Conditions != null && expand.Filter.Conditions.Any();
                var hasGroups = expand.Filter.Groups != null && expand.Filter.Groups.Any();
                
                if (hasConditions || hasGroups)
                {
                    // Each expand filter starts its own predicate count at 0, so MaxPredicates
                    // limits each filter separately rather than the whole query.
                    var filterResult = CompileFilter(expand.Filter, targetAllowedFields, expand.Path, 0);
                    if (!filterResult.IsValid)
                    {
                        result.Errors.AddRange(filterResult.Errors);
                        return result;
                    }
                    expandOptions.Add($"$filter={filterResult.Value}");
                }
            }

            if (expand.OrderBy != null && expand.OrderBy.Any())
            {
                var orderByResult = CompileOrderBy(expand.OrderBy, targetAllowedFields, expand.Path);
                if (!orderByResult.IsValid)
                {
                    result.Errors.AddRange(orderByResult.Errors);
                    return result;
                }
                expandOptions.Add($"$orderby={orderByResult.Value}");
            }

            if (expand.Top.HasValue)
            {
                // Respect allowlist max top
                var safeTop = Math.Min(expand.Top.Value, MaxExpandTop); // Use default max
                expandOptions.Add($"$top={safeTop}");
            }

            if (expand.Skip.HasValue)
            {
                expandOptions.Add($"$skip={expand.Skip.Value}");
            }

            // Handle nested expands
            if (expand.NestedExpands != null && expand.NestedExpands.Any())
            {
                // Check depth before nesting
                if (depth + 1 >= _allowlistOptions.MaxExpandDepth)
                {
                    // With MaxExpandDepth 2 at depth 0, 0 + 1 < 2, so one nested level is allowed.
                    // With MaxExpandDepth 1, any nested expand fails here.
                    result.Errors.Add($"Nested expand depth exceeds maximum of {_allowlistOptions.MaxExpandDepth}");
                    return result;
                }

                var nestedExpandParts = new List<string>();
                
                // Get the allowlist for the target entity from the registry
                var targetAllowlist = GetAllowlistForEntity(navAllowlist.TargetEntityType);
                
                // Nested lookups need the target's navigations, so a target type missing from the
                // by-type registry cannot carry nested expands.
                if (targetAllowlist == null)
                {
                    result.Errors.Add($"Target entity type '{navAllowlist.TargetEntityType.Name}' " +
                                    $"for navigation '{expand.Path}' not found in allowlist");
                    return result;
                }
                
                foreach (var nestedExpand in expand.NestedExpands)
                {
                    // Build full nested path for error messages
                    var fullNestedPath = $"{expand.Path}/{nestedExpand.Path}";

                    // Find navigation allowlist for nested expand
                    // First check target entity's allowlist
                    // Then check parent's allowlist with full path
                    var nestedNavAllowlist = targetAllowlist.AllowedNavigations
                        .FirstOrDefault(n => n.Path == nestedExpand.Path);
                    
                    // Fallback: check parent's allowlist with full path
                    if (nestedNavAllowlist == null)
                    {
                        // Navigations are looked up first on the target entity by short path, then
                        // on the parent by the combined path such as "Orders/Lines", so
                        // registering either form permits the expand.
                        nestedNavAllowlist = entityAllowlist.AllowedNavigations
                            .FirstOrDefault(n => n.Path == fullNestedPath);
                    }

                    if (nestedNavAllowlist == null)
                    {
                        // The error names the target entity even though the parent's combined-path
                        // lookup also failed.
                        result.Errors.Add($"Navigation path '{nestedExpand.Path}' not allowed for {targetAllowlist.EntityName}");
                        return result;
                    }

                    // Get allowed fields for nested target entity from registry
                    var nestedTargetAllowedFields = GetAllowedFieldsForEntity(nestedNavAllowlist.TargetEntityType);

                    // Build nested expand options
                    var nestedExpandOptions = new List<string>();

                    // Compile select for nested expand
                    if (nestedExpand.Select != null && nestedExpand.Select.Any())
                    {
                        var selectResult = CompileSelect(nestedExpand.Select, nestedTargetAllowedFields, fullNestedPath);
                        if (!selectResult.IsValid)
                        {
                            result.Errors.AddRange(selectResult.Errors);
                            return result;
                        }
                        nestedExpandOptions.Add($"$select={selectResult.Value}");
                    }

                    // Compile filter for nested expand
                    if (nestedExpand.Filter != null)
                    {
                        var hasConditions = nestedExpand.Filter.Conditions != null && nestedExpand.Filter.Conditions.Any();
                        var hasGroups = nestedExpand.Filter.Groups != null && nestedExpand.Filter.Groups.Any();
                        
                        if (hasConditions || hasGroups)
                        {
                            var filterResult = CompileFilter(nestedExpand.Filter, nestedTargetAllowedFields, fullNestedPath, 0);
                            if (!filterResult.IsValid)
                            {
                                result.Errors.AddRange(filterResult.Errors);
                                return result;
                            }
                            nestedExpandOptions.Add($"$filter={filterResult.Value}");
                        }
                    }

                    // Compile orderBy for nested expand
                    if (nestedExpand.OrderBy != null && nestedExpand.OrderBy.Any())
                    {
                        var orderByResult = CompileOrderBy(nestedExpand.OrderBy, nestedTargetAllowedFields, fullNestedPath);
                        if (!orderByResult.IsValid)
                        {
                            result.Errors.AddRange(orderByResult.Errors);
                            return result;
                        }
                        nestedExpandOptions.Add($"$orderby={orderByResult.Value}");
                    }

                    // Compile top for nested expand
                    if (nestedExpand.Top.HasValue)
                    {
                        var safeTop = Math.Min(nestedExpand.Top.Value, MaxExpandTop);
                        nestedExpandOptions.Add($"$top={safeTop}");
                    }

                    // Compile skip for nested expand
                    if (nestedExpand.Skip.HasValue)
                    {
                        nestedExpandOptions.Add($"$skip={nestedExpand.Skip.Value}");
                    }

                    // Build the nested expand clause
                    var nestedExpandClause = nestedExpand.Path;
                    if (nestedExpandOptions.Any())
                    {
                        // Uses the same Path(options) form as the outer clause. A nested expand
                        // without options is written as just its path.
                        nestedExpandClause += $"({string.Join(";", nestedExpandOptions)})";
                    }
                    nestedExpandParts.Add(nestedExpandClause);
                }
                
                // All nested clauses become a single $expand option, joined with commas and added
                // last among this expand's options.
                expandOptions.Add($"$expand={string.Join(",", nestedExpandParts)}");
            }

            // Build expand clause
            var expandClause = expand.Path;
            if (expandOptions.Any())
            {
                expandClause += $"({string.Join(";", expandOptions)})";
            }

            expandParts.Add(expandClause);
        }

        // Clauses keep the order they were requested in; the caller prefixes the result with
        // "$expand=".
        result.Value = string.Join(",", expandParts);
        result.IsValid = true;
        return result;
    }
}
