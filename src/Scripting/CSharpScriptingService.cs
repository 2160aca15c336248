using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Talrenia.AI.ODataQuery.Scripting;

/// <summary>
/// Configuration options for CSharpScriptingService
/// </summary>
public class ScriptingOptions
{
    /// <summary>
    /// Security options for script analysis
    /// </summary>
    public ScriptSecurityOptions? SecurityOptions { get; set; }

    /// <summary>
    /// Maximum allowed script code length (default: 100,000 characters)
    /// </summary>
    public int MaxCodeLength { get; set; } = 100000;

    /// <summary>
    /// Additional assemblies to reference in scripts
    /// </summary>
    public List<Assembly> AdditionalReferences { get; set; } = new();

    /// <summary>
    /// Additional namespace imports for scripts
    /// </summary>
    public List<string> AdditionalImports { get; set; } = new();
}

/// <summary>
/// Service for compiling and executing C# scripts with Roslyn
/// </summary>
public class CSharpScriptingService
{
    /// <summary>
    /// Each instance keeps its own script cache, since options differ between instances.
    /// </summary>
    private readonly ScriptSecurityAnalyzer _securityAnalyzer;
    private readonly ScriptOptions _scriptOptions;
    private readonly int _maxCodeLength;

    // Caching compiled scripts by globals type and hash
    private readonly ConcurrentDictionary<(Type, string), Script<object>> _compiledScriptCache = new();

    /// <summary>
    /// Creates a CSharpScriptingService with default options
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public CSharpScriptingService() : this(null)
    {
    }

    /// <summary>
    /// Creates a CSharpScriptingService with optional configuration
    /// </summary>
    public CSharpScriptingService(ScriptingOptions? options)
    {
        // A null options argument falls back to defaults: 100,000-character limit, no extra
        // references or imports.
        options ??= new ScriptingOptions();
        _maxCodeLength = options.MaxCodeLength;
        _securityAnalyzer = new ScriptSecurityAnalyzer(options.SecurityOptions);

        // Configure script options with required references
        var scriptOptions = ScriptOptions.Default
            .WithReferences(
                typeof(object).Assembly,           // System.Runtime
                typeof(System.Linq.Enumerable).Assembly, // System.Linq
                typeof(System.Collections.Generic.List<>).Assembly, // System.Collections
                typeof(System.Threading.Tasks.Task<>).Assembly, // System.Threading.Tasks
                typeof(System.Text.Json.JsonSerializer).Assembly, // System.Text.Json
                typeof(ScriptGlobals).Assembly  // This assembly (ScriptGlobals)
            )
            .WithImports(
                "System",
                "System.Linq",
                "System.Collections.Generic",
                "System.Threading.Tasks",
                "Talrenia.AI.ODataQuery.Scripting"
            );

        // Add additional references
        foreach (var reference in options.AdditionalReferences)
        {
            // ScriptOptions is immutable; each Add call returns a new instance that has to be
            // reassigned.
            scriptOptions = scriptOptions.AddReferences(reference);
        }

        // Add additional imports
        foreach (var import in options.AdditionalImports)
        {
            scriptOptions = scriptOptions.AddImports(import);
        }

        _scriptOptions = scriptOptions;
    }

