/*
 * Asks a local manager process, over a named pipe, for a launch profile. Query checks the pipe
 * name, connects, and confirms through ManagerPathMatches and ProcessPath that the pipe's server
 * is the expected process running from the given root. It then sends "LOGIN1|<own pid>" and reads
 * one newline-terminated reply, decoding an "OK|" base64 payload into an IxsatiaLaunchProfile. Any
 * failed check, error or timeout gives null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace NroProtocol
{
    public static class IxsatiaLaunchPipe
    {
        public const string PipeVariable = "VDONH_IXSATIA_PIPE";
        public const string ManagerVariable = "VDONH_IXSATIA_PID";
        /// <summary>
        /// Matches INVALID_HANDLE_VALUE, the value CreateFile returns on failure.
        /// </summary>
        private static readonly IntPtr Invalid = new IntPtr(-1);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WaitNamedPipe(string name, uint timeout);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(string name, uint access, uint share,
            IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetNamedPipeHandleState(IntPtr pipe, ref uint mode, IntPtr count, IntPtr timeout);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(IntPtr handle, byte[] buffer, uint count, out uint read, IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(IntPtr handle, byte[] buffer, uint count, out uint written, IntPtr overlapped);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentProcessId();
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder path, ref uint size);

        /// <summary>
        /// Returns null unless every step succeeds. One stopwatch covers both phases: sending must
        /// finish within 1500 ms and the reply line must arrive before 1800 ms.
        /// </summary>
        public static IxsatiaLaunchProfile Query(string pipeName, int managerPid, string root)
        {
            // The name must start with the prefix, be at most 160 characters and contain only
            // letters, digits and dots, so nothing else can be put into the pipe path.
            if (string.IsNullOrEmpty(pipeName) || !pipeName.StartsWith("VDONH.IXSATIA.", StringComparison.Ordinal)
                || pipeName.Length > 160 || managerPid < 1) return null;
            foreach (char c in pipeName)
                if (!char.IsLetterOrDigit(c) && c != '.') return null;
            string path = @"\\.\pipe\" + pipeName;
            if (!WaitNamedPipe(path, 1200)) return null;
            // Opens an existing pipe (3 is OPEN_EXISTING) for read and write, with no sharing.
            IntPtr h = CreateFile(path, 0xC0000000u, 0, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (h == Invalid) return null;
            try
            {
                uint serverPid;
                // Rejects the pipe unless its server is exactly managerPid and that process's
                // executable is in root.
                if (!GetNamedPipeServerProcessId(h, out serverPid) || serverPid != (uint)managerPid ||
                    !ManagerPathMatches(managerPid, root)) return null;
                // Switches the handle to message read mode.
                uint mode = 1;
                if (!SetNamedPipeHandleState(h, ref mode, IntPtr.Zero, IntPtr.Zero)) return null;
                uint processId = GetCurrentProcessId();
                byte[] request = Encoding.ASCII.GetBytes("LOGIN1|" + processId + "\n");
                Stopwatch sw = Stopwatch.StartNew();
                int offset = 0;
                // Writes may be partial, so each pass sends only the bytes not yet written. Error
                // 232 (pipe busy or closing) is retried after a short sleep; any other error
                // aborts.
                while (offset < request.Length && sw.ElapsedMilliseconds < 1500)
                {
                    byte[] remaining = new byte[request.Length - offset];
                    Array.Copy(request, offset, remaining, 0, remaining.Length);
                    uint written;
                    if (WriteFile(h, remaining, (uint)remaining.Length, out written, IntPtr.Zero))
                        offset += (int)written;
                    else if (Marshal.GetLastWin32Error() != 232) return null;
                    if (offset < request.Length) System.Threading.Thread.Sleep(10);
                }
                if (offset != request.Length) return null;
                using (MemoryStream line = new MemoryStream())
                {
                    byte[] chunk = new byte[4096];
                    // Collects bytes until the first newline. Bytes after it in the same chunk are
                    // ignored. The 64 KiB cap is checked once per 4096-byte read, so the buffer
                    // can grow somewhat past it before the loop stops.
                    while (sw.ElapsedMilliseconds < 1800 && line.Length < 65536)
                    {
                        uint read;
                        if (ReadFile(h, chunk, (uint)chunk.Length, out read, IntPtr.Zero))
                        {
                            for (int i = 0; i < read; i++)
                            {
                                if (chunk[i] == '\n')
                                {
                                    // A reply "OK|QUJD\r" becomes "OK|QUJD", and the bytes of
                                    // "ABC" are passed to Decode. Any other prefix gives null.
                                    string text = Encoding.ASCII.GetString(line.ToArray()).TrimEnd('\r');
                                    return text.StartsWith("OK|", StringComparison.Ordinal)
                                        ? IxsatiaLaunchProfile.Decode(Convert.FromBase64String(text.Substring(3)))
                                        : null;
                                }
                                line.WriteByte(chunk[i]);
                            }
                        }
                        else if (Marshal.GetLastWin32Error() != 232) return null;
                        System.Threading.Thread.Sleep(10);
                    }
                }
                // Reached on timeout or when the size cap is hit without a newline.
                return null;
            }
            finally { CloseHandle(h); }
        }
        /// <summary>
        /// Compares full paths without regard to case. A root of C:\Game\ is trimmed to C:\Game,
        /// which matches the directory of C:\Game\IXSATIA-2.exe.
        /// </summary>
        private static bool ManagerPathMatches(int pid, string root)
        {
            string exe = ProcessPath(pid);
            if (exe == null) return false;
            string dir = Path.GetDirectoryName(Path.GetFullPath(exe));
            if (!string.Equals(dir, Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                return false;
            string name = Path.GetFileNameWithoutExtension(exe);
            // Accepts "IXSATIA" or names like "IXSATIA-2".
            return name.Equals("IXSATIA", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("IXSATIA-", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Opens the process with query-limited-information rights (0x1000) and returns its full
        /// executable path. Returns null if the process can't be opened or queried.
        /// </summary>
        public static string ProcessPath(int pid)
        {
            IntPtr h = OpenProcess(0x1000u, false, (uint)pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                // 32768 characters covers long extended-length paths. The size is passed in
                // characters and updated by the call.
                StringBuilder sb = new StringBuilder(32768);
                uint size = (uint)sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : null;
            }
            finally { CloseHandle(h); }
        }
    }
}
