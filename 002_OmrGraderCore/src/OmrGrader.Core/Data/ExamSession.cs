using System.Text.Json.Serialization;
using OmrGrader.Core.Export;
using OmrGrader.Core.Grading;
using OmrGrader.Core.Imaging;
using OmrGrader.Core.Licensing;
using OmrGrader.Core.Recognition;
using OmrGrader.Core.Templates;
using OpenCvSharp;

namespace OmrGrader.Core.Data;

/// <summary>
/// A live exam: its files, its template, its grades. This is the unit the UI works with.
/// The session owns all writes so two scans arriving together cannot corrupt the exam file.
/// </summary>
public sealed class ExamSession : IDisposable
{
    /// <summary>
    /// Guards Exam.Sheets and the counters. Image files and sheet reading are handled outside it.
    /// </summary>
    private readonly object _gate = new();

    private ExamSession(string folder, Exam exam, StoredTemplate template, ReferenceSheet reference)
    {
        Folder = folder;
        Exam = exam;
        Template = template;
        Reference = reference;
        // A roster that is missing or unreadable leaves Roster null instead of failing the open.
        if (exam.RosterFile != null && File.Exists(Path.Combine(folder, exam.RosterFile)))
        {
            try { Roster = StudentRoster.Load(Path.Combine(folder, exam.RosterFile)); }
            catch (Exception ex) when (ex is InvalidDataException or IOException) { Roster = null; }
        }
    }

    public string Folder { get; }
    public Exam Exam { get; }
    public StoredTemplate Template { get; }
    public ReferenceSheet Reference { get; }
    public StudentRoster? Roster { get; private set; }
    public Grader Grader => new(Template.Template, Exam.Scheme);

    /// <summary>
    /// Decides which sheets are withheld from grading. Set before each <see cref="Grade"/>;
    /// by default every sheet is graded.
    /// </summary>
    public FreeSheetView FreeSheets { get; set; } = FreeSheetView.Open;

    /// <summary>
    /// Scanned sheets left out of the last grading, and why. Nothing is deleted: the
    /// sheets stay in the exam.
    /// </summary>
    public IReadOnlyDictionary<string, SheetAccess> Withheld { get; private set; }
        = new Dictionary<string, SheetAccess>();

