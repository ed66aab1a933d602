/*
 * Builds a printed grade sheet for one exam session. Rows matches each result to its roster entry
 * by student id, turns the sheet status into grade text through GradeText, and sorts the rows.
 * WritePdf lays those rows out as a right-to-left A4 QuestPDF document with a header, a striped
 * table, a summary line, signature lines and a page-numbered footer. The font and colour come from
 * PdfSetup.
 */
using System.Globalization;
using OmrGrader.Core.Data;
using OmrGrader.Core.Grading;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace OmrGrader.Core.Export;

/// <summary>
/// كشف الدرجات: مرجعٌ مطبوع يحمل الدرجات وأسماء الطلاب معًا.
/// </summary>
public static class GradesReport
{
    /// <summary>
    /// الصفوف مرتّبةً برقم الجلوس، ثم بالاسم.
    /// </summary>
    public static IReadOnlyList<Row> Rows(IReadOnlyList<StudentResult> results,
        StudentRoster? roster)
        => results.Select(r =>
            {
                // The roster may be null or may lack this id. In either case the name and seat
                // become empty strings, which the table later prints as a dash.
                var s = roster?.Find(r.StudentId);
                // Seats that parse as a long sort numerically, and any other seat sorts last
                // through long.MaxValue. For example, seats "12", "3" and "" come out in the order
                // 3, 12, blank. Ties, including all non-numeric seats, fall to a case-insensitive
                // ar-SA name comparison.
                return new Row(s?.Name ?? "", r.StudentId, s?.Seat ?? "", GradeText(r),
                    r.Status, r.Total);
            })
            .OrderBy(r => long.TryParse(r.Seat, out var n) ? n : long.MaxValue)
            .ThenBy(r => r.Name, StringComparer.Create(CultureInfo.GetCultureInfo("ar-SA"), true))
            .ToList();

