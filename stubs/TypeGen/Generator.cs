// Stand-in for TypeGen's generator (TypeGen is not served here): writes one TypeScript file with
// an interface for each recorded class and an enum for each recorded enum.
using System.Collections;
using System.Reflection;
using System.Text;
using System.Text.Json;
using TypeGen.Core.SpecGeneration;

namespace TypeGen.Core.Generator;

public class Generator
{
    /// <summary>
    /// Runs the spec and writes the file into outputFolder; returns the file's path.
    /// </summary>
    public string Generate(GenerationSpec spec, string outputFolder, string fileName = "models.ts")
    {
        spec.OnBeforeGeneration(new OnBeforeGenerationArgs());
        var known = spec.Interfaces.Concat(spec.Enums).ToHashSet();
        var nullability = new NullabilityInfoContext();
        var ts = new StringBuilder();

        foreach (var type in spec.Enums.Distinct())
        {
            ts.AppendLine($"export enum {type.Name} {{");
            foreach (var name in Enum.GetNames(type))
            {
                ts.AppendLine($"    {name} = {Convert.ToInt64(Enum.Parse(type, name))},");
            }
            ts.AppendLine("}").AppendLine();
        }

        foreach (var type in spec.Interfaces.Distinct())
        {
            ts.AppendLine($"export interface {TypeName(type)} {{");
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var info = nullability.Create(property);
                var nullable = info.ReadState == NullabilityState.Nullable;
                var tsType = MapType(Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType, known);
                ts.AppendLine($"    {JsonNamingPolicy.CamelCase.ConvertName(property.Name)}: {tsType}{(nullable ? " | null" : "")};");
            }
            ts.AppendLine("}").AppendLine();
        }

        Directory.CreateDirectory(outputFolder);
        var path = Path.Combine(outputFolder, fileName);
        // Every enum and interface goes into the one file named by fileName, models.ts unless
        // another name is given. TypeGen's own generator writes a separate file for each type by
        // default.
        File.WriteAllText(path, ts.ToString());
        return path;
    }

    private static string MapType(Type type, HashSet<Type> known)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (known.Contains(type)) return TypeName(type);
        if (type == typeof(string) || type == typeof(char) || type == typeof(Guid) ||
            type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan))
            return "string";
        if (type == typeof(bool)) return "boolean";
        if (type.IsPrimitive || type == typeof(decimal)) return "number";

        var dictionary = type.GetInterfaces().Append(type)
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>));
        if (dictionary != null)
            return $"{{ [key: string]: {MapType(dictionary.GetGenericArguments()[1], known)} }}";

        if (type.IsArray) return $"{Element(MapType(type.GetElementType()!, known))}[]";
        var enumerable = type.GetInterfaces().Append(type)
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
        if (enumerable != null) return $"{Element(MapType(enumerable.GetGenericArguments()[0], known))}[]";
        if (typeof(IEnumerable).IsAssignableFrom(type)) return "any[]";

        return "any";
    }

    private static string Element(string tsType) => tsType.Contains(' ') ? $"({tsType})" : tsType;

    private static string TypeName(Type type) => type.IsGenericType ? type.Name[..type.Name.IndexOf('`')] : type.Name;
}
