/*
 * Draws a sortie's route over a cached map image and keeps it in step with the sortie and the
 * browser cache. Update stores the voyage and its cells, then either redraws over the route
 * already shown for the same map or starts a load. Load shows a route the provider already holds
 * at once; otherwise it fetches one on the thread pool, tagged with a generation number so that
 * only the latest load is shown. A load that finds nothing sets the pending flag, which
 * RetryPending and the RefreshCachedMap overloads use to try again. Draw rebuilds the overlay from
 * empty on every call, and hovering the route-info grid opens a popup that mirrors the whole
 * layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Windows.Browser;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// The node map of the current sortie in the route pane: the map image from the browser cache, the
/// cells passed on this sortie joined by a line, their colour markers and a ring on the current cell.
/// Until the map has been cached the placeholder shows, and the map is tried again when the caches
/// report new resources. Pointing at the route pane shows the map enlarged in a popup.
/// </summary>
public sealed class SortieMapView
{
    /// <summary>
    /// Side of a cell marker in map pixels; the current-cell ring adds 12, so it is 38 across.
    /// </summary>
    private const double MarkerSize = 26;
    /// <summary>
    /// The brushes are static and shared by every instance, so each is frozen once; a frozen brush
    /// cannot change and can be used from any thread.
    /// </summary>
    private static readonly Brush RouteBrush = Freeze(new SolidColorBrush(Color.FromArgb(0xE0, 0xFF, 0xD0, 0x40)));
    private static readonly Brush CurrentBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xFF, 0x50, 0x50)));
    private static readonly Brush VisitedFill = Freeze(new SolidColorBrush(Color.FromArgb(0xC0, 0x30, 0x90, 0xFF)));
    private static readonly Brush MarkerStroke = Freeze(new SolidColorBrush(Colors.White));

    private readonly Image mapImage;
    private readonly Grid layout;
    private readonly Canvas overlay;
    private readonly Viewbox viewbox;
    private readonly FrameworkElement placeholder;
    private readonly Grid routeInfoGrid;
    private readonly Popup expandedPopup;
    private readonly Border expandedSurface;
    private readonly Rectangle expandedMirror;
    /// <summary>
    /// When null, Load returns before any lookup, so the view stays on the placeholder with the
    /// voyage marked pending.
    /// </summary>
    private readonly BrowserCacheMapImageProvider? provider;
    private VoyageRecord? voyage;
    /// <summary>
    /// Per-cell colour reports; Draw uses the last one for each node number ahead of the node's own
    /// event colour.
    /// </summary>
    private IReadOnlyList<MapCellSnapshot> cells = [];
    /// <summary>
    /// Non-null only after Show has set the image and sizes; Update reuses it for the same map, and
    /// the popup needs it to open.
    /// </summary>
    private CachedMapRoute? shownRoute;
    /// <summary>
    /// True when the map could not be produced yet, which is the only case RetryPending acts on.
    /// </summary>
    private bool pending;
    /// <summary>
    /// Raised by every background load and by Reset; a finished load whose number no longer matches
    /// is dropped.
    /// </summary>
    private int loadGeneration;

    public SortieMapView(
        Image mapImage,
        Grid layout,
        Canvas overlay,
        Viewbox viewbox,
        FrameworkElement placeholder,
        Grid routeInfoGrid,
        Popup expandedPopup,
        Border expandedSurface,
        Rectangle expandedMirror,
        BrowserCacheMapImageProvider? provider)
    {
        this.mapImage = mapImage;
        this.layout = layout;
        this.overlay = overlay;
        this.viewbox = viewbox;
        this.placeholder = placeholder;
        this.routeInfoGrid = routeInfoGrid;
        this.expandedPopup = expandedPopup;
        this.expandedSurface = expandedSurface;
        this.expandedMirror = expandedMirror;
        this.provider = provider;
        // The popup rectangle paints the live layout, so the enlarged view follows every redraw
        // without its own copy of the overlay.
        expandedMirror.Fill = new VisualBrush(layout) { Stretch = Stretch.Uniform };
        routeInfoGrid.MouseEnter += OnRouteInfoMouseEnter;
        routeInfoGrid.MouseLeave += OnRouteInfoMouseLeave;
        // The viewbox stays collapsed until Show has a route.
        ShowPlaceholder();
    }

    /// <summary>
    /// The sortie's cells so far; the map is loaded in the background the first time.
    /// </summary>
    public void Update(VoyageRecord activeVoyage, IReadOnlyList<MapCellSnapshot> mapCells)
    {
        // Only area and map number decide reuse, so a new sortie on the same map keeps the route
        // already loaded.
        var sameMap = voyage is not null
            && voyage.MapAreaId == activeVoyage.MapAreaId
            && voyage.MapInfoNo == activeVoyage.MapInfoNo;
        voyage = activeVoyage;
        cells = mapCells;
        // With a route for the same map only the overlay is redrawn; otherwise the route is
        // dropped and loaded again, so the new cells are drawn only on the new map's route.
        if (sameMap && shownRoute is not null)
        {
            Draw(shownRoute);
            return;
        }

        shownRoute = null;
        Load(isClosing: false);
    }

    public void Reset()
    {
        voyage = null;
        cells = [];
        shownRoute = null;
        pending = false;
        // Makes any background load still running stale, so its result is not shown after the
        // reset.
        loadGeneration++;
        overlay.Children.Clear();
        mapImage.Source = null;
        expandedPopup.IsOpen = false;
        ShowPlaceholder();
    }

    /// <summary>
    /// The map resources changed on disk: the current map is built again.
    /// </summary>
    public void RefreshCachedMap(bool isClosing)
    {
        if (isClosing || voyage is null)
        {
            return;
        }

        // The provider is invalidated before Load, which first asks it for a cached route.
        provider?.Invalidate(voyage.MapAreaId, voyage.MapInfoNo);
        Load(isClosing);
    }

    /// <summary>
    /// Only the map being sortied reacts: resources changed for area 1 map 4 do nothing while the
    /// voyage is on area 1 map 5.
    /// </summary>
    public void RefreshCachedMap(int area, int map, bool isClosing)
    {
        if (voyage is not null && voyage.MapAreaId == area && voyage.MapInfoNo == map)
        {
            RefreshCachedMap(isClosing);
        }
    }

    /// <summary>
    /// The browser cache changed: a map still missing is tried again.
    /// </summary>
    public void RetryPending(bool isClosing)
    {
        // A map already shown is not reloaded here.
        if (!isClosing && pending && voyage is not null)
        {
            Load(isClosing);
        }
    }

    private void Load(bool isClosing)
    {
        // While closing or without a provider nothing loads, but a known voyage is marked pending
        // so a later retry can load it.
        if (isClosing || voyage is null || provider is null)
        {
            pending = voyage is not null;
            return;
        }

        var area = voyage.MapAreaId;
        var map = voyage.MapInfoNo;
        // A route the provider already holds is shown synchronously, without raising the
        // generation.
        if (provider.TryGetCachedRoute(area, map) is { } cached)
        {
            Show(cached);
            return;
        }

        // A later background load or a Reset raises the counter again and makes this load stale.
        var generation = ++loadGeneration;
        // Not awaited: the caller returns at once, and the continuation after the await resumes on
        // the caller's context.
        _ = LoadInBackgroundAsync(area, map, generation);
    }

    private async Task LoadInBackgroundAsync(int area, int map, int generation)
    {
        // The provider cannot be null here, because Load returned before starting the task when it
        // was.
        var route = await Task.Run(() => provider!.LoadRoute(area, map));
        // A newer load or a reset since this one started wins.
        if (generation != loadGeneration || voyage is null || voyage.MapAreaId != area || voyage.MapInfoNo != map)
        {
            return;
        }

        // Nothing could be built yet: back to the placeholder until RetryPending or a refresh
        // tries again.
        if (route is null)
        {
            pending = true;
            ShowPlaceholder();
            return;
        }

        Show(route);
    }

    private void Show(CachedMapRoute route)
    {
        pending = false;
        shownRoute = route;
        mapImage.Source = route.MapImage;
        // Layout and overlay take the route's pixel size, so marker coordinates land directly on
        // the image and the viewbox scales both together.
        layout.Width = route.Width;
        layout.Height = route.Height;
        overlay.Width = route.Width;
        overlay.Height = route.Height;
        viewbox.Visibility = Visibility.Visible;
        placeholder.Visibility = Visibility.Collapsed;
        Draw(route);
    }

    private void Draw(CachedMapRoute route)
    {
        // Cleared before each draw, so repeated Updates do not stack shapes.
        overlay.Children.Clear();
        if (voyage is null)
        {
            return;
        }

        // The last snapshot per node wins: node 5 reported with colour 4 and then 5 is drawn with
        // 5.
        var colorByNode = cells
            .GroupBy(cell => cell.NodeNo)
            .ToDictionary(group => group.Key, group => group.Last().ColorNo);
        // Nodes are put in visiting order, and node numbers of 0 or less are left out.
        var visited = voyage.Nodes
            .OrderBy(node => node.Sequence)
            .Where(node => node.NodeNo > 0)
            .ToArray();

        var line = new Polyline { Stroke = RouteBrush, StrokeThickness = 5, StrokeLineJoin = PenLineJoin.Round };
        // The start point is added only when there are start points and the first visited node has
        // a spot on this map.
        if (route.StartPoints.Count > 0 && visited.Length > 0 && route.Spots.TryGetValue(visited[0].NodeNo, out var first))
        {
            // The sortie starts at the start point nearest the first cell.
            line.Points.Add(route.StartPoints.MinBy(start => (start - first).LengthSquared));
        }

        // Nodes without a spot are skipped, so the line runs to the next known spot; a revisited
        // node adds its spot again and the line retraces.
        foreach (var node in visited)
        {
            if (route.Spots.TryGetValue(node.NodeNo, out var spot))
            {
                line.Points.Add(spot);
            }
        }

        overlay.Children.Add(line);
        // One marker per node even when it was visited twice; DistinctBy keeps the first visit,
        // whose event colour is the fallback.
        foreach (var node in visited.DistinctBy(node => node.NodeNo))
        {
            var colorNo = colorByNode.TryGetValue(node.NodeNo, out var known) ? known : node.EventColorNo;
            if (route.TryGetMarkerPoint(node.NodeNo, colorNo, out var point))
            {
                AddMarker(point, colorNo);
            }
        }

        // The ring goes on the last visited node, centred on its spot.
        var current = visited.LastOrDefault();
        if (current is not null && route.Spots.TryGetValue(current.NodeNo, out var currentSpot))
        {
            var ring = new Ellipse
            {
                Width = MarkerSize + 12,
                Height = MarkerSize + 12,
                Stroke = CurrentBrush,
                StrokeThickness = 4,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(ring, currentSpot.X - ring.Width / 2);
            Canvas.SetTop(ring, currentSpot.Y - ring.Height / 2);
            overlay.Children.Add(ring);
        }
    }

    private void AddMarker(Point point, int colorNo)
    {
        // A marker image for the colour when the provider has one; otherwise a blue ellipse with a
        // white edge.
        FrameworkElement marker = provider?.GetCellMarkerSource(colorNo) is { } source
            ? new Image { Source = source, Width = MarkerSize, Height = MarkerSize, Stretch = Stretch.Uniform }
            : new Ellipse { Width = MarkerSize, Height = MarkerSize, Fill = VisitedFill, Stroke = MarkerStroke, StrokeThickness = 2 };
        // Markers and the ring take no hit tests, so they do not catch mouse input.
        marker.IsHitTestVisible = false;
        // Offset by half the marker size to centre it on the point.
        Canvas.SetLeft(marker, point.X - MarkerSize / 2);
        Canvas.SetTop(marker, point.Y - MarkerSize / 2);
        overlay.Children.Add(marker);
    }

    private void ShowPlaceholder()
    {
        viewbox.Visibility = Visibility.Collapsed;
        placeholder.Visibility = Visibility.Visible;
    }

    private void OnRouteInfoMouseEnter(object sender, MouseEventArgs e)
    {
        // Nothing is enlarged while only the placeholder shows.
        if (shownRoute is null)
        {
            return;
        }

        // The map's width is capped at 60% of the work area and the height keeps the aspect: a
        // 1200x720 map on a 1600-wide work area becomes 960x576.
        expandedSurface.Width = Math.Min(shownRoute.Width, SystemParameters.WorkArea.Width * 0.6);
        // Max(1, ...) keeps a zero route width from dividing by zero.
        expandedSurface.Height = expandedSurface.Width * shownRoute.Height / Math.Max(1, shownRoute.Width);
        expandedMirror.Width = expandedSurface.Width;
        expandedMirror.Height = expandedSurface.Height;
        expandedPopup.PlacementTarget = routeInfoGrid;
        expandedPopup.IsOpen = true;
    }

    private void OnRouteInfoMouseLeave(object sender, MouseEventArgs e)
    {
        expandedPopup.IsOpen = false;
    }

    /// <summary>
    /// Lets the static brushes be frozen inside their field initializers.
    /// </summary>
    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
}
