using System.Text.Json.Serialization;

namespace OmrGrader.Core.Templates;

/// <summary>Kind of answer section. Determines what the reader expects inside it.</summary>
public enum SectionKind
{
    /// <summary>
    /// Flag and TestVersion belong to neither IsChoice nor IsTeacherScore.
    /// </summary>
    Flag,          // the وضع mark
    TestVersion,   // نموذج الاختبار
    TrueFalse,     // Arabic ص / خ
    MultipleChoice,
    Matching,
    Essay,
    Completion,
    Practical,     // الأداء التطبيقي — a grid of scores
    Score          // a total box — read as a number, never as an answer
}

/// <summary>Direction marks read in. RTL is the norm for Arabic exams.</summary>
public enum ReadingDirection
{
    /// <summary>
    /// RightToLeft is 0, so a default ReadingDirection reads right to left.
    /// </summary>
    RightToLeft,
    LeftToRight
}

/// <summary>A box on the page in PDF points, measured from the top-left corner.</summary>
public record struct BoxPt(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// These are JsonIgnore, so only X, Y, Width and Height are written to or read from files.
    /// </summary>
    [JsonIgnore] public readonly double CenterX => X + Width / 2;
    [JsonIgnore] public readonly double CenterY => Y + Height / 2;
    [JsonIgnore] public readonly double Right => X + Width;
    [JsonIgnore] public readonly double Bottom => Y + Height;

    /// <summary>The smallest box holding all the given boxes.</summary>
    public static BoxPt Union(IEnumerable<BoxPt> boxes)
    {
        // The list is built once because it is walked four times. An empty input makes Min throw
        // InvalidOperationException.
        var list = boxes.ToList();
        double left = list.Min(b => b.X), top = list.Min(b => b.Y);
        // Example: (0,0,10,10) and (20,5,10,10) give (0,0,30,15).
        return new BoxPt(left, top, list.Max(b => b.Right) - left, list.Max(b => b.Bottom) - top);
    }
}

/// <summary>One bubble: its printed label, the score it stands for (numeric bubbles only), and where it is.</summary>
public sealed record TemplateOption(string Label, double? Value, BoxPt Box);

/// <summary>One row of bubbles. <paramref name="Number"/> is the printed question number, when there is one.</summary>
public sealed record TemplateQuestion(int? Number, string Name, IReadOnlyList<TemplateOption> Options);

/// <summary>A run of questions of one kind, graded together.</summary>
public sealed record TemplateSection(string Id, SectionKind Kind, string Title, IReadOnlyList<TemplateQuestion> Questions)
{
    /// <summary>Answered by choosing an option that the key compares: true/false, multiple choice, matching.</summary>
    [JsonIgnore]
    public bool IsChoice => Kind is SectionKind.TrueFalse or SectionKind.MultipleChoice or SectionKind.Matching;

    /// <summary>Numeric bubbles in which the teacher writes the score: essay, completion, practical, score.</summary>
    [JsonIgnore]
    public bool IsTeacherScore => Kind is SectionKind.Essay or SectionKind.Completion or SectionKind.Practical or SectionKind.Score;
}
