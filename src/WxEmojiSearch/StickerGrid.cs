using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace WxEmojiSearch
{
    /// <summary>The results: a scrolling grid of cells, each downloading and animating its own sticker.</summary>
    internal sealed class StickerGrid : Control
    {
        internal event Action NeedMore;
        internal Action<StickerSelection> SelectionChanged;
        internal Action CopyRequested;
        internal Action SaveRequested;
        internal Action<Point> ContextMenuRequested;
        internal Action<bool> RetryRequested;

        private sealed class Cell
        {
            internal StickerSelection Selection;
            internal StickerImage Image;
        }

        private readonly List<Cell> _cells = new List<Cell>();
        private readonly VScrollBar _scroll = new VScrollBar();
        private readonly System.Windows.Forms.Timer _tick = new System.Windows.Forms.Timer { Interval = 50 };
        private CancellationToken _token;
        private int _selected = -1;
        private bool _hasMore;
        private bool _loadingMore;
        private bool _searching;
        private string _empty;
        private string _firstError;
        private string _moreError;
        private string _toast;
        private long _toastUntil;
        private Rectangle _retry;
        private Point _dragFrom;
        private int _dragCell = -1;

        internal StickerGrid()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
            BackColor = Theme.Surface;
            TabStop = true;
            _scroll.Dock = DockStyle.Right;
            _scroll.ValueChanged += (a, b) => { Invalidate(); CheckNeedMore(); };
            Controls.Add(_scroll);
            _tick.Tick += (a, b) => OnTick();
            _tick.Start();
        }

        internal StickerSelection Selected { get { return _selected < 0 ? null : _cells[_selected].Selection; } }

        private float Zoom => Theme.Scale(this);
        private int CellSize => (int)Math.Round(112 * Zoom);
        private int Gap => (int)Math.Round(12 * Zoom);
        private int Pad => (int)Math.Round(24 * Zoom);
        private int Columns => Math.Max(1, (ClientSize.Width - _scroll.Width - Pad * 2 + Gap) / (CellSize + Gap));
        private int ContentHeight => Pad + (_cells.Count + Columns - 1) / Columns * (CellSize + Gap) + (int)Math.Round(56 * Zoom);

        private Rectangle CellBounds(int index)
        {
            return new Rectangle(Pad + index % Columns * (CellSize + Gap), Pad + index / Columns * (CellSize + Gap) - _scroll.Value, CellSize, CellSize);
        }

        private int CellAt(Point point)
        {
            for (var i = 0; i < _cells.Count; i++) if (CellBounds(i).Contains(point)) return i;
            return -1;
        }

        internal void BeginSearch(string keyword, CancellationToken token)
        {
            ClearAll();
            _token = token;
            _searching = true;
            Invalidate();
        }

        internal void ClearAll()
        {
            var had = _selected >= 0;
            foreach (var cell in _cells) if (cell.Image != null) cell.Image.Dispose();
            _cells.Clear();
            _selected = -1;
            _hasMore = _loadingMore = _searching = false;
            _empty = _firstError = _moreError = null;
            UpdateScroll();
            _scroll.Value = 0;
            Invalidate();
            if (had) SelectionChanged?.Invoke(null);
        }

        internal void AppendPage(List<StickerHit> items, bool hasMore, CancellationToken token)
        {
            _searching = false;
            _hasMore = hasMore;
            foreach (var hit in items)
            {
                var cell = new Cell { Selection = new StickerSelection { Hit = hit } };
                _cells.Add(cell);
                Load(cell, token);
            }
            UpdateScroll();
            Invalidate();
        }

        private async void Load(Cell cell, CancellationToken token)
        {
            var selection = cell.Selection;
            selection.Loading = true;
            selection.Error = null;
            try
            {
                var data = await StickerSearchClient.DownloadAsync(selection.Hit.ImageUrl, token);
                if (token.IsCancellationRequested) return;
                selection.Data = data;
                try { cell.Image = StickerImage.Create(data, selection.Hit.Extension); }
                catch (Exception) { }
            }
            catch (Exception error)
            {
                if (token.IsCancellationRequested) return;
                selection.Error = error.Message;
            }
            finally
            {
                selection.Loading = false;
            }
            if (!_cells.Contains(cell)) { if (cell.Image != null) cell.Image.Dispose(); return; }
            // The selection is raised again once its data has arrived.
            if (Selected == selection) SelectionChanged?.Invoke(selection);
            Invalidate();
        }

        internal void ShowEmpty(string keyword) { _searching = false; _empty = keyword; Invalidate(); }
        internal void ShowFirstPageError(string message) { _searching = false; _firstError = message; Invalidate(); }
        internal void ShowLoadMoreError(string message) { _moreError = message; Invalidate(); }

        internal void SetLoadingMore(bool loading)
        {
            _loadingMore = loading;
            if (loading) _moreError = null;
            Invalidate();
            if (!loading) CheckNeedMore();
        }

        /// <summary>Asks for the next page while the end of the list is within a row of the view.</summary>
        private void CheckNeedMore()
        {
            if (!_hasMore || _loadingMore || _searching || _moreError != null || _cells.Count == 0) return;
            if (_scroll.Value + ClientSize.Height >= ContentHeight - CellSize) NeedMore?.Invoke();
        }

        internal void SelectNone() { Select(-1); }

        private void Select(int index)
        {
            if (index == _selected) return;
            _selected = index;
            Invalidate();
            SelectionChanged?.Invoke(Selected);
        }

        internal void EnsureSelectedVisible()
        {
            if (_selected < 0) return;
            var bounds = CellBounds(_selected);
            var value = _scroll.Value;
            if (bounds.Top < 0) value += bounds.Top - Gap;
            else if (bounds.Bottom > ClientSize.Height) value += bounds.Bottom - ClientSize.Height + Gap;
            _scroll.Value = Math.Max(0, Math.Min(value, Math.Max(0, _scroll.Maximum - _scroll.LargeChange + 1)));
        }

        internal void ShowToast(string text)
        {
            _toast = text;
            _toastUntil = Environment.TickCount + 2500L;
            Invalidate();
        }

        private void UpdateScroll()
        {
            _scroll.Maximum = Math.Max(0, ContentHeight);
            _scroll.LargeChange = Math.Max(1, ClientSize.Height);
            _scroll.SmallChange = CellSize / 2 + 1;
            _scroll.Visible = ContentHeight > ClientSize.Height;
            if (_scroll.Value > Math.Max(0, _scroll.Maximum - _scroll.LargeChange + 1)) _scroll.Value = Math.Max(0, _scroll.Maximum - _scroll.LargeChange + 1);
        }

        private void OnTick()
        {
            if (_toast != null && Environment.TickCount > _toastUntil) { _toast = null; Invalidate(); }
            for (var i = 0; i < _cells.Count; i++)
            {
                if (_cells[i].Image == null || _cells[i].Image.FrameCount < 2) continue;
                var bounds = CellBounds(i);
                if (bounds.Bottom > 0 && bounds.Top < ClientSize.Height) Invalidate(bounds);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            UpdateScroll();
            CheckNeedMore();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Prepare(g);
            g.Clear(Theme.Surface);
            var scale = Zoom;
            _retry = Rectangle.Empty;
            var center = new Rectangle(0, 0, ClientSize.Width - (_scroll.Visible ? _scroll.Width : 0), ClientSize.Height);
            using (var font = Theme.Font(10.5F))
            {
                if (_searching) Message(g, font, "正在搜索…", center, false);
                else if (_firstError != null) Message(g, font, _firstError, center, true);
                else if (_empty != null) Message(g, font, "没有找到“" + _empty + "”相关的表情，换个词试试", center, false);
                var time = Environment.TickCount & int.MaxValue;
                for (var i = 0; i < _cells.Count; i++)
                {
                    var bounds = CellBounds(i);
                    if (bounds.Bottom < 0 || bounds.Top > ClientSize.Height) continue;
                    using (var fill = new SolidBrush(i == _selected ? Theme.GreenSoft : Theme.Field))
                        Theme.FillRound(g, fill, bounds, 10 * scale);
                    if (i == _selected)
                        using (var ring = new Pen(Theme.Green, 2 * scale)) Theme.DrawRound(g, ring, bounds, 10 * scale);
                    var cell = _cells[i];
                    var inner = RectangleF.Inflate(bounds, -8 * scale, -8 * scale);
                    if (cell.Image != null) cell.Image.Draw(g, inner, time);
                    else
                        TextRenderer.DrawText(g, cell.Selection.Loading ? "…" : cell.Selection.Error != null ? "加载失败" : "无法预览",
                            font, bounds, Theme.Faint, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                if (_cells.Count > 0)
                {
                    var footer = new Rectangle(0, ContentHeight - (int)Math.Round(56 * scale) - _scroll.Value, center.Width, (int)Math.Round(44 * scale));
                    if (_moreError != null) Message(g, font, _moreError, footer, true);
                    else if (_loadingMore) Message(g, font, "正在加载更多…", footer, false);
                    else if (!_hasMore) Message(g, font, "没有更多了", footer, false);
                }
                if (_toast != null)
                {
                    var size = TextRenderer.MeasureText(_toast, font);
                    var box = new Rectangle((center.Width - size.Width) / 2 - (int)(16 * scale), ClientSize.Height - size.Height - (int)(40 * scale), size.Width + (int)(32 * scale), size.Height + (int)(16 * scale));
                    using (var fill = new SolidBrush(Color.FromArgb(220, 40, 40, 40))) Theme.FillRound(g, fill, box, box.Height / 2F);
                    TextRenderer.DrawText(g, _toast, font, box, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }
        }

        /// <summary>A centred line of text, and a retry link after it for an error.</summary>
        private void Message(Graphics g, Font font, string text, Rectangle area, bool retry)
        {
            var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            var width = TextRenderer.MeasureText(text, font, Size.Empty, flags).Width;
            var link = retry ? TextRenderer.MeasureText("重试", font, Size.Empty, flags).Width : 0;
            var gap = retry ? (int)Math.Round(12 * Zoom) : 0;
            var left = area.X + (area.Width - width - gap - link) / 2;
            TextRenderer.DrawText(g, text, font, new Rectangle(left, area.Y, width, area.Height), retry ? Theme.Danger : Theme.Muted, flags);
            if (!retry) return;
            _retry = new Rectangle(left + width + gap, area.Y, link, area.Height);
            TextRenderer.DrawText(g, "重试", font, _retry, Theme.Green, flags);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            if (e.Button == MouseButtons.Left && _retry.Contains(e.Location))
            {
                var first = _firstError != null;
                _firstError = _moreError = null;
                RetryRequested?.Invoke(first);
                return;
            }
            var index = CellAt(e.Location);
            if (index < 0) { if (e.Button == MouseButtons.Left) SelectNone(); return; }
            Select(index);
            var selection = _cells[index].Selection;
            // A failed download is tried again by clicking it.
            if (selection.Error != null && !selection.Loading) Load(_cells[index], _token);
            if (e.Button == MouseButtons.Right) ContextMenuRequested?.Invoke(PointToScreen(e.Location));
            else { _dragFrom = e.Location; _dragCell = index; }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Cursor = CellAt(e.Location) >= 0 || _retry.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
            if (e.Button != MouseButtons.Left || _dragCell < 0) return;
            var drag = SystemInformation.DragSize;
            if (Math.Abs(e.X - _dragFrom.X) < drag.Width && Math.Abs(e.Y - _dragFrom.Y) < drag.Height) return;
            var selection = _cells[_dragCell].Selection;
            _dragCell = -1;
            if (selection.Data == null) return;
            try
            {
                var path = StickerActions.EnsureClipboardFile(selection.Hit, selection.Data);
                DoDragDrop(new DataObject(DataFormats.FileDrop, new[] { path }), DragDropEffects.Copy);
            }
            catch (Exception error) { WxFav.Program.Log(error); }
        }

        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _dragCell = -1; }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Button == MouseButtons.Left && CellAt(e.Location) >= 0) CopyRequested?.Invoke();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            var max = Math.Max(0, _scroll.Maximum - _scroll.LargeChange + 1);
            _scroll.Value = Math.Max(0, Math.Min(max, _scroll.Value - e.Delta / 120 * _scroll.SmallChange * 2));
        }

        protected override bool IsInputKey(Keys keyData)
        {
            var key = keyData & Keys.KeyCode;
            return key == Keys.Left || key == Keys.Right || key == Keys.Up || key == Keys.Down || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Control && e.KeyCode == Keys.C) { CopyRequested?.Invoke(); return; }
            if (e.Control && e.KeyCode == Keys.S) { SaveRequested?.Invoke(); return; }
            if (_cells.Count == 0) return;
            var step = e.KeyCode == Keys.Left ? -1 : e.KeyCode == Keys.Right ? 1 : e.KeyCode == Keys.Up ? -Columns : e.KeyCode == Keys.Down ? Columns : 0;
            if (step == 0) return;
            e.Handled = true;
            Select(_selected < 0 ? 0 : Math.Max(0, Math.Min(_cells.Count - 1, _selected + step)));
            EnsureSelectedVisible();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { _tick.Dispose(); foreach (var cell in _cells) if (cell.Image != null) cell.Image.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
