/*
 * Exposes Semantic Kernel functions that end a query session by choosing what to hand back:
 * code-execution results, the original query results, a subset picked by index or count, or a text
 * summary. The plugin stores no results; it reads them through two delegates given to the
 * constructor, so each call sees whatever those delegates return at that moment. Each finalization
 * that goes through raises OnFinalized with the chosen records and a FinalizationSource, which is
 * how the host receives the outcome. It then returns a JSON string to the model with counts and a
 * short preview. FinalizeWithOriginalResults instead returns a blocking warning, without raising
 * the event, when code results exist and forceOriginal is false.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.SemanticKernel;

namespace Talrenia.AI.ODataQuery.Plugins;

/// <summary>
/// Plugin that provides explicit finalization control for the orchestrator.
/// Forces the orchestrator to explicitly decide what results to return.
///
/// Finalization Methods:
/// - FinalizeWithCodeResults: Use results from ExecuteCode/ExecuteFilter
/// - FinalizeWithOriginalResults: Use results from last ExecuteODataQuery
/// - FinalizeWithIndices: Select specific records by index
/// - FinalizeWithTop: Return top N records
/// - FinalizeWithSummary: Return just a summary
/// </summary>
public class FinalizeResultsPlugin
{
    /// <summary>
    /// Supplies the records of the last executed query; it is invoked on every call, and a null
    /// return is treated as an empty list by GetCurrentQueryResults.
    /// </summary>
    private readonly Func<List<object>> _getQueryResults;
    /// <summary>
    /// Supplies code-execution results; a null or empty list counts as having no code results,
    /// which changes what FinalizeWithCodeResults returns and whether FinalizeWithOriginalResults
    /// blocks.
    /// </summary>
    private readonly Func<List<object>> _getLastExecutionResults;
    /// <summary>
    /// Indented camelCase output shared by every JSON reply here, so the model reads names such as
    /// resultCount and originalQueryCount consistently.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;

    /// <summary>
    /// Event raised when results are finalized.
    /// </summary>
    public event EventHandler<FinalizationEventArgs>? OnFinalized;

    /// <summary>
    /// Both delegates are required and a null one throws ArgumentNullException, so the methods
    /// below can invoke them without null checks; neither is invoked during construction.
    /// </summary>
    public FinalizeResultsPlugin(
        Func<List<object>> getQueryResults,
        Func<List<object>> getLastExecutionResults)
    {
        _getQueryResults = getQueryResults ?? throw new ArgumentNullException(nameof(getQueryResults));
        _getLastExecutionResults = getLastExecutionResults ?? throw new ArgumentNullException(nameof(getLastExecutionResults));
        _jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
    }

    /// <summary>
    /// Check if code execution has produced results.
    /// </summary>
    private bool HasCodeExecutionResults()
    {
        // Null and empty both give false; FinalizeWithOriginalResults uses this to decide whether
        // to block.
        var execResults = _getLastExecutionResults();
        return execResults != null && execResults.Count > 0;
    }

    /// <summary>
    /// Get query results (never returns null).
    /// </summary>
    private List<object> GetCurrentQueryResults()
    {
        // Gives a new empty list when the delegate returns null, so callers can use Count and Take
        // without checks.
        return _getQueryResults() ?? new List<object>();
    }

    [KernelFunction]
    [Description("Finalize and return the results from the last code execution. Call this after you've executed analysis code and are satisfied with the results.")]
    public string FinalizeWithCodeResults(
        [Description("Brief explanation of what the analysis accomplished")]
        string explanation = "Analysis complete")
    {
        var execResults = _getLastExecutionResults();
        // Read even when code results exist, so the reply can report the query count as the
        // baseline; for example, 12 code results from 80 query records give a filteredPercentage
        // of 15.0.
        var queryResults = GetCurrentQueryResults();

        // With no code results this returns the query results marked Original, and raises
        // OnFinalized with them like the path below.
        if (execResults == null || !execResults.Any())
        {
            // Fall back to query results if no code execution
            RaiseFinalized(queryResults, FinalizationSource.Original, "No code execution results available. Returning query results.");
            return CreateFinalizationResponse(queryResults, queryResults, "No code execution results available. Returning query results.", FinalizationSource.Original);
        }

        RaiseFinalized(execResults, FinalizationSource.CodeExecution, explanation);
        // The percentage is not capped, so code that produces more records than it received
        // reports over 100, for example 150 from 100 gives 150.0.
        return CreateFinalizationResponse(execResults, queryResults, explanation, FinalizationSource.CodeExecution);
    }

    /// <summary>
    /// The Description is what the model reads when choosing a tool, and the guard below enforces
    /// the same rule in code.
    /// </summary>
    [KernelFunction]
    [Description("Finalize and return all query results from the LAST executed query. Use ONLY when the OData query already returned exactly what was needed WITHOUT any C# processing. If you used ExecuteCode or ExecuteFilter, you MUST use FinalizeWithCodeResults instead.")]
    public string FinalizeWithOriginalResults(
        [Description("Brief explanation of why no additional filtering was needed")]
        string explanation = "No additional filtering required",
        [Description("Set to true to force returning original results even if code execution results exist. Use only when you intentionally want to discard code results.")]
        bool forceOriginal = false)
    {
        // Check if code execution produced results that would be discarded
        if (!forceOriginal && HasCodeExecutionResults())
        {
            // Re-reads the delegate instead of reusing the value checked in
            // HasCodeExecutionResults; the count is only reported back to the model.
            var discardedCount = _getLastExecutionResults()?.Count ?? 0;
            var queryResults = GetCurrentQueryResults();
            // The block is an ordinary JSON reply, not an exception, and OnFinalized is not
            // raised, so nothing is finalized and the model can call again with
            // FinalizeWithCodeResults or forceOriginal=true.
            return JsonSerializer.Serialize(new
            {
                blocked = true,
                warning = $"BLOCKED: You have {discardedCount} results from code execution (ExecuteCode/ExecuteFilter). " +
                          $"Calling FinalizeWithOriginalResults would discard these and return the original {queryResults.Count} query results instead. " +
                          $"You MUST call FinalizeWithCodeResults to return your processed results. " +
                          $"If you intentionally want to discard code results, call FinalizeWithOriginalResults with forceOriginal=true.",
                requiredAction = "Call FinalizeWithCodeResults(explanation) instead",
                codeExecutionCount = discardedCount,
                queryResultCount = queryResults.Count
            }, _jsonOptions);
        }

        // Reached when forceOriginal is true or no code results exist; results and baseline are
        // the same list, so filteredPercentage is 100 when records exist and 0 when there are
        // none.
        var allQueryResults = GetCurrentQueryResults();
        RaiseFinalized(allQueryResults, FinalizationSource.Original, explanation);
        return CreateFinalizationResponse(allQueryResults, allQueryResults, explanation, FinalizationSource.Original);
    }

    /// <summary>
    /// Indices refer to positions in the current query results, never in code-execution results.
    /// </summary>
    [KernelFunction]
    [Description("Finalize with specific records by index from the last query. Use when you've identified specific records to return.")]
    public string FinalizeWithIndices(
        [Description("Comma-separated indices of records to return (e.g., '0,2,5,7')")]
        string indices,
        [Description("Brief explanation")]
        string explanation = "Selected specific records")
    {
        var queryResults = GetCurrentQueryResults();
        // Non-numeric tokens map to -1 and, like out-of-range indices, are dropped without error;
        // duplicates stay and input order is kept. For example, '2, x,9,2' against 5 records
        // yields record 2 twice.
        var selectedResults = indices.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(i => int.TryParse(i.Trim(), out var idx) ? idx : -1)
            .Where(i => i >= 0 && i < queryResults.Count)
            .Select(i => queryResults[i])
            .ToList();

        // An empty selection still finalizes and raises the event with an empty list.
        RaiseFinalized(selectedResults, FinalizationSource.IndexSelection, explanation);
        return CreateFinalizationResponse(selectedResults, queryResults, explanation, FinalizationSource.IndexSelection);
    }

    [KernelFunction]
    [Description("Finalize with the top N records from the last query. Use when you only need a limited number of results.")]
    public string FinalizeWithTop(
        [Description("Number of records to return")]
        int count,
        [Description("Brief explanation")]
        string explanation = "Returning top records")
    {
        var queryResults = GetCurrentQueryResults();
        // Take returns nothing for a count of zero or less and every record when the count exceeds
        // the total, so count 10 over 4 records returns 4 with filteredPercentage 100.
        var topResults = queryResults.Take(count).ToList();

        RaiseFinalized(topResults, FinalizationSource.TopN, explanation);
        return CreateFinalizationResponse(topResults, queryResults, explanation, FinalizationSource.TopN);
    }

    [KernelFunction]
    [Description("Create a summary response with aggregated information instead of raw records. Use for counting, summarizing, or when detailed records aren't needed.")]
    public string FinalizeWithSummary(
        [Description("Summary text to return to the user")]
        string summary,
        [Description("Optional count value")]
        int? count = null,
        [Description("Optional computed value")]
        string? computedValue = null)
    {
        var queryResults = GetCurrentQueryResults();

        // Wrapping the summary as one SummaryResult keeps the event payload a List<object>;
        // TotalRecordsAnalyzed counts query results, not code results.
        var summaryResult = new SummaryResult
        {
            Summary = summary,
            Count = count,
            ComputedValue = computedValue,
            TotalRecordsAnalyzed = queryResults.Count
        };

        RaiseFinalized(new List<object> { summaryResult }, FinalizationSource.Summary, summary);
        // Builds its own reply rather than calling CreateFinalizationResponse, since there is no
        // record list to count or preview.
        return JsonSerializer.Serialize(new
        {
            success = true,
            finalizationType = FinalizationSource.Summary.ToString(),
            summary = summaryResult.Summary,
            count = summaryResult.Count,
            computedValue = summaryResult.ComputedValue,
            totalRecordsAnalyzed = summaryResult.TotalRecordsAnalyzed
        }, _jsonOptions);
    }

    /// <summary>
    /// Rounds the share of returned records to one decimal and gives 0 when the baseline is empty,
    /// which avoids dividing by zero; 3 of 7 gives 42.9. Only the first three records go into the
    /// preview, while the full list travels through OnFinalized.
    /// </summary>
    private string CreateFinalizationResponse(List<object> results, List<object> queryResults, string explanation, FinalizationSource source)
    {
        return JsonSerializer.Serialize(new
        {
            success = true,
            finalizationType = source.ToString(),
            explanation = explanation,
            resultCount = results.Count,
            originalQueryCount = queryResults.Count,
            filteredPercentage = queryResults.Count > 0
                ? Math.Round((double)results.Count / queryResults.Count * 100, 1)
                : 0,
            preview = results.Take(3).ToList()
        }, _jsonOptions);
    }

    /// <summary>
    /// Does nothing without subscribers; handlers run synchronously before the reply is serialized
    /// and receive the same list instance the caller passed.
    /// </summary>
    private void RaiseFinalized(List<object> results, FinalizationSource source, string explanation)
    {
        OnFinalized?.Invoke(this, new FinalizationEventArgs
        {
            Results = results,
            Source = source,
            Explanation = explanation
        });
    }
}

/// <summary>
/// Event args for finalization events.
/// </summary>
public class FinalizationEventArgs : EventArgs
{
    /// <summary>
    /// The selected records; after FinalizeWithSummary it holds a single SummaryResult.
    /// </summary>
    public List<object> Results { get; set; } = new();
    /// <summary>
    /// Tells handlers which path chose the records, for example Original when
    /// FinalizeWithCodeResults had no code results to return.
    /// </summary>
    public FinalizationSource Source { get; set; }
    public string Explanation { get; set; } = string.Empty;
}

/// <summary>
/// Summary result for aggregation queries.
/// </summary>
public class SummaryResult
{
    public string Summary { get; set; } = string.Empty;
    /// <summary>
    /// Count and ComputedValue stay null when the model leaves them out.
    /// </summary>
    public int? Count { get; set; }
    public string? ComputedValue { get; set; }
    /// <summary>
    /// Number of query records available when the summary was made, not a value the model supplies.
    /// </summary>
    public int TotalRecordsAnalyzed { get; set; }
}
