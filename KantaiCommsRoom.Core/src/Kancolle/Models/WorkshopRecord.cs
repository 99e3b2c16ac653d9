namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// One construction or development. Type is "construction" or "development"; a construction started
/// in view has StartObserved set and CompleteAt from its dock.
/// </summary>
public sealed record WorkshopRecord(
    string RecordId,
    DateTimeOffset ObservedAt,
    string Type,
    string RouteName,
    bool Success,
    string ResultName,
    int Fuel,
    int Ammo,
    int Steel,
    int Bauxite,
    int DevelopmentMaterial,
    bool IsLargeConstruction,
    string? SecretaryName,
    int? AdmiralLevel,
    bool StartObserved,
    DateTimeOffset? CompleteAt);
