using OmrGrader.Core.Templates;
using OmrGrader.Core.Recognition;

namespace OmrGrader.Core.Grading;

/// <summary>Answer key: a template version bound to its authoritative sheet layout.</summary>
/// <param name="Version">Test version this key grades against; null when the sheet marks none.</param>
/// <param name="Sheet">Sheet layout holding the marked (correct) bubbles.</param>
public sealed record AnswerKey(string? Version, ExamSheet Sheet)
{
    /// <summary>Marked (correct) choice indices for a question.</summary>
    public IReadOnlyList<int> Correct(string sectionId, int questionIndex) =>
        Sheet.Selected(sectionId, questionIndex);
}

/// <summary>Outcome of a single question for one student.</summary>
/// <param name="SectionId">Section the question belongs to.</param>
/// <param name="QuestionIndex">Zero-based question index.</param>
/// <param name="Name">Question identifier.</param>
/// <param name="Answer">Concatenated detected choice keys.</param>
/// <param name="CorrectAnswer">Concatenated marked correct keys.</param>
/// <param name="Earned">Points awarded.</param>
/// <param name="Max">Maximum points for the question.</param>
/// <param name="Graded">Whether the question awards points.</param>
/// <param name="IsCorrect">Whether the answer scored.</param>
/// <param name="Status">Bubble recognition status of the marks.</param>
public sealed record QuestionResult(
    string SectionId, int QuestionIndex, string Name, string Answer,
    string CorrectAnswer, double Earned, double Max, bool Graded,
    bool IsCorrect, MarkStatus Status)
{
    /// <summary>Whether the question was left unanswered.</summary>
    public bool Unanswered { get; init; }
}

/// <summary>Per-section earned/max score for a student.</summary>
/// <param name="SectionId">Section identifier.</param>
/// <param name="Title">Section title.</param>
/// <param name="Kind">Section kind.</param>
/// <param name="Earned">Points earned in the section.</param>
/// <param name="Max">Maximum section points.</param>
public sealed record SectionScore(
    string SectionId, string Title, SectionKind Kind, double Earned, double Max);

/// <summary>Complete grading result for one student sheet.</summary>
/// <param name="Sheet">The marked sheet snapshot graded.</param>
/// <param name="StudentId">Student identifier.</param>
/// <param name="Version">Test version resolved for this student; null when the sheet marks none.</param>
/// <param name="Status">Submission status.</param>
/// <param name="Questions">One result per question.</param>
/// <param name="Sections">Per-section score rollups.</param>
/// <param name="Total">Total points earned.</param>
/// <param name="Max">Total points possible.</param>
public sealed record StudentResult(
    ExamSheet Sheet, string StudentId, string? Version, StudentStatus Status,
    IReadOnlyList<QuestionResult> Questions, IReadOnlyList<SectionScore> Sections,
    double Total, double Max)
{
    /// <summary>Score percentage rounded to one decimal; zero when the maximum is zero.</summary>
    public double Percent => Max > 0 ? Math.Round(100.0 * Total / Max, 1) : 0;

    /// <summary>Number of questions the sheet has pending review.</summary>
    public int ReviewCount => Sheet.PendingReviewCount;

    /// <summary>Number of questions left unanswered.</summary>
    public int UnansweredCount => Questions.Count(q => q.Unanswered);

    /// <summary>Whether the sheet, with the default or cheat status, has every graded question unanswered.</summary>
    public bool IsBlank =>
        (Status is default(StudentStatus) or StudentStatus.Cheat)
        && Questions.Any(q => q.Graded)
        && Questions.Where(q => q.Graded).All(q => q.Answer == "");
}
