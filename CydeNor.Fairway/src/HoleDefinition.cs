/*
 * Immutable per-hole data: par, yardage, wind, elevation and three report texts.
 */
namespace CydeNor.Fairway;

public sealed record HoleDefinition(int Number, string Name, int Par, int Yards,
    int CrosswindMph, int HeadwindMph, int ElevationFeet,
    string BasicReport, string DetailedReport, string GreenReport);
