/*
 * Reads the first page of a PDF whose answer bubbles are glyphs of a bubble font and turns it into
 * an OmrTemplate. PdfPig letters are split into bubble glyphs, horizontal text, barcode glyphs and
 * rotated digits. Bubbles are deduplicated, grouped into lines by vertical center and cut into
 * runs. Each run gets the nearest question number or label, and the majority side of the numbers
 * fixes the reading direction. Runs are then classified into a SectionKind with ordered options
 * and gathered into sections sorted top to bottom. Boxes are flipped so Y grows downward from the
 * page top, and non-fatal problems collect in a warnings list returned beside the template.
 */
using System.Globalization;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace OmrGrader.Core.Templates;

/// <summary>
/// يبني قالب ورقة من ملف PDF مصمم بخط فقاعات.
///
/// كل فقاعة في الورقة حرف من خط الفقاعات، وقد يُرسم الحرف نفسه أكثر من
/// مرة بنفس المركز؛ نزيل ذلك بإزالة التكرار.
/// </summary>
public static class PdfTemplateBuilder
{
    /// <summary>
    /// Throws TemplateBuildException when the file is missing, has no pages or has no bubble
    /// glyphs. Otherwise it returns the template and warnings, naming the template after the file
    /// (without extension) when no name is given.
    /// </summary>
    public static TemplateBuildResult Build(string pdfPath, string? name = null)
    {
        if (!File.Exists(pdfPath))
            throw new TemplateBuildException($"الملف غير موجود: {pdfPath}");

        // The document stays open until Build returns, so every letter is read inside this method.
        using var document = PdfDocument.Open(pdfPath);
        if (document.NumberOfPages < 1) throw new TemplateBuildException("الملف لا يحتوي صفحات.");
        var warnings = new List<string>();
        if (document.NumberOfPages > 1)
            warnings.Add($"الملف فيه {document.NumberOfPages} صفحات، وبُني القالب من الصفحة الأولى فقط.");

        // PdfPig page numbers start at 1, so this is the first page; any other pages were only
        // reported as a warning.
        var page = document.GetPage(1);
        var pageHeight = page.Height;
        // PDF boxes have a bottom-left origin; this makes Y the distance from the page top, e.g.
        // page height 842 and rectangle top 800 give Y 42, with width and height unchanged.
        BoxPt Flip(PdfRectangle r) => new(r.Left, pageHeight - r.Top, r.Width, r.Height);
        Glyph ToGlyph(Letter l) => new(l.Value, BubbleFonts.BaseName(l.FontName), Flip(l.BoundingBox));

        var letters = page.Letters;
        // Keeps bubble-font glyphs that have a visible value and are wider than 1 point, so blank
        // or zero-width glyphs never become bubbles.
        var bubbles = Deduplicate(letters
            .Where(l => BubbleFonts.IsBubbleFont(l.FontName) && !string.IsNullOrWhiteSpace(l.Value) && l.BoundingBox.Width > 1)
            .Select(ToGlyph));
        if (bubbles.Count == 0)
            throw new TemplateBuildException("لم أجد فقاعات في الملف. هل الورقة مصممة بخط فقاعات (مثل أوراق مساعد اللجان)؟");

        // Ordinary text excludes bubble and barcode fonts; it feeds the question numbers, the
        // labels and the layout code search.
        var text = letters.Where(l => !BubbleFonts.IsBubbleFont(l.FontName) && !BubbleFonts.IsBarcodeFont(l.FontName)
                                      && !string.IsNullOrWhiteSpace(l.Value)).ToList();
        var horizontal = text.Where(l => l.TextOrientation == TextOrientation.Horizontal).ToList();
        // A letter counts as a number when its first character is an ASCII digit (Value is
        // non-blank here, so [0] exists); numbers join at gaps up to 0.6 × size, labels only up to
        // 0.45 × size.
        var numbers = ClusterHorizontal(horizontal.Where(l => char.IsAsciiDigit(l.Value[0])), Flip, 0.6);
        var labels = ClusterHorizontal(horizontal.Where(l => !char.IsAsciiDigit(l.Value[0])), Flip, 0.45);

        // These upper medians are the scale for every tolerance below, so the thresholds follow
        // the sheet's bubble size.
        var medianHeight = Median(bubbles.Select(b => b.Box.Height));
        var medianWidth = Median(bubbles.Select(b => b.Box.Width));

        // الصفوف: فقاعات في نفس السطر الأفقي، ثم يُقسَّم السطر عند تغيّر
        // الخط أو حجم الفقاعة أو عند مسافة أكبر من المسافة المعتادة.
        var lines = GroupIntoLines(bubbles, 0.45 * medianHeight);
        // Runs come out line by line from top to bottom and left to right within a line.
        var runs = SplitIntoRuns(lines, medianHeight);

        // الأرقام: لكل صف أقرب رقم سؤال بجانبه، والجهة الغالبة للأرقام
        // تحدّد اتجاه القراءة. الصفوف التي بلا رقم تأخذ أقرب مسمّى.
        var direction = AssignNumbers(runs, numbers, medianHeight, medianWidth);
        // Labels are looked up only for runs that AssignNumbers left without a number, so this
        // call must come after it.
        AssignLabels(runs.Where(r => r.Number == null), labels, medianHeight, medianWidth);

        // Classify needs Number, NumberOnRight and Label already set, and fills the Kind and
        // Options that BuildSections reads.
        foreach (var run in runs)
            Classify(run, direction, warnings);

        var sections = BuildSections(runs, warnings);

        // الأرقام القصيرة فوق أول صف فيه رقم سؤال هي بيانات الورقة.
        var firstQuestionTop = runs
            .Where(r => r.Number != null)
            .Select(r => r.Box.Y)
            .DefaultIfEmpty(pageHeight)
            .Min();
        // Sheet info is numbers lying wholly above the first numbered run (or anywhere on the page
        // when no run is numbered), at most 4 characters long, read top to bottom and then in
        // reading order; negating X reverses the horizontal order for right-to-left sheets.
        var info = numbers
            .Where(n => n.Box.Bottom < firstQuestionTop && n.Text.Length <= 4)
            .OrderBy(n => n.Box.Y)
            .ThenBy(n => direction == ReadingDirection.LeftToRight ? n.Box.X : -n.Box.X)
            .Select(n => n.Text)
            .ToList();

        var barcodeLetters = letters.Where(l => BubbleFonts.IsBarcodeFont(l.FontName) && l.BoundingBox.Width > 0)
            .ToList();
        // The barcode area is the union of all barcode-font glyph boxes with positive width; with
        // none it is null and a warning is added.
        BoxPt? barcode = barcodeLetters.Count == 0
            ? null
            : BoxPt.Union(barcodeLetters.Select(l => Flip(l.BoundingBox)));
        if (barcode == null) warnings.Add("لا يوجد باركود في الورقة؛ سيُعرف الطالب من ترتيب الأوراق فقط.");

        // May be null when no three rotated digits are found.
        var layoutCode = FindLayoutCode(text, Flip);

        var template = new OmrTemplate(
            OmrTemplate.CurrentFormatVersion,
            name ?? Path.GetFileNameWithoutExtension(pdfPath),
            Path.GetFileName(pdfPath),
            page.Width, pageHeight, direction,
            layoutCode,
            info, barcode, sections);
        return new TemplateBuildResult(template, warnings);
    }

