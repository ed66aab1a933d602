/*
 * Builds an Excel workbook from graded results and saves it to the given path. Export adds the
 * worksheets in a fixed order: grades, then review cases (only when there are any), per-question
 * answers, item analysis computed by ItemAnalysis.Analyze, and answer keys. Each writer sets its
 * sheet right-to-left, writes a styled header row through WriteHeader, fills one row per record,
 * then calls Finish to add borders, freeze the header and size the columns. The static fills are
 * shared by all sheets to mark review, correct, wrong and unanswered cells.
 */
using ClosedXML.Excel;
using OmrGrader.Core.Data;
using OmrGrader.Core.Grading;
using OmrGrader.Core.Recognition;
using OmrGrader.Core.Templates;

namespace OmrGrader.Core.Export;

/// <summary>
/// Grade sheet, review cases, option-level answers, per-question analysis, and all-version keys.
/// </summary>
public static class ExcelExporter
{
    /// <summary>
    /// The header colour reuses the colour string PdfSetup.Primary instead of a literal of its own.
    /// </summary>
    private static readonly XLColor HeaderFill = XLColor.FromHtml(PdfSetup.Primary);
    private static readonly XLColor CorrectFill = XLColor.FromHtml("#E2F0D9");
    private static readonly XLColor WrongFill = XLColor.FromHtml("#FCE4E4");
    private static readonly XLColor ReviewFill = XLColor.FromHtml("#FFF2CC");
    private static readonly XLColor UnansweredFill = XLColor.FromHtml("#EDEDED");

    public static void Export(string path, string examName, OmrTemplate template,
        IReadOnlyList<StudentResult> results, IReadOnlyList<AnswerKey> keys,
        StudentRoster? roster, IReadOnlyList<ReviewCase>? cases = null)
    {
        using var wb = new XLWorkbook();
        WriteGrades(wb.AddWorksheet("كشف الدرجات"), examName, results, roster);
        // A null or empty case list adds no sheet at all, so the workbook then has four sheets
        // instead of five.
        if (cases is {Count: > 0})
            WriteCases(wb.AddWorksheet("حالات المراجعة"), cases);
        WriteAnswers(wb.AddWorksheet("تفصيل الإجابات"), template, results, roster);
        WriteItemAnalysis(wb.AddWorksheet("تحليل الأسئلة"), ItemAnalysis.Analyze(template, results));
        WriteKeys(wb.AddWorksheet("مفتاح الإجابة"), template, keys);
        wb.SaveAs(path);
    }

    /// <summary>
    /// Any status other than the four listed, including any value added to the enum later, falls
    /// through to the default "present" label.
    /// </summary>
    public static string StatusText(StudentStatus s) => s switch
    {
        StudentStatus.Absent => "غائب", StudentStatus.Cheat => "غاش",
        StudentStatus.NoKey => "بلا مفتاح", StudentStatus.Unreadable => "لم تُقرأ", _ => "حاضر",
    };

