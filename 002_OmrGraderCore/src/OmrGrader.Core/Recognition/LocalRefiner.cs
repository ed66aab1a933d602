using OpenCvSharp;
using OmrGrader.Core.Templates;

namespace OmrGrader.Core.Recognition;

/// <summary>
/// Second alignment pass: absorbs the scan's residual local warp.
///
/// Alignment by features leaves a residual wherever keypoints thin out, and that
/// residual is locally coherent: whole question blocks sit a few pixels off. Each
/// question block is matched against the reference by normalized cross-correlation
/// around the displacement a smooth field predicts; a block whose match does not
/// clearly beat chance keeps the field's value.
/// </summary>
internal static class LocalRefiner
{
    /// <summary>The match has to be clearly better than chance.</summary>
    private const double MinConfidence = 0.45;

    public static Point2d[] Refine(
        Mat referenceNormalized, Mat alignedNormalized,
        IReadOnlyList<Rect2d> questionBoxes, double bubbleHeight,
        IReadOnlyList<(Point2d Point, Point2d Residual)> featureResiduals,
        out double matchedShare)
    {
        int n = questionBoxes.Count;
        var centers = questionBoxes
            .Select(b => new Point2d(b.X + b.Width / 2, b.Y + b.Height / 2)).ToArray();

        // All sizes scale with bubble height. At 20 px that gives margin 9, wide search 17, narrow
        // search 10, pitch 6 and a shift cap of 32.
        int radius = Math.Max(2, (int)Math.Round(0.45 * bubbleHeight));
        int maxRadius = Math.Max(4, (int)Math.Round(0.85 * bubbleHeight));
        int minCell = Math.Max(4, (int)Math.Round(0.5 * bubbleHeight));
        int pitch = Math.Max(2, (int)Math.Round(0.28 * bubbleHeight));
        double maxShift = 1.6 * bubbleHeight;

        // ── pass 1: field from the alignment residuals, per-question search around it ──
        var field = DisplacementField.Fit(
            featureResiduals.Select(r => r.Point).ToList(),
            featureResiduals.Select(r => r.Residual).ToList(),
            referenceNormalized.Width, referenceNormalized.Height,
            outlierPx: Math.Max(3, 0.3 * bubbleHeight), maxShift: maxShift);
        var first = new (Point2d Shift, double Confidence)[n];
        for (int i = 0; i < n; i++)
            first[i] = Match(referenceNormalized, alignedNormalized,
                             questionBoxes[i], field.At(centers[i]), maxRadius, minCell, radius);

        var matched = Enumerable.Range(0, n).Where(i => first[i].Confidence >= MinConfidence).ToList();
        // An empty box list reports a full share.
        matchedShare = n == 0 ? 1 : (double)matched.Count / n;

        // ── pass 2: refit the field on what pass 1 reached ──
        // Skipped below 12 cells, where the first field is kept.
        var revised = matched.Count >= 12
            ? DisplacementField.Fit(
                matched.Select(i => centers[i]).ToList(),
                matched.Select(i => first[i].Shift).ToList(),
                referenceNormalized.Width, referenceNormalized.Height,
                outlierPx: Math.Max(3, 0.25 * bubbleHeight), maxShift: maxShift)
            : field;

        // ── pass 3: a narrow search around the REVISED field ──
        var shifts = new Point2d[n];
        for (int i = 0; i < n; i++)
        {
            Point2d predicted = revised.At(centers[i]);
            var match = Match(referenceNormalized, alignedNormalized,
                              questionBoxes[i], predicted, pitch, pitch, radius);
            shifts[i] = match.Confidence >= MinConfidence
                ? match.Shift
                : predicted;
        }
        return shifts;
    }

