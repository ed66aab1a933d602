using OmrGrader.Core.Imaging;
using OmrGrader.Core.Templates;
using OpenCvSharp;

namespace OmrGrader.Core.Recognition;

/// <summary>The outcome of reading one scan.</summary>
/// <param name="Reading">The reading; not aligned when alignment failed.</param>
/// <param name="Aligned">The scan warped into reference geometry, for overlay rendering, or <c>null</c> when
/// alignment failed. Dispose when done.</param>
public sealed record SheetReadResult(SheetReading Reading, Mat? Aligned) : IDisposable
{
    public void Dispose() => Aligned?.Dispose();
}

/// <summary>
/// Reads a scanned exam sheet against its reference sheet.
///
/// Recognition pipeline per sheet:
///  1. SheetAligner — align the scan onto the reference;
///  2. LocalRefiner — per-question offset refinement against the alignment residuals;
///  3. Sample every bubble with Measure.Darkness minus the blank reference's own darkness;
///  4. Remove per-column bias (RemoveColumnBias), fit a noise/strength model of
///     THIS sheet's ink (SheetReader.Calibrate), and decide each question.
/// </summary>
public static class SheetReader
{
    /// <summary>
    /// Prefix of the warning added when too many questions are not where the template
    /// expects them.
    /// </summary>
    public const string LayoutMismatchWarning = "الورقة لا تطابق قالب هذا الاختبار";

