/*
 * Grid editor for the list of SOCKS proxies. It loads settings.Proxies into rows and shows a usage
 * count for each, taken from the shared pool by proxy Identity. Rows can be moved or deleted. On
 * OK every row is parsed and validated into a SocksProxy, and the list is stored in a copy of the
 * initial settings. Errors go to the status label and leave the dialog open. Password text is
 * masked both on display and while editing.
 */
using Ixsatia.App;
using Ixsatia.Core;
using EncodedStrings;

namespace App.Activation;

/// <summary>Editor for the user-supplied SOCKS proxy pool.</summary>
internal sealed class ProxyEditorForm : Form
{
    /// <summary>
    /// Kept so Save builds its result from the settings the dialog was opened with.
    /// </summary>
    private readonly AppSettings initial;
    private readonly ProxyPool pool;
    public AppSettings Value { get; private set; }
    private readonly DataGridView grid = new()
    { Name = StringTable.GetString247(), Dock = DockStyle.Fill, AllowUserToAddRows = true, AllowUserToDeleteRows = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, RowHeadersWidth = 32 };
    private readonly Label status = new() { AutoSize = true, ForeColor = Color.Firebrick };
    public ProxyEditorForm(AppSettings settings, ProxyPool sharedPool)
    {
        initial = settings; Value = settings; pool = sharedPool;
        Text = StringTable.GetString248(); Size = new Size(850, 430); MinimumSize = new Size(720, 360); StartPosition = FormStartPosition.CenterParent; Font = new Font(StringTable.GetString087(), 10);
        foreach (var col in new[] { (StringTable.GetString249(), StringTable.GetString250()), (StringTable.GetString251(), StringTable.GetString252()), (StringTable.GetString236(), StringTable.GetString196()), (StringTable.GetString253(), StringTable.GetString254()), (StringTable.GetString255(), StringTable.GetString256()) })
            grid.Columns.Add(col.Item1, col.Item2);
        grid.Columns[StringTable.GetString255()].ReadOnly = true;
        grid.Columns[StringTable.GetString255()].FillWeight = 65;
        // The fifth cell starts with a placeholder that RefreshUsage overwrites.
        foreach (var p in settings.Proxies)
            grid.Rows.Add(p.Host, p.Port, p.Username, p.Password, StringTable.GetString030());
        // Any non-empty password is shown as a fixed mask string; only the display changes, and
        // the cell value stays the real password.
        grid.CellFormatting += (_, e) => { if (e.ColumnIndex == grid.Columns[StringTable.GetString253()].Index && e.Value is string s && s.Length > 0) { e.Value = StringTable.GetString270(); e.FormattingApplied = true; } };
        // The grid reuses one editing TextBox across cells, so password masking is set again each
        // time and is on only in the password column.
        grid.EditingControlShowing += (_, e) => { if (e.Control is TextBox t) t.UseSystemPasswordChar = grid.CurrentCell?.ColumnIndex == grid.Columns[StringTable.GetString253()].Index; };
        // Bad cell input does not throw; the grid reports it through the status label.
        grid.DataError += (_, e) => { e.ThrowException = false; status.Text = StringTable.GetString271(); };
        var header = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 70, Padding = new Padding(8), FlowDirection = FlowDirection.TopDown };
        header.Controls.Add(new Label { AutoSize = true, Text = StringTable.GetString257() });
        header.Controls.Add(new Label { AutoSize = true, Text = StringTable.GetString258() });
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 82, Padding = new Padding(8) };
        var up = new Button { Name = StringTable.GetString259(), Text = StringTable.GetString260(), AutoSize = true }; var down = new Button { Name = StringTable.GetString261(), Text = StringTable.GetString262(), AutoSize = true };
        var delete = new Button { Text = StringTable.GetString263(), AutoSize = true }; var ok = new Button { Name = StringTable.GetString264(), Text = StringTable.GetString265(), AutoSize = true };
        buttons.Controls.AddRange(new Control[] { up, down, delete, ok, status });
        up.Click += (_, _) => MoveCurrentRow(-1); down.Click += (_, _) => MoveCurrentRow(1);
        delete.Click += (_, _) => { var row = grid.CurrentRow; if (row is not null && !row.IsNewRow) grid.Rows.Remove(row); };
        ok.Click += (_, _) => Save();
        Controls.Add(grid); Controls.Add(header); Controls.Add(buttons);
        RefreshUsage();
    }
    private void RefreshUsage()
    {
        var counts = pool.Counts();
        foreach (DataGridViewRow row in grid.Rows)
        {
            if (row.IsNewRow) continue;
            // Valid rows show the pool count plus a suffix, with 0 if the pool has no entry for
            // that Identity; rows that fail to parse show an error text.
            try { var p = Parse(row); row.Cells[StringTable.GetString255()].Value = counts.GetValueOrDefault(p.Identity) + StringTable.GetString266(); }
            catch { row.Cells[StringTable.GetString255()].Value = StringTable.GetString267(); }
        }
    }
    /// <summary>
    /// Host and username are trimmed but the password is not. A non-numeric port throws
    /// ArgumentException before Validate runs.
    /// </summary>
    private SocksProxy Parse(DataGridViewRow row)
    {
        if (!int.TryParse(Cell(StringTable.GetString251(), row), out var port)) throw new ArgumentException(StringTable.GetString268());
        var proxy = new SocksProxy(Cell(StringTable.GetString249(), row), port, Cell(StringTable.GetString236(), row), Convert.ToString(row.Cells[StringTable.GetString253()].Value) ?? StringTable.GetString030());
        proxy.Validate(); return proxy;
    }
    private void MoveCurrentRow(int direction)
    {
        // Commits an edit in progress so the copied values include it.
        grid.EndEdit();
        var i = grid.CurrentRow?.Index ?? -1; var to = i + direction;
        // The last grid row is the new-row placeholder, so both positions must be below Count - 1.
        // With 3 proxies, Count is 4, and moving row 2 down gives 3, which is rejected.
        if (i < 0 || i >= grid.Rows.Count - 1 || to < 0 || to >= grid.Rows.Count - 1) return; // preserve the WinForms new-row placeholder.
        var values = grid.Rows[i].Cells.Cast<DataGridViewCell>().Select(c => c.Value).ToArray();
        // The row is removed and reinserted from its copied values, and the current cell follows
        // it so selection stays on the moved row.
        grid.Rows.RemoveAt(i); grid.Rows.Insert(to, values); grid.CurrentCell = grid.Rows[to].Cells[0];
    }
    private void Save()
    {
        try
        {
            grid.EndEdit();
            // If any row fails Parse, its ArgumentException message goes to the status label and
            // nothing is saved.
            var proxies = grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(Parse).ToList();
            if (proxies.Count > 200) throw new ArgumentException(StringTable.GetString021());
            // Duplicates are found by Identity ignoring case, so two identities that differ only
            // in letter case are rejected.
            if (proxies.Select(p => p.Identity).Distinct(StringComparer.OrdinalIgnoreCase).Count() != proxies.Count) throw new ArgumentException(StringTable.GetString269());
            Value = initial with { Proxies = proxies }; DialogResult = DialogResult.OK; Close();
        }
        catch (ArgumentException ex) { status.Text = ex.Message; }
    }
    private static string Cell(string column, DataGridViewRow row) => Convert.ToString(row.Cells[column].Value)?.Trim() ?? StringTable.GetString030();
}
