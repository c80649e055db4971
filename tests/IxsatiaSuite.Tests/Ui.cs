using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxsatiaSuite.Tests
{
    /// <summary>Reaches a form's parts the way a user would: by field, button caption and dialog.</summary>
    internal static class Ui
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, Any).GetValue(owner);
        }

        public static object Call(object owner, string name, params object[] args)
        {
            try { return owner.GetType().GetMethod(name, Any).Invoke(owner, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        /// <summary>A click as the button raises it, whether or not its form is on screen.</summary>
        public static void Click(Button button)
        {
            Call(button, "OnClick", EventArgs.Empty);
        }

        public static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandchild in All(child)) yield return grandchild;
            }
        }

        public static T Find<T>(Control parent, string text) where T : Control
        {
            return All(parent).OfType<T>().First(control => control.Text == text);
        }

        /// <summary>
        /// Runs action on the UI thread; each modal dialog it opens is handed to answer, which must
        /// close it. Returns the dialogs' captions and texts as seen.
        /// </summary>
        public static List<string> WithDialogs(Action action, Action<Form> answer)
        {
            List<string> seen = new List<string>();
            HashSet<Form> known = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            using (Timer timer = new Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => !known.Contains(f) && f.Visible).ToList())
                    {
                        known.Add(dialog);
                        seen.Add(string.Join(" ", new[] { dialog.Text }.Concat(All(dialog).Select(c => c.Text))));
                        answer(dialog);
                    }
                };
                timer.Start();
                action();
            }
            return seen;
        }

        public static void Answer(Form dialog, DialogResult result)
        {
            dialog.DialogResult = result;
        }

        public static string TempRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "ixsatia-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            return root;
        }
    }
}
