using QuestPDF.Drawing;
using QuestPDF.Infrastructure;

namespace OmrGrader.Core.Export;

/// <summary>
/// إعداد مشترك لتقارير PDF: الترخيص وتسجيل خطّ عربي.
/// </summary>
internal static class PdfSetup
{
    public const string Symbols = "Segoe UI Symbol";

    /// <summary>
    /// لون العنوان والرؤوس — ثابت واحد لكل التقارير.
    /// </summary>
    public const string Primary = "#1F4E79";

    /// <summary>
    /// اسم عائلة الخطّ المسجَّل؛ يُحلّ مرة واحدة.
    /// </summary>
    public static string FontFamily => Font.Value;

    /// <summary>
    /// Lazy runs this once and is thread-safe by default, so the license and fonts are set before
    /// the first report.
    /// </summary>
    private static readonly Lazy<string> Font = new(() =>
    {
        QuestPDF.Settings.License = LicenseType.Community;
        var dir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        foreach (var f in new[] { "arial.ttf", "arialbd.ttf", "tahoma.ttf", "tahomabd.ttf", "seguisym.ttf" })
        {
            var p = System.IO.Path.Combine(dir, f);
            if (File.Exists(p)) FontManager.RegisterFontFromFile(p);
        }
        // Falls back to Tahoma whenever arial.ttf is absent, even if tahoma.ttf is missing too.
        return File.Exists(System.IO.Path.Combine(dir, "arial.ttf")) ? "Arial" : "Tahoma";
    });
}
