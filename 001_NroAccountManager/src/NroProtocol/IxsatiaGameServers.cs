using System;
using System.IO;
using System.Text;

namespace NroProtocol
{
    /// <summary>Dynamic server tables compiled into the game.</summary>
    public static class IxsatiaGameServers
    {
        public const string ResourceName = "NroProtocol.GameServerLists";

        public static string[] Parse(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                throw new InvalidDataException("Chưa cấu hình smartPhoneVN trong game.");
            string[] fields = raw.Trim().Split(',');
            int mode, maximumWorld;
            if (fields.Length < 3 || fields.Length > 102 || !int.TryParse(fields[fields.Length - 2], out mode) ||
                mode < 0 || mode > 2 || !int.TryParse(fields[fields.Length - 1], out maximumWorld) || maximumWorld < 0 || maximumWorld > 127)
                throw new InvalidDataException("Định dạng smartPhoneVN không hợp lệ.");

            string[] servers = new string[fields.Length - 2];
            for (int i = 0; i < servers.Length; i++)
            {
                string server = fields[i].Trim();
                string[] parts = server.Split(':');
                int port, world;
                // Each entry needs exactly four colon parts, with a non-blank name and host, port
                // 1–32767 and world 0–2. Entries containing '|', CR or LF are rejected.
                if (parts.Length != 4 || string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1]) ||
                    server.IndexOfAny(new[] { '|', '\r', '\n' }) >= 0 ||
                    !int.TryParse(parts[2], out port) || port < 1 || port > 32767 || !int.TryParse(parts[3], out world) || world < 0 || world > 2)
                    throw new InvalidDataException("Máy chủ trong smartPhoneVN không hợp lệ.");
                servers[i] = server;
            }
            return servers;
        }

        public static string[] ForTab(int tab)
        {
            if (tab < 1 || tab > 2) throw new ArgumentOutOfRangeException("tab");
            using (Stream source = typeof(IxsatiaGameServers).Assembly.GetManifestResourceStream(ResourceName))
            {
                if (source == null) throw new InvalidDataException("Thiếu danh sách server của game. Build lại IXSATIA cùng project.");
                using (StreamReader reader = new StreamReader(source, Encoding.UTF8))
                {
                    string raw = null;
                    // If the resource has fewer lines than `tab`, `raw` ends up null and `Parse`
                    // throws the "not configured" error.
                    for (int i = 0; i < tab; i++) raw = reader.ReadLine();
                    return Parse(raw);
                }
            }
        }
    }
}
