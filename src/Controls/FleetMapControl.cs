/*
 * Draws a live fleet map of recording drivers, each as a route line ending in a marker that can be
 * clicked, over a dark grid background. Rendering happens entirely in OnRender, which maps world
 * X/Z coordinates into the control's pixel space. It also records each drawn marker's screen
 * position in _markers, which the mouse handlers use for hover and click hit tests. The Drivers
 * property's change callback subscribes to collection-change events, so adding or removing items
 * in an observable collection triggers a redraw. A clicked marker runs DriverCommand with its
 * LiveDriverItem.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Pelretia.Telemetry.Models;

namespace Pelretia.Telemetry.Controls;

public sealed class FleetMapControl : FrameworkElement
{
    /// <summary>
    /// AffectsRender redraws when the property is reassigned, but changes inside the collection are
    /// caught only through the CollectionChanged subscription set up in OnDriversChanged.
    /// </summary>
    public static readonly DependencyProperty DriversProperty = DependencyProperty.Register(nameof(Drivers), typeof(IEnumerable<LiveDriverItem>), typeof(FleetMapControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnDriversChanged));

    public static readonly DependencyProperty DriverCommandProperty = DependencyProperty.Register(nameof(DriverCommand), typeof(ICommand), typeof(FleetMapControl), new FrameworkPropertyMetadata(null));
    /// <summary>
    /// Rebuilt on every render, so hit tests always match the most recently drawn markers; it stays
    /// empty when the placeholder text is drawn.
    /// </summary>
    private readonly List<(LiveDriverItem Driver, Point Point)> _markers = [];
    /// <summary>
    /// Held so the handler can be detached from the old collection when Drivers is replaced.
    /// </summary>
    private INotifyCollectionChanged? _observedCollection;

    public FleetMapControl()
    {
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        Cursor = Cursors.Arrow;
    }

    public IEnumerable<LiveDriverItem>? Drivers
    {
        get => (IEnumerable<LiveDriverItem>?)GetValue(DriversProperty);
        set => SetValue(DriversProperty, value);
    }

    public ICommand? DriverCommand
    {
        get => (ICommand?)GetValue(DriverCommandProperty);
        set => SetValue(DriverCommandProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // Cleared first so markers from an earlier render cannot be hit-tested after the data or
        // the size changes.
        _markers.Clear();

        Rect bounds = new(0, 0, Math.Max(0, ActualWidth), Math.Max(0, ActualHeight));
        drawingContext.DrawRoundedRectangle(Brush("#090C0F"), new Pen(Brush("#252A30"), 1), bounds, 8, 8);
        DrawGrid(drawingContext, bounds);

        // A null Drivers or a collection with no recording drivers that have points gives an empty
        // array, which leads to the placeholder branch below.
        LiveDriverItem[] drivers = Drivers?.Where(driver => driver.IsRecording && driver.MapPoints.Count > 0).ToArray() ?? [];
        LiveMapPoint[] points = drivers.SelectMany(driver => driver.MapPoints).Where(point => double.IsFinite((double)point.X) && double.IsFinite((double)point.Z)).ToArray();
        // The map is also skipped when the control is smaller than 180×130 px, since the 28/24 px
        // margins would leave too little room to draw.
        if (drivers.Length == 0 || points.Length == 0 || bounds.Width < 180 || bounds.Height < 130)
        {
            DrawCenteredText(drawingContext, bounds, "Sobald ein Fahrer unterwegs ist, erscheint seine Position hier.");
            DrawLegend(drawingContext, bounds);
            return;
        }

        double minimumX = points.Min(point => (double)point.X);
        double maximumX = points.Max(point => (double)point.X);
        double minimumZ = points.Min(point => (double)point.Z);
        double maximumZ = points.Max(point => (double)point.Z);
        // Each axis covers at least 1000 world units around the data's center, so a small route is
        // not blown up. For example, X from 100 to 500 (span 400) becomes -200 to 800.
        double rawWidth = Math.Max(1000, maximumX - minimumX);
        double rawHeight = Math.Max(1000, maximumZ - minimumZ);
        double centerX = (minimumX + maximumX) / 2;
        double centerZ = (minimumZ + maximumZ) / 2;
        minimumX = centerX - rawWidth / 2;
        maximumX = centerX + rawWidth / 2;
        minimumZ = centerZ - rawHeight / 2;
        maximumZ = centerZ + rawHeight / 2;
        Rect map = new(28, 24, Math.Max(1, bounds.Width - 56), Math.Max(1, bounds.Height - 58));
        // A single scale for both axes keeps the aspect ratio. For example, at 600×400 the map is
        // 544×342. With a 2000×1000 span the scale is min(0.272, 0.342) = 0.272, so the drawing is
        // 544×272 and is centered vertically with offsetY = 24 + 35 = 59.
        double scale = Math.Min(map.Width / rawWidth, map.Height / rawHeight);
        double width = rawWidth * scale;
        double height = rawHeight * scale;
        double offsetX = map.X + (map.Width - width) / 2;
        double offsetY = map.Y + (map.Height - height) / 2;

        // Z is flipped (maximumZ - z) so that larger Z values are drawn higher on screen.
        Point Convert(decimal x, decimal z) => new(offsetX + ((double)x - minimumX) * scale, offsetY + (maximumZ - (double)z) * scale);

        foreach (LiveDriverItem driver in drivers)
        {
            LiveMapPoint[] route = driver.MapPoints.Where(point => double.IsFinite((double)point.X) && double.IsFinite((double)point.Z)).ToArray();
            if (route.Length == 0) continue;
            string color = StatusColor(driver);
            // A route line needs at least two points. A 6 px dark stroke is drawn under the 2.2 px
            // colored stroke so the line stands out against the grid and against other routes.
            if (route.Length >= 2)
            {
                StreamGeometry geometry = new();
                using (StreamGeometryContext context = geometry.Open())
                {
                    context.BeginFigure(Convert(route[0].X, route[0].Z), false, false);
                    context.PolyLineTo(route.Skip(1).Select(routePoint => Convert(routePoint.X, routePoint.Z)).ToArray(), true, false);
                }
                // Frozen because the geometry is fixed once built and is used only within this
                // render.
                geometry.Freeze();
                drawingContext.DrawGeometry(null, new Pen(Brush("#060708"), 6) { LineJoin = PenLineJoin.Round }, geometry);
                drawingContext.DrawGeometry(null, new Pen(Brush(color), 2.2) { LineJoin = PenLineJoin.Round }, geometry);
            }

            // The last route point is taken as the driver's current position. Its screen point is
            // stored for hit testing.
            Point point = Convert(route[^1].X, route[^1].Z);
            DrawDriverMarker(drawingContext, driver, route, point, color);
            _markers.Add((driver, point));
        }
        DrawLegend(drawingContext, bounds);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Point point = e.GetPosition(this);
        // 18 px is the hit radius, shared with the click handler.
        Cursor = _markers.Any(marker => Distance(marker.Point, point) <= 18) ? Cursors.Hand : Cursors.Arrow;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        Point point = e.GetPosition(this);
        (LiveDriverItem Driver, Point Point) marker = _markers.OrderBy(item => Distance(item.Point, point)).FirstOrDefault();
        if (marker.Driver is null || Distance(marker.Point, point) > 18) return;
        // The event is marked handled only when the command actually runs.
        if (DriverCommand?.CanExecute(marker.Driver) == true) { DriverCommand.Execute(marker.Driver); e.Handled = true; }
    }

    private static void OnDriversChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        FleetMapControl control = (FleetMapControl)dependencyObject;
        // Detaching the old collection's handler first prevents repeated redraws from collections
        // that are no longer shown.
        if (control._observedCollection is not null) control._observedCollection.CollectionChanged -= control.OnCollectionChanged;
        control._observedCollection = args.NewValue as INotifyCollectionChanged;
        if (control._observedCollection is not null) control._observedCollection.CollectionChanged += control.OnCollectionChanged;
        control.InvalidateVisual();
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();

    private static void DrawDriverMarker(DrawingContext drawingContext, LiveDriverItem driver, IReadOnlyList<LiveMapPoint> route, Point point, string color)
    {
        drawingContext.DrawEllipse(Brush("#060708"), null, point, 12, 12);
        drawingContext.DrawEllipse(Brush(color), new Pen(Brush("#F7F8FA"), 1), point, 8, 8);
        if (route.Count >= 2)
        {
            LiveMapPoint previous = route[^2], current = route[^1];
            // Z is negated to match the flipped screen Y axis in Convert, so the arrow points in
            // the direction the driver last moved on screen.
            double dx = (double)(current.X - previous.X), dz = -(double)(current.Z - previous.Z);
            double length = Math.Sqrt(dx * dx + dz * dz);
            // When the last two points are almost identical, the arrow is skipped rather than
            // dividing by a near-zero length.
            if (length > .01)
            {
                Vector direction = new(dx / length, dz / length);
                Point tip = point + direction * 15d;
                drawingContext.DrawLine(new Pen(Brush("#F7F8FA"), 2), point + direction * 7d, tip);
            }
        }
        FormattedText label = Formatted($"{driver.Driver.DisplayName} · {driver.SpeedText}", 9.5, Brush("#F4F5F6"), FontWeights.SemiBold);
        // The label chip sits 13 px to the right of the marker center and is centered vertically
        // on it, with 6 px of horizontal padding and 3 px of vertical padding.
        Rect chip = new(point.X + 13, point.Y - label.Height / 2 - 3, label.Width + 12, label.Height + 6);
        drawingContext.DrawRoundedRectangle(Brush("#D9101317"), new Pen(Brush(color), .8), chip, 4, 4);
        drawingContext.DrawText(label, new Point(chip.X + 6, chip.Y + 3));
    }

    private static void DrawGrid(DrawingContext drawingContext, Rect bounds)
    {
        Pen brightPen = new(Brush("#171C21"), 1), dimPen = new(Brush("#111519"), 1);
        // Nine vertical lines at tenths of the width and five horizontal lines at sixths of the
        // height, with brighter and dimmer pens alternating.
        for (int i = 1; i < 10; i++) { double x = bounds.Width * i / 10; drawingContext.DrawLine(i % 2 == 0 ? brightPen : dimPen, new Point(x, 1), new Point(x, bounds.Height - 1)); }
        for (int j = 1; j < 6; j++) { double y = bounds.Height * j / 6; drawingContext.DrawLine(j % 2 == 0 ? brightPen : dimPen, new Point(1, y), new Point(bounds.Width - 1, y)); }
    }

    private static void DrawLegend(DrawingContext drawingContext, Rect bounds)
    {
        FormattedText label = Formatted("LIVE-KOORDINATEN · Fahrer anklicken, um die Fahrt zu öffnen", 8.5, Brush("#737C87"), FontWeights.SemiBold);
        // Pinned near the bottom, but never above y = 8, even in a very short control.
        drawingContext.DrawText(label, new Point(14, Math.Max(8, bounds.Height - label.Height - 9)));
    }

    private static void DrawCenteredText(DrawingContext drawingContext, Rect bounds, string value)
    {
        FormattedText text = Formatted(value, 10, Brush("#8D939C"), FontWeights.Normal);
        // Never placed less than 12 px from the left edge, even when the text is wider than the
        // control.
        drawingContext.DrawText(text, new Point(bounds.X + Math.Max(12, (bounds.Width - text.Width) / 2), bounds.Y + (bounds.Height - text.Height) / 2));
    }

    /// <summary>
    /// Live status is checked before alerts, so a stale or delayed driver shows that color even
    /// when a "DAMAGE" alert is present.
    /// </summary>
    private static string StatusColor(LiveDriverItem driver) => driver.LiveStatus switch { "CONNECTION_STALE" => "#E35D6A", "TELEMETRY_DELAY" => "#E7B94D", _ when driver.Alerts.Contains("DAMAGE") => "#FF8A4C", _ => "#42D77D" };
    private static double Distance(Point left, Point right) { double dx = left.X - right.X, dy = left.Y - right.Y; return Math.Sqrt(dx * dx + dy * dy); }
    private static FormattedText Formatted(string text, double size, Brush brush, FontWeight weight) => new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal), size, brush, 1.0);
    /// <summary>
    /// Creates a new brush on every call, parsing hex strings such as "#RRGGBB" or "#AARRGGBB".
    /// </summary>
    private static SolidColorBrush Brush(string color) => new((Color)ColorConverter.ConvertFromString(color));
}
