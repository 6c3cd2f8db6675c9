using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WxEmojiSearch {
    /// <summary>
    /// 首页：只放标题、几个可以直接点的词和最近搜过的词。
    /// 窗口够宽时右上角画一个淡淡的笑脸气泡作装饰。
    /// </summary>
    internal sealed class LandingView : Control {
        /// <summary>
        /// Drawn as chips in this order, and a click searches the word as written here.
        /// </summary>
        internal readonly string[] HotKeywords = new string[] {
            "熊猫头", "谢谢", "开心", "无语", "加油", "收到", "好的", "晚安", "打脸", "抱抱", "摸鱼", "笑哭"
        };

        /// <summary>
        /// Both are raised from OnMouseDown. When one is unset, that click does nothing.
        /// </summary>
        internal Action<string> SearchRequested;
        internal Action ClearHistoryRequested;

        /// <summary>
        /// Rebuilt on every paint, so clicks and hovering are tested against the last painted
        /// layout.
        /// </summary>
        private readonly List<HitArea> _hits = new List<HitArea>();
        private List<string> _recent = new List<string>();
        private readonly Font _titleFont;
        private readonly Font _subtitleFont;
        private readonly Font _sectionFont;
        private readonly Font _chipFont;
        private readonly Font _hintFont;
        private readonly Font _linkFont;
        private HitArea _hover;

        internal LandingView() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Surface;
            _titleFont = Theme.Font(23, FontStyle.Bold);
            _subtitleFont = Theme.Font(10.5f);
            _sectionFont = Theme.Font(11, FontStyle.Bold);
            _chipFont = Theme.Font(10);
            _hintFont = Theme.Font(9.5f);
            _linkFont = Theme.Font(9.5f);
        }

        internal void SetRecent(IEnumerable<string> recent) {
            // Copied, so later changes to the caller's sequence don't show until SetRecent is
            // called again.
            _recent = recent == null ? new List<string>() : new List<string>(recent);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Theme.Prepare(g);
            g.Clear(Theme.Surface);
            _hits.Clear();
            _hover = null;

            float scale = Theme.Scale(this);
            float margin = 40f * scale;
            float top = 36f * scale;
            // Never below 200, even in a narrow window. At scale 1, a 400-wide window gives 400 -
            // 80 = 320, while a 250-wide one still gives 200, so content can run past the right
            // edge.
            float contentWidth = Math.Max(200f, ClientSize.Width - margin * 2f);

            using (SolidBrush inkBrush = new SolidBrush(Theme.Ink)) {
                g.DrawString("搜个表情", _titleFont, inkBrush, margin, top);
            }
            using (SolidBrush mutedBrush = new SolidBrush(Theme.Muted)) {
                g.DrawString("和微信里一样的表情库，搜到就能复制、拖进聊天", _subtitleFont, mutedBrush, margin + 1f, top + 44f * scale);
            }

            // The bubble needs 196 plus a 56 right inset, so it is only drawn on wide windows.
            if (ClientSize.Width > 760f * scale) {
                DrawDecoration(g, scale);
            }

            // Hover colours come from the live cursor position rather than _hover, so any repaint
            // highlights the chip actually under the mouse.
            Point mouse = PointToClient(Cursor.Position);

            // Leaves room for the title and for the subtitle drawn 44*scale below it.
            float currentTop = top + 92f * scale;

            // 热门搜索
            DrawSectionHeader(g, "热门搜索", currentTop, margin, scale);
            currentTop = DrawChips(g, HotKeywords, currentTop + 32f * scale, margin, contentWidth, scale, mouse);
            currentTop += 22f * scale;

            // 最近搜索
            float recentTop = currentTop;
            DrawSectionHeader(g, "最近搜索", recentTop, margin, scale);
            // The clear link appears only when there is history. It is right-aligned to the
            // content edge, and its click target is padded 10*scale on each side, so it is larger
            // than the text.
            if (_recent.Count > 0) {
                string clear = "清空";
                Size clearSize = TextRenderer.MeasureText(clear, _linkFont, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                float left = margin + contentWidth - clearSize.Width;
                RectangleF hit = new RectangleF(left - 10f * scale, recentTop - 5f * scale, clearSize.Width + 20f * scale, 28f * scale);
                _hits.Add(new HitArea { Text = clear, Bounds = hit, ClearLink = true });
                TextRenderer.DrawText(g, clear, _linkFont, Rectangle.Round(hit), hit.Contains(mouse) ? Theme.Danger : Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
            float chipTop = recentTop + 32f * scale;
            if (_recent.Count == 0) {
                using (SolidBrush faintBrush = new SolidBrush(Theme.Faint)) {
                    g.DrawString("还没有搜索记录，搜过的词会留在这里。", _hintFont, faintBrush, margin, chipTop + 2f * scale);
                }
            } else {
                chipTop = DrawChips(g, _recent, chipTop, margin, contentWidth, scale, mouse);
            }

            // The footer is drawn only when it sits at least 24*scale below the last chip row, so
            // it never overlaps the chips in a short window.
            float footerTop = ClientSize.Height - 42f * scale;
            if (footerTop > chipTop + 24f * scale) {
                using (Pen linePen = new Pen(Theme.Line, 1f)) {
                    g.DrawLine(linePen, margin, footerTop - 14f * scale, margin + contentWidth, footerTop - 14f * scale);
                }
                using (SolidBrush faintBrush = new SolidBrush(Theme.Faint)) {
                    g.DrawString("Enter 搜索  ·  双击表情复制  ·  拖到微信输入框发送", _hintFont, faintBrush, margin, footerTop);
                }
            }
            // The areas were rebuilt above, so the hover and its cursor follow the one now under
            // the mouse.
            _hover = Find(mouse);
            Cursor = _hover == null ? Cursors.Default : Cursors.Hand;
        }

        private void DrawSectionHeader(Graphics graphics, string text, float top, float margin, float scale) {
            RectangleF bar = new RectangleF(margin, top + 3f * scale, 3f * scale, 14f * scale);
            using (SolidBrush brush = new SolidBrush(Theme.Green)) {
                Theme.FillRound(graphics, brush, bar, 2f * scale);
            }
            using (SolidBrush inkBrush = new SolidBrush(Theme.Ink)) {
                graphics.DrawString(text, _sectionFont, inkBrush, margin + 12f * scale, top - 1f * scale);
            }
        }

        /// <summary>返回最后一行下面一点的纵坐标。</summary>
        private float DrawChips(Graphics graphics, IList<string> items, float top, float margin, float width, float scale, Point mouse) {
            float height = 36f * scale;
            float gap = 10f * scale;
            float x = margin;
            float y = top;
            foreach (string raw in items) {
                // Cleaned the same way as stored history, and the cleaned text becomes the hit's
                // Text, so that is what a click searches. Items that clean to empty get no chip.
                string text = HistoryStore.Clean(raw);
                if (text.Length == 0) continue;
                Size measured = TextRenderer.MeasureText(text, _chipFont, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                // The extra 30*scale adds 15 on each side of the measured text.
                float chipWidth = measured.Width + 30f * scale;
                // Wraps only when the chip isn't first in its row. A chip wider than the whole
                // line then gets a row of its own, with no empty row before it.
                if (x > margin && x + chipWidth > margin + width) {
                    x = margin;
                    y += height + gap;
                }
                RectangleF chip = new RectangleF(x, y, chipWidth, height);
                bool hover = chip.Contains(mouse);
                HitArea hit = new HitArea { Text = text, Bounds = chip };
                _hits.Add(hit);
                using (SolidBrush chipBrush = new SolidBrush(hover ? Theme.GreenSoft : Theme.Field)) {
                    // A radius of half the height makes both ends fully round.
                    Theme.FillRound(graphics, chipBrush, chip, height / 2f);
                }
                TextRenderer.DrawText(graphics, text, _chipFont, Rectangle.Round(chip),
                    hover ? Theme.GreenPressed : Theme.Ink,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                x += chipWidth + gap;
            }
            // Bottom of the last row. For example, three rows at scale 1 give top + 2*46 + 36 =
            // top + 128. With no chips drawn it is still top + 36.
            return y + height;
        }

        /// <summary>右上角一个带小尾巴的圆角气泡，里面是两只眼睛和一道笑弧。</summary>
        private void DrawDecoration(Graphics graphics, float scale) {
            float bubbleWidth = 196f * scale;
            float bubbleHeight = 146f * scale;
            float left = ClientSize.Width - bubbleWidth - 56f * scale;
            float top = 44f * scale;
            // The body is 82% of 146, about 120*scale tall, and the tail reaches 22*scale below
            // it.
            RectangleF bubble = new RectangleF(left, top, bubbleWidth, bubbleHeight * 0.82f);

            using (GraphicsPath outline = Theme.Round(bubble, 26f * scale)) {
                using (SolidBrush tint = new SolidBrush(Theme.Alpha(Theme.Green, 13))) {
                    graphics.FillPath(tint, outline);
                }
                using (Pen border = new Pen(Theme.Alpha(Theme.Green, 45), 1.8f * scale)) {
                    graphics.DrawPath(border, outline);
                }
            }

            using (GraphicsPath tail = new GraphicsPath()) {
                // The tail's top corners sit 2 px inside the body so no seam shows between them.
                // The tail has no border.
                tail.AddPolygon(new PointF[] {
                    new PointF(left + bubbleWidth * 0.22f, bubble.Bottom - 2f),
                    new PointF(left + bubbleWidth * 0.16f, bubble.Bottom + 22f * scale),
                    new PointF(left + bubbleWidth * 0.36f, bubble.Bottom - 2f)
                });
                using (SolidBrush tint = new SolidBrush(Theme.Alpha(Theme.Green, 13))) {
                    graphics.FillPath(tint, tail);
                }
            }

            float centerX = bubble.X + bubble.Width / 2f;
            float centerY = bubble.Y + bubble.Height * 0.45f;
            using (SolidBrush eye = new SolidBrush(Theme.Alpha(Theme.Green, 80))) {
                float dot = 5.5f * scale;
                graphics.FillEllipse(eye, centerX - 44f * scale - dot, centerY - 14f * scale - dot, dot * 2f, dot * 2f);
                graphics.FillEllipse(eye, centerX + 44f * scale - dot, centerY - 14f * scale - dot, dot * 2f, dot * 2f);
            }
            using (Pen mouth = new Pen(Theme.Alpha(Theme.Green, 80), 3f * scale)) {
                mouth.StartCap = LineCap.Round;
                mouth.EndCap = LineCap.Round;
                // GDI+ angles run clockwise from the right, so 25 to 155 degrees is the lower part
                // of the ellipse, giving a smile.
                graphics.DrawArc(mouth, centerX - 45f * scale, centerY - 6f * scale, 90f * scale, 56f * scale, 25, 130);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            HitArea hit = Find(e.Location);
            if (!ReferenceEquals(hit, _hover)) {
                _hover = hit;
                // The hand cursor shows over any chip and over the clear link.
                Cursor = hit == null ? Cursors.Default : Cursors.Hand;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            if (_hover != null) {
                _hover = null;
                Cursor = Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            HitArea hit = Find(e.Location);
            if (hit == null) return;
            // The view never changes _recent here; the list only changes through SetRecent.
            if (hit.ClearLink) {
                Action clear = ClearHistoryRequested;
                if (clear != null) clear();
                return;
            }
            Action<string> search = SearchRequested;
            if (search != null) search(hit.Text);
        }

        private HitArea Find(Point point) {
            // Searched from the last added, so where areas overlap, the one painted on top wins.
            for (int i = _hits.Count - 1; i >= 0; i--) {
                if (_hits[i].Bounds.Contains(point)) return _hits[i];
            }
            return null;
        }

        /// <summary>
        /// Scale is read again in OnPaint, so a repaint is enough to lay out for the new DPI.
        /// </summary>
        protected override void OnDpiChangedAfterParent(EventArgs e) {
            base.OnDpiChangedAfterParent(e);
            Invalidate();
        }

        /// <summary>
        /// The fonts are created in the constructor and owned by this control.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                _titleFont.Dispose();
                _subtitleFont.Dispose();
                _sectionFont.Dispose();
                _chipFont.Dispose();
                _hintFont.Dispose();
                _linkFont.Dispose();
            }
            base.Dispose(disposing);
        }

        private sealed class HitArea {
            internal string Text;
            internal RectangleF Bounds;
            internal bool ClearLink;
        }
    }
}
