using OmrGrader.Core.Templates;

namespace OmrGrader.App;

/// <summary>مربع مرسوم فوق الورقة ونوعه.</summary>
public sealed record Overlay(BoxPt Box, OverlayKind Kind);

/// <summary>نوع المربع المرسوم؛ لكل نوع نمطه في <see cref="SheetView"/>.</summary>
public enum OverlayKind
{
    Outline,
    Selected,
    Correct,
    Wrong,
    ShouldBe,
    Review,
    Key,
    Teacher,
    Unanswered,
    Plain,
}
