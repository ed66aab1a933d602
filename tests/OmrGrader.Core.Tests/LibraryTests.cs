/*
 * Exercises TemplateLibrary and ExamLibrary on a throwaway data folder. Portal templates are
 * imported from a grader JSON file plus its printed PDF, and are then listed, found, deleted or
 * refused. Exams are created against an imported template and reopened through ExamSession. Each
 * test gets its own temporary root, and Dispose deletes it with everything under it.
 */
using OmrGrader.Core.Data;
using OmrGrader.Core.Templates;

namespace OmrGrader.Core.Tests;

/// <summary>Adding a template from the portal, and creating and opening exams.</summary>
public sealed class LibraryTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("omr-").FullName;
    private readonly AppPaths _paths;
    private readonly TemplateLibrary _templates;

    public LibraryTests()
    {
        _paths = new AppPaths(Path.Combine(_root, "data"));
        _templates = new TemplateLibrary(_paths);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void A_portal_template_is_added_listed_found_and_deleted()
    {
        var pdf = PortalSheet.WritePdf(_root, PortalSheet.TeacherCode, pages: 2);
        // The same JSON and PDF are imported twice. The second import gets the name with " (2)"
        // instead of replacing the first.
        var (first, warnings) = _templates.ImportPortal(PortalSheet.WriteJson(_root), pdf);
        var (second, _) = _templates.ImportPortal(PortalSheet.WriteJson(_root), pdf);

        // The two-page PDF is accepted, with a warning that mentions its page count.
        Assert.Contains(warnings, w => w.Contains("2 صفحات"));
        Assert.Equal(["اختبار العلوم", "اختبار العلوم (2)"], _templates.List().Select(t => t.Name));
        Assert.True(File.Exists(first.PdfPath));
        var found = _templates.Find("اختبار العلوم (2)");
        Assert.Equal(second.Folder, found?.Folder);
        Assert.Equal(PortalSheet.Template().Sections.Count, found!.Template.Sections.Count);
        // After the round trip through the library, the first choice option keeps the box the
        // template gave it: right edge 470, first row at y 270, a 14-point bubble.
        Assert.Equal(new BoxPt(470, 270, 14, 14), found.Template.FindSection(SectionKind.MultipleChoice)!.Questions[0].Options[0].Box);

        _templates.Delete(found);
        Assert.Equal(["اختبار العلوم"], _templates.List().Select(t => t.Name));
    }

    [Fact]
    public void A_pdf_of_another_size_a_file_that_is_not_a_template_and_a_newer_format_are_refused()
    {
        var json = PortalSheet.WriteJson(_root);
        var notTemplate = Path.Combine(_root, "other.json");
        File.WriteAllText(notTemplate, """{"students": [1, 2, 3]}""");
        var newer = Path.Combine(_root, "newer.json");
        File.WriteAllText(newer, TemplateStore.Serialize(PortalSheet.Template() with { FormatVersion = 2 }));
        var pdf = PortalSheet.WritePdf(_root, PortalSheet.TeacherCode);

        // An 842 by 595 PDF swaps the template's width and height, so the import refuses it.
        Assert.Throws<TemplateBuildException>(() => _templates.ImportPortal(json, PortalSheet.WritePdf(_root, "0", 842, 595)));
        Assert.Throws<TemplateBuildException>(() => _templates.ImportPortal(notTemplate, pdf));
        Assert.Contains("أحدث", Assert.Throws<TemplateBuildException>(() => _templates.ImportPortal(newer, pdf)).Message);
        // None of the refused imports leaves a template behind.
        Assert.Empty(_templates.List());
    }

    [Fact]
    public void A_new_exam_is_created_listed_loaded_and_opened_and_a_second_of_the_same_name_gets_its_own_folder()
    {
        var (template, _) = _templates.ImportPortal(PortalSheet.WriteJson(_root), PortalSheet.WritePdf(_root, PortalSheet.TeacherCode));
        var exams = new ExamLibrary(_paths);

        // The first exam is dated a minute earlier so the listing order is fixed: List puts the
        // newer exam, which is named with " (2)", first.
        var first = exams.Create(new Exam { Name = "العلوم", TemplateName = template.Name, CreatedAt = DateTime.Now.AddMinutes(-1) });
        var second = exams.Create(new Exam { Name = "العلوم", TemplateName = template.Name });

        Assert.NotEqual(first, second);
        Assert.Equal(["العلوم (2)", "العلوم"], exams.List().Select(e => e.Exam.Name));
        // Create returns the exam's folder, and both Load and ExamSession.Open take that folder.
        var loaded = ExamLibrary.Load(first)!;
        Assert.Equal(template.Name, loaded.TemplateName);
        Assert.False(string.IsNullOrEmpty(loaded.Uid));
        using var session = ExamSession.Open(second, _templates);
        Assert.Equal(template.Name, session.Template.Name);
        Assert.Empty(session.Exam.Sheets);
    }
}
