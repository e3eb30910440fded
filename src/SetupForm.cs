/*
 * Installs, updates or repairs a game folder from a JSON manifest that lists each file's path,
 * size, SHA-256 and ordered chunk hashes, using a wizard of four pages (0 welcome or update check,
 * 1 install path, 2 progress, 3 result). All heavy work runs on a background thread started by
 * StartWorker: LoadManifest must run first, then MakePlan compares local files with the manifest,
 * then Install either copies chunks out of a local .pak archive or downloads them in parallel from
 * a shared job queue. After that it deletes files the manifest marks as removed, saves the record
 * of verified files and makes a desktop shortcut. Worker threads share the cancel flag, the byte
 * counters and the record dictionary, and they post every UI change back with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BrireLin
{
    /// <summary>
    /// One form holds both the UI and all worker state, so every field below may be read by the UI
    /// thread and by download threads at the same time.
    /// </summary>
    class SetupForm : Form
    {
        /// <summary>
        /// The environment variable overrides the server root; the manifest is fetched from
        /// "/manifest.json" and every blob from "/b/" plus its lowercase SHA-256.
        /// </summary>
        static readonly string BaseUrl = Environment.GetEnvironmentVariable("BRIRELIN_BASEURL") ?? "https://dorveren-download.example";
        const string UserAgent = "BrireLin/1.0";
        /// <summary>
        /// Number of download threads RunParallel starts, and also the divisor DownloadPiece uses
        /// to estimate each connection's fair share of speed.
        /// </summary>
        const int ParallelDownloads = 8;
        /// <summary>
        /// Each chunk is split into ranged requests of at most this size; for example a 20 MiB
        /// chunk becomes three jobs of 8, 8 and 4 MiB.
        /// </summary>
        const long PieceSize = 8L * 1024 * 1024;

        static readonly Color Orange = Color.FromArgb(226, 128, 24);
        static readonly Color DarkOrange = Color.FromArgb(156, 82, 14);
        static readonly Color Cream = Color.FromArgb(255, 245, 226);
        static readonly Color TextColor = Color.FromArgb(72, 52, 34);

        /// <summary>
        /// In updater mode page 0 is the update check instead of the welcome text, the path page is
        /// skipped and the repair button is shown.
        /// </summary>
        readonly bool updaterMode;
        /// <summary>
        /// Current wizard page. Report only draws while it is 2, and OnFormClosing only asks for
        /// confirmation on page 2; SelfUpdate sets it to -1 so closing skips the prompt.
        /// </summary>
        int page;

        /// <summary>
        /// Every entry from the manifest; plan (below) is the subset MakePlan found missing,
        /// wrong-sized or failing its hash.
        /// </summary>
        List<FileEntry> files;
        List<FileEntry> plan;
        long totalSize;   // 進度用的總大小
        long planBytes;   // 實際要下載的大小
        /// <summary>
        /// Filled from the manifest's "setup" object; while the hash stays empty or the size is not
        /// positive, SelfUpdate does nothing.
        /// </summary>
        long setupSize = 0; string setupSha = "";
        /// <summary>
        /// Set by OnFormClosing and polled by every loop here; volatile so worker threads see the
        /// change without locking.
        /// </summary>
        volatile bool cancel;
        Thread worker;
        /// <summary>
        /// Read by BuildFinish to choose the success or failure text; set by Install before it
        /// switches to page 3.
        /// </summary>
        bool finishedOk;
        bool fullVerify = false;            // 使用者選擇「修復」：重新驗證所有檔案
        bool checkDone = false;             // 已完成更新檢查（清單可沿用）
        /// <summary>
        /// removed holds manifest paths already filtered of ".." and rooted forms; toDelete is the
        /// part of it MakePlan found on disk that DeleteRemoved will remove.
        /// </summary>
        List<string> removed = new List<string>();
        List<string> toDelete = new List<string>();
        string manifestVersion = "";
        string latestName = "";
        string latestNote = "";
        string localName = "";

        /// <summary>
        /// Any of these images may be null, and each drawing site checks for that before use.
        /// </summary>
        readonly Image side = Program.LoadImage("side.jpg");
        readonly Image head = Program.LoadImage("head.png");
        readonly Image logo = Program.LoadImage("logo.png");

        /// <summary>
        /// The right-hand area that ShowPage clears and refills for each page; the bottom button
        /// panel stays across pages.
        /// </summary>
        readonly Panel content = new Panel();
        readonly Button btnBack = new Button();
        readonly Button btnNext = new Button();
        readonly Button btnCancel = new Button();
        readonly Button btnRepair = new Button();
        /// <summary>
        /// Reused across pages, so the chosen path survives going back and forth and is read later
        /// by the worker thread.
        /// </summary>
        readonly TextBox txtPath = new TextBox();
        readonly Label lblSpace = new Label();
        readonly ProgressBar bar = new ProgressBar();
        readonly Label lblStatus = new Label();
        readonly Label lblDetail = new Label();
        readonly CheckBox chkFinish = new CheckBox();

        // 安裝包解壓縮模式
        readonly string pakPath;
        long pakDataStart;                  // .pak 內資料區的起始位置
        // 更新檢查頁
        Label lblCurrent, lblLatest, lblNeed;
        TextBox txtNote;

        // 多執行緒下載的進度
        readonly object recordLock = new object();
        /// <summary>
        /// Maps a manifest path to [sha, length, last-write ticks]. LoadRecord replaces the whole
        /// dictionary; recordLock keeps FinishFile's rename, record update and save as one step
        /// across download threads.
        /// </summary>
        Dictionary<string, object> record = new Dictionary<string, object>();  // 已驗證過的檔案記錄
        /// <summary>
        /// doneBytes also counts chunks found valid before downloading, so progress starts from
        /// what is already on disk; sessionBytes counts only bytes moved in this run and drives the
        /// speed. Both are changed only through Interlocked.
        /// </summary>
        long doneBytes, sessionBytes;
        DateTime started;
        /// <summary>
        /// The first exception raised by any download thread; the others stop when they see it, and
        /// Install rethrows it once all threads have been joined.
        /// </summary>
        Exception failure;
        string lastError = "";
        string currentFile = "";
        /// <summary>
        /// Time of the last progress repaint; plain updates within 200 ms of it are dropped.
        /// </summary>
        DateTime lastReport = DateTime.MinValue;
        int filesDone;
        /// <summary>
        /// Total outstanding piece jobs across all chunks, guarded by the jobs lock; workers exit
        /// once it reaches zero with an empty queue.
        /// </summary>
        int pending;                        // 還沒完成的片段數

        // ---------- 版面 ----------

        public SetupForm(bool updater, string exeDir, string pak)
        {
            // Three modes come from the two arguments: updater, offline .pak install (pak path not
            // null) or network download.
            updaterMode = updater;
            pakPath = pak;
            Text = updater ? "這個谷 更新器" : (pak != null ? "這個谷 離線安裝" : "這個谷 下載器");
            Font = new Font("Microsoft JhengHei UI", 9.75f);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(720, 460);
            BackColor = Color.White;
            // An icon that cannot be extracted is ignored so the form still opens.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // The left 240 pixels are left free for the cover image drawn in OnPaint.
            content.SetBounds(240, 0, 480, 400);
            content.BackColor = Color.White;
            Controls.Add(content);

            // 底部按鈕列
            var bottom = new Panel();
            bottom.SetBounds(240, 400, 480, 60);
            bottom.BackColor = Cream;
            Controls.Add(bottom);
            StyleButton(btnRepair, "修復遊戲", false);
            StyleButton(btnBack, "< 上一步", false);
            StyleButton(btnNext, "下一步 >", true);
            StyleButton(btnCancel, "取消", false);
            btnRepair.SetBounds(14, 14, 100, 32);
            btnBack.SetBounds(170, 14, 90, 32);
            btnNext.SetBounds(266, 14, 100, 32);
            btnCancel.SetBounds(376, 14, 90, 32);
            bottom.Controls.Add(btnRepair);
            bottom.Controls.Add(btnBack);
            bottom.Controls.Add(btnNext);
            bottom.Controls.Add(btnCancel);
            // Back always goes one page down; ShowPage shows it only on page 1 of the installer,
            // so it can only return to the welcome page.
            btnBack.Click += delegate { ShowPage(page - 1); };
            btnNext.Click += delegate { OnNext(); };
            btnCancel.Click += delegate { Close(); };
            btnRepair.Click += delegate { OnRepair(); };

            // The updater works on the folder it is run from; the installer proposes a game folder
            // on the desktop.
            txtPath.Text = updater ? exeDir : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "這個谷");

            // In updater mode this at once starts the background update check through BuildCheck.
            ShowPage(0);
        }

        /// <summary>
        /// Draws the cover image stretched into the 240 by 460 left strip and a one-pixel divider
        /// at x = 239.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // 左側封面
            if (side != null) g.DrawImage(side, new Rectangle(0, 0, 240, 460));
            // 右側區域與左側區域的分隔線
            using (Pen p = new Pen(Color.FromArgb(240, 214, 170)))
                g.DrawLine(p, 239, 0, 239, 460);
        }

        /// <summary>
        /// The primary style (orange fill, white text) is used only for the Next button; all other
        /// buttons get the white outlined style.
        /// </summary>
        static void StyleButton(Button b, string text, bool primary)
        {
            b.Text = text;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = primary ? DarkOrange : Color.FromArgb(226, 190, 140);
            b.BackColor = primary ? Orange : Color.White;
            b.ForeColor = primary ? Color.White : Color.FromArgb(112, 64, 20);
            b.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Labels go into the content panel, so the next ShowPage call removes them along with the
        /// rest of the page.
        /// </summary>
        Label AddLabel(string text, int x, int y, int w, int h, float size, bool bold, Color color)
        {
            var l = new Label();
            l.Text = text;
            l.SetBounds(x, y, w, h);
            l.Font = new Font("Microsoft JhengHei UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
            l.ForeColor = color;
            l.BackColor = Color.Transparent;
            content.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Adds the 70-pixel cream title band at the top of a page, with the small head image at
        /// its right when that image loaded.
        /// </summary>
        void AddHeader(string title, string sub)
        {
            var header = new Panel();
            header.SetBounds(0, 0, 480, 70);
            header.BackColor = Cream;
            content.Controls.Add(header);
            var t = new Label();
            t.Text = title;
            t.SetBounds(24, 12, 340, 26);
            t.Font = new Font("Microsoft JhengHei UI", 13f, FontStyle.Bold);
            t.ForeColor = DarkOrange;
            header.Controls.Add(t);
            var s = new Label();
            s.Text = sub;
            s.SetBounds(26, 40, 360, 22);
            s.ForeColor = Color.FromArgb(140, 100, 60);
            header.Controls.Add(s);
            if (head != null)
            {
                var pb = new PictureBox();
                pb.Image = head;
                pb.SizeMode = PictureBoxSizeMode.Zoom;
                pb.SetBounds(392, 8, 76, 56);
                pb.BackColor = Cream;
                header.Controls.Add(pb);
            }
        }

        /// <summary>
        /// Every page starts from the same button state, which the Build methods then change; any
        /// page number of 3 or above shows the result page.
        /// </summary>
        void ShowPage(int p)
        {
            page = p;
            content.Controls.Clear();
            // Back exists only on the path page of the installer; in the updater the path is
            // fixed.
            btnBack.Visible = !updaterMode && p == 1;
            btnRepair.Visible = updaterMode && p == 0;
            btnNext.Visible = true;
            btnNext.Enabled = true;
            btnCancel.Visible = true;
            btnCancel.Enabled = true;
            // On the update check the cancel button reads "close", since nothing has started there
            // yet.
            btnCancel.Text = (updaterMode && p == 0) ? "關閉" : "取消";

            if (p == 0)
            {
                if (updaterMode) BuildCheck(); else BuildWelcome();
            }
            else if (p == 1) BuildPath();
            else if (p == 2) BuildInstall();
            else BuildFinish();
        }

        /// <summary>
        /// The welcome text depends on whether a .pak archive was passed in, because that mode
        /// needs no network.
        /// </summary>
        void BuildWelcome()
        {
            if (logo != null)
            {
                var pb = new PictureBox();
                pb.Image = logo;
                pb.SizeMode = PictureBoxSizeMode.Zoom;
                pb.SetBounds(90, 24, 300, 190);
                content.Controls.Add(pb);
            }
            AddLabel("歡迎來到 這個谷！", 40, 226, 400, 32, 15f, true, DarkOrange);

            if (pakPath != null)
            {
                AddLabel("找到安裝包「這個谷安裝包.pak」。\r\n"
                    + "這個安裝程式會把遊戲解壓縮到你選擇的資料夾，\r\n"
                    + "不需要連上網路（約 20 GB）。\r\n\r\n"
                    + "裝完之後可以把安裝包刪掉，之後的更新用「這個谷更新器」。\r\n\r\n"
                    + "按「下一步」繼續。", 42, 266, 420, 130, 9.75f, false, TextColor);
            }
            else
            {
                AddLabel("這個下載器會從網路下載遊戲檔案（約 1.5 GB），\r\n並安裝到你選擇的資料夾。\r\n"
                    + "\r\n下載途中如果斷線，重新執行下載器並選同一個資料夾，\r\n"
                    + "已經下載好的部分不會重抓。\r\n\r\n按「下一步」繼續。", 42, 266, 420, 130, 9.75f, false, TextColor);
            }
            // Restores the label, since pages 1 and 3 rename the same Next button.
            btnNext.Text = "下一步 >";
        }

        void BuildPath()
        {
            AddHeader("選擇安裝位置", "遊戲會安裝到下面這個資料夾");
            AddLabel("安裝到：", 26, 96, 200, 22, 9.75f, false, TextColor);
            txtPath.SetBounds(28, 122, 336, 26);
            content.Controls.Add(txtPath);
            var browse = new Button();
            StyleButton(browse, "瀏覽…", false);
            browse.SetBounds(372, 120, 84, 30);
            // The chosen folder gets the game subfolder added, so picking a drive root still
            // installs into its own folder.
            browse.Click += delegate
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "選擇要安裝 這個谷 的位置（會在裡面建立「這個谷」資料夾）";
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        txtPath.Text = Path.Combine(dlg.SelectedPath, "這個谷");
                }
            };
            content.Controls.Add(browse);

            lblSpace.SetBounds(28, 166, 430, 60);
            lblSpace.ForeColor = Color.FromArgb(140, 100, 60);
            content.Controls.Add(lblSpace);
            // The free-space label follows every edit of the path.
            txtPath.TextChanged += delegate { UpdateSpace(); };
            UpdateSpace();

            AddLabel("提示：路徑可以有中文。安裝到桌面不需要系統管理員權限。\r\n"
                + "裝完後桌面會有「這個谷」捷徑；之後遊戲會自己更新，不用再跑下載器。",
                28, 236, 430, 50, 9f, false, Color.Gray);
            btnNext.Text = "安裝";
        }

        /// <summary>
        /// Shows the fixed size estimate plus the free space on the path's drive; a path that
        /// cannot be parsed or a missing drive just drops the free-space line.
        /// </summary>
        void UpdateSpace()
        {
            string need = "需要空間：約 1.6 GB";
            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(txtPath.Text));
                var drv = new DriveInfo(root);
                lblSpace.Text = need + "\r\n" + root + " 可用空間：" + FormatSize(drv.AvailableFreeSpace);
            }
            catch { lblSpace.Text = need; }
        }

        /// <summary>
        /// Builds the update page with Next and Repair disabled; CheckWork enables them once the
        /// plan is known. checkDone and fullVerify are reset so a previous repair choice does not
        /// carry over.
        /// </summary>
        void BuildCheck()
        {
            AddHeader("檢查更新", "這個谷 更新器：保持遊戲在最新版本");
            lblCurrent = AddLabel("目前版本：" + ReadLocalName(), 28, 88, 420, 22, 10.5f, false, TextColor);
            lblLatest = AddLabel("最新版本：檢查中…", 28, 112, 420, 22, 10.5f, true, DarkOrange);
            AddLabel("更新內容：", 28, 142, 200, 20, 9.75f, false, TextColor);
            txtNote = new TextBox();
            txtNote.Multiline = true;
            txtNote.ReadOnly = true;
            txtNote.ScrollBars = ScrollBars.Vertical;
            txtNote.BackColor = Color.FromArgb(255, 252, 246);
            txtNote.SetBounds(28, 164, 428, 150);
            content.Controls.Add(txtNote);
            lblNeed = AddLabel("", 28, 324, 430, 60, 9.75f, false, Color.FromArgb(140, 100, 60));
            btnNext.Text = "更新";
            btnNext.Enabled = false;
            btnRepair.Enabled = false;
            checkDone = false;
            fullVerify = false;

            // The check never rehashes files the record already vouches for (verifyAll is false).
            StartWorker(delegate { CheckWork(false); });
        }

        // 本機「這個谷版本.txt」的版本名稱
        string ReadLocalName()
        {
            try
            {
                // Only the first line of the version file is used, trimmed; a missing or
                // unreadable file gives an empty name, shown as unknown.
                string[] lines = File.ReadAllLines(Path.Combine(txtPath.Text, Program.VersionFile));
                localName = (lines.Length > 0) ? lines[0].Trim() : "";
            }
            catch { localName = ""; }
            return (localName == "") ? "（未知）" : localName;
        }

        // 更新器按「修復」：重新驗證所有檔案（約 20 GB）
        void OnRepair()
        {
            DialogResult r = MessageBox.Show(this,
                "修復會重新檢查所有遊戲檔案（約 20 GB），需要幾分鐘，\r\n壞掉或不見的檔案會重新下載。要開始嗎？",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;
            fullVerify = true;
            ShowPage(2);
        }

        /// <summary>
        /// Runs on the worker thread. It loads the manifest, lets the updater replace itself if
        /// needed, shows the version and notes, builds the plan and then enables the buttons. Each
        /// UI change is posted with BeginInvoke.
        /// </summary>
        void CheckWork(bool verifyAll)
        {
            try
            {
                LoadManifest();
                // When SelfUpdate returns true a new copy has been started (or the download was
                // cancelled), and this form is closing.
                if (SelfUpdate()) return;   // 自己換好了新版，已重新啟動
                this.BeginInvoke((MethodInvoker)delegate
                {
                    lblLatest.Text = "最新版本：" + (latestName == "" ? manifestVersion : latestName);
                    // Every line ending is turned into a bare LF and then into CRLF, so notes with
                    // either style show as separate lines in the multiline TextBox.
                    txtNote.Text = (latestNote == "" ? "（沒有說明）" : latestNote).Replace("\r\n", "\n").Replace("\n", "\r\n");
                    lblNeed.Text = "正在比對本機檔案…";
                });
                MakePlan(txtPath.Text, verifyAll, delegate(string msg)
                {
                    this.BeginInvoke((MethodInvoker)delegate { lblNeed.Text = msg; });
                });
                // After cancel the form is closing, so no results are posted to it.
                if (cancel) return;
                this.BeginInvoke((MethodInvoker)delegate
                {
                    checkDone = true;
                    btnRepair.Enabled = true;
                    btnNext.Enabled = true;
                    // Nothing to download or delete, so Next becomes "start game" and OnNext
                    // launches instead of going to page 2.
                    if (plan.Count == 0 && toDelete.Count == 0)
                    {
                        lblNeed.Text = "已是最新版本，所有檔案都完整。";
                        btnNext.Text = "啟動遊戲";
                    }
                    else
                    {
                        // With 3 files totalling 1.5 GiB and 2 stale files this shows both lines,
                        // split by CRLF; with only deletions the download part is left out.
                        lblNeed.Text = (plan.Count > 0 ? "需要下載：" + plan.Count + " 個檔案，約 " + FormatSize(planBytes) + "。" : "")
                            + (toDelete.Count > 0 ? (plan.Count > 0 ? "\r\n" : "") + "需要刪除：" + toDelete.Count + " 個舊檔案。" : "");
                        btnNext.Text = "更新";
                    }
                });
            }
            catch (Exception ex)
            {
                // A failed check still lets the player start the game. checkDone stays false, so
                // OnNext launches instead of installing.
                if (cancel) return;
                this.BeginInvoke((MethodInvoker)delegate
                {
                    lblLatest.Text = "最新版本：無法取得";
                    lblNeed.Text = ex.Message;
                    btnRepair.Enabled = true;
                    btnNext.Enabled = true;
                    btnNext.Text = "啟動遊戲";
                    checkDone = false;
                });
            }
        }

        // ---------- 更新器自己的更新 ----------

        bool SelfUpdate()
        {
            if (setupSha == "" || setupSize <= 0) return false;
            foreach (string a in Environment.GetCommandLineArgs())
                if (a == "--no-selfupdate") return false;   // 剛從換檔動作重啟：別再換一次
            string me = Application.ExecutablePath;
            // The running file's SHA-256 already equals the manifest's, so no update is needed.
            if (Hex(HashFile(me)) == setupSha) return false;      // 已經是最新版

            this.BeginInvoke((MethodInvoker)delegate { lblNeed.Text = "正在更新「這個谷更新器」本身…"; });
            // 下載到旁邊的暫存檔，再換掉自己，然後用新版重新啟動。
            string tmp = me + ".new";
            // DownloadChunk fetches the whole setup blob from offset 0 and checks its hash before
            // returning.
            using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.ReadWrite))
                DownloadChunk(fs, 0, setupSha, setupSize);
            if (cancel) { try { File.Delete(tmp); } catch { } return true; }

            // The running file is moved to ".old" and the new file takes its name. A leftover
            // ".old" from an earlier swap is deleted first, because File.Move throws when the
            // destination exists.
            string old = me + ".old";
            if (File.Exists(old)) File.Delete(old);
            File.Move(me, old);
            File.Move(tmp, me);
            System.Diagnostics.Process.Start(me);           // 不帶 --no-selfupdate：讓新版也確認一次有沒有下一版
            this.BeginInvoke((MethodInvoker)delegate { page = -1; Close(); });   // page -1：關閉時不再詢問
            return true;
        }

        // ---------- 安裝 ----------

        void StartWorker(ThreadStart work)
        {
            cancel = false;
            worker = new Thread(work);
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Builds the progress page and starts Install. The path and the reuse and verify choices
        /// are read here on the UI thread and passed in as values.
        /// </summary>
        void BuildInstall()
        {
            if (updaterMode)
                AddHeader(fullVerify ? "正在修復 這個谷" : "正在更新 這個谷", "請稍候，完成前不要關閉這個視窗");
            else if (pakPath != null)
                AddHeader("正在解壓縮 這個谷", "請稍候，完成前不要關閉這個視窗");
            else
                AddHeader("正在安裝 這個谷", "請稍候，下載完成前不要關閉這個視窗");
            lblStatus.SetBounds(28, 100, 430, 24);
            lblStatus.ForeColor = TextColor;
            content.Controls.Add(lblStatus);
            bar.SetBounds(28, 130, 428, 26);
            bar.Minimum = 0;
            // The bar runs from 0 to 1000 so Report can show tenths of a percent.
            bar.Maximum = 1000;
            bar.Value = 0;
            content.Controls.Add(bar);
            lblDetail.SetBounds(28, 166, 430, 90);
            lblDetail.ForeColor = Color.FromArgb(130, 100, 70);
            content.Controls.Add(lblDetail);
            btnNext.Enabled = false;
            btnNext.Text = "下一步 >";

            lblStatus.Text = "正在取得檔案清單…";
            lblDetail.Text = "";
            // Trimmed here, on the UI thread, so the worker gets a fixed string.
            string dir = txtPath.Text.Trim();
            bool reuse = updaterMode && checkDone && !fullVerify;  // 已算過的清單沿用，不用重算一次 20 GB
            bool verify = fullVerify;
            StartWorker(delegate { Install(dir, reuse, verify); });
        }

        /// <summary>
        /// Resets the window title that Report had changed to a percentage, then shows success or
        /// lastError.
        /// </summary>
        void BuildFinish()
        {
            Text = updaterMode ? "這個谷 更新器" : "這個谷 下載器";
            string t = finishedOk ? (updaterMode ? (fullVerify ? "修復完成！" : "更新完成！") : "安裝完成！") : (updaterMode ? "更新沒有完成" : "安裝沒有完成");
            string body = finishedOk
                ? (updaterMode ? "這個谷已更新到 " + (latestName == "" ? manifestVersion : latestName) + "。"
                   : ("這個谷已經安裝到：\r\n" + txtPath.Text + "\r\n\r\n桌面已建立「這個谷」捷徑，點兩下就能開始遊戲。\r\n之後遊戲會自己更新，這個下載器可以刪掉。"))
                : (lastError + "\r\n\r\n" + (updaterMode ? "請重新開啟更新器再試一次。" : "重新執行下載器並選同一個資料夾，會從中斷的地方繼續。"));
            AddLabel(t, 40, 150, 400, 36, 16f, true, finishedOk ? DarkOrange : Color.Firebrick);
            AddLabel(body, 42, 196, 420, 130, 9.75f, false, TextColor);
            if (head != null)
            {
                var pb = new PictureBox();
                pb.Image = head;
                pb.SizeMode = PictureBoxSizeMode.Zoom;
                pb.SetBounds(180, 40, 120, 90);
                content.Controls.Add(pb);
            }
            chkFinish.Text = "立刻開始遊戲";
            chkFinish.Checked = true;
            chkFinish.SetBounds(42, 340, 300, 26);
            // The "start game now" checkbox only appears after success, and OnNext also checks
            // finishedOk before launching.
            chkFinish.Visible = finishedOk;
            content.Controls.Add(chkFinish);
            btnBack.Visible = false;
            btnCancel.Visible = false;
            btnNext.Text = "完成";
        }

        // ---------- 下一步 / 完成 ----------

        void OnNext()
        {
            if (page == 0)
            {
                if (!updaterMode) { ShowPage(1); return; }
                if (checkDone && plan != null && (plan.Count > 0 || toDelete.Count > 0))
                { ShowPage(2); return; }                      // 有需要下載／刪除的檔案才安裝
                LaunchGame();
                Close();
                return;
            }
            if (page == 1)
            {
                string p = txtPath.Text.Trim();
                // GetFullPath turns a relative path into an absolute one, and a path it rejects
                // keeps the user on this page.
                try { p = Path.GetFullPath(p); }
                catch { MessageBox.Show(this, "路徑不正確，請重新選擇。", Text); return; }
                txtPath.Text = p;
                ShowPage(2);
            }
            else if (page == 3)
            {
                if (finishedOk && chkFinish.Checked) LaunchGame();
                Close();
            }
        }

        /// <summary>
        /// Starts the game executable with the install folder as working directory, or opens the
        /// folder in Explorer if the executable is missing; a launch that fails is ignored.
        /// </summary>
        void LaunchGame()
        {
            string exe = Path.Combine(txtPath.Text, "這個谷.exe");
            try
            {
                if (File.Exists(exe)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { WorkingDirectory = txtPath.Text });
                else System.Diagnostics.Process.Start("explorer.exe", "\"" + txtPath.Text + "\"");
            }
            catch { }
        }

        // ---------- 關閉視窗 ----------

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (page == 2 && worker != null && worker.IsAlive)
            {
                string msg = updaterMode ? "確定要中止更新嗎？\r\n下次開啟更新器會接著下載。" :
                    "確定要中止安裝嗎？\r\n已下載的部分會保留，下次選同一個資料夾會接著下載。";
                if (MessageBox.Show(this, msg, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                { e.Cancel = true; return; }
            }
            cancel = true;
            if (worker != null && worker.IsAlive) worker.Join(3000);
            base.OnFormClosing(e);
        }

        // ---------- 安裝流程 ----------

        void Install(string dir, bool reusePlan, bool verifyAll)
        {
            try
            {
                // Reused only in updater mode after a completed check without repair, which saves
                // hashing the whole game a second time.
                if (!reusePlan)
                {
                    LoadManifest();
                    Directory.CreateDirectory(dir);
                    MakePlan(dir, verifyAll, delegate(string msg) { Report(msg); });
                }
                if (cancel) return;
                // 估計還需要的磁碟空間（已存在的 .part 與檔案不算）
                long need = 0;
                foreach (FileEntry f in plan)
                {
                    string target = Target(dir, f);
                    long part = File.Exists(target + ".part") ? new FileInfo(target + ".part").Length : 0;
                    long whole = File.Exists(target) ? new FileInfo(target).Length : 0;
                    need += Math.Max(0, f.Size - part - whole);
                }
                DriveInfo drv = new DriveInfo(Path.GetPathRoot(dir));
                // A further 200 MiB of free space is kept beyond the estimate.
                if (drv.AvailableFreeSpace < need + 200L * 1024 * 1024)
                    throw new Exception("磁碟空間不足：需要約 " + FormatSize(need) + "，"
                        + drv.Name + " 只剩 " + FormatSize(drv.AvailableFreeSpace) + "。");
                started = DateTime.Now;
                doneBytes = 0;
                sessionBytes = 0;
                // At least 1, so the percentage sums in Report never divide by zero when the plan
                // is empty.
                totalSize = Math.Max(1, planBytes);
                if (pakPath != null) ExtractFromPak(dir);
                else RunParallel(dir);
                if (cancel) return;
                // Download-thread errors are only recorded in failure, so they are rethrown here
                // to reach the catch below.
                if (failure != null) throw failure;
                // Old files are deleted only after every new file is in place, so a failed run
                // leaves the previous install as complete as it was.
                DeleteRemoved(dir);
                SaveRecord(dir);
                CreateShortcut(dir);
                finishedOk = true;
            }
            catch (Exception ex)
            {
                if (cancel) return;
                lastError = "錯誤：" + ex.Message;
                finishedOk = false;
            }
            // After cancel the form is closing, so the result page is not shown.
            if (!cancel) this.BeginInvoke((MethodInvoker)delegate { ShowPage(3); });
        }

        /// <summary>
        /// Manifest paths use '/', which is changed to the local separator under the install
        /// folder.
        /// </summary>
        static string Target(string dir, FileEntry f)
        {
            return Path.Combine(dir, f.Path.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// In .pak mode the manifest comes from the archive. Otherwise up to four downloads are
        /// tried, sleeping 2, 4, 6 and 8 seconds after failures. The parsed manifest replaces files
        /// and removed, and fills the version, note and setup fields.
        /// </summary>
        void LoadManifest()
        {
            string json = null;
            Exception last = null;
            if (pakPath != null) json = ReadPakManifest();
            for (int attempt = 0; attempt < 4 && json == null; attempt++)
            {
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.Headers[HttpRequestHeader.UserAgent] = UserAgent;
                        wc.Encoding = System.Text.Encoding.UTF8;
                        // The tick count makes every request URL different, so no earlier copy of
                        // the manifest can be returned.
                        json = wc.DownloadString(BaseUrl + "/manifest.json?t=" + DateTime.UtcNow.Ticks);
                    }
                }
                catch (Exception ex)
                {
                    last = ex;
                    // Once cancelled, the error is passed up at once instead of waiting for the
                    // next attempt.
                    if (cancel) throw;
                    Thread.Sleep(2000 * (attempt + 1));
                }
            }
            if (json == null) throw new Exception("連不到下載伺服器（" + (last == null ? "" : last.Message) + "），請檢查網路後重試。");

            JavaScriptSerializer js = new JavaScriptSerializer();
            js.MaxJsonLength = int.MaxValue;
            // The parsed manifest must be an object with "version" and "files"; a missing key or
            // an unexpected type throws, which ends the check or install with an error.
            var root = (Dictionary<string, object>)js.DeserializeObject(json);
            manifestVersion = Convert.ToString(root["version"]);
            latestName = root.ContainsKey("versionName") ? Convert.ToString(root["versionName"]) : "";
            latestNote = root.ContainsKey("note") ? Convert.ToString(root["note"]) : "";
            if (root.ContainsKey("setup"))
            {
                var su = (Dictionary<string, object>)root["setup"];
                setupSha = Convert.ToString(su["sha256"]);
                setupSize = Convert.ToInt64(su["size"]);
            }
            removed = new List<string>();
            if (root.ContainsKey("removed"))
                foreach (object o in (object[])root["removed"])
                {
                    string rp = Convert.ToString(o);
                    // Entries with ".." or a rooted form are quietly dropped, so the delete list
                    // can never reach outside the install folder.
                    if (!rp.Contains("..") && !Path.IsPathRooted(rp)) removed.Add(rp);
                }
            files = new List<FileEntry>();
            foreach (object ro in (object[])root["files"])
            {
                var m = (Dictionary<string, object>)ro;
                var f = new FileEntry();
                f.Path = Convert.ToString(m["p"]);
                f.Size = Convert.ToInt64(m["size"]);
                f.Sha = Convert.ToString(m["sha256"]);
                // Unlike the delete list, a bad path in the file list rejects the whole manifest.
                if (f.Path.Contains("..") || Path.IsPathRooted(f.Path)) throw new Exception("檔案清單有不合法的路徑");
                // Each chunk is a [hash, size] pair. Chunks are stored in file order, so a chunk's
                // offset is the sum of the sizes before it.
                foreach (object ch in (object[])m["chunks"])
                {
                    var pair = (object[])ch;
                    f.Chunks.Add(new KeyValuePair<string, long>(Convert.ToString(pair[0]), Convert.ToInt64(pair[1])));
                }
                files.Add(f);
            }
        }

        // 比對本機與清單，決定哪些檔案要下載（已完整而且校驗碼相符的檔案會沿用）
        void MakePlan(string dir, bool verifyAll, Action<string> progress)
        {
            LoadRecord(dir);
            plan = new List<FileEntry>();
            planBytes = 0;
            for (int i = 0; i < files.Count; i++)
            {
                if (cancel) return;
                FileEntry f = files[i];
                string target = Target(dir, f);
                bool ok = false;
                if (File.Exists(target))
                {
                    FileInfo fi = new FileInfo(target);
                    if (fi.Length == f.Size)
                    {
                        // A record match skips reading the file, so an ordinary update check costs
                        // only metadata reads.
                        if (!verifyAll && RecordMatches(f, fi)) ok = true;   // 上次驗證過、檔案沒被改動過
                        else
                        {
                            progress("正在檢查檔案：" + f.Path + "（" + (i + 1) + "/" + files.Count + "）");
                            // A file that hashes correctly is added to the record, so the next
                            // check can trust it without reading it again.
                            if (Hex(HashFile(target)) == f.Sha) { ok = true; Remember(dir, f); }
                        }
                    }
                }
                // A file of the wrong size is planned without hashing, since it cannot match.
                if (!ok) { plan.Add(f); planBytes += f.Size; }
            }

            // 伺服器已沒有的檔案對新版本沒用處，要刪掉
            // 安全規則：只刪「刪除清單裡有、檔案清單裡沒有、而且磁碟上有」的檔案；
            // 更新器自己、版本檔與紀錄檔一律不動。
            toDelete = new List<string>();
            // Matching ignores case, as Windows paths do, so a removed entry that differs only in
            // case from a current file is kept.
            var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FileEntry f in files) have.Add(f.Path);
            foreach (string rp in removed)
            {
                string rname = Path.GetFileName(rp);
                if (have.Contains(rp)) continue;                                  // 檔案清單裡又有：別刪
                // Files named like the updater, the version file or the record file are never
                // deleted, whatever folder the manifest puts them in.
                if (string.Equals(rname, Program.UpdaterName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(rname, Program.VersionFile, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(rname, Program.RecordFile, StringComparison.OrdinalIgnoreCase)) continue;
                if (File.Exists(Path.Combine(dir, rp.Replace('/', Path.DirectorySeparatorChar)))) toDelete.Add(rp);
            }
            // Saved even when nothing will be installed, so hashes computed during a check
            // persist.
            SaveRecord(dir);
        }

        /// <summary>
        /// Clears attributes such as read-only before deleting, also removes a leftover .part and
        /// drops the record entry. A file that cannot be deleted is skipped, not treated as an
        /// error.
        /// </summary>
        void DeleteRemoved(string dir)
        {
            foreach (string rp in toDelete)
            {
                string p = Path.Combine(dir, rp.Replace('/', Path.DirectorySeparatorChar));
                try
                {
                    if (File.Exists(p)) { File.SetAttributes(p, FileAttributes.Normal); File.Delete(p); }
                    if (File.Exists(p + ".part")) File.Delete(p + ".part");
                    record.Remove(rp);
                }
                catch { }
            }
            toDelete.Clear();
        }

        // ---------- 檔案記錄 ----------
        // 已經確認過內容正確的檔案，用「校驗碼、大小、修改時間」記住，之後檢查更新就不必再從頭讀取整個遊戲（20 GB）。
        // 記錄就算弄丟了也沒關係，最多就是重新比對一次。

        void LoadRecord(string dir)
        {
            record = new Dictionary<string, object>();
            try
            {
                string p = Path.Combine(dir, Program.RecordFile);
                if (File.Exists(p))
                {
                    object o = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(p));
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    if (d != null) record = d;
                }
            }
            catch { }
        }

        /// <summary>
        /// Example: an entry [sha, 1048576, 637000000000000000] matches only if the manifest sha is
        /// the same and the file is still 1048576 bytes with exactly that UTC write time; any edit
        /// or copy that changes the time forces a rehash.
        /// </summary>
        bool RecordMatches(FileEntry f, FileInfo fi)
        {
            object o;
            if (!record.TryGetValue(f.Path, out o)) return false;
            object[] a = o as object[];
            // Deserialized JSON arrays come back as object[] with numbers as int, long or decimal,
            // so values go through Convert instead of casts.
            if (a == null || a.Length < 3) return false;
            return Convert.ToString(a[0]) == f.Sha
                && Convert.ToInt64(a[1]) == fi.Length
                && Convert.ToInt64(a[2]) == fi.LastWriteTimeUtc.Ticks;
        }

        /// <summary>
        /// Stores the current length and write time right after the file has been checked or
        /// renamed into place, so the next RecordMatches sees the same values.
        /// </summary>
        void Remember(string dir, FileEntry f)
        {
            FileInfo fi = new FileInfo(Target(dir, f));
            if (!fi.Exists) return;
            record[f.Path] = new object[] { f.Sha, fi.Length, fi.LastWriteTimeUtc.Ticks };
        }

        /// <summary>
        /// Writes the record as JSON and marks it hidden. The attribute is set back to Normal
        /// before writing because it was made Hidden last time; save errors are ignored because the
        /// record is only a cache.
        /// </summary>
        void SaveRecord(string dir)
        {
            try
            {
                string p = Path.Combine(dir, Program.RecordFile);
                if (File.Exists(p)) File.SetAttributes(p, FileAttributes.Normal);
                File.WriteAllText(p, new JavaScriptSerializer().Serialize(record));
                File.SetAttributes(p, FileAttributes.Hidden);
            }
            catch { }
        }

        /// <summary>
        /// Creates the desktop link through the WScript.Shell COM object with late-bound calls,
        /// using the executable's first icon; any failure, such as the COM class being unavailable,
        /// only skips the shortcut.
        /// </summary>
        void CreateShortcut(string dir)
        {
            string exe = Path.Combine(dir, "這個谷.exe");
            try
            {
                string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "這個谷.lnk");
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                Type st = sc.GetType();
                st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { exe });
                st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { dir });
                st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { exe + ",0" });
                st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "這個谷" });
                st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            }
            catch { }
        }

        // ---------- 安裝包模式：從 .pak 解壓縮（不用網路）----------

        // .pak 格式：NGPAK1（共 8 bytes）+ 標頭長度(8 bytes) + 清單(JSON) + 依清單順序排列的檔案資料
        string ReadPakManifest()
        {
            using (FileStream fs = new FileStream(pakPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (BinaryReader br = new BinaryReader(fs))
            {
                byte[] magic = br.ReadBytes(8);
                // Eight bytes are read but only the first six have to match the marker.
                if (System.Text.Encoding.ASCII.GetString(magic, 0, 6) != "NGPAK1")
                    throw new Exception("安裝包格式不正確，請重新下載。");
                long hlen = br.ReadInt64();
                // Lengths over 64 MiB are rejected before allocating the buffer, which also keeps
                // the int cast below safe.
                if (hlen <= 0 || hlen > 64L * 1024 * 1024) throw new Exception("安裝包損壞，請重新下載。");
                byte[] b = br.ReadBytes((int)hlen);
                // 16 bytes cover the 8-byte marker and the 8-byte length. For example, a 5000-byte
                // manifest puts file data at offset 5016.
                pakDataStart = 16 + hlen;
                return System.Text.Encoding.UTF8.GetString(b);
            }
        }

        /// <summary>
        /// Copies each planned file's bytes out of the archive into a .part file, hashing every
        /// chunk as it is copied. A good file is renamed into place, and a bad chunk throws with
        /// that file's name.
        /// </summary>
        void ExtractFromPak(string dir)
        {
            failure = null;
            filesDone = 0;
            // 每個檔案在 .pak 裡的起始位置：依清單順序一個接一個，.pak 至少要有這麼大。
            Dictionary<string, long> pos = new Dictionary<string, long>();
            long p = pakDataStart;
            // Offsets are worked out for every manifest file, not just planned ones, since the
            // archive holds them all. Example: data at 1000 with sizes 10 and 20 gives offsets
            // 1000 and 1010 and needs a 1030-byte archive.
            foreach (FileEntry f in files) { pos[f.Path] = p; p += f.Size; }
            if (new FileInfo(pakPath).Length < p)
                throw new Exception("安裝包不完整（可能沒下載完），請重新下載。");

            byte[] buf = new byte[1024 * 1024];
            using (FileStream pak = new FileStream(pakPath, FileMode.Open, FileAccess.Read, FileShare.Read, buf.Length))
            {
                foreach (FileEntry f in plan)
                {
                    if (cancel) return;
                    currentFile = f.Path;
                    var st = new FileState();
                    st.File = f;
                    st.Target = Target(dir, f);
                    st.Part = st.Target + ".part";
                    Directory.CreateDirectory(Path.GetDirectoryName(st.Target));
                    // Seeking to each planned file lets files already valid on disk be skipped.
                    pak.Position = pos[f.Path];
                    using (FileStream o = new FileStream(st.Part, FileMode.Create, FileAccess.Write, FileShare.None, buf.Length))
                    {
                        foreach (KeyValuePair<string, long> ch in f.Chunks)
                        {
                            using (SHA256 sha = SHA256.Create())
                            {
                                long left = ch.Value;
                                while (left > 0)
                                {
                                    if (cancel) return;
                                    int n = pak.Read(buf, 0, (int)Math.Min(buf.Length, left));
                                    if (n <= 0) throw new Exception("安裝包不完整，請重新下載。");
                                    sha.TransformBlock(buf, 0, n, null, 0);
                                    o.Write(buf, 0, n);
                                    left -= n;
                                    Interlocked.Add(ref doneBytes, n);
                                    Interlocked.Add(ref sessionBytes, n);
                                    Report(null);
                                }
                                // A chunk's hash is finished only after exactly its listed size
                                // has been read.
                                sha.TransformFinalBlock(buf, 0, 0);
                                if (Hex(sha.Hash) != ch.Key) throw new Exception("安裝包裡的「" + f.Path + "」損壞，請重新下載安裝包。");
                            }
                        }
                    }
                    // File.Move does not overwrite, so an outdated target is removed before
                    // FinishFile renames the .part.
                    if (File.Exists(st.Target)) File.Delete(st.Target);
                    FinishFile(dir, st);         // 解壓縮好就改回正式檔名
                }
            }
        }

        // ---------- 下載模式：依「片段」分工 ----------
        // 每個片段再切成固定大小（8 MB）的工作，由多個工作執行緒從同一個佇列領取並行下載。

        void RunParallel(string dir)
        {
            failure = null;
            filesDone = 0;
            pending = 0;
            var jobs = new Queue<Job>();
            for (int i = 0; i < plan.Count; i++)
            {
                if (cancel) return;
                FileState st = PrepareFile(dir, plan[i], jobs);
                // A file whose chunks were all already valid is renamed into place without any
                // download.
                if (st.Remaining == 0) FinishFile(dir, st);      // 本機已完整
            }
            var workers = new Thread[ParallelDownloads];
            // 共用一個工作佇列：每個執行緒做完一段就領下一段
            for (int i = 0; i < workers.Length; i++)
            {
                workers[i] = new Thread(delegate() { WorkLoop(dir, jobs); });
                workers[i].IsBackground = true;
                workers[i].Start();
            }
            foreach (Thread t in workers) t.Join();
        }

        /// <summary>
        /// Caller must hold the jobs lock. It adds one job per PieceSize slice (a 20 MiB chunk
        /// gives 3) and sets the chunk's Remaining to that count, so the chunk is verified only
        /// after its last slice arrives.
        /// </summary>
        void EnqueueChunk(ChunkState c, Queue<Job> jobs)
        {
            int n = 0;
            for (long off = 0; off < c.Size; off += PieceSize)
            {
                Job j = new Job();
                j.Chunk = c;
                j.Offset = off;
                j.Length = Math.Min(PieceSize, c.Size - off);
                jobs.Enqueue(j);
                n++;
            }
            c.Remaining = n;
            pending += n;
        }

        /// <summary>
        /// Prepares one planned file as a full-length .part and queues only the chunks whose hash
        /// fails, crediting the good ones to doneBytes at once.
        /// </summary>
        FileState PrepareFile(string dir, FileEntry f, Queue<Job> jobs)
        {
            var st = new FileState();
            st.File = f;
            st.Target = Target(dir, f);
            st.Part = st.Target + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(st.Target));
            if (File.Exists(st.Target))
            {
                // An existing full file becomes the .part, so its correct chunks are kept instead
                // of downloading the whole file again.
                if (File.Exists(st.Part)) File.Delete(st.Part);
                File.Move(st.Target, st.Part);                 // 已經存在的檔案移成 .part：驗證沒問題的片段會被沿用
            }
            bool[] okChunk = new bool[f.Chunks.Count];
            if (File.Exists(st.Part) && new FileInfo(st.Part).Length > 0)
            {
                Report("檢查已下載的部分：" + f.Path);
                okChunk = VerifyEach(st.Part, f);              // 逐段確認：壞掉的只會補那一段，不用整個檔案重新下載
            }
            // The .part is grown or cut to this version's size so that pieces can be written at
            // any offset in any order.
            using (FileStream fs = new FileStream(st.Part, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                if (fs.Length != f.Size) fs.SetLength(f.Size);  // 換了檔案時順便把長度修成這一版的大小
            long off = 0;
            // off is the running chunk offset, the sum of the sizes of earlier chunks.
            for (int i = 0; i < f.Chunks.Count; i++)
            {
                if (okChunk[i]) Interlocked.Add(ref doneBytes, f.Chunks[i].Value);
                else
                {
                    var c = new ChunkState();
                    c.File = st;
                    c.Offset = off;
                    c.Size = f.Chunks[i].Value;
                    c.Hash = f.Chunks[i].Key;
                    lock (jobs) { EnqueueChunk(c, jobs); }
                    st.Remaining++;
                }
                off += f.Chunks[i].Value;
            }
            return st;
        }

        // 工作執行緒：從佇列領取片段的一部分，下完就領下一個，直到全部完成
        void WorkLoop(string dir, Queue<Job> jobs)
        {
            while (true)
            {
                Job task;
                lock (jobs)
                {
                    while (jobs.Count == 0)
                    {
                        // An empty queue with pending above zero means other threads still hold
                        // jobs that may be requeued, so this thread waits instead of leaving.
                        if (pending == 0 || cancel || failure != null) return;
                        // The 500 ms timeout makes the thread check cancel and pending again even
                        // if no pulse comes.
                        Monitor.Wait(jobs, 500);   // 別的執行緒下載失敗時，會把工作放回佇列通知這裡
                    }
                    if (cancel || failure != null) break;
                    task = jobs.Dequeue();
                }
                ChunkState c = task.Chunk;
                try
                {
                    currentFile = c.File.File.Path;
                    // False means a failure worth retrying; the same job, with its error count,
                    // goes back on the queue.
                    if (!DownloadPiece(task))
                    {
                        if (cancel) break;
                        // Slow-connection aborts do not raise Errors, so only real network errors
                        // count toward this limit of 12.
                        if (task.Errors > 12) throw new Exception("下載 " + currentFile + " 一直失敗，請檢查網路後重試。");
                        lock (jobs) { jobs.Enqueue(task); Monitor.PulseAll(jobs); }   // 失敗的放回佇列，稍後再試
                        continue;
                    }
                    if (cancel) break;
                    bool allDone;
                    // Several threads can finish slices of the same chunk at once, so its counter
                    // is changed under the chunk's own lock.
                    lock (c) { c.Remaining--; allDone = (c.Remaining == 0); }
                    if (allDone)
                    {
                        if (VerifyRange(c.File.Part, c.Offset, c.Size, c.Hash))
                        {
                            bool fileDone;
                            lock (c.File) { c.File.Remaining--; fileDone = (c.File.Remaining == 0); }
                            if (fileDone) FinishFile(dir, c.File);
                        }
                        else
                        {
                            c.Attempts++;
                            if (c.Attempts >= 3) throw new Exception("下載 " + currentFile + " 失敗：檔案檢查碼不符");
                            // Example: a bad 20 MiB chunk takes 20 MiB off doneBytes before its
                            // three slices are queued again, so the bar goes back instead of
                            // passing 100%.
                            Interlocked.Add(ref doneBytes, -c.Size);   // 重新下載這一段時，進度要還原，不然百分比會越跳越高甚至超過 100%
                            Report("下載的資料有誤，重新下載這一段…");
                            // Re-enqueueing adds the new jobs to pending before the decrement
                            // below, so pending cannot reach zero while this chunk is being
                            // retried.
                            lock (jobs) { EnqueueChunk(c, jobs); Monitor.PulseAll(jobs); }       // 重新排入這一段
                        }
                    }
                    lock (jobs) { pending--; Monitor.PulseAll(jobs); }
                }
                catch (Exception ex)
                {
                    lock (jobs)
                    {
                        // Only the first error is kept; the pulse wakes waiting threads so they
                        // see failure and return.
                        if (failure == null) failure = ex;
                        Monitor.PulseAll(jobs);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Downloads one range of a chunk's blob straight into the .part at the chunk's offset plus
        /// the job's offset. Returns false, after undoing the progress it added, when the attempt
        /// should be retried.
        /// </summary>
        bool DownloadPiece(Job j)
        {
            ChunkState c = j.Chunk;
            long got = 0;                      // 這次連線成功寫入的位元組數
            try
            {
                using (FileStream fs = new FileStream(c.File.Part, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    fs.Position = c.Offset + j.Offset;
                    var req = (HttpWebRequest)WebRequest.Create(BaseUrl + "/b/" + c.Hash);
                    req.UserAgent = UserAgent;
                    req.Timeout = 20000;
                    req.ReadWriteTimeout = 20000;      // 20 秒沒收到資料就放棄重連
                    // The range end is inclusive: offset 8388608 with length 8388608 asks for
                    // bytes 8388608 to 16777215.
                    req.AddRange(j.Offset, j.Offset + j.Length - 1);
                    System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (Stream rs = resp.GetResponseStream())
                    {
                        // A plain 200 reply is only accepted when the job covers the whole chunk,
                        // because only then does the full body start at the right offset.
                        if (resp.StatusCode != HttpStatusCode.PartialContent && (j.Offset != 0 || j.Length != c.Size))
                            throw new IOException("伺服器不支援分段下載");
                        byte[] buf = new byte[128 * 1024];
                        int n;
                        // Reading stops at the job length even if the server sends more, so the
                        // next slice is never overwritten.
                        while (got < j.Length && (n = rs.Read(buf, 0, (int)Math.Min(buf.Length, j.Length - got))) > 0)
                        {
                            // Returning true on cancel stops the caller from requeueing the job.
                            if (cancel) return true;
                            fs.Write(buf, 0, n);
                            got += n;
                            Interlocked.Add(ref doneBytes, n);
                            Interlocked.Add(ref sessionBytes, n);
                            Report(null);
                            // 壅塞偵測：連線超過 15 秒、速度卻不到每條連線平均速度的 1/4，就放棄它改連新連線
                            double elapsed = watch.Elapsed.TotalSeconds;
                            if (elapsed > 15)
                            {
                                double all = Math.Max(1, (DateTime.Now - started).TotalSeconds);
                                double overall = Interlocked.Read(ref sessionBytes) / all / ParallelDownloads;
                                if (got / elapsed < overall / 4) { req.Abort(); throw new TimeoutException("連線太慢"); }
                            }
                        }
                    }
                    // A stream that ends early is a failure, even without an exception.
                    if (got != j.Length) throw new IOException("下載中斷");
                    fs.Flush();
                }
                return true;
            }
            catch (Exception ex)
            {
                Interlocked.Add(ref doneBytes, -got);          // 這次下載作廢，進度還原
                if (cancel) return true;
                // A slow-connection abort retries at once and does not raise the error count;
                // other errors wait 1 second per error, capped at 6 seconds.
                if (ex is TimeoutException) Report("有一條連線太慢，換一條重抓…");
                else
                {
                    j.Errors++;
                    Report("網路不穩，重新連線中…");
                    Thread.Sleep(Math.Min(j.Errors, 6) * 1000);          // 稍微等一下，最多 6 秒
                }
                return false;
            }
        }

        /// <summary>
        /// Hashes size bytes from offset; a file that ends early gives false instead of an
        /// exception.
        /// </summary>
        bool VerifyRange(string path, long offset, long size, string hash)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (SHA256 sha = SHA256.Create())
            {
                fs.Position = offset;
                byte[] buf = new byte[1024 * 1024];
                long left = size;
                while (left > 0)
                {
                    int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left));
                    if (n <= 0) return false;
                    sha.TransformBlock(buf, 0, n, null, 0);
                    left -= n;
                }
                sha.TransformFinalBlock(buf, 0, 0);
                return Hex(sha.Hash) == hash;
            }
        }

        /// <summary>
        /// Renames the finished .part to its real name, records it and saves the record under one
        /// lock, so parallel finishes do not overlap on the dictionary or the record file.
        /// </summary>
        void FinishFile(string dir, FileState st)
        {
            lock (recordLock)
            {
                File.Move(st.Part, st.Target);
                Remember(dir, st.File);
                SaveRecord(dir);
                filesDone++;
            }
        }

        // 逐段確認哪些片段保存著正確的內容（比對本機資料與清單的檢查碼）
        bool[] VerifyEach(string path, FileEntry f)
        {
            bool[] ok = new bool[f.Chunks.Count];
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] buf = new byte[1024 * 1024];
                long off = 0;
                for (int i = 0; i < f.Chunks.Count; i++)
                {
                    long size = f.Chunks[i].Value;
                    if (off + size <= fs.Length)
                    {
                        fs.Position = off;
                        using (SHA256 sha = SHA256.Create())
                        {
                            long left = size;
                            while (left > 0)
                            {
                                if (cancel) return ok;
                                int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left));
                                if (n <= 0) break;
                                sha.TransformBlock(buf, 0, n, null, 0);
                                left -= n;
                            }
                            sha.TransformFinalBlock(buf, 0, 0);
                            // A chunk counts as valid only if all of its bytes were read and the
                            // hash matches.
                            ok[i] = (left == 0 && Hex(sha.Hash) == f.Chunks[i].Key);
                        }
                    }
                    off += size;
                }
            }
            return ok;
        }

        /// <summary>
        /// Streams the file through SHA-256 in 1 MiB blocks; on cancel it stops early, so the hash
        /// then covers only what was read.
        /// </summary>
        byte[] HashFile(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] buf = new byte[1024 * 1024];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    if (cancel) break;
                    sha.TransformBlock(buf, 0, n, null, 0);
                }
                sha.TransformFinalBlock(buf, 0, 0);
                return sha.Hash;
            }
        }

        /// <summary>
        /// Downloads a whole blob into fs starting at offset and checks it against hash. An
        /// interrupted transfer resumes with a Range header from the bytes already received,
        /// retrying up to 8 times with waits of 3, 6, 9 seconds and so on. A hash mismatch or other
        /// error restarts from scratch, up to 3 attempts.
        /// </summary>
        void DownloadChunk(FileStream fs, long offset, string hash, long size)
        {
            int attempt = 0;
            while (true)
            {
                long got = 0;
                // A new hasher for each full attempt, because a restart rewrites from offset and
                // the old partial state would be wrong.
                SHA256 sha = SHA256.Create();
                try
                {
                    fs.Position = offset;
                    byte[] buf = new byte[256 * 1024];
                    int retries = 0;
                    while (got < size)
                    {
                        if (cancel) return;
                        var request = (HttpWebRequest)WebRequest.Create(BaseUrl + "/b/" + hash);
                        request.UserAgent = UserAgent;
                        request.Timeout = 30000;
                        request.ReadWriteTimeout = 60000;
                        // Open-ended range from the bytes already written; the hasher and the file
                        // position carry on from there.
                        if (got > 0) request.AddRange(got);
                        try
                        {
                            using (HttpWebResponse resp = (HttpWebResponse)request.GetResponse())
                            using (Stream rs = resp.GetResponseStream())
                            {
                                // A full 200 body cannot be appended after partial data, so that
                                // response is rejected.
                                if (got > 0 && resp.StatusCode != HttpStatusCode.PartialContent)
                                    throw new Exception("伺服器不支援續傳");
                                int n;
                                while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                                {
                                    if (cancel) return;
                                    // Guards against writing beyond the expected size into data
                                    // that follows in the same file.
                                    if (got + n > size) throw new Exception("下載的資料比預期多");
                                    fs.Write(buf, 0, n);
                                    sha.TransformBlock(buf, 0, n, null, 0);
                                    got += n;
                                    Interlocked.Add(ref doneBytes, n);
                                    Interlocked.Add(ref sessionBytes, n);
                                    Report(null);
                                }
                            }
                            // Any completed read resets the retry count, so only failures in a row
                            // count toward the limit of 8.
                            retries = 0;
                        }
                        catch (WebException)
                        {
                            if (++retries > 8) throw;
                            Report("網路中斷，" + (retries * 3) + " 秒後重試…");
                            Thread.Sleep(3000 * retries);
                        }
                        catch (IOException)
                        {
                            if (++retries > 8) throw;
                            Report("網路中斷，" + (retries * 3) + " 秒後重試…");
                            Thread.Sleep(3000 * retries);
                        }
                    }
                    sha.TransformFinalBlock(buf, 0, 0);
                    if (Hex(sha.Hash) != hash) throw new Exception("檔案檢查碼不符");
                    break;
                }
                catch (Exception ex)
                {
                    // The whole attempt's bytes are taken off progress, since the next attempt
                    // rewrites them from offset.
                    Interlocked.Add(ref doneBytes, -got);     // 出錯：這次下載作廢，進度還原
                    if (cancel) break;
                    if (++attempt >= 3) throw new Exception("下載 " + currentFile + " 失敗：" + ex.Message);
                    Report("下載的資料有誤，重新下載這一段…");
                    Thread.Sleep(2000);
                }
                finally { sha.Dispose(); }
            }
        }

        /// <summary>
        /// Updates the progress page from any thread. Updates without a note are dropped within 200
        /// ms of the last one, while notes always go through. Remaining time appears only once
        /// speed is above 1 KB/s.
        /// </summary>
        void Report(string note)
        {
            if (page != 2) return;
            if (note == null && (DateTime.Now - lastReport).TotalMilliseconds < 200) return;
            lastReport = DateTime.Now;
            long done = Interlocked.Read(ref doneBytes);
            long total = Math.Max(1, totalSize);
            double secs = Math.Max(1, (DateTime.Now - started).TotalSeconds);
            double speed = Interlocked.Read(ref sessionBytes) / secs;
            string remain = speed > 1024 ? FormatTime((total - done) / speed) : "計算中";
            string status = note ?? ((pakPath != null ? "正在解壓縮：" : "正在下載：") + currentFile
                + "（已完成 " + filesDone + "/" + (plan == null ? 0 : plan.Count) + " 個檔案）");
            // Example: 750 MB of 1000 MB shows 75% here and sets the bar to 750 of 1000.
            string detail = started == DateTime.MinValue ? ""
                : ("已完成 " + FormatSize(done) + " / " + FormatSize(total) + "（" + (done * 100 / total) + "%）\r\n"
                   + "速度 " + FormatSize((long)speed) + "/秒　剩餘時間 約 " + remain);
            string title = (updaterMode ? "這個谷 更新器" : "這個谷 下載器")
                + (started == DateTime.MinValue ? "" : " - " + (done * 100 / total) + "%");
            try
            {
                // BeginInvoke can throw once the window handle is gone during close, and that is
                // ignored.
                this.BeginInvoke((MethodInvoker)delegate
                {
                    lblStatus.Text = status;
                    lblDetail.Text = detail;
                    bar.Value = Math.Max(0, Math.Min(1000, (int)(done * 1000 / total)));
                    this.Text = title;
                });
            }
            catch { }
        }

        /// <summary>
        /// Lowercase hex, two characters per byte (171 gives "ab"), so manifest hashes must be
        /// lowercase to compare equal.
        /// </summary>
        static string Hex(byte[] b)
        {
            char[] c = new char[b.Length * 2];
            for (int i = 0; i < b.Length; i++)
            {
                c[i * 2] = "0123456789abcdef"[b[i] >> 4];
                c[i * 2 + 1] = "0123456789abcdef"[b[i] & 15];
            }
            return new string(c);
        }

        /// <summary>
        /// Uses binary units with fewer decimals as units grow: 1610612736 gives "1.50 GB" and 1536
        /// gives "2 KB".
        /// </summary>
        static string FormatSize(long n)
        {
            if (n >= 1024L * 1024 * 1024) return (n / 1024.0 / 1024 / 1024).ToString("0.00") + " GB";
            if (n >= 1024L * 1024) return (n / 1024.0 / 1024).ToString("0.0") + " MB";
            if (n >= 1024) return (n / 1024.0).ToString("0") + " KB";
            return n + " B";
        }

        /// <summary>
        /// Drops fractions and the smallest unit as the time grows: 3725 seconds gives 1 hour 2
        /// minutes.
        /// </summary>
        static string FormatTime(double s)
        {
            if (s < 60) return ((int)s) + " 秒";
            if (s < 3600) return ((int)(s / 60)) + " 分 " + ((int)(s % 60)) + " 秒";
            return ((int)(s / 3600)) + " 小時 " + ((int)(s % 3600 / 60)) + " 分";
        }

        /// <summary>
        /// Per-file download state; Remaining counts chunks still to be downloaded and verified,
        /// and reaching zero triggers FinishFile.
        /// </summary>
        class FileState
        {
            public FileEntry File;
            public string Part;
            public string Target;
            public int Remaining;
        }

        /// <summary>
        /// One chunk being downloaded; Remaining counts slices not yet written, and Attempts counts
        /// failed whole-chunk hash checks, which stop at 3.
        /// </summary>
        class ChunkState
        {
            public FileState File;
            public long Offset;
            public long Size;
            public string Hash;
            public int Remaining;
            public int Attempts;
        }

        /// <summary>
        /// One ranged request within a chunk; Offset is relative to the chunk's start, and Errors
        /// stays with the job through requeues.
        /// </summary>
        class Job
        {
            public ChunkState Chunk;
            public long Offset;
            public long Length;
            public int Errors;
        }
    }
}
