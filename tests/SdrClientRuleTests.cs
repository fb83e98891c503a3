/*
 * Calls the SdrClient extension methods and SdrReader directly on a small inline study with two
 * arms, checking how values are read, reduced, formatted and located. The JSON holds three epoch
 * values (E1, E2, E1) and two arm sizes stored as numbers. The tests use these to trace Distinct
 * and Count and the rule that strings come back as text and everything else as JSON.
 */
using SdrClient;
using SdrClient.Models;

namespace SDRtoCPT.Tests;

/// <summary>
/// The rules the study command rests on when it reads values from a study.
/// </summary>
public class SdrClientRuleTests
{
    private const string Json = "{\"studyDetails\":{\"studyId\":\"76b114c1-b398-4514-bd83-5fb7f643f978\",\"studyArms\":["
        + "{\"name\":\"A\",\"size\":2,\"studyCells\":[{\"epoch\":\"E1\"},{\"epoch\":\"E2\"}]},"
        + "{\"name\":\"B\",\"size\":2,\"studyCells\":[{\"epoch\":\"E1\"}]}]}}";

    /// <summary>
    /// Builds a map entry with both sides set; isMultiple defaults to true, so GetFormattedValues
    /// keeps the values as they are unless a test says otherwise.
    /// </summary>
    private static MapEntry Entry(string? jsonPath, Functions functions = Functions.None, bool isMultiple = true, string? delimiter = null) =>
        new() { SdrEntry = new SdrEntry { JsonPath = jsonPath, Functions = functions }, VariableEntry = new VariableEntry { IsMultiple = isMultiple, Delimiter = delimiter } };

    /// <summary>
    /// Traced: $..epoch gives E1, E2, E1; Distinct keeps E1, E2; Count gives 3; both give 2,
    /// because Distinct runs first and Count then counts the two values left.
    /// </summary>
    [Theory]
    [InlineData(Functions.None, "E1|E2|E1")]
    [InlineData(Functions.Distinct, "E1|E2")]
    [InlineData(Functions.Count, "3")]
    [InlineData(Functions.Distinct | Functions.Count, "2")]
    public void Functions_AreAppliedToTheValuesRead(Functions functions, string expected)
    {
        Assert.True(Entry("$..epoch", functions).GetSdrValues(Json, out List<string> values, out string error));
        Assert.Equal(expected, string.Join("|", values));
        // On success the error stays the empty string, not null.
        Assert.Empty(error);
    }

    [Fact]
    public void GetSdrValues_GivesStringsAsTextAndOtherValuesAsJson()
    {
        // The sizes are JSON numbers, so ToValue gives their JSON text "2", and an object comes
        // back as its compact JSON.
        Assert.Equal(new[] { "2", "2" }, SdrReader.GetSdrValues("$.studyDetails.studyArms[*].size", Json, out _));
        Assert.Equal("{\"epoch\":\"E1\"}", SdrReader.GetSdrValues("$.studyDetails.studyArms[1].studyCells[0]", Json, out _).Single());
    }

    [Fact]
    public void GetFormattedValues_KeepsMultipleValuesOrJoinsThem()
    {
        List<string> values = new() { "A", "B" };

        // With IsMultiple the same list is returned and the delimiter is ignored.
        Assert.Equal(values, Entry("$", isMultiple: true, delimiter: ", ").GetFormattedValues(values));
        Assert.Equal("A, B", Entry("$", isMultiple: false, delimiter: ", ").GetFormattedValues(values).Single());
        // A null Delimiter joins with the empty string, so A and B become AB.
        Assert.Equal("AB", Entry("$", isMultiple: false).GetFormattedValues(values).Single());
    }

    [Fact]
    public void HasStudyWithId_MatchesTheGuidInAnyCaseOnly()
    {
        // Guids compare by value, so the upper-case id matches the lower-case text in the JSON.
        Assert.True(SdrReader.HasStudyWithId(Json, Guid.Parse("76B114C1-B398-4514-BD83-5FB7F643F978"), "$.studyDetails.studyId"));
        Assert.False(SdrReader.HasStudyWithId(Json, Guid.NewGuid(), "$.studyDetails.studyId"));
        // An unparsable path yields no values and so false; the invalid JSON below throws inside
        // the try and also gives false.
        Assert.False(SdrReader.HasStudyWithId(Json, Guid.Parse("76B114C1-B398-4514-BD83-5FB7F643F978"), "$.["));
        Assert.False(SdrReader.HasStudyWithId("{not json", Guid.Parse("76B114C1-B398-4514-BD83-5FB7F643F978"), "$.studyDetails.studyId"));
    }

    [Fact]
    public void UnparsableOrMissingPaths_GiveErrorsNotValues()
    {
        // A bad path gives an empty list and the parse message; nothing is thrown.
        Assert.Empty(SdrReader.GetSdrValues("$.[", Json, out string? parseError));
        Assert.NotNull(parseError);
        Assert.False(Entry("$.[").GetSdrValues(Json, out List<string> values, out string error));
        Assert.Empty(values);
        Assert.NotEmpty(error);
        // A null JsonPath fails before any parsing, and the error is the property name.
        Assert.False(Entry(null).GetSdrValues(Json, out _, out error));
        Assert.NotEmpty(error);
        // GetPathForNodeWithValue passes the parse error through and returns null.
        Assert.Null(Entry("$.[").GetPathForNodeWithValue(Json, "A", out parseError));
        Assert.NotNull(parseError);
    }

    [Fact]
    public void PathsToAValueAndItsParent_LeadToTheChildren()
    {
        MapEntry arms = Entry("$.studyDetails.studyArms[*].name");

        // Index 1 is the second arm, whose name is B; this result keeps the leading $.
        Assert.Equal("$.studyDetails.studyArms[1].name", arms.GetPathForNodeWithValue(Json, "B", out string? parseError));
        Assert.Null(parseError);
        Assert.Null(arms.GetPathForNodeWithValue(Json, "C", out _));
        // Dropping the last segment gives the arm itself, and there is no leading $, unlike the
        // result above.
        Assert.Equal(".studyDetails.studyArms[1]", SdrReader.GetParentJsonPath("$.studyDetails.studyArms[1].name", Json));
        // Index 5 is past the two arms, so nothing is selected and the result is null.
        Assert.Null(SdrReader.GetParentJsonPath("$.studyDetails.studyArms[5].name", Json));
        Assert.True(new SdrEntry { PathToChildren = "studyCells[*].epoch" }.HasChildrenPath());
        // A path of whitespace alone counts as no children path.
        Assert.False(new SdrEntry { PathToChildren = " " }.HasChildrenPath());
    }
}
