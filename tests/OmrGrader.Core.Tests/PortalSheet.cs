/*
 * Builds the tests' answer sheet in two forms from one layout. Template returns the OmrTemplate
 * with every bubble box in PDF points, and WriteJson stores it as a grader file. WritePdf prints
 * pages that Draw paints from that same template, so the printed bubbles sit exactly on the
 * template's boxes. The barcode carries the student code, and TeacherCode marks the key sheet.
 */
using OmrGrader.Core.Templates;
using SkiaSharp;
using ZXing;
using ZXing.OneD;

namespace OmrGrader.Core.Tests;

/// <summary>
/// A small answer sheet as the portal prints it: a PDF page with corner marks, a title, the
/// student's barcode (all zeros on the teacher's copy), the absence/cheating flags, the
/// test-version row, ten multiple-choice questions, four true/false questions and one essay
/// score row; and the grader file (<c>.omr.json</c>) that says where every bubble is.
/// </summary>
internal static class PortalSheet
{
    public const string TeacherCode = "0000000000";
    /// <summary>
    /// Width and height, in points, of every bubble box.
    /// </summary>
    private const double Bubble = 14;
    // Skia's Linux build here has no font lookup: the font file is taken as it is (fonts-dejavu-core).
    private static readonly SKTypeface Face = SKTypeface.FromFile(
        Directory.EnumerateFiles("/usr/share/fonts", "DejaVuSans.ttf", SearchOption.AllDirectories).First());

    /// <summary>
    /// Every box position is fixed. Width and height only set the page size that the template
    /// records, not where the bubbles are.
    /// </summary>
    public static OmrTemplate Template(double width = 595, double height = 842)
    {
        static TemplateOption Option(string label, double x, double y, double? value = null) =>
            new(label, value, new BoxPt(x, y, Bubble, Bubble));
        // Options go from right to left, as on an Arabic sheet.
        static List<TemplateOption> Row(double right, double y, params string[] labels) =>
            labels.Select((l, i) => Option(l, right - i * 28, y)).ToList();

        // Each flag is a single unlabeled bubble, so a shaded flag reads as option 0.
        var flags = new TemplateSection("flags", SectionKind.Flag, "علامات الورقة",
        [
            new TemplateQuestion(null, "غياب", [Option("", 470, 150)]),
            new TemplateQuestion(null, "غاش", [Option("", 470, 175)]),
        ]);
        var version = new TemplateSection("testVersion", SectionKind.TestVersion, "النموذج",
            [new TemplateQuestion(null, "النموذج", Row(470, 215, "أ", "ب"))]);
        // Ten questions spaced 30 points apart, from y 270 to 540, with the rightmost bubble at x
        // 470. True/false forms a second column at x 200 over the same first rows.
        var choice = new TemplateSection("multipleChoice", SectionKind.MultipleChoice, "اختيار من متعدد",
            Enumerable.Range(0, 10).Select(i =>
                new TemplateQuestion(i + 1, (i + 1).ToString(), Row(470, 270 + i * 30, "أ", "ب", "ج", "د"))).ToList());
        var trueFalse = new TemplateSection("trueFalse", SectionKind.TrueFalse, "صواب وخطأ",
            Enumerable.Range(0, 4).Select(i =>
                new TemplateQuestion(i + 1, (i + 1).ToString(), Row(200, 270 + i * 30, "ص", "خ"))).ToList());
        // The essay row has six bubbles with values 0 to 5, running leftwards from x 200 to 60.
        var essay = new TemplateSection("essay", SectionKind.Essay, "مقالية",
        [
            new TemplateQuestion(1, "1", Enumerable.Range(0, 6).Select(v =>
                Option(v.ToString(), 200 - v * 28, 450, v)).ToList()),
        ]);
        return new OmrTemplate(1, "اختبار العلوم", "ورقة المعلم.pdf", width, height, ReadingDirection.RightToLeft,
            "ABR", ["1", "2"], new BoxPt(300, 80, 200, 40), [flags, version, choice, trueFalse, essay]);
    }

