using OmrGrader.Core.Grading;

namespace OmrGrader.Core.Tests;

/// <summary>
/// The program's whole path, as <see cref="SheetsFixture"/> takes it: a template from the portal
/// (<c>TemplateLibrary.ImportPortal</c>), a new exam (<c>ExamLibrary.Create</c>, <c>ExamSession.Open</c>),
/// the teacher's sheet and two students' sheets scanned in (<c>AddPage</c>), then the exam opened
/// again from its folder and graded.
/// </summary>
[Collection(SheetsCollection.Name)]
public sealed class ExamFlowTests(SheetsFixture fixture)
{
    [Fact]
    public void Teacher_and_students_sheets_are_read_and_graded_against_the_teachers_key()
    {
        using var session = fixture.CopyOfBaseExam();

        var results = session.Grade();

        // The teacher's sheet serves as the key and gets no result of its own, so only the two
        // students are graded.
        Assert.Equal(["1001", "1002"], results.Select(r => r.StudentId));
        Assert.All(results, r => Assert.Equal(StudentStatus.Present, r.Status));
        var first = results[0];
        Assert.Equal("أ", first.Version);
        Assert.Equal(["أ", "ب", "ج", "د", "أ", "ب", "ج", "د", "أ", "ب"],
            first.Questions.Where(q => q.SectionId == "multipleChoice").Select(q => q.Answer));
        // 10 choice + 4 true/false + the essay's 4 of the key's 5.
        Assert.Equal(18, first.Total);
        // 19 is 10 + 4 + 5, with the essay counted out of the key's own score of 5.
        Assert.Equal(19, first.Max);
        Assert.Equal(7 + 3 + 2, results[1].Total);
        // "خ" is the second option of a true/false row.
        Assert.Equal("خ", results[1].Questions.Single(q => q is { SectionId: "trueFalse", QuestionIndex: 0 }).Answer);
    }
}
