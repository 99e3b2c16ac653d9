/*
 * A record carrying one packet: its sequence number, kind, payload bytes and codec name.
 */
namespace KantaiCommsRoom.Windows.RemoteAccess;

internal sealed record CastPacket(
    long Sequence,
    CastPacketKind Kind,
    byte[] Data,
    string Codec);