    /// <summary>
    /// قد يُرسم حرف الفقاعة أكثر من مرة بنفس المركز؛ فنُبقي حرفًا واحدًا
    /// لكل موضع.
    /// </summary>
    private static List<Glyph> Deduplicate(IEnumerable<Glyph> glyphs)
    {
        var kept = new List<Glyph>();
        // Sorting by center Y then X puts repeated copies next to each other; only the last 30
        // kept glyphs are compared, and the first copy within 1 point on both axes is the one
        // kept.
        foreach (var g in glyphs.OrderBy(g => g.Box.CenterY).ThenBy(g => g.Box.CenterX))
        {
            var duplicate = kept.Count > 0 && kept.Skip(Math.Max(0, kept.Count - 30)).Any(o =>
                Math.Abs(o.Box.CenterX - g.Box.CenterX) < 1 && Math.Abs(o.Box.CenterY - g.Box.CenterY) < 1);
            if (!duplicate) kept.Add(g);
        }
        return kept;
    }

    /// <summary>يجمع الفقاعات في أسطر حسب المركز الرأسي.</summary>
    private static List<List<Glyph>> GroupIntoLines(List<Glyph> bubbles, double tolerance)
    {
        var lines = new List<List<Glyph>>();
        var centers = new List<double>();
        // Each bubble, in order of center Y, is compared only with the running center of the most
        // recent line, so a line can never be reopened later.
        foreach (var b in bubbles.OrderBy(b => b.Box.CenterY))
        {
            if (lines.Count > 0 && Math.Abs(b.Box.CenterY - centers[^1]) <= tolerance)
            {
                lines[^1].Add(b);
                // The line center is the average of its members, e.g. 100 and 101 give 100.5, so a
                // bubble at 104 still joins when the tolerance is 4.5.
                centers[^1] = lines[^1].Average(x => x.Box.CenterY);
            }
            else
            {
                lines.Add([b]);
                centers.Add(b.Box.CenterY);
            }
        }
        return lines;
    }

