namespace KantaiCommsRoom.Windows;

/// <summary>
/// Names the event's sally areas (札) by their tag number.
/// </summary>
public interface ISallyAreaLabelResolver
{
    /// <summary>
    /// The area's name; empty when the tag has no known name.
    /// </summary>
    string GetDisplayName(int sallyArea);
}
