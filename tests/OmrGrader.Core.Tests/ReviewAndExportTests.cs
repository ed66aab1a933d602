/*
 * Checks that review cases, the grades and review PDFs and the Excel workbook report the state of
 * an exam copied from the fixture's base exam. ExamWithRoster adds a CSV roster to each copy, and
 * PdfWords flattens a PDF into words so tests can check what it contains. The expected totals
 * follow from the base exam: 1001 gets 10 + 4 + 4 = 18, and 1002 gets 7 + 3 + 2 = 12.
 */
using ClosedXML.Excel;
using OmrGrader.Core.Data;
using OmrGrader.Core.Export;
using OmrGrader.Core.Grading;
using OmrGrader.Core.Recognition;
using OpenCvSharp;
using UglyToad.PdfPig;

namespace OmrGrader.Core.Tests;

/// <summary>The review cases, the two PDF reports and the Excel export.</summary>
[Collection(SheetsCollection.Name)]
public sealed class ReviewAndExportTests(SheetsFixture fixture)
{
    /// <summary>The base exam with a roster of 1001, 1002 and 1004, whose sheet was never scanned.</summary>
    private ExamSession ExamWithRoster()
    {
        // A fresh copy per call, so one test's changes to sheets never reach another test.
        var session = fixture.CopyOfBaseExam();
        // A GUID in the name keeps files from colliding in the shared fixture root.
        var csv = Path.Combine(fixture.Root, $"roster-{Guid.NewGuid():N}.csv");
        // 1004 is on the roster but has no sheet in the base exam, which produces a MissingSheet
        // case.
        File.WriteAllText(csv, "رقم الهوية,اسم الطالب\n1001,خالد\n1002,فهد\n1004,سعد\n");
        session.ImportRoster(csv);
        return session;
    }

