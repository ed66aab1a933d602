using System.Text.Json;

namespace OmrGrader.Core.Licensing;

/// <summary>
/// دفتر الحصة المجانية: ملف دائم في مجلد الاختبار يحفظ الأوراق المُرسلة
/// وبصمات الإيصالات المُبلغ عنها والمرفوضة. لكل مجلد اختبار دفتره الخاص.
/// </summary>
public sealed class FreeSheetLedger
{
    /// <summary>اسم الملف في جذر مجلد الاختبار.</summary>
    public const string FileName = "الحصة المجانية.json";

    /// <summary>
    /// These options fix the JSON key names on disk. Renaming a property or changing the policy
    /// makes existing files load with that member at its default.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>رقم صيغة الدفتر.</summary>
    public int FormatVersion { get; set; } = 1;

    /// <summary>بصمات الإيصالات المُبلغ عنها.</summary>
    public List<string> Receipts { get; set; } = new();

    /// <summary>بصمات الإيصالات المرفوضة.</summary>
    public List<string> Rejected { get; set; } = new();

    /// <summary>الفصل المرتبط بكل إيصال مرفوض.</summary>
    public Dictionary<string, string> RejectedTerm { get; set; } = new();
    /// <summary>مفاتيح الأوراق المعفاة.</summary>
    public List<string> Unlocked { get; set; } = new();

    /// <summary>الأوراق المُرسلة حسب مفتاحها.</summary>
    public Dictionary<string, SentSheet> Sent { get; set; } = new();

    /// <summary>تحميل الدفتر (دفتر فارغ عند تعذّر القراءة).</summary>
    public static FreeSheetLedger Load(string examFolder) =>
        TryLoad(examFolder, out var ledger) ? ledger : new FreeSheetLedger();

    /// <summary>
    /// تحميل الدفتر مع التمييز بين غياب الملف (دفتر فارغ، true) والقراءة
    /// المتعذرة (false) — قراءة متعذرة لا تعني دفتراً فارغاً.
    /// </summary>
    public static bool TryLoad(string examFolder, out FreeSheetLedger ledger)
    {
        var path = Path.Combine(examFolder, FileName);
        ledger = new FreeSheetLedger();
        try
        {
            // A missing file is a valid empty ledger. Only unreadable or corrupt files return
            // false.
            if (!File.Exists(path))
            {
                return true;
            }

            var loaded = JsonSerializer.Deserialize<FreeSheetLedger>(File.ReadAllText(path), Json);
            // A file containing the JSON literal null deserializes to null. It is treated as
            // unreadable, not as empty.
            if (loaded == null)
            {
                return false;
            }

            // Explicit nulls in the file overwrite the property initializers. Restoring them means
            // callers never receive null collections.
            loaded.Receipts ??= new List<string>();
            loaded.Rejected ??= new List<string>();
            loaded.Unlocked ??= new List<string>();
            loaded.Sent ??= new Dictionary<string, SentSheet>();
            loaded.RejectedTerm ??= new Dictionary<string, string>();
            ledger = loaded;
            return true;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>حفظ الدفتر (كتابة عبر ملف مؤقت ثم تبديل).</summary>
    public static void Save(string examFolder, FreeSheetLedger ledger)
    {
        var path = Path.Combine(examFolder, FileName);
        var temporary = path + ".tmp";
        // A failure during the write leaves the previous ledger untouched, because only the
        // finished .tmp file replaces it. A leftover .tmp is overwritten on the next save.
        File.WriteAllText(temporary, JsonSerializer.Serialize(ledger, Json));
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// إدراج متعدد لا يكرر مدخلاً موجوداً في القائمة؛ يعيد true إن تغيّرت القائمة.
    /// </summary>
    public static bool AddAll(List<string> list, IEnumerable<string> items)
    {
        var changed = false;
        foreach (var item in items)
        {
            // This uses default string equality, so matching is ordinal and case-sensitive. Items
            // repeated within one call are added once, but duplicates already in the list stay.
            if (!list.Contains(item))
            {
                list.Add(item);
                changed = true;
            }
        }

        return changed;
    }
}

/// <summary>
/// ورقة مُرسلة مسجّلة في «الحصة المجانية.json».
/// </summary>
public sealed record SentSheet
{
    /// <summary>بصمة الورقة.</summary>
    public string H { get; init; } = "";

    /// <summary>الفصل.</summary>
    public string Term { get; init; } = "";

    /// <summary>أُرسلت يدوياً.</summary>
    public bool Manual { get; init; }
}