    /// <summary>
    /// Reads scanGray, an 8-bit grayscale scan, against the reference sheet.
    /// </summary>
    public static SheetReadResult Read(ReferenceSheet reference, Mat scanGray, string sourceName,
        RecognitionSettings? settings = null)
    {
        settings ??= RecognitionSettings.Default;
        var template = reference.Template;
        var warnings = new List<string>();

        // The blank check runs before alignment. A blank page carries score 0 and has no aligned
        // image.
        if (IsBlankPage(scanGray))
        {
            warnings.Add("صفحة فارغة: يبدو أن ظهر الورقة هو الذي مُسح. اقلب الرزمة وأعد مسحها.");
            return new SheetReadResult(
                new SheetReading(sourceName, false, 0, false, null, Array.Empty<QuestionReading>(), warnings) { IsBlankPage = true },
                null);
        }

        using var alignment = SheetAligner.Align(reference, scanGray);
        if (alignment == null)
        {
            warnings.Add("تعذّرت مطابقة الورقة على القالب — هل هي من شكل ورقة آخر، أو الصورة غير واضحة؟");
            return new SheetReadResult(
                new SheetReading(sourceName, false, 0, false, null, Array.Empty<QuestionReading>(), warnings), null);
        }

        // An upside-down report takes precedence over the sideways report.
        if (alignment.UpsideDown)
            warnings.Add("الورقة كانت مقلوبة في السكنر، وعُدّلت تلقائيًا.");
        else if (alignment.ScanRotation is RotateFlags.Rotate90Clockwise or RotateFlags.Rotate90Counterclockwise)
            warnings.Add("وصلت صورة الورقة بالعرض، وعُدّلت تلقائيًا.");

        using Mat? oriented = alignment.ScanRotation is { } sr ? SheetAligner.Rotate(scanGray, sr) : null;
        var upright = oriented ?? scanGray;
        // Ownership of warped passes to the returned SheetReadResult on both paths that reach
        // alignment, so it is not disposed here.
        Mat warped = SheetAligner.Warp(upright, alignment.RefToScan, reference.Gray.Size());
        using var normalized = Illumination.Normalize(warped, reference.NormalizationKernel);

        var questions = template.Sections.SelectMany(s => s.Questions).ToList();
        // Each question box is widened by 1.7 average option widths when the question has a
        // number. It grows leftward for RightToLeft and rightward otherwise. For example, 12 pt
        // options add 20.4 pt.
        double numberWidth = 1.7 * template.AllOptions.Average(o => o.Box.Width);
        var questionBoxes = questions.Select(q =>
        {
            var qb = BoxPt.Union(q.Options.Select(o => o.Box));
            if (q.Number != null)
                qb = template.Direction == ReadingDirection.RightToLeft
                    ? qb with { X = qb.X - numberWidth, Width = qb.Width + numberWidth }
                    : qb with { Width = qb.Width + numberWidth };
            return reference.ToPx(qb);
        }).ToList();
        // offsets are indexed like questions, in flat section→question order.
        var offsets = LocalRefiner.Refine(reference.Normalized, normalized, questionBoxes,
            reference.BubbleHeightPx, alignment.Residuals, out var layoutMatch);

        // For example, a layoutMatch of 0.9 on 40 questions is 4 missing. Both limits must trip,
        // so a few stray questions on a short test do not reject the sheet.
        int missingQuestions = (int)Math.Round((1 - layoutMatch) * questions.Count);
        if (layoutMatch < settings.MinLayoutMatch && missingQuestions >= settings.MinMissingQuestions)
        {
            warnings.Add($"{LayoutMismatchWarning}: {missingQuestions} من {questions.Count} سؤالًا "
                + "ليست في أماكنها. هل هي من اختبار آخر، أو طُبعت قبل تعديل الاختبار في البوابة "
                + "(ترتيب الأقسام أو عدد الأسئلة)؟ صحّحها في اختبار بقالب الورقة التي طُبعت بها، أو أعد طباعتها.");
            // The barcode and aligned image are still returned for display, but with no question
            // readings.
            return new SheetReadResult(new SheetReading(sourceName, false, Math.Round(alignment.Score, 3),
                alignment.UpsideDown,
                template.BarcodeBox is { } bb0 ? BarcodeDecoder.Decode(upright, alignment.RefToScan, reference.ToPx(bb0)) : null,
                Array.Empty<QuestionReading>(), warnings)
            { LayoutMatch = Math.Round(layoutMatch, 3) }, warped);
        }

        var options = template.AllOptions.ToList();
        // k walks the options in section→question→option order. BlankDarkness must be indexed in
        // that same order.
        var raw = new double[options.Count];
        int k = 0;
        for (int qi = 0; qi < questions.Count; qi++)
            foreach (var o in questions[qi].Options)
            {
                var rect = reference.ToPx(o.Box);
                rect.X += offsets[qi].X;
                rect.Y += offsets[qi].Y;
                // Subtracting the blank sheet's darkness cancels the printed circles and letters.
                raw[k] = Measure.Darkness(normalized, rect, 255) - reference.BlankDarkness[k];
                k++;
            }

        // Baseline = the upper tail of the ordinary options (even blank rows carry
        // print-boundary energy); marks are levels above it.
        var ordinary = new List<double>();
        {
            int o = 0;
            foreach (var q in questions)
            {
                int n = q.Options.Count;
                if (n >= 2)
                {
                    // Each question's darkest option is left out so marks do not lift the
                    // baseline. Single-option questions contribute nothing.
                    int darkest = Enumerable.Range(o, n).MaxBy(j => raw[j]);
                    ordinary.AddRange(Enumerable.Range(o, n).Where(j => j != darkest).Select(j => raw[j]));
                }
                o += q.Options.Count;
            }
        }
        var ordered = ordinary.Count > 0 ? ordinary : raw.ToList();
        // This is the 65th percentile by floor index: with 100 values it is the element at index
        // 65.
        double baseline = ordered.Order().ElementAt((int)(ordered.Count * 0.65));
        var shifted = raw.Select(v => Math.Max(0, v - baseline)).ToArray();

        // 1. Remove per-column ink bias before deciding.
        var perQuestion = new List<List<double>>();
        {
            int o = 0;
            foreach (var q in questions)
            {
                perQuestion.Add(shifted.Skip(o).Take(q.Options.Count).ToList());
                o += q.Options.Count;
            }
        }
        // This modifies perQuestion in place.
        RemoveColumnBias(template, perQuestion);

        // 2. Calibrate one model of THIS sheet's ink.
        var cal = Calibrate(perQuestion, settings);

        var readings = new List<QuestionReading>();
        int pqIndex = 0;
        foreach (var section in template.Sections)
            for (int qi = 0; qi < section.Questions.Count; qi++)
            {
                var q = section.Questions[qi];
                var fills = perQuestion[pqIndex].Select(v => Math.Round(v, 3)).ToList();

                var r = Decide(section, qi, q, fills, settings, cal);
                var dxy = offsets[pqIndex];
                readings.Add(r with
                {
                    Dx = Math.Round(dxy.X / reference.PxPerPt, 2),
                    Dy = Math.Round(dxy.Y / reference.PxPerPt, 2)
                });
                pqIndex++;
            }

        var student = template.BarcodeBox is { } bb
            ? BarcodeDecoder.Decode(upright, alignment.RefToScan, reference.ToPx(bb))
            : null;
        if (template.BarcodeBox is not null && student is null)
            warnings.Add("تعذّرت قراءة الباركود؛ أدخل رقم الطالب يدويًّا.");

        return new SheetReadResult(
            new SheetReading(sourceName, true, Math.Round(alignment.Score, 3), alignment.UpsideDown,
                student, readings, warnings) { LayoutMatch = Math.Round(layoutMatch, 3) },
            warped);
    }

    /// <summary>
    /// A page is blank when less than 0.5% of its downscaled, normalized image is
    /// darker than 150.
    /// </summary>
    private static bool IsBlankPage(Mat gray)
    {
        using var small = new Mat();
        double scale = Math.Min(1.0, 800.0 / Math.Max(gray.Width, gray.Height));
        Cv2.Resize(gray, small, new Size(0, 0), scale, scale, InterpolationFlags.Area);
        using var n = Illumination.Normalize(small, 31);
        using var ink = new Mat();
        Cv2.Threshold(n, ink, 150, 255, ThresholdTypes.BinaryInv);
        return Cv2.CountNonZero(ink) < small.Total() * 0.005;
    }