    private static List<string> PdfWords(string path)
    {
        using var document = PdfDocument.Open(path);
        // Words from every page are merged into one list, so callers can test only whether a word
        // is present, not where it is.
        return document.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text).ToList();
    }

    [Fact]
    public void The_review_cases_name_what_the_teacher_must_settle()
    {
        using (var empty = fixture.NewExam("بلا مفتاح"))
        using (var blank = new Mat(1654, 1169, MatType.CV_8UC1, new Scalar(246)))
        {
            empty.AddPage(blank, "ظهر الورقة");
            // An exam with no teacher's sheet reports NoKey before the case for the blank back
            // page.
            Assert.Equal([ReviewCaseKind.NoKey, ReviewCaseKind.BlankPage], empty.ReviewCases().Select(c => c.Kind));
        }

        using var session = ExamWithRoster();
        // The version bubble says version 1, but the exam only has a key for version 0, which
        // gives the Version case.
        var marks = SheetsFixture.Marks(SheetsFixture.KeyA, SheetsFixture.TrueFalse, 3, version: 1);
        // A second mark on question index 0, reported below as question "1".
        marks.Add(new("multipleChoice", 0, 1));
        fixture.Add(session, "1003", marks, 41);
        // An empty code leaves the student number unread, so the case shows placeholder text
        // instead of an ID.
        var nameless = fixture.Add(session, "", SheetsFixture.Marks(SheetsFixture.KeyA, SheetsFixture.TrueFalse, 3), 42);

        var cases = session.ReviewCases().Select(c => (c.Kind, c.Student, c.Question)).ToList();

        // The cases are grouped per sheet in order: 1003 first, then the nameless sheet, and last
        // the roster student whose sheet is missing, shown by name.
        Assert.Equal(
        [
            (ReviewCaseKind.UnknownStudent, "1003", ""),
            (ReviewCaseKind.Version, "1003", "النموذج"),
            (ReviewCaseKind.MultipleMarks, "1003", "1"),
            (ReviewCaseKind.MissingStudentId, "رقم غير مقروء", ""),
            (ReviewCaseKind.MissingSheet, "سعد", ""),
        ], cases);

        // Giving the nameless sheet 1001 by hand clashes with the real 1001, so one case is
        // reported for each of the two sheets.
        nameless.ManualStudentId = "1001";
        Assert.Equal(2, session.ReviewCases().Count(c => c.Kind == ReviewCaseKind.DuplicateStudent));

        // Faint shading on the teacher's sheet is not a second answer on it.
        var key = session.Exam.Sheets.First(s => s.Role == SheetRole.Key);
        key.Reading = key.Reading with { Questions = [key.Reading.Questions[0] with { Status = MarkStatus.Doubtful }, .. key.Reading.Questions.Skip(1)] };
        Assert.Equal([ReviewCaseKind.Doubtful], session.ReviewCases().Where(c => c.Student == "ورقة المعلم").Select(c => c.Kind));
    }

    [Fact]
    public void The_grades_and_review_pdfs_hold_the_students_numbers_and_grades()
    {
        using var session = ExamWithRoster();
        var grades = Path.Combine(fixture.Root, "grades.pdf");
        var review = Path.Combine(fixture.Root, "review.pdf");

        session.ExportGradesPdf(grades);
        session.ExportReviewPdf(review);

        var words = PdfWords(grades);
        Assert.Contains("1001", words);
        Assert.Contains("1002", words);
        // 19 is 10 + 4 + 5, the total for every answer right and 5 in the essay.
        Assert.Contains("18", words);
        Assert.Contains("12", words);
        Assert.Contains("19", words);
        // The review PDF lists 1004, whose sheet is missing.
        Assert.Contains("1004", PdfWords(review));
    }

    [Fact]
    public void The_workbook_holds_the_grades_the_cases_the_answers_the_item_analysis_and_the_key()
    {
        using var session = ExamWithRoster();
        var path = Path.Combine(fixture.Root, "grades.xlsx");

        session.ExportExcel(path);

        using var book = new XLWorkbook(path);
        Assert.Equal(["كشف الدرجات", "حالات المراجعة", "تفصيل الإجابات", "تحليل الأسئلة", "مفتاح الإجابة"],
            book.Worksheets.Select(w => w.Name));
        var gradesSheet = book.Worksheet("كشف الدرجات");
        // The total column is found by its header text in row 3, so the test does not depend on
        // how many question columns come before it.
        var total = gradesSheet.Row(3).CellsUsed().Single(c => c.GetString() == "المجموع").Address.ColumnNumber;
        Assert.Equal(("1001", "خالد", 18.0), (gradesSheet.Cell(4, 2).GetString(), gradesSheet.Cell(4, 3).GetString(), gradesSheet.Cell(4, total).GetDouble()));
        Assert.Equal(12.0, gradesSheet.Cell(5, total).GetDouble());
        // The only case here is 1004's missing sheet, so its title is in the first data row.
        Assert.Equal(ReviewReport.Titles[ReviewCaseKind.MissingSheet], book.Worksheet("حالات المراجعة").Cell(2, 3).GetString());
        var answers = book.Worksheet("تفصيل الإجابات");
        // Column 3 + 7 holds question 8, and 1002 chose option 0 there, shown as the first letter.
        Assert.Equal(("1002", "أ"), (answers.Cell(3, 1).GetString(), answers.Cell(3, 3 + 7).GetString()));
        var analysis = book.Worksheet("تحليل الأسئلة");
        Assert.Equal(15, analysis.LastRowUsed()!.RowNumber());               // 10 choice and 4 true/false questions
        // Question 8's key is option 3, and one of the two students got it right, so the rate is
        // 0.5.
        Assert.Equal(("8", "د", 0.5), (analysis.Cell(9, 2).GetString(), analysis.Cell(9, 3).GetString(), analysis.Cell(9, 5).GetDouble()));
        var key = book.Worksheet("مفتاح الإجابة");
        // Row 5 holds question 4, and option 3 in key A is shown with the same letter as in the
        // analysis.
        Assert.Equal(("النموذج أ", "د"), (key.Cell(1, 3).GetString(), key.Cell(5, 3).GetString()));
    }
}
