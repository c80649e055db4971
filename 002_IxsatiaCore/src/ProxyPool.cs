/*
 * Tracks which SOCKS proxy each account is using through one JSON lease file per allocation in a
 * shared directory, and caps each proxy at a fixed number of live leases. A named system mutex,
 * derived from the directory path, serializes every read and write across all processes using the
 * same directory. Reserve writes a pending lease owned by the current process that expires after
 * 150 seconds. Adopt then rebinds it to a launched process, either permanently or as pending
 * again. Each locked operation first runs Cleanup, so counts and lookups only see leases whose
 * owning process is still alive or whose pending window has not run out.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace Ixsatia.Core;

public sealed partial class ProxyPool
{
	/// <summary>
	/// Compared against the live lease count per proxy identity, so a proxy with 6 leases is
	/// skipped.
	/// </summary>
	public const int CapacityPerProxy = 6;
	private readonly string _directory;
	private readonly string _mutexName;
	private readonly JsonSerializerOptions _options = new JsonSerializerOptions(JsonSerializerDefaults.Web);

	public ProxyPool(string? leaseDirectory = null)
	{
		_directory = leaseDirectory ?? Path.Combine(ApplicationData(), PoolDirectory());
		Directory.CreateDirectory(_directory);
		using var sha = System.Security.Cryptography.SHA256.Create();
		// Hashing the upper-cased full path gives every spelling and casing of one directory the
		// same mutex name; only the first 24 hex characters are kept.
		var hash = Convert.ToHexString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(_directory).ToUpperInvariant())));
		_mutexName = MutexPrefix() + hash[..24];
	}

	private static string ApplicationData()
	{
		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), GraftBrand(), Lane());
	}

	/// <summary>
	/// Returns null when every proxy is at capacity or the list is empty; proxies are tried in list
	/// order.
	/// </summary>
	public ProxyAllocation? Reserve(Guid accountId, IReadOnlyList<SocksProxy> proxies)
	{
		foreach (var proxy in proxies) proxy.Validate();
		using var mutex = Lock();
		try
		{
			Cleanup();
			var active = ReadUsages().GroupBy(u => u.ProxyIdentity).ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
			foreach (var proxy in proxies.Where(p => p != null))
			{
				if (active.GetValueOrDefault(proxy.Identity) >= CapacityPerProxy) continue;
				var allocationId = Guid.NewGuid();
				var path = Path.Combine(_directory, allocationId.ToString(GuidFormat()) + LeaseSuffix());
				using var process = Process.GetCurrentProcess();
				// The lease names the current process and stays pending for 150 seconds, so
				// Cleanup keeps it until Adopt rebinds it or the window lapses.
				var usage = new ProxyUsage(allocationId, accountId, proxy.Identity, process.Id, process.StartTime.ToUniversalTime().Ticks, DateTime.UtcNow.AddSeconds(150).Ticks);
				Write(path, usage);
				return new ProxyAllocation(this, path, proxy, accountId);
			}
			return null;
		}
		finally { mutex.ReleaseMutex(); }
	}

	public IReadOnlyDictionary<string,int> Counts()
	{
		using var mutex = Lock();
		try { Cleanup(); return ReadUsages().GroupBy(u => u.ProxyIdentity).ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase); }
		finally { mutex.ReleaseMutex(); }
	}

	public IReadOnlyList<ProxyUsage> Usages()
	{
		using var mutex = Lock();
		try { Cleanup(); return ReadUsages(); }
		finally { mutex.ReleaseMutex(); }
	}

	/// <summary>
	/// Only adopted leases (pending ticks zero) match, and the start time may be given either as
	/// UTC ticks or as Unix milliseconds.
	/// </summary>
	public ProxyUsage? AssignmentForProcess(int processId, long processStartTime)
	{
		return Usages().FirstOrDefault(usage => (usage.PendingUntilUtcTicks == 0 &&
			usage.ProcessId == processId &&
			(usage.ProcessStartTime == processStartTime ||
				new DateTimeOffset(new DateTime(usage.ProcessStartTime, DateTimeKind.Utc)).ToUnixTimeMilliseconds() == processStartTime)));
	}

	private Mutex Lock()
	{
		var mutex = new Mutex(false, _mutexName);
		// An abandoned mutex is still acquired by this wait, so the exception is ignored and the
		// caller proceeds as owner.
		try { mutex.WaitOne(); } catch (AbandonedMutexException) { }
		return mutex;
	}

	internal void Adopt(ProxyAllocation allocation, Process process, bool pending = false)
	{
		using var mutex = Lock();
		try
		{
			if (!File.Exists(allocation.Path)) throw new InvalidOperationException(PendingLeaseMissing());
			// The allocation id is recovered from the lease file name; pending true restarts the
			// 150-second window, while false sets zero so the lease lives as long as the process
			// does.
			Write(allocation.Path, new ProxyUsage(Guid.Parse(Path.GetFileNameWithoutExtension(allocation.Path)), allocation.AccountId, allocation.Proxy.Identity, process.Id, process.StartTime.ToUniversalTime().Ticks, pending ? DateTime.UtcNow.AddSeconds(150).Ticks : 0));
		}
		finally { mutex.ReleaseMutex(); }
	}

	internal void Release(ProxyAllocation allocation)
	{
		using var mutex = Lock();
		try { if (File.Exists(allocation.Path)) File.Delete(allocation.Path); }
		finally { mutex.ReleaseMutex(); }
	}

	internal void DeleteAllLeases()
	{
		using var mutex = Lock();
		try { Cleanup(); }
		finally { mutex.ReleaseMutex(); }
	}

	private List<ProxyUsage> ReadUsages()
	{
		var result = new List<ProxyUsage>();
		// Any file that fails to parse or validate is deleted rather than counted.
		foreach (var path in Directory.EnumerateFiles(_directory, AllLeases()))
		{
			try
			{
				var usage = JsonSerializer.Deserialize<ProxyUsage>(File.ReadAllText(path), _options);
				if (!Valid(usage)) throw new InvalidDataException();
				result.Add(usage!);
			}
			catch { File.Delete(path); }
		}
		return result;
	}

	private static bool Valid(ProxyUsage? usage) =>
		usage != null && usage.AllocationId != Guid.Empty && usage.AccountId != Guid.Empty &&
		!string.IsNullOrWhiteSpace(usage.ProxyIdentity) && usage.ProcessId > 0 && usage.ProcessStartTime > 0;

	/// <summary>
	/// Deletes leases that are invalid, past their pending deadline, or whose process has exited or
	/// has a different start time because its id was reused; a failure to inspect a process is
	/// rethrown as IOException.
	/// </summary>
	private void Cleanup()
	{
		foreach (var path in Directory.EnumerateFiles(_directory, AllLeases()))
		{
			ProxyUsage? usage = null;
			try
			{
				usage = JsonSerializer.Deserialize<ProxyUsage>(File.ReadAllText(path), _options);
				if (!Valid(usage)) throw new InvalidDataException();
				if (usage!.PendingUntilUtcTicks > 0 && usage.PendingUntilUtcTicks < DateTime.UtcNow.Ticks) throw new InvalidDataException();
				using var process = Process.GetProcessById(usage.ProcessId);
				if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != usage.ProcessStartTime) throw new InvalidDataException();
			}
			catch (Win32Exception ex) { throw new IOException(ProcessInspectionFailed(), ex); }
			catch
			{
				// A lease still inside its pending window survives even when its process cannot be
				// found.
				if (usage?.PendingUntilUtcTicks > DateTime.UtcNow.Ticks && Valid(usage)) continue;
				File.Delete(path);
			}
		}
	}

	private void Write(string path, ProxyUsage usage)
	{
		// Writing to a uniquely named temporary file and then moving it over the target means
		// readers never see a half-written lease.
		var temporary = path + TemporaryMarker() + Guid.NewGuid().ToString(GuidFormat()) + TemporarySuffix();
		File.WriteAllText(temporary, JsonSerializer.Serialize(usage, _options));
		File.Move(temporary, path, true);
	}
}
