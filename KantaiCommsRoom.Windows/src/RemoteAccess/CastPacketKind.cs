namespace KantaiCommsRoom.Windows.RemoteAccess;

/// <summary>
/// Init is the fMP4 init segment (ftyp + moov), Media one fragment (moof + mdat), Audio one Opus
/// packet. The value is the first byte of every binary WebSocket message.
/// </summary>
internal enum CastPacketKind : byte
{
    Init = 0,
    Media = 1,
    Audio = 2,
}
