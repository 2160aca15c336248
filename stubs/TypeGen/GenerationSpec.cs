// Stand-in for the part of TypeGen that the library uses: TypeGen is not served by the package
// registries here. A spec records the classes and enums to emit; Generator writes them out.
namespace TypeGen.Core.SpecGeneration;

/// <summary>
/// Lists the types to generate. Subclasses register them in OnBeforeGeneration.
/// </summary>
public class GenerationSpec
{
    internal List<Type> Interfaces { get; } = new();
    internal List<Type> Enums { get; } = new();

    public virtual void OnBeforeGeneration(OnBeforeGenerationArgs args)
    {
    }

    public void AddInterface<T>() => Interfaces.Add(typeof(T));

    public void AddEnum<T>() where T : Enum => Enums.Add(typeof(T));
}

public class OnBeforeGenerationArgs
{
}