    /// <summary>Normalized cross-correlation over a window, result in original scan
    /// pixels. The window covers the printed feature plus <paramref name="margin"/>
    /// pixels on every side, searched within the given radii around the guess.</summary>
    private static (Point2d Shift, double Confidence) Match(
        Mat reference, Mat aligned, Rect2d box, Point2d guess,
        int radiusX, int radiusY, int margin)
    {
        var page = new Rect(0, 0, aligned.Width, aligned.Height);
        // The template is the box plus the margin, clipped to the page. The source adds the search
        // radii around the rounded guess.
        Rect refWin = new Rect((int)(box.X - margin), (int)(box.Y - margin),
                               (int)(box.Width + 2 * margin), (int)(box.Height + 2 * margin)).Intersect(page);
        int gx = (int)Math.Round(guess.X), gy = (int)Math.Round(guess.Y);
        Rect srcWin = new Rect(refWin.X + gx - radiusX, refWin.Y + gy - radiusY,
                               refWin.Width + 2 * radiusX, refWin.Height + 2 * radiusY).Intersect(page);
        // The source must exceed the template in both axes to leave room to search. Otherwise the
        // guess returns with zero confidence, below MinConfidence.
        if (refWin.Width < 8 || refWin.Height < 8 || srcWin.Width <= refWin.Width
            || srcWin.Height <= refWin.Height)
            return (guess, 0);

        using var tpl = new Mat(reference, refWin);
        using var src = new Mat(aligned, srcWin);
        // A nearly flat template (plain paper) has nothing to match, and its normalized
        // correlation is meaningless.
        Cv2.MeanStdDev(tpl, out _, out Scalar tplStd);
        // A standard deviation below 8 grey levels counts as flat.
        if (tplStd.Val0 < 8)
            return (guess, 0);

        using var result = new Mat();
        Cv2.MatchTemplate(src, tpl, result, TemplateMatchModes.CCoeffNormed);
        Cv2.MinMaxLoc(result, out _, out double confidence, out _, out Point best);
        // template-local -> scan pixels: srcWin + hit, minus where refWin starts in it
        return (new Point2d(srcWin.X + best.X - refWin.X, srcWin.Y + best.Y - refWin.Y), confidence);
    }
}

/// <summary>
/// A smooth displacement field over the page: matched offsets, one polynomial
/// (quadratic or cubic) least-squares fit, or their median when there are too few.
/// </summary>
internal sealed class DisplacementField
{
    // coefficient vectors for two coordinates (x and y of the bubble centre); null when
    // there are too few matched points for a quadratic: the constant carries on
    private readonly double[]? _ax, _ay;
    private readonly Point2d _constant;
    private readonly double _w, _h;
    // Bound applied to every evaluation, in both coordinates.
    private readonly double _maxShift;
    // Cubic terms when there were enough points (see Fit).
    private readonly bool _cubic;

    private DisplacementField(double[]? ax, double[]? ay, Point2d constant, double w, double h,
                              bool cubic, double maxShift)
    { _ax = ax; _ay = ay; _constant = constant; _w = w; _h = h; _cubic = cubic; _maxShift = maxShift; }

