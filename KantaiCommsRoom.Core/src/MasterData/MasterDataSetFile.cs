namespace KantaiCommsRoom.Core.MasterData;

/// <summary>
/// One file of a master-data set as the set's list names it: the file name on the server and in the
/// cache, the data version it carries, and the SHA-256 (hex) and byte size a download must match.
/// </summary>
public sealed record MasterDataSetFile(string Name, string Version, string Sha256, long Size);
