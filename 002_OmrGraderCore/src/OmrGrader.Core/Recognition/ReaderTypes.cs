using System.Text.Json.Serialization;

namespace OmrGrader.Core.Recognition;

/// <summary>
/// What the detector decided about one question.
/// </summary>
public sealed record QuestionReading(
    string SectionId,
    int QuestionIndex,
    string QuestionName,
    IReadOnlyList<int> Selected,
    IReadOnlyList<double> Fills,
    MarkStatus Status)
{
    /// <summary>Drift of this sheet from the template at this question, in page pixels.</summary>
    public double Dx { get; init; }

    /// <summary>
    /// Vertical drift, in page pixels, alongside Dx.
    /// </summary>
    public double Dy { get; init; }

    /// <summary>
    /// Derived from Status on each read, so it is left out of JSON and cannot disagree with a
    /// stored Status.
    /// </summary>
    [JsonIgnore]
    public bool NeedsReview => Status is MarkStatus.Multiple or MarkStatus.Doubtful;
}

/// <summary>
/// Everything the reader extracted from one scanned sheet.
/// </summary>
public sealed record SheetReading(
    string SourceName,
    bool Aligned,
    double AlignmentScore,
    bool UpsideDown,
    string? Barcode,
    IReadOnlyList<QuestionReading> Questions,
    IReadOnlyList<string> Warnings)
{
    /// <summary>True when the sheet was recognised as blank paper: none of
    /// its questions could be laid over real content. Blank pages are dropped
    /// rather than graded.</summary>
    public bool IsBlankPage { get; init; }

    /// <summary>
    /// Defaults to 1.0, above the 0.90 default MinLayoutMatch, so a reading that never sets it
    /// counts as a full layout match.
    /// </summary>
    public double LayoutMatch { get; init; } = 1.0;

    /// <summary>
    /// Linear scan that returns the first match, or null when none exists. If two readings share
    /// the same section and index, the later one is never returned.
    /// </summary>
    public QuestionReading? Find(string sectionId, int questionIndex) =>
        Questions.FirstOrDefault(q => q.SectionId == sectionId && q.QuestionIndex == questionIndex);

    /// <summary>
    /// Lazily evaluated, so it keeps Questions order and re-scans on every enumeration.
    /// </summary>
    public IEnumerable<QuestionReading> InSection(string sectionId) =>
        Questions.Where(q => q.SectionId == sectionId);
}

/// <summary>
/// Thresholds that turn ink darkness into a mark. Darkness is relative to
/// the ink actually detected in this sheet — see
/// <see cref="SheetReader"/> for why a fixed global gate cannot work.
/// </summary>
public sealed record RecognitionSettings
{
    /// <summary>Fill at or above this is a mark regardless of spread.</summary>
    public double StrongFill { get; init; } = 0.3;

    /// <summary>A fill must clear this to count as a mark at all.</summary>
    public double StrongFloor { get; init; } = 0.1;

    /// <summary>A mark is darker than this fraction of the sheet's own
    /// full ink level (see <see cref="SheetReader"/>).</summary>
    public double MarkLevelFactor { get; init; } = 0.55;

    /// <summary>Below this the option looks untouched paper (or a pale
    /// erased-and-not-rewritten mark).</summary>
    public double WeakFill { get; init; } = 0.08;

    /// <summary>Differences inside this band are scan noise: two fills
    /// that differ by no more than this are treated as one level.</summary>
    public double NoiseMargin { get; init; } = 0.05;

    /// <summary>A question needs the winning option to stand this far
    /// clear of the others before it gets an answer.</summary>
    public double MinMargin { get; init; } = 0.05;

    /// <summary>One option must stand this clear of everything else
    /// before the question gets an answer. A second option that is
    /// this many times darker is genuine contention, not noise.</summary>
    public double DiscriminationRatio { get; init; } = 0.6;

    /// <summary>Below this layout match, the sheet's blanks are
    /// discarded. Set to zero to disable.</summary>
    public double MinLayoutMatch { get; init; } = 0.90;

    /// <summary>Fewer options detected as marked than this and the
    /// layout match below, treat as paper. A real sheet always has
    /// several answered questions.</summary>
    public int MinMissingQuestions { get; init; } = 3;

    /// <summary>
    /// One shared instance. Its properties are init-only, so callers derive variants with 'with'
    /// rather than changing it.
    /// </summary>
    public static RecognitionSettings Default { get; } = new();
}
