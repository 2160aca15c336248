using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.CSharp;

namespace Talrenia.AI.ODataQuery.Scripting;

/// <summary>
/// Additional security options for script validation
/// </summary>
public class ScriptSecurityOptions
{
    /// <summary>
    /// Additional namespaces that are allowed (beyond the defaults)
    /// </summary>
    public HashSet<string> AdditionalAllowedNamespaces { get; set; } = new();
    /// <summary>
    /// Additional types that should be forbidden (beyond the defaults)
    /// </summary>
    public HashSet<string> AdditionalForbiddenTypes { get; set; } = new();
    /// <summary>
    /// Additional methods that should be forbidden (beyond the defaults)
    /// </summary>
    public HashSet<string> AdditionalForbiddenMethods { get; set; } = new();
    /// <summary>
    /// Lets dynamic operations through, for scripts that read records by dynamic member access;
    /// they bind at run time and are not checked
    /// </summary>
    public bool AllowDynamicOperations { get; set; }
}
/// <summary>
/// Analyzes compiled scripts for security violations
/// </summary>
public class ScriptSecurityAnalyzer
{
    /// <summary>
    /// Default namespaces that are always allowed
    /// </summary>
    private static readonly HashSet<string> DefaultAllowedNamespaces = new()
    {
        "System",
        "System.Linq",
        "System.Collections.Generic",
        "System.Text",
        "System.Text.Json",
        "System.Threading.Tasks",
        "Talrenia.AI.ODataQuery.Scripting",
        "Talrenia.AI.ODataQuery.Models"
    };
    /// <summary>
    /// Default types that are always forbidden
    /// </summary>
    private static readonly HashSet<string> DefaultForbiddenTypes = new()
    {
        // System operations
        "System.Environment",
        "System.Diagnostics.Process",
        "System.Reflection.Assembly",
        "System.Reflection.MethodInfo",
        "System.Reflection.MethodBase",
        
        // File system operations
        "System.IO.File",
        "System.IO.Directory",
        "System.IO.FileStream",
        "System.IO.StreamReader",
        "System.IO.StreamWriter",
        
        // Network operations
        "System.Net.Http.HttpClient",
        "System.Net.WebClient",
        "System.Net.Sockets.Socket",
        
        // Database operations
        "System.Data.SqlClient.SqlConnection",
        "Microsoft.Data.SqlClient.SqlConnection",
        
        // Dangerous types
        "System.AppDomain",
        "System.Runtime.CompilerServices.RuntimeHelpers",
        "Microsoft.EntityFrameworkCore.DbContext"
    };
    /// <summary>
    /// Default methods that are always forbidden
    /// </summary>
    private static readonly HashSet<string> DefaultForbiddenMethods = new()
    {
        // Environment
        "Environment.Exit",
        "Environment.FailFast",
        
        // Process
        "Process.Start",
        "Process.Kill",
        
        // Reflection
        "Assembly.Load",
        "Assembly.LoadFrom",
        "Activator.CreateInstance",
        "MethodInfo.Invoke",
        "MethodBase.Invoke",
        "Type.InvokeMember",
        "Delegate.CreateDelegate",
        "Delegate.DynamicInvoke"
    };
    /// <summary>
    /// These are copies per instance, so custom options never change the static defaults shared by
    /// every analyzer.
    /// </summary>
    private readonly HashSet<string> _allowedNamespaces;
    private readonly HashSet<string> _forbiddenTypes;
    private readonly HashSet<string> _forbiddenMethods;
    private readonly bool _allowDynamicOperations;
    /// <summary>
    /// Create a script security analyzer with default rules
    /// </summary>
    public ScriptSecurityAnalyzer() : this(null)
    {
    }
    /// <summary>
    /// Create a script security analyzer with custom options
    /// </summary>
    /// <param name="options">Custom security options</param>
    public ScriptSecurityAnalyzer(ScriptSecurityOptions? options)
    {
        _allowedNamespaces = new HashSet<string>(DefaultAllowedNamespaces);
        _forbiddenTypes = new HashSet<string>(DefaultForbiddenTypes);
        _forbiddenMethods = new HashSet<string>(DefaultForbiddenMethods);
        // Dynamic operations are rejected unless the options turn them on explicitly.
        _allowDynamicOperations = options?.AllowDynamicOperations ?? false;
        
        // Add custom options if provided
        if (options != null)
        {
            // Options can only widen the allowed namespaces and add to the forbidden lists. None
            // of the defaults can be removed.
            foreach (var ns in options.AdditionalAllowedNamespaces)
                _allowedNamespaces.Add(ns);
            
            foreach (var type in options.AdditionalForbiddenTypes)
                _forbiddenTypes.Add(type);
            
            foreach (var method in options.AdditionalForbiddenMethods)
                _forbiddenMethods.Add(method);
        }
    }
    /// <summary>
    /// Analyze compilation for security violations
    /// </summary>
    /// <param name="compilation">Compilation to analyze</param>
    /// <returns>Tuple of (isSafe, violations list)</returns>
    public (bool IsSafe, List<string> Violations) AnalyzeScript(CSharpCompilation compilation)
    {
        var violations = new List<string>();
        
        // Analyze the generated syntax tree
        var lastTree = compilation.SyntaxTrees.Last(); // Generated code is appended last
        // Only this last tree is walked. Other trees in the compilation are not inspected, and a
        // compilation with no trees makes Last() throw.
        var model = compilation.GetSemanticModel(lastTree);
        
        foreach (var node in lastTree.GetRoot().DescendantNodes())
        {
            // Skip using directives
            if (node is UsingDirectiveSyntax)
                continue;
            
            // Get the symbol for this node
            var symbol = model.GetSymbolInfo(node).Symbol;
            
            // Dynamic operations are bound at runtime and cannot be checked here
            if (symbol == null && !_allowDynamicOperations && IsDynamicOperation(model, node))
            {
                // Roslyn line positions are zero-based, so one is added to give an editor line
                // number.
                var line = node.GetLocation().GetLineSpan().StartLinePosition.Line + 1;
                violations.Add($"Dynamic operation not allowed at line {line}");
                continue;
            }
            
            // Nodes that bind to no symbol, and symbols marked compiler-generated, get no further
            // checks.
            if (symbol == null || IsCompilerGenerated(symbol))
                continue;
            
            // Skip namespace nodes - we only care about actual property/method usage
            if (symbol is INamespaceSymbol)
                continue;
            
            // Check method invocations
            if (symbol is IMethodSymbol method)
            {
                // Use OriginalDefinition to handle generic method instantiations like Return<string>
                var methodDisplay = method.OriginalDefinition.ToDisplayString();
                // This flag carries the break out of the inner loop so the outer loop can skip the
                // type and namespace checks.
                var isForbiddenMethod = false;
                foreach (var forbidden in _forbiddenMethods)
                {
                    // This is a substring test against the full display string. For example,
                    // "System.Diagnostics.Process.Start(string)" contains "Process.Start".
                    if (methodDisplay.Contains(forbidden))
                    {
                        var line = node.GetLocation().GetLineSpan().StartLinePosition.Line + 1;
                        var methodName = method.Name;
                        var typeName = method.ContainingType?.Name ?? "Unknown";
                        violations.Add($"Forbidden method: {typeName}.{methodName} at line {line}");
                        isForbiddenMethod = true;
                        break;
                    }
                }
                if (isForbiddenMethod)
                    continue;
            }
            
            // Check type references (actual type usage, not declarations)
            ITypeSymbol? typeSymbol = symbol as ITypeSymbol ?? symbol.ContainingType;
            // A member is checked through its containing type, so any member of a forbidden type
            // is flagged, for example System.Environment.GetEnvironmentVariable.
            if (typeSymbol != null)
            {
                var fullTypeName = typeSymbol.ToDisplayString();
                // This is an exact match on the fully qualified display name. A generic type
                // includes its type arguments in that name.
                if (_forbiddenTypes.Contains(fullTypeName))
                {
                    var line = node.GetLocation().GetLineSpan().StartLinePosition.Line + 1;
                    var typeName = typeSymbol.Name;
                    violations.Add($"Forbidden type: {typeName} at line {line}");
                    continue;
                }
            }
            
            // Check namespace usage - only for actual type/method/property usage, not namespace declarations
            var ns = GetContainingNamespace(symbol);
            
            // This is an exact match, not a prefix match. "System" on the list does not admit
            // "System.IO". Symbols with no namespace, and those in the global namespace, pass.
            if (!string.IsNullOrEmpty(ns) && ns != "<global namespace>" && !_allowedNamespaces.Contains(ns))
            {
                var line = node.GetLocation().GetLineSpan().StartLinePosition.Line + 1;
                
                // Try to get a more meaningful name for the violation
                var violatingName = symbol.Name;
                // Types are reported by their own name, and members as Type.Member, so the message
                // points at what the script actually used.
                if (symbol is ITypeSymbol typeInfo)
                {
                    violatingName = typeInfo.Name;
                }
                else if (symbol.ContainingType != null)
                {
                    violatingName = $"{symbol.ContainingType.Name}.{symbol.Name}";
                }
                
                violations.Add($"Unauthorized namespace: {ns} (attempted use of '{violatingName}') at line {line}. Only whitelisted namespaces are allowed.");
            }
        }
        
        // IsSafe depends only on whether any violation was recorded. Distinct only removes the
        // repeated messages.
        return (violations.Count == 0, violations.Distinct().ToList());
    }
    /// <summary>
    /// A type gives its own namespace, a symbol with an enclosing type gives that type's namespace,
    /// and anything else gives an empty string, which the caller treats as allowed.
    /// </summary>
    private static string GetContainingNamespace(ISymbol? symbol)
    {
        if (symbol is ITypeSymbol typeSymbol)
        {
            return typeSymbol.ContainingNamespace?.ToDisplayString() ?? string.Empty;
        }
        
        if (symbol?.ContainingType != null)
        {
            var containingType = symbol.ContainingType;
            return containingType.ContainingNamespace?.ToDisplayString() ?? string.Empty;
        }
        
        if (symbol is INamespaceSymbol nsSymbol)
        {
            return nsSymbol?.ToDisplayString() ?? string.Empty;
        }
        
        return string.Empty;
    }
    /// <summary>
    /// This is consulted only when a node bound to no symbol. Dynamic calls bind that way, and
    /// ConvertedType also catches values implicitly converted to dynamic.
    /// </summary>
    private static bool IsDynamicOperation(SemanticModel model, SyntaxNode node)
    {
        var typeInfo = model.GetTypeInfo(node);
        return typeInfo.Type?.TypeKind == TypeKind.Dynamic
            || typeInfo.ConvertedType?.TypeKind == TypeKind.Dynamic;
    }
    /// <summary>
    /// This matches on the attribute's simple name, so an attribute with that name from any
    /// namespace counts.
    /// </summary>
    private static bool IsCompilerGenerated(ISymbol symbol)
    {
        return symbol.GetAttributes()
            .Any(a => a.AttributeClass?.Name == "CompilerGeneratedAttribute");
    }
}
