/*
 * Starts the Python download server on a fixed local port with extra arguments and waits until it
 * reports that it is serving. It gathers the server's stderr so tests can search its log, and it
 * kills the process on dispose; the same launcher also runs the script to build pak files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace BrireLin.Tests
{
    // 啟動 stubs/download-server.py（下載伺服器的替身），用完就關掉；它的紀錄留在 Log
    sealed class Stub : IDisposable
    {
        public const int Port = 18765;
        public static readonly string Url = "http://127.0.0.1:" + Port;
        readonly Process process;
        readonly StringBuilder log = new StringBuilder();

        public Stub(params string[] args)
        {
            process = Python(new[] { "--port", Port.ToString() }.Concat(args).ToArray());
            // The handler runs on another thread, so appends and Log reads share one lock. The
            // server counts as up once "serving" shows in stderr, within 30 s.
            process.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            process.BeginErrorReadLine();
            Ui.Wait(() => Log.Contains("serving"), "替身伺服器沒有啟動", 30);
        }

        public string Log
        {
            get { lock (log) return log.ToString(); }
        }

        public static Process Python(params string[] args)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "download-server.py"))) dir = Path.GetDirectoryName(dir);
            var psi = new ProcessStartInfo("python3", string.Join(" ",
                new[] { Path.Combine(dir, "stubs", "download-server.py") }.Concat(args).Select(a => "\"" + a + "\"")));
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true;
            return Process.Start(psi);
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit(5000);
        }
    }
}
