/*
 * Builds the list of review cases for an exam and renders them as a PDF for the teacher to work
 * through before grades are approved. Collect walks the scanned sheets in scan order and checks
 * each one for problems: blank pages, misalignment, student numbers, answer-key counts, version
 * letters, flagged marks and unanswered questions. It then adds one case for each roster student
 * without a sheet. Collect calls VersionIssue for the version-letter checks and CropQuestion to
 * cut a PNG close-up from the sheet image. WritePdf takes the list Collect returned and looks up
 * each row's heading in Titles.
 */
using OmrGrader.Core.Data;
using OmrGrader.Core.Grading;
using OmrGrader.Core.Imaging;
using OmrGrader.Core.Recognition;
using OmrGrader.Core.Templates;
using OpenCvSharp;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace OmrGrader.Core.Export;

/// <summary>The cases to settle before grades are approved. Each sheet can produce several.</summary>
public enum ReviewCaseKind
{
    /// <summary>
    /// WritePdf reads titles with the Titles indexer, which throws KeyNotFoundException for a
    /// missing key, so every member added here needs an entry there.
    /// </summary>
    NoKey,
    NotAligned,
    BlankPage,
    MissingStudentId,
    UnknownStudent,
    DuplicateStudent,
    Version,
    MultipleMarks,
    Doubtful,
    KeyMultiple,
    KeyCount,
    BlankSheet,
    Absent,
    Cheat,
    /// <summary>
    /// The only kind Collect adds as an informational note alongside BlankPage, Absent and Cheat;
    /// the others it adds with NeedsDecision true.
    /// </summary>
    Unanswered,
    /// <summary>
    /// WritePdf keeps these out of the main table and lists them in their own roster table.
    /// </summary>
    MissingSheet,
}

