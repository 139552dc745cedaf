/*
 * Immutable record bundling a shot's two result texts, ShotResult and holed flag.
 */
namespace CydeNor.Fairway;

public sealed record RoundShotOutcome(string FullResult, string ShortAnnouncement, ShotResult FullShot, bool Holed);
