/*
 * Logs each kernel function call around its execution: name and arguments before, then elapsed
 * time and result length, or the error before rethrowing.
 */
using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;

namespace Talrenia.AI.ODataQuery.Services;

/// <summary>
/// Filter that logs tool/function calls made by OpenAI during query transformation.
/// </summary>
internal class FunctionCallLoggingFilter : IFunctionInvocationFilter
{
	private readonly ILogger _logger;

	public FunctionCallLoggingFilter(ILogger logger)
	{
		_logger = logger;
	}

	public async Task OnFunctionInvocationAsync(FunctionInvocationContext context, Func<FunctionInvocationContext, Task> next)
	{
		// A null plugin name yields a leading hyphen in the logged name.
		var functionName = $"{context.Function.PluginName}-{context.Function.Name}";

		// Log the function call with arguments
		var argsJson = context.Arguments?.Count > 0 
			? System.Text.Json.JsonSerializer.Serialize(context.Arguments.ToDictionary(a => a.Key, a => a.Value?.ToString()))
			: "{}";
		_logger.LogInformation(">>> TOOL CALL START: {FunctionName}({Args})", functionName, argsJson);

		var sw = System.Diagnostics.Stopwatch.StartNew();

		try
		{
			// Runs the function and any later filters; without this call the invocation never
			// happens.
			await next(context);
			sw.Stop();

			// Log the result (truncated for large results)
			var resultStr = context.Result?.ToString();
			// Only the debug preview is truncated; the info line reports the full length, so a
			// 1200-character result logs length 1200 and a 503-character preview.
			if (resultStr?.Length > 500)
			{
				resultStr = resultStr.Substring(0, 500) + "...";
			}
			_logger.LogInformation("<<< TOOL CALL END: {FunctionName} completed in {DurationMs}ms, result length: {ResultLength} chars",
				functionName, sw.ElapsedMilliseconds, context.Result?.ToString()?.Length ?? 0);
			_logger.LogDebug("    Result preview: {Result}", resultStr);
		}
		catch (Exception ex)
		{
			sw.Stop();
			_logger.LogError(ex, "<<< TOOL CALL FAILED: {FunctionName} failed in {DurationMs}ms", functionName, sw.ElapsedMilliseconds);
			// Rethrows so the caller still sees the failure.
			throw;
		}
	}
}