/// <summary>Lists everything that needs the teacher's attention before grades are exported: unread or
/// colliding student numbers, colliding versions, uncertain marks, blank sheets, and students on the
/// roster with no paper at all. Uncertain answers come with the close-up of the question so the teacher
/// sees the actual shading.</summary>
public static class ReviewReport
{
    /// <summary>
    /// Cases come out in a fixed order: an optional NoKey case first, then each sheet's cases in
    /// scan order, then the MissingSheet cases. With withCrops false no image is read and every
    /// Crop stays null.
    /// </summary>
    public static IReadOnlyList<ReviewCase> Collect(ExamSession session, IReadOnlyList<StudentResult> results, bool withCrops = true)
    {
        var template = session.Template.Template;
        var sections = template.Sections.ToDictionary(s => s.Id);
        var roster = session.Roster;
        var cases = new List<ReviewCase>();
        // Sorting by Order fixes the report order and also decides which key VersionIssue treats
        // as the first one.
        var sheets = session.Exam.Sheets.OrderBy(s => s.Order).ToList();
        // This case belongs to no sheet, so it has a null order and an empty label.
        if (!sheets.Any(s => s.Role == SheetRole.Key))
        {
            cases.Add(new ReviewCase(null, "", ReviewCaseKind.NoKey, "لم تُمسح ورقة المعلم (مفتاح الإجابة) أو لم تُقرأ، فلا تُحسب الدرجات.", true));
        }

        // One grader serves both the key-count check and the version checks for every sheet.
        var grader = new Grader(template, session.Exam.Scheme);
        // Only student sheets with a read number count, so several unread sheets are not reported
        // as duplicates. For example, student numbers A, B, A give {A}, and both A sheets get a
        // DuplicateStudent case.
        var doubleScanned = sheets
            .Where(s => s.Role == SheetRole.Student && s.StudentId != "")
            .GroupBy(s => s.StudentId)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet();

        foreach (var sheet in sheets)
        {
            string label = Label(sheet, roster);
            // This is null when no result matches the sheet; the null-conditional checks below
            // then add nothing for status or blanks.
            var result = results.FirstOrDefault(r => r.Sheet.Id == sheet.Id);
            // This runs before the role test, so even an ignored sheet that is a blank page gets a
            // note; continue skips every later check for it.
            if (sheet.Reading.IsBlankPage)
            {
                cases.Add(new ReviewCase(sheet.Order, label, ReviewCaseKind.BlankPage,
                    "صفحة بيضاء مُسح ظهرها، واستُبعدت. تأكد أن كل ورقة طالب مُسحت من وجهها.", false));
                continue;
            }
            if (sheet.Role == SheetRole.Ignored)
            {
                continue;
            }
            // The reader's own layout-mismatch warning (the first one with that prefix) is used
            // when there is one; otherwise a generic message is shown. No further checks run on an
            // unaligned sheet.
            if (!sheet.Reading.Aligned)
            {
                cases.Add(new ReviewCase(sheet.Order, label, ReviewCaseKind.NotAligned,
                    sheet.Reading.Warnings.FirstOrDefault(w => w.StartsWith(SheetReader.LayoutMismatchWarning))
                        ?? "لم تُطابق على شكل الورقة: هل هي من اختبار آخر أو تالفة؟ أعد مسحها أو استبعدها.", true));
                continue;
            }

            if (sheet.Role == SheetRole.Student)
            {
                // The unknown-number check runs only when a roster exists and a number was read.
                if (sheet.StudentId == "")
                {
                    cases.Add(new ReviewCase(sheet.Order, label, ReviewCaseKind.MissingStudentId,
                        "اكتب رقم الطالب في خانة «رقم الطالب».", true));
                }
                else if (roster is not null && roster.Find(sheet.StudentId) is null)
                {
                    cases.Add(new ReviewCase(sheet.Order, label, ReviewCaseKind.UnknownStudent,
                        "الرقم " + sheet.StudentId + " غير موجود في قائمة الطلاب.", true));
                }

                // This is independent of the checks above, so a number that is both unknown and
                // repeated yields two cases. An empty number never matches, because empty numbers
                // were excluded from the set.
                if (doubleScanned.Contains(sheet.StudentId))
                {
                    cases.Add(new ReviewCase(sheet.Order, label, ReviewCaseKind.DuplicateStudent,
                        "الرقم " + sheet.StudentId + " على أكثر من ورقة: تحقّق أيهما الصحيحة.", true));
                }

                // Absent and Cheat are notes (NeedsDecision false), and only one of them is added.
                if (result?.Status == StudentStatus.Absent)
                {
                    cases.Add(new ReviewCase(sheet.Order, label, ReviewCaseKind.Absent, "مظلَّل «غياب»، فدرجته صفر.", false));
                }
                else if (result?.Status == StudentStatus.Cheat)
                {
                    cases.Add(new ReviewCase(sheet.Order, label, ReviewCaseKind.Cheat, "مظلَّل «غاش».", false));
                }
            }

            if (sheet.Role == SheetRole.Key)
            {
                // Each issue the grader reports becomes its own case, carrying the section title
                // through a with-expression.
                foreach (var (section, text) in grader.KeyCountIssues(sheet))
                {
                    cases.Add(new ReviewCase(sheet.Order, label, ReviewCaseKind.KeyCount, text, true) with { Section = section.Title });
                }
            }
            // The pattern holds only when a result exists and is marked blank.
            if (sheet.Role == SheetRole.Student && result is { IsBlank: true })
            {
                cases.Add(new ReviewCase(sheet.Order, label, ReviewCaseKind.BlankSheet,
                    "لم يظلّل شيئًا في أي سؤال: إن كان غائبًا فظلّل «غائب» في صورة ورقته، أو استبعد الورقة.", true));
            }

            // VersionIssue returns null when VersionSection is null, so the null-forgiving
            // operator below holds whenever text comes back.
            if (VersionIssue(grader, sheet, sheets) is { } versionText)
            {
                var versionSection = grader.VersionSection!;
                // These are the shaded option indices of the first question in the version
                // section. For example, indices [0, 2] produce the labels of options 0 and 2
                // joined with " + ".
                var picked = sheet.Selected(versionSection.Id, 0);
                cases.Add(new ReviewCase(sheet.Order, label, ReviewCaseKind.Version, versionText, true)
                {
                    Section = versionSection.Title,
                    Question = versionSection.Questions[0].Name,
                    Reading = picked.Count == 0 ? "لا شيء" : string.Join(" + ", picked.Select(i => versionSection.Questions[0].Options[i].Label)),
                });
            }

            // A question stays in the report only while it needs review and has no teacher
            // override under its section-and-index key; once it is overridden it drops out.
            var flagged = sheet.Reading.Questions
                .Where(q => q.NeedsReview && !sheet.Overrides.ContainsKey(ExamSheet.Key(q.SectionId, q.QuestionIndex)))
                .ToList();
            // The sheet image is loaded only when crops are wanted, something is flagged and the
            // file exists. Otherwise Crop stays null and the row shows the explanation text.
            Mat? aligned = null;
            if (withCrops && flagged.Count > 0)
            {
                var path = session.ImagePath(sheet);
                if (path is not null && File.Exists(path))
                {
                    aligned = ImageLoader.ReadGray(path);
                }
            }
            // The finally block releases the loaded image even if cropping throws.
            try
            {
                foreach (var q in flagged)
                {
                    var section = sections[q.SectionId];
                    var options = section.Questions[q.QuestionIndex].Options;
                    string reading = q.Selected.Count == 0 ? "لا شيء" : string.Join(" + ", q.Selected.Select(i => options[i].Label));
                    bool isKey = sheet.Role == SheetRole.Key;
                    // On a key sheet, multiple marks give KeyMultiple. On a student sheet,
                    // multiple marks give MultipleMarks. Every other flagged status on either kind
                    // of sheet falls to Doubtful.
                    var kind = isKey && q.Status == MarkStatus.Multiple ? ReviewCaseKind.KeyMultiple
                        : q.Status == MarkStatus.Multiple ? ReviewCaseKind.MultipleMarks
                        : ReviewCaseKind.Doubtful;
                    // The messages follow the same branches: all of a key's marks are accepted, an
                    // unclear key mark is only reported, a student's multiple marks score nothing
                    // until decided, and for other doubts the darkest mark was used.
                    string explanation = isKey && q.Status == MarkStatus.Multiple ? "في ورقة المعلم أكثر من إجابة، فستُقبل كلها صحيحة."
                        : isKey ? "تظليل غير واضح في ورقة المعلم."
                        : q.Status == MarkStatus.Multiple ? "لا يُحسب السؤال حتى يقرر المعلم."
                        : "اعتمد البرنامج الأغمق؛ تحقّق منه.";
                    cases.Add(new ReviewCase(sheet.Order, isKey ? "ورقة المعلم" : label, kind, explanation, true)
                    {
                        Section = section.Title,
                        Question = q.QuestionName,
                        Reading = reading,
                        Crop = aligned is null ? null : CropQuestion(aligned, template, section, q),
                    });
                }

                // Unanswered questions are a note rather than a decision.
                if (result is { UnansweredCount: > 0, IsBlank: false } and { Status: StudentStatus.Present or StudentStatus.Cheat })
                {
                    // Blank sheets already have a BlankSheet case, and absent students are
                    // excluded. One case is made per section, its question names joined with an
                    // Arabic comma; for example, Q3 and Q7 in one section give a single case
                    // listing both.
                    foreach (var group in result.Questions.Where(x => x.Unanswered).GroupBy(x => x.SectionId))
                    {
                        cases.Add(new ReviewCase(sheet.Order, label, ReviewCaseKind.Unanswered, "للعلم: لم يظلّل الطالب شيئًا.", false)
                        {
                            Section = sections[group.Key].Title,
                            Question = string.Join("، ", group.Select(x => x.Name)),
                        });
                    }
                }
            }
            finally
            {
                aligned?.Dispose();
            }
        }

        // Students on the roster whose paper was never scanned: absences, forgotten sheets.
        if (roster is not null)
        {
            // Sheets of any role with a read number count here. Numbers the roster cannot find
            // resolve to null and are dropped by OfType.
            var scannedStudents = sheets
                .Where(s => s.StudentId != "")
                .Select(s => roster.Find(s.StudentId))
                .OfType<Student>()
                .ToHashSet();
            // Each roster student with no matching sheet gets a case with a null order and their
            // name as the label. The details join whichever of identity, seat, committee and class
            // are non-empty, using " · ".
            foreach (var missing in roster.Students.Where(st => !scannedStudents.Contains(st)))
            {
                cases.Add(new ReviewCase(null, missing.Name, ReviewCaseKind.MissingSheet,
                    string.Join(" · ", new[] { missing.Id != "" ? "الهوية " + missing.Id : "", missing.Seat != "" ? "الجلوس " + missing.Seat : "", missing.Committee, missing.ClassName }.Where(x => x != "")), true));
            }
        }

        // NoKey and MissingSheet cases have no SheetOrder; the rest carry the order of the sheet
        // they came from.
        return cases;
    }