    private static void WriteGrades(IXLWorksheet ws, string examName,
        IReadOnlyList<StudentResult> results, StudentRoster? roster)
    {
        ws.RightToLeft = true;
        // Section columns are distinct (id, title) pairs in first-seen order across all students,
        // so one id seen with two titles gives two columns that both show that section's score.
        var sections = results.SelectMany(r => r.Sections)
            .Select(s => (s.SectionId, s.Title)).Distinct().ToList();
        ws.Cell(1, 1).Value = "كشف درجات: " + examName;
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 14;
        var headers = new List<string> {"م", "رقم الهوية", "اسم الطالب", "رقم الجلوس",
            "الفصل", "اللجنة", "النموذج", "الحالة"};
        headers.AddRange(sections.Select(s => s.Title));
        // Row 1 holds the exam title and row 2 stays empty, so the header sits on row 3 and data
        // starts on row 4.
        headers.AddRange(["المجموع", "من", "النسبة ٪", "لم يظلّلها", "يحتاج مراجعة"]);
        WriteHeader(ws, 3, headers);
        int row = 4;
        foreach (var (r, idx) in results.Select((r, i) => (r, i)))
        {
            // A missing roster or an unknown student leaves the name, seat, class and committee
            // cells blank.
            var info = roster?.Find(r.StudentId);
            int c = 1;
            ws.Cell(row, c++).Value = idx + 1;
            // The text format "@" shows the ID as text rather than as a number.
            ws.Cell(row, c).Value = r.StudentId; ws.Cell(row, c++).Style.NumberFormat.Format = "@";
            ws.Cell(row, c++).Value = info?.Name ?? "";
            ws.Cell(row, c++).Value = info?.Seat ?? "";
            ws.Cell(row, c++).Value = info?.ClassName ?? "";
            ws.Cell(row, c++).Value = info?.Committee ?? "";
            ws.Cell(row, c++).Value = r.Version ?? "";
            ws.Cell(row, c++).Value = StatusText(r.Status);
            foreach (var s in sections)
            {
                var sec = r.Sections.FirstOrDefault(x => x.SectionId == s.SectionId);
                // A student without this section gets an empty cell rather than zero.
                ws.Cell(row, c++).Value = sec is null ? "" : sec.Earned;
            }
            ws.Cell(row, c++).Value = r.Total;
            ws.Cell(row, c++).Value = r.Max;
            ws.Cell(row, c++).Value = r.Percent;
            // Zero counts are left blank so that only students with unshaded or review items show
            // a number.
            ws.Cell(row, c++).Value = r.UnansweredCount > 0 ? r.UnansweredCount : "";
            ws.Cell(row, c).Value = r.ReviewCount > 0 ? r.ReviewCount : "";
            // c now points at the last column written, so the highlight spans the whole student
            // row.
            if (r.ReviewCount > 0)
                ws.Range(row, 1, row, c).Style.Fill.BackgroundColor = ReviewFill;
            row++;
        }
        Finish(ws, 3, row - 1, headers.Count);
    }

    /// <summary>One row per problem, ordered by sheet.</summary>
    private static void WriteCases(IXLWorksheet ws, IReadOnlyList<ReviewCase> cases)
    {
        ws.RightToLeft = true;
        var headers = new List<string> { "الورقة", "الطالب", "الحالة", "التفاصيل", "النوع", "تمت المراجعة" };
        WriteHeader(ws, 1, headers);
        int row = 2;
        // Cases without a sheet order sort last through int.MaxValue; OrderBy is stable, so ties
        // keep their input order.
        foreach (var c in cases.OrderBy(c => c.SheetOrder ?? int.MaxValue))
        {
            ws.Cell(row, 1).Value = c.SheetOrder?.ToString() ?? "";
            ws.Cell(row, 2).Value = c.Student;
            ws.Cell(row, 3).Value = ReviewReport.Titles[c.Kind];
            ws.Cell(row, 4).Value = c.Text;
            ws.Cell(row, 5).Value = c.NeedsDecision ? "يحتاج قرارًا" : "للعلم";
            // An empty checkbox character is left for a reviewer to tick by hand.
            ws.Cell(row, 6).Value = "☐";
            if (c.NeedsDecision)
                ws.Range(row, 1, row, headers.Count).Style.Fill.BackgroundColor = ReviewFill;
            row++;
        }
        Finish(ws, 1, row - 1, headers.Count);
        // Set after Finish, because Finish's AdjustToContents would otherwise replace this width.
        ws.Column(4).Width = 80;
        ws.Column(4).Style.Alignment.WrapText = true;
    }

