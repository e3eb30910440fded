/*
 * Drives the real setup window through fresh installs against the local Python download server and
 * checks what lands on disk. Test files are seeded random bytes, so the expected content can be
 * kept in memory. After the install, tests compare the server's tree with the install folder and
 * search the server's stderr log for the ranges or blocks that were requested.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace BrireLin.Tests
{
    public class DownloadTests
    {
        const int MiB = 1024 * 1024;

        // 歡迎 → 選擇資料夾（填上 dir）→ 安裝
        internal static Ui Install(string dir, string pak = null)
        {
            var ui = new Ui(false, Ui.TempDir(), pak);
            ui.WaitFor("歡迎來到 這個谷！");
            ui.Click("下一步 >");
            ui.WaitFor("需要空間");
            ui.Type(Ui.DefaultFolder, dir);
            ui.Click("安裝");
            return ui;
        }

        /// <summary>
        /// The same seed always gives the same bytes. Size 0 writes an empty file, and the parent
        /// folders of path are created first.
        /// </summary>
        internal static byte[] Write(string dir, string path, int size, int seed)
        {
            var data = new byte[size];
            new Random(seed).NextBytes(data);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, path)));
            File.WriteAllBytes(Path.Combine(dir, path), data);
            return data;
        }

        internal static void AssertSameFiles(string game, string dir)
        {
            // Each file under game is compared with the same relative path in dir; the +1 drops
            // the separator after game. Files that exist only in dir are not checked.
            foreach (string f in Directory.GetFiles(game, "*", SearchOption.AllDirectories))
                Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(Path.Combine(dir, f.Substring(game.Length + 1))));
        }

        internal static string Sha(byte[] b, int offset, int count)
        {
            // Produces 64 lowercase hex digits, the form the server log shows after /b/.
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(b, offset, count).Select(x => x.ToString("x2")));
        }

        [Fact]
        public void InstallsEveryFile()
        {
            string game = Ui.TempDir(), dir = Path.Combine(Ui.TempDir(), "這個谷");
            Write(game, "big.dat", 9 * MiB + 123, 1);                  // 一個片段，要分成兩次 8 MB 下載
            Write(game, "data/sub.txt", 1000, 2);
            Write(game, "empty.txt", 0, 3);
            // With 16 MiB blocks, big.dat (9437307 bytes) fits in one block, so its second 8 MiB
            // request must appear as bytes=8388608-.
            using (var stub = new Stub(game, "--chunk", (16 * MiB).ToString()))
            {
                using (var ui = Install(dir))
                    ui.WaitFor("安裝完成！");
                Assert.Contains("bytes=" + 8 * MiB + "-", stub.Log);
            }
            AssertSameFiles(game, dir);
            Assert.True(File.Exists(Path.Combine(dir, "這個谷檔案紀錄.json")));
        }

        [Fact]
        public void ResumeFetchesOnlyTheBrokenChunk()
        {
            string game = Ui.TempDir(), dir = Ui.TempDir();
            byte[] data = Write(game, "game.dat", 2 * MiB, 4);
            byte[] part = (byte[])data.Clone();
            part[MiB + 10] ^= 0xff;                                      // 第二段壞掉
            File.WriteAllBytes(Path.Combine(dir, "game.dat.part"), part);
            using (var stub = new Stub(game, "--chunk", MiB.ToString()))
            {
                using (var ui = Install(dir))
                    ui.WaitFor("安裝完成！");
                // The first MiB of the .part file still matches, so that block must not be
                // fetched. The flipped byte at 1048586 falls in the second block, which must be
                // fetched.
                Assert.DoesNotContain("/b/" + Sha(data, 0, MiB), stub.Log);
                Assert.Contains("/b/" + Sha(data, MiB, MiB), stub.Log);
            }
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "game.dat")));
        }

        [Fact]
        public void NoServerEndsWithTheReason()
        {
            // No Stub is started, so nothing listens on the configured port.
            using (var ui = Install(Ui.TempDir()))
                Assert.Contains("連不到下載伺服器", ui.WaitFor("安裝沒有完成"));
        }
    }
}
