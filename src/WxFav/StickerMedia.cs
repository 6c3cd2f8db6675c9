using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WxEmojiSearch;

namespace WxFav
{
    // wxsticker.dll 的出参：宽、高、帧数
    [StructLayout(LayoutKind.Sequential)]
    internal struct WxInfo
    {
        public int Width, Height, Frames;
    }

    static class StickerMedia
    {
        // 解密后的字节 -> Favorite；不认识的格式返回 null
        public static Favorite Create(byte[] data, string path, string md5, DateTime time)
        {
            string ext = Wx.SniffExt(data);
            if (ext == null) return null;
            Favorite fav = new Favorite();
            fav.Md5 = md5;
            fav.Path = path;
            fav.Data = data;
            fav.Ext = ext;
            fav.Time = time;
            fav.SourceSize = data.Length;
            int w, h;
            Wx.ParseWxgfHeader(data, out w, out h, out fav.Frames);
            if (ext == "gif") fav.Frames = Wx.CountGifFrames(data);
            fav.Animated = fav.Frames > 1 && (ext == "wxgf" || ext == "gif");
            return fav;
        }
    }

    // 贴纸上方 140x126 的预览区
    class StickerPreview
    {
        readonly StickerTile tile;

        public StickerPreview(StickerTile tile)
        {
            this.tile = tile;
        }

        public void Draw(Graphics g)
        {
            RectangleF area = new RectangleF(8, 8, 124, 112);
            if (tile.ShowingAnim && tile.Animation != null) tile.Animation.Draw(g, area, Environment.TickCount & int.MaxValue);
            else if (tile.StaticImage != null) StickerImage.Draw(g, tile.StaticImage, area);
            else
            {
                // 还没载入或无法预览：一块淡淡的占位
                using (Brush brush = new SolidBrush(Color.FromArgb(48, 48, 48)))
                    Theme.FillRound(g, brush, area, 10);
                TextRenderer.DrawText(g, tile.Fav.Ext.ToUpperInvariant(), tile.Font, Rectangle.Round(area),
                    Color.FromArgb(110, 110, 110), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
