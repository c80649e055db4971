/*
 * These tests exercise the manager's link to its games and its launch path. TestGame opens a TCP
 * connection to a LinkServer and writes raw JSON frames, sometimes split in the middle of a token
 * or run together with no separator. It then reads back the newline-ended command lines the server
 * sends, pumping the window's message loop while it waits. The form test runs inside Ui.Run on the
 * shared window thread and polls with DoEvents until a field appears or a status text changes. The
 * other tests cover the frame splitter, the launch broker and profile codec, game discovery, the
 * login launch and window tiling.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NroAccountManager;
using NroProtocol;
using Xunit;

namespace IxsatiaSuite.Tests
{
    /// <summary>A game linked to the manager the way LinkServer.Read expects.</summary>
    internal sealed class TestGame : IDisposable
    {
        /// <summary>
        /// The same connection carries both directions: writes go to its stream, and reader wraps
        /// that stream for the replies.
        /// </summary>
        readonly TcpClient client;
        readonly StreamReader reader;

        /// <summary>
        /// Frames are written in order right after connecting, each as its own stream write. This
        /// lets a test split one JSON object across writes or join two objects in one write.
        /// </summary>
        public TestGame(int port, params string[] frames)
        {
            client = new TcpClient("127.0.0.1", port);
            reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            foreach (string frame in frames) Write(frame);
        }

        public void Write(string text)
        {
            // No newline or separator is added, so the framing the server sees is exactly what the
            // caller put in the text.
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            client.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>The next command line, while the window's events run; null when the link ends or none comes.</summary>
        public string Next(int milliseconds = 3000)
        {
            // A single read is started, then polled every 10 ms; with the default of 3000 that is
            // at most 300 rounds. DoEvents lets the form under test, which lives on this same
            // thread, handle the incoming frames and send its replies. If the wait runs out, null
            // is returned; ReadLineAsync also gives null at end of stream, so a link closed by the
            // server reads as null too.
            Task<string> line = reader.ReadLineAsync();
            for (int waited = 0; !line.IsCompleted && waited < milliseconds; waited += 10) { Application.DoEvents(); Thread.Sleep(10); }
            return line.IsCompleted ? line.Result : null;
        }

        /// <summary>
        /// Closing the client ends the link from the game's side; the first test checks that the
        /// form reports this once all three games close.
        /// </summary>
        public void Dispose() { client.Close(); }
    }

    public sealed class LinkTests : IDisposable
    {
        /// <summary>
        /// Each test gets a fresh temp directory, because xUnit builds a new instance of this class
        /// for every test.
        /// </summary>
        readonly string root = Ui.TempRoot();

        /// <summary>
        /// Runs after each test: it stops the launch broker and then removes the temp root with
        /// everything in it.
        /// </summary>
        public void Dispose() { ManagerLaunchBroker.Stop(); Directory.Delete(root, true); }

        /// <summary>
        /// Builds an account whose password is set to "pw", so the tests have a stored secret to
        /// log in or launch with.
        /// </summary>
        static Account NewAccount(string user, int server, int mode)
        {
            Account account = new Account { Username = user, Server = server, Mode = mode };
            account.SetPassword("pw");
            return account;
        }

        /// <summary>
        /// Three games link to the manager's port. alice has its first frame split after "da" and
        /// sends "Alice" in another case, yet still matches the stored mode-2 account on server 1.
        /// bob's two frames arrive in one write with nothing between them. elsewhere names alice on
        /// server 2, where no account exists, so it must get nothing.
        /// </summary>
        [Fact]
        public void LinkedGamesGetTheirTextsAndCommandsByUserServerAndMode() => Ui.Run(() =>
        {
            Directory.CreateDirectory(Path.Combine(root, "Game_Data"));
            // A unique first line in app.info keeps this test's per-account preferences apart from
            // other tests and runs.
            File.WriteAllLines(Path.Combine(root, "Game_Data", "app.info"), new[] { "IxsatiaTests" + Guid.NewGuid().ToString("N"), "Game" });
            // The store holds alice on server 1 in mode 2 and bob on server 1 in mode 1; the mode
            // decides which broadcasts each game gets below.
            AccountStore.Save(Path.Combine(root, "Data", "IXSATIA.accounts.json"), new[] { NewAccount("alice", 1, 2), NewAccount("bob", 1, 1) });
            using (MainForm form = new MainForm(root, null))
            {
                form.Show();
                // Waits up to 50 × 20 ms = 1 s for the shown form to create its LinkServer;
                // connecting before that would find no listener.
                for (int i = 0; i < 50 && Ui.Field<LinkServer>(form, "server") == null; i++) { Application.DoEvents(); Thread.Sleep(20); }
                using (TestGame alice = new TestGame(772, "{\"cmd\":0,\"da", "ta\":\"Alice\"}\n{\"cmd\":2020,\"data\":{\"server\":1}}"))
                using (TestGame bob = new TestGame(772, "{\"cmd\":0,\"data\":\"bob\"}{\"cmd\":2020,\"data\":{\"server\":1}}"))
                using (TestGame elsewhere = new TestGame(772, "{\"cmd\":0,\"data\":\"alice\"}{\"cmd\":2020,\"data\":{\"server\":2}}"))
                {
                    // alice must receive exactly commands 11, 12, 13, 14, 15 and 18 in this order,
                    // each read through Command.
                    Assert.Equal(new[] { 11, 12, 13, 14, 15, 18 }, Enumerable.Range(0, 6).Select(_ => Command(alice.Next())));
                    // bob reads four lines, and only the fourth is checked: command 14 with the
                    // text "broly".
                    Assert.Equal("{\"cmd\":14,\"data\":\"broly\"}", Enumerable.Range(0, 4).Select(_ => bob.Next()).ToList().Last());
                    DataGridView grid = Ui.Field<DataGridView>(form, "grid");
                    // The first grid row turns dark green once its game has linked.
                    Assert.Equal(Color.DarkGreen, grid.Rows[0].DefaultCellStyle.ForeColor);
                    // Command 2007 carries a text under key "1", and the form shows it as its
                    // status; the loop below polls for up to 1 s.
                    alice.Write("{\"cmd\":2007,\"data\":{\"1\":\"vào game\"}}");
                    for (int i = 0; i < 50 && Ui.Field<ToolStripStatusLabel>(form, "status").Text != "vào game"; i++) { Application.DoEvents(); Thread.Sleep(20); }
                    Assert.Equal("vào game", Ui.Field<ToolStripStatusLabel>(form, "status").Text);

                    // With no row selected a ControlGame button goes to every linked mode-1 game.
                    grid.ClearSelection();
                    // Clicking the tab-1 button captioned "3" with no selection sends command 1
                    // with data 2 to bob, the mode-1 game. The null reads at the end show that
                    // alice, in mode 2, got no such line.
                    Ui.Click(Ui.Find<Button>(Ui.Field<TabControl>(form, "tabs").TabPages[1], "3"));
                    Assert.Equal("{\"cmd\":1,\"data\":2}", bob.Next());
                    // Ticking these two tab-2 boxes reaches alice as a single command-15 settings
                    // line, since nothing more arrives within 600 ms. Only its leading fields are
                    // checked.
                    Ui.Find<CheckBox>(Ui.Field<TabControl>(form, "tabs").TabPages[2], "Check Lag").Checked = true;
                    Ui.Find<CheckBox>(Ui.Field<TabControl>(form, "tabs").TabPages[2], "Auto Khu").Checked = true;
                    Assert.StartsWith("{\"cmd\":15,\"data\":\"1|1|0|1|", alice.Next());
                    Assert.Null(alice.Next(600));
                    Assert.Null(bob.Next(100));
                    Assert.Null(elsewhere.Next(100));
                }
                // Pumps events for about 400 ms after the three links close, so the form can
                // notice the disconnects and set its status.
                for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(20); }
                Assert.Equal("Một cửa sổ game đã ngắt liên kết.", Ui.Field<ToolStripStatusLabel>(form, "status").Text);
                form.Close();
            }
        });

        /// <summary>
        /// Reads the number after the seven characters of {"cmd":, up to the first comma. For
        /// example, {"cmd":11,"data":0} gives Substring(7, 9 - 7) = "11". This only works when cmd
        /// is the first key; a null line throws.
        /// </summary>
        static int Command(string line)
        {
            return int.Parse(line.Substring(7, line.IndexOf(',') - 7));
        }

        /// <summary>
        /// Port 0 lets the system pick a free port, which is read back through Port. bad sends a
        /// valid greeting and then "[1]", which is not an object; missing sends command 0 with no
        /// data. The server closes both links, yet good still receives the broadcast. SendTo counts
        /// 1 even with a predicate that accepts every peer, so only good is still linked.
        /// </summary>
        [Fact]
        public void ABadFrameEndsOnlyThatLink()
        {
            using (LinkServer server = new LinkServer())
            {
                List<string> errors = new List<string>();
                // The list is locked on both sides, so an add from the server's own thread and the
                // test's final read cannot race.
                server.Error += text => { lock (errors) errors.Add(text); };
                server.Start(0);
                using (TestGame good = new TestGame(server.Port, "{\"cmd\":0,\"data\":\"a\"}"))
                using (TestGame bad = new TestGame(server.Port, "{\"cmd\":0,\"data\":\"b\"}", "[1]"))
                using (TestGame missing = new TestGame(server.Port, "{\"cmd\":0}"))
                {
                    Assert.Null(bad.Next());
                    Assert.Null(missing.Next());
                    Assert.Equal(1, server.SendTo(peer => true, 4, 0));
                    Assert.Equal("{\"cmd\":4,\"data\":0}", good.Next());
                }
                // A link dropped for a bad frame is reported through Error with the exception's
                // type name.
                lock (errors) Assert.Contains("Kết nối game đã đóng: InvalidDataException", errors);
            }
        }

        /// <summary>
        /// Bytes are fed one at a time, so the three-byte "ữ" and every token are split across
        /// calls. The first object's string holds "}{" and an escaped quote, and neither may end
        /// the frame. The leading space and the newline between frames are skipped. Feed refuses a
        /// stray 'x' outside an object, and also refuses an unfinished frame of 65538 bytes.
        /// </summary>
        [Fact]
        public void FramesSurviveSplitReads()
        {
            JsonFrames frames = new JsonFrames();
            byte[] bytes = Encoding.UTF8.GetBytes(" {\"a\":\"}{\\\"ữ\",\"b\":[{}]}\n{\"c\":1}");
            List<string> found = new List<string>();
            for (int i = 0; i < bytes.Length; i++) found.AddRange(frames.Feed(new[] { bytes[i] }, 1));
            Assert.Equal(new[] { "{\"a\":\"}{\\\"ữ\",\"b\":[{}]}", "{\"c\":1}" }, found);
            Assert.Throws<InvalidDataException>(() => new JsonFrames().Feed(new byte[] { (byte)'x' }, 1));
            Assert.Throws<InvalidDataException>(() => new JsonFrames().Feed(Encoding.UTF8.GetBytes("{\"" + new string('a', 65536)), 65538));
        }

        /// <summary>
        /// Account server 3 on tab 2 becomes ServerIndex 2, so the one-based server turns into a
        /// zero-based index. Host and port come from that tab's server list. ServerList is the
        /// tab's list joined by commas with ",0,0" appended, and the profile Id is the grant's pipe
        /// name.
        /// </summary>
        [Fact]
        public void BrokerBuildsTheProfileFromTheAccountsServer()
        {
            LaunchGrant grant = ManagerLaunchBroker.Create(root, Path.Combine(root, "Game.exe"), NewAccount("alice", 3, 2), 2);
            IxsatiaLaunchProfile profile = Ui.Field<IxsatiaLaunchProfile>(grant, "profile");
            string[] servers = IxsatiaGameServers.ForTab(2);
            Assert.Equal(new object[] { 2, "alice", 2, 2, "203.0.113.12", 14445, string.Join(",", servers) + ",0,0", grant.PipeName },
                new object[] { profile.Tab, profile.Account, profile.ServerIndex, profile.Mode, profile.Host, profile.Port, profile.ServerList, profile.Id });
            // The pipe name is a fixed prefix, then digits, then 64 upper-case hex characters.
            Assert.Matches("^VDONH\\.IXSATIA\\.[0-9]+\\.[0-9A-F]{64}$", grant.PipeName);
            // Three refusals follow: a server past the end of the tab's list, a bare account with
            // only a username and no password, and a username containing '|'.
            Assert.Throws<InvalidOperationException>(() => ManagerLaunchBroker.Create(root, "Game.exe", NewAccount("alice", servers.Length + 1, 1), 2));
            Assert.Throws<InvalidOperationException>(() => ManagerLaunchBroker.Create(root, "Game.exe", new Account { Username = "alice" }, 1));
            Assert.Throws<InvalidDataException>(() => ManagerLaunchBroker.Create(root, "Game.exe", NewAccount("a|b", 1, 1), 1));
        }

        [Fact]
        public void LaunchProfileRoundTripsAndRefusesBadBytes()
        {
            IxsatiaLaunchProfile profile = new IxsatiaLaunchProfile { Id = "VDONH.IXSATIA.1.AB", Tab = 1, Account = "alice", PasswordCipher = "c",
                ServerIndex = 2, Mode = 3, Host = "localhost", Port = 14445, ServerList = "a:h:1:0,0,0" };
            byte[] bytes = profile.Encode();
            Assert.True(IxsatiaLaunchProfile.Decode(bytes).Matches(1, "alice", 2, "127.0.0.1", 14445));
            Assert.False(IxsatiaLaunchProfile.Decode(bytes).Matches(1, "Alice", 2, "127.0.0.1", 14445));
            // Decode refuses a trailing extra byte, a buffer whose first four bytes are replaced
            // with 2, 0, 0, 0, and a buffer of 32769 zero bytes.
            Assert.Throws<InvalidDataException>(() => IxsatiaLaunchProfile.Decode(bytes.Concat(new byte[] { 0 }).ToArray()));
            Assert.Throws<InvalidDataException>(() => IxsatiaLaunchProfile.Decode(new byte[] { 2, 0, 0, 0 }.Concat(bytes.Skip(4)).ToArray()));
            Assert.Throws<InvalidDataException>(() => IxsatiaLaunchProfile.Decode(new byte[32769]));
            // A server list without the two trailing fields after its entry is refused when
            // encoding.
            profile.ServerList = "a:h:1:0";
            Assert.Throws<InvalidDataException>(() => profile.Encode());
            // Query gives null for a name with another prefix, a name with '/' in place of the
            // dot, and tab 0.
            Assert.Null(IxsatiaLaunchPipe.Query("PELTAVAN.IXSATIA.1.AB", 1, root));
            Assert.Null(IxsatiaLaunchPipe.Query("VDONH.IXSATIA.1/AB", 1, root));
            Assert.Null(IxsatiaLaunchPipe.Query("VDONH.IXSATIA.1.AB", 0, root));
        }

        /// <summary>
        /// A game is an X.exe beside X_Data/globalgamemanagers. An empty root gives
        /// FileNotFoundException. Neither the IXSATIA pair nor NoExe_Data without an exe is
        /// counted, so One.exe is picked. Adding the Two pair makes two candidates, and that gives
        /// InvalidDataException.
        /// </summary>
        [Fact]
        public void ResolveGameNeedsExactlyOneGame()
        {
            Assert.Throws<FileNotFoundException>(() => LaunchConfig.ResolveGame(root));
            foreach (string name in new[] { "IXSATIA", "One" })
            {
                Directory.CreateDirectory(Path.Combine(root, name + "_Data"));
                File.WriteAllText(Path.Combine(root, name + "_Data", "globalgamemanagers"), "");
                File.WriteAllText(Path.Combine(root, name + ".exe"), "");
            }
            Directory.CreateDirectory(Path.Combine(root, "NoExe_Data"));
            Assert.Equal(Path.Combine(root, "One.exe"), LaunchConfig.ResolveGame(root));
            Directory.CreateDirectory(Path.Combine(root, "Two_Data"));
            File.WriteAllText(Path.Combine(root, "Two_Data", "globalgamemanagers"), "");
            File.WriteAllText(Path.Combine(root, "Two.exe"), "");
            Assert.Throws<InvalidDataException>(() => LaunchConfig.ResolveGame(root));
        }

        [Fact]
        public async Task LoginStartsTheGameWithItsGrant()
        {
            // Copies the Game.exe found in the test binaries' folder, so Launch has a real file to
            // start.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Game.exe"), Path.Combine(root, "Game.exe"));
            Directory.CreateDirectory(Path.Combine(root, "Game_Data"));
            File.WriteAllText(Path.Combine(root, "Game_Data", "globalgamemanagers"), "");
            GameWindows windows = new GameWindows();
            string started = null;
            // Under Mono the grant's pipe cannot be made, so the launch ends in the grant's own error.
            await Assert.ThrowsAsync<IOException>(() => LegacyLogin.Launch(root, NewAccount("alice", 1, 1), 1, (id, game) => { started = game; windows.Track(id, game); }));
            // The start callback has already received the game path even though Launch went on to
            // throw.
            Assert.Equal(Path.Combine(root, "Game.exe"), started);
            Thread.Sleep(1500);
            // After waiting 1.5 s, CloseAll on the tracked windows reports 0.
            Assert.Equal(0, windows.CloseAll());
        }

        /// <summary>
        /// For 5 windows in a 1920×1080 area the grid is 3 columns by 2 rows of 640×540 cells.
        /// Index 4 lands in column 4 % 3 = 1 and row 4 / 3 = 1, which is (640, 540). A lone 800×600
        /// window is placed at the origin as 816×639 instead of filling the area. Arrange with
        /// nothing tracked returns 0.
        /// </summary>
        [Fact]
        public void ArrangeTilesANearSquareGrid()
        {
            Rectangle area = new Rectangle(0, 0, 1920, 1080);
            Assert.Equal(new Rectangle(640, 540, 640, 540), GameWindows.Tile(area, 1024, 600, 4, 5));
            Assert.Equal(new Rectangle(0, 0, 816, 639), GameWindows.Tile(area, 800, 600, 0, 1));
            Assert.Equal(0, new GameWindows().Arrange(area, 800, 600));
        }
    }
}
