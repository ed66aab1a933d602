using OmrGrader.Core.Imaging;
using OpenCvSharp;

namespace OmrGrader.Core.Recognition;

/// <summary>The result of aligning a scan to the reference sheet.</summary>
/// <param name="RefToScan">3x3 homography mapping reference-sheet pixel coordinates into the scan.</param>
/// <param name="Score">Alignment confidence: a normalized cross-correlation of the illumination-normalized
/// images at quarter scale (1 = perfect). Mis-registrations are near 0 or negative.</param>
/// <param name="ScanRotation">If non-null, the scan must first be rotated by this amount so its upright patterns
/// coincide with the reference's (handles 90°/180° upside-down phone uploads).</param>
/// <param name="UpsideDown">Whether the rotated scan is upside-down (180°).</param>
public sealed record Alignment(Mat RefToScan, double Score, RotateFlags? ScanRotation, bool UpsideDown) : IDisposable
{
    /// <summary>Matches within the drift limit: each reference point and where the polished warp moves it.</summary>
    public IReadOnlyList<(Point2d Reference, Point2d Drift)> Residuals { get; init; } = [];
    public void Dispose() => RefToScan.Dispose();
}

/// <summary>
/// Registration of a scanned/uploaded sheet onto its own reference: the same PDF renders the same sheet,
/// so the scan is the reference plus a warp (translation, rotation, perspective, scale), possibly including
/// a 90°/180° rotation for portrait phone photos. Features are matched in illumination-normalized images;
/// the warp is then polished by enhanced correlation on the normalized pair itself and mapped back to the
/// scan's full resolution.
/// </summary>
public static class SheetAligner
{
    public const double MinimumScore = 0.30;
    private const double GoodScore = 0.55;

    public static Alignment? Align(ReferenceSheet reference, Mat scanGray)
    {
        // A landscape reference wants a landscape scan; a portrait reference wants a portrait scan.
        var referenceLandscape = reference.Gray.Width > reference.Gray.Height * 1.1;
        // The 1.1 margin makes near-square images count as portrait on both sides: a 1100x1000
        // image is not landscape, because 1100 is not greater than 1100.
        var scanLandscape = scanGray.Width > scanGray.Height * 1.1;
        // When the orientations differ, only the two quarter turns are tried. When they agree, the
        // scan is tried as is and then turned 180°.
        var rotations = scanLandscape != referenceLandscape
            ? new RotateFlags?[] { RotateFlags.Rotate90Clockwise, RotateFlags.Rotate90Counterclockwise }
            : new RotateFlags?[] { null, RotateFlags.Rotate180 };

        Alignment? best = null;
        foreach (var rotation in rotations)
        {
            // The rotated copy lives only for this iteration. An Alignment keeps just its
            // homography, so callers re-rotate the scan using ScanRotation.
            using var rotated = rotation is { } r ? Rotate(scanGray, r) : null;
            var candidate = TryBoth(reference, rotated ?? scanGray, rotation);
            // A later rotation has to beat the current best by at least 0.05 to replace it, so the
            // earlier rotation wins near ties. The losing candidate is disposed here.
            if (best is not null && candidate is not null && candidate.Score < best.Score + 0.05)
            {
                candidate.Dispose();
                candidate = null;
            }

            best = Better(best, candidate);
            // A good enough score skips the remaining rotation.
            if (best is not null && best.Score >= GoodScore)
                return best;
        }

        // Below MinimumScore the best candidate is disposed, and null means the alignment failed.
        if (best is not null && best.Score >= MinimumScore)
            return best;
        best?.Dispose();
        return null;
    }

    public static Mat Rotate(Mat image, RotateFlags rotation)
    {
        var rotated = new Mat();
        Cv2.Rotate(image, rotated, rotation);
        return rotated;
    }

