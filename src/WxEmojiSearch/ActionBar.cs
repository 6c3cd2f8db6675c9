using System;
using System.Drawing;
using System.Windows.Forms;
using WxFav;

namespace WxEmojiSearch
{
    /// <summary>The bar under the grid: the selected sticker's preview and what can be done with it.</summary>
    internal sealed class ActionBar : Control
    {
        internal Action<string> ActionRequested;

        private readonly Button _yy;
        private readonly Timer _tick = new Timer { Interval = 50 };
        private StickerHit _hit;
        private byte[] _data;
        private StickerImage _image;

        internal ActionBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Surface;
            AddButton("复制并打开微信", "copygo", true);
            AddButton("复制", "copy", false);
            AddButton("保存", "save", false);
            _yy = AddButton("导入 YY", "yy", false);
            _tick.Tick += (a, b) => { if (_image != null && _image.FrameCount > 1) Invalidate(PreviewBounds()); };
            _tick.Start();
        }

        private Button AddButton(string text, string action, bool primary)
        {
            var button = new AssistantButton
            {
                Text = text,
                Font = Theme.Font(10F),
                BackColor = primary ? Theme.Green : Theme.Field,
                ForeColor = primary ? Color.White : Theme.Ink,
                Tag = action
            };
            button.FlatAppearance.MouseOverBackColor = primary ? Theme.GreenPressed : Theme.Line;
            // Pressed before the data arrived: the form says to wait.
            button.Click += (a, b) => ActionRequested?.Invoke(_data == null || _data.Length == 0 ? "wait" : action);
            Controls.Add(button);
            return button;
        }

        internal void SetSelection(StickerHit hit, byte[] data)
        {
            if (_hit != hit || _data != data)
            {
                if (_image != null) _image.Dispose();
                _image = null;
                try { if (data != null && data.Length != 0) _image = StickerImage.Create(data, hit.Extension); }
                catch (Exception) { }
            }
            _hit = hit;
            _data = data;
            Invalidate();
        }

        internal void Clear()
        {
            if (_image != null) _image.Dispose();
            _image = null;
            _hit = null;
            _data = null;
            Invalidate();
        }

        internal void SetImportBusy(bool busy)
        {
            _yy.Enabled = !busy;
            _yy.Text = busy ? "导入中…" : "导入 YY";
        }

        private Rectangle PreviewBounds()
        {
            var scale = Theme.Scale(this);
            return new Rectangle((int)(24 * scale), (int)(12 * scale), (int)(72 * scale), (int)(72 * scale));
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            var scale = Theme.Scale(this);
            var right = ClientSize.Width - (int)(24 * scale);
            var height = (int)(36 * scale);
            for (var i = Controls.Count - 1; i >= 0; i--)
            {
                var button = Controls[i];
                var width = TextRenderer.MeasureText(button.Text, button.Font).Width + (int)(32 * scale);
                right -= width;
                button.SetBounds(right, (ClientSize.Height - height) / 2, width, height);
                right -= (int)(10 * scale);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Prepare(g);
            g.Clear(Theme.Surface);
            using (var line = new Pen(Theme.Line, 1)) g.DrawLine(line, 0, 0, ClientSize.Width, 0);
            if (_hit == null) return;
            var preview = PreviewBounds();
            using (var fill = new SolidBrush(Theme.Field)) Theme.FillRound(g, fill, preview, 8);
            if (_image != null) _image.Draw(g, RectangleF.Inflate(preview, -4, -4), Environment.TickCount & int.MaxValue);
            using (var font = Theme.Font(10F))
            {
                var text = _data == null ? "正在加载…" : (_hit.Extension ?? "gif").ToUpperInvariant() + "  ·  " + (_data.Length + 1023) / 1024 + " KB";
                TextRenderer.DrawText(g, text, font, new Point(preview.Right + 16, preview.Top + preview.Height / 2 - font.Height / 2), Theme.Muted);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { _tick.Dispose(); if (_image != null) _image.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
