using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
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
        /// close it. Returns the dialogs' captions and texts as seen; a failed answer closes its
        /// dialog and is thrown once action returns.
        /// </summary>
        public static List<string> WithDialogs(Action action, Action<Form> answer)
        {
            return WithDialogs(action, dialog => { answer(dialog); return Task.CompletedTask; });
        }

        public static List<string> WithDialogs(Action action, Func<Form, Task> answer)
        {
            List<string> seen = new List<string>();
            Exception failure = null;
            HashSet<Form> known = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            using (Timer timer = new Timer { Interval = 100 })
            {
                timer.Tick += async delegate
                {
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => !known.Contains(f) && f.Visible && f.Modal).ToList())
                    {
                        known.Add(dialog);
                        // A message box is seen as its text (Mono draws it from "msgbox_text"), any other dialog as its caption.
                        FieldInfo message = dialog.GetType().GetField("msgbox_text", Any);
                        seen.Add(message != null ? (string)message.GetValue(dialog) : dialog.Text);
                        try { await answer(dialog); }
                        catch (Exception e) { failure = failure ?? e; dialog.Close(); }
                    }
                };
                timer.Start();
                action();
            }
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
            return seen;
        }

        /// <summary>Runs the window's events until done says so, for at most five seconds.</summary>
        public static void Until(Func<bool> done)
        {
            for (int i = 0; i < 250 && !done(); i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        }

        public static void Answer(Form dialog, DialogResult result)
        {
            dialog.DialogResult = result;
        }

        /// <summary>
        /// Runs body on the one thread that every test's windows share, as each program keeps its
        /// windows on its main thread. Mono's WinForms posts every await's continuation to the
        /// thread that made the first window, so a window on any other thread waits for it forever.
        /// </summary>
        public static T Run<T>(Func<T> body)
        {
            T result = default(T);
            Exception failure = null;
            using (System.Threading.ManualResetEventSlim done = new System.Threading.ManualResetEventSlim())
            {
                Jobs.Add(() =>
                {
                    try { result = body(); }
                    catch (Exception e) { failure = e; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
            return result;
        }

        public static void Run(Action body)
        {
            Run<object>(() => { body(); return null; });
        }

        static readonly BlockingCollection<Action> Jobs = StartWindowThread();

        static BlockingCollection<Action> StartWindowThread()
        {
            BlockingCollection<Action> jobs = new BlockingCollection<Action>();
            System.Threading.Thread thread = new System.Threading.Thread(() => { foreach (Action job in jobs.GetConsumingEnumerable()) job(); }) { IsBackground = true };
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
            return jobs;
        }

        public static string TempRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "ixsatia-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            return root;
        }
    }
}
