/*
 * Which side's colour a highlighted name in a log line takes.
 */
namespace KantaiCommsRoom.Windows;

public enum LogCombatantTextSide
{
    Friendly,
    Enemy,
}
