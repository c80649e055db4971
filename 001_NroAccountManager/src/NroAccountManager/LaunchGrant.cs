/*
 * Hands one launch profile to one specific child process over a private named pipe. The
 * constructor validates the profile, names the pipe and starts the `Listen` loop at once. `Bind`
 * must then record the child. Until it does, `childPid` stays 0, so every client is refused. A
 * client is served only if the OS-reported pid, start time and executable path all match the bound
 * child, and it must also send the expected hello line within 2 s. A successful reply completes
 * `Consumed`. `Dispose` stops the loop by setting `stopped` and closing the pipe that is currently
 * waiting, which `sync` guards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using NroProtocol;

namespace NroAccountManager
{
    internal sealed class LaunchGrant : IDisposable
    {
        /// <summary>
        /// The same value becomes `profile.Id`, so the pipe the child connects to and the profile
        /// it receives carry one identifier.
        /// </summary>
        internal readonly string PipeName;
        private readonly IxsatiaLaunchProfile profile;
        private readonly string game;
        /// <summary>
        /// Completed with true after a profile is sent, or faulted if the child goes away or an
        /// unexpected error ends listening. `TrySet*` makes any later attempt a no-op.
        /// </summary>
        private readonly TaskCompletionSource<bool> consumed = new TaskCompletionSource<bool>();
        private readonly object sync = new object();
        /// <summary>
        /// Kept so `Dispose` can close the pipe that is blocked in `WaitForConnectionAsync`, which
        /// ends that wait.
        /// </summary>
        private NamedPipeServerStream waiting;
        private int childPid;
        /// <summary>
        /// Start time in UTC ticks. Together with the pid, it stops a later process that reuses the
        /// same pid from passing `IsChild`.
        /// </summary>
        private long childStarted;
        private volatile bool stopped;

        [DllImport("kernel32.dll", EntryPoint = "GetNamedPipeClientProcessId", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint pid);

        internal LaunchGrant(string game, IxsatiaLaunchProfile profile)
        {
            // Normalised to a full path because `IsChild` compares it, case-insensitively, with
            // the running child's path.
            this.game = Path.GetFullPath(game);
            this.profile = profile;
            var secret = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(secret);
            int manager;
            using (Process me = Process.GetCurrentProcess()) manager = me.Id;
            // The name is the manager's process id plus 32 random bytes as 64 hex digits, for
            // example "VDONH.IXSATIA.1234.9F…". That is at most about 89 characters, within the
            // 128-character Id limit.
            PipeName = "VDONH.IXSATIA." + manager + "." + BitConverter.ToString(secret).Replace("-", "");
            profile.Id = PipeName;
            // An invalid profile throws here, before any listener task is started.
            profile.Validate();
            Task.Run(Listen);
        }

        internal Task Consumed { get { return consumed.Task; } }

        internal void Bind(Process child)
        {
            // Pid and start time are written together under the lock, so `IsChild` never sees one
            // without the other.
            lock (sync) { childPid = child.Id; childStarted = child.StartTime.ToUniversalTime().Ticks; }
        }

        /// <summary>
        /// The pid must equal the bound one, and the process must still be running, have the
        /// recorded start time and run the `game` executable.
        /// </summary>
        private bool IsChild(uint pid)
        {
            int expected; long started;
            lock (sync) { expected = childPid; started = childStarted; }
            // `expected < 1` rejects every client while nothing has been bound yet.
            if (pid != (uint)expected || expected < 1) return false;
            try
            {
                using (Process candidate = Process.GetProcessById(expected))
                    return !candidate.HasExited && candidate.StartTime.ToUniversalTime().Ticks == started &&
                        string.Equals(IxsatiaLaunchPipe.ProcessPath(expected), game, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        private NamedPipeServerStream CreatePipe()
        {
            // The ACL grants access only to the current Windows user.
            PipeSecurity security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,
                PipeAccessRights.FullControl, AccessControlType.Allow));
            // At most two server instances of this name may exist at once. Buffers are 4 KB each
            // way and I/O is asynchronous.
            return new NamedPipeServerStream(PipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 4096, 4096, security);
        }

        private async Task Listen()
        {
            while (!stopped)
            {
                try
                {
                    using (NamedPipeServerStream candidate = CreatePipe())
                    {
                        lock (sync)
                        {
                            // Checked under the lock so that `Dispose` either sees this pipe in
                            // `waiting` or this loop sees `stopped` and exits.
                            if (stopped) return;
                            waiting = candidate;
                        }
                        Task connect = candidate.WaitForConnectionAsync();
                        // The connection wait is polled every 2 s. Listening ends once disposed, or
                        // faults Consumed once the bound child has exited or no longer matches.
                        while ((await Task.WhenAny(connect, Task.Delay(2000)).ConfigureAwait(false)) != connect)
                            if (stopped || (childPid > 0 && !IsChild((uint)childPid)))
                            {
                                if (!stopped) consumed.TrySetException(new IOException("Kênh khởi chạy IXSATIA đã đóng."));
                                return;
                            }
                        await connect.ConfigureAwait(false);

                        uint pid;
                        // The pid comes from the OS, not from the client. The hello line must then
                        // repeat that same pid.
                        if (!GetNamedPipeClientProcessId(candidate.SafePipeHandle.DangerousGetHandle(), out pid) || !IsChild(pid))
                        {
                            byte[] deny = Encoding.ASCII.GetBytes("DENY\n");
                            await candidate.WriteAsync(deny, 0, deny.Length).ConfigureAwait(false);
                            // `continue` disposes this pipe and skips the 50 ms pause, so a fresh
                            // pipe is created immediately.
                            continue;
                        }

                        // `leaveOpen` is true, so disposing the reader doesn't close the pipe
                        // before the response is written.
                        using (StreamReader reader = new StreamReader(candidate, Encoding.ASCII, false, 1024, true))
                        {
                            Task<string> read = reader.ReadLineAsync();
                            // A client that sends no line within 2 s is dropped without a reply.
                            if ((await Task.WhenAny(read, Task.Delay(2000)).ConfigureAwait(false)) != read)
                                continue;
                            string hello = await read.ConfigureAwait(false);
                            // For example, child pid 4321 must send exactly "LOGIN1|4321".
                            if (hello != "LOGIN1|" + pid) continue;
                            // Reply line: "OK|" followed by the Base64 of `Encode()` and a
                            // newline, written in ASCII.
                            byte[] response = Encoding.ASCII.GetBytes("OK|" + Convert.ToBase64String(profile.Encode()) + "\n");
                            await candidate.WriteAsync(response, 0, response.Length).ConfigureAwait(false);
                            await candidate.FlushAsync().ConfigureAwait(false);
                            // The loop keeps listening after this until disposed.
                            consumed.TrySetResult(true);
                        }
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
                catch (Exception)
                {
                    // Any other error faults `Consumed` and ends listening for good.
                    consumed.TrySetException(new IOException("Kênh khởi chạy IXSATIA đã đóng."));
                    return;
                }
                finally { lock (sync) waiting = null; }
                if (stopped) break;
                await Task.Delay(50).ConfigureAwait(false);
            }
        }

        public void Dispose()
        {
            stopped = true;
            // Setting `stopped` first ensures the loop can't register a new pipe after this one is
            // closed. `Consumed` is left as it is.
            lock (sync) { if (waiting != null) waiting.Dispose(); waiting = null; }
        }
    }
}