    /// <summary>When several answer keys are scanned, every sheet must say which one to use; a student who
    /// shaded nothing (or shaded more than one) got graded with the first key, which is not what to approve
    /// silently. Returns the question to ask, or null.</summary>
    public static string? VersionIssue(Grader grader, ExamSheet sheet, IReadOnlyList<ExamSheet> sheets)
    {
        // With no version section there is nothing to choose between, and unaligned sheets already
        // have a NotAligned case.
        var versionSection = grader.VersionSection;
        if (versionSection is null || !sheet.Reading.Aligned)
        {
            return null;
        }
        // These are the key sheets' version letters in scan order; an entry is null for a key
        // whose letter was not read. versions[0] names the key that ungraded students fall back
        // to.
        var versions = sheets.Where(s => s.Role == SheetRole.Key).OrderBy(s => s.Order).Select(grader.VersionOf).ToList();
        if (versions.Count == 0)
        {
            return null;
        }
        // marks counts the shaded options of the version question and tells "none shaded" apart
        // from "several shaded" when chosen is null.
        string? chosen = grader.VersionOf(sheet);
        int marks = sheet.Selected(versionSection.Id, 0).Count;
        // A key without a letter is a problem only when there are at least two keys. The message
        // depends on whether it has at most one mark or several.
        if (sheet.Role == SheetRole.Key)
        {
            if (chosen is not null || versions.Count < 2)
            {
                return null;
            }
            return marks <= 1 ? "ورقة معلم بلا حرف نموذج، وللاختبار أكثر من ورقة معلم: ظلّل حرف نموذجها."
                : "ورقة المعلم مظلّل فيها أكثر من حرف نموذج: ظلّل حرف نموذجها وحده.";
        }
        // Ignored sheets never reach this point from Collect, but any other non-student role
        // returns null here too.
        if (sheet.Role != SheetRole.Student)
        {
            return null;
        }
        // The null letters are dropped before taking distinct values. The fallback text quotes the
        // first key's letter, or uses generic wording when that key has none.
        var distinct = versions.OfType<string>().Distinct().ToList();
        string fallback = versions[0] is { } first ? "«" + first + "»" : "الأول";
        if (chosen is null)
        {
            // A student with no letter is left alone only when the keys have fewer than two
            // distinct letters and the student shaded at most one. For example, with keys A and B
            // and nothing shaded, the message reports grading with key «A»; with a single key and
            // two shades, the sheet is still reported.
            return distinct.Count < 2 && marks < 2 ? null
                : marks <= 1 ? "لم يظلّل حرف النموذج، فصُحّحت ورقته بمفتاح النموذج " + fallback + ". حدّد نموذجه الصحيح."
                : "ظلّل أكثر من حرف نموذج، فصُحّحت ورقته بمفتاح النموذج " + fallback + ". حدّد نموذجه الصحيح.";
        }
        // For example, with keys A and B and a student who shaded C, the teacher is asked to scan
        // the key for C. If no key has a letter, distinct is empty and nothing is reported.
        return distinct.Count > 0 && !distinct.Contains(chosen)
            ? $"ظلّل النموذج «{chosen}» ولا ورقة معلم لهذا النموذج، فصُحّحت بمفتاح النموذج {fallback}. امسح ورقة المعلم للنموذج «{chosen}»."
            : null;
    }

