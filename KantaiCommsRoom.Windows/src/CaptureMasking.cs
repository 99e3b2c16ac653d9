using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// The snapshot shown in capture mode (F9): the admiral's name and senka are replaced, so a
/// screenshot carries no personal data.
/// </summary>
internal static class CaptureMasking
{
    public const string MaskedNickname = "提督";

    /// <summary>
    /// Returns a new snapshot; the one passed in keeps the real name and senka.
    /// </summary>
    public static HarborSnapshot Mask(HarborSnapshot snapshot) =>
        snapshot with
        {
            Admiral = snapshot.Admiral with { Nickname = MaskedNickname, Senka = null },
        };
}
