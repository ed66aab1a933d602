/*
 * Decides, for each scanned exam sheet, whether its grade may be shown under a free-sheet quota,
 * and which sheets to submit to a server for checking. Build verifies signed receipts from a
 * ledger into (account, term, hash) entries and copies the ledger's rejected, unlocked and sent
 * records. Evaluate hashes each sheet's barcode or manually entered student id with the count key
 * and classifies the sheet. ItemsToSend reuses Evaluate to pick pending, retried or locked-key
 * sheets, merging sheets that share a hash into one item. Open is a fixed instance that shows
 * everything.
 */
namespace OmrGrader.Core.Licensing;

using System;
using System.Collections.Generic;
using System.Linq;
using OmrGrader.Core.Grading;


public sealed class FreeSheetView
{

    private readonly string? _examUid;

    private readonly string? _countKey;

    /// <summary>
    /// Entries from verified receipts. A sheet counts as covered when its hash appears with a
    /// matching account and term.
    /// </summary>
    private readonly HashSet<(long Account, string Term, string Hash)> _covered;

    /// <summary>
    /// Holds hashes, while _unlocked holds sheet ids.
    /// </summary>
    private readonly HashSet<string> _rejected;

    private readonly HashSet<string> _unlocked;

    /// <summary>
    /// Keyed by sheet id; each record carries the hash (H) and the term it was sent under.
    /// </summary>
    private readonly IReadOnlyDictionary<string, SentSheet> _sent;

    /// <summary>
    /// Maps a hash to a sheet id from the sent records. TryAdd keeps the first id met for a hash
    /// instead of throwing on duplicates.
    /// </summary>
    private readonly Dictionary<string, string> _owner;

    private readonly long? _currentAccount;

    private FreeSheetView(string? examUid, string? countKey,
                          HashSet<(long Account, string Term, string Hash)> covered,
                          HashSet<string> rejected, HashSet<string> unlocked,
                          IReadOnlyDictionary<string, SentSheet> sent,
                          long? currentAccount)
    {
        _examUid = examUid; _countKey = countKey;
        _covered = covered; _rejected = rejected; _unlocked = unlocked;
        _sent = sent; _currentAccount = currentAccount;
        _owner = new Dictionary<string, string>();
        foreach (var (sheetId, st) in sent) _owner.TryAdd(st.H, sheetId);
    }

    /// <summary>
    /// Only Open sets this to true. Instances from Build always enforce the rules.
    /// </summary>
    private bool AllVisible { get; init; }

    public bool Enforced => !AllVisible;

    public static FreeSheetView Build(FreeSheetLedger ledger, string examUid, string? countKey,
                                      IReadOnlyDictionary<string, string> publicKeys,
                                      long? currentAccount)
    {
        var covered = new HashSet<(long, string, string)>();
        // With an empty exam uid, no receipt is read, so nothing is covered.
        if (!string.IsNullOrEmpty(examUid))
            foreach (var jws in ledger.Receipts ?? [])
            {
                // Tokens that fail verification or parsing are skipped. Only two-element items
                // whose first element is this exam's uid add their second element, a hash, as
                // covered.
                var r = SheetReceipt.Parse(Jws.Verify(jws, publicKeys, "omr-rcpt"));
                if (r is null) continue;
                foreach (var item in r.Items)
                    if (item.Count == 2 && item[0] == examUid)
                        covered.Add((r.AccountId, r.Term, item[1]));
            }

        if (countKey is not null)
            // A count key shorter than 16 bytes, or not Base64 at all, counts as no count key.
            try { if (Convert.FromBase64String(countKey).Length < 16) countKey = null; }
            catch (FormatException) { countKey = null; }

        // Null ledger collections become empty ones, and each is copied into a new collection.
        return new FreeSheetView(examUid, countKey, covered,
            new HashSet<string>(ledger.Rejected ?? []),
            new HashSet<string>(ledger.Unlocked ?? []),
            new Dictionary<string, SentSheet>(ledger.Sent ?? new Dictionary<string, SentSheet>()),
            currentAccount);
    }

    /// <summary>
    /// The barcode is used only when it is non-blank and the sheet does not look like a teacher
    /// sheet.
    /// </summary>
    private static string? StudentBarcode(ExamSheet sheet) =>
        !string.IsNullOrWhiteSpace(sheet.Reading.Barcode) && !sheet.LooksLikeTeacherSheet
            ? sheet.Reading.Barcode : null;

    /// <summary>
    /// Only sheets passing this test are subject to the quota; Evaluate shows every other sheet.
    /// </summary>
    public static bool Subject(ExamSheet sheet) =>

        sheet.Free != null && sheet.Role == SheetRole.Student && !sheet.LooksLikeTeacherSheet
        && !sheet.Reading.IsBlankPage && sheet.Reading.Aligned;

