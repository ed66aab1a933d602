/*
 * Hosts a SheetView in a scroll viewer, feeds it the viewport width, and changes its zoom from the
 * buttons or Ctrl+wheel. Every change goes through SetZoom, so the percentage label shows the
 * value SheetView kept after clamping.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OmrGrader.App;

/// <summary>
/// A sheet view with zoom controls (the buttons always work; Ctrl+wheel is a shortcut for them).
/// </summary>
public partial class SheetViewer : UserControl
{
    /// <summary>
    /// The buttons multiply or divide by 1.2; the wheel uses the finer 1.1.
    /// </summary>
    private const double Step = 1.2;

    public SheetViewer()
    {
        InitializeComponent();
        UpdateZoomText();
    }

    private void ZoomIn_Click(object sender, RoutedEventArgs e) => SetZoom(Sheet.Zoom * Step);

    private void ZoomOut_Click(object sender, RoutedEventArgs e) => SetZoom(Sheet.Zoom / Step);

    private void Fit_Click(object sender, RoutedEventArgs e)
    {
        SetZoom(1);
        Scroll.ScrollToHome();
    }

    private void SetZoom(double zoom)
    {
        Sheet.Zoom = zoom;
        UpdateZoomText();
    }

    private void UpdateZoomText() => ZoomText.Text = $"{Sheet.Zoom * 100:0}٪";

    /// <summary>
    /// Takes 2 px off and keeps at least 100, so even a collapsed viewer gives the sheet a usable
    /// width.
    /// </summary>
    private void Scroll_SizeChanged(object sender, SizeChangedEventArgs e)
        => Sheet.ViewportWidth = Math.Max(100, Scroll.ViewportWidth - 2);

    private void Scroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        SetZoom(e.Delta > 0 ? Sheet.Zoom * 1.1 : Sheet.Zoom / 1.1);
        // Marking the event handled stops the scroll viewer from also scrolling on Ctrl+wheel.
        e.Handled = true;
    }
}
