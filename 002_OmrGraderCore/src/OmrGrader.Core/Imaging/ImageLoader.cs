using PDFtoImage;
using OpenCvSharp;

namespace OmrGrader.Core.Imaging;

/// <summary>
/// صفحة ممسوحة بدرجات الرمادي، مصدرها ملف أصليّ (صورة أو صفحة PDF).
/// </summary>
public sealed record ScannedPage(string SourceFile, int PageIndex, Mat Gray) : IDisposable
{
    /// <summary>
    /// PageIndex is zero-based. Only later pages get a suffix with the one-based number, e.g. index
    /// 2 shows page 3.
    /// </summary>
    public string DisplayName => PageIndex == 0
        ? Path.GetFileName(SourceFile)
        : $"{Path.GetFileName(SourceFile)} (صفحة {PageIndex + 1})";

    public void Dispose() => Gray.Dispose();
}

public static class ImageLoader
{
    /// <summary>
    /// Matched against the lowercased extension, so entries must stay lowercase with the leading
    /// dot.
    /// </summary>
    public static readonly string[] SupportedExtensions = [".pdf", ".tif", ".tiff", ".png", ".jpg", ".jpeg", ".bmp"];

    public static bool IsSupported(string path) => SupportedExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    // دقة رندر صفحات PDF الممسوحة (نقطة/إنش).
    public const int ScannedPdfDpi = 300;

    /// <summary>
    /// كل صفحة ممسوحة في الملف. صورة واحدة = صفحة واحدة؛ PDF = كل صفحة برندر 300
    /// نقطة/إنش؛ TIFF متعدّد الصفحات يُقرأ بكل صفحاته.
    /// </summary>
    public static IEnumerable<ScannedPage> LoadPages(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext == ".pdf")
        {
            var data = File.ReadAllBytes(path);
            // Nothing is read until enumeration starts. The bytes are read once and reused for the
            // count and every page. Each page's Mat belongs to the caller.
            var count = Conversion.GetPageCount(data);
            for (var i = 0; i < count; i++)
                yield return new ScannedPage(path, i, RenderPdfPage(data, i, ScannedPdfDpi));
            yield break;
        }

        if (ext is ".tif" or ".tiff")
        {
            // OpenCV opens the path natively and fails on a name it can't encode (non-ASCII on
            // Windows): then the pages are read from a copy under a plain temporary name.
            if (Cv2.ImReadMulti(path, out var pages, ImreadModes.Grayscale) && pages.Length > 0
                || ReadMultiFromCopy(path, out pages))
            {
                for (var i = 0; i < pages.Length; i++)
                    yield return new ScannedPage(path, i, pages[i]);
                yield break;
            }

            // إن تعذّرت القراءة متعدّدة الصفحات تُقرأ الصفحة الأولى بدل فشل الدفعة كلها.
        }

        // Single images and TIFFs whose multi-page read failed both end here. ReadGray throws if
        // the file cannot be decoded.
        yield return new ScannedPage(path, 0, ReadGray(path));
    }

    private static bool ReadMultiFromCopy(string path, out Mat[] pages)
    {
        // GetTempFileName already creates an empty file, hence overwrite: true. The copy is
        // deleted even when reading throws.
        var copy = Path.GetTempFileName();
        try
        {
            File.Copy(path, copy, overwrite: true);
            return Cv2.ImReadMulti(copy, out pages, ImreadModes.Grayscale) && pages.Length > 0;
        }
        finally { File.Delete(copy); }
    }

    public static Mat ReadGray(string path)
    {
        // The file bytes are read by .NET and decoded in memory, so OpenCV never opens the path
        // itself.
        var mat = Cv2.ImDecode(File.ReadAllBytes(path), ImreadModes.Grayscale);
        if (mat.Empty()) throw new InvalidDataException("تعذّر فتح الصورة: " + Path.GetFileName(path));
        return mat;
    }

    /// <summary>
    /// حفظ الصورة بالصيغة التي يدلّ عليها امتداد المسار، مع إنشاء المجلد عند الحاجة.
    /// </summary>
    public static void WriteImage(Mat image, string path)
    {
        // GetFullPath gives a bare file name a directory, so GetDirectoryName does not return an
        // empty value.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        Cv2.ImEncode(Path.GetExtension(path), image, out var bytes);
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>
    /// رندر صفحة PDF إلى صورة رمادية بالدقة المطلوبة، على خلفية بيضاء.
    /// </summary>
    public static Mat RenderPdfPage(string pdfPath, int pageIndex, int dpi)
        => RenderPdfPage(File.ReadAllBytes(pdfPath), pageIndex, dpi);

    public static Mat RenderPdfPage(byte[] pdf, int pageIndex, int dpi)
    {
        using var bitmap = Conversion.ToImage(pdf, pageIndex, options: new RenderOptions(Dpi: dpi, BackgroundColor: SkiaSharp.SKColors.White));
        // The bitmap is converted to BGRA only when it uses another pixel format, so the data
        // matches CV_8UC4. Null means the original bitmap is used as is.
        using var pixels = bitmap.ColorType == SkiaSharp.SKColorType.Bgra8888 ? null : bitmap.Copy(SkiaSharp.SKColorType.Bgra8888);
        // RowBytes is passed because bitmap rows may be padded. Disposal runs in reverse order, so
        // the Mat wrapping the pixels is released before the bitmaps.
        using var source = Mat.FromPixelData(pixels?.Height ?? bitmap.Height, pixels?.Width ?? bitmap.Width, MatType.CV_8UC4, (pixels ?? bitmap).GetPixels(), (pixels ?? bitmap).RowBytes);
        var gray = new Mat();
        Cv2.CvtColor(source, gray, ColorConversionCodes.BGRA2GRAY);
        return gray;
    }
}