    /// <summary>
    /// يقسم السطر إلى صفوف، ويفصل عند: تغيّر خط الفقاعة، أو مسافة أكبر
    /// من المسافة المعتادة، أو تغيّر في حجم الفقاعة.
    /// </summary>
    private static List<Run> SplitIntoRuns(List<List<Glyph>> lines, double medianHeight)
    {
        var runs = new List<Run>();
        foreach (var line in lines)
        {
            var ordered = line.OrderBy(b => b.Box.CenterX).ToList();
            // The tightest spacing between neighboring same-font bubbles is taken as the line's
            // normal pitch; with no such pair it is MaxValue and the spacing test never splits.
            var gaps = new List<double>();
            for (var i = 1; i < ordered.Count; i++)
                if (ordered[i].Font == ordered[i - 1].Font)
                    gaps.Add(ordered[i].Box.CenterX - ordered[i - 1].Box.CenterX);
            var tight = gaps.Count > 0 ? gaps.Min() : double.MaxValue;

            // GroupIntoLines never produces an empty line, so ordered[0] always exists.
            var current = new List<Glyph> { ordered[0] };
            for (var i = 1; i < ordered.Count; i++)
            {
                var prev = ordered[i - 1];
                var next = ordered[i];
                var gap = next.Box.CenterX - prev.Box.CenterX;
                // Splits on a font change, a height difference above 0.2 × median height, or a gap
                // above 1.45 × pitch, e.g. a pitch of 14 splits at gaps over 20.3.
                var newRun = next.Font != prev.Font
                          || Math.Abs(next.Box.Height - prev.Box.Height) > 0.2 * medianHeight
                          || gap > 1.45 * tight;
                if (newRun)
                {
                    runs.Add(new Run(current));
                    current = [];
                }
                current.Add(next);
            }
            runs.Add(new Run(current));
        }
        return runs;
    }

