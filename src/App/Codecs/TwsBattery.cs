/*
 * Three battery levels plus a case-charging flag; TryParseCaseBattery uses -1 for absent.
 */
namespace App.Codecs;

internal readonly record struct TwsBattery(
    int Left,
    int Right,
    int Case,
    bool CaseCharging);
