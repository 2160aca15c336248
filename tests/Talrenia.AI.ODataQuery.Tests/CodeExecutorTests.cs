/*
 * Tests CSharpCodeExecutor and CSharpScriptingService. The executor asks the chat model for C#,
 * takes the code from a fenced block, runs it over the request's Data, and on failure sends the
 * error back for another attempt up to MaxRetries. The scripting service checks code with a
 * security analyzer, compiles it, caches compiled scripts by hash and runs them against
 * ScriptGlobals. Scripting() permits the namespace of the test's Customer type, while the strict
 * instances below only reference and import it, so the analyzer's refusal of that namespace shows.
 */
using System.Security;
using AzureOpenAI;
using Example;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.SemanticKernel;
using Talrenia.AI.ODataQuery.Scripting;

namespace Talrenia.AI.ODataQuery.Tests;

public sealed class CodeExecutorTests : IDisposable
{
    /// <summary>
    /// TransactionData holds the request's Data, cast back to its concrete list. ThirtyDaysAgo.Year
    /// / 2 keeps Ada (5000) and drops Bo (800), which the single-result assertion relies on.
    /// </summary>
    private const string Filter = """
        var customers = (List<Customer>)TransactionData;
        AnalysisResult = customers.Where(c => c.CreditLimit > ThirtyDaysAgo.Year / 2)
            .Select(c => new AnalysisResultItem { EntityId = c.Id, DisplayName = c.Name, Value = (decimal)c.CreditLimit })
            .ToList();
        """;

    private readonly ChatCompletionsStandIn _model = new();

    public void Dispose() => _model.Dispose();

    /// <summary>
    /// Records of the caller's own entity type: its assembly, namespace and permission go in.
    /// </summary>
    private static CSharpScriptingService Scripting(int maxCodeLength = 100000) => new(new ScriptingOptions
    {
        MaxCodeLength = maxCodeLength,
        AdditionalReferences = { typeof(Customer).Assembly },
        AdditionalImports = { "Example" },
        SecurityOptions = new ScriptSecurityOptions { AdditionalAllowedNamespaces = { "Example" } }
    });

    /// <summary>
    /// MaxRetries counts attempts: with 2, the model is asked at most twice. DataTypeCast is the
    /// type text written into the prompt for TransactionData.
    /// </summary>
    private Task<CodeExecutionResult> Execute(int maxRetries = 2, int maxCodeLength = 100000) =>
        new CSharpCodeExecutor(Scripting(maxCodeLength), NullLogger<CSharpCodeExecutor>.Instance).ExecuteAsync(new CodeExecutionRequest
        {
            UserQuery = "customers with a credit limit over 1000",
            Kernel = Kernel.CreateBuilder().AddAzureOpenAIChatCompletion("test", _model.Endpoint, "test-key").Build(),
            Data = new List<Customer> { new() { Id = 1, Name = "Ada", CreditLimit = 5000 }, new() { Id = 2, Name = "Bo", CreditLimit = 800 } },
            EntityTypeName = "Customer",
            DataTypeCast = "List<Customer>",
            SchemaDescription = "Id (int), Name (string), CreditLimit (double)",
            MaxRetries = maxRetries
        });

    /// <summary>
    /// The code sits between prose lines, so extraction must take only the fenced part;
    /// GeneratedCode is later compared with the bare code.
    /// </summary>
    private static string Fenced(string code) => $"Here is the code:\n```csharp\n{code}\n```\nDone.";

    [Fact]
    public async Task ExecuteAsync_runs_the_models_code_over_the_records()
    {
        _model.Reply(Fenced(Filter));

        var result = await Execute();

        Assert.True(result.IsSuccessful, result.ErrorMessage);
        Assert.Equal((1, Filter), (result.ResultCount, result.GeneratedCode));
        Assert.Equal("Ada", ((List<AnalysisResultItem>)result.Results!).Single().DisplayName);
        // The first prompt shows TransactionData with the DataTypeCast text from the request.
        Assert.Contains("TransactionData** - List<Customer>", _model.Requests[0]);
    }

    [Fact]
    public async Task Code_that_writes_no_result_is_asked_again_then_fails()
    {
        // Neither snippet assigns AnalysisResult, so both attempts fail the same way. The second
        // reply uses a fence with no language tag and is still extracted.
        _model.Reply(Fenced("var n = RecordCount;")).Reply("```\nvar m = GetDataAs<Customer>()!.Count;\n```");

        var result = await Execute();

        Assert.False(result.IsSuccessful);
        Assert.Equal("Script executed but did not write to AnalysisResult", result.ErrorMessage);
        // The retry prompt adds a reminder to assign AnalysisResult.
        Assert.Contains("You MUST assign your results to the AnalysisResult variable.", _model.Requests[1]);
    }

