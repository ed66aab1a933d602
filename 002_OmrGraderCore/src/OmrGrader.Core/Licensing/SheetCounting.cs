using System.Security.Cryptography;
using System.Text;
using OmrGrader.Core.Data;
using OmrGrader.Core.Grading;

namespace OmrGrader.Core.Licensing;

/// <summary>
/// إيصال من الخادم بالأوراق المحتسبة لحساب في شهر معيّن.
/// </summary>
public sealed record SheetReceipt
{
    [System.Text.Json.Serialization.JsonPropertyName("typ")]
    public string Type { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("acc")]
    public long AccountId { get; init; }

    /// <summary>شهر العدّ <c>yyyy-MM</c>.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("term")]
    public string Term { get; init; } = "";

    /// <summary>كلّ ورقة مشمولة: <c>[exam_uid, sheet_hash]</c>.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("items")]
    public List<List<string>> Items { get; init; } = [];

    [System.Text.Json.Serialization.JsonPropertyName("iat")]
    public long IssuedAt { get; init; }

    /// <summary>يقرأ الإيصال من JSON؛ null إن لم يكن إيصالًا صالحًا.</summary>
    public static SheetReceipt? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var r = System.Text.Json.JsonSerializer.Deserialize<SheetReceipt>(json);
            // Only a payload whose typ is "rcpt" is accepted. A JSON null, any other type or
            // malformed JSON returns null.
            return r is { Type: "rcpt" } ? r : null;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>هل يشمل هذه الورقة؟ مطابقة حرفية للزوج.</summary>
    public bool Covers(long accountId, string examUid, string hash) =>
        AccountId == accountId && Items.Any(i => i.Count == 2 && i[0] == examUid && i[1] == hash);
}

/// <summary>
/// عدّ الأوراق المصحَّحة: معرّف الامتحان ومفتاح العدّ وبصمة الورقة.
/// </summary>
public static class SheetCounting
{
    /// <summary>
    /// 16 random bytes give 32 lowercase hex characters.
    /// </summary>
    public static string NewExamUid() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    // Base64 قياسيّ.
    public static string NewCountKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Fills only empty ids and never replaces existing ones. A new CountKey would change every
    /// sheet hash. Returns true when anything was assigned.
    /// </summary>
    public static bool EnsureIds(Exam exam)
    {
        var changed = false;
        if (string.IsNullOrEmpty(exam.Uid)) { exam.Uid = NewExamUid(); changed = true; }
        if (string.IsNullOrEmpty(exam.CountKey)) { exam.CountKey = NewCountKey(); changed = true; }
        return changed;
    }

    /// <summary>إزالة الفراغات وتوحيد الأرقام العربية/الهندية إلى ASCII.</summary>
    public static string NormalizeStudentId(string id)
    {
        // Whitespace is dropped, so "12 34" and "1234" produce the same hash.
        var sb = new StringBuilder(id.Length);
        foreach (var c in id)
        {
            if (char.IsWhiteSpace(c)) continue;
            // Each digit is mapped by its offset, e.g. U+0663 becomes '3'. All other characters
            // pass through unchanged.
            if (c is >= '\u0660' and <= '\u0669') sb.Append((char)('0' + (c - '\u0660')));      // عربية شرقية
            else if (c is >= '\u06F0' and <= '\u06F9') sb.Append((char)('0' + (c - '\u06F0'))); // فارسية
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// بصمة الورقة: أوّل 16 بايت (128 بت) من HMAC-SHA256 بمفتاح العدّ، على رقم
    /// الطالب بعد توحيده.
    /// </summary>
    public static string SheetHash(string countKeyBase64, string studentId)
    {
        // Throws FormatException if the stored key is not valid standard Base64.
        var key = Convert.FromBase64String(countKeyBase64);
        // Changing this prefix or the normalization changes every hash, and existing receipts
        // would stop matching.
        var msg = Encoding.UTF8.GetBytes("omr-sheet-v1|" + NormalizeStudentId(studentId));
        var mac = HMACSHA256.HashData(key, msg);
        // The 32-byte MAC is cut to 16 bytes, which gives 22 unpadded base64url characters.
        return Base64Url.Encode(mac.AsSpan(0, 16));
    }

    /// <summary>هل تُعدّ هذه الورقة؟</summary>
    public static bool Counts(ExamSheet sheet) =>
        sheet.Role == SheetRole.Student
        && !sheet.LooksLikeTeacherSheet
        && !sheet.Reading.IsBlankPage
        && !string.IsNullOrWhiteSpace(sheet.StudentId);
}
