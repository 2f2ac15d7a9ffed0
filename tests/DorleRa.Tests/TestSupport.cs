/*
 * Tests run one at a time because they share DMLicense statics, isolated storage, the user
 * registry, files under ApplicationData and PATH. LicenseTest's Clean resets all of these around
 * each test. Dialogs answers modal WinForms dialogs from a timer that ticks inside their message
 * loop, recording what each shows for later assertions. Browser intercepts xdg-open, so tests can
 * read back the links the code opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DorleRa;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorleRa.Tests
{
    /// <summary>
    /// Starts and ends every test with no licence, no add-in registry values, no analytics log and
    /// DMLicense's static state as a fresh AutoCAD session has it.
    /// </summary>
    public abstract class LicenseTest : IDisposable
    {
        protected const string Program = "Electrical";
        protected static readonly DateTime ReleaseDate = new DateTime(2026, 12, 1);
        /// <summary>
        /// Expected to hold one line per analytics event. StartupTests counts them.
        /// </summary>
        protected static readonly string AnalyticsLog = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorleRa", "analytics.log");

        /// <summary>
        /// The tests write an unreadable Protection Plus licence here, and expiry must delete it.
        /// </summary>
        protected static readonly string PPLicenseFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorleRa", Program + " License.xml");

        protected LicenseTest()
        {
            Clean();
        }

        public void Dispose()
        {
            Clean();
        }

        static void Clean()
        {
            // Load runs first so that cl and pp exist for the removals below. The loop then sets
            // them back to null.
            DMLicense.Load(Program);
            // Remove saves a null code, which in the stub deletes the stored file.
            DMLicense.cl.Remove();
            DMLicense.pp.Clear();
            File.Delete(DMLicense.pp.sAppDataFloatingLicense);
            File.Delete(AnalyticsLog);
            // false means a missing key is not an error.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\DorleRa", false);
            // Each listed static goes back to its type default: false for flags, null for objects.
            // Every name must exist on DMLicense, because the result of GetField is used directly.
            foreach (string name in new[] { "cl", "pp", "session", "bLicensed", "bFloating", "IsDemo", "bUsingSafety" })
            {
                FieldInfo field = typeof(DMLicense).GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            }
        }

        protected static void WriteFile(string path, string text)
        {
            // Creates the DorleRa folder under ApplicationData if none exists yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>Stores a CryptoLicensing code as an earlier activation would have.</summary>
        protected static void StoreCode(string code)
        {
            DMLicense.Load(Program);
            DMLicense.cl.LicenseCode = code;
            // Save must succeed, so a storage failure shows up here rather than in a later
            // assertion.
            Assert.True(DMLicense.cl.Save());
        }

        protected static string StoredCode()
        {
            // A fresh CryptoLicense with the same key reads the stored file, not cl's in-memory
            // code. DMLicense.cl must already be set.
            var cl = new LogicNP.CryptoLicensing.CryptoLicense { ValidationKey = DMLicense.cl.ValidationKey };
            // Null when nothing is stored.
            return cl.Load() ? cl.LicenseCode : null;
        }
    }

    /// <summary>
    /// Answers the dialogs opened on this thread, in order, and records each one's caption and
    /// texts. A dialog with no answer left is closed, and so is recorded as unexpected.
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        readonly Queue<Action<Form>> answers;
        /// <summary>
        /// A WinForms timer ticks on this thread's message loop, which keeps running inside a modal
        /// dialog. So dialogs are answered while the code under test waits on them.
        /// </summary>
        readonly Timer timer = new Timer { Interval = 150 };
        /// <summary>
        /// The form answered last, so a form whose answer is still pending is not answered twice on
        /// the next tick.
        /// </summary>
        Form last;
        /// <summary>
        /// One entry per dialog: type name, ": ", caption, then the message and control texts on
        /// separate lines.
        /// </summary>
        public readonly List<string> Seen = new List<string>();

        public Dialogs(params Action<Form>[] answers)
        {
            this.answers = new Queue<Action<Form>>(answers);
            timer.Tick += (s, e) => Answer();
            timer.Start();
        }

        /// <summary>
        /// Callers check that this is 0 once the dialogs have closed.
        /// </summary>
        public int Left => answers.Count;

        public string All => string.Join("\n----\n", Seen);

        /// <summary>
        /// Matches a button by its visible text, searching nested controls. A missing button gives
        /// null.
        /// </summary>
        public static Action<Form> Click(string button) => form => Find<Button>(form, b => b.Text == button).PerformClick();

        /// <summary>
        /// Matches the text box by Name, not by its text.
        /// </summary>
        public static Action<Form> Type(string box, string text, string button) => form =>
        {
            Find<TextBox>(form, t => t.Name == box).Text = text;
            Click(button)(form);
        };

        void Answer()
        {
            // The last visible open form is the most recently shown one, so a nested dialog is
            // answered before the form under it. Example: activation form, then message box, then
            // the activation form again. The form is answered anew because last is by then the
            // message box.
            Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
            if (form == null || form == last)
            {
                return;
            }
            last = form;
            //<- Mono's message box draws its text itself: it is read from the form.
            object message = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(form);
            Seen.Add(form.GetType().Name + ": " + form.Text + "\n" + message + string.Join("\n", Texts(form)));
            Action<Form> answer = answers.Count > 0 ? answers.Dequeue() : f => f.Close();
            // BeginInvoke lets the tick return before the answer runs, so a click that opens
            // another modal dialog does not run inside the tick handler.
            form.BeginInvoke((Action)(() => answer(form)));
        }

        /// <summary>
        /// Depth-first: each control's text comes before its children's, and empty texts are
        /// dropped.
        /// </summary>
        static IEnumerable<string> Texts(Control control) =>
            control.Controls.Cast<Control>().SelectMany(c => new[] { c.Text }.Concat(Texts(c))).Where(t => t != "");

        /// <summary>
        /// Depth-first search in control order. Returns the first match, or null if none matches.
        /// </summary>
        static T Find<T>(Control control, Func<T, bool> match) where T : Control =>
            control.Controls.Cast<Control>().Select(c => c as T != null && match((T)c) ? (T)c : Find(c, match))
                .FirstOrDefault(c => c != null);

        public void Dispose()
        {
            // Only stops the timer. Unused answers are left for Left to report.
            timer.Dispose();
        }
    }

    /// <summary>Puts a recording xdg-open first on PATH: what DMUtil.Browse opens lands in Opened.</summary>
    public sealed class Browser : IDisposable
    {
        /// <summary>
        /// A unique folder for each Browser, so the opened file starts empty.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "dorlera-browser-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The PATH in effect when the Browser was made, restored by Dispose.
        /// </summary>
        readonly string path = Environment.GetEnvironmentVariable("PATH");

        public Browser()
        {
            Directory.CreateDirectory(dir);
            string script = Path.Combine(dir, "xdg-open");
            // The script appends its first argument to the opened file beside it, one line per
            // URL.
            File.WriteAllText(script, "#!/bin/sh\necho \"$1\" >> \"$(dirname \"$0\")/opened\"\n");
            // The script must be executable to be found on PATH.
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
            // Colon-separated, as on Unix.
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
        }

        /// <summary>What was opened, once count URLs are in (xdg-open runs on its own), sorted.</summary>
        public string[] Opened(int count)
        {
            string file = Path.Combine(dir, "opened");
            string[] lines = new string[0];
            // Polls up to 100 times, 50 ms apart (about 5 seconds), until count lines are in. On
            // timeout it returns what was read, so a short array fails the caller's equality
            // check.
            for (int i = 0; i < 100 && lines.Length < count; i++)
            {
                System.Threading.Thread.Sleep(50);
                lines = File.Exists(file) ? File.ReadAllLines(file) : lines;
            }
            return lines.OrderBy(l => l).ToArray();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", path);
            // Deletes the script and the recorded URLs.
            Directory.Delete(dir, true);
        }
    }
}
