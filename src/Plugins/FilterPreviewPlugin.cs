using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.SemanticKernel;
using Talrenia.AI.ODataQuery.Scripting;

namespace Talrenia.AI.ODataQuery.Plugins;

/// <summary>
/// Globals class for script execution. Exposes the typed data list.
/// </summary>
public class FilterPreviewGlobals
{
    /// <summary>The typed data list to filter (as object to allow dynamic access in scripts).</summary>
    public List<object> data { get; set; } = new();
}

/// <summary>
/// Semantic Kernel plugin for filter testing and validation.
/// Enables the LLM to test filter expressions before using them.
/// </summary>
public class FilterPreviewPlugin
{
    private readonly List<object> _results;
    private readonly Type _entityType;
    private readonly JsonSerializerOptions _jsonOptions;
    /// <summary>
    /// This limit applies to each preview, so CompareFilters can wait up to about five times this.
    /// </summary>
    private static readonly TimeSpan FilterTimeout = TimeSpan.FromSeconds(5);

    public FilterPreviewPlugin(List<object> results, Type entityType)
    {
        _results = results ?? throw new ArgumentNullException(nameof(results));
        _entityType = entityType ?? throw new ArgumentNullException(nameof(entityType));
        _jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
    }

    /// <summary>
    /// Tool: Preview how many records match a filter expression.
    /// Allows the LLM to test filters before applying them.
    /// </summary>
    [KernelFunction]
    [Description("Preview how many records match a filter expression. " +
        "Use C# lambda syntax like 'x.Status == \"Active\"' or 'x.Price > 100'. " +
        "Returns match count and sample matches.")]
    public async Task<string> PreviewFilter(
        [Description("C# lambda expression (e.g., 'x.Status == \"Active\"', 'x.Price > 100', 'x.Name.Contains(\"Smith\")')")]
        string expression)
    {
        if (string.IsNullOrWhiteSpace(expression))
        {
            return JsonSerializer.Serialize(
                new { Error = "No expression specified" },
                _jsonOptions);
        }

        try
        {
            // The script accesses record properties via dynamic dispatch
            var scriptCode = $@"
                Func<dynamic, bool> predicate = x => {expression};
                var matches = data.Where(x => predicate(x)).ToList();
                new {{
                    MatchCount = matches.Count,
                    TotalRecords = data.Count,
                    MatchPercentage = data.Count == 0 ? 0d : Math.Round((double)matches.Count / data.Count * 100, 1),
                    SampleMatches = matches.Take(3).ToList()
                }}";

            // Create script options with necessary imports and references
            var scriptOptions = ScriptOptions.Default
                .AddReferences(typeof(object).Assembly) // System
                .AddReferences(typeof(Enumerable).Assembly) // System.Linq
                .AddReferences(typeof(Microsoft.CSharp.RuntimeBinder.Binder).Assembly) // dynamic
                .AddImports("System", "System.Linq", "System.Collections.Generic");

            // Provide the globals object with typed list for dynamic dispatch
            var globals = new FilterPreviewGlobals { data = _results };

            // The script is checked for forbidden APIs before it runs; records are read by dynamic
            // member access, so dynamic operations are let through.
            var script = CSharpScript.Create<object>(scriptCode, scriptOptions, typeof(FilterPreviewGlobals));
            // The analyzer inspects the whole compilation, wrapper included, so the wrapper may
            // only use APIs it permits. The globals namespace is allowed so that reading data
            // passes.
            var (isSecure, violations) = new ScriptSecurityAnalyzer(new ScriptSecurityOptions
            {
                AdditionalAllowedNamespaces = { typeof(FilterPreviewGlobals).Namespace! },
                AllowDynamicOperations = true
            }).AnalyzeScript((CSharpCompilation)script.GetCompilation());
            if (!isSecure)
            {
                // A rejected script is reported through the general catch, with the violations in
                // the message.
                throw new SecurityException($"Script is insecure and cannot be run: {string.Join(", ", violations)}");
            }

            // Use timeout to prevent DoS; the script runs off this thread, so the wait ends at the
            // timeout even when the script never checks the token
            using var cts = new CancellationTokenSource(FilterTimeout);
            // A timeout ends as an OperationCanceledException (TaskCanceledException derives from
            // it) and is caught below.
            var result = (await Task.Run(() => script.RunAsync(globals, cancellationToken: cts.Token), cts.Token).WaitAsync(cts.Token)).ReturnValue;

            // Use dynamic to extract properties from the anonymous result
            var matchCount = ((dynamic)result).MatchCount;
            var totalRecords = ((dynamic)result).TotalRecords;
            var matchPercentage = ((dynamic)result).MatchPercentage;
            var sampleMatches = ((dynamic)result).SampleMatches;

            return JsonSerializer.Serialize(new
            {
                Expression = expression,
                MatchCount = matchCount,
                TotalRecords = totalRecords,
                MatchPercentage = matchPercentage,
                SampleMatches = ((IEnumerable<object>)sampleMatches).ToList(),
                Success = true
            }, _jsonOptions);
        }
        catch (CompilationErrorException ex)
        {
            return JsonSerializer.Serialize(new
            {
                Expression = expression,
                Error = "Compilation error",
                Details = ex.Diagnostics.Select(d => d.GetMessage()).Take(3).ToList(),
                Success = false,
                Suggestion = "Check syntax. Use x.FieldName for properties. String comparisons need quotes."
            }, _jsonOptions);
        }
        catch (OperationCanceledException)
        {
            return JsonSerializer.Serialize(new
            {
                Expression = expression,
                Error = "Filter execution timed out",
                Success = false
            }, _jsonOptions);
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new
            {
                Expression = expression,
                Error = ex.Message,
                Success = false
            }, _jsonOptions);
        }
    }

    /// <summary>
    /// Tool: Compare multiple filter expressions to see which matches more.
    /// Helps the LLM choose between alternative filters.
    /// </summary>
    [KernelFunction]
    [Description("Compare multiple filter expressions side by side. " +
        "Pass expressions separated by '|' character.")]
    public async Task<string> CompareFilters(
        [Description("Filter expressions separated by | (e.g., 'x.Status == \"Active\"|x.Status == \"Pending\"')")]
        string expressions)
    {
        if (string.IsNullOrWhiteSpace(expressions))
        {
            return JsonSerializer.Serialize(
                new { Error = "No expressions specified" },
                _jsonOptions);
        }

        // Empty segments are dropped, so "a||b" yields two filters. Only the first five are run,
        // one after another.
        var filterExpressions = expressions.Split('|', StringSplitOptions.RemoveEmptyEntries)
            .Select(e => e.Trim())
            .ToList();

        var results = new List<object>();

        foreach (var expr in filterExpressions.Take(5)) // Max 5 comparisons
        {
            var previewResult = await PreviewFilter(expr);
            // Names are read in camelCase because PreviewFilter serializes with _jsonOptions. A
            // failed preview has no matchCount, so it counts as 0 with success false.
            var parsed = JsonSerializer.Deserialize<JsonElement>(previewResult);

            results.Add(new
            {
                Expression = expr,
                MatchCount = parsed.TryGetProperty("matchCount", out var mc) ? mc.GetInt32() : 0,
                Success = parsed.TryGetProperty("success", out var s) && s.GetBoolean()
            });
        }

        return JsonSerializer.Serialize(new
        {
            Comparisons = results,
            TotalRecords = _results.Count
        }, _jsonOptions);
    }
}