    /// <summary>A cubic from 60 points on, a quadratic from 12, below that the median
    /// offset. Points whose fit residual is far above the median one are dropped, for
    /// up to five rounds.</summary>
    public static DisplacementField Fit(
        List<Point2d> points, List<Point2d> offsets, double width, double height,
        double outlierPx, double maxShift)
    {
        // With no points, the field is zero everywhere.
        if (points.Count == 0)
            return new DisplacementField(null, null, new Point2d(0, 0), width, height, false, maxShift);
        var keep = Enumerable.Range(0, points.Count).ToList();
        if (points.Count < 12)                    // too few cells: constant, no shape
            return new DisplacementField(null, null, MedianOffset(offsets, keep), width, height, false, maxShift);

        // Iteratively drop points whose fit residual is far from the median one: the
        // match confidence is no guarantee, and a single unrecognised printing would
        // otherwise claim the whole field.
        bool cubic = points.Count >= 60;
        double[]? ax = null, ay = null;
        for (int iter = 0; iter < 5; iter++)
        {
            ax = Solve(points, offsets.Select(o => o.X).ToList(), keep, width, height, cubic);
            ay = Solve(points, offsets.Select(o => o.Y).ToList(), keep, width, height, cubic);
            if (ax is null || ay is null) break;
            var residuals = keep.Select(i => Distance(Eval(ax, ay, points[i], width, height, cubic), offsets[i])).ToList();
            // This takes the upper median when the count is even.
            double median = residuals.Order().ElementAt(residuals.Count / 2);
            // For example, a median residual of 2 with outlierPx 3 gives a limit of 5.
            double limit = Math.Max(outlierPx, 2.5 * median);
            var next = keep.Where((_, k) => residuals[k] <= limit).ToList();
            // Stops when nothing was dropped, or when fewer than 12 would remain. The cubic choice
            // stays even if drops leave fewer than 60 points.
            if (next.Count == keep.Count || next.Count < 12) break;
            keep = next;
        }
        // If the solve failed, the field falls back to the median offset of the points still kept.
        if (ax is null || ay is null)
            return new DisplacementField(null, null, MedianOffset(offsets, keep), width, height, false, maxShift);
        return new DisplacementField(ax, ay, default, width, height, cubic, maxShift);
    }

    public Point2d At(Point2d p)
    {
        Point2d raw = _ax is null || _ay is null
            ? _constant
            : Eval(_ax, _ay, p, _w, _h, _cubic);
        // Each axis is clamped to ±maxShift, so a polynomial extrapolating near the edges cannot
        // throw a box far off.
        return new Point2d(Math.Clamp(raw.X, -_maxShift, _maxShift),
                            Math.Clamp(raw.Y, -_maxShift, _maxShift));
    }

    private static Point2d MedianOffset(List<Point2d> offsets, List<int> keep) => new(
        keep.Select(i => offsets[i].X).Order().ElementAt(keep.Count / 2),
        keep.Select(i => offsets[i].Y).Order().ElementAt(keep.Count / 2));

    private static double[] Terms(Point2d p, double w, double h, bool cubic)
    {
        // Coordinates are mapped to -0.5..0.5 across the page so the powers stay comparable in
        // size.
        double x = p.X / w - 0.5, y = p.Y / h - 0.5;
        return cubic
            ? [1, x, y, x * x, x * y, y * y, x * x * x, x * x * y, x * y * y, y * y * y]
            : [1, x, y, x * x, x * y, y * y];
    }

    private static Point2d Eval(double[] ax, double[] ay, Point2d p, double w, double h, bool cubic)
    {
        var t = Terms(p, w, h, cubic);
        return new Point2d(t.Zip(ax).Sum(z => z.First * z.Second), t.Zip(ay).Sum(z => z.First * z.Second));
    }

    private static double Distance(Point2d a, Point2d b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private static double[]? Solve(List<Point2d> points, List<double> values, List<int> keep, double w, double h, bool cubic)
    {
        // A cubic has 10 coefficients and a quadratic 6. The 12-point minimum is twice the
        // quadratic's count.
        int unknowns = cubic ? 10 : 6;
        using var a = new Mat(keep.Count, unknowns, MatType.CV_64FC1);
        using var b = new Mat(keep.Count, 1, MatType.CV_64FC1);
        for (int r = 0; r < keep.Count; r++)
        {
            double[] terms = Terms(points[keep[r]], w, h, cubic);
            for (int c = 0; c < unknowns; c++) a.Set(r, c, terms[c]);
            b.Set(r, 0, values[keep[r]]);
        }
        using var sol = new Mat();
        // SVD: a least-squares solve that copes with a rank-deficient system.
        if (!Cv2.Solve(a, b, sol, DecompTypes.SVD)) return null;
        return Enumerable.Range(0, unknowns).Select(i => sol.At<double>(i, 0)).ToArray();
    }
}