    private static void WriteAnswers(IXLWorksheet ws, OmrTemplate template,
        IReadOnlyList<StudentResult> results, StudentRoster? roster)
    {
        ws.RightToLeft = true;
        // The question columns come from the first student's graded questions, and an empty result
        // list gives no question columns. Every other student must hold each (section, index)
        // pair, or First throws.
        var qs = results.FirstOrDefault()?.Questions.Where(q => q.Graded)
            .Select(q => (q.SectionId, q.QuestionIndex)).ToList() ?? new();
        var titles = template.Sections.ToDictionary(s => s.Id, s => s.Title);
        var headers = new List<string> { "رقم الهوية", "اسم الطالب" };
        // results[0] is read only while the question list is enumerated, so an empty result list
        // never indexes it. Each section id must also exist in the template dictionary.
        headers.AddRange(qs.Select(q => titles[q.SectionId] + " " +
            results[0].Questions.First(x => x.SectionId == q.SectionId && x.QuestionIndex == q.QuestionIndex).Name));
        WriteHeader(ws, 1, headers);
        int row = 2;
        foreach (var r in results)
        {
            ws.Cell(row, 1).Value = r.StudentId; ws.Cell(row, 1).Style.NumberFormat.Format = "@";
            ws.Cell(row, 2).Value = roster?.Find(r.StudentId)?.Name ?? "";
            int c = 3;
            foreach (var (sid, qi) in qs)
            {
                var q = r.Questions.First(x => x.SectionId == sid && x.QuestionIndex == qi);
                var cell = ws.Cell(row, c++);
                cell.Value = q.Unanswered ? "لم يظلّل" : q.Answer;
                // The checks are applied in order: a multiple or doubtful mark is coloured for
                // review even when it is unanswered or correct, then unanswered, then correct or
                // wrong.
                cell.Style.Fill.BackgroundColor = q.Status is MarkStatus.Multiple or MarkStatus.Doubtful
                    ? ReviewFill : q.Unanswered ? UnansweredFill : q.IsCorrect ? CorrectFill : WrongFill;
            }
            row++;
        }
        Finish(ws, 1, row - 1, headers.Count);
    }

    private static void WriteItemAnalysis(IXLWorksheet ws, IReadOnlyList<ItemStatistics> stats)
    {
        ws.RightToLeft = true;
        // There is one column per distinct (true/false, label) pair, with true/false labels first.
        // Within each group a label is ordered by the earliest position it takes in any item's
        // counts. For example, items with A–D and A–E give A, B, C, D, E, with E at position 4.
        var columns = stats
            .SelectMany(s => s.OptionCounts.Keys.Select((label, i) =>
                (TrueFalse: s.Kind == SectionKind.TrueFalse, Label: label, Order: i)))
            .GroupBy(c => (c.TrueFalse, c.Label))
            .Select(g => (g.Key.TrueFalse, g.Key.Label, Order: g.Min(c => c.Order)))
            .OrderBy(c => c.TrueFalse ? 0 : 1).ThenBy(c => c.Order)
            .Select(c => (c.TrueFalse, c.Label)).ToList();
        var letters = columns.Where(c => !c.TrueFalse).Select(c => c.Label).ToHashSet();
        // A clash means a true/false label equals a choice label. Only then do the true/false
        // headers get an extra suffix so the two columns can be told apart.
        bool clash = columns.Any(c => c.TrueFalse && letters.Contains(c.Label));

        var headers = new List<string> { "القسم", "السؤال", "الإجابة الصحيحة", "عدد الطلاب", "نسبة الصواب",
            "معامل التمييز", "الحكم" };
        headers.AddRange(columns.Select(c => c.TrueFalse && clash ? "اختار " + c.Label + " (صح وخطأ)"
                                                                  : "اختار " + c.Label));
        headers.Add("فارغ");
        WriteHeader(ws, 1, headers);

        int row = 2;
        foreach (var s in stats)
        {
            int c = 1;
            ws.Cell(row, c++).Value = s.SectionTitle;
            ws.Cell(row, c++).Value = s.QuestionName;
            ws.Cell(row, c++).Value = s.CorrectAnswer;
            ws.Cell(row, c++).Value = s.Answered;
            // Difficulty is a fraction shown as a percentage, so 0.75 is shown as 75%.
            ws.Cell(row, c).Value = s.Difficulty; ws.Cell(row, c++).Style.NumberFormat.Format = "0%";
            ws.Cell(row, c++).Value = s.Discrimination;
            ws.Cell(row, c++).Value = Judge(s);
            foreach (var col in columns)
            {
                // A count is written only when the column's kind matches the item's kind, so a
                // choice item never fills a true/false column that has the same label.
                ws.Cell(row, c++).Value = col.TrueFalse == (s.Kind == SectionKind.TrueFalse) &&
                    s.OptionCounts.TryGetValue(col.Label, out int n) ? n : "";
            }
            ws.Cell(row, c).Value = s.Blank;
            row++;
        }
        Finish(ws, 1, row - 1, headers.Count);
    }

