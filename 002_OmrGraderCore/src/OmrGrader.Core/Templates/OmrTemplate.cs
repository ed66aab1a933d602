using System.Text.Json;
using System.Text.Json.Serialization;

namespace OmrGrader.Core.Templates;

/// <summary>
/// A complete OMR sheet template: page geometry, the answer grid (ordered
/// sections of questions), and the static identification cells that must match
/// on every scanned page.
///
/// <para>
/// Serialized as stable, indented JSON via <see cref="TemplateStore"/> —
/// templates are user-facing data (edited in the template editor, versioned,
/// and handed to the source PC), so the layout is deliberately readable.
/// </para>
/// </summary>
/// <param name="FormatVersion">
/// Version of this template's *content schema* — distinct from the app
/// version. It distinguishes "the PC sent a template built by a newer
/// OmrGrader" from "the PC sent corrupt JSON" — and those two errors need
/// opposite fixes (update the app vs. resend the file).
/// </param>
/// <param name="Name">Human-readable template name, e.g. "MR-Esl-A4-100".</param>
/// <param name="SourceFile">Original source file (PDF path or image name) for reference.</param>
/// <param name="PageWidthPt">Page width in PDF points (1/72 inch).</param>
/// <param name="PageHeightPt">Page height in PDF points.</param>
/// <param name="Direction">Choice reading order; see <see cref="ReadingDirection"/>.</param>
/// <param name="LayoutCode">Batch template-lock layout code (3 uppercase letters, e.g. "ABR").</param>
/// <param name="HeaderNumbers">
/// Numeric codes drawn inside the identification boxes.
/// Matching across pages is what gives us template-line confirmation.
/// </param>
/// <param name="BarcodeBox">The barcode box for score encoding; null if the template lacks one.</param>
/// <param name="Sections">
/// Ordered sections covering the answer grid. Order defines scoring column order.
/// </param>
public sealed record OmrTemplate(
    int FormatVersion,
    string Name,
    string SourceFile,
    double PageWidthPt,
    double PageHeightPt,
    ReadingDirection Direction,
    string? LayoutCode,
    IReadOnlyList<string> HeaderNumbers,
    BoxPt? BarcodeBox,
    IReadOnlyList<TemplateSection> Sections)
{
    /// <summary>The content-schema version this build writes and reads.</summary>
    public const int CurrentFormatVersion = 1;

    /// <summary>Total bubbles on the page.</summary>
    [JsonIgnore]
    public int BubbleCount => Sections.Sum(s => s.Questions.Sum(q => q.Options.Count));

    /// <summary>Every option across all sections, in answer-grid (scoring-column) order.</summary>
    [JsonIgnore]
    public IEnumerable<TemplateOption> AllOptions =>
        Sections.SelectMany(s => s.Questions).SelectMany(q => q.Options);

    /// <summary>Finds a section by kind, or null if absent.</summary>
    public TemplateSection? FindSection(SectionKind kind) =>
        Sections.FirstOrDefault(s => s.Kind == kind);
}

/// <summary>Raised when a template cannot be built or parsed; message is user-facing.</summary>
public sealed class TemplateBuildException : Exception
{
    /// <summary>Creates the exception with a user-facing message.</summary>
    public TemplateBuildException(string message) : base(message) { }
}

/// <summary>A built template plus any non-fatal warnings the admin should see.</summary>
public sealed record TemplateBuildResult(OmrTemplate Template, IReadOnlyList<string> Warnings);
