/*
 * Bundles a byte count, peak sample and non-zero sample count.
 */
namespace KantaiCommsRoom.Windows.Recording;

/// <summary>
/// As a record, two instances compare equal when all three values match.
/// </summary>
internal sealed record ProcessLoopbackStats(long DataBytes, int PeakSample, long NonZeroSamples)
{
}
