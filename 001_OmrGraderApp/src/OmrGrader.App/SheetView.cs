/*
 * Draws a scanned sheet scaled to the viewport width times a zoom factor, paints overlays given in
 * sheet points on top of it, and turns clicks back into section, question and option indices. Show
 * stores the image, template, overlays and per-question offsets, and derives the pixels-per-point
 * ratio. OnRender and OnMouseDown both multiply that ratio by the display scale, so a click lands
 * on the bubble drawn under it.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OmrGrader.Core.Templates;

namespace OmrGrader.App;

/// <summary>Displays a filled answer sheet with fixed-size marks on top, and reports clicks.</summary>
public sealed class SheetView : FrameworkElement
{
    private BitmapSource? _image;
    private OmrTemplate? _template;
    private IReadOnlyList<Overlay> _overlays = Array.Empty<Overlay>();

    /// <summary>Renderer PDF-points → image pixels.</summary>
    private double _pxPerPt = 1;

    private double _zoom = 1;

    /// <summary>
    /// Shift in sheet points for each (section id, question index). During hit-testing it moves
    /// every option of that question, and a missing key means no shift.
    /// </summary>
    private IReadOnlyDictionary<(string, int), (double Dx, double Dy)> _offsets = new Dictionary<(string, int), (double, double)>();

    public event EventHandler<OptionClick>? OptionClicked;

    public double Zoom
    {
        get => _zoom;
        set
        {
            // Values outside 0.3 to 4 are pinned, so repeated zoom steps stop at the limits;
            // callers read Zoom back to get the value kept.
            _zoom = Math.Clamp(value, 0.3, 4);
            InvalidateMeasure();
            InvalidateVisual();
        }
    }

    public SheetView()
    {
        FlowDirection = FlowDirection.LeftToRight; // image drawn in its own pixels
        Cursor = Cursors.Hand;
    }

    public void Show(BitmapSource? image, OmrTemplate? template, IReadOnlyList<Overlay> overlays,
        IReadOnlyDictionary<(string, int), (double, double)>? offsets = null)
    {
        _image = image;
        _template = template;
        _overlays = overlays;
        // A 1700 px wide scan of a 612 pt page gives about 2.78 pixels per point; without both an
        // image and a template it falls back to 1.
        _pxPerPt = image is not null && template is not null ? image.PixelWidth / template.PageWidthPt : 1;
        _offsets = offsets ?? new Dictionary<(string, int), (double, double)>();
        InvalidateMeasure();
        InvalidateVisual();
    }

    private double _viewportWidth = 800;

    public double ViewportWidth
    {
        get => _viewportWidth;
        set
        {
            // Changes under half a pixel are ignored, so small size jitter does not start another
            // measure and render pass.
            if (Math.Abs(_viewportWidth - value) < 0.5) return;
            _viewportWidth = value;
            InvalidateMeasure();
            InvalidateVisual();
        }
    }

    /// <summary>Fit uses the horizontal space and scrolls the height.</summary>
    private double DisplayScale()
    {
        if (_image is null) return 1;
        // At zoom 1 the image exactly fills the viewport width, e.g. 800 / 1700 ≈ 0.47.
        return _viewportWidth / _image.PixelWidth * Zoom;
    }

    protected override Size MeasureOverride(Size available)
    {
        if (_image is null) return new Size(0, 0);
        double s = DisplayScale();
        // Reporting the full scaled height lets a surrounding scroll viewer scroll vertically
        // while the width stays fitted.
        return new Size(_image.PixelWidth * s, _image.PixelHeight * s);
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.White, null, new Rect(RenderSize));
        if (_image is null)
        {
            var hint = new FormattedText("اختر ورقة لعرضها", System.Globalization.CultureInfo.GetCultureInfo("ar-SA"),
                FlowDirection.RightToLeft, new Typeface("Segoe UI"), 16, Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // Right-to-left text is anchored at its right edge, so adding half its width to the
            // middle centres the hint.
            dc.DrawText(hint, new Point(RenderSize.Width / 2 + hint.Width / 2, 40));
            return;
        }

        double s = DisplayScale();
        dc.DrawImage(_image, new Rect(0, 0, _image.PixelWidth * s, _image.PixelHeight * s));

        // Sheet points → display pixels.
        double k = s * _pxPerPt;

        // In k the image pixel width cancels out: an 800 px viewport at zoom 1 over a 612 pt page
        // gives about 1.31 display pixels per point, the same factor OnMouseDown divides by.
        foreach (Overlay o in _overlays)
        {
            (Brush? fill, Pen pen) = Styles[o.Kind];
            if (o.Kind == OverlayKind.Unanswered)
            {
                // A frame around the strip's own lines, not a box floating on top of them.
                double pad = o.Box.Height * k * 0.35;
                // Padding is 35% of the strip height on every side, e.g. a 10 pt strip at k 1.31
                // gets about 4.6 px all round.
                dc.DrawRoundedRectangle(fill, pen, new Rect(o.Box.X * k - pad, o.Box.Y * k - pad, o.Box.Width * k + 2 * pad, o.Box.Height * k + 2 * pad), 4, 4);
            }
            else
            {
                var center = new Point(o.Box.CenterX * k, o.Box.CenterY * k);
                // Semi-axes of 0.62 times the box size make each mark reach slightly past the
                // bubble edge.
                dc.DrawEllipse(fill, pen, center, o.Box.Width * k * 0.62, o.Box.Height * k * 0.62);
            }
        }
    }

    /// <summary>
    /// Every overlay kind that is drawn needs an entry here, because the indexer throws for a
    /// missing key. The eight-digit colours put alpha first, which makes the fills translucent.
    /// </summary>
    private static readonly Dictionary<OverlayKind, (Brush? Fill, Pen Pen)> Styles = new()
    {
        [OverlayKind.Outline] = (null, MakePen("#7FA7D8", 1)),
        [OverlayKind.Selected] = (MakeBrush("#3A2E7D32"), MakePen("#2E7D32", 2)),
        [OverlayKind.Correct] = (MakeBrush("#402E7D32"), MakePen("#2E7D32", 2.2)),
        [OverlayKind.Wrong] = (MakeBrush("#40C62828"), MakePen("#C62828", 2.2)),
        [OverlayKind.ShouldBe] = (null, MakePen("#1565C0", 2, dashed: true)),
        [OverlayKind.Review] = (MakeBrush("#55FFB300"), MakePen("#E65100", 3)),
        [OverlayKind.Key] = (MakeBrush("#401565C0"), MakePen("#1565C0", 2.2)),
        [OverlayKind.Teacher] = (MakeBrush("#406A1B9A"), MakePen("#6A1B9A", 2.2)),
        [OverlayKind.Unanswered] = (MakeBrush("#22757575"), MakePen("#616161", 2, dashed: true)),
        [OverlayKind.Plain] = (MakeBrush("#33546E7A"), MakePen("#546E7A", 2)),
    };

    private static Brush MakeBrush(string color) { var b = (Brush)new BrushConverter().ConvertFromString(color)!; b.Freeze(); return b; }
    private static Pen MakePen(string color, double width, bool dashed = false)
    { var p = new Pen(MakeBrush(color), width); if (dashed) p.DashStyle = DashStyles.Dash; p.Freeze(); return p; }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        if (_template is null || _image is null) return;
        System.Windows.Point p = e.GetPosition(this);
        double k = DisplayScale() * _pxPerPt;
        // Divides by the same k used for drawing to turn display pixels back into sheet points.
        double tx = p.X / k, ty = p.Y / k;

        foreach (TemplateSection sec in _template.Sections)
        {
            for (int q = 0; q < sec.Questions.Count; q++)
                for (int opt = 0; opt < sec.Questions[q].Options.Count; opt++)
                {
                    BoxPt box = sec.Questions[q].Options[opt].Box;
                    var (dx, dy) = _offsets.GetValueOrDefault((sec.Id, q));
                    // Normalised ellipse test with semi-axes of 0.7 times the box, a little wider
                    // than the drawn mark. A click 3 pt right of centre on a 10 pt box gives ex ≈
                    // 0.43, so it counts as a hit.
                    double ex = (tx - box.CenterX - dx) / (box.Width * 0.7), ey = (ty - box.CenterY - dy) / (box.Height * 0.7);
                    if (ex * ex + ey * ey <= 1.0)
                    {
                        // The right button asks to clear and Ctrl asks to toggle. The first match
                        // in section, question, option order wins, so overlapping hit ellipses
                        // resolve to the earlier option.
                        bool clear = e.ChangedButton == MouseButton.Right;
                        bool toggle = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
                        OptionClicked?.Invoke(this, new OptionClick(sec.Id, q, opt, toggle, clear));
                        e.Handled = true;
                        return;
                    }
                }
        }
    }
}
