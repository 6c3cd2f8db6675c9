using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using WxFav;

namespace WxEmojiSearch
{
    /// <summary>A sticker's frames and their delays, ready to draw at any time.</summary>
    internal sealed class StickerImage : IDisposable
    {
        private readonly List<Bitmap> _frames = new List<Bitmap>();
        private readonly List<int> _delays = new List<int>();
        private int _total;

        internal int FrameCount { get { return _frames.Count; } }

        internal static StickerImage Create(byte[] data, string extension)
        {
            var image = new StickerImage();
            try
            {
                var ext = Wx.SniffExt(data) ?? (extension ?? "").ToLowerInvariant();
                if (ext == "gif" || ext == "png" || ext == "jpg")
                {
                    using (var stream = new MemoryStream(data))
                    using (var source = Image.FromStream(stream))
                    {
                        var count = ext == "gif" ? source.GetFrameCount(FrameDimension.Time) : 1;
                        // GifMetadata gives centiseconds; an unreadable file gets 100 ms a frame.
                        var delays = ext == "gif" ? GifMetadata.FrameDelays(data) : new int[0];
                        for (var i = 0; i < count; i++)
                        {
                            if (count > 1) source.SelectActiveFrame(FrameDimension.Time, i);
                            image.Add(new Bitmap(source), i < delays.Length ? delays[i] * 10 : 100);
                        }
                    }
                }
                else image.Add(Thumbnail(data), 100);
            }
            catch
            {
                image.Dispose();
                throw;
            }
            return image;
        }

        /// <summary>What GDI+ can't read (webp, wxgf) comes as one PNG frame from the native decoder.</summary>
        private static Bitmap Thumbnail(byte[] data)
        {
            IntPtr buffer;
            int length;
            WxInfo info;
            if (Native.wx_thumb_png(data, data.Length, 480, out buffer, out length, out info) != 0 || buffer == IntPtr.Zero)
                throw new InvalidDataException("无法解码这个表情");
            var png = new byte[length];
            try { System.Runtime.InteropServices.Marshal.Copy(buffer, png, 0, length); }
            finally { Native.wx_free(buffer); }
            using (var stream = new MemoryStream(png))
            using (var source = Image.FromStream(stream))
                return new Bitmap(source);
        }

        private void Add(Bitmap frame, int delay)
        {
            _frames.Add(frame);
            _delays.Add(Math.Max(20, delay));
            _total += Math.Max(20, delay);
        }

        internal Bitmap CreateFirstFrameBitmap()
        {
            return _frames.Count == 0 ? null : new Bitmap(_frames[0]);
        }

        /// <summary>The frame to show at a time in milliseconds, looping.</summary>
        internal Bitmap FrameAt(long time)
        {
            if (_frames.Count == 1) return _frames[0];
            var t = (int)(time % _total);
            for (var i = 0; i < _frames.Count; i++)
            {
                if (t < _delays[i]) return _frames[i];
                t -= _delays[i];
            }
            return _frames[_frames.Count - 1];
        }

        /// <summary>Draws the frame for a time fitted and centred in the area, never enlarged past twice its size.</summary>
        internal void Draw(Graphics graphics, RectangleF area, long time)
        {
            Draw(graphics, FrameAt(time), area);
        }

        internal static void Draw(Graphics graphics, Image frame, RectangleF area)
        {
            var scale = Math.Min(2F, Math.Min(area.Width / frame.Width, area.Height / frame.Height));
            var width = frame.Width * scale;
            var height = frame.Height * scale;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(frame, area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2, width, height);
        }

        public void Dispose()
        {
            foreach (var frame in _frames) frame.Dispose();
            _frames.Clear();
        }
    }
}
