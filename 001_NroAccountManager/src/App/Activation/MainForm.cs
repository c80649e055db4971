/*
 * Builds the launcher's main window around one licence client and one settings value. The
 * constructor reads this device's key from the data folder and builds the client from the licence
 * server URL and public key in the settings. When the window first shows, a client that cannot
 * control opens the activation dialog. Each editor gets the current settings, and only an OK
 * result replaces and saves them. Closing the window disposes the client.
 */
using Ixsatia.App;
using Ixsatia.Core;
using EncodedStrings;

namespace App.Activation;

/// <summary>
/// The launcher's main window. It keeps the settings, the proxy pool, this device's identity and
/// the licence client; at start, while the client cannot control, it asks for activation. Its
/// buttons open the licence status, game and server, and proxy dialogs; an OK result from either
/// editor becomes the settings and is saved.
/// </summary>
internal sealed class MainForm : Form
{
    public static readonly Color BackgroundColor = Color.FromArgb(22, 27, 34);
    public static readonly Color TextColor = Color.FromArgb(230, 237, 243);
    public static readonly Color MutedTextColor = Color.FromArgb(143, 161, 184);

    private readonly ProxyPool pool = new();
    private readonly IxsatiaLicenseClient client;
    /// <summary>
    /// Field initializers run before the constructor body, so the settings are already loaded when
    /// the client is built from them; a LicenseServerUrl that is not an absolute URI makes new Uri
    /// throw and the window is never built.
    /// </summary>
    private AppSettings settings = AppSettings.Load();

    public MainForm()
    {
        var identity = DeviceIdentity.LoadOrCreate(Path.Combine(AppSettings.DataDirectory, "device.key"));
        client = new IxsatiaLicenseClient(new HttpClient(), new Uri(settings.LicenseServerUrl), identity, settings.LicensePublicKey);
        Text = StringTable.GetString004();
        Width = 560;
        Height = 200;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = BackgroundColor;
        ForeColor = TextColor;
        var licence = CreateButton(StringTable.GetString146());
        var servers = CreateButton(StringTable.GetString274());
        var proxies = CreateButton(StringTable.GetString248());
        licence.Click += (_, _) => ShowLicence();
        // The lambda reads the settings field at click time, so a second edit starts from whatever
        // the previous OK saved.
        servers.Click += (_, _) => Edit(new GameServerForm(settings), form => form.Value);
        proxies.Click += (_, _) => Edit(new ProxyEditorForm(settings, pool), form => form.Value);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24) };
        buttons.Controls.AddRange([licence, servers, proxies]);
        Controls.Add(buttons);
        Shown += (_, _) =>
        {
            // This runs on each Shown event, which fires the first time the form is displayed; the
            // activation dialog's result is not checked, so a cancelled activation still leaves
            // the window open.
            if (!client.CanControl)
                using (var activation = new ActivationForm(key => client.ActivateAsync(key)))
                    activation.ShowDialog(this);
        };
        FormClosed += (_, _) => client.Dispose();
    }

    public static Button CreateButton(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MinimumSize = new Size(140, 36),
        FlatStyle = FlatStyle.Flat,
        BackColor = Color.FromArgb(33, 38, 45),
        ForeColor = TextColor
    };

    private void ShowLicence()
    {
        // The status is passed as a function, not as a snapshot, so the dialog can read State,
        // Lease and LastError again after its own activate or refresh calls.
        using var form = new LicenseStatusForm(
            () => new LicenseStatus(client.State, client.CanControl, client.Lease?.LicenseExpiresAt, client.LastError),
            key => client.ActivateAsync(key),
            () => client.RefreshAsync());
        form.ShowDialog(this);
    }

    private void Edit<T>(T form, Func<T, AppSettings> value) where T : Form
    {
        // The editor is disposed on every path, including a cancel that returns early.
        using (form)
        {
            // Any result other than OK, including closing the dialog, keeps the old settings and
            // writes nothing.
            if (form.ShowDialog(this) != DialogResult.OK) return;
            settings = value(form);
            settings.Save();
        }
    }
}
