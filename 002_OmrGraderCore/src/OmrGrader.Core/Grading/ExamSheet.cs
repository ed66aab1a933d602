using System.Text.Json.Serialization;
using OmrGrader.Core.Licensing;
using OmrGrader.Core.Recognition;

namespace OmrGrader.Core.Grading;

/// <summary>
/// ورقة ممسوحة واحدة: من أيّ ملف جاءت، ودورها، وما الذي قرأه الماسح فيها.
/// </summary>
public sealed class ExamSheet
{
    /// <summary>
    /// معرّف ثابت للورقة لا يتغيّر بتغيّر ترتيبها.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    public required string SourceName { get; init; }

    /// <summary>ترتيب الورقة (من 1).</summary>
    public int Order { get; set; }

    /// <summary>ملف صورة الورقة بعد الاستقامة.</summary>
    public string? ImageFile { get; set; }

    /// <summary>الملف الأصليّ كما مُسح.</summary>
    public string? OriginalFile { get; set; }
    // حقول غير معروفة تُحفظ كما هي عند القراءة والكتابة.
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }

    /// <summary>رقم الطالب المُدخل يدويًا؛ يتقدّم على الباركود.</summary>
    public string? ManualStudentId { get; set; }

    /// <summary>بصمة الصورة الأصليّة.</summary>
    public string? OriginalHash { get; set; }

    public required SheetReading Reading { get; set; }
    public SheetRole Role { get; set; }

    public FreeScan? Free { get; set; }

    /// <summary>الدور معيَّن يدويًا من المعلّم.</summary>
    public bool RoleLocked { get; set; }

    // تعديلات المعلّم لكل سؤال، بمفتاح Key.
    public Dictionary<string, int[]> Overrides { get; init; } = new();

    /// <summary>
    /// Derived from ManualStudentId and the reading, so it is left out of the saved JSON.
    /// </summary>
    [JsonIgnore]
    public string StudentId
    {
        get
        {
            // A manual entry wins over the barcode. With neither, the result is an empty string
            // rather than null, so callers test for empty.
            return ManualStudentId ?? Reading.Barcode ?? "";
        }
    }
    /// <summary>
    /// Only a non-empty barcode made entirely of zeros counts, e.g. "0000". An empty or missing
    /// barcode never marks a teacher sheet.
    /// </summary>
    [JsonIgnore]
    public bool LooksLikeTeacherSheet => !string.IsNullOrEmpty(Reading.Barcode) && Reading.Barcode.All(c => c == '0');

    // مفتاح السؤال في Overrides.
    public static string Key(string sectionId, int questionIndex) => $"{sectionId}#{questionIndex}";

    /// <summary>ما علّمه الطالب، أو تعديل المعلّم إن وُجد.</summary>
    public IReadOnlyList<int> Selected(string sectionId, int questionIndex)
        => Overrides.TryGetValue(Key(sectionId, questionIndex), out var sel)
            ? sel
            : Reading.Find(sectionId, questionIndex)?.Selected ?? Array.Empty<int>();

    /// <summary>حالة العلامة المعتمدة (قراءة الماسح أو تعديل المعلّم).</summary>
    public MarkStatus Status(string sectionId, int questionIndex)
    {
        // An override decides the status alone. Any selected option gives Ok and an empty array
        // gives Blank, so the scanner's review flag no longer applies.
        if (Overrides.ContainsKey(Key(sectionId, questionIndex)))
            return Selected(sectionId, questionIndex).Count > 0 ? MarkStatus.Ok : MarkStatus.Blank;
        return Reading.Find(sectionId, questionIndex)?.Status ?? MarkStatus.Blank;
    }

    /// <summary>عدد ما يحتاج نظر المعلّم: أسئلة للمراجعة بلا تعديل، ورقم طالب مفقود، وورقة غير مستقيمة.</summary>
    [JsonIgnore]
    public int PendingReviewCount
        => Role == SheetRole.Ignored ? 0
        : Reading.Questions.Count(q => q.NeedsReview && !Overrides.ContainsKey(Key(q.SectionId, q.QuestionIndex)))
          + (Role == SheetRole.Student && string.IsNullOrEmpty(StudentId) ? 1 : 0)
          + (Reading.Aligned ? 0 : 1);
}
