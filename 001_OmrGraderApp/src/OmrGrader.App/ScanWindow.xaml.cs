using OmrGrader.Core.Templates;

namespace OmrGrader.App;

/// <summary>مربع مرسوم فوق الورقة ونوعه.</summary>
public sealed record Overlay(BoxPt Box, OverlayKind Kind);
