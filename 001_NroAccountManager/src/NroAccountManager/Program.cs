/*
 * With "--self-test <path>", runs SelfTests against that full path and exits without a window.
 * With "--smoke-test <path>", runs them and then opens MainForm with that path as its output. Any
 * other arguments just open MainForm. Errors go to <path>.error.txt in the test modes and to a
 * message box otherwise, with exit code 1.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace NroAccountManager
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                if (args.Length == 2 && args[0] == "--self-test")
                {
                    SelfTests.Run(Path.GetFullPath(args[1]));
                    return 0;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                bool smokeTest = args.Length == 2 && args[0] == "--smoke-test";
                if (smokeTest)
                {
                    SelfTests.Run(Path.GetFullPath(args[1]));
                }
                string output = smokeTest ? Path.GetFullPath(args[1]) : null;
                Application.Run(new MainForm(Application.StartupPath, output, true));
                return 0;
            }
            catch (Exception ex)
            {
                if (args.Length == 2
                    && (args[0] == "--self-test" || args[0] == "--smoke-test"))
                {
                    File.WriteAllText(args[1] + ".error.txt", ex.ToString());
                }
                else
                {
                    MessageBox.Show(ex.Message, "IXSATIA V.NORRITEC", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return 1;
            }
        }
    }
}
