/*
 * A fixed-size dialog collects a masked key and passes it, trimmed, to the callback the caller
 * supplies. Both a button click and Enter in the text box lead to SubmitAsync. SubmitAsync rejects
 * blank input and disables the button while the callback runs. It closes the dialog with
 * DialogResult.OK only when the callback completes without throwing. Any exception is described in
 * the status label, and the dialog stays open for another attempt.
 */
using EncodedStrings;

namespace App.Activation;

internal sealed class ActivationForm : Form
{
    /// <summary>
    /// Supplied by the caller; if it throws, the dialog stays open and ErrorMessages.Describe turns
    /// the exception into the status text.
    /// </summary>
    private readonly Func<string, Task> activateAsync;
    private readonly TextBox keyTextBox = new()
    {
        Name = StringTable.GetString131(),
        Width = 420,
        UseSystemPasswordChar = true
    };
    private readonly Label statusLabel = new()
    {
        AutoSize = true,
        MaximumSize = new Size(440, 0),
        ForeColor = MainForm.MutedTextColor
    };
    private readonly Button activateButton = MainForm.CreateButton(StringTable.GetString132());

    /// <summary>
    /// A non-null error replaces the default status text when the dialog first appears.
    /// </summary>
    public ActivationForm(Func<string, Task> onActivateAsync, string? error = null)
    {
        activateAsync = onActivateAsync;
        Text = StringTable.GetString133();
        Width = 520;
        Height = 220;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = MainForm.BackgroundColor;
        ForeColor = MainForm.TextColor;
        Padding = new Padding(24);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;

        var titleLabel = new Label
        {
            Text = StringTable.GetString134(),
            AutoSize = true,
            Font = new Font(StringTable.GetString087(), 14f, FontStyle.Bold),
            ForeColor = MainForm.TextColor
        };
        var descriptionLabel = new Label
        {
            Text = StringTable.GetString135(),
            AutoSize = true,
            MaximumSize = new Size(440, 0),
            ForeColor = MainForm.MutedTextColor
        };

        statusLabel.Text = error ?? StringTable.GetString030();
        activateButton.Click += OnActivateClick;
        keyTextBox.KeyDown += OnKeyTextBoxKeyDown;

        var layout = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false
        };
        layout.Controls.Add(titleLabel);
        layout.Controls.Add(descriptionLabel);
        layout.Controls.Add(keyTextBox);
        layout.Controls.Add(activateButton);
        layout.Controls.Add(statusLabel);
        Controls.Add(layout);
    }

    private async Task SubmitAsync()
    {
        // Blank or whitespace-only text never reaches the callback, and the button is left
        // enabled.
        if (string.IsNullOrWhiteSpace(this.keyTextBox.Text))
        {
            this.statusLabel.Text = StringTable.GetString289();
            return;
        }

        // Disabling the button keeps a second click from starting a parallel call while the first
        // is still awaited.
        this.activateButton.Enabled = false;
        this.statusLabel.Text = StringTable.GetString290();

        try
        {
            // Trim drops surrounding whitespace, so a key pasted as "  ABC " is passed as "ABC".
            await activateAsync(this.keyTextBox.Text.Trim());
            // Reached only on success; DialogResult is set before Close so a ShowDialog caller
            // sees OK.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception exception)
        {
            this.statusLabel.Text = ErrorMessages.Describe(exception);
        }
        finally
        {
            // Close can dispose the form, so this guard keeps the finally block from touching a
            // disposed button.
            if (!IsDisposed)
            {
                activateButton.Enabled = true;
            }
        }
    }

    private async void OnActivateClick(object? sender, EventArgs e)
    {
        await SubmitAsync();
    }

    private async void OnKeyTextBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            // Suppressing the key press keeps Enter from also being processed as a character
            // press.
            e.SuppressKeyPress = true;
            await SubmitAsync();
        }
    }
}
