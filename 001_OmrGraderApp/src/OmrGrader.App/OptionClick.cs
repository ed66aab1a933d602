namespace OmrGrader.App;

/// <summary>نقرة على خانة في ورقة الامتحان: القسم والسؤال والبديل، وهل ينعكس الاختيار أو يزول.</summary>
public sealed record OptionClick(string SectionId, int QuestionIndex, int OptionIndex, bool Toggle, bool Clear);
