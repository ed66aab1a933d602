using OpenCvSharp;
using OmrGrader.Core.Imaging;
using OmrGrader.Core.Templates;

namespace OmrGrader.Core.Recognition;

/// <summary>
/// The answer-key sheet the templates were built from. Rendered once; everything else
/// is measured in its coordinate system (template points -> pixels at the render dpi).
/// </summary>
public sealed class ReferenceSheet : IDisposable
{
    public const int DefaultDpi = 150;

    public OmrTemplate Template { get; }

    /// <summary>Grayscale render, illumination not yet normalized.</summary>
    public Mat Gray { get; }

    /// <summary>
    /// <see cref="Gray"/> with uneven scan lighting divided out. Made once here so
    /// that the alignment features and every darkness measurement stay on the same
    /// scale; normalizing twice would understate the local contrast.
    /// </summary>
    public Mat Normalized { get; }

    public double PxPerPt { get; }

    /// <summary>The average option box height, in pixels: the unit most thresholds scale with.</summary>
    public double BubbleHeightPx { get; }

    /// <summary>Darkness of every printed option, for the blank-template calibration.</summary>
    public IReadOnlyList<double> BlankDarkness { get; }

    // Alignment-feature sets of the reference; SIFT is computed only when first needed.
    internal FeatureSet Orb { get; }

    internal FeatureSet Sift => _sift.Value;

    private readonly Lazy<FeatureSet> _sift;

    private ReferenceSheet(OmrTemplate template, Mat gray)
    {
        Template = template;
        Gray = gray;
        // A page rendered at the default 150 dpi is 150/72 ≈ 2.08 px per pt wide, because PDF
        // points are 1/72 inch.
        PxPerPt = gray.Width / template.PageWidthPt;
        // A template with no options falls back to a 12 pt box, so Average never sees an empty
        // sequence.
        BubbleHeightPx = template.AllOptions.Select(o => o.Box.Height).DefaultIfEmpty(12).Average() * PxPerPt;
        // NormalizationKernel reads BubbleHeightPx, so this line must follow it. For example, 12
        // pt boxes at 150 dpi give 25 px and a 55 px kernel.
        Normalized = Illumination.Normalize(gray, NormalizationKernel);
        BlankDarkness = template.AllOptions
            .Select(o => Measure.Darkness(Normalized, ToPx(o.Box), paperWhite: 255))
            .ToList();
        // The reference and the scans are both normalized, so the complete feature sets
        // below match across them.
        Orb = FeatureSet.Compute(Normalized, FeatureKind.Orb);
        _sift = new Lazy<FeatureSet>(() => FeatureSet.Compute(Normalized, FeatureKind.Sift));
    }

    /// <summary>Illumination-normalization kernel: 2.2 bubble heights.</summary>
    public int NormalizationKernel => (int)Math.Round(BubbleHeightPx * 2.2);

    /// <summary>
    /// Only the first page of the PDF is rendered.
    /// </summary>
    public static ReferenceSheet FromPdf(OmrTemplate template, string pdfPath, int dpi = DefaultDpi) =>
        new(template, ImageLoader.RenderPdfPage(pdfPath, 0, dpi));

    public Rect2d ToPx(BoxPt box) => new(
        box.X * PxPerPt, box.Y * PxPerPt, box.Width * PxPerPt, box.Height * PxPerPt);

    public void Dispose()
    {
        Gray.Dispose();
        Normalized.Dispose();
        Orb.Dispose();
        // Checking IsValueCreated keeps Dispose from computing the SIFT set just to dispose it.
        if (_sift.IsValueCreated) _sift.Value.Dispose();
    }
}
