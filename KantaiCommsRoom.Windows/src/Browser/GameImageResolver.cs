/*
 * Looks up game icon images through the sprite atlas provider and keeps its failures from reaching
 * callers. Each Resolve and Load method forwards to a matching atlas method through TryResolve,
 * which turns any exception into a null result and a debug log line. The equipment reward methods
 * first ask the pipeline for an equipment's icon type, then reuse the equipment icon methods.
 */
using System;
using KantaiCommsRoom.Core.Pipeline;
using KantaiCommsRoom.Windows.Services;

namespace KantaiCommsRoom.Windows.Browser;

public sealed class GameImageResolver(
    BrowserCacheSpriteAtlasImageProvider spriteAtlas,
    SafeGamePipeline pipeline,
    DebugLogWriter debugLog)
{
    /// <summary>
    /// Resolve methods call the atlas's TryGetDecoded variants and Load methods call its Get
    /// variants. A null atlas yields null for both.
    /// </summary>
    public System.Windows.Media.ImageSource? ResolveResourceIcon(BrowserCacheResourceIcon icon) =>
        TryResolve(() => spriteAtlas?.TryGetDecodedResourceIconSource(icon));

    public System.Windows.Media.ImageSource? LoadResourceIcon(BrowserCacheResourceIcon icon) =>
        TryResolve(() => spriteAtlas?.GetResourceIconSource(icon));

    public System.Windows.Media.ImageSource? ResolveItemIcon(int itemIconId) =>
        TryResolve(() => spriteAtlas?.TryGetDecodedItemIconSource(itemIconId));

    public System.Windows.Media.ImageSource? LoadItemIcon(int itemIconId) =>
        TryResolve(() => spriteAtlas?.GetItemIconSource(itemIconId));

    public System.Windows.Media.ImageSource? ResolveShipStatusIcon(ShipStatusIcon icon) =>
        TryResolve(() => spriteAtlas?.TryGetDecodedShipStatusIconSource(icon));

    public System.Windows.Media.ImageSource? LoadShipStatusIcon(ShipStatusIcon icon) =>
        TryResolve(() => spriteAtlas?.GetShipStatusIconSource(icon));

    public System.Windows.Media.ImageSource? ResolveSallyPlate(int sallyArea) =>
        TryResolve(() => spriteAtlas?.TryGetDecodedSallyPlateSource(sallyArea));

    public System.Windows.Media.ImageSource? LoadSallyPlate(int sallyArea) =>
        TryResolve(() => spriteAtlas?.GetSallyPlateSource(sallyArea));

    public System.Windows.Media.ImageSource? ResolveEquipmentIcon(int iconType) =>
        TryResolve(() => spriteAtlas?.TryGetDecodedEquipmentIconSource(iconType));

    public System.Windows.Media.ImageSource? LoadEquipmentIcon(int iconType) =>
        TryResolve(() => spriteAtlas?.GetEquipmentIconSource(iconType));

    public System.Windows.Media.ImageSource? ResolveEquipmentRewardIcon(int equipmentId)
    {
        // The pipeline call sits outside TryResolve, so its exceptions reach the caller. An icon
        // type of zero or less returns null without consulting the atlas.
        var iconType = pipeline.ResolveEquipmentIconType(equipmentId);
        return iconType <= 0 ? null : ResolveEquipmentIcon(iconType);
    }

    public System.Windows.Media.ImageSource? LoadEquipmentRewardIcon(int equipmentId)
    {
        var iconType = pipeline.ResolveEquipmentIconType(equipmentId);
        return iconType <= 0 ? null : LoadEquipmentIcon(iconType);
    }

    private System.Windows.Media.ImageSource? TryResolve(Func<System.Windows.Media.ImageSource?> get)
    {
        try
        {
            return get();
        }
        catch (Exception exception)
        {
            // Only the exception's type name and message are logged. A null log writer drops the
            // message.
            debugLog?.Write("sprite-atlas icon-failed " + exception.GetType().Name + ": " + exception.Message);
            return null;
        }
    }
}
