using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using OmrGrader.Core.Data;
using OmrGrader.Core.Templates;

namespace OmrGrader.App;

/// <summary>Importing a template published through the portal: the grader file + the teacher PDF.</summary>
internal static class TemplateImport
{
    /// <summary>
    /// The two files belong together — a PDF drawn from any other template would map clicks to the
    /// wrong bubbles. Asks for the grader file first (it is unambiguous, a single .json), then the PDF.
    /// </summary>
    public static StoredTemplate? FromPortal(Window owner, TemplateLibrary library)
    {
        var jsonDialog = new OpenFileDialog { Filter = "ملف القالب من البوابة (*.omr.json)|*.omr.json;*.json", Title = "١ من ٢ — اختر «ملف القالب» الذي نزّلته من صفحة الاختبار في البوابة" };
        // Cancelling either dialog imports nothing and returns null.
        if (jsonDialog.ShowDialog(owner) != true) return null;

        var pdfDialog = new OpenFileDialog { Filter = "ملف ورقة المعلم (PDF)|*.pdf", Title = "٢ من ٢ — اختر ملف «ورقة المعلم» (المحفوظ بصيغة PDF من صفحة الطباعة في البوابة)",
            InitialDirectory = Path.GetDirectoryName(jsonDialog.FileName) };
        if (pdfDialog.ShowDialog(owner) != true) return null;

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            (StoredTemplate stored, IReadOnlyList<string> warnings) = library.ImportPortal(jsonDialog.FileName, pdfDialog.FileName);
            // Reset before the message box, so the summary is not shown under a wait cursor.
            Mouse.OverrideCursor = null;

            OmrTemplate t = stored.Template;
            string summary = $"تمت إضافة القالب «{t.Name}»: {t.BubbleCount} فقاعة.\n\n"
                + string.Join("\n", t.Sections.Where(s => s.Kind != SectionKind.Flag).Select(s => $"• {s.Title}: {s.Questions.Count} × {s.Questions[0].Options.Count}"));
            if (warnings.Count > 0) summary += "\n\nملاحظات:\n" + string.Join("\n", warnings.Select(w => "• " + w));
            Ui.Info(owner, summary);
            return stored;
        }
        catch (TemplateBuildException ex)
        {
            Mouse.OverrideCursor = null;
            Ui.Error(owner, ex.Message);
            return null;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }
}
