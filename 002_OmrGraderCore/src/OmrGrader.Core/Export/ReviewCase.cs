namespace OmrGrader.Core.Export;

/// <summary>
/// حالة مراجعة واحدة.
/// </summary>
/// <param name="SheetOrder">
/// رقم الورقة في الدفعة؛ <c>null</c> حين لا تخصّ الحالة ورقة بعينها.
/// </param>
/// <param name="Student">الطالب.</param>
/// <param name="Kind">نوع الحالة.</param>
/// <param name="Text">شرح الحالة.</param>
/// <param name="NeedsDecision">تحتاج الحالة إلى قرار.</param>
public sealed record ReviewCase(int? SheetOrder, string Student, ReviewCaseKind Kind,
    string Text, bool NeedsDecision)
{
    /// <summary>
    /// القسم.
    /// </summary>
    public string Section { get; init; } = "";

    /// <summary>
    /// السؤال.
    /// </summary>
    public string Question { get; init; } = "";

    /// <summary>
    /// النصّ المقروء في الخلية.
    /// </summary>
    public string Reading { get; init; } = "";

    /// <summary>
    /// قصاصة صورة الخلية؛ <c>null</c> حين لا تخصّ الحالة خلية بعينها.
    /// </summary>
    public byte[]? Crop { get; init; }
}
