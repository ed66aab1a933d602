namespace OmrGrader.Core.Recognition;

/// <summary>
/// One filled bubble for <see cref="SheetSimulator"/> to draw.
/// </summary>
public sealed record SimulatedMark(
    string SectionId,
    int QuestionIndex,
    int OptionIndex,
    MarkStyle Style = MarkStyle.Pencil);