    /// <summary>Short Arabic titles by kind, shown in the report's issue column.</summary>
    public static readonly Dictionary<ReviewCaseKind, string> Titles = new()
    {
        [ReviewCaseKind.NoKey] = "لا يوجد مفتاح إجابة",
        [ReviewCaseKind.NotAligned] = "الورقة لم تُطابق",
        [ReviewCaseKind.BlankPage] = "صفحة فارغة (ظهر الورقة)",
        [ReviewCaseKind.MissingStudentId] = "رقم الطالب لم يُقرأ",
        [ReviewCaseKind.UnknownStudent] = "رقم غير موجود في القائمة",
        [ReviewCaseKind.DuplicateStudent] = "رقم طالب مكرر",
        [ReviewCaseKind.Version] = "حرف النموذج",
        [ReviewCaseKind.MultipleMarks] = "أكثر من تظليل",
        [ReviewCaseKind.Doubtful] = "تظليل خفيف أو ممحاة",
        [ReviewCaseKind.KeyMultiple] = "المفتاح: أكثر من إجابة",
        [ReviewCaseKind.KeyCount] = "المفتاح وعدد الأسئلة",
        [ReviewCaseKind.BlankSheet] = "ورقة بلا إجابات",
        [ReviewCaseKind.Absent] = "غائب",
        [ReviewCaseKind.Cheat] = "غاش",
        [ReviewCaseKind.Unanswered] = "لم يظلّل",
        [ReviewCaseKind.MissingSheet] = "لم تُمسح ورقته",
    };

