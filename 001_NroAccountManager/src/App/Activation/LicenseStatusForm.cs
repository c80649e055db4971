/*
 * Dialog that shows the current license state and expiry, and lets the user enter a key to
 * activate or ask for a refresh. It holds no license logic itself: the caller passes three
 * delegates, one read synchronously to fill the labels and two awaited for activation and refresh.
 * After each successful call the form rereads the status through UpdateStatus. While a call runs,
 * SetBusy disables the inputs, and any failure becomes text in the message label.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using EncodedStrings;

namespace App.Activation;

internal sealed class LicenseStatusForm : Form
{
    private readonly Func<LicenseStatus> getStatus;
    private readonly Func<string, Task> activate;
    private readonly Func<Task> refresh;
    private readonly Label statusLabel = CreateValueLabel(StringTable.GetString141());
    private readonly Label expiryLabel = CreateValueLabel(StringTable.GetString142());
    private readonly Label messageLabel = CreateValueLabel(StringTable.GetString143());
    /// <summary>
    /// The key is masked as it is typed.
    /// </summary>
    private readonly TextBox keyTextBox = new() { Name = StringTable.GetString131(), Width = 420, UseSystemPasswordChar = true };
    private readonly Button activateButton = MainForm.CreateButton(StringTable.GetString144());
    private readonly Button refreshButton = MainForm.CreateButton(StringTable.GetString145());

    /// <summary>
    /// The status labels are filled at the end of the constructor, so the dialog shows the status
    /// as soon as it opens.
    /// </summary>
    public LicenseStatusForm(Func<LicenseStatus> getStatus, Func<string, Task> activate, Func<Task> refresh)
    {
        this.getStatus = getStatus;
        this.activate = activate;
        this.refresh = refresh;
        Text = StringTable.GetString146();
        Width = 520;
        Height = 300;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = MainForm.BackgroundColor;
        ForeColor = MainForm.TextColor;
        Padding = new(24);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;

        var title = new Label { Text = StringTable.GetString147(), AutoSize = true, Font = new(StringTable.GetString087(), 15, FontStyle.Bold), ForeColor = MainForm.TextColor };

        var description = new Label
        {
            Text = StringTable.GetString148(),
            AutoSize = true,
            MaximumSize = new(440, 0),
            ForeColor = MainForm.MutedTextColor
        };

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 2,
            Padding = new(0, 12, 0, 8)
        };

        // Captions get a fixed 150-pixel column, and values fill the rest of the width.
        table.ColumnStyles.Add(new(SizeType.Absolute, 150));
        table.ColumnStyles.Add(new(SizeType.Percent, 100));
        AddRow(table, StringTable.GetString149(), statusLabel);
        AddRow(table, StringTable.GetString150(), expiryLabel);

        var keyLabel = new Label { Text = StringTable.GetString151(), AutoSize = true, ForeColor = MainForm.MutedTextColor };
        activateButton.Click += OnActivateClick;
        refreshButton.Click += OnRefreshClick;
        keyTextBox.KeyDown += OnKeyTextBoxKeyDown;
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
        buttons.Controls.AddRange([activateButton, refreshButton]);

        // Controls are stacked top to bottom in the order they are added below.
        FlowLayoutPanel content = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        content.Controls.Add(title);
        content.Controls.Add(description);
        content.Controls.Add(table);
        content.Controls.Add(keyLabel);
        content.Controls.Add(keyTextBox);
        content.Controls.Add(buttons);
        content.Controls.Add(messageLabel);
        Controls.Add(content);

        UpdateStatus();
    }

    private static Label CreateValueLabel(string name)
    {
        return new() { Name = name, AutoSize = true, MaximumSize = new(350, 0), ForeColor = MainForm.TextColor };
    }

    private static void AddRow(TableLayoutPanel table, string caption, Control value)
    {
        // RowCount is preset to 2, so the row comes from the controls already placed, two per row.
        // The first call sees 0 controls and uses row 0; the second sees 2 and uses row 1.
        var row = table.RowCount == 0 ? 0 : table.Controls.Count / 2;
        table.RowStyles.Add(new(SizeType.AutoSize));
        table.Controls.Add(new Label { Text = caption, AutoSize = true, ForeColor = MainForm.MutedTextColor }, 0, row);
        table.Controls.Add(value, 1, row);
    }

    internal void UpdateStatus()
    {
        var status = getStatus();
        // The license counts as active only when control is allowed and an expiry date is known.
        var active = status.CanControl && status.LicenseExpiresAt is not null;
        statusLabel.Text = active ? status.State == StringTable.GetString152() ? StringTable.GetString154() : StringTable.GetString153() : DescribeState(status.State);
        // When active, the remaining day count sits between a prefix and a suffix. Otherwise, one
        // text is used when no expiry is known and another when an expiry exists but the license
        // is not active.
        expiryLabel.Text = active ? $"{StringTable.GetString157()}{DaysUntil(status.LicenseExpiresAt!.Value)}{StringTable.GetString158()}" : status.LicenseExpiresAt is null ? StringTable.GetString156() : StringTable.GetString155();
        messageLabel.Text = string.IsNullOrWhiteSpace(status.Error) ? StringTable.GetString030() : StringTable.GetString159();
        messageLabel.ForeColor = Color.FromArgb(239, 142, 142);
    }

    private static string DescribeState(string state)
    {
        if (state == StringTable.GetString160())
        {
            return StringTable.GetString163();
        }

        if (state == StringTable.GetString161() || state == StringTable.GetString162())
        {
            return StringTable.GetString164();
        }

        return StringTable.GetString165();
    }

    private static int DaysUntil(DateTimeOffset expiresAt)
    {
        // Part days round up and past dates clamp to zero. For example, 1.2 days left shows 2, and
        // 3.4 days ago gives Ceiling(-3.4) = -3, which Max raises to 0.
        return Math.Max(0, (int)Math.Ceiling((expiresAt - DateTimeOffset.UtcNow).TotalDays));
    }

    private async Task ActivateAsync()
    {
        // A blank key stops here, without calling the delegate or disabling anything.
        if (string.IsNullOrWhiteSpace(keyTextBox.Text))
        {
            messageLabel.Text = StringTable.GetString289();
            return;
        }
        // Disabled buttons and key box cannot start a second activation or refresh while this one
        // is awaited.
        SetBusy(true);
        try
        {
            await activate(keyTextBox.Text.Trim());
            // The key is cleared only after the activation succeeds, so a failed key stays in the
            // box to be corrected.
            keyTextBox.Clear();
            UpdateStatus();
        }
        catch (Exception exception)
        {
            messageLabel.Text = ErrorMessages.Describe(exception);
        }
        finally
        {
            // The inputs are enabled again whether the call succeeded or threw.
            SetBusy(false);
        }
    }

    private async Task RefreshAsync()
    {
        SetBusy(true);
        try
        {
            await refresh();
            UpdateStatus();
        }
        catch (Exception)
        {
            // Unlike activation, a failed refresh shows one fixed message whatever the exception
            // was.
            messageLabel.Text = StringTable.GetString291();
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        activateButton.Enabled = !busy;
        refreshButton.Enabled = !busy;
        keyTextBox.Enabled = !busy;
        Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
    }

    /// <summary>
    /// Event handlers must return void. ActivateAsync catches exceptions from the activation call
    /// inside its own try block.
    /// </summary>
    private async void OnActivateClick(object? sender, EventArgs e)
    {
        await ActivateAsync();
    }

    private async void OnRefreshClick(object? sender, EventArgs e)
    {
        await RefreshAsync();
    }

    private async void OnKeyTextBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            // Suppressing the key press keeps Enter from reaching the text box as a keystroke.
            e.SuppressKeyPress = true;
            await ActivateAsync();
        }
    }
}