    /// <summary>Writes the grader file of <see cref="Template"/>.</summary>
    public static string WriteJson(string folder, OmrTemplate? template = null)
    {
        // The file name is fixed, so a second call into the same folder overwrites the first file.
        var path = Path.Combine(folder, "اختبار العلوم.omr.json");
        File.WriteAllText(path, TemplateStore.Serialize(template ?? Template()));
        return path;
    }

    /// <summary>Prints the sheet with the given student code in its barcode ("" for no barcode).</summary>
    public static string WritePdf(string folder, string code, float width = 595, float height = 842, int pages = 1)
    {
        var template = Template();
        // The code, width and page count go into the file name, so variants written into one
        // folder do not overwrite each other.
        var path = Path.Combine(folder, $"ورقة-{code}-{width}-{pages}.pdf");
        using (var stream = File.Create(path))
        using (var pdf = SKDocument.CreatePdf(stream))
        {
            for (var p = 0; p < pages; p++)
            {
                var canvas = pdf.BeginPage(width, height);
                Draw(canvas, template, code);
                pdf.EndPage();
            }
            // Closing the document finishes the PDF before the file stream is disposed.
            pdf.Close();
        }
        return path;
    }

    private static void Draw(SKCanvas canvas, OmrTemplate template, string code)
    {
        using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        using var outline = new SKPaint { Color = SKColors.Black, IsAntialias = true, IsStroke = true, StrokeWidth = 0.9f };
        // Four 20-point corner squares. On the default 595 by 842 page they sit 30 points in from
        // each edge (545 + 20 = 565, 792 + 20 = 812).
        foreach (var (x, y) in new[] { (30f, 30f), (545f, 30f), (30f, 792f), (545f, 792f) })
            canvas.DrawRect(x, y, 20, 20, ink);

        using var title = new SKFont(Face, 15);
        using var small = new SKFont(Face, 8);
        using var label = new SKFont(Face, 10);
        canvas.DrawText("Science exam - grade 3 - term 1", 70, 62, title, ink);
        canvas.DrawText("Name: ____________________   Class: ______   Seat: ______", 70, 110, label, ink);
        canvas.DrawText("Absent", 495, 161, label, ink);
        canvas.DrawText("Cheat", 495, 186, label, ink);
        canvas.DrawText("Version", 495, 226, label, ink);
        canvas.DrawText("Essay", 225, 461, label, ink);
        canvas.DrawText("Shade one bubble per question with a dark pencil.", 70, 560, label, ink);
        canvas.DrawText("Do not fold the sheet. Erase mistakes completely.", 70, 580, label, ink);

        foreach (var section in template.Sections)
            foreach (var question in section.Questions)
            {
                if (question.Number is { } n)
                {
                    // Options run right to left, so option 0 is the rightmost. The question number
                    // is written 8 points to its right and 3 points above its bottom edge.
                    var first = question.Options[0].Box;
                    canvas.DrawText(n.ToString(), (float)first.Right + 8, (float)first.Bottom - 3, label, ink);
                }
                foreach (var option in question.Options)
                {
                    var b = option.Box;
                    canvas.DrawOval((float)b.CenterX, (float)b.CenterY, (float)b.Width / 2, (float)b.Height / 2, outline);
                    // Flag bubbles have empty labels and stay unlettered. The +3 lowers the
                    // 8-point text baseline so the letter sits near the bubble's centre.
                    if (option.Label != "")
                        canvas.DrawText(option.Label, (float)b.CenterX, (float)b.CenterY + 3, SKTextAlign.Center, small, ink);
                }
            }

        if (code == "") return;
        // Encodes the code as a one-row matrix of bar modules and stretches it across the barcode
        // box. Each module is as wide as the box width divided by the module count, and each dark
        // module becomes a rectangle of the box's full height.
        var bars = new Code128Writer().encode(code, BarcodeFormat.CODE_128, 0, 1);
        var box = template.BarcodeBox!.Value;
        var module = (float)box.Width / bars.Width;
        for (var x = 0; x < bars.Width; x++)
            if (bars[x, 0])
                canvas.DrawRect((float)box.X + x * module, (float)box.Y, module, (float)box.Height, ink);
    }
}
