/*
 * Generates the TypeScript declarations for the library's models into a temporary folder and
 * checks the emitted text. It expects 63 exported interfaces and enums, each declared once, with
 * enums carrying numeric values, nullable properties written as "| null" unions and nested
 * dictionaries written as index signatures.
 */
using System.Text.RegularExpressions;
using TypeGen.Core.Generator;

namespace Talrenia.AI.ODataQuery.Tests;

public class TypeScriptTests
{
    [Fact]
    public void The_generator_writes_every_registered_model_once()
    {
        var folder = Directory.CreateTempSubdirectory("ts").FullName;

        // Generate returns the path of the written file, which is read in full.
        var ts = File.ReadAllText(new Generator().Generate(new TypeScriptGenerationSpec(), folder));

        var declared = Regex.Matches(ts, @"^export (?:interface|enum) (\w+)", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToList();
        Assert.Equal(63, declared.Count);
        Assert.Equal(declared.Count, declared.Distinct().Count());
        // Line endings are normalized so that the multi-line checks hold whatever line endings the
        // generator writes.
        Assert.Contains("export enum StreamEventType {\n    Status = 0,", ts.ReplaceLineEndings("\n"));
        Assert.Contains("export enum VariationType {", ts);
        Assert.Contains("    filter: FilterDsl | null;\n    orderBy: OrderByDsl[] | null;\n    top: number | null;", ts.ReplaceLineEndings("\n"));
        Assert.Contains("    conditions: ConditionDsl[];", ts);
        Assert.Contains("    value: any | null;", ts);
        Assert.Contains("    distinctValueCounts: { [key: string]: { [key: string]: number } };", ts);
        Assert.Contains("    type: StreamEventType;", ts);
        Assert.Contains("    isSuccessful: boolean;", ts);
        Assert.Contains("export interface ApiResponse {", ts);
        Directory.Delete(folder, true);
    }
}
