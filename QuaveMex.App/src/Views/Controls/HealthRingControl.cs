using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace QuaveMex.App.Views.Controls;

/// <summary>
/// Кольцо ресурса накопителя: дуга по проценту, число в центре и подпись под ним. Без процента
/// рисуется пустая дорожка и текст «нет данных».
/// </summary>
internal sealed class HealthRingControl : FrameworkElement
{
    private const double StrokeWidth = 9;

    public double RingSize { get; init; } = 96;

    public int? Percent { get; init; }

    public Brush RingBrush { get; init; } = Brushes.Gray;

    public Brush TrackBrush { get; init; } = Brushes.LightGray;

    public Brush ValueBrush { get; init; } = Brushes.Black;

    public Brush CaptionBrush { get; init; } = Brushes.Gray;

    public string Caption { get; init; } = string.Empty;

    public string NoDataText { get; init; } = string.Empty;

    /// <summary>
    /// The control always asks for a RingSize square, whatever space is offered.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(RingSize, RingSize);

    protected override void OnRender(DrawingContext drawingContext)
    {
        var center = new Point(RingSize / 2, RingSize / 2);
        // The stroke is centred on the path, so the radius is reduced by half the stroke on each
        // side to keep the whole ring inside the RingSize square. At 96 the radius is 43.5, and
        // the outer edge reaches 43.5 + 4.5 = 48.
        var radius = (RingSize - StrokeWidth) / 2;
        drawingContext.DrawEllipse(null, new Pen(TrackBrush, StrokeWidth), center, radius, radius);

        if (Percent is { } percent && percent > 0)
        {
            var pen = new Pen(RingBrush, StrokeWidth) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            // At 100 or more a full ellipse is drawn instead of an arc, because an arc whose end
            // point equals its start draws nothing.
            if (percent >= 100)
            {
                drawingContext.DrawEllipse(null, pen, center, radius, radius);
            }
            else
            {
                // The arc starts at 12 o'clock and runs clockwise; angles are measured from there.
                var angle = percent / 100d * 2 * Math.PI;
                var start = new Point(center.X, center.Y - radius);
                // Screen y grows downward, so y uses minus cosine. For example, 25 % gives an
                // angle of π/2 and the end point (center.X + radius, center.Y), which is 3
                // o'clock.
                var end = new Point(center.X + radius * Math.Sin(angle), center.Y - radius * Math.Cos(angle));
                var geometry = new StreamGeometry();
                using (var context = geometry.Open())
                {
                    // The figure is neither filled nor closed, so only the stroke is drawn, with
                    // no chord back to the start.
                    context.BeginFigure(start, false, false);
                    // Above 50 % the sweep passes 180°, so the large arc must be chosen. At
                    // exactly 50 both arcs are equal halves, and Clockwise picks the right-hand
                    // one.
                    context.ArcTo(end, new Size(radius, radius), 0, percent > 50, SweepDirection.Clockwise, true, false);
                }

                // Freezing makes the geometry read-only, so WPF does not track it for changes.
                geometry.Freeze();
                drawingContext.DrawGeometry(null, pen, geometry);
            }
        }

        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // The no-data text is set smaller than the percent because it can be a longer phrase. At
        // 96 the sizes are 11.52 and 21.12.
        var value = Text(Percent is { } shown ? $"{shown} %" : NoDataText, Percent is null ? RingSize * 0.12 : RingSize * 0.22,
            FontWeights.SemiBold, ValueBrush, pixelsPerDip);
        var caption = Text(Caption, RingSize * 0.115, FontWeights.Normal, CaptionBrush, pixelsPerDip);
        // The value and caption are stacked as one block, and the block is centred on the ring
        // centre.
        var top = center.Y - (value.Height + caption.Height) / 2;
        // Each text is centred inside a box MaxTextWidth wide, so the box, not the measured text,
        // is offset by half its width. At 96 that box is 96 − 18 − 8 = 70.
        drawingContext.DrawText(value, new Point(center.X - value.MaxTextWidth / 2, top));
        drawingContext.DrawText(caption, new Point(center.X - caption.MaxTextWidth / 2, top + value.Height));
    }

    private FormattedText Text(string text, double size, FontWeight weight, Brush brush, double pixelsPerDip)
    {
        var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal), size, brush, pixelsPerDip)
        {
            // Texts are centred in a box as wide as the ring's hole; a long no-data text wraps there.
            MaxTextWidth = Math.Max(1, RingSize - 2 * StrokeWidth - 8),
            TextAlignment = TextAlignment.Center,
        };
        return formatted;
    }
}
