/*
 * Checks that a portal grader file and a teacher's PDF belong to the same paper, and returns the
 * loaded template with any warnings. The JSON is checked first: a file that fails to parse, or
 * that lacks a name, sections or a positive page width, is refused before the PDF is opened. The
 * PDF's first page must match the template's page size to within one point in each direction, and
 * extra pages only add a warning.
 */
using System.Text.Json;
using UglyToad.PdfPig;

namespace OmrGrader.Core.Templates;

/// <summary>
/// Reads the grader file that the portal publishes for an exam (an <see cref="OmrTemplate"/> in
/// <see cref="TemplateStore"/>'s JSON) together with the teacher's PDF of the same paper.
/// </summary>
public static class PortalTemplateImporter
{
    public static TemplateBuildResult Import(string jsonPath, string pdfPath)
    {
        OmrTemplate? template;
        try { template = TemplateStore.Load(jsonPath); }
        catch (JsonException) { template = null; }
        if (template?.Name is null || template.Sections is null || template.PageWidthPt <= 0)
            throw new TemplateBuildException($"الملف «{Path.GetFileName(jsonPath)}» ليس ملف قالب من البوابة. نزّل «ملف القالب» من صفحة الاختبار.");

        var warnings = new List<string>();
        try
        {
            using var document = PdfDocument.Open(pdfPath);
            var page = document.GetPage(1);
            if (Math.Abs(page.Width - template.PageWidthPt) > 1 || Math.Abs(page.Height - template.PageHeightPt) > 1)
                throw new TemplateBuildException("مقاس صفحة ملف PDF لا يطابق مقاس ورقة القالب. اختر ورقة المعلم لهذا الاختبار نفسه.");
            if (document.NumberOfPages > 1)
                warnings.Add($"الملف فيه {document.NumberOfPages} صفحات، واستُعملت الصفحة الأولى فقط.");
        }
        catch (Exception ex) when (ex is not TemplateBuildException)
        {
            // Any failure while opening or reading the PDF becomes a TemplateBuildException that
            // names the file; the size mismatch thrown above passes through unchanged.
            throw new TemplateBuildException($"تعذّر فتح ملف ورقة المعلم «{Path.GetFileName(pdfPath)}»: {ex.Message}");
        }
        return new TemplateBuildResult(template, warnings);
    }
}