    /// <summary>
    /// يحدّد اتجاه القراءة من الجهة التي يقع فيها أقرب رقم لأغلب الصفوف،
    /// ثم يعطي كل صف أقرب رقم في تلك الجهة، مع إمكان الجهة الأخرى بكلفة
    /// أعلى. لا يُعطى الرقم الواحد لأكثر من صف.
    /// </summary>
    private static ReadingDirection AssignNumbers(
        List<Run> runs, List<TextItem> numbers, double medianHeight, double medianWidth)
    {
        // With a median bubble width of 10 a number may sit at most 32 points from the run.
        var maxGap = 3.2 * medianWidth;
        var pairs = new List<(Run Run, TextItem Number, double Gap, bool OnRight)>();
        foreach (var run in runs)
            foreach (var number in numbers)
            {
                // A number must be vertically aligned with the run within 0.6 × median height to
                // be considered on either side.
                if (Math.Abs(number.Box.CenterY - run.Box.CenterY) > 0.6 * medianHeight) continue;
                var rightGap = number.Box.X - run.Box.Right;
                var leftGap = run.Box.X - number.Box.Right;
                // The −2 lower bound lets a number slightly overlap the run edge; each candidate
                // records which side it is on.
                if (rightGap >= -2 && rightGap <= maxGap) pairs.Add((run, number, rightGap, OnRight: true));
                if (leftGap >= -2 && leftGap <= maxGap) pairs.Add((run, number, leftGap, OnRight: false));
            }

        var votesForRight = 0;
        var votesForLeft = 0;
        // Each run votes with its single nearest candidate; runs with no candidate do not vote,
        // and a tie or no votes gives right-to-left.
        foreach (var group in pairs.GroupBy(p => p.Run))
            if (group.MinBy(p => p.Gap).OnRight) votesForRight++; else votesForLeft++;
        var direction = votesForRight >= votesForLeft
            ? ReadingDirection.RightToLeft
            : ReadingDirection.LeftToRight;

        var preferRight = direction == ReadingDirection.RightToLeft;
        var usedRuns = new HashSet<Run>();
        var usedNumbers = new HashSet<TextItem>();
        // Greedy matching by distance: adding 1000 to other-side gaps makes preferred-side pairs
        // sort first whenever gaps stay under 1000 points, and each run and each number are used
        // at most once.
        foreach (var p in pairs.OrderBy(p => p.Gap + (p.OnRight == preferRight ? 0 : 1000)))
        {
            if (usedRuns.Contains(p.Run) || usedNumbers.Contains(p.Number)) continue;
            // A text that int.TryParse rejects is skipped without being marked used, so the run
            // can still take a farther pair.
            if (!int.TryParse(p.Number.Text, out var value)) continue;
            p.Run.Number = value;
            p.Run.NumberOnRight = p.OnRight;
            usedRuns.Add(p.Run);
            usedNumbers.Add(p.Number);
        }
        return direction;
    }

    /// <summary>
    /// مسمّى الصف: أقرب نص غير رقمي في نفس السطر على أي من جهتَيه.
    /// </summary>
    private static void AssignLabels(
        IEnumerable<Run> runs, List<TextItem> labels, double medianHeight, double medianWidth)
    {
        // The gap is the larger of the two side gaps, which is the real distance on the side where
        // the label lies; labels within 0.7 × median height vertically and from −2 to 8 × median
        // width away qualify, the nearest wins, and null means none.
        foreach (var run in runs)
            run.Label = labels
                .Where(l => Math.Abs(l.Box.CenterY - run.Box.CenterY) <= 0.7 * medianHeight)
                .Select(l => (Item: l, Gap: Math.Max(l.Box.X - run.Box.Right, run.Box.X - l.Box.Right)))
                .Where(x => x.Gap >= -2 && x.Gap <= 8 * medianWidth)
                .OrderBy(x => x.Gap)
                .Select(x => x.Item)
                .FirstOrDefault();
    }

