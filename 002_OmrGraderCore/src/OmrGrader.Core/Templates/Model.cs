namespace OmrGrader.Core.Templates;

/// <summary>Kind of answer section. Determines what the reader expects inside it.</summary>
public enum SectionKind
{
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
    RightToLeft,
    LeftToRight
}
