using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WxEmojiSearch;

namespace WxFav
{
    // 收藏表情主窗口：找微信账号、显示收藏、导出 / 导入 YY
    internal sealed class MainForm : AssistantWindow
    {
        public bool StartupRequired;
        public bool SkipUpdateOnce;

        readonly FlowLayoutPanel tiles = new FlowLayoutPanel();
        readonly Label status = new Label();
        readonly ComboBox accountBox = new ComboBox();
        readonly List<Button> actions = new List<Button>();
        readonly System.Windows.Forms.Timer animTimer = new System.Windows.Forms.Timer();
        YyPortService service;
        List<Account> accounts = new List<Account>();
        Account current;
        string activeRoot;
        int generation;
        int newArrivals;

        public MainForm()
        {
            Text = "微信表情导入YY";
            ClientSize = new Size(920, 640);
            MinimumSize = new Size(640, 420);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(30, 30, 30);
            ForeColor = Color.FromArgb(230, 230, 230);
            Font = new Font("Microsoft YaHei UI", 9F);

            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 8, 8, 0), BackColor = Color.FromArgb(36, 36, 36) };
            accountBox.DropDownStyle = ComboBoxStyle.DropDownList;
            accountBox.Width = 200;
            accountBox.Visible = false;
            accountBox.FormattingEnabled = true;
            accountBox.Format += delegate(object sender, ListControlConvertEventArgs e) { e.Value = ((Account)e.ListItem).Name; };
            accountBox.SelectedIndexChanged += async delegate
            {
                Account chosen = accountBox.SelectedItem as Account;
                if (chosen != null && chosen != current) { current = chosen; await Scan(); }
            };
            bar.Controls.Add(accountBox);
            AddAction(bar, "选择微信目录", ChooseFolder);
            AddAction(bar, "导出选中", ExportSelected);
            AddAction(bar, "更改导出目录", ChooseExportFolder);
            AddAction(bar, "导入 YY", ImportSelected);
            AddAction(bar, "在线搜表情", delegate { HistoryStore.CleanupClipboard(); new WxEmojiSearch.MainForm().Show(); });

            tiles.Dock = DockStyle.Fill;
            tiles.AutoScroll = true;
            tiles.Padding = new Padding(8);
            tiles.BackColor = Color.FromArgb(30, 30, 30);
            status.Dock = DockStyle.Bottom;
            status.Height = 28;
            status.TextAlign = ContentAlignment.MiddleLeft;
            status.Padding = new Padding(8, 0, 8, 0);
            status.ForeColor = Color.FromArgb(166, 166, 166);
            Controls.Add(tiles);
            Controls.Add(bar);
            Controls.Add(status);

