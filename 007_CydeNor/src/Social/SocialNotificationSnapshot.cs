using System.Windows.Controls;

namespace CydeNor.Social;

/// <summary>
/// One check's result: when it ran, whether a new message had arrived, and the favourites then
/// present.
/// </summary>
internal sealed record SocialNotificationSnapshot(
    long CheckedMs,
    bool NewMessage,
    FavoritePresence[] Favorites);

/// <summary>A favourite who was online at the check.</summary>
internal sealed record FavoritePresence(string AccountId, string DisplayName);
