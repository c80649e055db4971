/*
 * Lets the user edit the game executable path and a private copy of the server list, and exposes
 * the result as a new AppSettings through Value. Selecting a list entry copies its fields into the
 * four text boxes; the update button validates those boxes and replaces the selected entry; the
 * add button appends a default entry and selects it. Each list change rebinds the ListBox through
 * ReloadServerList. Saving checks the executable and sets Value and DialogResult.OK; on any other
 * path Value keeps the settings passed in.
 */
using System.Net;
using Ixsatia.App;
using Ixsatia.Core;
using EncodedStrings;

namespace App.Activation;

internal sealed class GameServerForm : Form
{
    public AppSettings Value { get; private set; }
    private readonly TextBox executable = new() { Name = StringTable.GetString272() };
    private readonly TextBox name = new();
    private readonly TextBox host = new();
    private readonly TextBox port = new();
    private readonly TextBox udp = new();
    private readonly ListBox list = new() { Width = 170, Height = 115, DisplayMember = StringTable.GetString273() };
    /// <summary>
    /// Copy of settings.Servers made with ToList, so adding or replacing entries here does not
    /// change the incoming settings until save.
    /// </summary>
    private readonly List<GameServer> working;
    public GameServerForm(AppSettings settings)
    {
        Value = settings; working = settings.Servers.ToList();
        Text = StringTable.GetString274();
        Width = 780; Height = 390;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = MainForm.BackgroundColor; ForeColor = MainForm.TextColor; Font = new Font(StringTable.GetString087(), 10);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 3, RowCount = 7 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 85));
        AddFilePicker(layout, 0, StringTable.GetString275(), executable, settings.GameExe);
        var listLabel = new Label { Text = StringTable.GetString276(), AutoSize = true, ForeColor = MainForm.MutedTextColor };
        layout.Controls.Add(listLabel, 0, 1); layout.SetColumnSpan(listLabel, 3);
        layout.Controls.Add(list, 0, 2); layout.SetRowSpan(list, 3);
        layout.Controls.Add(new Label { Text = StringTable.GetString277(), AutoSize = true }, 1, 2);
        var fields = new FlowLayoutPanel { Dock = DockStyle.Fill };
        name.Width = 190; host.Width = 145; port.Width = 70; udp.Width = 70;
        fields.Controls.AddRange(new Control[] { name, host, port, udp }); layout.Controls.Add(fields, 1, 3); layout.SetColumnSpan(fields, 2);
        var choices = new FlowLayoutPanel { Dock = DockStyle.Fill };
        var updateServer = MainForm.CreateButton(StringTable.GetString278()); var addServer = MainForm.CreateButton(StringTable.GetString279());
        choices.Controls.AddRange(new Control[] { updateServer, addServer });
        layout.Controls.Add(choices, 1, 4); layout.SetColumnSpan(choices, 2);
        // Only a GameServer selection fills the boxes, so a null selection during a rebind leaves
        // them as they are.
        list.SelectedIndexChanged += (_, _) => { if (list.SelectedItem is GameServer s) { name.Text = s.Name; host.Text = s.Host; port.Text = s.TcpPort.ToString(); udp.Text = s.UdpPort.ToString(); } };
        updateServer.Click += (_, _) =>
        {
            if (list.SelectedIndex < 0) return;
            var tcpPort = 0; var udpPort = 0;
            // Host must parse as an IP address, so host names are rejected; both ports must be
            // integers from 1 to 65535, so "0" or "70000" fails.
            var invalid = !IPAddress.TryParse(host.Text, out _) || !int.TryParse(port.Text, out tcpPort) || !int.TryParse(udp.Text, out udpPort)
                || tcpPort < 1 || tcpPort > 65535 || udpPort < 1 || udpPort > 65535;
            if (invalid || string.IsNullOrWhiteSpace(name.Text)) { MessageBox.Show(this, StringTable.GetString391()); return; }
            // The index is captured because ReloadServerList replaces the DataSource, and it is
            // used to reselect the same entry afterwards.
            var index = list.SelectedIndex;
            // A record copy keeps every member not listed here and only replaces the edited
            // fields.
            working[index] = working[index] with { Name = name.Text.Trim(), Host = host.Text.Trim(), TcpPort = tcpPort, UdpPort = udpPort };
            ReloadServerList(); list.SelectedIndex = index;
        };
        // A new entry gets a fresh Guid string and ports 7502 and 7503, and is selected so its
        // values appear in the boxes for editing.
        addServer.Click += (_, _) => { working.Add(new GameServer(Guid.NewGuid().ToString(StringTable.GetString300()), StringTable.GetString279(), StringTable.GetString392(), 7502, 7503)); ReloadServerList(); list.SelectedIndex = working.Count - 1; };
        var save = MainForm.CreateButton(StringTable.GetString280()); layout.Controls.Add(save, 1, 5);
        save.Click += (_, _) =>
        {
            try
            {
                var updated = settings.WithExecutable(executable.Text);
                // Save is refused unless ResolveJava on the updated settings points at an existing
                // file.
                if (!File.Exists(updated.ResolveJava())) { MessageBox.Show(this, StringTable.GetString393()); return; }
                // Value is assigned only here, combining the new executable with the edited server
                // list.
                Value = updated with { Servers = working };
                this.DialogResult = DialogResult.OK;
            }
            catch (IOException) { MessageBox.Show(this, StringTable.GetString394()); }
            catch (ArgumentException) { MessageBox.Show(this, StringTable.GetString394()); }
        };
        // Row 3, which holds the four input boxes, is 74 pixels tall; every other row is 44.
        for (var i = 0; i < layout.RowCount; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, i == 3 ? 74f : 44f));
        Controls.Add(layout); ReloadServerList();
    }
    private void ReloadServerList()
    {
        // DataSource is set to null before a fresh array snapshot is bound, so the ListBox rebinds
        // to the current list. DisplayMember is then set again.
        list.DataSource = null; list.DataSource = working.ToArray(); list.DisplayMember = StringTable.GetString273();
    }
    /// <summary>
    /// Places a label in column 0, the text box in column 1 and a browse button in column 2 of the
    /// given row. The file dialog opens at the current text and writes back only when OK is chosen.
    /// </summary>
    private static void AddFilePicker(TableLayoutPanel table, int row, string label, TextBox box, string value)
    {
        box.Text = value; box.Dock = DockStyle.Fill; table.Controls.Add(new Label { Text = label, AutoSize = true }, 0, row); table.Controls.Add(box, 1, row);
        var browse = MainForm.CreateButton(StringTable.GetString281()); browse.MinimumSize = Size.Empty; table.Controls.Add(browse, 2, row);
        browse.Click += (_, _) => { using var dialog = new OpenFileDialog { Filter = StringTable.GetString395(), FileName = box.Text }; if (dialog.ShowDialog() == DialogResult.OK) box.Text = dialog.FileName; };
    }
}
