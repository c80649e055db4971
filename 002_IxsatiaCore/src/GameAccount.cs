namespace Ixsatia.Core;

/// <summary>
/// An account AppSettings.Launch starts the game for; the built code reads none of its members.
/// </summary>
public sealed class GameAccount
{
}