    private static Alignment? TryBoth(ReferenceSheet reference, Mat scan, RotateFlags? rotation)
    {
        // SIFT runs only when ORB fails or scores below GoodScore.
        var orb = TryAlign(reference, scan, reference.Orb, rotation);
        if (orb is not null && orb.Score >= GoodScore) return orb;
        return Better(orb, TryAlign(reference, scan, reference.Sift, rotation));
    }

    /// <summary>
    /// Ties go to a. The loser is always disposed, so neither argument may be used afterwards
    /// except through the returned value.
    /// </summary>
    private static Alignment? Better(Alignment? a, Alignment? b)
    {
        if (a is null) return b;
        if (b is null) return a;
        if (a.Score >= b.Score)
        {
            b.Dispose();
            return a;
        }
        a.Dispose();
        return b;
    }

    private static Alignment? TryAlign(ReferenceSheet reference, Mat scan, FeatureSet refFeatures, RotateFlags? rotation)
    {
        // Work at reference resolution: scale the scan so its width matches the reference, then normalize the
        // illumination (sheet background → bright, ink → dark). Feature detection and warping at this size cost a
        // fraction of the original resolution, at negligible accuracy loss.
        var refSize = reference.Gray.Size();
        // The scale comes from the widths alone. For example, a 1240 px reference against a 2480
        // px scan gives 0.5, which downsamples with Area; scales above 1 upsample with Cubic.
        var scale = (double)refSize.Width / scan.Width;
        using var scanScaled = new Mat();
        Cv2.Resize(scan, scanScaled, new Size(0, 0), scale, scale,
            scale < 1 ? InterpolationFlags.Area : InterpolationFlags.Cubic);
        using var scanNorm = Illumination.Normalize(scanScaled, reference.NormalizationKernel);
        // scanToRef maps scaled-scan pixels to reference pixels.
        var (scanToRef, inliers) = EstimateHomography(refFeatures, scanNorm);
        if (scanToRef is null) return null;

        // Polish the homography on the normalized pair itself with a global correlation (ECC).
        using var seedScanToRef = scanToRef;
        using var polished = RefineEcc(reference.Normalized, scanNorm, seedScanToRef);
        // The clone gives refined its own Mat, so its using block never disposes seedScanToRef a
        // second time.
        using var refined = polished ?? seedScanToRef.Clone();

        // Drift is what the polished warp does to each matched point: a distorted page shows up as a pattern
        // of arrows, which is what the quality report is about.
        var mapped = Cv2.PerspectiveTransform(inliers.Select(p => p.Scan).ToArray(), refined);
        // Matches whose drift exceeds 1.8 bubble heights on either axis are dropped. With a 20 px
        // bubble, that limit is 36 px.
        var limit = 1.8 * reference.BubbleHeightPx;
        var residuals = inliers.Select((p, i) => (p.Reference, Drift: new Point2d(mapped[i].X - p.Reference.X, mapped[i].Y - p.Reference.Y)))
            .Where(r => Math.Abs(r.Drift.X) <= limit && Math.Abs(r.Drift.Y) <= limit).ToList();

        // Map the polished transform back to the scan's own resolution (divide the scale out), so readers sample
        // the full-resolution image at exact bubble coordinates.
        using var inverse = refined.Inv();
        // refined maps the scaled scan to the reference, so its inverse maps the reference to the
        // scaled scan. Left-multiplying by diag(1/s, 1/s, 1) then reaches full-resolution scan
        // pixels: at s = 0.5, (300, 400) becomes (600, 800).
        using var unscale = Mat.Eye(3, 3, MatType.CV_64FC1).ToMat();
        unscale.Set(0, 0, 1 / scale);
        unscale.Set(1, 1, 1 / scale);
        var refinedFull = (unscale * inverse).ToMat();

        // A score per candidate: the agreement of the illumination-normalized scan with the reference (1 =
        // perfect). This is the confidence prefilter against outright mis-registrations.
        var score = Score(reference.Normalized, scan, refinedFull, reference.NormalizationKernel);
        // Scoring uses the full-resolution scan with refinedFull. UpsideDown is true for an
        // explicit 180° turn, or when the warp itself reverses the horizontal axis.
        return new Alignment(refinedFull, score, rotation, rotation == RotateFlags.Rotate180 || IsUpsideDown(refinedFull, refSize))
        {
            Residuals = residuals,
        };
    }
    /// <summary>Robust homography from feature matches (RANSAC), together with the matched correspondences.</summary>
    private static (Mat? Homography, List<(Point2d Scan, Point2d Reference)> Inliers) EstimateHomography(FeatureSet reference, Mat scan)
    {
        using var scanFeatures = FeatureSet.Compute(scan, reference.Kind);
        // Fewer than 50 keypoints on either side gives no homography.
        if (scanFeatures.KeyPoints.Length < 50 || reference.KeyPoints.Length < 50) return (null, []);

        using var matcher = new BFMatcher(reference.Norm);
        // This is the ratio test at 0.78. Queries with fewer than two neighbours are dropped.
        var matches = matcher.KnnMatch(scanFeatures.Descriptors, reference.Descriptors, 2)
            .Where(m => m.Length == 2 && m[0].Distance < 0.78 * m[1].Distance)
            .Select(m => m[0])
            .ToList();
        if (matches.Count < 25) return (null, []);

        var pairs = matches.Select(m => (
                query: new Point2d(scanFeatures.KeyPoints[m.QueryIdx].Pt.X, scanFeatures.KeyPoints[m.QueryIdx].Pt.Y),
                train: new Point2d(reference.KeyPoints[m.TrainIdx].Pt.X, reference.KeyPoints[m.TrainIdx].Pt.Y)))
            .ToList();
        using var mask = new Mat();
        // RANSAC allows a 5 px reprojection error in reference pixels, with 2000 iterations at
        // 0.995 confidence.
        var h = Cv2.FindHomography(
            InputArray.Create(pairs.Select(p => p.query).ToArray()),
            InputArray.Create(pairs.Select(p => p.train).ToArray()),
            HomographyMethods.Ransac, 5.0, mask, 2000, 0.995);
        if (h.Empty() || Cv2.CountNonZero(mask) < 20)
        {
            h.Dispose();
            return (null, []);
        }

        // A 90°-rotated scan presented at 0° would still produce a homography; plausibility check (scale only —
        // the exact registration is verified by the score).
        var det = h.At<double>(0, 0) * h.At<double>(1, 1) - h.At<double>(0, 1) * h.At<double>(1, 0);
        // The determinant of the upper-left 2x2 is the area scale, ignoring perspective. The range
        // 0.4–2.5 allows about 0.63x–1.58x linear scale and rejects mirrored (negative) warps.
        if (det < 0.4 || det > 2.5)
        {
            h.Dispose();
            return (null, []);
        }

        // pairs holds every ratio-test match; the RANSAC mask is only counted. The drift limit in
        // TryAlign is what later drops far-off pairs.
        return (h, pairs);
    }
    /// <summary>
    /// Polishes the scan→reference homography by maximizing the enhanced correlation coefficient of the
    /// illumination-normalized images at half resolution.
    /// An optimizer failure returns <c>null</c>, leaving the homography as it was.
    /// </summary>
    private static Mat? RefineEcc(Mat refNorm, Mat scanNorm, Mat scanToRef)
    {
        try
        {
            using var scanWarped = new Mat();
            // Pre-warping leaves ECC only the residual to find. The white border matches the
            // normalized paper.
            Cv2.WarpPerspective(scanNorm, scanWarped, scanToRef, refNorm.Size(),
                InterpolationFlags.Linear, BorderTypes.Constant, Scalar.White);

            using var target = new Mat();
            using var template = new Mat();
            Cv2.Resize(refNorm, target, new Size(0, 0), 0.5, 0.5, InterpolationFlags.Area);
            Cv2.Resize(scanWarped, template, new Size(0, 0), 0.5, 0.5, InterpolationFlags.Area);
            Cv2.GaussianBlur(target, target, new Size(3, 3), 0);
            Cv2.GaussianBlur(template, template, new Size(3, 3), 0);

            using var warp = Mat.Eye(3, 3, MatType.CV_32FC1).ToMat();
            // ECC finds a warp from target (reference) coordinates into the pre-warped scan,
            // starting at identity, for at most 60 iterations or until eps 1e-5.
            Cv2.FindTransformECC(target, template, warp, MotionTypes.Homography,
                new TermCriteria(CriteriaTypes.Eps | CriteriaTypes.Count, 60, 1e-5));

            using var warp64 = new Mat();
            // The half-scale warp is lifted to full scale as S⁻¹·H·S with S = diag(0.5, 0.5, 1).
            // Translation is divided by 0.5, the perspective terms are multiplied by 0.5, and the
            // rest is unchanged.
            warp.ConvertTo(warp64, MatType.CV_64FC1, 1, 0);
            (warp64.At<double>(0, 2), warp64.At<double>(1, 2)) = (warp64.At<double>(0, 2) / 0.5, warp64.At<double>(1, 2) / 0.5);
            (warp64.At<double>(2, 0), warp64.At<double>(2, 1)) = (warp64.At<double>(2, 0) * 0.5, warp64.At<double>(2, 1) * 0.5);
            using var inverse = warp64.Inv();
            // The inverse maps the pre-warped scan back to the reference. Composing it with
            // scanToRef gives scan→reference again.
            return (inverse * scanToRef).ToMat();
        }
        catch (OpenCVException) { return null; }
    }
    private static bool IsUpsideDown(Mat refToScan, Size refSize)
    {
        var points = Cv2.PerspectiveTransform(
            [new Point2d(refSize.Width / 2.0, refSize.Height / 2.0), new Point2d(refSize.Width / 2.0 + 100, refSize.Height / 2.0)],
            refToScan);
        var angle = Math.Atan2(points[1].Y - points[0].Y, points[1].X - points[0].X) * 180 / Math.PI;
        // The mapped horizontal step points more than 90° away from +x exactly when the warp
        // reverses left and right.
        return Math.Abs(angle) > 90;
    }

