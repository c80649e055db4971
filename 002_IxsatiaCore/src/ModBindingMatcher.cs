/*
 * Decides whether a discovered mod record belongs to a game account: server ids must match
 * ignoring case, and then either equal positive player ids or equal non-blank, case-sensitive
 * names suffice.
 */
namespace Ixsatia.Core;
public static class ModBindingMatcher
{
    public static bool IsMatch(GameAccount account, ModDiscoveryRecord record)
    {
        if (!account.ServerId.Equals(record.ServerId, StringComparison.OrdinalIgnoreCase)) return false;
        if (record.PlayerId > 0 && account.ModPlayerId > 0 && account.ModPlayerId == record.PlayerId) return true;
        return !string.IsNullOrWhiteSpace(record.PlayerName) && !string.IsNullOrWhiteSpace(account.ModPlayerName) && account.ModPlayerName.Equals(record.PlayerName, StringComparison.Ordinal);
    }
}
