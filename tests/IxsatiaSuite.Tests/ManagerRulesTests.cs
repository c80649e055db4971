/*
 * These tests check the manager's rules directly, without a form. They cover the self-test report
 * and a smoke run of the built manager in a child mono process, which must write a UI marker file
 * and one screenshot per tab. They also cover account validation, unreadable secrets, the settings
 * payload, the embedded server tables with their parser, and the custom-item codec. Each test that
 * writes files uses its own directory from Ui.TempRoot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NroAccountManager;
using NroProtocol;
using NroStorage;
using Xunit;

namespace IxsatiaSuite.Tests
{
    public sealed class ManagerRulesTests
    {
        [Fact]
        public void SelfTestWritesItsReport()
        {
            string report = Path.Combine(Ui.TempRoot(), "report.txt");
            // The self-test writes its report to the given path; only the line for the server
            // lists is checked.
            SelfTests.Run(report);
            Assert.Contains("OK server lists", File.ReadAllText(report));
        }

        [Fact]
        public void SmokeTestCapturesEveryTabAndCloses()
        {
            string report = Path.Combine(Ui.TempRoot(), "smoke.txt");
            // Runs the manager's own assembly under mono with --smoke-test and the report path;
            // UseShellExecute is false, so mono is started directly.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\" --smoke-test \"" + report + "\"") { UseShellExecute = false };
            using (Process process = Process.Start(info))
            {
                // The run must finish within 60 s and exit with code 0.
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
            }
            Assert.StartsWith("IXSATIA_UI_OK", File.ReadAllText(report + ".ui.txt"));
            // The empty name stands for the main capture, report.png; each other name is one tab's
            // screenshot.
            foreach (string tab in new[] { "", ".Dashboard", ".ControlGame", ".ControlAccountUp", ".Tutorial", ".Infomation" })
                Assert.True(File.Exists(report + tab + ".png"), tab);
        }

        /// <summary>
        /// Each row breaks one rule: an empty name, a '|' or a newline in the name, server 0 or 101
        /// at either side of the range, or mode 4.
        /// </summary>
        [Theory]
        [InlineData("", 1, 1)]
        [InlineData("a|b", 1, 1)]
        [InlineData("a\nb", 1, 1)]
        [InlineData("a", 0, 1)]
        [InlineData("a", 101, 1)]
        [InlineData("a", 1, 4)]
        public void AccountChecksRefuse(string username, int server, int mode)
        {
            Assert.Throws<InvalidDataException>(() => AccountStore.Validate(new Account { Username = username, Server = server, Mode = mode }));
        }

        /// <summary>
        /// The stored Secret cannot be read back as a password. Load still returns the account but
        /// sets NeedsPassword, and building the login payload then throws.
        /// </summary>
        [Fact]
        public void UnreadableSecretMarksTheAccount()
        {
            string store = Path.Combine(Ui.TempRoot(), "accounts.json");
            File.WriteAllText(store, "[{\"Id\":\"1\",\"Username\":\"a\",\"Secret\":\"bm61HXVoBMeeNU==\",\"Server\":1,\"Mode\":1}]");
            Account account = AccountStore.Load(store).Single();
            Assert.True(account.NeedsPassword);
            Assert.Throws<InvalidOperationException>(() => LegacyLogin.Payload(account, 0));
        }

        [Fact]
        public void SettingsPayloadInvertsFlagOneAndEndsWithTheLocation()
        {
            ManagerSettings settings = new ManagerSettings();
            // The default payload has a leading field of 1, a flag-one field of 1, 27 zeros and
            // four location fields of -1.
            Assert.Equal("1|1|" + string.Join("|", Enumerable.Repeat("0", 27)) + "|-1|-1|-1|-1", settings.AutoPayload());
            // Setting Flags[1] turns the second field from 1 to 0, and X = 12 shows up as the
            // third of the last four fields.
            settings.Flags[1] = true; settings.X = 12;
            Assert.StartsWith("1|0|", settings.AutoPayload());
            Assert.EndsWith("|-1|-1|12|-1", settings.AutoPayload());
            string file = Path.Combine(Ui.TempRoot(), "settings.json");
            // A settings file with only two flags is refused on Load.
            File.WriteAllText(file, "{\"Flags\":[true,false]}");
            Assert.Throws<InvalidDataException>(() => ManagerSettings.Load(file));
        }

        [Fact]
        public void ServerListsComeFromTheEmbeddedTable()
        {
            // Tab 1 is exactly the official list, tab 2 is the rest of the full catalog after the
            // official entries, and tab 3 is out of range.
            string[] game1 = IxsatiaGameServers.ForTab(1);
            Assert.Equal("Vũ trụ 1", ServerCatalog.Name(game1[0]));
            Assert.Equal(ServerCatalog.Official(), game1);
            Assert.Equal(ServerCatalog.All().Skip(game1.Length), IxsatiaGameServers.ForTab(2));
            Assert.Throws<ArgumentOutOfRangeException>(() => IxsatiaGameServers.ForTab(3));
        }

        /// <summary>
        /// Each case breaks the list's shape. There is null input, a single trailing field instead
        /// of two, a trailing field of 3 or 128, port 32768, an entry field of 3, a missing ':'
        /// before the port, and a blank name.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("a:h:1:0,0")]
        [InlineData("a:h:1:0,3,0")]
        [InlineData("a:h:1:0,0,128")]
        [InlineData("a:h:32768:0,0,0")]
        [InlineData("a:h:1:3,0,0")]
        [InlineData("a:h:1,0,0")]
        [InlineData(" :h:1:0,0,0")]
        public void ServerListParseRefuses(string raw)
        {
            Assert.Throws<InvalidDataException>(() => IxsatiaGameServers.Parse(raw));
        }

        [Fact]
        public void CustomItemsRoundTripAndBadDataIsEmpty()
        {
            // The round trip keeps id 32767, an empty name and both Enabled values.
            List<CustomAutoItem> items = CustomAutoItems.Decode(CustomAutoItems.Encode(new[]
            {
                new CustomAutoItem { Id = 1, Name = "Một", Enabled = true },
                new CustomAutoItem { Id = 32767, Name = "", Enabled = false }
            }));
            Assert.Equal(new[] { "1 Một True", "32767  False" }, items.Select(i => i.Id + " " + i.Name + " " + i.Enabled));
            // Decode gives an empty list rather than throwing for null, for text that is not
            // base64, and for eight bytes starting with 2.
            Assert.Empty(CustomAutoItems.Decode(null));
            Assert.Empty(CustomAutoItems.Decode("not base64!"));
            Assert.Empty(CustomAutoItems.Decode(Convert.ToBase64String(new byte[] { 2, 0, 0, 0, 0, 0, 0, 0 })));
        }
    }
}
