/*
 * Draws one favorite as a fixed 140×160 dark tile: StickerPreview paints the image, a caption goes
 * underneath, and a border marks selection. Changing Selected only shows once the tile is
 * repainted.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WxEmojiSearch;

namespace WxFav {
// 单个表情贴纸
class StickerTile : Panel {
    public Favorite Fav;
    public StickerPreview Pic;
    public StickerImage Animation;
    public bool Selected;
    public Bitmap StaticImage;
    public Image AnimImage;
    public System.IO.Stream AnimStream;
    public bool AnimRequested;
    public bool ShowingAnim;
    // 最近一次可见的时间
    public long LastAnimVisible { get; set; }
    private readonly string caption;

    public StickerTile(Favorite favorite, EventHandler onClick) {
        Fav = favorite;
        Width = 140;
        Height = 160;
        Margin = new Padding(4);
        BackColor = Color.FromArgb(39, 39, 39);
        DoubleBuffered = true;
        Cursor = Cursors.Hand;
        Pic = new StickerPreview(this);
        // Built once. Index is zero-based, so Index 0 shows as #1, and animated favorites get a
        // trailing marker.
        caption = "#" + (favorite.Index + 1) + "  " + favorite.Time.ToString("MM-dd HH:mm")
            + (favorite.Animated ? "  动" : "");
        Click += onClick;
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Pic.Draw(e.Graphics);
        // The caption band spans y 126 to 156, near the bottom of the 160-pixel tile.
        TextRenderer.DrawText(e.Graphics, caption, Font, new Rectangle(0, 126, 140, 30),
            Color.FromArgb(166, 166, 166), TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
        if (Selected) {
            // The rectangle is inset by 1 and sized Width-3 so the 2-pixel pen stays inside the
            // tile edges.
            using (Pen pen = new Pen(Color.FromArgb(160, 190, 201), 2))
                e.Graphics.DrawRectangle(pen, 1, 1, Width - 3, Height - 3);
        }
    }
}
}
