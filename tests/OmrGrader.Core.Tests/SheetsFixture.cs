using OmrGrader.Core.Data;
using OmrGrader.Core.Grading;
using OmrGrader.Core.Recognition;
using OpenCvSharp;

namespace OmrGrader.Core.Tests;

/// <summary>
/// Every test class in this collection shares one fixture, and xUnit runs the tests of one
/// collection one after another.
/// </summary>
[CollectionDefinition(Name)]
public sealed class SheetsCollection : ICollectionFixture<SheetsFixture>
{
    public const string Name = "sheets";
}

/// <summary>
/// The portal template added once, and a base exam read once (the teacher's sheet of version أ,
/// student 1001 with every answer right and 4 of 5 in the essay, student 1002 with three
/// choice answers and one true/false answer wrong and 2 in the essay), which each test copies.
/// </summary>
public sealed class SheetsFixture : IDisposable
{
    /// <summary>
    /// Option indices 0–3. KeyB is KeyA reversed, and Second differs from KeyA at indices 7, 8 and
    /// 9.
    /// </summary>
    internal static readonly int[] KeyA = [0, 1, 2, 3, 0, 1, 2, 3, 0, 1];
    internal static readonly int[] KeyB = [3, 2, 1, 0, 3, 2, 1, 0, 3, 2];
    internal static readonly int[] TrueFalse = [0, 1, 0, 1];
    internal static readonly int[] Second = [0, 1, 2, 3, 0, 1, 2, 0, 1, 2];

    public string Root { get; } = Directory.CreateTempSubdirectory("omr-").FullName;
    public AppPaths Paths { get; }
    public TemplateLibrary Templates { get; }
    public StoredTemplate Stored { get; }
    private readonly string _baseExam;

    public SheetsFixture()
    {
        Paths = new AppPaths(Path.Combine(Root, "data"));
        Templates = new TemplateLibrary(Paths);
        // The template is imported from the portal's JSON and the teacher's printed PDF.
        Stored = Templates.ImportPortal(PortalSheet.WriteJson(Root), Pdf(PortalSheet.TeacherCode)).Template;
        using var session = NewExam("الأساس");
        Add(session, PortalSheet.TeacherCode, Marks(KeyA, TrueFalse, 5), 1);
        Add(session, "1001", Marks(KeyA, TrueFalse, 4), 2);
        Add(session, "1002", Marks(Second, [1, 1, 0, 1], 2), 3);
        // The exam is saved so that each copy starts from what is on disk.
        session.Save();
        _baseExam = session.Folder;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);

    /// <summary>Marks for a sheet: the version, the multiple-choice and true/false answers (-1 for none), an essay score.</summary>
    internal static List<SimulatedMark> Marks(int[] choice, int[] trueFalse, int essay, int version = 0)
    {
        var marks = new List<SimulatedMark> { new("testVersion", 0, version) };
        // Answers of -1 are dropped, which leaves that question unmarked.
        marks.AddRange(choice.Select((o, q) => new SimulatedMark("multipleChoice", q, o)).Where(m => m.OptionIndex >= 0));
        marks.AddRange(trueFalse.Select((o, q) => new SimulatedMark("trueFalse", q, o)).Where(m => m.OptionIndex >= 0));
        marks.Add(new SimulatedMark("essay", 0, essay));
        return marks;
    }

    public string Pdf(string code) => PortalSheet.WritePdf(Root, code);

    /// <summary>A scan of the sheet printed with <paramref name="code"/>, filled with the marks.</summary>
    public Mat Scan(string code, IEnumerable<SimulatedMark> marks, int seed) =>
        SheetSimulator.Render(Stored.Template, Pdf(code), marks,
            new SimulationOptions { Seed = seed, RotationDegrees = 0.6, ShiftXmm = 1.5 });

    public ExamSheet Add(ExamSession session, string code, IEnumerable<SimulatedMark> marks, int seed)
    {
        using var image = Scan(code, marks, seed);
        return session.AddPage(image, $"{code}-{seed}.png");
    }

    public ExamSession NewExam(string name) =>
        ExamSession.Open(new ExamLibrary(Paths).Create(new Exam { Name = name, TemplateName = Stored.Name }), Templates);

    /// <summary>A copy of the base exam's folder, opened as the program opens an exam.</summary>
    public ExamSession CopyOfBaseExam()
    {
        // A fresh folder per copy, so tests never change the base exam or each other's copies.
        var folder = Path.Combine(Paths.Exams, Guid.NewGuid().ToString("N"));
        foreach (var file in Directory.GetFiles(_baseExam, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(folder, Path.GetRelativePath(_baseExam, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        return ExamSession.Open(folder, Templates);
    }

    /// <summary>
    /// Single throws when no sheet or more than one sheet carries the code.
    /// </summary>
    public static ExamSheet SheetOf(ExamSession session, string code) =>
        session.Exam.Sheets.Single(s => s.StudentId == code);
}
