using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using WxFav;

namespace WxEmojiSearch
{
    /// <summary>The single search surface: one quiet window that turns from a start page into results in place.</summary>
    internal sealed class MainForm : AssistantWindow
    {
        private readonly SearchField _search = new SearchField();
        private readonly Button _cancel = new AssistantButton();
        private readonly LandingView _landing = new LandingView();
        private readonly StickerGrid _grid = new StickerGrid();
        private readonly ActionBar _bar = new ActionBar();

        private CancellationTokenSource _cts;
        private List<string> _history;
        private string _keyword = "";
        private int _page;
        private bool _hasMore;
        private bool _loading;
        private bool _searched;
        private int _searchGeneration;
        private bool _initialSized;
        private CancellationTokenSource _yyImport;

        internal MainForm()
        {
            StickerTheme.Apply(this);
            Text = "在线搜表情";
            BackColor = Theme.Surface;
            ForeColor = Theme.Ink;
            Font = Theme.Font(10F);
            // Automatic scaling is off. Every size below is multiplied by Theme.Scale by hand
            // instead.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            DoubleBuffered = true;
            KeyPreview = true;
            MinimumSize = new Size(760, 560);

            _cancel.Text = "取消";
            _cancel.FlatStyle = FlatStyle.Flat;
            _cancel.FlatAppearance.BorderSize = 0;
            _cancel.FlatAppearance.MouseOverBackColor = Theme.Surface;
            _cancel.FlatAppearance.MouseDownBackColor = Theme.Surface;
            _cancel.BackColor = Theme.Surface;
            _cancel.ForeColor = Theme.Green;
            _cancel.Font = Theme.Font(10.5F);
            _cancel.Cursor = Cursors.Hand;
            _cancel.TabStop = false;
            _cancel.Visible = false;
            _cancel.UseVisualStyleBackColor = false;
            _cancel.MouseEnter += (a, b) => { _cancel.ForeColor = Theme.GreenPressed; };
            _cancel.MouseLeave += (a, b) => { _cancel.ForeColor = Theme.Green; };
            _cancel.Click += (a, b) => { ExitSearch(); };

            _grid.Visible = false;
            _bar.Visible = false;
            Controls.Add(_search);
            Controls.Add(_cancel);
            Controls.Add(_landing);
            Controls.Add(_grid);
            Controls.Add(_bar);
            // In Windows Forms, controls added later sit lower in the z-order, so the bar is
            // raised above the grid explicitly.
            _bar.BringToFront();

            _search.SearchRequested += (a, b) => { StartSearch(_search.Keyword, true); };
            _search.MoveToResults += (a, b) => { if (_grid.Visible) _grid.Focus(); };

            _landing.SearchRequested = (word) => { StartSearch(word, true); };
            _landing.ClearHistoryRequested = () =>
            {
                _history.Clear();
                HistoryStore.Save(_history);
                _landing.SetRecent(_history);
            };

            _grid.NeedMore += () => { LoadMore(); };
            _grid.SelectionChanged = OnGridSelection;
            _grid.CopyRequested = () => { CopySelected(false); };
            _grid.SaveRequested = SaveSelected;
            _grid.ContextMenuRequested = ShowGridMenu;
            _grid.RetryRequested = (first) =>
            {
                if (first) StartSearch(_keyword, false);
                else LoadMore();
            };

            _bar.ActionRequested = (action) =>
            {
                if (action == "copygo") CopySelected(true);
                else if (action == "copy") CopySelected(false);
                else if (action == "save") SaveSelected();
                else if (action == "yy") ImportSelectedToYy();
                else if (action == "wait") _grid.ShowToast("表情还在加载，请稍候");
            };

            _history = HistoryStore.Load();
            _landing.SetRecent(_history);

            Shown += (a, b) => _search.FocusEdit();
            Resize += (a, b) => { LayoutChildren(); Invalidate(); };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Handle creation can happen more than once. The first-show sizing must run only once
            // so it does not undo a size the user chose. Example at 144 DPI (scale 1.5) with a
            // 1920x1040 working area: width is min(1530, 1860) = 1530 and height is min(1080, 980)
            // = 980.
            if (_initialSized) return;
            _initialSized = true;
#if MONO
            var scale = Theme.Scale(this);
#else
            var scale = DeviceDpi / 96F;
#endif
            var work = Screen.FromHandle(Handle).WorkingArea;
            var width = Math.Min((int)Math.Round(1020 * scale), Math.Max(720, work.Width - 60));
            var height = Math.Min((int)Math.Round(720 * scale), Math.Max(520, work.Height - 60));
            ClientSize = new Size(width, height);
            // The constructor's MinimumSize is in unscaled pixels. It is replaced here with the
            // DPI-scaled size.
            MinimumSize = new Size((int)Math.Round(760 * scale), (int)Math.Round(560 * scale));
            CenterToScreen();
            LayoutChildren();
        }

#if !MONO
        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            base.OnDpiChanged(e);
            MinimumSize = new Size((int)Math.Round(760 * Theme.Scale(this)), (int)Math.Round(560 * Theme.Scale(this)));
            LayoutChildren();
            Invalidate();
        }
#endif

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            float scale = Theme.Scale(this);
            var searchHeight = (int)Math.Round(88 * scale);
            var top = ChromeHeight + searchHeight;
            using (var line = new Pen(Theme.Line, 1))
            {
                // The divider sits at the bottom of the search band. It must match
                // LayoutChildren's 88-unit searchHeight. The half-pixel offset lands the 1-pixel
                // pen on a single row.
                e.Graphics.DrawLine(line, 0, top - .5f, ClientSize.Width, top - .5f);
            }
        }

        private void LayoutChildren()
        {
            // A minimized window reports a zero client size. Laying out then would squeeze every
            // child to nothing.
            if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
            var scale = Theme.Scale(this);
            var searchHeight = (int)Math.Round(88 * scale);
            var top = ChromeHeight;
            var outer = (int)Math.Round(24 * scale);
            var fieldHeight = (int)Math.Round(44 * scale);
            var cancelWidth = (int)Math.Round(64 * scale);
            var gap = (int)Math.Round(8 * scale);
            var rightInset = (int)Math.Round(20 * scale);
            // Example at scale 1.0 and 1020 wide: 1020 - 24 - 8 - 64 - 20 = 904. The field never
            // gets narrower than 200.
            var fieldWidth = Math.Max(200, ClientSize.Width - outer - gap - cancelWidth - rightInset);
            _search.SetBounds(outer, top + (searchHeight - fieldHeight) / 2, fieldWidth, fieldHeight);
            int cancelHeight = (int)Math.Round(34 * scale);
            _cancel.SetBounds(ClientSize.Width - rightInset - cancelWidth, top + (searchHeight - cancelHeight) / 2, cancelWidth, cancelHeight);

            var bodyTop = top + searchHeight;
            var barHeight = _bar.Visible ? (int)Math.Round(96 * scale) : 0;
            var bodyHeight = Math.Max(0, ClientSize.Height - bodyTop);
            _landing.SetBounds(0, bodyTop, ClientSize.Width, bodyHeight);
            // The grid gives up the bar's height only while the bar is shown. The landing view
            // always spans the whole body.
            _grid.SetBounds(0, bodyTop, ClientSize.Width, Math.Max(0, bodyHeight - barHeight));
            _bar.SetBounds(0, ClientSize.Height - barHeight, ClientSize.Width, barHeight);
        }

        private void EnterResults()
        {
            _searched = true;
            _landing.Visible = false;
            _grid.Visible = true;
            _cancel.Visible = true;
            LayoutChildren();
        }

        private void ExitSearch()
        {
            CancelSearch();
            _searched = false;
            _search.Keyword = "";
            _landing.SetRecent(_history);
            _landing.Visible = true;
            _grid.Visible = false;
            _cancel.Visible = false;
            if (_bar.Visible) { _bar.Visible = false; _bar.Clear(); }
            LayoutChildren();
            _search.FocusEdit();
        }

        private async void StartSearch(string raw, bool remember)
        {
            // A keyword that cleans to empty only refocuses the field. Current results and history
            // stay as they are.
            var word = HistoryStore.Clean(raw);
            if (word.Length == 0)
            {
                _search.FocusEdit();
                return;
            }
            // History is written before the previous search is cancelled. Retries pass remember as
            // false so they do not reorder the list.
            if (remember) AddHistory(word);
            CancelSearch();
            // Each search takes a fresh generation number. Responses from an earlier search
            // compare unequal in LoadPageAsync and are dropped, even when their request ignored
            // the cancellation token. CancelSearch has already bumped the counter once, so a new
            // search moves it by two.
            var generation = ++_searchGeneration;
            _cts = new CancellationTokenSource();
            _keyword = word;
            _page = 0;
            _hasMore = false;
            _loading = false;
            _search.Keyword = word;
            _bar.Visible = false;
            _bar.Clear();
            EnterResults();
            _grid.BeginSearch(word, _cts.Token);
            _grid.Focus();
            await LoadPageAsync(true, _cts.Token, generation);
        }

        private void CancelSearch()
        {
            var previous = _cts;
            _cts = null;
            // Cancel can throw from registered callbacks. Any such error is ignored so the reset
            // below always runs.
            if (previous != null) { try { previous.Cancel(); } catch { } }
            _searchGeneration++;
            _loading = false;
            _hasMore = false;
            _page = 0;
            _grid.ClearAll();
        }

        private async System.Threading.Tasks.Task LoadPageAsync(bool first, CancellationToken token, int generation)
        {
            // One page request at a time per search. The first page is called with the generation
            // just taken, so it passes unless something cancelled in between.
            if (_loading || generation != _searchGeneration) return;
            _loading = true;
            if (!first) _grid.SetLoadingMore(true);
            try
            {
                int next = _page + 1;
                var result = await StickerSearchClient.SearchAsync(_keyword, next, token);
                // Checked again after the await because a newer search or ExitSearch may have run
                // while this request was in flight. Writing _page or appending here would mix
                // stale results into the new grid.
                if (token.IsCancellationRequested || generation != _searchGeneration) return;
                // _page advances only after a successful response. A failed or cancelled request
                // leaves it unchanged, so a retry asks for the same page number again.
                _page = next;
                _hasMore = result.HasMore;
                _grid.AppendPage(result.Items, result.HasMore, token);
                if (first && result.Items.Count == 0) _grid.ShowEmpty(_keyword);
            }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                if (token.IsCancellationRequested || generation != _searchGeneration) return;
                Program.Log(error);
                var message = FriendlyMessage(error);
                if (first) _grid.ShowFirstPageError(message);
                else
                {
                    // A failed load-more keeps _hasMore true so scrolling or Retry can request the
                    // same page again, instead of treating the list as finished.
                    _hasMore = true;
                    _grid.ShowLoadMoreError(message);
                }
            }
            finally
            {
                // Only the generation that still owns the state may clear _loading. A stale
                // request finishing late must not reset the flag of a newer search that is
                // mid-load, or two page requests could overlap.
                if (generation == _searchGeneration)
                {
                    _loading = false;
                    // When cancelled, CancelSearch has already cleared the grid, so the
                    // loading-more indicator is not touched again.
                    if (!token.IsCancellationRequested) _grid.SetLoadingMore(false);
                }
            }
        }

        private async void LoadMore()
        {
            // _searchGeneration is 0 only before any search or cancel has run. The remaining
            // checks stop paging after ExitSearch, when _cts is null, or while a request is
            // outstanding.
            if (_loading || !_hasMore || _cts == null || _cts.IsCancellationRequested || _searchGeneration == 0) return;
            await LoadPageAsync(false, _cts.Token, _searchGeneration);
        }

        private void OnGridSelection(StickerSelection selection)
        {
            if (selection == null)
            {
                if (_bar.Visible) { _bar.Clear(); _bar.Visible = false; LayoutChildren(); _grid.Invalidate(); }
                return;
            }
            var wasVisible = _bar.Visible;
            _bar.SetSelection(selection.Hit, selection.Data);
            _bar.Visible = true;
            // Layout is redone only when the bar appears. The grid has just shrunk by the bar's
            // height, so the selected cell is scrolled back into view.
            if (!wasVisible) { LayoutChildren(); _grid.EnsureSelectedVisible(); }
            _bar.Invalidate();
        }

        private async void ImportSelectedToYy()
        {
            // A non-null _yyImport means an import is running, so repeated clicks are ignored
            // until the finally block clears it.
            if (_yyImport != null) return;
            var selection = _grid.Selected;
            if (selection == null || selection.Data == null || selection.Data.Length == 0)
            {
                _grid.ShowToast("表情还在加载，请稍候");
                return;
            }
            var cancellation = new CancellationTokenSource();
            _yyImport = cancellation;
            _bar.SetImportBusy(true);
            var token = cancellation.Token;
            try
            {
                YySearchImport.Prepared preparation = await System.Threading.Tasks.Task.Run(() => YySearchImport.Prepare(selection.Data, selection.Hit.ImageId, token), token);
                // Task.Run's token only prevents a task from starting. This check catches a cancel
                // that arrived while Prepare was running.
                token.ThrowIfCancellationRequested();
                // Account selection runs on the UI thread with this form as owner, between the two
                // background steps. A null account ends the import quietly, and the finally block
                // still resets the busy state.
                YyAccount account = YySearchImport.SelectAccount(this, preparation.Accounts);
                if (account == null) return;
                string outcome = await System.Threading.Tasks.Task.Run(() => YySearchImport.Submit(preparation, account, token), token);
                token.ThrowIfCancellationRequested();
                _grid.ShowToast(YySearchImport.ResultText(outcome));
            }
            catch (OperationCanceledException) { }
            catch (ServiceException error)
            {
                // The form may have been closed while awaiting, so nothing is shown on a disposed
                // or cancelled window.
                if (!IsDisposed && !token.IsCancellationRequested) _grid.ShowToast(error.Message);
            }
            catch (YyUnavailable error)
            {
                if (!IsDisposed && !token.IsCancellationRequested) _grid.ShowToast(error.Message);
            }
            catch (Exception error)
            {
                Program.Log(error);
                if (!IsDisposed && !token.IsCancellationRequested) _grid.ShowToast("YY 导入失败，请稍后重试。");
            }
            finally
            {
                // Cleared before disposing so a later click never sees a disposed source.
                _yyImport = null;
                cancellation.Dispose();
                if (!IsDisposed) _bar.SetImportBusy(false);
            }
        }

        private void CopySelected(bool goToWechat)
        {
            var selection = _grid.Selected;
            if (selection == null) return;
            if (selection.Data == null || selection.Data.Length == 0)
            {
                // Empty data means either still downloading or failed. The toast tells the user
                // which one.
                _grid.ShowToast(selection.Loading ? "表情还在加载，请稍候" : "这个表情加载失败，请点击重试");
                return;
            }
            try { StickerActions.CopyAnimatedFile(selection.Hit, selection.Data); }
            catch (Exception error)
            {
                Program.Log(error);
                _grid.ShowToast("复制失败，请稍后重试或使用“保存”");
                return;
            }
            if (goToWechat)
            {
                var activated = WechatActivator.Activate();
                _grid.ShowToast(activated ? "已复制，在微信输入框按 Ctrl+V 发送" : "已复制；未检测到微信，请手动打开后粘贴");
            }
            else _grid.ShowToast("已复制动图，到微信输入框按 Ctrl+V 即可发送");
        }

        private void SaveSelected()
        {
            var selection = _grid.Selected;
            if (selection == null) return;
            if (selection.Data == null || selection.Data.Length == 0) { _grid.ShowToast("表情还在加载，请稍候"); return; }
            var extension = (selection.Hit.Extension ?? "gif").ToLowerInvariant();
            // Only gif, png and jpg are offered. A missing or other extension falls back to gif.
            if (extension != "gif" && extension != "png" && extension != "jpg") extension = "gif";
            string folder;
            try
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "微信表情");
                Directory.CreateDirectory(folder);
            }
            catch { folder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures); }
            using (var dialog = new SaveFileDialog
            {
                Title = "保存表情",
                InitialDirectory = folder,
                FileName = "微信表情_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "." + extension,
                Filter = "GIF 动图|*.gif|PNG 图片|*.png|JPEG 图片|*.jpg|所有文件|*.*",
                FilterIndex = extension == "gif" ? 1 : extension == "png" ? 2 : 3,
                AddExtension = true,
                OverwritePrompt = true,
                RestoreDirectory = false
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    File.WriteAllBytes(dialog.FileName, selection.Data);
                    _grid.ShowToast("已保存：" + Path.GetFileName(dialog.FileName));
                }
                catch (Exception error)
                {
                    Program.Log(error);
                    AssistantMessageBox.Show(this, "保存失败：" + error.Message, "微信表情搜索", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        private void CopyStatic(StickerSelection selection)
        {
            if (selection == null || selection.Data == null) return;
            try
            {
                using (var image = StickerImage.Create(selection.Data, selection.Hit.Extension))
                    StickerActions.CopyStaticImage(image);
                _grid.ShowToast("已复制为静态图片");
            }
            catch (Exception error)
            {
                Program.Log(error);
                _grid.ShowToast("复制静态图失败");
            }
        }

        private void ShowGridMenu(Point screenPoint)
        {
            var selection = _grid.Selected;
            if (selection == null) return;
            var haveData = selection.Data != null && selection.Data.Length != 0;
            var menu = new ContextMenuStrip
            {
                ShowImageMargin = false,
                ShowCheckMargin = false,
                Font = Theme.Font(9.5F),
                BackColor = Theme.Surface,
                Renderer = new ToolStripProfessionalRenderer(new MenuColors())
            };
            var copyItem = new ToolStripMenuItem("复制动图") { Enabled = haveData, ShortcutKeyDisplayString = "Ctrl+C" };
            var copyStaticItem = new ToolStripMenuItem("复制静态图片") { Enabled = haveData };
            var saveItem = new ToolStripMenuItem("另存为…") { Enabled = haveData, ShortcutKeyDisplayString = "Ctrl+S" };
            var showItem = new ToolStripMenuItem("在文件夹中显示") { Enabled = haveData };
            copyItem.Click += (a, b) => { CopySelected(false); };
            // These two handlers use the selection captured when the menu opened. Copy and Save
            // read _grid.Selected again at click time.
            copyStaticItem.Click += (a, b) => { CopyStatic(selection); };
            saveItem.Click += (a, b) => { SaveSelected(); };
            showItem.Click += (a, b) =>
            {
                try { StickerActions.ShowInExplorer(selection.Hit, selection.Data); }
                catch (Exception error) { Program.Log(error); _grid.ShowToast("无法打开文件夹"); }
            };
            menu.Items.Add(copyItem);
            menu.Items.Add(copyStaticItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(saveItem);
            menu.Items.Add(showItem);
            // A new menu is built on every right-click, so each one is disposed once it closes.
            menu.Closed += (a, b) => menu.Dispose();
            menu.Show(screenPoint);
        }

        private void AddHistory(string keyword)
        {
            keyword = HistoryStore.Clean(keyword);
            if (keyword.Length == 0) return;
            // Duplicates are matched ignoring case, and the new spelling wins. Searching "Cat"
            // when "cat" is stored moves "Cat" to the front. The list is capped at the 12 newest
            // entries.
            _history.RemoveAll((item) => string.Equals(item, keyword, StringComparison.OrdinalIgnoreCase));
            _history.Insert(0, keyword);
            if (_history.Count > HistoryStore.MaxHistory) _history.RemoveRange(HistoryStore.MaxHistory, _history.Count - HistoryStore.MaxHistory);
            HistoryStore.Save(_history);
            _landing.SetRecent(_history);
        }

        private static string FriendlyMessage(Exception error)
        {
            // The first match wins. StickerSearchException messages are shown as they are, and
            // anything unrecognised gets the generic text.
            if (error is TimeoutException) return "连接超时，请检查网络后重试。";
            if (error is StickerSearchException) return error.Message;
            if (error is System.Net.Http.HttpRequestException) return "网络连接失败，请检查网络后重试。";
            if (error is System.IO.IOException) return "网络连接中断，请稍后重试。";
            return "搜索失败，请稍后重试。";
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            CancelSearch();
            HistoryStore.Save(_history);
            base.OnFormClosing(e);
            // The import is cancelled only when the close goes ahead. If a handler sets e.Cancel,
            // the import keeps running.
            if (!e.Cancel) _yyImport?.Cancel();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.F)) { _search.SelectAllText(); return true; }
            // Escape steps back one level: first it clears the selection, then it leaves results.
            // It is skipped while the search field has focus, so the field's own Escape can clear
            // the text.
            if (keyData == Keys.Escape && !_search.ContainsFocus)
            {
                if (_grid.Selected != null) { _grid.SelectNone(); return true; }
                if (_searched) { ExitSearch(); return true; }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private sealed class MenuColors : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground { get { return Theme.Surface; } }
            public override Color ImageMarginGradientBegin { get { return Theme.Surface; } }
            public override Color ImageMarginGradientMiddle { get { return Theme.Surface; } }
            public override Color ImageMarginGradientEnd { get { return Theme.Surface; } }
            public override Color MenuBorder { get { return Theme.Line; } }
            public override Color MenuItemBorder { get { return Theme.GreenSoft; } }
            public override Color MenuItemSelected { get { return Theme.GreenSoft; } }
            public override Color MenuItemSelectedGradientBegin { get { return Theme.GreenSoft; } }
            public override Color MenuItemSelectedGradientEnd { get { return Theme.GreenSoft; } }
            public override Color SeparatorDark { get { return Theme.Line; } }
            public override Color SeparatorLight { get { return Theme.Line; } }
        }
    }

    /// <summary>A single-line input drawn as one soft capsule with an inset magnifier and a
    /// clear affordance that appears only while something is typed. Owner-drawn so the shape,
    /// the inset and the focus halo are all part of the design's own rhythm.</summary>
    internal sealed class SearchField : Control
    {
        private const int EmSetCueBanner = 0x1501;
        private readonly TextBox _edit;
        private readonly Font _textFont;
        private bool _clearHover;
        private bool _lensHover;
        private bool _cueApplied;

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr parameter, string text);

        internal event EventHandler SearchRequested;
        internal event EventHandler MoveToResults;

        internal SearchField()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Surface;
            _textFont = Theme.Font(10.5F);
            _edit = new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = Theme.Field,
                ForeColor = Theme.Ink,
                Font = _textFont,
                MaxLength = 60,
                TabStop = true,
                AccessibleName = "搜索表情"
            };
            _edit.TextChanged += (a, b) => Invalidate();
            _edit.KeyDown += OnEditKeyDown;
            _edit.Enter += (a, b) => Invalidate();
            _edit.Leave += (a, b) => Invalidate();
            Controls.Add(_edit);
            AccessibleName = "搜索表情";
            AccessibleRole = AccessibleRole.Text;
            Cursor = Cursors.IBeam;
        }

        internal string Keyword
        {
            get { return _edit.Text; }
            // Setting the same text is a no-op, which avoids a TextChanged repaint. Otherwise the
            // caret is moved to the end.
            set { var text = value ?? ""; if (_edit.Text == text) return; _edit.Text = text; _edit.SelectionStart = _edit.TextLength; }
        }

        internal void FocusEdit() { _edit.Focus(); }
        internal void SelectAllText() { _edit.Focus(); _edit.SelectAll(); }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ApplyCueBanner();
        }

        private void ApplyCueBanner()
        {
            if (_cueApplied || !IsHandleCreated) return;
            // A wParam of 1 keeps the cue text visible while the edit has focus. It is sent once,
            // after handles exist.
            try { SendMessage(_edit.Handle, EmSetCueBanner, new IntPtr(1), "搜索表情"); _cueApplied = true; } catch { }
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutEdit(); Invalidate(); }
        protected override void OnDpiChangedAfterParent(EventArgs e) { base.OnDpiChangedAfterParent(e); LayoutEdit(); Invalidate(); }

        private void LayoutEdit()
        {
            var scale = Theme.Scale(this);
            var leading = (int)Math.Round(44 * scale);
            var inset = (int)Math.Round(38 * scale);
            var preferred = _edit.PreferredHeight;
            // The edit is centred vertically, then raised by one scaled pixel. The left offset of
            // 44 clears the lens, and the right inset of 38 clears the clear button.
            var top = Math.Max(0, (Height - preferred) / 2 - (int)Math.Round(scale));
            _edit.SetBounds(leading, top, Math.Max(20, Width - leading - inset), preferred);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Prepare(g);
            g.Clear(Theme.Surface);
            float scale = Theme.Scale(this);
            // The capsule is inset by one pixel so the focus ring is not clipped at the edges. A
            // radius of half the height gives fully round ends.
            var rect = new RectangleF(1, 1, Width - 2, Height - 2);
            float radius = Height / 2F;

            using (var fill = new SolidBrush(Theme.Field))
                Theme.FillRound(g, fill, rect, radius);

            if (_edit.Focused)
            {
                using (var ring = new Pen(Theme.Green, Math.Max(1.2F, 1.4F * scale)))
                    Theme.DrawRound(g, ring, rect, radius);
            }

            // Search lens, inset from the leading edge so the text begins clear of it.
            float lensY = Height / 2F;
            float lensX = 22F * scale;
            float lensR = 6.6F * scale;
            using (var lens = new Pen(_lensHover ? Theme.Ink : Theme.Muted, Math.Max(1.3F, 1.7F * scale)))
            {
                lens.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                lens.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                g.DrawEllipse(lens, lensX - lensR, lensY - lensR, lensR * 2, lensR * 2);
                g.DrawLine(lens, lensX + lensR * 0.72F, lensY + lensR * 0.72F, lensX + lensR * 1.55F, lensY + lensR * 1.55F);
            }

            // Clear affordance, present only with content.
            if (_edit.TextLength != 0)
            {
                float cx = Width - 22F * scale;
                float r = 8.2F * scale;
                using (var circle = new SolidBrush(_clearHover ? Color.FromArgb(191, 197, 205) : Color.FromArgb(215, 220, 226)))
                    g.FillEllipse(circle, cx - r, lensY - r, r * 2, r * 2);
                using (var cross = new Pen(Color.White, Math.Max(1.2F, 1.5F * scale)))
                {
                    cross.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    cross.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    float d = r * 0.42F;
                    g.DrawLine(cross, cx - d, lensY - d, cx + d, lensY + d);
                    g.DrawLine(cross, cx + d, lensY - d, cx - d, lensY + d);
                }
            }
        }

        private void OnEditKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                // Suppressing the key press stops the single-line TextBox from beeping on Return.
                e.SuppressKeyPress = true;
                e.Handled = true;
                if (SearchRequested != null) SearchRequested(this, EventArgs.Empty);
            }
            else if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Next)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                if (MoveToResults != null) MoveToResults(this, EventArgs.Empty);
            }
            else if (e.KeyCode == Keys.Escape && _edit.TextLength != 0)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                Keyword = "";
                _edit.Focus();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            bool clear = InClear(e.Location);
            bool lens = InLens(e.Location);
            // Repaints and cursor changes happen only when a hover state actually flips.
            if (clear != _clearHover || lens != _lensHover)
            {
                _clearHover = clear;
                _lensHover = lens;
                Cursor = clear || lens ? Cursors.Hand : Cursors.IBeam;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_clearHover || _lensHover) { _clearHover = false; _lensHover = false; Cursor = Cursors.IBeam; Invalidate(); }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            if (InClear(e.Location)) { Keyword = ""; _edit.Focus(); Invalidate(); return; }
            if (InLens(e.Location))
            {
                if (_edit.TextLength != 0) { if (SearchRequested != null) SearchRequested(this, EventArgs.Empty); }
                else _edit.Focus();
                return;
            }
            _edit.Focus();
        }

        private bool InLens(Point point)
        {
            float scale = Theme.Scale(this);
            float dx = point.X - 22F * scale;
            float dy = point.Y - Height / 2F;
            // The hit radius of 15 is larger than the drawn lens, making it an easier target. The
            // centre matches the drawing, 22 units from the left edge.
            float r = 15F * scale;
            return dx * dx + dy * dy <= r * r;
        }

        private bool InClear(Point point)
        {
            // With no text the clear button is not drawn, so it must not take clicks either.
            if (_edit.TextLength == 0) return false;
            float scale = Theme.Scale(this);
            float dx = point.X - (Width - 22F * scale);
            float dy = point.Y - Height / 2F;
            float r = 15F * scale;
            return dx * dx + dy * dy <= r * r;
        }

        protected override void Dispose(bool disposing)
        {
            // The font was created by this control, so this control disposes it.
            if (disposing) { _edit.Dispose(); _textFont.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
