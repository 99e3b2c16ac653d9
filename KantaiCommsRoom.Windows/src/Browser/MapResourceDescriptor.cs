/*
 * Immutable record struct with value equality, bundling one map resource's numeric identifiers,
 * path strings and byte limit.
 */
namespace KantaiCommsRoom.Windows.Browser;

public readonly record struct MapResourceDescriptor(
    int Area,
    int Map,
    string Kind,
    string Suffix,
    string Extension,
    string NormalizedPath,
    string FileName,
    int MaximumBytes);
