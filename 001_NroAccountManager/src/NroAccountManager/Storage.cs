using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace NroStorage
{
    /// <summary>
    /// The game's cache folder "Data Game" under the manager root. Clear empties it and keeps the
    /// folder; a missing folder is left alone.
    /// </summary>
    public static class GameCache
    {
        public static string GetDirectory(string root)
        {
            return Path.Combine(root, "Data Game");
        }

        public static void Clear(string root)
        {
            DirectoryInfo cache = new DirectoryInfo(GetDirectory(root));
            if (!cache.Exists) return;
            foreach (FileInfo file in cache.GetFiles()) file.Delete();
            foreach (DirectoryInfo folder in cache.GetDirectories()) folder.Delete(true);
        }
    }

    /// <summary>
    /// One item the game uses by itself while Enabled.
    /// </summary>
    public sealed class CustomAutoItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
    }

    /// <summary>
    /// Format, like the launch-tab map: base64 of int32 version (1), int32 count (0–10000), then
    /// count entries of int32 id, length-prefixed name and bool enabled. A missing value, a wrong
    /// version or count, or any read error gives an empty list.
    /// </summary>
    public static class CustomAutoItems
    {
        public static string Encode(IList<CustomAutoItem> items)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(1);
                writer.Write(items.Count);
                foreach (CustomAutoItem item in items)
                {
                    writer.Write(item.Id);
                    writer.Write(item.Name ?? "");
                    writer.Write(item.Enabled);
                }
                writer.Flush();
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        public static List<CustomAutoItem> Decode(string encoded)
        {
            List<CustomAutoItem> items = new List<CustomAutoItem>();
            if (string.IsNullOrEmpty(encoded)) return items;
            try
            {
                using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(encoded), false))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    if (reader.ReadInt32() != 1) return items;
                    int count = reader.ReadInt32();
                    if (count < 0 || count > 10000) return items;
                    for (int i = 0; i < count; i++)
                        items.Add(new CustomAutoItem { Id = reader.ReadInt32(), Name = reader.ReadString(), Enabled = reader.ReadBoolean() });
                }
            }
            catch (Exception)
            {
                items.Clear();
            }
            return items;
        }
    }

    /// <summary>
    /// String values in the current user's registry under one subkey.
    /// </summary>
    public sealed class IxsatiaWindowsPreferences
    {
        private readonly string subKey;

        public IxsatiaWindowsPreferences(string subKey)
        {
            this.subKey = subKey;
        }

        /// <summary>
        /// Null when the subkey or the value is absent.
        /// </summary>
        public string Read(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey))
                return key == null ? null : key.GetValue(name) as string;
        }

        public void Write(string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subKey))
                key.SetValue(name, value);
        }
    }
}
