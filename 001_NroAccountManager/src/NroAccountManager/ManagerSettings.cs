/*
 * Stores the manager's automation options in a JSON file: 29 flags, target map, zone and
 * coordinates, window size and text fields. It also flattens the flags and position into a
 * pipe-separated string. Load falls back to defaults when the file is missing, and Save replaces
 * the file through a temporary copy and keeps a .bak backup, as the account store does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace NroAccountManager
{
    public sealed class ManagerSettings
    {
        public bool[] Flags { get; set; }
        public int Map { get; set; }
        public int Zone { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string Chat { get; set; }
        public string WorldChat { get; set; }
        public string DiscardItems { get; set; }
        public string BossFilter { get; set; }
        public string Endpoint { get; set; }
        public int Version { get; set; }

        public ManagerSettings()
        {
            // Exactly 29 flags: Load rejects any file with another count, and AutoPayload writes
            // one field per flag.
            Flags = new bool[29];
            Flags[0] = true;
            // -1 marks map, zone and coordinates as unset.
            Map = Zone = X = Y = -1;
            Width = 1024;
            Height = 600;
            Chat = "V.Norritec";
            WorldChat = "";
            DiscardItems = "";
            BossFilter = "broly";
            Endpoint = "";
            Version = 237;
        }

        public static ManagerSettings Load(string path)
        {
            ManagerSettings settings = File.Exists(path)
                ? new JavaScriptSerializer().Deserialize<ManagerSettings>(File.ReadAllText(path))
                : new ManagerSettings();
            if (settings == null || settings.Flags == null || settings.Flags.Length != 29)
            {
                throw new InvalidDataException("Cấu hình IXSATIA không hợp lệ. Giữ file .bak trước khi sửa.");
            }
            return settings;
        }

        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path + ".tmp", new JavaScriptSerializer().Serialize(this));
            if (File.Exists(path))
            {
                File.Replace(path + ".tmp", path, path + ".bak");
            }
            else
            {
                File.Move(path + ".tmp", path);
            }
        }

        /// <summary>
        /// Writes 29 "0"/"1" fields, then Map, Zone, X and Y, all joined by '|'. Flag 1 is written
        /// inverted, so the defaults (only flag 0 true) give 1|1|0|…|0|-1|-1|-1|-1.
        /// </summary>
        public string AutoPayload()
        {
            var fields = Flags.Select((bool flag, int index) => {
                if ((index == 1) ? !flag : flag) { return "1"; }
                return "0";
            }).ToList();
            fields.AddRange(new[] { Map, Zone, X, Y }.Select(number =>
                number.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            return string.Join("|", fields);
        }
    }
}
