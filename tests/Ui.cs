/*
 * Runs a real SetupForm on its own STA thread with a message loop, and the test thread touches it
 * only through Invoke. Controls are found by their visible text through a recursive walk of the
 * control tree. Waits poll every 200 ms until a condition holds or time runs out. The base URL
 * variable is set once, before any form exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// 這些測試共用一個畫面和同一個伺服器連接埠，一次只跑一個
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrireLin.Tests
{
    // 在 STA 執行緒上開真正的 SetupForm，像使用者一樣按按鈕、改文字框、讀畫面上的字
    sealed class Ui : IDisposable
    {
        public static readonly string DefaultFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "這個谷");   // 選擇資料夾頁一開始的路徑
        public SetupForm Form;
        readonly Thread thread;

        static Ui()
        {
            Environment.SetEnvironmentVariable("BRIRELIN_BASEURL", Stub.Url);   // 整個測試都連到這台機器上的替身伺服器
        }

        public Ui(bool updater, string exeDir, string pak)
        {
            var shown = new ManualResetEventSlim();
            // Form is assigned on this thread. The test thread reads it only after Shown has
            // fired, and waits at most 30 s for that.
            thread = new Thread(() =>
            {
                Form = new SetupForm(updater, exeDir, pak);
                Form.Shown += delegate { shown.Set(); };
                Application.Run(Form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            // Runs as a background thread, so a window that never closes does not keep the test
            // process alive.
            thread.IsBackground = true;
            thread.Start();
            Assert.True(shown.Wait(30000), "視窗沒有出現");
        }

        /// <summary>
        /// Controls may only be used on the thread that created them, so every lookup runs through
        /// Invoke and its result is cast back.
        /// </summary>
        T On<T>(Form f, Func<T> get) { return (T)f.Invoke(get); }

        static IEnumerable<Control> All(Control c)
        {
            foreach (Control x in c.Controls)
            {
                yield return x;
                // Depth-first, each parent before its children, so Screen keeps this order and
                // First picks the earliest match.
                foreach (Control y in All(x)) yield return y;
            }
        }

        // 按下畫面上文字相符、可以按的按鈕（不等它做完：按鈕可能會開出對話框）
        public void Click(string text, Form f = null)
        {
            f = f ?? Form;
            Button b = null;
            Wait(() => (b = On(f, () => All(f).OfType<Button>().FirstOrDefault(x => x.Visible && x.Enabled && x.Text == text))) != null,
                "找不到按鈕「" + text + "」");
            f.BeginInvoke((MethodInvoker)b.PerformClick);
        }

        public void Type(string oldText, string newText)
        {
            // Throws if no visible text box holds exactly oldText.
            On(Form, () => All(Form).OfType<TextBox>().First(x => x.Visible && x.Text == oldText).Text = newText);
        }

        // 畫面上看得到的文字
        public string Screen
        {
            get { return On(Form, () => string.Join("\n", All(Form).Where(c => c.Visible && (c is Label || c is TextBox)).Select(c => c.Text))); }
        }

        public string WaitFor(string text, int seconds = 120)
        {
            string s = "";
            // Returns the snapshot that matched, so callers can check other lines from the same
            // moment. On timeout, the last snapshot goes into the failure message.
            if (!Wait(() => (s = Screen).Contains(text), seconds)) Assert.Fail("畫面一直沒有出現「" + text + "」：\n" + s);
            return s;
        }

        // 主視窗以外開著的對話框，而且裡面寫著這段話
        public Form Dialog(string text)
        {
            Form box = null;
            Wait(() => (box = On(Form, () => Application.OpenForms.Cast<Form>().FirstOrDefault(x => x != Form))) != null, "沒有出現對話框");
            // The text is read by reflection from the dialog's own string fields, public or not,
            // rather than from its controls.
            Assert.Contains(box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Select(x => x.GetValue(box) as string).Where(x => x != null), x => x.Contains(text));
            return box;
        }

        public static void Wait(Func<bool> ok, string why, int seconds = 60)
        {
            Assert.True(Wait(ok, seconds), why);
        }

        static bool Wait(Func<bool> ok, int seconds)
        {
            // The condition is tested before each 200 ms sleep, so a condition that is already
            // true returns at once; 60 s allows about 300 checks.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !ok(); Thread.Sleep(200))
                if (DateTime.Now > end) return false;
            return true;
        }

        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "brirelin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public void Dispose()
        {
            // If the window handle is already gone, BeginInvoke throws InvalidOperationException,
            // which is ignored. The join then waits at most 10 s.
            try { Form.BeginInvoke((MethodInvoker)Form.Close); } catch (InvalidOperationException) { }
            thread.Join(10000);
        }
    }
}