    public static void WritePdf(string path, ExamSession session,
        IReadOnlyList<StudentResult> results)
    {
        // Reading FontFamily first runs PdfSetup's one-time font registration, which also sets the
        // QuestPDF license before GeneratePdf is called.
        var font = PdfSetup.FontFamily;
        const string primary = PdfSetup.Primary;
        var rows = Rows(results, session.Roster);
        // متوسط الحاضرين فقط.
        var present = results
            .Where(r => r.Status == StudentStatus.Present || r.Status == StudentStatus.Cheat)
            .ToList();
        // This culture formats the header date with Arabic day and month names.
        var ar = CultureInfo.GetCultureInfo("ar-SA");

        Document.Create(doc => doc.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(1.4f, Unit.Centimetre);
            // With right-to-left content the first defined column, the row counter, sits at the
            // right edge.
            page.ContentFromRightToLeft();
            page.DefaultTextStyle(t => t.FontFamily(font).FontSize(11));

            // الترويسة: العنوان داخل عمود واحد.
            page.Header().PaddingBottom(8).Column(col =>
            {
                col.Item().AlignCenter().Text("كشف الدرجات")
                    .FontSize(18).Bold().FontColor(primary);
                col.Item().AlignCenter()
                    .Text($"{session.Exam.Name} · {session.Template.Name}")
                    .FontColor(Colors.Grey.Darken2);
                // The printed date is the time the PDF is generated, not a date taken from the
                // session.
                col.Item().AlignCenter()
                    .Text(DateTime.Now.ToString("dddd d MMMM yyyy", ar))
                    .FontSize(10).FontColor(Colors.Grey.Darken1);
                col.Item().PaddingTop(4).LineHorizontal(1).LineColor(primary);
            });

            page.Content().Column(col =>
            {
                col.Spacing(10);
                col.Item().Table(table =>
                {
                    // These five columns must match the five header labels and the five cells
                    // written per row, because the table fills cells in order. Adding a column on
                    // only one side shifts every later cell.
                    table.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(32); // م
                        c.RelativeColumn(3);  // الاسم
                        c.RelativeColumn(1.6f);
                        c.RelativeColumn(1.1f);
                        c.RelativeColumn(1.4f);
                    });
                    table.Header(h =>
                    {
                        foreach (var c in new[] { "م", "اسم الطالب", "رقم الهوية", "رقم الجلوس", "الدرجة" })
                            h.Cell().Background(primary).Padding(5)
                                .AlignCenter().Text(c).Bold().FontColor(Colors.White);
                    });

                    // This is the shared body-cell style: row background, thin light-grey bottom
                    // border and padding.
                    static IContainer Cell(TableDescriptor t,
                        Color bg) => t.Cell().Background(bg)
                        .BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten1).Padding(4);

                    // The index i is zero-based. Even rows get a white background and odd rows
                    // light grey, and the counter prints i + 1.
                    foreach (var (row, i) in rows.Select((r, i) => (r, i)))
                    {
                        var bg = i % 2 == 0 ? Colors.White : Colors.Grey.Lighten4;
                        Cell(table, bg).AlignCenter().Text((i + 1).ToString());
                        Cell(table, bg).Text(row.Name == "" ? "—" : row.Name);
                        Cell(table, bg).AlignCenter().Text(row.Id == "" ? "—" : row.Id);
                        Cell(table, bg).AlignCenter().Text(row.Seat == "" ? "—" : row.Seat);
                        // Absent rows show their grade text in grey so they stand apart from
                        // graded rows.
                        Cell(table, bg).AlignCenter().Text(row.Grade).Bold()
                            .FontColor(row.Status == StudentStatus.Absent
                                ? Colors.Grey.Darken1 : Colors.Black);
                    }
                });

                // The count guard keeps Average and present[0] from failing on an empty list. The
                // denominator is taken from the first present result. For example, present totals
                // of 18 and 14 with a Max of 20 print an average of 16 out of 20.
                if (present.Count > 0)
                    col.Item().Text(
                            $"عدد الطلاب: {results.Count} · الحاضرون: {present.Count} · المتوسط: {present.Average(r => r.Total):0.##} من {present[0].Max:0.##}")
                        .FontSize(10).FontColor(Colors.Grey.Darken2);

                col.Item().PaddingTop(24).Row(r =>
                {
                    r.RelativeItem().Text("معلم المادة: ........................................   التوقيع: ....................");
                    r.ConstantItem(20);
                    r.RelativeItem().Text("المراجع: ........................................   التوقيع: ....................");
                });
            });

            // The footer builds "page N of M" from QuestPDF's current-page and total-pages fields.
            page.Footer().AlignCenter().Text(t =>
            {
                t.Span("مُصحِّح البوابة · صفحة ").FontSize(9).FontColor(Colors.Grey.Darken1);
                t.CurrentPageNumber().FontSize(9);
                t.Span(" من ").FontSize(9).FontColor(Colors.Grey.Darken1);
                t.TotalPages().FontSize(9);
            });
        })).GeneratePdf(path);
    }

    /// <summary>
    /// نصّ خانة الدرجة بحسب حالة الورقة.
    /// </summary>
    internal static string GradeText(StudentResult r) => r.Status switch
    {
        StudentStatus.Absent => "غائب",
        StudentStatus.Unreadable => "لم تُقرأ",
        StudentStatus.NoKey => "—",
        StudentStatus.Cheat => Grader.FormatNumber(r.Total) + " من " + Grader.FormatNumber(r.Max) + " (غاش)",
        _ => Grader.FormatNumber(r.Total) + " من " + Grader.FormatNumber(r.Max),
    };

    /// <param name="Name">الاسم.</param>
    /// <param name="Id">رقم الهوية.</param>
    /// <param name="Seat">رقم الجلوس.</param>
    /// <param name="Grade">نصّ الدرجة.</param>
    /// <param name="Status">حالة الورقة.</param>
    /// <param name="Total">الدرجة المحسوبة.</param>
    public sealed record Row(string Name, string Id, string Seat, string Grade,
        StudentStatus Status, double Total);
}