    /// <summary>
    /// The label prefers the roster name with the number, then the raw number, then a placeholder
    /// for an unread number. A null roster acts like a failed lookup.
    /// </summary>
    private static string Label(ExamSheet sheet, StudentRoster? roster)
    {
        if (sheet.Role == SheetRole.Key)
        {
            return "ورقة المعلم";
        }
        var student = roster?.Find(sheet.StudentId);
        return student is not null ? student.Name + " (" + sheet.StudentId + ")"
            : sheet.StudentId != "" ? sheet.StudentId : "رقم غير مقروء";
    }

    /// <summary>
    /// Returns PNG bytes of the question's option row, doubled in size with the read marks circled,
    /// or null when the clipped region is too small.
    /// </summary>
    private static byte[]? CropQuestion(Mat aligned, OmrTemplate template, TemplateSection section, QuestionReading q)
    {
        var question = section.Questions[q.QuestionIndex];
        // s converts template points to image pixels. For example, an image 1240 px wide on a page
        // 595 pt wide gives about 2.08 px per point.
        double s = aligned.Width / template.PageWidthPt;
        var union = BoxPt.Union(question.Options.Select(o => o.Box));
        // The row is widened by two option widths: leftward for right-to-left templates (X moves
        // left and Width grows) and rightward otherwise. Options 10 pt wide add 20 pt.
        double groupPad = 2 * question.Options[0].Box.Width;
        union = template.Direction == ReadingDirection.RightToLeft
            ? union with { X = union.X - groupPad, Width = union.Width + groupPad }
            : union with { Width = union.Width + groupPad };
        // 45% of the option height pads every side; Dx and Dy shift the box by the offset the
        // reader measured for this question.
        double pad = question.Options[0].Box.Height * 0.45;
        // Clipping to the image bounds keeps the region valid for the sub-matrix below.
        var field = new Rect(
                (int)((union.X + q.Dx - pad) * s),
                (int)((union.Y + q.Dy - pad) * s),
                (int)((union.Width + 2 * pad) * s),
                (int)((union.Height + 2 * pad) * s))
            .Intersect(new Rect(0, 0, aligned.Width, aligned.Height));
        // A region under 10 px in either direction yields no image, and the row falls back to its
        // text.
        if (field.Width < 10 || field.Height < 10)
        {
            return null;
        }
        // The sub-matrix is an OpenCV region view into the aligned image. It is converted to three
        // channels so the circles can be drawn in colour.
        using var candidate = new Mat(aligned, field);
        using var strip = new Mat();
        Cv2.CvtColor(candidate, strip, ColorConversionCodes.GRAY2BGR);
        for (int o = 0; o < question.Options.Count; o++)
        {
            // Only options filled at least to the weak-fill threshold are circled, so blank
            // bubbles stay unmarked.
            if (q.Fills[o] < RecognitionSettings.Default.WeakFill)
            {
                continue;
            }
            var box = question.Options[o].Box;
            // Centres are moved into crop coordinates by subtracting the region origin. The radius
            // is 0.7 of the option height, and the Scalar is in OpenCV's BGR order.
            var c = new Point((int)((box.CenterX + q.Dx) * s) - field.X, (int)((box.CenterY + q.Dy) * s) - field.Y);
            Cv2.Circle(strip, c, (int)(box.Height * s * 0.7), new Scalar(0, 120, 255), 2, LineTypes.AntiAlias);
        }
        using var zoom = new Mat();
        // A zero destination size with scale factors of 2 doubles both dimensions.
        Cv2.Resize(strip, zoom, new OpenCvSharp.Size(0, 0), 2, 2, InterpolationFlags.Cubic);
        Cv2.ImEncode(".png", zoom, out var png);
        return png;
    }

