/*
 * Shows right-to-left Arabic message boxes titled with the product name, and turns OpenCV images
 * and image files into frozen WPF bitmaps. Both bitmap paths decode from an in-memory stream.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using Window = System.Windows.Window;

namespace OmrGrader.App;

/// <summary>Arabic message boxes (RTL, Arabic title and buttons).</summary>
internal static class Ui
{
    // WPF leaves MessageBoxOptions.None as LeftToRight — which left every button
    // and the close box on the wrong corner of an Arabic program.
    private const MessageBoxOptions Rtl = MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign;

    public static void Info(Window owner, string text)
        => MessageBox.Show(owner, text, App.ProductName, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, Rtl);

    public static void Error(Window owner, string text)
        => MessageBox.Show(owner, text, App.ProductName, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, Rtl);

    /// <returns>true = yes, false = no, null = cancel</returns>
    public static bool? YesNoCancel(Window owner, string text)
        => MessageBox.Show(owner, text, App.ProductName, MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Cancel, Rtl)
           switch { MessageBoxResult.Yes => true, MessageBoxResult.No => false, _ => null };

    /// <summary>
    /// No is the default button, so pressing Enter declines; only an explicit Yes returns true.
    /// </summary>
    public static bool Confirm(Window owner, string text)
        => MessageBox.Show(owner, text, App.ProductName, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No, Rtl) == MessageBoxResult.Yes;

    public static BitmapSource ToBitmap(Mat mat)
    {
        // The Mat goes through PNG bytes, so it is decoded the same way as an image file.
        Cv2.ImEncode(".png", mat, out byte[] png);
        return LoadBitmap(new MemoryStream(png));
    }

    public static BitmapSource? LoadBitmap(string? path)
        => path is not null && File.Exists(path) ? LoadBitmap(new MemoryStream(File.ReadAllBytes(path))) : null;

    /// <summary>Caches the decoded image.</summary>
    private static BitmapSource LoadBitmap(Stream stream)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes during EndInit, so the bitmap no longer needs the stream afterwards, and
        // freezing then lets it be used from other threads.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