    /// <summary>
    /// Fills Options in reading order and picks the run's Kind from its bubble values and count.
    /// </summary>
    private static void Classify(Run run, ReadingDirection direction, List<string> warnings)
    {
        // تُرتّب الخيارات بدءًا من الجهة التي يقع فيها رقم السؤال أو مسمّاه.
        var bubblesAreOnTheLeft = run.Number != null
            ? run.NumberOnRight
            : run.Label != null ? run.Label.Box.CenterX > run.Box.CenterX : direction == ReadingDirection.RightToLeft;
        // When the number or label is to the right, options start from the rightmost bubble and go
        // left; with neither, right-to-left sheets start from the right too.
        var bubbles = bubblesAreOnTheLeft
            ? run.Bubbles.OrderByDescending(b => b.Box.CenterX).ToList()
            : run.Bubbles.OrderBy(b => b.Box.CenterX).ToList();

        // إذا كانت أغلب الفقاعات أرقامًا فالصف خانات درجات.
        var values = bubbles.Select(b => BubbleFonts.NumericValue(b.Font, b.Value)).ToList();
        var numericCount = values.Count(v => v != null);
        // At least 60% of bubbles, rounded up, must have a numeric value, e.g. 3 of 5, and no
        // bubble may use the handwriting font.
        if (numericCount >= Math.Ceiling(bubbles.Count * 0.6) && bubbles.All(b => b.Font != BubbleFonts.Handwriting))
        {
            var filled = FillMissingValues(values);
            run.Options = bubbles.Select((b, i) => new TemplateOption(FormatValue(filled[i]), filled[i], b.Box)).ToList();
            var fractional = filled.Any(v => v % 1 != 0);
            // Numbered runs become Essay when any value is fractional, Completion for exactly two
            // bubbles with max ≤ 1 (e.g. 0 and 1), otherwise Score; unnumbered runs are Practical
            // with 5 or more bubbles, otherwise Score.
            run.Kind = run.Number != null
                ? fractional ? SectionKind.Essay : filled.Max() <= 1 && bubbles.Count == 2 ? SectionKind.Completion : SectionKind.Score
                : bubbles.Count >= 5 ? SectionKind.Practical : SectionKind.Score;
            return;
        }

        // Non-numeric options keep the glyph as their label only when it is a letter label,
        // otherwise an empty label, and carry no value.
        run.Options = bubbles.Select(b => new TemplateOption(
            BubbleFonts.IsLetterLabel(b.Value) ? b.Value : "",
            null, b.Box)).ToList();
        // Numbered runs by bubble count: 1 Flag, 2 TrueFalse, 3 to 5 MultipleChoice, 6 or more
        // Matching; unnumbered runs are Flag for one bubble, otherwise TestVersion.
        if (run.Number != null)
            run.Kind = bubbles.Count switch
            {
                1 => SectionKind.Flag,
                2 => SectionKind.TrueFalse,
                <= 5 => SectionKind.MultipleChoice,
                _ => SectionKind.Matching,
            };
        else
            run.Kind = bubbles.Count == 1 ? SectionKind.Flag : SectionKind.TestVersion;

        if (run.Kind == SectionKind.TestVersion
            && run.Options.Any(o => o.Label == ""))
            warnings.Add("بعض فقاعات النموذج بلا حروف؛ سُمّيت بالترتيب.");
    }

    /// <summary>
    /// يملأ القيم الناقصة بمتوسط أقرب قيمتَين معروفتَين حولها، أو بإحداهما،
    /// أو بترتيب الفقاعة إن لم تُعرف أي قيمة.
    /// </summary>
    private static List<double> FillMissingValues(List<double?> values)
    {
        var filled = new List<double>(values.Count);
        for (var i = 0; i < values.Count; i++)
        {
            // Neighbors are looked up in the original values, so [1, null, null, 4] fills both
            // gaps with 2.5, [null, 2] gives 2, and all-null gives the indexes 0, 1, ….
            if (values[i] is { } known) { filled.Add(known); continue; }
            var previous = values.Take(i).LastOrDefault(x => x.HasValue);
            var next = values.Skip(i + 1).FirstOrDefault(x => x.HasValue);
            filled.Add(previous is not null && next is not null
                ? (previous.Value + next.Value) / 2
                : previous ?? next ?? i);
        }
        return filled;
    }

