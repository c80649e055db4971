/*
 * Splits a working area into a row-major grid of equal tiles 6 pixels apart, each at most the
 * requested size and at least 160 by 120.
 */
using System.Drawing;

namespace Ixsatia.Core;

public static partial class WindowTileLayout
{
	public static IReadOnlyList<Rectangle> Calculate(Rectangle workingArea, int count, int columns, Size requestedSize)
	{
		if (count < 0 || columns < 1 || requestedSize.Width < 1 || requestedSize.Height < 1 || workingArea.Width < 160 || workingArea.Height < 120)
			throw new ArgumentException(TileSourceInvalid());
		if (count == 0) return Array.Empty<Rectangle>();
		columns = Math.Min(columns, count);
		// Ceiling division, for example 5 tiles in 3 columns need 2 rows.
		var rows = (int)(((long)count + columns - 1) / columns);
		var width = (int)Math.Min(requestedSize.Width, (workingArea.Width - 6L * (columns - 1)) / columns);
		var height = (int)Math.Min(requestedSize.Height, (workingArea.Height - 6L * (rows - 1)) / rows);
		if (width < 160 || height < 120) throw new ArgumentException(TileTooSmall());
		// With area 1920 by 1080, 5 tiles and 3 columns, tiles are 636 by 537, and tile 4 sits at
		// X+642, Y+543.
		return Enumerable.Range(0, count).Select(index => new Rectangle(workingArea.X + index % columns * (width + 6), workingArea.Y + index / columns * (height + 6), width, height)).ToArray();
	}
}
