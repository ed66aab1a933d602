using OmrGrader.Core.Data;
using OmrGrader.Core.Grading;
using OmrGrader.Core.Recognition;

namespace OmrGrader.Core.Tests;

/// <summary>
/// The program's whole path: a template from the portal, a new exam, the teacher's sheet and
/// two students' sheets scanned in, and the grades.
/// </summary>
public sealed class ExamFlowTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("omr-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void Teacher_and_students_sheets_are_read_and_graded_against_the_teachers_key()
    {
        var paths = new AppPaths(Path.Combine(_root, "data"));
        var templates = new TemplateLibrary(paths);
        var teacherPdf = PortalSheet.WritePdf(_root, PortalSheet.TeacherCode);
        var (stored, _) = templates.ImportPortal(PortalSheet.WriteJson(_root), teacherPdf);

        var folder = new ExamLibrary(paths).Create(new Exam { Name = "العلوم", TemplateName = stored.Name });
        using var session = ExamSession.Open(folder, templates);

        void Scan(string code, List<SimulatedMark> marks, int seed)
        {
            using var image = SheetSimulator.Render(stored.Template, PortalSheet.WritePdf(_root, code), marks,
                new SimulationOptions { Seed = seed, RotationDegrees = 0.6, ShiftXmm = 1.5 });
            session.AddPage(image, code + ".png");
        }

        Scan(PortalSheet.TeacherCode, SheetsFixture.Marks(SheetsFixture.KeyA, SheetsFixture.TrueFalse, 5), 1);
        Scan("1001", SheetsFixture.Marks(SheetsFixture.KeyA, SheetsFixture.TrueFalse, 4), 2);
        Scan("1002", SheetsFixture.Marks(SheetsFixture.Second, [1, 1, 0, 1], 2), 3);   // three wrong, one wrong

        var results = session.Grade();

        Assert.Equal(["1001", "1002"], results.Select(r => r.StudentId));
        Assert.All(results, r => Assert.Equal(StudentStatus.Present, r.Status));
        var first = results[0];
        Assert.Equal("أ", first.Version);
        Assert.Equal(["أ", "ب", "ج", "د", "أ", "ب", "ج", "د", "أ", "ب"],
            first.Questions.Where(q => q.SectionId == "multipleChoice").Select(q => q.Answer));
        // 10 choice + 4 true/false + the essay's 4 of the key's 5.
        Assert.Equal(18, first.Total);
        Assert.Equal(19, first.Max);
        Assert.Equal(7 + 3 + 2, results[1].Total);
        Assert.Equal("خ", results[1].Questions.Single(q => q is { SectionId: "trueFalse", QuestionIndex: 0 }).Answer);
    }
}
