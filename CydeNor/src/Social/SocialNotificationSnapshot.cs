using System.Windows.Controls;

namespace CydeNor.Social;

/// <summary>
/// One check's result: when it ran, whether a new message had arrived, and the favourites then
/// present.
/// </summary>
internal sealed record SocialNotificationSnapshot(
    long CheckedMs,
    bool NewMessage,
    FavoritePresence[] Favorites)
{
    /// <summary>
    /// The cues this check calls for against the previous one: a new message, and while presence
    /// sounds are on, favourites who came online or went away. The first check has nothing to
    /// compare presence with.
    /// </summary>
    public (bool Message, bool SignedIn, bool SignedOut) CuesSince(SocialNotificationSnapshot? previous, bool presenceSounds)
    {
        var before = previous?.Favorites.Select(favorite => favorite.AccountId).ToHashSet();
        var now = Favorites.Select(favorite => favorite.AccountId).ToHashSet();
        bool compare = presenceSounds && before is not null;
        return (NewMessage, compare && now.Except(before!).Any(), compare && before!.Except(now).Any());
    }
}

/// <summary>A favourite who was online at the check.</summary>
internal sealed record FavoritePresence(string AccountId, string DisplayName);
