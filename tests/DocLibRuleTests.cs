/*
 * Checks DocLib's title matching, variable reading and value writing against a template from
 * BuildDocument, whose control titles and variables part fix every expected result.
 */
using DocLib.Extensions;
using DocLib.Models;
using static SDRtoCPT.Tests.Support;

namespace SDRtoCPT.Tests;

/// <summary>
/// DocLib's public calls, as the README example makes them.
/// </summary>
public class DocLibRuleTests
{
    [Fact]
    public void Titles_MatchThePrefixOrTheBareAndIndexedNamesInAnyCase()
    {
        CtsDocument document = new() { File = BuildDocument() };

        Assert.Equal(new[] { "cpt:Sponsor" }, document.ContentControlsForVariablesTitles());
        // The lower-case armname matches ArmName[1], ArmName[2] and the key-marked ArmName[3]K,
        // but none of the ArmEpoch titles.
        Assert.Equal(new[] { "ArmName[1]", "ArmName[2]", "ArmName[3]K" }, document.GetContentControlsForVariable(new Variable { Name = "armname" }));
        Assert.Equal(new[] { "StudyTitle" }, document.GetContentControlsForVariable("STUDYTITLE"));
        // A name made only of whitespace matches no control.
        Assert.Empty(document.GetContentControlsForVariable(new Variable { Name = " " }));
        // The file is held open for reading with FileShare.Read, and reading titles must still
        // succeed while that handle stays open.
        using (FileStream reader = new(document.File, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            Assert.Equal(new[] { "cpt:Sponsor" }, document.ContentControlsForVariablesTitles());
        }
    }

    [Fact]
    public void GetConfiguredVariables_ReadsTheAttributesOrThrowsForAMissingFile()
    {
        List<Variable> variables = new CtsDocument { File = BuildDocument() }.GetConfiguredVariables();

        // The order follows the Variable elements in the custom XML part.
        Assert.Equal(new[] { "StudyTitle", "ArmName", "ArmEpoch" }, variables.Select(variable => variable.Name));
        Assert.Equal("Title", variables[0].DisplayName);
        Assert.True(variables[1].IsMultiple);
        Assert.False(variables[1].IsLinked);
        // AllowMultiple="1" counts as true, just as "true" does.
        Assert.True(variables[2].IsMultiple && variables[2].IsLinked);
        Assert.Equal("ArmName", variables[2].LinkedVariable);
        // GetLinkedVariableName goes from a parent name to the variable linked to it; a variable
        // that nothing links to gives an empty string.
        Assert.Equal("ArmEpoch", variables.GetLinkedVariableName("ArmName"));
        Assert.Empty(variables.GetLinkedVariableName("ArmEpoch"));
        Assert.Throws<FileNotFoundException>(() => new CtsDocument { File = "missing.docx" }.GetConfiguredVariables());
    }

    [Fact]
    public void WriteContentControlsValues_WritesOnlyControlsWithTheExactTitle()
    {
        string path = BuildDocument();

        // Writing matches titles exactly, so armname[1] misses ArmName[1], which keeps its "?"
        // placeholder, unlike the case-insensitive lookup above.
        path.WriteContentControlsValues(new() { ("Epochs", "E"), ("armname[1]", "X") });

        Assert.Equal("E", ReadControl(path, "Epochs"));
        Assert.Equal("?", ReadControl(path, "ArmName[1]"));
    }
}