    /// <summary>
    /// Normalized cross-correlation of the scan (warped into reference pixels and illumination-normalized)
    /// against the normalized reference, computed globally at quarter scale.
    /// </summary>
    private static double Score(Mat refNorm, Mat scan, Mat refToScan, int kernel)
    {
        using var warped = Warp(scan, refToScan, refNorm.Size());
        // The same kernel as the reference keeps the two normalized images comparable.
        using var normalized = Illumination.Normalize(warped, kernel);

        // Quarter-scale images of equal size, so the template match yields one global correlation.
        using var reference25 = new Mat();
        using var scan25 = new Mat();
        Cv2.Resize(refNorm, reference25, new Size(0, 0), 0.25, 0.25, InterpolationFlags.Area);
        Cv2.Resize(normalized, scan25, new Size(0, 0), 0.25, 0.25, InterpolationFlags.Area);
        using var result = new Mat();
        // Because both images have equal size, the result is a single 1x1 correlation.
        Cv2.MatchTemplate(scan25, reference25, result, TemplateMatchModes.CCoeffNormed);
        return result.At<float>(0, 0);
    }

    public static Mat Warp(Mat scan, Mat refToScan, Size refSize)
    {
        var warped = new Mat();
        // refToScan maps destination to source, hence WarpInverseMap. Area outside the scan is
        // filled white so it is not read as ink.
        Cv2.WarpPerspective(scan, warped, refToScan, refSize,
            InterpolationFlags.Linear | InterpolationFlags.WarpInverseMap, BorderTypes.Constant, Scalar.White);
        return warped;
    }
}