    /// <summary>
    /// Compiles a C# script, or returns it from the cache if it was compiled before
    /// </summary>
    /// <typeparam name="TGlobals">Global variables type for the script</typeparam>
    /// <param name="scriptCode">C# script code to compile</param>
    /// <param name="scriptHash">SHA256 hash of the script code (for caching)</param>
    /// <returns>Tuple of compiled script and any diagnostics warnings</returns>
    public Task<(Script<object> CompiledScript, List<string> Warnings)> GetOrCompileScriptAsync<TGlobals>(
        string scriptCode,
        string scriptHash)
        where TGlobals : class
    {
        var warnings = new List<string>();

        // Check code size limit
        if (scriptCode.Length > _maxCodeLength)
        {
            throw new InvalidOperationException(
                $"Script exceeds maximum allowed length of {_maxCodeLength} characters");
        }

        // Check cache first
        if (_compiledScriptCache.TryGetValue((typeof(TGlobals), scriptHash), out var cachedScript))
        {
            // A cache hit returns no warnings, even if the first compilation reported some.
            return Task.FromResult((cachedScript, warnings));
        }

        // Compile the script
        var script = CSharpScript.Create(scriptCode, _scriptOptions, typeof(TGlobals));

        // The script's own compilation carries its imports, references and globals, so the
        // analysis binds every name the script uses. Analyze for security violations before
        // checking its diagnostics.
        var (isSecure, securityViolations) = _securityAnalyzer.AnalyzeScript((CSharpCompilation)script.GetCompilation());
        if (!isSecure)
        {
            // SecurityException is what makes the executor stop retrying, so the exception type
            // must not change.
            throw new SecurityException(
                $"Script is insecure and cannot be compiled: {string.Join(", ", securityViolations)}");
        }

        // Get diagnostics
        var diagnostics = script.GetCompilation().GetDiagnostics();
        var errors = diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).ToList();

        if (errors.Any())
        {
            // Only the first five error messages are kept, which keeps the text sent back to the
            // model short.
            var errorMessages = errors.Select(e => e.GetMessage()).Take(5);
            throw new InvalidOperationException(
                $"Script compilation failed: {string.Join("; ", errorMessages)}");
        }

        // Capture warnings
        var scriptWarnings = diagnostics
            .Where(d => d.Severity == DiagnosticSeverity.Warning)
            .Select(d => d.GetMessage())
            .ToList();
        warnings.AddRange(scriptWarnings);

        // Cache the compiled script
        _compiledScriptCache.TryAdd((typeof(TGlobals), scriptHash), script);

        return Task.FromResult((script, warnings));
    }

    /// <summary>
    /// Executes a compiled script with provided globals
    /// </summary>
    /// <typeparam name="TGlobals">Global variables type for the script</typeparam>
    /// <param name="compiledScript">Previously compiled script</param>
    /// <param name="globals">Global variables for script execution</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Script execution result (ScriptState)</returns>
    public async Task<ScriptState<object>> ExecuteAsync<TGlobals>(
        Script<object> compiledScript,
        TGlobals globals,
        CancellationToken cancellationToken = default)
        where TGlobals : class
    {
        // The script runs off the caller's thread, so cancellation ends the wait even when the
        // script never checks the token
        return await Task.Run(() => compiledScript.RunAsync(globals, cancellationToken), cancellationToken)
            .WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Compiles and executes a C# script in one call (for simple one-off execution)
    /// </summary>
    /// <typeparam name="TGlobals">Global variables type for the script</typeparam>
    /// <param name="scriptCode">C# script code to compile and execute</param>
    /// <param name="globals">Global variables for script execution</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Script execution result (ScriptState)</returns>
    public async Task<ScriptState<object>> CompileAndExecuteAsync<TGlobals>(
        string scriptCode,
        TGlobals globals,
        CancellationToken cancellationToken = default)
        where TGlobals : class
    {
        // Base64 of a 32-byte SHA-256 gives a 44-character key.
        var scriptHash = ComputeHash(scriptCode);
        var (compiledScript, _) = await GetOrCompileScriptAsync<TGlobals>(scriptCode, scriptHash);
        return await ExecuteAsync(compiledScript, globals, cancellationToken);
    }

    /// <summary>
    /// Computes SHA256 hash of script code for caching
    /// </summary>
    public static string ComputeHash(string scriptCode)
    {
        var bytes = Encoding.UTF8.GetBytes(scriptCode);
        var hash = SHA256.HashData(bytes);
        return Convert.ToBase64String(hash);
    }

    /// <summary>
    /// Gets current cache statistics
    /// </summary>
    public int CacheSize => _compiledScriptCache.Count;

    /// <summary>
    /// Clears the compiled script cache
    /// </summary>
    public void ClearCache()
    {
        _compiledScriptCache.Clear();
    }
}
