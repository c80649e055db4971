namespace Ixsatia.Core;

// The texts ProxyPool hides. A value the code fixes is that value (the lease file's suffix, the
// pattern that finds lease files and not the temporary ones, the Guid format the lease names
// parse back with); every other entry returns its own member name.
public sealed partial class ProxyPool
{
	private static string GraftBrand() => "GraftBrand";
	private static string Lane() => "Lane";
	private static string PoolDirectory() => "PoolDirectory";
	private static string MutexPrefix() => "MutexPrefix";
	private static string GuidFormat() => "N";
	private static string LeaseSuffix() => ".lease";
	private static string AllLeases() => "*.lease";
	private static string TemporaryMarker() => "TemporaryMarker";
	private static string TemporarySuffix() => "TemporarySuffix";
	private static string PendingLeaseMissing() => "PendingLeaseMissing";
	private static string ProcessInspectionFailed() => "ProcessInspectionFailed";
}