    /// <summary>
    /// The barcode wins over the manual id. With a blank barcode and manual id "1234", "1234" is
    /// hashed. With neither, the result is null, which Evaluate reports as NeedsStudentId.
    /// </summary>
    public string? HashOf(ExamSheet sheet)
    {
        if (_countKey is null) return null;
        var basis = StudentBarcode(sheet) ?? sheet.ManualStudentId ?? "";

        return string.IsNullOrWhiteSpace(basis) ? null : SheetCounting.SheetHash(_countKey, basis);
    }

    /// <summary>
    /// A key without a usable barcode hashes "key|" plus its id, so each such key gets its own
    /// hash.
    /// </summary>
    private string? KeyHash(ExamSheet key) =>
        _countKey is null ? null
        : SheetCounting.SheetHash(_countKey, StudentBarcode(key) ?? "key|" + key.Id);

    public bool KeyRejected(ExamSheet key) => KeyHash(key) is { } h && _rejected.Contains(h);

    /// <summary>
    /// True whenever the barcode was not used, including for sheets that look like teacher sheets.
    /// </summary>
    private static bool IsManual(ExamSheet sheet) => StudentBarcode(sheet) is null;

    private bool Opened(ExamSheet sheet, string hash)
    {
        // 1 The server says this exact entry matched the sheet
        if (_unlocked.Contains(sheet.Id)) return true;

        // 2 A granted sheet-range entry for this exam that contains this student.
        var terms = new HashSet<string> { sheet.Free?.Term ?? "" };
        // The sent term is tried only if the sent hash still equals the current one. A sheet whose
        // student id changed after sending therefore does not reuse the old term.
        if (_sent.TryGetValue(sheet.Id, out var st) && st.H == hash) terms.Add(st.Term);
        // A missing Free gives account 0. For example, with AccountId 5, term "T1" and current
        // account 7, (5,T1,h) and (7,T1,h) are checked.
        var accounts = new HashSet<long> { sheet.Free?.AccountId ?? 0 };
        if (_currentAccount is { } acct) accounts.Add(acct);
        foreach (var account in accounts)
            foreach (var term in terms)
                if (_covered.Contains((account, term, hash))) return true;
        return false;
    }

    public IReadOnlyDictionary<string, SheetAccess> Evaluate(IEnumerable<ExamSheet> sheets)
    {
        // Sorting by Order makes the earliest sheet claim a hash, so later sheets with the same
        // hash become duplicates.
        var ordered = sheets.OrderBy(s => s.Order).ToList();
        var result = new Dictionary<string, SheetAccess>();

        // Collects the hashes of every barcoded sheet with Free. A manual id equal to any barcode
        // is then a duplicate, even when the manual sheet comes first.
        var barcodeStudents = new HashSet<string>();
        if (!AllVisible && _countKey is not null)
            foreach (var s in ordered)
                if (s.Free != null && StudentBarcode(s) is { } b)
                    barcodeStudents.Add(SheetCounting.SheetHash(_countKey, b));

        var seen = new HashSet<string>();
        foreach (var s in ordered)
        {
            if (AllVisible || !Subject(s)) { result[s.Id] = SheetAccess.Visible; continue; }
            if (_unlocked.Contains(s.Id))
            {
                // An unlocked sheet still claims its hash, so a later sheet with the same hash is
                // flagged.
                if (HashOf(s) is { } rh) seen.Add(rh);
                result[s.Id] = SheetAccess.Visible; continue;
            }
            // Without a count key nothing can be hashed, so every remaining subject sheet waits.
            if (_countKey is null) { result[s.Id] = SheetAccess.Pending; continue; }

            var h = HashOf(s);
            if (h is null) { result[s.Id] = SheetAccess.NeedsStudentId; continue; }
            // For example, if sheet A has barcode "S1" and sheet B has manual id "S1", B is a
            // duplicate. Two barcoded sheets with one hash fail at seen.Add. When the manual test
            // is true, || skips seen.Add, so a duplicate manual sheet does not claim the hash.
            if (IsManual(s) && (_owner.TryGetValue(h, out var o) && o != s.Id || barcodeStudents.Contains(h))
                || !seen.Add(h))
            {
                result[s.Id] = SheetAccess.DuplicateStudentId; continue;
            }

            // Being opened takes precedence over a recorded rejection.
            result[s.Id] = Opened(s, h) ? SheetAccess.Visible
                         : _rejected.Contains(h) ? SheetAccess.NeedsSubscription
                         : SheetAccess.Pending;
        }
        return result;
    }

    public bool KeyLocked(ExamSheet key)
    {
        // Keys without Free, keys that look like teacher sheets, and blank keys are never locked.
        if (AllVisible || key.Free is null || key.LooksLikeTeacherSheet || key.Reading.IsBlankPage)
            return false;
        if (_unlocked.Contains(key.Id)) return false;            
        // A null hash, meaning no count key, counts as locked.
        return KeyHash(key) is not { } kh || !Opened(key, kh);   
    }