    /// <summary>
    /// Within a section, subtracts from each option column its lower-quartile ink
    /// (capped at 0.15, applied only above 0.02), clamping at 0. Only sections with at
    /// least four questions that all have the same five or more options are corrected.
    /// </summary>
    private static void RemoveColumnBias(OmrTemplate template, List<List<double>> perQuestion)
    {
        int oi = 0;
        foreach (var section in template.Sections)
        {
            int m = section.Questions.Count;
            // oi is the flat index of the section's first question.
            int nOpt = section.Questions[0].Options.Count;
            // Individual sections only: cross-section medians bias when marks concentrate.
            if (m < 4 || nOpt < 5 || !section.Questions.All(q => q.Options.Count == nOpt)) { oi += m; continue; }
            for (int j = 0; j < nOpt; j++)
            {
                // The bias is the lower quartile of column j across the section, capped at 0.15.
                // Differences of 0.02 or less are left alone.
                double bias = Math.Min(0.15, Percentile(
                    Enumerable.Range(oi, m).Select(i => perQuestion[i][j]).ToList(), 0.25));
                if (bias > 0.02)
                    for (int q = oi; q < oi + m; q++)
                        perQuestion[q][j] = Math.Max(0, perQuestion[q][j] - bias);
            }
            oi += m;
        }
    }

    /// <param name="Noise">typical ink of unmarked options after the per-column bias subtraction</param>
    /// <param name="Strong">fill level from which a single mark reads as clear</param>
    private sealed record Calibration(double Noise, double Strong);

    /// <summary>
    /// Fits the sheet's ink model: noise from the options below each question's top one,
    /// strength from the median of clearly single marks (scaled and clamped by settings).
    /// </summary>
    private static Calibration Calibrate(List<List<double>> questions, RecognitionSettings s)
    {
        var others = new List<double>();
        var scored = new List<(double Top, double SecondRaw)>();
        foreach (var fills in questions.Where(f => f.Count >= 2))
        {
            // Fills are sorted descending; everything after the top counts as noise.
            var o = fills.OrderDescending().ToList();
            others.AddRange(o.Skip(1));
            scored.Add((o[0], o[1]));
        }
        // Noise is the 75th percentile of non-top fills, or 0.03 when no question has two options.
        double noise = others.Count == 0 ? 0.03 : Percentile(others, 0.75);
        double weak = Math.Max(s.WeakFill, noise + s.NoiseMargin);
        var strengths = scored
            .Where(t => t.Top >= weak && t.Top >= 2.5 * t.SecondRaw)
            .Select(t => t.Top).ToList();
        // Fewer than three clear marks falls back to a median of 0.55.
        double strength = strengths.Count >= 3 ? Percentile(strengths, 0.5) : 0.55;
        // Math.Clamp throws when StrongFloor exceeds StrongFill.
        return new Calibration(noise, Math.Clamp(s.MarkLevelFactor * strength, s.StrongFloor, s.StrongFill));
    }

    /// <summary>Nearest-rank percentile of a list.</summary>
    private static double Percentile(List<double> values, double p)
    {
        var s = values.Order().ToList();
        // Every caller passes a non-empty list. Math.Round rounds halves to even: p = 0.75 over 7
        // values gives 4.5, which becomes index 4.
        return s[(int)Math.Clamp(Math.Round(p * (s.Count - 1)), 0, s.Count - 1)];
    }

    private static QuestionReading Decide(TemplateSection section, int qi, TemplateQuestion q,
        List<double> fills, RecognitionSettings s, Calibration cal)
    {
        // fills needs at least one entry for order[0].
        var order = Enumerable.Range(0, fills.Count).OrderByDescending(i => fills[i]).ToList();
        double top1 = fills[order[0]];
        double second = order.Count > 1 ? fills[order[1]] : 0;
        double weak = Math.Max(s.WeakFill, cal.Noise + s.NoiseMargin);
        if (top1 < weak) return new QuestionReading(section.Id, qi, q.Name, Array.Empty<int>(), fills, MarkStatus.Blank);

        // marked is in descending fill order and always includes the top option once top1 reaches
        // weak.
        var marked = order.Where(i => fills[i] >= weak && fills[i] >= s.DiscriminationRatio * top1).ToList();
        if (marked.Count >= 2) return new QuestionReading(section.Id, qi, q.Name, marked, fills, MarkStatus.Multiple);

        // A single mark is clear only when it is strong and well above the runner-up.
        var status = top1 >= cal.Strong && top1 - second >= s.MinMargin && (second < weak || second < 0.5 * top1)
            ? MarkStatus.Ok
            : MarkStatus.Doubtful;

        // Ok and Doubtful both report only the top option.
        return new QuestionReading(section.Id, qi, q.Name, new List<int> { order[0] }, fills, status);
    }
}
