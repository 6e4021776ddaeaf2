/*
 * Custom WPF element that draws recent upload and download speeds as two translucent filled areas
 * on a shared scale. It also draws dotted guide lines, a header with the peak speed label on the
 * left and a legend on the right, and fixed start and end labels under the plot. All five
 * dependency properties use AffectsRender, so setting any of them invalidates the visual and
 * OnRender redraws everything from the current snapshot. OnRender lays out the header and plot
 * rectangles, draws guides and labels, builds one geometry per series, and draws the legend last.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using DrasaVex.Models;

namespace DrasaVex.Controls;

public sealed class TrafficSpeedHistoryChart : FrameworkElement
{
    /// <summary>
    /// Supplies the sample arrays, sample count, peak value and peak label; a null snapshot or a
    /// count of zero makes OnRender draw nothing at all.
    /// </summary>
    public static readonly DependencyProperty SnapshotProperty = DependencyProperty.Register(
        nameof(Snapshot),
        typeof(TrafficSpeedChartSnapshot),
        typeof(TrafficSpeedHistoryChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// All four brushes default to null; OnRender falls back to DodgerBlue, MediumSeaGreen and
    /// Gray, so the chart still renders when no brush is bound.
    /// </summary>
    public static readonly DependencyProperty UploadBrushProperty = DependencyProperty.Register(
        nameof(UploadBrush),
        typeof(Brush),
        typeof(TrafficSpeedHistoryChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty DownloadBrushProperty = DependencyProperty.Register(
        nameof(DownloadBrush),
        typeof(Brush),
        typeof(TrafficSpeedHistoryChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty GridBrushProperty = DependencyProperty.Register(
        nameof(GridBrush),
        typeof(Brush),
        typeof(TrafficSpeedHistoryChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LabelBrushProperty = DependencyProperty.Register(
        nameof(LabelBrush),
        typeof(Brush),
        typeof(TrafficSpeedHistoryChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Vertical layout: PadTop 8 plus HeaderHeight 22 plus HeaderPlotGap 10 puts the plot top at
    /// 40. PadBottom 28 below the plot holds the axis labels, which start XAxisLabelGap 10 under
    /// it, so a control shorter than 68 has no plot height and draws nothing.
    /// </summary>
    private const double PadLeft = 12;
    private const double PadRight = 12;
    private const double PadTop = 8;
    private const double HeaderHeight = 22;
    private const double HeaderPlotGap = 10;
    private const double PadBottom = 28;
    private const double XAxisLabelGap = 10;
    private const double InPlotLabelInset = 4;
    /// <summary>
    /// Used both as the MinHeight default set in the static constructor and as the fallback and
    /// floor in MeasureOverride.
    /// </summary>
    private const double DefaultMinHeight = 130;
    private const double LegendIconSize = 10;
    private const double LegendIconTextGap = 4;
    private const double LegendItemGap = 12;

    /// <summary>
    /// Overrides the MinHeight and VerticalAlignment defaults for this type only, so an instance
    /// stretches vertically unless a style or local value sets otherwise.
    /// </summary>
    static TrafficSpeedHistoryChart()
    {
        FrameworkElement.MinHeightProperty.OverrideMetadata(
            typeof(TrafficSpeedHistoryChart),
            new FrameworkPropertyMetadata(DefaultMinHeight));

        FrameworkElement.VerticalAlignmentProperty.OverrideMetadata(
            typeof(TrafficSpeedHistoryChart),
            new FrameworkPropertyMetadata(VerticalAlignment.Stretch));
    }

    public TrafficSpeedChartSnapshot? Snapshot
    {
        get => (TrafficSpeedChartSnapshot?)GetValue(SnapshotProperty);
        set => SetValue(SnapshotProperty, value);
    }

    public Brush? UploadBrush
    {
        get => (Brush?)GetValue(UploadBrushProperty);
        set => SetValue(UploadBrushProperty, value);
    }

    public Brush? DownloadBrush
    {
        get => (Brush?)GetValue(DownloadBrushProperty);
        set => SetValue(DownloadBrushProperty, value);
    }

    public Brush? GridBrush
    {
        get => (Brush?)GetValue(GridBrushProperty);
        set => SetValue(GridBrushProperty, value);
    }

    public Brush? LabelBrush
    {
        get => (Brush?)GetValue(LabelBrushProperty);
        set => SetValue(LabelBrushProperty, value);
    }

    /// <summary>
    /// An unconstrained or non-positive width becomes 400, and an unconstrained or non-positive
    /// height becomes 130. A finite height is taken whole but never below 130, so the chart asks
    /// for all vertical space it is offered: 300 available yields 300, while 90 yields 130.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var width = double.IsPositiveInfinity(availableSize.Width) || availableSize.Width <= 0
            ? 400
            : availableSize.Width;
        if (double.IsPositiveInfinity(availableSize.Height) || availableSize.Height <= 0)
        {
            return new Size(width, DefaultMinHeight);
        }

        return new Size(width, Math.Max(DefaultMinHeight, availableSize.Height));
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        // Read once into a local so the checks and all drawing use the same snapshot instance.
        var snapshot = Snapshot;
        if (snapshot is null || snapshot.SampleCount <= 0)
        {
            return;
        }

        var left = PadLeft;
        // Example: ActualWidth 400 and ActualHeight 130 give a plot 376 wide from x 12 and 62 high
        // from y 40 (130 minus 40 minus 28); Math.Max keeps negative sizes at zero so the early
        // return below catches them.
        var width = Math.Max(0, ActualWidth - PadLeft - PadRight);
        var headerTop = PadTop;
        var plotTop = headerTop + HeaderHeight + HeaderPlotGap;
        var height = Math.Max(0, ActualHeight - plotTop - PadBottom);
        if (width <= 0 || height <= 0)
        {
            return;
        }

        var headerRect = new Rect(left, headerTop, width, HeaderHeight);
        var plotRect = new Rect(left, plotTop, width, height);

        var gridBrush = GridBrush ?? Brushes.Gray;
        var labelBrush = LabelBrush ?? Brushes.Gray;
        var uploadBrush = UploadBrush ?? Brushes.DodgerBlue;
        var downloadBrush = DownloadBrush ?? Brushes.MediumSeaGreen;

        var transparentBackground = Brushes.Transparent;
        // A transparent fill, unlike no fill, makes the whole plot rectangle hit-testable even
        // where the series leave gaps.
        drawingContext.DrawRectangle(transparentBackground, null, plotRect);

        // Three dotted guides at one, two and three quarters of the plot height; with the 62-high
        // plot starting at y 40 they sit at 55.5, 71 and 86.5.
        for (var i = 1; i <= 3; i++)
        {
            var y = plotTop + (height * i / 4);
            drawingContext.DrawLine(
                new Pen(gridBrush, 1) { DashStyle = DashStyles.Dot },
                new Point(left, y),
                new Point(left + width, y));
        }

        // Flooring the scale at 1 avoids dividing by zero when every sample is zero; those points
        // then all land on the plot bottom.
        var maxSpeed = Math.Max(snapshot.MaxBytesPerSecond, 1);
        // Measured here only so its height can be centred in the 22-high header band;
        // DrawAxisLabel formats the same text again to draw it.
        var maxLabel = CreateFormattedText(snapshot.MaxSpeedLabel, labelBrush);
        DrawAxisLabel(
            drawingContext,
            labelBrush,
            snapshot.MaxSpeedLabel,
            headerRect.Left + InPlotLabelInset,
            CenterInBand(headerRect.Top, headerRect.Height, maxLabel.Height),
            horizontalRight: false,
            alignTop: true);

        var bottomLabelTop = plotTop + height + XAxisLabelGap;
        // The x-axis labels are fixed text (60 seconds ago on the left, now on the right) whatever
        // SampleCount is; the right one passes horizontalRight so its right edge meets the plot's
        // right edge.
        DrawAxisLabel(drawingContext, labelBrush, "60 秒前", left, bottomLabelTop, horizontalRight: false, alignTop: true);
        DrawAxisLabel(drawingContext, labelBrush, "现在", left + width, bottomLabelTop, horizontalRight: true, alignTop: true);

        // Download is filled first and upload on top, both at 0.55 opacity, so the overlap shows
        // both colours. Each PushOpacity must be matched by its Pop, or all later drawing would
        // stay translucent.
        var downloadGeometry = BuildSeriesGeometry(snapshot.DownloadSamples, snapshot.SampleCount, plotRect, maxSpeed);
        if (downloadGeometry is not null)
        {
            drawingContext.PushOpacity(0.55);
            drawingContext.DrawGeometry(downloadBrush, null, downloadGeometry);
            drawingContext.Pop();
        }

        var uploadGeometry = BuildSeriesGeometry(snapshot.UploadSamples, snapshot.SampleCount, plotRect, maxSpeed);
        if (uploadGeometry is not null)
        {
            drawingContext.PushOpacity(0.55);
            drawingContext.DrawGeometry(uploadBrush, null, uploadGeometry);
            drawingContext.Pop();
        }

        // Drawn last so the legend sits above everything else in the header.
        DrawLegend(drawingContext, uploadBrush, downloadBrush, labelBrush, headerRect);
    }

    /// <summary>
    /// Returns the top offset that vertically centres content in a band: top 8, band 22 and content
    /// 12 give 13. Content taller than the band yields a position above bandTop.
    /// </summary>
    private static double CenterInBand(double bandTop, double bandHeight, double contentHeight)
    {
        return bandTop + (bandHeight - contentHeight) / 2;
    }

    /// <summary>
    /// Adds both item widths plus LegendItemGap to right-align the legend InPlotLabelInset inside
    /// the header, then draws upload first and places download after the x that call returns.
    /// Example: header right 388 and item widths of 40 each give a 92-wide legend starting at 292,
    /// with download starting at 344.
    /// </summary>
    private void DrawLegend(
        DrawingContext dc,
        Brush uploadBrush,
        Brush downloadBrush,
        Brush labelBrush,
        Rect headerRect)
    {
        var uploadLabel = CreateFormattedText("上传", labelBrush);
        var downloadLabel = CreateFormattedText("下载", labelBrush);
        var uploadWidth = LegendIconSize + LegendIconTextGap + uploadLabel.Width;
        var downloadWidth = LegendIconSize + LegendIconTextGap + downloadLabel.Width;
        var legendWidth = uploadWidth + LegendItemGap + downloadWidth;
        var legendHeight = Math.Max(LegendIconSize, Math.Max(uploadLabel.Height, downloadLabel.Height));

        var legendX = headerRect.Right - InPlotLabelInset - legendWidth;
        var legendY = CenterInBand(headerRect.Top, headerRect.Height, legendHeight);

        var uploadX = DrawLegendItem(dc, uploadBrush, uploadLabel, legendX, legendY);
        DrawLegendItem(dc, downloadBrush, downloadLabel, uploadX + LegendItemGap, legendY);
    }

    /// <summary>
    /// Centres a square icon and its label within a row as tall as the larger of the two, and
    /// returns the x just past the label text so the caller can chain the next item.
    /// </summary>
    private double DrawLegendItem(
        DrawingContext dc,
        Brush iconBrush,
        FormattedText label,
        double x,
        double y)
    {
        var lineHeight = Math.Max(LegendIconSize, label.Height);
        var iconY = y + (lineHeight - LegendIconSize) / 2;
        var textY = y + (lineHeight - label.Height) / 2;

        dc.DrawRectangle(iconBrush, null, new Rect(x, iconY, LegendIconSize, LegendIconSize));
        dc.DrawText(label, new Point(x + LegendIconSize + LegendIconTextGap, textY));

        return x + LegendIconSize + LegendIconTextGap + label.Width;
    }

    /// <summary>
    /// All chart text is Segoe UI at size 10 in the current culture; PixelsPerDip comes from this
    /// element's DPI, so measured widths and heights match how the text is drawn.
    /// </summary>
    private FormattedText CreateFormattedText(string text, Brush brush)
    {
        return new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            10,
            brush,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
    }

    /// <summary>
    /// With horizontalRight the given x is the text's right edge, otherwise its left edge; with
    /// alignTop the given y is the top, otherwise the vertical centre.
    /// </summary>
    private void DrawAxisLabel(
        DrawingContext dc,
        Brush brush,
        string text,
        double x,
        double y,
        bool horizontalRight,
        bool alignTop = false)
    {
        var formattedText = CreateFormattedText(text, brush);
        var left = horizontalRight ? x - formattedText.Width : x;
        var yPos = alignTop ? y : y - (formattedText.Height / 2);
        dc.DrawText(formattedText, new Point(left, yPos));
    }

    /// <summary>
    /// Builds a closed, filled polygon from the plot's bottom-left corner through one vertex per
    /// sample to the bottom-right corner, so the fill covers the area under the speed line. The
    /// samples array must hold at least count items, and a non-positive count returns null.
    /// </summary>
    private static PathGeometry? BuildSeriesGeometry(double[] samples, int count, Rect plotRect, double maxSpeed)
    {
        if (count <= 0)
        {
            return null;
        }

        var geometry = new PathGeometry();
        var figure = new PathFigure
        {
            StartPoint = new Point(plotRect.Left, plotRect.Bottom),
            IsClosed = true,
            IsFilled = true,
        };

        for (var i = 0; i < count; i++)
        {
            // Samples are spaced evenly, the first on the left edge and the last on the right; for
            // example, count 5 over width 376 steps 94 apart. A lone sample is placed at the right
            // edge, which avoids dividing by count - 1 = 0.
            var x = count == 1
                ? plotRect.Right
                : plotRect.Left + (plotRect.Width * i / (count - 1));
            // Values are clamped to 0..1 of maxSpeed, so a sample above the peak is drawn at the
            // plot top and a negative one on the bottom; for example, 500 of 1000 over a 62-high
            // plot gives y = bottom - 31.
            var ratio = Math.Clamp(samples[i] / maxSpeed, 0, 1);
            var y = plotRect.Bottom - (plotRect.Height * ratio);
            figure.Segments.Add(new LineSegment(new Point(x, y), isStroked: true));
        }

        // Dropping back to the bottom-right corner before IsClosed returns to the start keeps the
        // fill on the baseline instead of cutting diagonally across the area.
        figure.Segments.Add(new LineSegment(new Point(plotRect.Right, plotRect.Bottom), isStroked: true));
        geometry.Figures.Add(figure);

        return geometry;
    }
}