    /// <summary>Loads an exam from its folder.</summary>
    public static ExamSession Open(string folder, TemplateLibrary templates)
    {
        var exam = ExamLibrary.Load(folder)
            ?? throw new FileNotFoundException("ملف الاختبار غير موجود.", folder);
        // Every existing sheet gets an id; when any was missing the exam is saved once.
        if (SheetCounting.EnsureIds(exam))
        {
            // Best-effort: if this save fails, the ids are assigned again next time the
            // folder is opened.
            try { ExamLibrary.Save(folder, exam); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        var template = templates.Find(exam.TemplateName)
            ?? throw new FileNotFoundException($"قالب الاختبار «{exam.TemplateName}» غير موجود في مجلد القوالب.");
        // Built from the template PDF and disposed together with the session.
        var reference = ReferenceSheet.FromPdf(template.Template, template.PdfPath);
        return new ExamSession(folder, exam, template, reference);
    }

    /// <summary>
    /// Reads one scanned sheet and saves it into the exam. Returns the created sheet, or the
    /// sheet already in the exam when the scan is the very same file.
    /// </summary>
    public ExamSheet AddPage(Mat gray, string sourceName, int? order = null, FreeScan? free = null)
    {
        var sheet = new ExamSheet
        {
            SourceName = sourceName,
            // replaced by ReadInto below; nothing ever reads this empty reading
            Reading = new SheetReading(sourceName, false, 0, false, null, [], []),
            Free = free
        };
        var originalFile = Path.Combine(ExamLibrary.SheetsFolder(Folder), $"{sheet.Id}-الأصل.jpg");
        // The hash is taken from this written JPEG, not from the scanner's file, so two uploads
        // match only when they encode to the same bytes.
        ImageLoader.WriteImage(gray, originalFile);
        sheet.OriginalFile = Path.GetRelativePath(Folder, originalFile);
        sheet.OriginalHash = FileHash(originalFile);

        // Reading runs outside the lock; only the changes to the list are locked.
        ReadInto(sheet, gray);

        // Decide where this sheet stands against the uploads already in the exam.
        ExamSheet? replaced;
        bool duplicate = false;
        var carried = 0;
        lock (_gate)
        {
            // Gives earlier sheets that lack a hash one, but only when their file is the size of
            // the new one; a file of another size cannot be byte-identical.
            BackfillHashes(new FileInfo(originalFile).Length);

            // An identical file takes precedence over a match by barcode or key version.
            replaced = Exam.Sheets.FirstOrDefault(s => s.OriginalHash != null && s.OriginalHash == sheet.OriginalHash)
                    ?? FindEarlierScanOfSameSheet(sheet);
            string? earlierHash = replaced?.OriginalHash;
            if (earlierHash != null && earlierHash == sheet.OriginalHash)
            {
                duplicate = true;
                AlreadyPresent++;
            }
            else if (replaced != null)
            {
                Exam.Sheets.Remove(replaced);
                // The replacement is appended but keeps the old Order, so it sorts into the old
                // sheet's place.
                sheet.Order = replaced.Order;
                // A locked role carries over to the new scan when the old one was aligned.
                if (replaced.RoleLocked && replaced.Reading.Aligned)
                {
                    sheet.Role = replaced.Role;
                    sheet.RoleLocked = true;
                }
                carried = CarryCorrections(replaced, sheet);
                Replacements++;
                Exam.Sheets.Add(sheet);
            }
            else
            {
                // An explicit order wins; otherwise the sheet goes after the highest order, so
                // orders 1, 2, 5 give 6. Gaps are never filled.
                sheet.Order = order ?? (Exam.Sheets.Count == 0 ? 1 : Exam.Sheets.Max(s => s.Order) + 1);
                Exam.Sheets.Add(sheet);
            }
        }

        if (duplicate)
        {
            // Duplicate: the existing sheet stays untouched and only the new images are discarded.
            // replaced cannot be null here.
            DeleteImages(sheet);
            return replaced!;
        }

        if (replaced != null)
        {
            // The earlier file images are no longer referenced by anything.
            DeleteImages(replaced);
            var what = carried > 0
                ? "استبدلت هذه الورقة مسحًا سابقًا لنفس الطالب، وبقيت تصحيحاتك على الأسئلة التي قُرئت كما كانت."
                : "استبدلت هذه الورقة مسحًا سابقًا لنفس الطالب.";
            // Reading is a record, so the warning is added through a copy made with with.
            sheet.Reading = sheet.Reading with
            {
                Warnings = [.. sheet.Reading.Warnings, what]
            };
        }
        return sheet;
    }

    /// <summary>
    /// Carries the teacher's corrections from an earlier scan onto the scan that replaces it,
    /// but only for questions the new reading found with the same status and the same
    /// selected boxes as the old one. Returns how many corrections were carried.
    /// </summary>
    private static int CarryCorrections(ExamSheet from, ExamSheet to)
    {
        var carried = 0;
        foreach (var old in from.Reading.Questions)
        {
            var key = ExamSheet.Key(old.SectionId, old.QuestionIndex);
            if (!from.Overrides.TryGetValue(key, out var choices))
            {
                continue; // the teacher never touched this question
            }

            var now = to.Reading.Find(old.SectionId, old.QuestionIndex);
            // Status and selected boxes must both match, and the boxes must be in the same order.
            if (now == null || now.Status != old.Status || !now.Selected.SequenceEqual(old.Selected))
            {
                continue; // the new sheet does not pose the question on the same boxes
            }

            // Replaces any override the new sheet already holds for this question.
            to.Overrides[key] = choices;
            carried++;
        }
        return carried;
    }

    /// <summary>How many new sheets in this session replaced scans that already existed.</summary>
    public int Replacements { get; private set; }

    /// <summary>How many incoming sheets were already in the exam and were left alone.</summary>
    public int AlreadyPresent { get; private set; }

    /// <summary>Clear the counters before a fresh upload batch.</summary>
    public void ResetReplacements() { lock (_gate) Replacements = AlreadyPresent = 0; }

    private ExamSheet? FindEarlierScanOfSameSheet(ExamSheet sheet)
    {
        var code = sheet.Reading.Barcode;
        // An unaligned sheet or one without a barcode is never matched to an earlier scan; it
        // always becomes a new sheet.
        if (string.IsNullOrEmpty(code) || !sheet.Reading.Aligned)
        {
            return null; // without a code nothing says which student or version this is
        }
        // Teacher sheets are matched by the key version they read as, student sheets by their code.
        var grader = Grader;
        if (sheet.LooksLikeTeacherSheet)
        {
            var version = grader.VersionOf(sheet);
            // A second teacher sheet of the same key version replaces the first one.
            return Exam.Sheets.FirstOrDefault(s => s.LooksLikeTeacherSheet && grader.VersionOf(s) == version);
        }
        // The new sheet is not yet in Exam.Sheets, so it cannot match itself.
        return Exam.Sheets.FirstOrDefault(s => s.Reading.Barcode == code);
    }

    /// <summary>
    /// Fills in the content hashes of sheets that were saved before they existed, but only
    /// for files whose size already matches — equal size means they are almost certainly
    /// the very same file, which is the whole point of recording the hash.
    /// </summary>
    private void BackfillHashes(long length)
    {
        foreach (var s in Exam.Sheets)
        {
            if (s.OriginalHash != null)
            {
                continue;
            }
            var file = OriginalPath(s);
            if (file == null)
            {
                continue;
            }
            try
            {
                var info = new FileInfo(file);
                if (info.Exists && info.Length == length)
                {
                    // An unreadable file leaves the hash null; it is tried again on the next
                    // upload of a file the same size.
                    s.OriginalHash = FileHash(file);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private void DeleteImages(ExamSheet sheet)
    {
        // The page image and the original may be the same file.
        var seen = new HashSet<string?>();
        foreach (var p in new[] { ImagePath(sheet), OriginalPath(sheet) })
        {
            if (p != null && seen.Add(p) && File.Exists(p))
            {
                // Deletion errors here reach the caller.
                File.Delete(p);
            }
        }
    }

    /// <summary>Next order value for a sheet added at the end of the list.</summary>
    public int NextOrder()
    {
        lock (_gate) return Exam.Sheets.Count == 0 ? 1 : Exam.Sheets.Max(s => s.Order) + 1;
    }

    private void ReadInto(ExamSheet sheet, Mat gray)
    {
        // The reader result is disposed after the aligned image has been written.
        using var result = SheetReader.Read(Reference, gray, sheet.SourceName);
        sheet.Reading = result.Reading;
        if (result.Aligned != null)
        {
            var file = Path.Combine(ExamLibrary.SheetsFolder(Folder), sheet.Id + ".png");
            ImageLoader.WriteImage(result.Aligned, file);
            sheet.ImageFile = Path.GetRelativePath(Folder, file);
        }
        else
        {
            // Unaligned: the original doubles as the page image.
            sheet.ImageFile = sheet.OriginalFile;
        }
    }

    /// <summary>Re-read one sheet from its original file (after the teacher corrected something).</summary>
    /// <param name="markIfReplaced">
    /// Set on the sheet when its original file has changed since its hash was recorded, or,
    /// for a sheet without a recorded hash, when the barcode now reads differently.
    /// </param>
    public bool Reread(ExamSheet sheet, FreeScan? markIfReplaced = null)
    {
        var file = OriginalPath(sheet);
        if (file == null || !File.Exists(file))
        {
            return false; // the original scan is gone — can't re-read
        }

        var previousCode = sheet.Reading.Barcode;
        // The hash is taken before reading, from the file that is on disk now.
        var sourceHash = FileHash(file);
        using var gray = ImageLoader.ReadGray(file);
        ReadInto(sheet, gray);
        // Compare the recorded hash with the file that is on disk now.
        bool replaced = sheet.OriginalHash != null
            ? sheet.OriginalHash != sourceHash
            : !string.IsNullOrEmpty(previousCode) && previousCode != sheet.Reading.Barcode;
        // A first hash is recorded even when nothing was replaced.
        sheet.OriginalHash ??= sourceHash;
        if (replaced && markIfReplaced != null)
        {
            sheet.Free = markIfReplaced;
            // Without markIfReplaced the old hash stays, so a later Reread still sees the change.
            sheet.OriginalHash = sourceHash;
        }
        return true;
    }

    private static string FileHash(string file)
    {
        using var stream = File.OpenRead(file);
        // Lowercase hex SHA-256, always 64 characters.
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
    }

    public string? ImagePath(ExamSheet sheet) => sheet.ImageFile == null ? null : Path.Combine(Folder, sheet.ImageFile);
    public string? OriginalPath(ExamSheet sheet) => sheet.OriginalFile == null ? null : Path.Combine(Folder, sheet.OriginalFile);

    /// <summary>Remove a sheet from the exam (page was teacher key or a duplicate).</summary>
    public void RemoveSheet(ExamSheet sheet)
    {
        // Only the removal from the list is locked; the images are deleted outside the lock.
        lock (_gate) Exam.Sheets.Remove(sheet);
        DeleteImages(sheet);
    }

    /// <summary>Grades every sheet in the exam. Returns one result per graded sheet in order.</summary>
    public IReadOnlyList<StudentResult> Grade()
    {
        List<ExamSheet> sheets;
        // The list is copied under the lock and sorted by Order; the sheets in it are still the
        // live objects.
        lock (_gate) sheets = Exam.Sheets.OrderBy(s => s.Order).ToList();
        var grader = Grader;
        grader.AssignKeysAutomatically(sheets);

        var view = FreeSheets;
        var withheld = view.Evaluate(sheets);
        var keys = grader.Keys(sheets);
        var withheldNow = new Dictionary<string, SheetAccess>();
        var results = new List<StudentResult>();
        foreach (var result in grader.GradeAll(sheets))
        {
            // Falls back to the first key when none has this version; key is null only when there
            // are no keys at all.
            var key = keys.FirstOrDefault(k => k.Version == result.Version) ?? keys.FirstOrDefault();
            // Sheets the view does not mention count as Visible.
            var access = withheld.GetValueOrDefault(result.Sheet.Id, SheetAccess.Visible);
            // An aligned sheet that looks like a teacher sheet is withheld when the view is enforced.
            if (access == SheetAccess.Visible && view.Enforced
                && result.Sheet.Reading.Aligned && result.Sheet.LooksLikeTeacherSheet)
            {
                access = SheetAccess.TeacherAsStudent;
            }
            // A sheet whose key is locked waits on that key: rejected, or not yet accepted.
            else if (access == SheetAccess.Visible && key != null && view.KeyLocked(key.Sheet))
            {
                access = view.KeyRejected(key.Sheet) ? SheetAccess.NeedsSubscription : SheetAccess.KeyLocked;
            }

            if (access != SheetAccess.Visible)
            {
                // Not graded and not in the results; recorded in Withheld instead.
                withheldNow[result.Sheet.Id] = access;
                continue;
            }

            results.Add(result);
        }
        // Replaced as a whole on every call, so it reflects only the most recent grading.
        Withheld = withheldNow;
        return results;
    }

    /// <summary>A snapshot of the sheets currently in the exam.</summary>
    public IReadOnlyList<ExamSheet> SheetsSnapshot()
    {
        // A shallow copy: Reading is the same record the live sheet holds.
        lock (_gate) return Exam.Sheets.Select(s => new ExamSheet
        {
            Id = s.Id,
            SourceName = s.SourceName,
            Order = s.Order,
            ImageFile = s.ImageFile,
            OriginalFile = s.OriginalFile,
            OriginalHash = s.OriginalHash,
            Reading = s.Reading,
            Role = s.Role,
            RoleLocked = s.RoleLocked,
            ManualStudentId = s.ManualStudentId,
            Free = s.Free
        }).ToList();
    }

    public IReadOnlyList<AnswerKey> Keys()
    {
        // Grader builds a new grader each time it is read.
        lock (_gate) return Grader.Keys(Exam.Sheets);
    }

    /// <summary>Imports the class list (xlsx) and saves it with the exam.</summary>
    public void ImportRoster(string xlsxPath)
    {
        // Reading it once before copying means an unreadable file never overwrites the saved
        // roster copy.
        _ = StudentRoster.Load(xlsxPath); // throws if it can't read it
        var copy = Path.Combine(Folder, "الطلاب" + Path.GetExtension(xlsxPath));
        // Re-importing the saved copy would copy the file onto itself; the paths are compared
        // case-insensitively.
        if (!string.Equals(Path.GetFullPath(xlsxPath), Path.GetFullPath(copy), StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(xlsxPath, copy, true);
        }
        Exam.RosterFile = Path.GetFileName(copy);
        Roster = StudentRoster.Load(copy);
        Save();
    }

    public void ExportExcel(string path)
    {
        // Grade recomputes the results and also resets Withheld.
        var results = Grade();
        ExcelExporter.Export(path, Exam.Name, Template.Template, results, Keys(), Roster,
            ReviewReport.Collect(this, results, false));
    }

    /// <summary>
    /// The questions that need the teacher's decision, collected from the sheets as stored
    /// now. <paramref name="withCrops"/> adds the cut-out of each sheet, which the PDF uses.
    /// </summary>
    public IReadOnlyList<ReviewCase> ReviewCases(bool withCrops = false) =>
        ReviewReport.Collect(this, Grade(), withCrops);

    /// <summary>Writes the undecided questions as a PDF, with the cut-out of every sheet that has one.</summary>
    public void ExportReviewPdf(string path)
    {
        ReviewReport.WritePdf(path, this, ReviewCases(withCrops: true));
    }

    public void ExportGradesPdf(string path)
    {
        GradesReport.WritePdf(path, this, Grade());
    }

    /// <summary>Saves the exam (corrections, keys, roster).</summary>
    public void Save()
    {
        // Saved under the lock so the sheet list cannot change during serialization.
        lock (_gate) ExamLibrary.Save(Folder, Exam);
    }

    public void Dispose() => Reference.Dispose();
}

public sealed class AppPaths
{
    /// <summary>
    /// A per-user folder under local application data.
    /// </summary>
    public static AppPaths Default { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "برنامج التصحيح"));

    public AppPaths(string root) => Root = root;

    public string Root { get; }
    public string Templates => Path.Combine(Root, "القوالب");
    public string Exams => Path.Combine(Root, "الاختبارات");

    public void EnsureCreated()
    {
        Directory.CreateDirectory(Templates);
        Directory.CreateDirectory(Exams);
    }

    /// <summary>A folder-safe version of a name, without changing how it reads.</summary>
    public static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid character becomes '-', so "A/B?" turns into "A-B-".
        var chars = name.Select(c => Array.IndexOf(invalid, c) >= 0 ? '-' : c).ToArray();
        // Trailing dots are removed because Windows drops them from folder names; "a..." becomes
        // "a".
        var cleaned = new string(chars).Trim().TrimEnd('.');
        return string.IsNullOrEmpty(cleaned) ? "بدون اسم" : cleaned;
    }
}
