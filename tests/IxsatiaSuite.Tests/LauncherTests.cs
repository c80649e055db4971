/*
 * UI tests drive the real MainForm and its dialogs through the Ui helpers, with the launcher's
 * data folder and licence server redirected by environment variables that the constructor sets and
 * Dispose clears. The loopback listener records every request path under a lock and answers 403
 * wrong_device, so a test can check both which licence calls a UI action made and how the refusal
 * is shown. Settings tests then reload AppSettings from disk to prove what a dialog saved, while
 * the parsing and message tests call AppSettings.Parse and ErrorMessages directly. Expected texts
 * come from StringTable, and some are written as literal identifiers such as String391.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Activation;
using EncodedStrings;
using Ixsatia.App;
using Ixsatia.Core;
using Xunit;

namespace IxsatiaSuite.Tests
{
    /// <summary>
    /// The launcher with its data under a temporary folder and its licence server setting pointed
    /// at a loopback server of the test's that refuses every request as "wrong_device".
    /// </summary>
    public sealed class LauncherTests : IDisposable
    {
        /// <summary>
        /// This per-test temp folder becomes XDG_DATA_HOME, so the launcher's settings and device
        /// key are written here.
        /// </summary>
        readonly string data = Ui.TempRoot();
        readonly HttpListener licence = new HttpListener();
        /// <summary>
        /// These are the paths the listener has served. Access is locked because the listener loop
        /// runs on a pool thread while the assertions run on the UI thread.
        /// </summary>
        readonly List<string> requests = new List<string>();

        public LauncherTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            // Binding port 0 lets the OS choose a free port; the probe is stopped right away so
            // HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            licence.Prefixes.Add(url);
            licence.Start();
            // This points the launcher's licence server at this listener; it must be set before
            // any MainForm is created.
            Environment.SetEnvironmentVariable(StringTable.GetString013(), url);
            // The loop ends when Dispose closes the listener; the pending GetContextAsync then
            // throws and ends the task.
            Task.Run(async () =>
            {
                while (licence.IsListening)
                {
                    HttpListenerContext context = await licence.GetContextAsync();
                    lock (requests) requests.Add(context.Request.Url.AbsolutePath);
                    // Every request, whether activate or verify, gets the same 403 with code
                    // wrong_device.
                    byte[] body = Encoding.UTF8.GetBytes("{\"message\":\"wrong_device\"}");
                    context.Response.StatusCode = 403;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Dispose clears both variables so that later tests in the same process do not inherit
        /// this test's folder or server.
        /// </summary>
        public void Dispose()
        {
            licence.Close();
            Environment.SetEnvironmentVariable(StringTable.GetString013(), null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        }

        [Fact]
        public void StartAsksForActivationThenShowsTheWindow() => Ui.Run(() =>
        {
            using (MainForm main = new MainForm())
            {
                // Showing the main window raises exactly one dialog, which is closed unanswered;
                // seen gathers one string per dialog.
                List<string> seen = Ui.WithDialogs(() => main.Show(), dialog => dialog.Close());
                Assert.Equal(StringTable.GetString133(), Assert.Single(seen));
                // After that dialog, the main window has exactly these three buttons, in this
                // order.
                Assert.Equal(new[] { StringTable.GetString146(), StringTable.GetString274(), StringTable.GetString248() },
                    Ui.All(main).OfType<Button>().Select(button => button.Text));
                // Startup creates device.key in the redirected data directory even though
                // activation was dismissed.
                Assert.True(File.Exists(Path.Combine(AppSettings.DataDirectory, "device.key")));
                Assert.StartsWith(data, AppSettings.DataDirectory);
                main.Close();
            }
        });

        [Fact]
        public void ActivationRefusesABlankKeyAndShowsTheServersRefusal() => Ui.Run(() =>
        {
            using (MainForm main = new MainForm())
            {
                Ui.WithDialogs(() => main.Show(), async dialog =>
                {
                    Assert.IsType<ActivationForm>(dialog);
                    // A key of only whitespace is rejected with no request; only the padded key
                    // below reaches the server, as the recorded paths confirm.
                    Ui.Field<TextBox>(dialog, "keyTextBox").Text = " ";
                    await (Task)Ui.Call(dialog, "SubmitAsync");
                    Assert.Equal(StringTable.GetString289(), Ui.Field<Label>(dialog, "statusLabel").Text);
                    Ui.Field<TextBox>(dialog, "keyTextBox").Text = " KEY-1 ";
                    await (Task)Ui.Call(dialog, "SubmitAsync");
                    // The server's wrong_device refusal is shown as StringTable entry 170.
                    Assert.Equal(StringTable.GetString170(), Ui.Field<Label>(dialog, "statusLabel").Text);
                    dialog.Close();
                });
                lock (requests) Assert.Equal(new[] { "/api/license/activate" }, requests);
                // The client keeps the server's code as LastError, and the licence dialog opened
                // afterwards shows it as entry 159.
                Assert.Equal("wrong_device", Ui.Field<IxsatiaLicenseClient>(main, "client").LastError);
                Ui.WithDialogs(() => Ui.Call(main, "ShowLicence"), dialog =>
                {
                    Assert.Equal(StringTable.GetString159(), Ui.Field<Label>(dialog, "messageLabel").Text);
                    dialog.Close();
                });
                main.Close();
            }
        });

        [Fact]
        public void LicenceStatusShowsTheStateAndRefreshes() => Ui.Run(() =>
        {
            using (MainForm main = new MainForm())
            {
                Ui.WithDialogs(() => Ui.Call(main, "ShowLicence"), async dialog =>
                {
                    // With no lease, the status and expiry labels show entries 163 and 156.
                    Assert.Equal(StringTable.GetString163(), Ui.Field<Label>(dialog, "statusLabel").Text);
                    Assert.Equal(StringTable.GetString156(), Ui.Field<Label>(dialog, "expiryLabel").Text);
                    // Refresh sends a verify request even without a lease, and its refusal is
                    // shown as entry 291 rather than the activation text.
                    await (Task)Ui.Call(dialog, "RefreshAsync");
                    Assert.Equal(StringTable.GetString291(), Ui.Field<Label>(dialog, "messageLabel").Text);
                    Ui.Field<TextBox>(dialog, "keyTextBox").Text = "KEY-1";
                    await (Task)Ui.Call(dialog, "ActivateAsync");
                    Assert.Equal(StringTable.GetString170(), Ui.Field<Label>(dialog, "messageLabel").Text);
                    // The key stays in the box after a refused activation, so the user can retry.
                    Assert.Equal("KEY-1", Ui.Field<TextBox>(dialog, "keyTextBox").Text);
                    dialog.Close();
                });
                // Exactly one verify and then one activate reached the server, in that order.
                lock (requests) Assert.Equal(new[] { "/api/license/verify", "/api/license/activate" }, requests);
            }
        });

        /// <summary>A game beside the Java runtime ResolveJava looks for.</summary>
        string Game()
        {
            string game = Path.Combine(data, "game", "Client.exe");
            // Java has to sit under Manthe\bin beside the executable, both for ResolveJava to fill
            // JavaExe and for Save to accept the game.
            Directory.CreateDirectory(Path.Combine(data, "game", "Manthe", "bin"));
            File.WriteAllText(game, "");
            File.WriteAllText(Path.Combine(data, "game", "Manthe", "bin", "java.exe"), "");
            return game;
        }

        [Fact]
        public void GameAndServersAreEditedAddedAndSaved() => Ui.Run(() =>
        {
            string game = Game();
            using (MainForm main = new MainForm())
            {
                // Dialogs other than GameServerForm are closed so that only the server editor is
                // driven; seen must end with one entry, which means no error box appeared.
                List<string> seen = Ui.WithDialogs(() => Ui.Click(Ui.Find<Button>(main, StringTable.GetString274())), dialog =>
                {
                    if (!(dialog is GameServerForm)) { dialog.Close(); return; }
                    // Selecting the first server loads its fields into the boxes; its host is
                    // entry 033.
                    Ui.Field<ListBox>(dialog, "list").SelectedIndex = 0;
                    Assert.Equal(StringTable.GetString033(), Ui.Field<TextBox>(dialog, "host").Text);
                    Ui.Field<TextBox>(dialog, "name").Text = "Local";
                    Ui.Field<TextBox>(dialog, "host").Text = "127.0.0.1";
                    Ui.Field<TextBox>(dialog, "port").Text = "7600";
                    // After the buttons 278, 279 and 280 are clicked, the saved list holds the
                    // edited first server, an untouched second one and a new third one.
                    Ui.Click(Ui.Find<Button>(dialog, StringTable.GetString278()));
                    Ui.Click(Ui.Find<Button>(dialog, StringTable.GetString279()));
                    Ui.Field<TextBox>(dialog, "executable").Text = game;
                    Ui.Click(Ui.Find<Button>(dialog, StringTable.GetString280()));
                });
                Assert.Single(seen);
            }
            // Reloading from disk proves the dialog saved, and JavaExe was filled from the game
            // folder although the test never set it.
            AppSettings saved = AppSettings.Load();
            Assert.Equal(game, saved.GameExe);
            Assert.Equal(Path.Combine(data, "game", "Manthe", "bin", "java.exe"), saved.JavaExe);
            // The UDP port stays 7503 after the edit, so the port box sets only the TCP port.
            Assert.Equal(new[] { "Local 127.0.0.1 7600 7503", StringTable.GetString035() + " " + StringTable.GetString036() + " 7502 7503", StringTable.GetString279() + " " + StringTable.GetString392() + " 7502 7503" },
                saved.Servers.Select(s => s.Name + " " + s.Host + " " + s.TcpPort + " " + s.UdpPort));
        });

        [Theory]
        [InlineData("example.org", "7600")]
        [InlineData("127.0.0.1", "65536")]
        public void ServerUpdateRefusesAHostNameOrABadPort(string host, string port) => Ui.Run(() =>
        {
            using (GameServerForm form = new GameServerForm(AppSettings.Load()))
            {
                List<string> seen = Ui.WithDialogs(() =>
                {
                    Ui.Field<ListBox>(form, "list").SelectedIndex = 0;
                    Ui.Field<TextBox>(form, "host").Text = host;
                    Ui.Field<TextBox>(form, "port").Text = port;
                    Ui.Click(Ui.Find<Button>(form, StringTable.GetString278()));
                }, dialog => dialog.Close());
                // Both a host name and port 65536 are refused with the same String391 message.
                Assert.Equal("String391", Assert.Single(seen));
                // The working copy still holds the original host, so a refused update leaves the
                // server unchanged.
                Assert.Equal(StringTable.GetString033(), Ui.Field<List<GameServer>>(form, "working")[0].Host);
            }
        });

        [Fact]
        public void SaveNeedsAnExecutableAndItsJava() => Ui.Run(() =>
        {
            string game = Game();
            File.Delete(Path.Combine(data, "game", "Manthe", "bin", "java.exe"));
            using (GameServerForm form = new GameServerForm(AppSettings.Load()))
            {
                List<string> seen = Ui.WithDialogs(() =>
                {
                    Ui.Field<TextBox>(form, "executable").Text = Path.ChangeExtension(game, ".txt");
                    Ui.Click(Ui.Find<Button>(form, StringTable.GetString280()));
                    Ui.Field<TextBox>(form, "executable").Text = game;
                    Ui.Click(Ui.Find<Button>(form, StringTable.GetString280()));
                }, dialog => dialog.Close());
                // The .txt path fails first with String394, then the real executable without its
                // Java fails with String393.
                Assert.Equal(new[] { "String394", "String393" }, seen);
                // DialogResult stays None, so a refused save leaves the dialog open.
                Assert.Equal(DialogResult.None, form.DialogResult);
            }
        });

        [Fact]
        public void ProxiesAreMovedDeletedAndSaved() => Ui.Run(() =>
        {
            using (MainForm main = new MainForm())
            {
                Ui.WithDialogs(() => Ui.Click(Ui.Find<Button>(main, StringTable.GetString248())), dialog =>
                {
                    DataGridView grid = Ui.Field<DataGridView>(dialog, "grid");
                    // The two added rows plus the grid's new-row placeholder make three rows.
                    grid.Rows.Add("127.0.0.1", "1080", "user", "secret", "");
                    grid.Rows.Add("127.0.0.2", "1081", "", "", "");
                    grid.CurrentCell = grid.Rows[2].Cells[0];
                    Ui.Click(Ui.All(dialog).OfType<Button>().Single(b => b.Name == StringTable.GetString259()));
                    // Button 259 acting on the placeholder leaves it as the last, new row.
                    Assert.True(grid.Rows[2].IsNewRow);
                    grid.CurrentCell = grid.Rows[0].Cells[0];
                    Ui.Click(Ui.All(dialog).OfType<Button>().Single(b => b.Name == StringTable.GetString261()));
                    // After button 261 acts on row 0, the second proxy comes first; the final
                    // assertion shows it is the only one saved.
                    Assert.Equal("127.0.0.2", grid.Rows[0].Cells[0].Value);
                    Ui.Click(Ui.Find<Button>(dialog, StringTable.GetString263()));
                    Ui.Click(Ui.Find<Button>(dialog, StringTable.GetString265()));
                });
            }
            Assert.Equal(new[] { new SocksProxy("127.0.0.2", 1081, "", "") }, AppSettings.Load().Proxies);
        });

        /// <summary>
        /// The first row is a duplicate: same host and port as the other row, differing only in
        /// username case and password, and it gives String269. A non-numeric port gives String268,
        /// and port 0 gives the plain range message.
        /// </summary>
        [Theory]
        [InlineData("1080", "127.0.0.1", "String269")]
        [InlineData("port", "127.0.0.2", "String268")]
        [InlineData("0", "127.0.0.2", "Proxy port must be 1 to 65535.")]
        public void ProxyChecksAnswerInTheStatusLine(string port, string secondHost, string message) => Ui.Run(() =>
        {
            using (ProxyEditorForm form = new ProxyEditorForm(AppSettings.Load(), new ProxyPool(Ui.TempRoot())))
            {
                DataGridView grid = Ui.Field<DataGridView>(form, "grid");
                grid.Rows.Add("127.0.0.1", "1080", "User", "a", "");
                grid.Rows.Add(secondHost, port, "user", "b", "");
                Ui.Click(Ui.Find<Button>(form, StringTable.GetString265()));
                // Errors are reported in the status label, and DialogResult stays None, so the
                // form stays open.
                Assert.Equal(message, Ui.Field<Label>(form, "status").Text);
                Assert.Equal(DialogResult.None, form.DialogResult);
            }
        });

        [Fact]
        public void SettingsRoundTripThroughSaveAndParse()
        {
            // The with expression copies the loaded settings and replaces only Proxies, so every
            // other value keeps its loaded default.
            AppSettings settings = AppSettings.Load() with { Proxies = new List<SocksProxy> { new SocksProxy("127.0.0.1", 1080, "u", "p") } };
            settings.Save();
            AppSettings read = AppSettings.Parse(File.ReadAllText(AppSettings.FilePath));
            // ProxyEnabled reads back as true after the round trip, alongside the unchanged paths
            // and licence values.
            Assert.Equal(new object[] { settings.GameExe, settings.JavaExe, settings.LicenseServerUrl, settings.LicensePublicKey, true },
                new object[] { read.GameExe, read.JavaExe, read.LicenseServerUrl, read.LicensePublicKey, read.ProxyEnabled });
            // Servers and Proxies are compared by value, so their element types need value
            // equality.
            Assert.Equal(settings.Servers, read.Servers);
            Assert.Equal(settings.Proxies, read.Proxies);
        }

        /// <summary>
        /// A missing GameExe or a missing Servers gives String019, while Servers set explicitly to
        /// null gives String022, so absence and null are different errors.
        /// </summary>
        [Theory]
        [InlineData("{\"JavaExe\":\"j\",\"Servers\":[]}", "String019")]
        [InlineData("{\"GameExe\":\"g\",\"JavaExe\":\"j\"}", "String019")]
        [InlineData("{\"GameExe\":\"g\",\"JavaExe\":\"j\",\"Servers\":null}", "String022")]
        public void SettingsParseRefuses(string json, string message)
        {
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => AppSettings.Parse(json)).Message);
        }

        [Fact]
        public void SettingsParseChecksProxiesAndCompletesServers()
        {
            // 201 proxies are refused with String021, so fewer than 201 are allowed.
            string proxies = string.Join(",", Enumerable.Range(1, 201).Select(n => "{\"Host\":\"h" + n + "\",\"Port\":1080,\"Username\":\"\",\"Password\":\"\"}"));
            Assert.Equal("String021", Assert.Throws<InvalidDataException>(() => AppSettings.Parse("{\"GameExe\":\"g\",\"JavaExe\":\"j\",\"Servers\":[],\"Proxies\":[" + proxies + "]}")).Message);
            // Each proxy is validated during parsing; an empty host surfaces as the proxy's
            // ArgumentException, not as InvalidDataException.
            Assert.Throws<ArgumentException>(() => AppSettings.Parse("{\"GameExe\":\"g\",\"JavaExe\":\"j\",\"Servers\":[],\"Proxies\":[{\"Host\":\"\",\"Port\":1080,\"Username\":\"\",\"Password\":\"\"}]}"));
            AppSettings read = AppSettings.Parse("{\"GameExe\":\"g\",\"JavaExe\":\"j\",\"Servers\":[{\"Id\":\"x\",\"Name\":\"n\",\"Host\":\"" + StringTable.GetString033() + "\",\"TcpPort\":7502,\"UdpPort\":7503}]}");
            // A list that has only server x gets the server with Id entry 034 appended after it.
            Assert.Equal(new[] { "x", StringTable.GetString034() }, read.Servers.Select(s => s.Id));
        }

        /// <summary>
        /// Root URLs on license.example, in either scheme and any letter case, with or without a
        /// trailing slash, become DefaultLicenseServer; a URL with a path, or a different host, is
        /// kept as given.
        /// </summary>
        [Theory]
        [InlineData("https://license.example/", AppSettings.DefaultLicenseServer)]
        [InlineData("http://LICENSE.example", AppSettings.DefaultLicenseServer)]
        [InlineData("https://license.example/api", "https://license.example/api")]
        [InlineData("http://127.0.0.1:5080/", "http://127.0.0.1:5080/")]
        public void LicenceServerSettingKeepsAnyOtherEndpoint(string configured, string used)
        {
            Assert.Equal(used, AppSettings.Parse("{\"GameExe\":\"g\",\"JavaExe\":\"j\",\"Servers\":[],\"LicenseServerUrl\":\"" + configured + "\"}").LicenseServerUrl);
        }

        /// <summary>
        /// Several codes share a message: NotActivated and LicenseMissing both give String171, and
        /// ServerUnavailable and expired_lease both give String172.
        /// </summary>
        [Theory]
        [InlineData("wrong_device", "String170")]
        [InlineData("NotActivated", "String171")]
        [InlineData("LicenseMissing", "String171")]
        [InlineData("ServerUnavailable", "String172")]
        [InlineData("expired_lease", "String172")]
        [InlineData("bad_signature", "String173")]
        [InlineData("license_refused", "String174")]
        public void ErrorMessagesDescribeLicenceCodes(string code, string message)
        {
            Assert.Equal(message, ErrorMessages.Describe(new LicenseException(code, "")));
        }

        [Fact]
        public void ErrorMessagesDescribeOtherFailures()
        {
            // Failures that are not LicenseException map by exception type: HttpRequestException
            // gives String175 and IOException gives String176.
            Assert.Equal("String175", ErrorMessages.Describe(new HttpRequestException()));
            Assert.Equal("String176", ErrorMessages.Describe(new IOException()));
        }
    }
}
