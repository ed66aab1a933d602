/*
 * Checks the scan pipeline: pages loaded from PNG, multi-page TIFF and PDF are added and graded
 * against the key of each student's version. Re-adding a known page counts as already present, and
 * a new scan of a graded student counts as a replacement. Other tests correct marks, the role and
 * the student number by hand, reread a sheet from its stored original, and delete a sheet together
 * with its original file.
 */
using OmrGrader.Core.Grading;
using OmrGrader.Core.Imaging;
using OmrGrader.Core.Licensing;
using OpenCvSharp;
using SkiaSharp;

namespace OmrGrader.Core.Tests;

/// <summary>Importing scanned sheets, correcting them by hand, re-reading and deleting them.</summary>
[Collection(SheetsCollection.Name)]
public sealed class ScanTests(SheetsFixture fixture)
{
    private static readonly int[] TrueFalse = SheetsFixture.TrueFalse;

    /// <summary>Writes the scans as one PDF, one page each, as a scanner's PDF holds them.</summary>
    private static void WritePdf(string path, params Mat[] scans)
    {
        // Each scan becomes one page of 595 by 842 points, A4 in PDF units, with the image
        // stretched over the whole page.
        using var stream = File.Create(path);
        using var pdf = SKDocument.CreatePdf(stream);
        foreach (var scan in scans)
        {
            // The Mat is encoded to PNG so SkiaSharp can decode it as an image.
            Cv2.ImEncode(".png", scan, out var png);
            using var image = SKImage.FromEncodedData(png);
            pdf.BeginPage(595, 842).DrawImage(image, SKRect.Create(0, 0, 595, 842), new SKSamplingOptions(SKFilterMode.Linear));
            pdf.EndPage();
        }
        // Close finishes the document before the stream is disposed.
        pdf.Close();
    }

    [Fact]
    public void Scanned_files_are_read_each_student_against_the_key_of_his_version_and_repeats_are_told_apart()
    {
        using var session = fixture.NewExam("استيراد");
        var folder = Directory.CreateTempSubdirectory("scans-").FullName;
        // One teacher's sheet per version gives two keys. Each scan gets its own seed so no two
        // images are identical.
        using var teacherA = fixture.Scan(PortalSheet.TeacherCode, SheetsFixture.Marks(SheetsFixture.KeyA, TrueFalse, 5), 11);
        using var teacherB = fixture.Scan(PortalSheet.TeacherCode, SheetsFixture.Marks(SheetsFixture.KeyB, TrueFalse, 5, version: 1), 12);
        // 1003 takes version 1 with essay 4, scoring 10 + 4 + 4 = 18; 1004 takes version 0 with
        // essay 3, scoring 17.
        using var studentB = fixture.Scan("1003", SheetsFixture.Marks(SheetsFixture.KeyB, TrueFalse, 4, version: 1), 13);
        using var studentA = fixture.Scan("1004", SheetsFixture.Marks(SheetsFixture.KeyA, TrueFalse, 3), 14);
        using var blank = new Mat(1654, 1169, MatType.CV_8UC1, new Scalar(246));
        ImageLoader.WriteImage(teacherA, Path.Combine(folder, "1.png"));
        // Both Mats go into one TIFF, so its second page is named with the page-2 suffix.
        Cv2.ImWrite(Path.Combine(folder, "2.tif"), [teacherB, studentB]);
        WritePdf(Path.Combine(folder, "3.pdf"), studentA, blank);

        // Sorting the files fixes the sheet order the assertion below expects.
        foreach (var file in Directory.GetFiles(folder).Order())
            foreach (var page in ImageLoader.LoadPages(file))
                using (page)
                    session.AddPage(page.Gray, page.DisplayName);
        var results = session.Grade();

        Assert.Equal(["1.png", "2.tif", "2.tif (صفحة 2)", "3.pdf", "3.pdf (صفحة 2)"], session.Exam.Sheets.Select(s => s.SourceName));
        Assert.Equal(["أ", "ب"], session.Keys().Select(k => k.Version));
        Assert.Equal(SheetRole.Ignored, session.Exam.Sheets[^1].Role);
        Assert.True(session.Exam.Sheets[^1].Reading.IsBlankPage);
        Assert.Equal([("1003", "ب", 18.0), ("1004", "أ", 17.0)], results.Select(r => (r.StudentId, r.Version, r.Total)));

        // The counters are reset so only the two pages added next are counted.
        session.ResetReplacements();
        // The same image again counts as already present, while a new scan of 1004 replaces the
        // old sheet, so there are still 5 sheets.
        session.AddPage(teacherA, "1.png");
        using (var rescan = fixture.Scan("1004", SheetsFixture.Marks(SheetsFixture.KeyA, TrueFalse, 5), 15))
            session.AddPage(rescan, "إعادة مسح");

        Assert.Equal((1, 1), (session.AlreadyPresent, session.Replacements));
        Assert.Equal(5, session.Exam.Sheets.Count);
        Assert.Equal(19, session.Grade().Single(r => r.StudentId == "1004").Total);
        // A student number starting with an asterisk is kept as it is.
        Assert.Equal("*1005", fixture.Add(session, "*1005", SheetsFixture.Marks(SheetsFixture.KeyA, TrueFalse, 5), 16).StudentId);
    }

