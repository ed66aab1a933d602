namespace OmrGrader.Core.Grading;

/// <summary>
/// قواعد الدرجات: كم درجة لكل سؤال في كل قسم. غياب الدرجة يجعلها 1.
/// </summary>
public sealed class GradingScheme
{
    public Dictionary<string, double> PointsPerQuestion { get; init; } = new();
    /// <summary>
    /// These keys must keep ExamSheet.Key's "section#index" format, or overrides silently stop
    /// matching.
    /// </summary>
    public Dictionary<string, double> QuestionOverrides { get; init; } = new();
    public Dictionary<string, int> QuestionCount { get; init; } = new();
    public Dictionary<string, double> FullMark { get; init; } = new();
    public bool Confirmed { get; set; }

    /// <summary>
    /// The order is a per-question override keyed like ExamSheet.Key (e.g. "s1#3"), then the
    /// section's points, then the default 1.0.
    /// </summary>
    public double PointsFor(string sectionId, int questionIndex) =>
        QuestionOverrides.TryGetValue(ExamSheet.Key(sectionId, questionIndex), out var overridden) ? overridden
        : PointsPerQuestion.TryGetValue(sectionId, out var perSection) ? perSection
        : 1.0;

    /// <summary>عدد أسئلة القسم إن حُدّد.</summary>
    public int? CountFor(string sectionId) => QuestionCount.TryGetValue(sectionId, out var n) ? n : null;

    /// <summary>
    /// Null means no full mark is set for the section.
    /// </summary>
    public double? FullMarkFor(string sectionId) => FullMark.TryGetValue(sectionId, out var n) ? n : null;

    /// <summary>
    /// هل السؤال ضمن الامتحان؟ الأقسام بلا تعداد تبقى مضمّنة كلها.
    /// </summary>
    public bool InExam(string sectionId, int questionIndex) => CountFor(sectionId) is not { } n || questionIndex < n;
}
