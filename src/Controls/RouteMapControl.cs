/*
 * Draws a vehicle route as a polyline from X/Z points, scaled uniformly and centred in a padded
 * area over a faint grid, plus start and end markers and up to 24 event markers. Setting either
 * dependency property re-renders the control. An event is placed at its own X/Z when both are
 * present, otherwise at the route point recorded closest in time. With fewer than two points, or a
 * control under 80 by 60, only a centred message is drawn.
 */
using Pelretia.Telemetry.Models;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
namespace Pelretia.Telemetry.Controls;
public sealed class RouteMapControl : FrameworkElement
{
    /// <summary>
    /// AffectsRender redraws only when a new list is assigned; changing the same list in place does
    /// not trigger OnRender.
    /// </summary>
    public static readonly DependencyProperty RoutePointsProperty=DependencyProperty.Register(nameof(RoutePoints),typeof(IReadOnlyList<JobRoutePointItem>),typeof(RouteMapControl),new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty EventsProperty=DependencyProperty.Register(nameof(Events),typeof(IReadOnlyList<JobTimelineEvent>),typeof(RouteMapControl),new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.AffectsRender));
    public RouteMapControl()
    {
        ClipToBounds=true;
        SnapsToDevicePixels=true;
    }
    public IReadOnlyList<JobRoutePointItem>? RoutePoints{get=>(IReadOnlyList<JobRoutePointItem>?)GetValue(RoutePointsProperty);set=>SetValue(RoutePointsProperty,value);}
    public IReadOnlyList<JobTimelineEvent>? Events{get=>(IReadOnlyList<JobTimelineEvent>?)GetValue(EventsProperty);set=>SetValue(EventsProperty,value);}
    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        var bounds=new Rect(0,0,Math.Max(0,ActualWidth),Math.Max(0,ActualHeight));
        drawingContext.DrawRoundedRectangle(Brush("#0A0D0F"),new Pen(Brush("#25282D"),1),bounds,7,7);
        DrawGrid(drawingContext,bounds);
        // A null RoutePoints becomes an empty array, which falls into the placeholder branch
        // below.
        var route=RoutePoints?.Where(point=>double.IsFinite((double)point.X)&&double.IsFinite((double)point.Z)).ToArray()??[];
        // Background and grid are already drawn, so the placeholder sits on top of them.
        if(route.Length<2||bounds.Width<80||bounds.Height<60){DrawCenteredText(drawingContext,bounds,"Keine Routendaten verfügbar");return;}
        var minimumX=(double)route.Min(point=>point.X);var maximumX=(double)route.Max(point=>point.X);
        var minimumZ=(double)route.Min(point=>point.Z);var maximumZ=(double)route.Max(point=>point.Z);
        // Each extent is at least 1, so a route with a single X or Z value cannot divide by zero.
        // For example, if every X is equal, the width becomes 1.
        var sourceWidth=Math.Max(1,maximumX-minimumX);var sourceHeight=Math.Max(1,maximumZ-minimumZ);
        var content=new Rect(22,18,Math.Max(1,bounds.Width-44),Math.Max(1,bounds.Height-36));
        // Using the smaller factor keeps the aspect ratio. For a 400x200 content area and a
        // 1000x200 source, scale = min(0.4, 1) = 0.4, giving 400x80 with 60 spare pixels above and
        // below.
        var scale=Math.Min(content.Width/sourceWidth,content.Height/sourceHeight);
        var renderedWidth=sourceWidth*scale;
        var renderedHeight=sourceHeight*scale;
        var offsetX=content.X+(content.Width-renderedWidth)/2;
        var offsetY=content.Y+(content.Height-renderedHeight)/2;
        // Z is measured down from maximumZ, so larger Z values appear higher on screen.
        Point Project(decimal x,decimal z)=>new Point(offsetX+(((double)x-minimumX)*scale),offsetY+((maximumZ-(double)z)*scale));
        var geometry=new StreamGeometry();
        using(var context=geometry.Open())
        {
            // The figure is neither filled nor closed, so the last point is not joined back to the
            // first.
            context.BeginFigure(Project(route[0].X,route[0].Z),false,false);
            context.PolyLineTo(route.Skip(1).Select(point=>Project(point.X,point.Z)).ToArray(),true,false);
        }
        geometry.Freeze();
        // The wide dark stroke goes first and the thin bright one on top, giving the line an
        // outline.
        drawingContext.DrawGeometry(null,new Pen(Brush("#5C111B"),8){LineJoin=PenLineJoin.Round},geometry);
        drawingContext.DrawGeometry(null,new Pen(Brush("#EF3344"),2.5){LineJoin=PenLineJoin.Round},geometry);
        DrawDirectionDots(drawingContext,route,Project);
        DrawMarker(drawingContext,Project(route[0].X,route[0].Z),"#42D77D","S");
        DrawMarker(drawingContext,Project(route[^1].X,route[^1].Z),"#F4F5F6","Z");
        // Only the first 24 qualifying events are drawn, in list order.
        foreach(var item in Events?.Where(ShouldMark).Take(24)??[])
        {
            var point=ResolveEventPoint(item,route,Project);
            DrawMarker(drawingContext,point,MarkerColor(item),MarkerGlyph(item),"#FFFFFF");
        }
    }
    private static void DrawGrid(DrawingContext drawingContext,Rect bounds)
    {
        var gridPen=new Pen(Brush("#15191D"),1);
        for(var index=1;index<6;index++){var x=(bounds.Width*index)/6;drawingContext.DrawLine(gridPen,new Point(x,1),new Point(x,bounds.Height-1));}
        for(var index=1;index<4;index++){var y=(bounds.Height*index)/4;drawingContext.DrawLine(gridPen,new Point(1,y),new Point(bounds.Width-1,y));}
    }
    private static void DrawDirectionDots(DrawingContext drawingContext,IReadOnlyList<JobRoutePointItem> route,Func<decimal,decimal,Point> project)
    {
        if(route.Count<8)return;
        foreach(var ratio in new[]{0.25,0.5,0.75})
        {
            // The clamp keeps dots off the endpoints, which carry markers. With 9 points, the
            // indices are 2, 4 and 6.
            var index=Math.Clamp((int)Math.Round((route.Count-1)*ratio),1,route.Count-2);
            var point=project(route[index].X,route[index].Z);
            drawingContext.DrawEllipse(Brush("#F4F5F6"),null,point,2.2,2.2);
        }
    }
    private static Point ResolveEventPoint(JobTimelineEvent item,IReadOnlyList<JobRoutePointItem> route,Func<decimal,decimal,Point> project)
    {
        if(item.X is { } x&&item.Z is { } z)return project(x,z);
        // Ties go to the earlier point. Here the route always has at least two points.
        var nearest=route.MinBy(point=>Math.Abs((point.RecordedAt-item.OccurredAt).TotalSeconds))??route[0];
        return project(nearest.X,nearest.Z);
    }
    private static bool ShouldMark(JobTimelineEvent item)=>item.EventType is "FINE" or "TOLL" or "FERRY" or "TRAIN" or "POSITION_JUMP" or "JOB_CANCELLED"||
        item.RiskLevel is "NOTICE" or "SUSPICIOUS" or "CRITICAL";
    /// <summary>
    /// Event type decides first. Other events use their risk level, and any other level, NOTICE
    /// included, gets the third colour.
    /// </summary>
    private static string MarkerColor(JobTimelineEvent item)=>item.EventType switch
    {"FINE" or "POSITION_JUMP" or "JOB_CANCELLED"=>"#E35D6A","TOLL" or "FERRY" or "TRAIN"=>"#E7B94D",_ when item.RiskLevel=="CRITICAL"=>"#E35D6A",_ when item.RiskLevel=="SUSPICIOUS"=>"#E7B94D",_=>"#5FB8F5"};
    private static string MarkerGlyph(JobTimelineEvent item)=>item.EventType switch
    {"FINE"=>"!","TOLL"=>"M","FERRY"=>"F","TRAIN"=>"Z","POSITION_JUMP"=>"?","JOB_CANCELLED"=>"×",_=>"!"
    };
    /// <summary>
    /// The dark outer disc separates overlapping markers. Event markers pass a white foreground.
    /// </summary>
    private static void DrawMarker(DrawingContext drawingContext,Point point,string fill,string glyph,string foreground="#101214")
    {
        drawingContext.DrawEllipse(Brush("#090A0C"),null,point,8,8);
        drawingContext.DrawEllipse(Brush(fill),new Pen(Brush("#F4F5F6"),0.8),point,6.3,6.3);
        var text=Formatted(glyph,8,Brush(foreground),FontWeights.Bold);
        drawingContext.DrawText(text,new Point(point.X-text.Width/2,point.Y-text.Height/2));
    }
    private static void DrawCenteredText(DrawingContext drawingContext,Rect bounds,string value)
    {
        var text=Formatted(value,10,Brush("#8D939C"),FontWeights.Normal);
        drawingContext.DrawText(text,new Point(bounds.X+((bounds.Width-text.Width)/2),bounds.Y+((bounds.Height-text.Height)/2)));
    }
    private static FormattedText Formatted(string text,double size,Brush brush,FontWeight weight)=>new(text,CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new Typeface(new FontFamily("Segoe UI"),FontStyles.Normal,weight,FontStretches.Normal),size,brush,1);
    /// <summary>
    /// A fresh brush is parsed on every call, and ConvertFromString throws on an unparsable string.
    /// </summary>
    private static SolidColorBrush Brush(string color)=>new((Color)ColorConverter.ConvertFromString(color));
}
