/*
 * Checks how free-allowance sheets are gated. FreeSheetView.Build combines a FreeSheetLedger of
 * signed receipts and rejected hashes with the exam's Uid and CountKey, and Evaluate then gives
 * each sheet a SheetAccess. The Receipt helper signs the same exam and hash pairs that
 * SheetCounting.SheetHash produces, so a receipt matches a sheet only when the exam Uid, the count
 * key and the student number all agree. The last test runs the same view inside an ExamSession,
 * where withheld sheets are left out of Grade.
 */
using OmrGrader.Core.Data;
using OmrGrader.Core.Grading;
using OmrGrader.Core.Licensing;
using OmrGrader.Core.Recognition;

namespace OmrGrader.Core.Tests;

/// <summary>The free allowance as the Core decides it: which free sheets are shown, and the ledger.</summary>
[Collection(SheetsCollection.Name)]
public sealed class FreeAllowanceTests(SheetsFixture fixture)
{
    private static readonly FreeScan Free = new() { AccountId = 5, Term = "1447-1", ScannedAtUtc = 1_800_000_000 };

    /// <summary>
    /// Builds a sheet whose reading carries only a barcode and no marks. A null barcode leaves the
    /// student number to ManualStudentId.
    /// </summary>
    private static ExamSheet Sheet(int order, string? barcode, FreeScan? free = null, string? manual = null) => new()
    {
        SourceName = $"{order}.png",
        Order = order,
        Free = free,
        ManualStudentId = manual,
        Reading = new SheetReading($"{order}.png", true, 1, false, barcode, [], []),
    };

    /// <summary>
    /// Signs receipt claims with the "omr-rcpt" type for the account and term of Free. Each item
    /// pairs the exam Uid with the student's sheet hash under that exam's count key.
    /// </summary>
    private static string Receipt(string examUid, string countKey, params string[] students) => Signer.Sign(new
    {
        typ = "rcpt",
        acc = Free.AccountId,
        term = Free.Term,
        items = students.Select(s => new[] { examUid, SheetCounting.SheetHash(countKey, s) }),
        iat = 0,
    }, "omr-rcpt");

    [Fact]
    public void A_free_sheet_waits_for_a_receipt_asks_for_a_number_and_flags_a_number_used_twice()
    {
        var exam = new Exam();
        SheetCounting.EnsureIds(exam);
        List<ExamSheet> sheets =
        [
            Sheet(1, "1001", Free), Sheet(2, null, Free), Sheet(3, "1002", Free),
            Sheet(4, null, Free, manual: "1001"), Sheet(5, "1003"),
        ];
        var ledger = new FreeSheetLedger();
        // This local function reads the ledger variable at each call, so once ledger is replaced
        // by the loaded copy, every View() call uses the reloaded receipts.
        FreeSheetView View() => FreeSheetView.Build(ledger, exam.Uid!, exam.CountKey, Signer.Ring, Free.AccountId);

        // Before any receipt, free sheets that have a number wait as Pending. Sheet 2 has neither
        // a barcode nor a manual number. Sheet 4's manual 1001 repeats sheet 1. Sheet 5 is not
        // free, so it is shown.
        Assert.Equal([SheetAccess.Pending, SheetAccess.NeedsStudentId, SheetAccess.Pending, SheetAccess.DuplicateStudentId, SheetAccess.Visible],
            View().Evaluate(sheets).Values);

        ledger.Receipts.Add(Receipt(exam.Uid!, exam.CountKey!, "1001"));
        // This receipt is signed with the licence type instead of the receipt type and carries a
        // made-up hash; the second check shows it grants nothing.
        ledger.Receipts.Add(Signer.Sign(new { typ = "rcpt", acc = 5, term = "1447-1", items = new[] { new[] { exam.Uid, "forged" } } }, "omr-lic"));
        ledger.Rejected.Add(SheetCounting.SheetHash(exam.CountKey!, "1002"));
        var folder = Directory.CreateTempSubdirectory("ledger-").FullName;
        FreeSheetLedger.Save(folder, ledger);
        ledger = FreeSheetLedger.Load(folder);

        // After the reload, 1001 is covered by its receipt and the rejected hash of 1002 turns
        // sheet 3 into NeedsSubscription. Only that rejected sheet is left to send, and only when
        // rejected items are asked for.
        Assert.Equal([SheetAccess.Visible, SheetAccess.NeedsStudentId, SheetAccess.NeedsSubscription, SheetAccess.DuplicateStudentId, SheetAccess.Visible],
            View().Evaluate(sheets).Values);
        Assert.Empty(View().ItemsToSend(sheets, includeRejected: false));
        Assert.Single(View().ItemsToSend(sheets, includeRejected: true));
    }

    [Fact]
    public void A_student_number_in_arabic_indic_digits_counts_as_the_same_student()
    {
        var key = SheetCounting.NewCountKey();
        // Surrounding spaces, Arabic-Indic digits and Extended Arabic-Indic digits all hash the
        // same as ASCII 1001. A fresh count key gives a different hash for the same number.
        Assert.Equal(SheetCounting.SheetHash(key, "1001"), SheetCounting.SheetHash(key, " ١٠٠١ "));
        Assert.Equal(SheetCounting.SheetHash(key, "1001"), SheetCounting.SheetHash(key, "۱۰۰۱"));
        Assert.NotEqual(SheetCounting.SheetHash(key, "1001"), SheetCounting.SheetHash(SheetCounting.NewCountKey(), "1001"));
    }

    [Fact]
    public void Grading_leaves_out_a_free_sheet_until_a_receipt_covers_it()
    {
        using var session = fixture.CopyOfBaseExam();
        var second = SheetsFixture.SheetOf(session, "1002");
        second.Free = Free;
        var ledger = new FreeSheetLedger();
        void Enforce() => session.FreeSheets = FreeSheetView.Build(ledger, session.Exam.Uid!, session.Exam.CountKey, Signer.Ring, Free.AccountId);

        Enforce();
        Assert.Equal(["1001"], session.Grade().Select(r => r.StudentId));
        // The withheld sheet is reported under its Id, together with the reason it was left out.
        Assert.Equal(SheetAccess.Pending, session.Withheld[second.Id]);

        ledger.Receipts.Add(Receipt(session.Exam.Uid!, session.Exam.CountKey!, "1002"));
        Enforce();
        Assert.Equal(["1001", "1002"], session.Grade().Select(r => r.StudentId));
        Assert.Empty(session.Withheld);
    }
}
