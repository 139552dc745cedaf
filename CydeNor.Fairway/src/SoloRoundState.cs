/*
 * Mutable state for a single-player round: hole and round progress, stroke counts, ball position
 * and surface, selected club, power and aim, finished scores, history text, and pending relief
 * details. It holds only settable properties and has no logic of its own.
 */
using System.Collections.Generic;

namespace CydeNor.Fairway;
public sealed class SoloRoundState
{
    public int HoleIndex { get; set; }
    public int HoleStrokes { get; set; }
    public int TotalStrokes { get; set; }
    public int DistanceYards { get; set; }
    public double GreenDistanceFeet { get; set; }
    public int LateralYards { get; set; }
    public BallSurface Surface { get; set; }
    /// <summary>
    /// A new round starts with Driver at power 75 until a caller changes them.
    /// </summary>
    public string SelectedClub { get; set; } = "Driver";
    public int SelectedPower { get; set; } = 75;
    public int SeedBase { get; set; }
    public int ShotSerial { get; set; }
    public int SelectedAim { get; set; }
    public bool HoleComplete { get; set; }
    public bool RoundComplete { get; set; }
    /// <summary>
    /// Both lists start empty, so callers can append without null checks.
    /// </summary>
    public List<HoleScore> Scores { get; set; } = new();
    public List<string> History { get; set; } = new();
    public bool ReliefRequired { get; set; }
    public int ReliefReplayDistance { get; set; }
    public int ReliefReplayLateral { get; set; }
    public BallSurface ReliefReplaySurface { get; set; }
    public PenaltyAreaKind PenaltyArea { get; set; }
    public string ReliefCause { get; set; } = "";
    public int ReliefBackOnLineDistance { get; set; }
    public int ReliefLateralDistance { get; set; }
    public int ReliefLateralYards { get; set; }
    public bool ReliefForUnplayableBall { get; set; }
    public bool UnplayableFromBunker { get; set; }
}
