using OmrGrader.Core.Imaging;
using OmrGrader.Core.Templates;
using OpenCvSharp;

namespace OmrGrader.Core.Recognition;

/// <summary>
/// خيارات المحاكاة: توليد ورقة «مصوّرة» مشوّهة مقابل أي صفحة يرسمها القالب —
/// أداة تطوير ضد القوالب الحقيقية المتنوعة بدل اختبار واحد. الإعادة بالبذر نفسه
/// تنتج الصورة ذاتها.
/// </summary>
public sealed record SimulationOptions
{
    /// <summary>ق.ص: DPI التصيير.</summary>
    public int Dpi { get; init; } = 200;

    /// <summary>ق.ص: دوران الورقة بالدرجات.</summary>
    public double RotationDegrees { get; init; }

    /// <summary>ق.ص: معامل التكبير.</summary>
    public double Scale { get; init; } = 1.0;

    /// <summary>ق.ص: إزاحة أفقية بالمم.</summary>
    public double ShiftXmm { get; init; }

    /// <summary>ق.ص: إزاحة عمودية بالمم.</summary>
    public double ShiftYmm { get; init; }

    /// <summary>ق.ص: ضوضاء غاوسية (SD) فوق الصورة.</summary>
    public double Noise { get; init; } = 6;

    /// <summary>ق.ص: بذر العشوائية — يجعل الحالة قابلة للتكرار.</summary>
    public int Seed { get; init; } = 1;

    /// <summary>ق.ص: رقم صفحة ملف PDF المرجعي.</summary>
    public int PageIndex { get; init; }
}

public static class SheetSimulator
{
    /// <summary>
    /// ترسم العلامات على صفحة مرجعية ثم تحاكي التصوير (دوران وإزاحة وتكبير
    /// وضوضاء وضبابية خفيفة). العلامة مجموعة أشكال إهليليجية متراكبة تختلف
    /// درجة رماديتها وتغطيتها حسب نمطها.
    /// </summary>
    public static Mat Render(
        OmrTemplate template,
        string pdfPath,
        IEnumerable<SimulatedMark> marks,
        SimulationOptions? options = null)
    {
        options ??= new SimulationOptions();
        // This seed, with SetTheRNG below, makes output repeatable. Drawing more or fewer values
        // per mark shifts every later mark.
        var rnd = new Random(options.Seed);

        using var page = ImageLoader.RenderPdfPage(pdfPath, options.PageIndex, options.Dpi);
        // Example: a 595 pt wide page rendered at 200 DPI is about 1653 px wide, giving about 2.78
        // px per pt.
        var ptToPx = page.Width / template.PageWidthPt;
        // Duplicate section ids throw here. A mark naming an unknown section, question or option
        // throws at the lookup below.
        var sections = template.Sections.ToDictionary(s => s.Id);

        // 1) العلامات ضمن إطار المربع نفسه، على الصفحة المرجعية مباشرة.
        foreach (var mark in marks)
        {
            var opt = sections[mark.SectionId].Questions[mark.QuestionIndex].Options[mark.OptionIndex];
            var center = new Point2d(opt.Box.CenterX * ptToPx, opt.Box.CenterY * ptToPx);
            // With factor 0.42 a mark spans at most 84% of its box. Example: a 12 pt box at 2.78
            // px/pt gives a half-width of about 14 px.
            var halfW = opt.Box.Width * ptToPx * 0.42;
            var halfH = opt.Box.Height * ptToPx * 0.42;

            // The first value is a gray level where lower is darker. Light and Erased marks are
            // paler and cover less than a normal fill.
            var (darkness, coverage) = mark.Style switch
            {
                MarkStyle.Light => (150, 0.85),
                MarkStyle.Erased => (200, 0.70),
                _ => (55, 0.95),
            };

            // Each mark is 14 filled ellipses. Each center is jittered by up to ±15% of the
            // half-axis, and each axis is 75–100% of the coverage-scaled half-size.
            for (var i = 0; i < 14; i++)
            {
                var dx = (rnd.NextDouble() - 0.5) * halfW * 0.3;
                var dy = (rnd.NextDouble() - 0.5) * halfH * 0.3;
                var ellipseCenter = new Point((int)(center.X + dx), (int)(center.Y + dy));
                var axes = new Size((int)(halfW * coverage * (0.75 + 0.25 * rnd.NextDouble())),
                    (int)(halfH * coverage * (0.75 + 0.25 * rnd.NextDouble())));
                // rnd.Next(-15, 15) excludes its upper bound, so the gray offset is -15..14.
                Cv2.Ellipse(page, ellipseCenter, axes, rnd.Next(180), 0, 360,
                    new Scalar(darkness + rnd.Next(-15, 15)), thickness: -1, lineType: LineTypes.AntiAlias);
            }
        }

        // 2) محاكاة التصوير: دوران وتكبير وإزاحة حول مركز الورقة، ثم ضوضاء وضبابية.
        var dpiPerMm = options.Dpi / 25.4;
        using var affine = Cv2.GetRotationMatrix2D(
            new Point2f(page.Width / 2f, page.Height / 2f), options.RotationDegrees, options.Scale);
        // The shift is added to the translation column after rotation and scale. Example: 2 mm at
        // 200 DPI is about 15.7 px.
        affine.Set(0, 2, affine.At<double>(0, 2) + options.ShiftXmm * dpiPerMm);
        affine.Set(1, 2, affine.At<double>(1, 2) + options.ShiftYmm * dpiPerMm);

        var warped = new Mat();
        // Areas uncovered by the warp are filled with gray 235.
        Cv2.WarpAffine(page, warped, affine, page.Size(),
            InterpolationFlags.Linear, BorderTypes.Constant, new Scalar(235));

        if (options.Noise > 0)
        {
            // Signed 16-bit math keeps negative noise and sums over 255 from wrapping. The
            // conversion back to 8-bit saturates to 0..255.
            using var noise = new Mat(warped.Size(), MatType.CV_16SC1);
            // This reseeds OpenCV's process-wide RNG.
            Cv2.SetTheRNG((ulong)options.Seed);
            Cv2.Randn(noise, new Scalar(0), new Scalar(options.Noise));
            using var signed = new Mat();
            warped.ConvertTo(signed, MatType.CV_16SC1);
            Cv2.Add(signed, noise, signed);
            signed.ConvertTo(warped, MatType.CV_8UC1);
        }

        // The blur runs after the noise, so it softens the noise as well.
        Cv2.GaussianBlur(warped, warped, new Size(3, 3), 0.8);
        return warped;
    }
}
