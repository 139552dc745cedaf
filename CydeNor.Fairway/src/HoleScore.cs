/*
 * Immutable record of one hole's number, par and strokes.
 */
namespace CydeNor.Fairway;
public sealed record HoleScore(int Hole, int Par, int Strokes);
