namespace Ixsatia.Core;

// The texts WindowTileLayout hides: each returns its own member name.
public static partial class WindowTileLayout
{
	private static string TileSourceInvalid() => "TileSourceInvalid";
	private static string TileTooSmall() => "TileTooSmall";
}
