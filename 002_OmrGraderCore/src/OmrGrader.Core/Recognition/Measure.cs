using OpenCvSharp;

namespace OmrGrader.Core.Recognition;

/// <summary>
/// Low-level pixel measurements shared by alignment verification, the
/// blank-template calibration and the per-run scoring pass.
/// </summary>
internal static class Measure
{
    /// <summary>
    /// How dark a printed box is, 0 (blank) .. 1 (fully marked).
    ///
    /// Darkness is measured inside an ellipse about the box centre whose semi-axes are
    /// 36% of the box width and 36% of its height.
    ///
    /// Dark marks are measured as (blank - scan)/blank rather than (255 - scan)/255, so
    /// scanner paper that is slightly off-white is not read as a light mark.
    /// </summary>
    public static double Darkness(Mat gray, Rect2d box, double paperWhite)
    {
        // A 20x20 box gives rx = ry = 7.2, so the ellipse is about 14 px wide.
        double rx = box.Width * 0.36;
        double ry = box.Height * 0.36;
        var center = new Point2d(box.X + box.Width / 2.0, box.Y + box.Height / 2.0);
        var roi = new Rect((int)Math.Floor(center.X - rx), (int)Math.Floor(center.Y - ry),
                           (int)Math.Ceiling(2 * rx) + 1, (int)Math.Ceiling(2 * ry) + 1)
                  .Intersect(new Rect(0, 0, gray.Width, gray.Height));
        // A box clipped at the image edge to 2 px or less reads as blank (0).
        if (roi.Width <= 2 || roi.Height <= 2) return 0;

        using var crop = new Mat(gray, roi);
        using var mask = new Mat(roi.Size, MatType.CV_8UC1, Scalar.Black);
        Cv2.Ellipse(mask, new Point((int)Math.Round(center.X - roi.X), (int)Math.Round(center.Y - roi.Y)),
                    new Size((int)Math.Round(rx), (int)Math.Round(ry)),
                    0, 0, 360, Scalar.White, -1, LineTypes.Link8);
        double mean = Cv2.Mean(crop, mask).Val0;
        // With paperWhite 240 and mean 180 this gives 0.25. The floor of 1 prevents division by
        // zero, and the clamp maps paper brighter than paperWhite to 0.
        return Math.Clamp(1.0 - mean / Math.Max(paperWhite, 1), 0, 1);
    }
}