    [Fact]
    public void A_correction_of_marks_a_role_and_a_student_number_by_hand_changes_the_grade_and_the_pending_review()
    {
        using var session = fixture.CopyOfBaseExam();
        var marks = SheetsFixture.Marks(SheetsFixture.KeyA, TrueFalse, 4);
        marks.Add(new("multipleChoice", 2, 0));                  // a second mark on question 3
        var sheet = fixture.Add(session, "", marks, 21);

        Assert.Equal(2, sheet.PendingReviewCount);                // two marks, and no student number
        // Question 3 with two marks earns nothing, so the total is 9 + 4 + 4 = 17.
        Assert.Equal(17, session.Grade().Single(r => r.Sheet.Id == sheet.Id).Total);

        // Forcing option 2, the key's answer for index 2, raises the total to 18 and settles the
        // multiple-marks case.
        sheet.Overrides[ExamSheet.Key("multipleChoice", 2)] = [2];
        sheet.ManualStudentId = "1005";
        var second = SheetsFixture.SheetOf(session, "1002");
        second.Role = SheetRole.Ignored;
        // The locked Ignored role keeps 1002 out of the results when grading runs again.
        second.RoleLocked = true;
        var results = session.Grade();

        Assert.Equal(0, sheet.PendingReviewCount);
        Assert.Equal([("1001", 18.0), ("1005", 18.0)], results.Select(r => (r.StudentId, r.Total)));
    }

    [Fact]
    public void A_sheet_is_read_again_from_its_original_and_a_deleted_sheet_leaves_the_grades()
    {
        using var session = fixture.CopyOfBaseExam();
        var first = SheetsFixture.SheetOf(session, "1001");
        var second = SheetsFixture.SheetOf(session, "1002");
        var mark = new FreeScan { AccountId = 5, Term = "1447-1" };
        // The stored original of 1002 is overwritten with a full-marks scan, so the reread gives
        // 19.
        using (var rescan = fixture.Scan("1002", SheetsFixture.Marks(SheetsFixture.KeyA, TrueFalse, 5), 31))
            ImageLoader.WriteImage(rescan, session.OriginalPath(second)!);

        Assert.True(session.Reread(second, mark));
        // The FreeScan passed to Reread is stored only on the sheet that was reread.
        Assert.Equal(mark, second.Free);
        Assert.Null(first.Free);
        session.RemoveSheet(first);
        var results = session.Grade();

        Assert.Equal([("1002", 19.0)], results.Select(r => (r.StudentId, r.Total)));
        // Removing a sheet also deletes its original, so it cannot be reread afterwards.
        Assert.False(File.Exists(session.OriginalPath(first)));
        Assert.False(session.Reread(first));
    }
}
