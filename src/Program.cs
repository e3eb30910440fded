/*
 * Starts the setup window: Main sets up outgoing network traffic, deletes an .old copy beside the
 * executable, then gives SetupForm three things: whether it runs under the updater file name, its
 * folder, and the package path if that file exists. LoadImage reads embedded images, and FileEntry
 * holds a file's path, size, hash text and chunk list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Reflection;

namespace BrireLin {
    static internal class Program {
        public const string VersionFile = "這個谷版本.txt";
        public const string RecordFile = "這個谷檔案紀錄.json";
        public const string UpdaterName = "這個谷更新器.exe";
        public const string LauncherName = "beldelix.exe";
        public const string PakName = "這個谷安裝包.pak";

        [STAThread]
        static void Main() {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 16;

            string exe = Application.ExecutablePath;
            // Any failure to delete is swallowed so startup still continues.
            try { if (File.Exists(exe + ".old")) File.Delete(exe + ".old"); } catch { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string dir = Path.GetDirectoryName(exe);
            string pak = Path.Combine(dir, PakName);
            // The name check ignores case, so a differently cased updater file name still counts;
            // a missing package passes null.
            Application.Run(new SetupForm(string.Equals(Path.GetFileName(exe), UpdaterName, StringComparison.OrdinalIgnoreCase), dir, File.Exists(pak) ? pak : null));
        }

        public static Image LoadImage(string name) {
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            // Returns null when no embedded resource has that name.
            if (s!=null) return Image.FromStream(s);
            return null;
        }
    }

    internal class FileEntry {
        public string Path;
        public long Size;
        public string Sha;
        public List<KeyValuePair<string,long>> Chunks = new List<KeyValuePair<string,long>>();
    }
}
