/*
 * Runs the main form once per Windows user, using a named mutex that includes the user name; a
 * second launch shows a message and exits.
 */
using Ixsatia.Core;
using Ixsatia.App;
using EncodedStrings;

namespace App.Activation;

internal static partial class Program
{
    [STAThread]
    private static void Main()
    {
        var mutex = new Mutex(true, StringTable.GetString245() + Environment.UserName, out var firstRun);
        try
        {
            Program.ConfigureApplication();
            if (!firstRun) { MessageBox.Show(StringTable.GetString246(), StringTable.GetString004()); return; }
            Application.Run(new MainForm());
        }
        finally
        {
            mutex?.Dispose();
        }
    }
}