    [Fact]
    public async Task A_compilation_error_is_fed_back_for_a_second_attempt()
    {
        _model.Reply(Fenced("AnalysisResult = Nothing.Here;")).Reply(Fenced(Filter));

        var result = await Execute();

        Assert.True(result.IsSuccessful, result.ErrorMessage);
        // The compiler's message for the first attempt is quoted in the second request, and the
        // corrected code then succeeds.
        Assert.Contains("Script compilation failed: The name 'Nothing' does not exist", _model.Requests[1]);
    }

    [Fact]
    public async Task Retries_end_with_the_last_error()
    {
        _model.Reply(Fenced(Filter)).Reply(Fenced(Filter));

        // A 50-character limit is shorter than Filter, so both attempts fail the length check. The
        // last error is wrapped with the attempt count.
        var result = await Execute(maxCodeLength: 50);

        Assert.False(result.IsSuccessful);
        Assert.Equal("Code execution failed after 2 attempts: Script exceeds maximum allowed length of 50 characters", result.ErrorMessage);
    }

    [Fact]
    public async Task Insecure_code_is_refused_without_a_retry()
    {
        // A security refusal ends execution at once: only one request is sent, even though a valid
        // second reply is queued.
        _model.Reply(Fenced("AnalysisResult = System.IO.File.ReadAllText(\"/etc/passwd\");")).Reply(Fenced(Filter));

        var result = await Execute();

        Assert.False(result.IsSuccessful);
        Assert.StartsWith("Script is insecure and cannot be compiled: Forbidden type: File at line 1", result.ErrorMessage);
        Assert.Single(_model.Requests);
    }

    [Fact]
    public async Task The_same_code_compiles_once()
    {
        var scripting = Scripting();
        var code = "AnalysisResult = RecordCount + 41;";

        // The same code under the same hash returns the same compiled script object; running it
        // with RecordCount 1 gives 1 + 41 = 42.
        var first = await scripting.GetOrCompileScriptAsync<ScriptGlobals>(code, CSharpScriptingService.ComputeHash(code));
        var second = await scripting.GetOrCompileScriptAsync<ScriptGlobals>(code, CSharpScriptingService.ComputeHash(code));
        var globals = new ScriptGlobals { RecordCount = 1 };
        await scripting.ExecuteAsync(second.CompiledScript, globals);

        Assert.Same(first.CompiledScript, second.CompiledScript);
        Assert.Equal(42, globals.AnalysisResult);
    }

    [Fact]
    public async Task A_script_cached_by_a_lax_instance_is_still_refused_by_a_strict_one()
    {
        var code = "var c = new Customer();";
        // The lax instance permits the Example namespace and compiles this code first.
        await Scripting().CompileAndExecuteAsync(code, new ScriptGlobals());

        var strict = new CSharpScriptingService(new ScriptingOptions { AdditionalReferences = { typeof(Customer).Assembly }, AdditionalImports = { "Example" } });

        // The permission check belongs to the instance running the code, so the strict instance,
        // whose security options lack Example, refuses it anyway.
        await Assert.ThrowsAsync<SecurityException>(() => strict.CompileAndExecuteAsync(code, new ScriptGlobals()));
    }

    [Theory]
    [InlineData("System.Environment.Exit(1);", "Forbidden type: Environment at line 1")]
    [InlineData("var t = Activator.CreateInstance(typeof(string));", "Forbidden method: Activator.CreateInstance at line 1")]
    [InlineData("var r = new System.Text.RegularExpressions.Regex(\"a\");", "Unauthorized namespace: System.Text.RegularExpressions (attempted use of 'Regex') at line 1")]
    [InlineData("dynamic d = 1;\nvar s = d.ToString();", "Dynamic operation not allowed at line 2")]
    [InlineData("var c = new Customer();", "Unauthorized namespace: Example (attempted use of 'Customer') at line 1")]
    public async Task The_security_analyzer_refuses_forbidden_code(string code, string violation)
    {
        // The Customer case needs the assembly reference and import to compile, but without the
        // allowed namespace, so the refusal comes only from the namespace rule.
        var scripting = code.Contains("Customer") ? new CSharpScriptingService(new ScriptingOptions { AdditionalReferences = { typeof(Customer).Assembly }, AdditionalImports = { "Example" } }) : Scripting();

        var error = await Assert.ThrowsAsync<SecurityException>(() => scripting.CompileAndExecuteAsync(code, new ScriptGlobals()));

        Assert.Contains(violation, error.Message);
    }
}