    public IReadOnlyList<SheetToSend> ItemsToSend(IReadOnlyList<ExamSheet> sheets,
                                                  Func<string, bool> retryRejected,
                                                  bool includeLockedKeys)
    {
        // Open instances and an empty exam uid yield nothing to send.
        if (AllVisible || string.IsNullOrEmpty(_examUid)) return Array.Empty<SheetToSend>();
        var access = Evaluate(sheets);
        var items = new List<SheetToSend>();
        var byHash = new Dictionary<string, SheetToSend>();
        foreach (var s in sheets.OrderBy(s => s.Order))
        {
            string? hash;
            var manual = false;
            // Keys
            if (s.Role == SheetRole.Key)
            {
                // Skips unlocked keys. A locked key with a barcode is sent only when
                // includeLockedKeys is set; a locked key without one is always sent.
                if (!KeyLocked(s) || StudentBarcode(s) is not null && !includeLockedKeys) continue;
                hash = KeyHash(s);
                if (hash is null) continue;
                // retryRejected decides, per hash, whether a rejected key is sent again.
                if (_rejected.Contains(hash) && !retryRejected(hash)) continue;
            }
            else
            {
                // Evaluate writes an entry for every sheet passed in, so this lookup finds one.
                var a = access[s.Id];
                hash = HashOf(s);
                // Sends pending sheets, rejected ones when retried, and duplicates only when
                // includeLockedKeys is set.
                var send = a == SheetAccess.Pending
                        || a == SheetAccess.NeedsSubscription && hash is not null && retryRejected(hash)
                        || a == SheetAccess.DuplicateStudentId && includeLockedKeys;
                if (hash is null || !send) continue;
                manual = IsManual(s);
            }
            

            // Sheets sharing a hash become one item. The first sheet's id and Manual flag are
            // kept, and later ids are appended.
            if (byHash.TryGetValue(hash, out var item)) item.AlsoSheetIds.Add(s.Id);
            else
            {
                var built = new SheetToSend(new SheetItem(_examUid, hash), s.Id, manual);
                byHash[hash] = built; items.Add(built);
            }
        }
        return items;
    }

    /// <summary>
    /// Applies one retry decision to every rejected hash.
    /// </summary>
    public IReadOnlyList<SheetToSend> ItemsToSend(IReadOnlyList<ExamSheet> sheets, bool includeRejected,
                                                  bool includeLockedKeys = false) =>
        ItemsToSend(sheets, _ => includeRejected, includeLockedKeys);


    /// <summary>
    /// Returns a short user-facing label. Values not listed, such as Visible, give an empty string.
    /// </summary>
    public static string Describe(SheetAccess access) => access switch
    {
        SheetAccess.Pending => "بانتظار التحقق",
        SheetAccess.NeedsStudentId => "أدخل رقم الطالب",
        SheetAccess.DuplicateStudentId => "رقم الطالب مكرر",
        SheetAccess.NeedsSubscription => "اشترك لعرض درجتها",
        SheetAccess.KeyLocked => "المفتاح غير متحقق منه",
        SheetAccess.TeacherAsStudent => "ورقة المعلم",
        _ => "",
    };

    /// <summary>
    /// Returns the matching user-facing instruction for each status label, with the same empty
    /// fallback.
    /// </summary>
    public static string Remedy(SheetAccess access) => access switch
    {
        SheetAccess.Pending => "تظهر درجاتها بعد التحقق عبر الإنترنت (تلقائيًّا، أو من «حسابي» ← «تحديث الحالة الآن»)",
        SheetAccess.NeedsStudentId => "اكتب رقم الطالب في خانة «رقم الطالب» ثم احفظ",
        SheetAccess.DuplicateStudentId => "رقم الطالب لورقة أخرى في الاختبار: صحّحه، أو أعد مسح الورقة ليُقرأ باركودها",
        SheetAccess.NeedsSubscription => "تجاوزت الحصة المجانية لهذا الفصل: اشترك من «حسابي» ← «الاشتراك والدفع»، ثم اضغط «تحديث الحالة الآن»",
        SheetAccess.KeyLocked => "مفتاح الإجابة ليس ورقة المعلم المقروءة: امسح ورقة المعلم (باركودها أصفار) واجعلها «مفتاح الإجابة»، أو انتظر التحقق من المفتاح عبر الإنترنت",
        SheetAccess.TeacherAsStudent => "ورقة المعلم جُعلت ورقة طالب: اجعل دورها «مفتاح الإجابة»",
        _ => "",
    };

    /// <summary>
    /// Has empty sets and AllVisible set, so Evaluate shows every sheet, KeyLocked is false and
    /// ItemsToSend returns nothing.
    /// </summary>
    public static FreeSheetView Open { get; } = new(null, null, new(), new(), new(), new Dictionary<string, SentSheet>(), null)
    { AllVisible = true };
}
