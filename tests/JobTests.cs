/*
 * Runs each command of the program as a separate process through Support, then checks exit codes,
 * console output and the written template. Settings come from the program's own configuration,
 * which is expected to hold six Map entries and an ApiServerUrl on the local port. Environment
 * variables override or add single entries for one run. Each test that writes builds its own
 * template, so the tests don't share files.
 */
using static SDRtoCPT.Tests.Support;

namespace SDRtoCPT.Tests;

/// <summary>
/// Each command run through the built program, as a user runs it.
/// </summary>
public class JobTests
{
    [Fact]
    public void About_PrintsVersionsFromSettings()
    {
        (int exitCode, string output) = Run("about");

        Assert.Equal(0, exitCode);
        Assert.Contains("Application version:", output);
        // These versions are read from the program's settings, so a change there must be matched
        // here.
        Assert.Contains("CPT version:1.0", output);
        Assert.Contains("API version:v1", output);
        Assert.Contains("CDISC Usdm version:1.0", output);
    }

    [Fact]
    public void Config_PrintsSettingsAndMapTable()
    {
        (int exitCode, string output) = Run("config");

        Assert.Equal(0, exitCode);
        Assert.Contains("ApiServerUrl:http://localhost:5080", output);
        // The six configured entries occupy indexes 0 to 5, which is why the override test below
        // adds its entries at indexes 6 and 7.
        Assert.Contains("Map:Count: 6", output);
        Assert.Contains("Distinct", output);
    }

    [Fact]
    public void Study_ReadFile_PrintsMappedValues()
    {
        (int exitCode, string output) = Run("study", "--read-file", Sample, "--study-id", StudyId);

        Assert.Equal(0, exitCode);
        Assert.Contains("Open-label Drug X 20 mg", output);
        Assert.Contains("Screening, Treatment, Follow-up, Run-in", output);
        // \s+ allows for any padding the table puts between the variable name and its value.
        Assert.Matches(@"NumberOfArms\s+3", output);
    }

    [Fact]
    public void Study_ReadFile_OtherStudyId_WarnsAndFails()
    {
        (int exitCode, string output) = Run("study", "--read-file", Sample, "--study-id", Guid.NewGuid().ToString());

        // The exit code is -1, read back through sbyte as in ApiTests.
        Assert.Equal(-1, (sbyte)exitCode);
        Assert.Contains("Study id not found.", output);
    }

    [Fact]
    public void Study_CptFile_WritesValuesAndLinkedChildren()
    {
        string document = BuildDocument();

        (int exitCode, string output) = Run("study", "--read-file", Sample, "--study-id", StudyId, "--cpt-file", document);

        Assert.Equal(0, exitCode);
        // The output lists the child controls written through the ArmEpoch link, key-marked titles
        // included.
        Assert.Contains("ArmEpoch[3:1]K", output);
        Assert.StartsWith("A Phase 2 Study", ReadControl(document, "StudyTitle"));
        Assert.Equal("Phase 2", ReadControl(document, "StudyPhase"));
        Assert.Equal("Placebo", ReadControl(document, "ArmName[2]"));
        Assert.Equal("Open-label Drug X 20 mg", ReadControl(document, "ArmName[3]K"));
        Assert.Equal("Follow-up", ReadControl(document, "ArmEpoch[1:3]"));
        Assert.Equal("Treatment", ReadControl(document, "ArmEpoch[2:2]"));
        // ArmEpoch controls are filled only through the link to ArmName that the template's
        // variables part declares.
        Assert.Equal("Run-in", ReadControl(document, "ArmEpoch[3:1]K"));
        Assert.Equal("3", ReadControl(document, "NumberOfArms"));
        // No configured entry fills ArmNameTotal, so it keeps the "?" that BuildDocument writes.
        Assert.Equal("?", ReadControl(document, "ArmNameTotal"));
    }

    [Fact]
    public void Study_CptFile_MapEntriesWithOnlyOnePart_AreSkippedOrWrittenFromTheirOwnValues()
    {
        string document = BuildDocument();
        // The double underscore is the .NET configuration key separator, so these add entry 6 with
        // only a JSONPath and entry 7 with only a variable and one preset value.
        Dictionary<string, string> environment = new()
        {
            ["Settings__Map__6__SdrEntry__JsonPath"] = "$.studyDetails.studyPhase",
            ["Settings__Map__7__VariableEntry__Name"] = "ArmNameTotal",
            ["Settings__Map__7__VariableEntry__Values__0"] = "Three arms",
        };

        (int exitCode, _) = RunWith(environment, "study", "--read-file", Sample, "--study-id", StudyId, "--cpt-file", document);

        Assert.Equal(0, exitCode);
        // The entry with no study side is still written, from its own Values.
        Assert.Equal("Three arms", ReadControl(document, "ArmNameTotal"));
        // The linked values are still written, so neither one-sided entry stops the job.
        Assert.Equal("Run-in", ReadControl(document, "ArmEpoch[3:1]K"));
    }

    /// <summary>
    /// SAMPLE stands in the data because attribute arguments must be constants and Sample is only
    /// static readonly; the test swaps in the real path.
    /// </summary>
    [Theory]
    [InlineData("Exactly one option", "--api", "--read-file", "SAMPLE", "--study-id", StudyId)]
    [InlineData("API requires authentication options", "--api", "--token", "t", "--certificate", "c.pfx", "--study-id", StudyId)]
    [InlineData("Invalid path: missing.json", "--read-file", "missing.json", "--study-id", StudyId)]
    [InlineData("Invalid study id.", "--read-file", "SAMPLE")]
    public void Study_InvalidOptions_AreRejected(string message, params string[] options)
    {
        (int exitCode, string output) = Run(options.Select(option => option == "SAMPLE" ? Sample : option).Prepend("study").ToArray());

        // Only a non-zero exit is required here, not a particular code.
        Assert.NotEqual(0, exitCode);
        Assert.Contains(message, output);
    }
}