            animTimer.Interval = 50;
            animTimer.Tick += delegate { Animate(); };
            animTimer.Start();
            SetBusy(true);
        }

        void AddAction(Control bar, string text, Action click)
        {
            Button button = new AssistantButton { Text = text, AutoSize = true, Height = 28, BackColor = Color.FromArgb(60, 60, 60), ForeColor = ForeColor };
            button.Click += delegate { click(); };
            actions.Add(button);
            bar.Controls.Add(button);
        }

        void SetBusy(bool busy)
        {
            foreach (Button button in actions) button.Enabled = !busy;
            accountBox.Enabled = !busy;
        }

        void SetStatus(string text)
        {
            if (InvokeRequired) { BeginInvoke((Action)delegate { SetStatus(text); }); return; }
            status.Text = text;
        }

        public async Task StartApplication(YyPortService service)
        {
            this.service = service;
            if (StartupRequired)
            {
                SetStatus("正在连接微信表情服务…");
#if MONO
                // Mono 在这里不经 shell 打开网址：按名字启动 xdg-open
                StartupGate gate = new StartupGate(null, delegate { System.Diagnostics.Process.Start("xdg-open", "https://stickers-vendor.example/"); });
#else
                StartupGate gate = new StartupGate();
#endif
                try
                {
                    service.Policy = await Task.Run(() => gate.Check());
                }
                catch (ServiceException ex)
                {
                    AssistantMessageBox.Show(this, ex.Message, "微信表情导入YY", MessageBoxButtons.OK, MessageBoxIcon.None);
                    Close();
                    return;
                }
                catch (Exception ex)
                {
                    Program.Log(ex);
                    AssistantMessageBox.Show(this, "无法连接微信表情服务，请检查网络后重试。", "微信表情导入YY", MessageBoxButtons.OK, MessageBoxIcon.None);
                    Close();
                    return;
                }
                try { gate.OpenWebsite(); }
                catch (Exception ex) { Program.Log(ex); }
            }
            if (!SkipUpdateOnce)
            {
                SetStatus("正在检查更新…");
                try
                {
                    UpdateJob job = await Task.Run(() => UpdateEngine.Prepare(service.Token, SetStatus));
                    if (job != null)
                    {
                        UpdateEngine.Start(job);
                        Close();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Program.Log(ex);
                    SetStatus("检查更新失败：" + ex.Message);
                }
            }
            Config.Load();
            await LoadAccounts();
        }

        async Task LoadAccounts()
        {
            SetBusy(true);
            SetStatus("正在查找微信账号…");
            accounts = await Task.Run(() => Wx.FindAccounts());
            activeRoot = Wx.FindActiveRoot(accounts);
            List<Account> live = Wx.LiveAccounts(accounts);
            // 手动选过的目录优先，其次正在用的账号
            current = accounts.Find(a => !String.IsNullOrEmpty(Config.AccountRoot) && String.Equals(a.Root, Config.AccountRoot, StringComparison.OrdinalIgnoreCase))
                ?? (live.Count > 0 ? live[0] : null)
                ?? accounts.Find(a => a.Root == activeRoot)
                ?? (accounts.Count > 0 ? accounts[0] : null);
            accountBox.Items.Clear();
            foreach (Account a in accounts) accountBox.Items.Add(a);
            accountBox.Visible = accounts.Count > 1;
            if (current == null)
            {
                ClearTiles();
                SetStatus("没有找到微信账号，请点“选择微信目录”选择 xwechat_files 下的账号目录。");
                SetBusy(false);
                return;
            }
            accountBox.SelectedItem = current;
            await Scan();
        }

        void ClearTiles()
        {
            generation++;
            List<StickerTile> old = new List<StickerTile>();
            foreach (StickerTile tile in tiles.Controls) old.Add(tile);
            tiles.Controls.Clear();
            foreach (StickerTile tile in old)
            {
                if (tile.StaticImage != null) tile.StaticImage.Dispose();
                if (tile.Animation != null) tile.Animation.Dispose();
                tile.Dispose();
            }
        }

        async Task Scan()
        {
            Account account = current;
            ClearTiles();
            int mine = generation;
            SetBusy(true);
            SetStatus("正在读取 " + account.Name + " 的收藏表情…");
            ScanResult result;
            try
            {
                result = await Task.Run(() => Wx.ScanAccount(account, activeRoot, SetStatus));
            }
            catch (Exception ex)
            {
                Program.Log(ex);
                SetStatus("读取失败：" + ex.Message);
                SetBusy(false);
                return;
            }
            if (mine != generation) return;
            AddTiles(result.Items, false);
            string text;
            if (result.Items.Count == 0)
            {
                int files = Wx.CountPersistFiles(account.Persist);
                text = files == 0 ? account.Name + " 还没有收藏表情（收藏目录是空的）" : "找到 " + files + " 个收藏文件，但都无法读取";
            }
            else text = account.Name + "：共 " + result.Items.Count + " 个收藏表情";
            if (result.KeyDerived) text += "；已用新版密钥读取";
            if (result.KeyIssue != 0) text += "；" + KeyIssueText(result.KeyIssue);
            SetStatus(text);
            SetBusy(false);
        }

        static string KeyIssueText(int issue)
        {
            switch (issue)
            {
            case EmoticonKey.NotRunning: return "部分新版表情需要在微信运行并登录后才能读取";
            case EmoticonKey.OtherAccount: return "微信当前登录的是另一个账号，部分新版表情无法读取";
            default: return "未能从微信中找到新版表情密钥，部分表情无法读取";
            }
        }

        void AddTiles(List<Favorite> items, bool front)
        {
            List<StickerTile> added = new List<StickerTile>();
            tiles.SuspendLayout();
            foreach (Favorite fav in items)
            {
                StickerTile tile = new StickerTile(fav, delegate(object sender, EventArgs e)
                {
                    StickerTile t = (StickerTile)sender;
                    t.Selected = !t.Selected;
                    t.Invalidate();
                });
                tiles.Controls.Add(tile);
                if (front) tiles.Controls.SetChildIndex(tile, added.Count);
                added.Add(tile);
            }
            tiles.ResumeLayout();
            int mine = generation;
            Task.Run(delegate
            {
                foreach (StickerTile tile in added)
                {
                    if (mine != generation) return;
                    Bitmap still = null;
                    try
                    {
                        using (StickerImage image = StickerImage.Create(tile.Fav.Data, tile.Fav.Ext)) still = image.CreateFirstFrameBitmap();
                    }
                    catch (Exception) { }
                    if (still == null) continue;
                    BeginInvoke((Action)delegate
                    {
                        if (mine != generation) { still.Dispose(); return; }
                        tile.StaticImage = still;
                        tile.Invalidate();
                    });
                }
            });
        }

        // 导出 / 导入期间新收藏的表情
        public void AddNewFavorites(List<Favorite> items)
        {
            newArrivals += items.Count;
            AddTiles(items, true);
        }

        // 动图只在可见时播放；离开视野半分钟后释放帧
        void Animate()
        {
            long now = Environment.TickCount & int.MaxValue;
            Rectangle view = tiles.ClientRectangle;
            foreach (StickerTile tile in tiles.Controls)
            {
                bool visible = view.IntersectsWith(tile.Bounds);
                if (visible)
                {
                    tile.LastAnimVisible = now;
                    if (tile.Fav.Animated && !tile.AnimRequested)
                    {
                        tile.AnimRequested = true;
                        int mine = generation;
                        Task.Run(delegate
                        {
                            StickerImage image;
                            try { image = StickerImage.Create(tile.Fav.Data, tile.Fav.Ext); }
                            catch (Exception) { return; }
                            BeginInvoke((Action)delegate
                            {
                                if (mine != generation || !tile.AnimRequested) image.Dispose();
                                else tile.Animation = image;
                            });
                        });
                    }
                    if (tile.Animation != null && tile.Animation.FrameCount > 1)
                    {
                        tile.ShowingAnim = true;
                        tile.Invalidate();
                    }
                }
                else if (tile.ShowingAnim || tile.Animation != null)
                {
                    tile.ShowingAnim = false;
                    if (now - tile.LastAnimVisible > 30000 && tile.Animation != null)
                    {
                        tile.Animation.Dispose();
                        tile.Animation = null;
                        tile.AnimRequested = false;
                    }
                }
            }
        }

        List<Favorite> SelectedFavorites()
        {
            List<Favorite> list = new List<Favorite>();
            foreach (StickerTile tile in tiles.Controls) if (tile.Selected) list.Add(tile.Fav);
            return list;
        }

        async void ChooseFolder()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "选择微信账号目录（xwechat_files 下的 wxid_ 目录）" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (Wx.ResolvePersist(dialog.SelectedPath) == null)
                {
                    SetStatus("这个目录里没有找到微信收藏表情（business\\emoticon\\Persist）");
                    return;
                }
                Config.AccountRoot = dialog.SelectedPath;
                Config.Save();
            }
            await LoadAccounts();
        }

        void ChooseExportFolder()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "选择导出目录", SelectedPath = Config.ExportDir })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                Config.ExportDir = dialog.SelectedPath;
                Config.Save();
                SetStatus("导出目录：" + Config.ExportDir);
            }
        }

        ImportPolicy Policy()
        {
            if (service.Policy == null) service.Policy = ImportPolicy.Fetch();
            if (service.Policy == null) throw new ServiceException("微信表情服务配置无效", null);
            return service.Policy;
        }

        async void ExportSelected()
        {
            List<Favorite> chosen = SelectedFavorites();
            if (chosen.Count == 0) { SetStatus("请先点选要导出的表情"); return; }
            await RunFavorites(chosen, "导出", delegate(string file, Favorite fav) { service.Export(file, fav.Md5); return "added"; },
                (added, exists) => "已导出 " + added + " 个到 " + Config.ExportDir);
        }

        async void ImportSelected()
        {
            List<Favorite> chosen = SelectedFavorites();
            if (chosen.Count == 0) { SetStatus("请先点选要导入的表情"); return; }
            YyAccount account;
            try { account = YySearchImport.SelectAccount(this, service.FindAccounts()); }
            catch (YyUnavailable ex) { SetStatus(ex.Message); return; }
            if (account == null) return;
            await RunFavorites(chosen, "导入", delegate(string file, Favorite fav) { return service.Import(file, account, fav.Md5); },
                (added, exists) => "已导入 " + account.Name + "：新增 " + added + " 个" + (exists > 0 ? "，" + exists + " 个已经在 YY 里" : ""));
        }

        async Task RunFavorites(List<Favorite> chosen, string verb, Func<string, Favorite, string> place, Func<int, int, string> summary)
        {
            SetBusy(true);
            Account account = current;
            int added = 0, exists = 0;
            List<string> failed = new List<string>();
            newArrivals = 0;
            try
            {
                await Task.Run(() => service.WithNewFavorites(account, delegate
                {
                    ImportPolicy policy = Policy();
                    for (int i = 0; i < chosen.Count; i++)
                    {
                        SetStatus("正在" + verb + " " + (i + 1) + "/" + chosen.Count + "…");
                        try
                        {
                            if (place(service.Convert(chosen[i].Data, policy, service.Token), chosen[i]) == "exists") exists++;
                            else added++;
                        }
                        catch (InvalidDataException ex) { failed.Add("#" + (chosen[i].Index + 1) + " " + ex.Message); }
                    }
                    return added;
                }));
                string text = summary(added, exists);
                if (failed.Count > 0) text += "；" + failed.Count + " 个无法转换：" + String.Join("，", failed);
                if (newArrivals > 0) text += "；期间新收藏的 " + newArrivals + " 个表情已加入";
                SetStatus(text);
            }
            catch (OperationCanceledException) { }
            catch (ServiceException ex) { SetStatus(ex.Message); }
            catch (YyUnavailable ex) { SetStatus(ex.Message); }
            catch (Exception ex)
            {
                Program.Log(ex);
                SetStatus(verb + "失败：" + ex.Message);
            }
            finally
            {
                if (!IsDisposed) SetBusy(false);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            animTimer.Stop();
            ClearTiles();
            base.OnFormClosed(e);
        }
    }
}
