/*
 * Holds a map image with its size, node spots, start points and per-node, per-colour marker
 * offsets, and finds where a node's marker goes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace KantaiCommsRoom.Windows.Browser;

public sealed record CachedMapRoute(
   ImageSource MapImage,
    int Width,
int Height,
   IReadOnlyDictionary<int, Point> Spots,
    IReadOnlyList<Point> StartPoints,
    IReadOnlyDictionary<int, IReadOnlyDictionary<int, Point>> MarkerOffsets)
{
    public bool TryGetMarkerPoint(int nodeNo, int colorNo, out Point point)
    {
        // An unknown node returns false and leaves point at its default value.
        if (!Spots.TryGetValue(nodeNo, out point))
        {
            return false;
        }

        if (MarkerOffsets.TryGetValue(nodeNo, out var colorOffsets) &&
            colorOffsets.TryGetValue(colorNo, out var offset))
        {
            // A spot at (100,50) with offset (4,-2) gives (104,48); without a matching offset the
            // bare spot is returned.
            point = new Point(point.X + offset.X, point.Y + offset.Y);
        }

        return true;
    }
}
