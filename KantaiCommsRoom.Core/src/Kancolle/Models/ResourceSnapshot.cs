/*
 * The four resources and four material counts as seen at one moment.
 */
namespace KantaiCommsRoom.Core.Kancolle.Models;

public sealed record ResourceSnapshot(
    DateTimeOffset ObservedAt,
    int Fuel,
    int Ammo,
    int Steel,
    int Bauxite,
    int InstantBuild,
    int InstantRepair,
    int DevelopmentMaterials,
    int ImprovementMaterials);
