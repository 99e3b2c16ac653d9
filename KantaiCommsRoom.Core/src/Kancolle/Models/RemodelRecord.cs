namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// One equipment improvement at the workshop, with its cost and outcome.
/// </summary>
public sealed record RemodelRecord(
    string RecordId,
    DateTimeOffset ObservedAt,
    string EquipmentName,
    int StarBefore,
    int StarAfter,
    bool Success,
    bool Certain,
    string? SecondShipName,
    string? ConvertedToName,
    int Fuel,
    int Ammo,
    int Steel,
    int Bauxite,
    int DevelopmentMaterial,
    int ImprovementMaterial);
