using System.Linq.Expressions;
using System.Reflection;

namespace Talrenia.AI.ODataQuery.Utilities;

/// <summary>
/// Utility class for working with LINQ expressions, particularly for extracting
/// property names from lambda expressions used in OData operations.
/// </summary>
public static class ExpressionUtility
{
  /// <summary>
  /// Extracts the property name from a LINQ expression.
  /// Supports nested properties (e.g., x => x.Parent.Name -> "Parent.Name").
  /// </summary>
  /// <typeparam name="TEntity">The entity type</typeparam>
  /// <param name="expression">Expression in the form x => x.PropertyName</param>
  /// <returns>The property name or dotted path for nested properties</returns>
  /// <exception cref="ArgumentException">If the expression does not refer to a property</exception>
  public static string GetPropertyName<TEntity>(Expression<Func<TEntity, object>> expression)
  {
    // Fail fast on null so the caller sees ArgumentNullException rather than a null dereference on
    // Body.
    if (expression == null)
      throw new ArgumentNullException(nameof(expression));

    // Handle direct property access: x => x.Name
    if (expression.Body is MemberExpression memberExpression)
    {
      // A reference-type property needs no boxing, so the body is the member access itself.
      return GetPropertyNameFromMember(memberExpression);
    }

    // Handle conversion: x => Convert(x.Name, Object)
    // This happens when the property is a value type (int, etc.)
    if (expression.Body is UnaryExpression unaryExpression)
    {
      // Only a single conversion wrapping a member access is unwrapped; a method call or a
      // computed value inside the conversion falls through to the ArgumentException below.
      if (unaryExpression.Operand is MemberExpression innerMember)
      {
        return GetPropertyNameFromMember(innerMember);
      }
    }

    throw new ArgumentException(
        $"Expression '{expression}' does not refer to a property. " +
        "Expected format: x => x.PropertyName",
        nameof(expression));
  }

  /// <summary>
  /// Recursively extracts the full property path from a member expression.
  /// </summary>
  private static string GetPropertyNameFromMember(MemberExpression memberExpression)
  {
    // Verify it's a property (not a field)
    if (memberExpression.Member is not PropertyInfo)
    {
      // Fields are rejected even though they are member expressions, because only property paths
      // are accepted for this helper's output.
      throw new ArgumentException(
          $"Expression '{memberExpression}' does not refer to a property.",
          nameof(memberExpression));
    }

    // Build the property path by walking up the expression tree
    var nameParts = new List<string>();
    MemberExpression? current = memberExpression;

    // Walks from the outermost member toward the parameter. For x => x.Parent.Name the loop sees
    // Name, then Parent, and stops at x, which is not a MemberExpression.
    while (current != null)
    {
      // Inner field segments are silently skipped here; only the outermost member is checked to be
      // a property.
      if (current.Member is PropertyInfo propInfo)
      {
        // Inserting at index 0 reverses the walk order so the path reads root first: Name then
        // Parent gives ["Parent", "Name"].
        nameParts.Insert(0, propInfo.Name);
      }

      // Move to parent expression: x.Parent.Name -> x.Parent -> x
      current = current.Expression as MemberExpression;
    }

    // Join with dot: ["Parent", "Name"] -> "Parent.Name"
    return string.Join(".", nameParts);
  }

  /// <summary>
  /// Extracts property name and converts to dotted path format for nested access.
  /// This is an alias for GetPropertyName with better semantic clarity for nested scenarios.
  /// </summary>
  public static string GetDottedPath<TEntity>(Expression<Func<TEntity, object>> expression)
  {
    // Same result as GetPropertyName, including its exceptions.
    return GetPropertyName(expression);
  }
}