    /// <summary>
    /// Up to two decimals with a dot: 2 gives "2", 0.5 gives "0.5", 0.333 gives "0.33".
    /// </summary>
    private static string FormatValue(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>يبني مقاطع القالب من الصفوف المصنّفة حسب الموقع العمودي.</summary>
    private static List<TemplateSection> BuildSections(List<Run> runs, List<string> warnings)
    {
        // Each section is paired with its top Y so the final list can be ordered by position on
        // the page.
        var sections = new List<(double Top, TemplateSection Section)>();

        // مقطع علامات الورقة (الغياب والغش).
        var flagRuns = runs.Where(r => r.Kind == SectionKind.Flag).OrderBy(r => r.Box.Y).ToList();
        if (flagRuns.Count > 0)
        {
            var questions = flagRuns.Select((r, i) => new TemplateQuestion(
                r.Number, FlagName(r, i), r.Options)).ToList();
            sections.Add((flagRuns.Min(r => r.Box.Y), new TemplateSection("flags", SectionKind.Flag, Titles[SectionKind.Flag], questions)));
        }

        // صفوف بلا رقم: النموذج ثم العملي، وكل صف منها مقطع مستقل.
        foreach (var kind in new[] { SectionKind.TestVersion, SectionKind.Practical })
        {
            // Each TestVersion or Practical run is its own section, indexed by vertical order so
            // ids and titles gain a suffix from the second one on.
            var orphans = runs.Where(r => r.Kind == kind).OrderBy(r => r.Box.Y)
                .Select((r, i) => (Run: r, Index: i)).ToList();
            foreach (var (run, index) in orphans)
            {
                // للعملي يُستعمل نص مسمّاه إن لم يكن مجرد كلمة "عملي".
                var label = kind == SectionKind.Practical && run.Label != null
                            && !LooksLike(run.Label.Text, "عملي", "Practical", "Pratical")
                    ? run.Label.Text : Titles[kind];
                var question = new TemplateQuestion(null, label, run.Options);
                sections.Add((
                    run.Box.Y,
                    new TemplateSection(SectionId(kind, index), kind, index == 0 ? Titles[kind] : $"{Titles[kind]} {index + 1}", [question])));
            }
        }

        // صفوف مرقّمة: تُجمع في مقطع واحد، ويبدأ مقطع جديد إذا تكرر رقم
        // سؤال.
        foreach (var kind in new[] { SectionKind.TrueFalse, SectionKind.MultipleChoice, SectionKind.Matching,
                                     SectionKind.Essay, SectionKind.Completion, SectionKind.Score })
        {
            // Among these kinds, only Score can come from an unnumbered run.
            var all = runs.Where(r => r.Kind == kind).ToList();
            if (all.Count == 0) continue;
            // الصفوف بلا رقم تُضم إلى آخر مقطع وتُرقّم بعد آخر رقم فيه.
            var withoutNumber = all.Where(r => r.Number == null).ToList();
            if (withoutNumber.Count > 0)
                warnings.Add($"{Titles[kind]}: {withoutNumber.Count} صفًّا بلا رقم سؤال؛ رُقّمت بعد آخر رقم.");
            var groups = new List<List<Run>>();
            // Each run, taken top to bottom, joins the first group that lacks its number, so
            // numbers 1, 2, 3, 1, 2 give groups [1, 2, 3] and [1, 2].
            foreach (var r in all.Where(r => r.Number != null).OrderBy(r => r.Box.Y)
                                  .ThenBy(r => r.Number))
            {
                var group = groups.FirstOrDefault(g => g.All(x => x.Number != r.Number));
                if (group == null) groups.Add(group = []);
                group.Add(r);
            }
            // Ensures a group exists when every run is unnumbered, so those runs still get a
            // section.
            if (groups.Count == 0) groups.Add([]);
            groups[^1].AddRange(withoutNumber);
            for (var gi = 0; gi < groups.Count; gi++)
            {
                var g = groups[gi];
                // Numbering continues from the group's highest number, or 0; unnumbered runs sort
                // last by Y, and ++next runs before the label is formed, so with numbers 1 to 4
                // two extra rows become 5 and 6.
                var next = g.Where(r => r.Number != null).Select(r => r.Number!.Value).DefaultIfEmpty(0).Max();
                var items = g.OrderBy(r => r.Number ?? int.MaxValue).ThenBy(r => r.Box.Y)
                    .Select(r => new TemplateQuestion(r.Number ?? ++next, (r.Number ?? next).ToString(), r.Options))
                    .ToList();
                var numbers = items.Select(q => q.Number!.Value).ToList();
                // Warns unless numbers run from 1 to the question count, e.g. 2 to 5 over four
                // questions.
                if (numbers.Min() != 1 || numbers.Max() != numbers.Count)
                    warnings.Add($"{Titles[kind]}: الأرقام من {numbers.Min()} إلى {numbers.Max()} وعددها {numbers.Count} — تحقّق من الترقيم.");
                var title = gi == 0 ? Titles[kind] : $"{Titles[kind]} {gi + 1}";
                sections.Add((g.Min(r => r.Box.Y), new TemplateSection(SectionId(kind, gi), kind, title, items)));
            }
        }

        // OrderBy is stable, so sections sharing a top keep the order they were added in.
        return sections.OrderBy(s => s.Top).Select(s => s.Section).ToList();
    }

    private static string SectionId(SectionKind kind, int index)
        => $"{char.ToLowerInvariant(kind.ToString()[0]) + kind.ToString()[1..]}{(index == 0 ? "" : $"-{index + 1}")}";

    private static string FlagName(Run run, int index)
    {
        // Label keywords win; otherwise the first flag row is treated as absence, the second as
        // cheating and later rows are numbered.
        if (run.Label is { } label)
        {
            if (LooksLike(label.Text, "غياب", "غائب", "Absent")) return "غياب";
            if (LooksLike(label.Text, "غاش", "غش", "Cheat")) return "غاش";
        }
        return index switch { 1 => "غاش", 0 => "غياب", _ => $"علامة {index + 1}" };
    }

    /// <summary>يطابق النص المستخرج ونسخته المعكوسة، لأن حروف النص العربي
    /// قد تُستخرج بترتيب معكوس.</summary>
    private static bool LooksLike(string text, params string[] keywords)
    {
        // Reverses character by character, then matches either form ordinally ignoring case.
        var reversed = new string(text.Reverse().ToArray());
        return keywords.Any(k => text.Contains(k, StringComparison.OrdinalIgnoreCase)
                                 || reversed.Contains(k, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>يجمع الحروف الأفقية المتجاورة في كلمات (أرقام/مسمّيات).</summary>
    private static List<TextItem> ClusterHorizontal(
        IEnumerable<Letter> letters, Func<PdfRectangle, BoxPt> toBox, double joinFactor)
    {
        // Center Y is bucketed to 2 points so letters on one line sort together by X, and each
        // chain starts from its leftmost unused letter.
        var items = letters.Select(l => (Letter: l, Box: toBox(l.BoundingBox)))
            .OrderBy(x => Math.Round(x.Box.CenterY / 2)).ThenBy(x => x.Box.X)
            .ToList();
        var result = new List<TextItem>();
        var used = new bool[items.Count];
        for (var i = 0; i < items.Count; i++)
        {
            if (used[i]) continue;
            used[i] = true;
            var chain = new List<(Letter Letter, BoxPt Box)> { items[i] };
            var extended = true;
            while (extended)
            {
                extended = false;
                var last = chain[^1];
                // The join scale is the larger of point size and box height, e.g. size 10 with
                // factor 0.6 allows gaps up to 6 points and a vertical offset up to 3.5.
                var size = Math.Max(last.Letter.PointSize, last.Box.Height);
                // The whole list is scanned for the first unused letter to the right of the
                // chain's last letter; after each join the scan restarts until nothing more fits.
                for (var j = 0; j < items.Count; j++)
                {
                    if (used[j]) continue;
                    var candidate = items[j];
                    var gap = candidate.Box.X - last.Box.Right;
                    if (gap >= -1 && gap <= joinFactor * size
                        && Math.Abs(candidate.Box.CenterY - last.Box.CenterY) <= 0.35 * size)
                    {
                        used[j] = true;
                        chain.Add(candidate);
                        extended = true;
                        break;
                    }
                }
            }
            var text = string.Concat(chain.Select(g => g.Letter.Value));
            result.Add(new TextItem(text, BoxPt.Union(chain.Select(g => g.Box))));
        }
        return result;
    }

    /// <summary>
    /// رمز التخطيط: ثلاثة أرقام متقاربة مكتوبة بغير الاتجاه الأفقي، تُقرأ
    /// بترتيبها على خط الأساس.
    /// </summary>
    private static string? FindLayoutCode(List<Letter> textLetters, Func<PdfRectangle, BoxPt> toBox)
    {
        var digits = textLetters.Where(l => l.TextOrientation != TextOrientation.Horizontal
                                            && char.IsAsciiDigit(l.Value[0])).ToList();
        if (digits.Count == 0) return null;

        // تُجمع الأرقام المتقاربة في مجموعات، وتُفضَّل المجموعات ذات
        // الأرقام الثلاثة.
        var clusters = new List<List<Letter>>();
        foreach (var l in digits)
        {
            var box = toBox(l.BoundingBox);
            // A digit joins the first cluster holding a member whose center is within a Manhattan
            // distance of 2.5 × max(point size, 6), e.g. 20 points for an 8-point font; clusters
            // are never merged later.
            var cluster = clusters.FirstOrDefault(g => g.Any(o =>
            {
                var p = toBox(o.BoundingBox);
                return Math.Abs(p.CenterX - box.CenterX) + Math.Abs(p.CenterY - box.CenterY)
                       < 2.5 * Math.Max(l.PointSize, 6);
            }));
            if (cluster is null) clusters.Add([l]);
            else cluster.Add(l);
        }
        // Ordering by a bool descending puts three-digit clusters first, and the first cluster
        // whose text has three characters is returned.
        foreach (var cluster in clusters.OrderByDescending(g => g.Count == 3))
        {
            var start = cluster[0].StartBaseLine;
            var end = cluster[0].EndBaseLine;
            // The first digit's baseline gives the writing direction; sorting by projection onto
            // it orders rotated digits along the text.
            var dx = end.X - start.X;
            var dy = end.Y - start.Y;
            var value = string.Concat(cluster.OrderBy(l => l.StartBaseLine.X * dx + l.StartBaseLine.Y * dy).Select(l => l.Value));
            if (value.Length == 3) return value;
        }
        return null;
    }

    private static double Median(IEnumerable<double> values)
    {
        var sorted = values.OrderBy(v => v).ToList();
        // Returns the upper middle value for even counts, e.g. [1, 2, 3, 4] gives 3, and 0 when
        // empty.
        return sorted.Count == 0 ? 0 : sorted[sorted.Count / 2];
    }

    /// <summary>
    /// A bubble glyph with its character, base font name and flipped box.
    /// </summary>
    private sealed record Glyph(string Value, string Font, BoxPt Box);

    private sealed record TextItem(string Text, BoxPt Box);

    /// <summary>
    /// A mutable row whose Number, NumberOnRight and Label are set during assignment and whose Kind
    /// and Options are set by Classify; as a class without overridden equality it is compared by
    /// reference in HashSet and GroupBy.
    /// </summary>
    private sealed class Run
    {
        public Run(List<Glyph> bubbles)
        {
            Bubbles = bubbles;
            // Runs are never built from an empty list, so the union and Bubbles[0] always have an
            // element.
            Box = BoxPt.Union(bubbles.Select(b => b.Box));
            Options = [];
        }

        public List<Glyph> Bubbles { get; }
        public BoxPt Box { get; }
        /// <summary>
        /// Runs split on every font change, so the first bubble's font is the font of the whole
        /// run.
        /// </summary>
        public string Font => Bubbles[0].Font;
        public int? Number { get; set; }
        public bool NumberOnRight { get; set; }
        public TextItem? Label { get; set; }
        public SectionKind Kind { get; set; }
        public List<TemplateOption> Options { get; set; }
    }

    /// <summary>
    /// Display titles used for section titles, default labels and warnings; each kind this builder
    /// produces has an entry.
    /// </summary>
    private static readonly Dictionary<SectionKind, string> Titles = new()
    {
        [SectionKind.Flag] = "علامات الورقة",
        [SectionKind.TestVersion] = "النموذج",
        [SectionKind.TrueFalse] = "صواب وخطأ",
        [SectionKind.MultipleChoice] = "اختيار من متعدد",
        [SectionKind.Matching] = "مزاوجة",
        [SectionKind.Essay] = "مقالية",
        [SectionKind.Completion] = "إكمال",
        [SectionKind.Practical] = "العملي",
        [SectionKind.Score] = "درجات أخرى",
    };
}
