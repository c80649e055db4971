/*
 * Runs the manager's self-test in a fresh temporary folder. It round-trips accounts, settings,
 * custom items and a launch profile through their encoders, checks account validation, framing of
 * link messages and clearing of the game cache. Each check either adds an "OK" line to a report or
 * throws at once, so the first failure ends the run. The temporary folder is removed on every
 * path. The report file at path is written only when every check has passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NroProtocol;
using NroStorage;

namespace NroAccountManager
{
    /// <summary>
    /// "--self-test": checks the program's own rules on a temporary folder, never the user's Data
    /// folder. Each passed check adds a line to the report; the first failure throws.
    /// </summary>
    internal static class SelfTests
    {
        public static void Run(string path)
        {
            StringBuilder report = new StringBuilder();
            // The "N" Guid adds 32 hex digits, so two runs never share or delete each other's
            // folder.
            string temp = Path.Combine(Path.GetTempPath(), "ixsatia-self-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                string store = Path.Combine(temp, "Data", "IXSATIA.accounts.json");
                Account account = new Account { Username = "selftest", Server = 2, Mode = 2 };
                account.SetPassword("self-test-secret");
                AccountStore.Save(store, new[] { account });
                Account loaded = AccountStore.Load(store).Single();
                // Reading the raw file as well proves that the password is stored in some form
                // other than its plain text.
                Check(report, "accounts saved with the password protected",
                    loaded.Username == "selftest" && loaded.Password() == "self-test-secret"
                    && !File.ReadAllText(store).Contains("self-test-secret"));
                // Throws only counts InvalidDataException. Any other exception type leaves Run,
                // ends the run without a report and skips the remaining checks.
                Check(report, "account checks", Throws(() => AccountStore.Validate(new Account { Username = "a|b" }))
                    && Throws(() => AccountStore.Validate(new Account { Username = "a", Server = 101 })));

                string settingsFile = Path.Combine(temp, "Data", "IXSATIA.settings.json");
                ManagerSettings settings = new ManagerSettings { Map = 5 };
                settings.Save(settingsFile);
                string payload = ManagerSettings.Load(settingsFile).AutoPayload();
                // Thirty-three parts means 32 bars. Map 5 must come fourth from the end, followed
                // by three -1 values.
                Check(report, "settings payload", payload.Split('|').Length == 33 && payload.EndsWith("|5|-1|-1|-1"));

                Check(report, "server lists", IxsatiaGameServers.ForTab(1).Length > 0 && IxsatiaGameServers.ForTab(2).Length > 0);

                List<CustomAutoItem> items = CustomAutoItems.Decode(CustomAutoItems.Encode(
                    new[] { new CustomAutoItem { Id = 381, Name = "Item", Enabled = true } }));
                Check(report, "custom items", items.Count == 1 && items[0].Id == 381 && items[0].Name == "Item" && items[0].Enabled
                    && CustomAutoItems.Decode(null).Count == 0);

                IxsatiaLaunchProfile profile = new IxsatiaLaunchProfile { Id = "self", Tab = 1, Account = "selftest",
                    PasswordCipher = LegacyLogin.Encrypt("x"), ServerIndex = 0, Mode = 1, Host = "127.0.0.1", Port = 14445,
                    ServerList = string.Join(",", IxsatiaGameServers.ForTab(1)) + ",0,0" };
                Check(report, "launch profile", IxsatiaLaunchProfile.Decode(profile.Encode()).Matches(1, "selftest", 0, "localhost", 14445));

                // One complete line followed by an unfinished frame: Feed must return exactly one
                // message and hold the partial one back.
                byte[] frame = Encoding.UTF8.GetBytes("{\"cmd\":0,\"data\":\"a\"}\n{\"cmd\":");
                Check(report, "link frames", new JsonFrames().Feed(frame, frame.Length).Count == 1);

                string cache = GameCache.GetDirectory(temp);
                Directory.CreateDirectory(Path.Combine(cache, "sub"));
                File.WriteAllText(Path.Combine(cache, "file"), "");
                // Clear must empty both the file and the subfolder while keeping the cache folder
                // itself.
                GameCache.Clear(temp);
                Check(report, "game cache cleared", Directory.Exists(cache) && !Directory.EnumerateFileSystemEntries(cache).Any());
            }
            finally
            {
                // This cleanup runs even when a check throws; the exception still propagates after
                // it.
                if (Directory.Exists(temp)) Directory.Delete(temp, true);
            }
            // This line sits outside the try, so a failed run leaves no report file.
            File.WriteAllText(path, report.ToString());
        }

        private static void Check(StringBuilder report, string name, bool passed)
        {
            if (!passed) throw new InvalidOperationException("Self-test failed: " + name);
            report.AppendLine("OK " + name);
        }

        private static bool Throws(Action action)
        {
            // An action that completes without throwing counts as not rejected.
            try { action(); return false; }
            catch (InvalidDataException) { return true; }
        }
    }
}