    /// <summary>The report read before approving: every case, the roster students with no scanned sheet,
    /// and a close-up of any question the marks could not be read confidently from.</summary>
    public static void WritePdf(string path, ExamSession session, IReadOnlyList<ReviewCase> cases)
    {
        string font = PdfSetup.FontFamily;
        var ar = System.Globalization.CultureInfo.GetCultureInfo("ar-SA");
        // This count includes MissingSheet cases, although those appear in the second table.
        int decisions = cases.Count(c => c.NeedsDecision);
        // A null order sorts as 0, and decision cases come before notes within a sheet. Because
        // LINQ ordering is stable, Collect's order is kept among otherwise equal rows.
        var rows = cases.Where(c => c.Kind != ReviewCaseKind.MissingSheet)
            .OrderBy(c => c.SheetOrder ?? 0).ThenByDescending(c => c.NeedsDecision).ToList();
        var missing = cases.Where(c => c.Kind == ReviewCaseKind.MissingSheet).ToList();
        const string primary = PdfSetup.Primary;

        Document.Create(doc => doc.Page(page =>
        {
            page.Size(PageSizes.A4.Landscape());
            page.Margin(1.2f, Unit.Centimetre);
            // The layout runs right to left, so the first defined column sits at the right edge.
            page.ContentFromRightToLeft();
            page.DefaultTextStyle(t => t.FontFamily(font, PdfSetup.Symbols).FontSize(10));

            page.Header().PaddingBottom(6).Column(col =>
            {
                col.Item().Row(r =>
                {
                    r.RelativeItem(1).Text("تقرير الحالات قبل اعتماد الدرجات").FontSize(17).Bold().FontColor(primary);
                    // The summary turns green with a tick only when no case needs a decision.
                    r.AutoItem().AlignBottom().Text(decisions == 0 ? "✓ لا حالات تحتاج قرارًا" : $"حالات تحتاج قرارًا: {decisions}")
                        .FontSize(12).Bold().FontColor(decisions == 0 ? Colors.Green.Darken2 : Colors.Orange.Darken3);
                });
                // The date is the time of generation, formatted with the Saudi Arabic culture.
                col.Item().Text($"{session.Exam.Name} · {session.Template.Name} · {DateTime.Now.ToString("dddd d MMMM yyyy", ar)}")
                    .FontColor(Colors.Grey.Darken2);
                col.Item().PaddingTop(4).LineHorizontal(1).LineColor(primary);
            });

            page.Content().Column(col =>
            {
                col.Spacing(10);
                if (rows.Count > 0)
                {
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(c =>
                        {
                            c.ConstantColumn(34);   // sheet №
                            c.RelativeColumn(2.3f); // student
                            c.RelativeColumn(1.3f); // section
                            c.ConstantColumn(58);   // question
                            c.RelativeColumn(1.5f); // issue
                            c.ConstantColumn(62);   // reading
                            c.RelativeColumn(2.6f); // image / note
                            c.ConstantColumn(40);   // tick
                        });
                        table.Header(h =>
                        {
                            foreach (var name in new[] { "الورقة", "الطالب", "القسم", "السؤال", "المشكلة", "قرأ البرنامج", "صورة السؤال / ملاحظة", "روجع" })
                            {
                                h.Cell().Background(primary).Padding(4).AlignCenter().Text(name).Bold().FontColor(Colors.White);
                            }
                        });
                        // The background alternates when the sheet order changes, so all rows of
                        // one sheet share a colour. For example, orders 3, 3, 5 give white, white,
                        // grey.
                        int? previousSheet = null;
                        bool shaded = false;
                        foreach (var c in rows)
                        {
                            if (c.SheetOrder != previousSheet)
                            {
                                shaded = !shaded;
                                previousSheet = c.SheetOrder;
                            }
                            string bg = shaded ? Colors.White : Colors.Grey.Lighten4;
                            // Notes are greyed so the rows needing a decision stand out.
                            string ink = c.NeedsDecision ? Colors.Black : Colors.Grey.Darken2;
                            // Every cell gets the same faint rule: four uncoloured columns read as one fused block.
                            IContainer Cell(IContainer x) => x.Background(bg).BorderColor(Colors.Grey.Lighten1).BorderBottom(0.5f).Padding(3).AlignMiddle();

                            Cell(table.Cell()).AlignCenter().Text(c.SheetOrder?.ToString() ?? "—").FontColor(ink);
                            Cell(table.Cell()).Text(c.Student).FontColor(ink);
                            Cell(table.Cell()).Text(string.IsNullOrEmpty(c.Section) ? "—" : c.Section).FontColor(ink);
                            Cell(table.Cell()).AlignCenter().Text(string.IsNullOrEmpty(c.Question) ? "—" : c.Question).FontColor(ink);
                            Cell(table.Cell()).Text(Titles[c.Kind]).Bold().FontColor(c.NeedsDecision ? Colors.Orange.Darken4 : Colors.Grey.Darken1);
                            Cell(table.Cell()).AlignCenter().Text(string.IsNullOrEmpty(c.Reading) ? "—" : c.Reading).FontColor(ink);
                            // When a close-up exists it takes the place of the explanation text in
                            // this column.
                            if (c.Crop is { } png)
                            {
                                Cell(table.Cell()).AlignCenter().MaxHeight(46).Image(png).FitArea();
                            }
                            else
                            {
                                Cell(table.Cell()).Text(c.Text).FontSize(9).FontColor(Colors.Grey.Darken2);
                            }
                            // Only cases needing a decision get an empty box to tick.
                            Cell(table.Cell()).AlignCenter().Text(c.NeedsDecision ? "☐" : "").FontSize(13);
                        }
                    });
                }
                else
                {
                    // This message appears whenever the main table is empty, even if roster
                    // students are listed below.
                    col.Item().Text("✓ لا توجد حالات: كل الأوراق مقروءة بوضوح، والدرجات جاهزة للاعتماد.").FontSize(13).FontColor(Colors.Green.Darken2);
                }

                if (missing.Count > 0)
                {
                    col.Item().PaddingTop(6).Text($"طلاب في القائمة لم تُمسح أوراقهم ({missing.Count})").Bold().FontSize(13).FontColor(primary);
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(c =>
                        {
                            c.ConstantColumn(30);
                            c.RelativeColumn(2);
                            c.RelativeColumn(3);
                            c.ConstantColumn(40);
                        });
                        table.Header(h =>
                        {
                            foreach (var name in new[] { "م", "اسم الطالب", "البيانات", "روجع" })
                            {
                                h.Cell().Background(primary).Padding(4).AlignCenter().Text(name).Bold().FontColor(Colors.White);
                            }
                        });
                        // The pairing numbers the rows from 1 in the order Collect produced them.
                        foreach (var (m, i) in missing.Select((m, i) => (m, i)))
                        {
                            static IContainer Cell(IContainer x) => x.BorderColor(Colors.Grey.Lighten1).BorderBottom(0.5f).Padding(3);
                            table.Cell().Element(Cell).AlignCenter().Text((i + 1).ToString());
                            table.Cell().Element(Cell).Text(m.Student);
                            table.Cell().Element(Cell).Text(m.Text).FontColor(Colors.Grey.Darken2);
                            table.Cell().Element(Cell).AlignCenter().Text("☐").FontSize(13);
                        }
                    });
                }
            });

            // The footer reads as page X of Y, using QuestPDF's current-page and total-page
            // placeholders.
            page.Footer().AlignCenter().Text(t =>
            {
                t.Span("مُصحِّح البوابة · صفحة ").FontColor(Colors.Grey.Darken1).FontSize(9);
                t.CurrentPageNumber().FontSize(9);
                t.Span(" من ").FontColor(Colors.Grey.Darken1).FontSize(9);
                t.TotalPages().FontSize(9);
            });
        })).GeneratePdf(path);
    }
}