    /// <summary>
    /// The tests run in order, so a difficulty of 0.9 or more, or 0.2 or less, wins over any
    /// discrimination. With difficulty 0.5, a discrimination of -0.1 asks for review, 0.15 is weak
    /// and 0.3 is good.
    /// </summary>
    private static string Judge(ItemStatistics s) =>
        s.Difficulty >= 0.9 ? "سهل جدًّا"
        : s.Difficulty <= 0.2 ? "صعب جدًّا"
        : s.Discrimination < 0 ? "راجعه: الضعاف أجابوه أكثر من المتميزين"
        : s.Discrimination < 0.2 ? "تمييز ضعيف" : "جيد";

    private static void WriteKeys(IXLWorksheet ws, OmrTemplate template, IReadOnlyList<AnswerKey> keys)
    {
        ws.RightToLeft = true;
        var headers = new List<string> { "القسم", "السؤال" };
        // There is one column per key, headed by its version, or by a generic label when the
        // version is null.
        headers.AddRange(keys.Select(k => k.Version is null ? "الإجابة" : "النموذج " + k.Version));
        WriteHeader(ws, 1, headers);
        int row = 2;
        // Only choice and teacher-score sections are listed.
        foreach (var section in template.Sections.Where(s => s.IsChoice || s.IsTeacherScore))
            for (int qi = 0; qi < section.Questions.Count; qi++)
            {
                var q = section.Questions[qi];
                // Each key's correct option indexes are mapped to labels and joined with "/", so
                // indexes 0 and 2 on options A, B, C give "A/C". Every index must be in range for
                // q.Options.
                var cells = keys.Select(k => string.Join("/", k.Correct(section.Id, qi).Select(i => q.Options[i].Label)))
                                .ToList();
                // A question is skipped when no key marks any correct option for it, so the row
                // numbers stay contiguous.
                if (cells.All(a => a == "")) continue;
                ws.Cell(row, 1).Value = section.Title;
                ws.Cell(row, 2).Value = q.Name;
                for (int k = 0; k < cells.Count; k++)
                    ws.Cell(row, 3 + k).Value = cells[k];
                row++;
            }
        Finish(ws, 1, row - 1, headers.Count);
    }

    private static void WriteHeader(IXLWorksheet ws, int row, List<string> headers)
    {
        for (int i = 0; i < headers.Count; i++)
            ws.Cell(row, i + 1).Value = headers[i];
        // The header cells are styled as one range covering exactly as many columns as the list
        // holds.
        var r = ws.Range(row, 1, row, headers.Count);
        r.Style.Font.Bold = true;
        r.Style.Font.FontColor = XLColor.White;
        r.Style.Fill.BackgroundColor = HeaderFill;
        r.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
    }

    private static void Finish(IXLWorksheet ws, int headerRow, int lastRow, int columns)
    {
        if (lastRow >= headerRow)
        {
            // The border range starts at the header row, so the header is boxed together with the
            // body, even when there are no data rows.
            var body = ws.Range(headerRow, 1, Math.Max(lastRow, headerRow), columns);
            body.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            body.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        }
        // FreezeRows keeps every row up to the header in view, which on the grades sheet includes
        // the title row.
        ws.SheetView.FreezeRows(headerRow);
        // Column widths follow their contents but are kept between 8 and 60.
        ws.Columns().AdjustToContents(8, 60);
    }
}
