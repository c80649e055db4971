/*
 * Keeps one JSON descriptor file per process id in a per-user directory, so several live mod
 * processes can each advertise a loopback control port. Write validates and size-checks a record,
 * writes it to a uniquely named temporary file, flushes it and moves it over the final name, so
 * readers see a whole old or new file. ReadLive enumerates the descriptor files, rejects
 * oversized, unparsable, stale or caller-rejected ones, and deletes each file it rejects.
 * IsProcessCurrent ties a descriptor to one process instance by matching the pid together with its
 * start time.
 */
namespace Ixsatia.Core;

using System.Diagnostics;

/// <summary>Multi-instance registry for mod process descriptors.</summary>
public sealed class ModDiscoveryRegistry
{
    /// <summary>Maximum permitted descriptor size before JSON parsing.</summary>
    public const int MaxRecordBytes = 16_384;
    readonly string directory;

    /// <summary>Resolved per-user discovery directory.</summary>
    public string DirectoryPath => directory;

    /// <summary>Creates a registry, optionally using an explicit private directory.</summary>
    public ModDiscoveryRegistry(string? directoryPath = null)
        => directory = directoryPath ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
            EnvironmentDiagnostics.DataRootFolder,
            EnvironmentDiagnostics.ProductFolder,
            EnvironmentDiagnostics.Discovery);

    /// <summary>Returns the immutable path for one process id.</summary>
    public string PathFor(int pid) => Path.Combine(
        DirectoryPath,
        $"{EnvironmentDiagnostics.DescriptorFilePrefix}{pid}{EnvironmentDiagnostics.DescriptorFileSuffix}");

    /// <summary>Atomically writes or replaces one process descriptor.</summary>
    public void Write(ModDiscoveryRecord record)
    {
        if (!record.IsSane)
        {
            throw new InvalidDataException(
                EnvironmentDiagnostics.DiscoveryDescriptorFailedValidation);
        }

        // The size limit applies to UTF-8 bytes, not characters, so multi-byte names count for
        // more.
        var bytes = System.Text.Encoding.UTF8.GetBytes(record.ToJson());
        if (bytes.Length > MaxRecordBytes)
        {
            throw new InvalidDataException(
                EnvironmentDiagnostics.DiscoveryDescriptorIsTooLarge);
        }

        Directory.CreateDirectory(DirectoryPath);
        var destination = PathFor(record.Pid);
        // The random suffix keeps concurrent writers for the same pid from sharing a temp file,
        // and CreateNew fails rather than reuse an existing one.
        var temporary = $"{destination}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var output = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                output.Write(bytes);
                // Flushing to disk before the move keeps the renamed file from appearing with
                // unwritten content.
                output.Flush(flushToDisk: true);
            }

            // Overwrite lets a restarted process with a reused pid replace the older descriptor.
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file no longer exists, so this only removes a
            // leftover from a failed write.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>Removes one process descriptor.</summary>
    public void Remove(int pid)
    {
        var path = PathFor(pid);
        try
        {
            // A missing file is not an error; an IOException is swallowed, but
            // UnauthorizedAccessException still propagates.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
            // A new owner or filesystem scanner may briefly hold the file.
        }
    }

    /// <summary>Reads live descriptors and removes stale or malformed files.</summary>
    public IReadOnlyList<ModDiscoveryRecord> ReadLive(
        Func<ModDiscoveryRecord, bool>? validator = null)
    {
        // A missing directory yields an empty list without creating it.
        if (!Directory.Exists(DirectoryPath))
        {
            return [];
        }

        var live = new List<ModDiscoveryRecord>();
        foreach (var path in Directory.EnumerateFiles(
            DirectoryPath, EnvironmentDiagnostics.ErsModProcessJson))
        {
            ModDiscoveryRecord? record = null;
            try
            {
                // The size comes from file metadata, so an oversized file is never read; the throw
                // routes it into the same delete path as a malformed one.
                if (new FileInfo(path).Length > MaxRecordBytes)
                {
                    throw new InvalidDataException();
                }

                record = ModDiscoveryRecord.FromJson(File.ReadAllText(path));
                // A null validator accepts every record, and only an explicit false rejects one.
                if (!IsProcessCurrent(record) || validator?.Invoke(record) == false)
                {
                    throw new InvalidDataException();
                }

                live.Add(record);
            }
            catch (Exception exception) when (
                exception is IOException
                    or UnauthorizedAccessException
                    or System.Text.Json.JsonException
                    or InvalidDataException
                    or ArgumentException)
            {
                // Deletion is best effort, so a locked or protected file is skipped and
                // enumeration continues; exception types outside the filter still propagate.
                try
                {
                    File.Delete(path);
                }
                catch (Exception deleteFailure) when (
                    deleteFailure is IOException or UnauthorizedAccessException)
                {
                }
            }
        }

        return live;
    }

    /// <summary>True when the descriptor belongs to the exact same running process.</summary>
    public static bool IsProcessCurrent(ModDiscoveryRecord record)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has this pid, which the
            // catch below turns into false.
            using var process = Process.GetProcessById(record.Pid);
            if (process.HasExited)
            {
                return false;
            }

            // Accept descriptors that store either UTC ticks or Unix milliseconds.
            var startedUtc = process.StartTime.ToUniversalTime();
            // The tick comparison must match exactly, while the Unix comparison drops the
            // sub-millisecond part of the start time.
            return startedUtc.Ticks == record.ProcessStartTime
                || new DateTimeOffset(startedUtc).ToUnixTimeMilliseconds()
                    == record.ProcessStartTime;
        }
        catch
        {
            // Any failure, including being denied access to StartTime, counts as not current,
            // which makes ReadLive delete the descriptor.
            return false;
        }
    }
}
