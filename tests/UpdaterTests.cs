/*
 * Covers the cases beyond a plain download: installing from a pak with no server, refusing a
 * truncated pak, updating an installed folder, repairing a hidden change, and the updater
 * replacing its own executable. Pak files and served trees come from the Python script. Install
 * steps reuse the DownloadTests helpers, and the window opens with the updater flag on an already
 * installed folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BrireLin.Tests
{
    public class UpdaterTests
    {
        static string Pak(string game, params string[] args)
        {
            string pak = Path.Combine(Ui.TempDir(), "這個谷安裝包.pak");
            // Runs the script in pak mode, packing the game tree into pak, and requires exit code
            // 0.
            Process p = Stub.Python(new[] { "--pak", pak, game }.Concat(args).ToArray());
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return pak;
        }

        // 用下載器從替身伺服器裝好 game 的內容
        static string Installed(string game)
        {
            string dir = Ui.TempDir();
            // The window is disposed before the server, so the returned folder is complete and no
            // server is left running.
            using (new Stub(game))
            using (var ui = DownloadTests.Install(dir))
                ui.WaitFor("安裝完成！");
            return dir;
        }

        static string Sha(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            return DownloadTests.Sha(b, 0, b.Length);
        }

        [Fact]
        public void OfflineInstallFromPak()
        {
            string game = Ui.TempDir(), dir = Ui.TempDir();
            DownloadTests.Write(game, "big.dat", 3 * 1024 * 1024, 5);
            DownloadTests.Write(game, "data/sub.txt", 1000, 6);
            DownloadTests.Write(game, "empty.txt", 0, 7);
            // 3145728 bytes at 1000000 per block gives four blocks, the last holding 145728 bytes.
            // No Stub runs, so every byte must come from the pak.
            using (var ui = DownloadTests.Install(dir, Pak(game, "--chunk", "1000000")))
                ui.WaitFor("安裝完成！");
            DownloadTests.AssertSameFiles(game, dir);
        }

        [Fact]
        public void PakCutShortIsRefused()
        {
            string game = Ui.TempDir();
            DownloadTests.Write(game, "game.dat", 100000, 8);
            string pak = Pak(game);
            // Drops the last 10 bytes of the pak.
            using (FileStream fs = File.OpenWrite(pak)) fs.SetLength(fs.Length - 10);
            using (var ui = DownloadTests.Install(Ui.TempDir(), pak))
                Assert.Contains("安裝包不完整", ui.WaitFor("安裝沒有完成"));
        }

        [Fact]
        public void UpdateToTheNewVersion()
        {
            string v1 = Ui.TempDir(), v2 = Ui.TempDir();
            DownloadTests.Write(v1, "same.dat", 5000, 9);
            DownloadTests.Write(v1, "changed.dat", 5000, 10);
            DownloadTests.Write(v1, "old.dat", 5000, 11);
            string dir = Installed(v1);
            // These two files exist only in the installed folder. The server lists them as
            // removed, yet the screen must count one file to delete and both must survive.
            File.WriteAllText(Path.Combine(dir, "這個谷更新器.exe"), "updater");
            File.WriteAllText(Path.Combine(dir, "這個谷版本.txt"), "第一版");
            File.Copy(Path.Combine(v1, "same.dat"), Path.Combine(v2, "same.dat"));
            DownloadTests.Write(v2, "changed.dat", 5000, 12);
            DownloadTests.Write(v2, "new/added.dat", 5000, 13);
            using (new Stub(v2, "--version", "2", "--name", "第二版", "--note", "新的內容",
                "--removed", "old.dat", "這個谷更新器.exe", "這個谷版本.txt"))
            using (var ui = new Ui(true, dir, null))
            {
                // The two downloads are changed.dat and new/added.dat; same.dat matches v1 and is
                // not counted.
                string s = ui.WaitFor("需要刪除：1 個舊檔案");
                Assert.Contains("目前版本：第一版", s);
                Assert.Contains("最新版本：第二版", s);
                Assert.Contains("新的內容", s);
                Assert.Contains("需要下載：2 個檔案", s);
                ui.Click("更新");
                ui.WaitFor("更新完成！");
            }
            DownloadTests.AssertSameFiles(v2, dir);
            Assert.False(File.Exists(Path.Combine(dir, "old.dat")));
            Assert.True(File.Exists(Path.Combine(dir, "這個谷更新器.exe")));
            Assert.True(File.Exists(Path.Combine(dir, "這個谷版本.txt")));
        }

        [Fact]
        public void RepairFindsAFileChangedInPlace()
        {
            string game = Ui.TempDir();
            byte[] data = DownloadTests.Write(game, "game.dat", 5000, 14);
            string dir = Installed(game), file = Path.Combine(dir, "game.dat");
            // Ticks since the Unix epoch, in 100 ns units. For example, 16000000001234567 becomes
            // @1600000000.1234567 for touch.
            long ticks = File.GetLastWriteTimeUtc(file).Ticks - new DateTime(1970, 1, 1).Ticks;
            File.WriteAllBytes(file, new byte[5000]);                  // 大小和修改時間都不變
            // Mono 的 SetLastWriteTimeUtc 只到微秒，用 touch 放回原本的修改時間
            Process.Start("touch", "-m -d @" + ticks / 10000000 + "." + (ticks % 10000000).ToString("D7") + " \"" + file + "\"").WaitForExit();
            using (new Stub(game))
            using (var ui = new Ui(true, dir, null))
            {
                // With the size and time unchanged, the update check finds nothing to do. Only the
                // repair, confirmed with Yes, has to restore the original bytes.
                ui.WaitFor("已是最新版本");
                ui.Click("修復遊戲");
                ui.Click("Yes", ui.Dialog("修復會重新檢查所有遊戲檔案"));
                ui.WaitFor("修復完成！");
            }
            Assert.Equal(data, File.ReadAllBytes(file));
        }

        [Fact]
        public void UpdaterReplacesItself()
        {
            string game = Ui.TempDir(), dir = Ui.TempDir(), setup = Path.Combine(Ui.TempDir(), "setup.exe");
            DownloadTests.Write(game, "game.dat", 5000, 15);
            string me = Path.Combine(dir, "這個谷更新器.exe");
            // The updater is this test run's assembly. setup.exe holds the same bytes plus "new",
            // so the two hashes differ and a finished swap can be seen.
            File.Copy(typeof(SetupForm).Assembly.Location, me);
            File.Copy(me, setup);
            File.AppendAllText(setup, "new");
            using (new Stub(game, "--setup", setup))
            {
                var psi = new ProcessStartInfo("mono", "\"" + me + "\"");
                psi.UseShellExecute = false;
                psi.EnvironmentVariables["BRIRELIN_BASEURL"] = Stub.Url;
                Process first = Process.Start(psi);
                string want = Sha(setup);
                Ui.Wait(() =>
                {
                    // Done when the executable hashes like setup.exe and no .old copy is left
                    // beside it.
                    try { return Sha(me) == want && !File.Exists(me + ".old"); }
                    catch (FileNotFoundException) { return false; }    // 舊版剛移開、新版還沒放上
                }, "更新器沒有換成新版", 60);
                Assert.True(first.WaitForExit(30000), "舊版沒有結束");
                // Once the first process has exited, the relaunched copy is found by scanning
                // numeric /proc entries for exactly one command line naming me, and that copy is
                // killed.
                int pid = Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(d => d.All(char.IsDigit))
                    .Select(int.Parse).Single(id => Cmdline(id).Contains(me));
                Process.GetProcessById(pid).Kill();
            }
        }

        static string Cmdline(int pid)
        {
            // A process can exit, or be unreadable, between listing and reading. These cases
            // return an empty string, which matches nothing.
            try { return File.ReadAllText("/proc/" + pid + "/cmdline"); }
            catch (IOException) { return ""; }
            catch (UnauthorizedAccessException) { return ""; }
        }
    }
}
