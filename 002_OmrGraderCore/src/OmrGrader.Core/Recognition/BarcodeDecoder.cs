/*
 * Reads a barcode from an aligned scan. Decode pads the reference-space box, maps its corners into
 * the scan through refToScan, clips the result to the page and crops it. It then tries scales 1, 2
 * and 3, each first as-is and then Otsu-binarized. Every attempt goes through TryDecode, the first
 * non-empty text is returned, and null if none decodes.
 */
using OpenCvSharp;
using OmrGrader.Core.Imaging;
using ZXing;
using ZXing.Common;

namespace OmrGrader.Core.Recognition;

using ZXingResult = ZXing.Result;

/// <summary>Decodes a template barcode region from an aligned scan.</summary>
public static class BarcodeDecoder
{
    private static readonly BarcodeFormat[] Formats =
    [
        BarcodeFormat.CODE_128, BarcodeFormat.CODE_39, BarcodeFormat.ITF,
        BarcodeFormat.DATA_MATRIX, BarcodeFormat.QR_CODE,
    ];

    /// <summary>
    /// The region is widened before decoding: alignment only knows keypoints and the
    /// bars can sit slightly outside them.
    /// </summary>
    public static string? Decode(Mat scan, Mat refToScan, Rect2d boxOnReference)
    {
        // Wider margins than on a plain bubble: the symbol can lie slightly outside the
        // recorded region, and a decoder needs the outermost bars to lock onto.
        double padX = boxOnReference.Width * 0.25;
        // Example: a 100×20 box gains 25 px on each side and 12 px above and below, giving 150×44.
        double padY = boxOnReference.Height * 0.6;
        Point2d[] corners = Cv2.PerspectiveTransform(
        [
            new Point2d(boxOnReference.Left  - padX, boxOnReference.Top    - padY),
            new Point2d(boxOnReference.Right + padX, boxOnReference.Top    - padY),
            new Point2d(boxOnReference.Right + padX, boxOnReference.Bottom + padY),
            new Point2d(boxOnReference.Left  - padX, boxOnReference.Bottom + padY),
        ], refToScan);
        // The mapped corners are truncated to ints, and the page intersection keeps the sub-Mat
        // inside the scan.
        var bounds = Cv2.BoundingRect(corners.Select(p => new Point((int)p.X, (int)p.Y)))
            .Intersect(new Rect(0, 0, scan.Width, scan.Height));
        // A crop clipped to nothing, or too small to hold bars, yields null.
        if (bounds.Width < 10 || bounds.Height < 5) return null;

        using var region = new Mat(scan, bounds);
        using var crop = region.Clone();
        // When this variable is set, the crop is written to that path for inspection.
        string? debug = Environment.GetEnvironmentVariable("OMR_DEBUG_BARCODE");
        if (!string.IsNullOrEmpty(debug)) ImageLoader.WriteImage(crop, debug);
        foreach (double scale in new[] { 1.0, 2.0, 3.0 })
        {
            using var scaled = new Mat();
            // Cubic interpolation is used when enlarging, area resampling at scale 1.
            Cv2.Resize(crop, scaled, new Size(0, 0), scale, scale,
                scale > 1 ? InterpolationFlags.Cubic : InterpolationFlags.Area);

            if (TryDecode(scaled) is { } text) return text;

            using var binary = new Mat();
            // With Otsu the threshold argument 0 is ignored and computed from the histogram.
            Cv2.Threshold(scaled, binary, 0, 255, ThresholdTypes.Otsu);
            if (TryDecode(binary) is { } text2) return text2;
        }
        return null;
    }

    private static string? TryDecode(Mat gray)
    {
        // Cloning makes the rows contiguous, so copying Width×Height bytes reads one 8-bit gray
        // channel in order.
        using var owned = gray.Clone();
        var bytes = new byte[owned.Width * owned.Height];
        System.Runtime.InteropServices.Marshal.Copy(owned.Data, bytes, 0, bytes.Length);

        var reader = new BarcodeReaderGeneric
        {
            AutoRotate = true,
            Options = new DecodingOptions
            {
                TryHarder = true,
                PossibleFormats = Formats,
            },
        };

        ZXingResult? result = reader.Decode(
            new RGBLuminanceSource(bytes, owned.Width, owned.Height, RGBLuminanceSource.BitmapFormat.Gray8));
        string? text = result?.Text?.Trim();
        if (result?.BarcodeFormat == BarcodeFormat.CODE_39) text = text?.Trim('*');      // CODE-39 start/stop marker
        // Text that trims to empty counts as no result.
        return string.IsNullOrEmpty(text) ? null : text;
    }
}
