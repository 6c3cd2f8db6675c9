using System;
using System.Collections.Generic;
using System.Linq;
using WxFav;
using Xunit;

public class GifTimingTests
{
    /// <summary>A 1x1 GIF with a two-colour table; each frame's delay in cs, null for no control block.</summary>
    static byte[] Gif(int? loop, params int?[] delays)
    {
        var bytes = new List<byte>();
        bytes.AddRange(System.Text.Encoding.ASCII.GetBytes("GIF89a"));
        bytes.AddRange(new byte[] { 1, 0, 1, 0, 0x80, 0, 0, 0, 0, 0, 255, 255, 255 });
        if (loop != null)
        {
            bytes.AddRange(new byte[] { 0x21, 0xff, 0x0b });
            bytes.AddRange(System.Text.Encoding.ASCII.GetBytes("NETSCAPE2.0"));
            bytes.AddRange(new byte[] { 3, 1, (byte)loop.Value, (byte)(loop.Value >> 8), 0 });
        }
        foreach (var delay in delays)
        {
            if (delay != null) bytes.AddRange(new byte[] { 0x21, 0xf9, 4, 0, (byte)delay.Value, (byte)(delay.Value >> 8), 0, 0 });
            bytes.AddRange(new byte[] { 0x2c, 0, 0, 0, 0, 1, 0, 1, 0, 0, 2, 2, 0x4c, 0x01, 0 });
        }
        bytes.Add(0x3b);
        return bytes.ToArray();
    }

    [Fact]
    public void LoopCountIsReadSetAndRemoved()
    {
        var gif = Gif(3, 10);
        Assert.Equal(3, GifMetadata.LoopCount(gif));
        Assert.Equal(0, GifMetadata.LoopCount(GifMetadata.SetLoop(gif, 0)));
        var removed = GifMetadata.SetLoop(gif, -1);
        Assert.Equal(gif.Length - 19, removed.Length);
        Assert.Equal(-1, GifMetadata.LoopCount(removed));
        Assert.Equal(new[] { 10 }, GifMetadata.FrameDelays(removed));
    }

    [Fact]
    public void FrameDelaysDefaultBogusOnesAndATruncatedFileIsUnreadable()
    {
        var gif = Gif(null, 0, 1, 25, null);
        Assert.Equal(new[] { 10, 10, 25, 10 }, GifMetadata.FrameDelays(gif));
        Assert.Empty(GifMetadata.FrameDelays(gif.Take(gif.Length - 1).ToArray()));
    }

    [Fact]
    public void NormalizeDelaysInsertsControlBlocksAndRefusesMismatchOrOversize()
    {
        var gif = Gif(0, 1, null);
        gif[4] = (byte)'7';
        var fixedGif = GifMetadata.NormalizeDelays(gif, 2, 1000);
        Assert.Equal(gif.Length + 8, fixedGif.Length);
        Assert.Equal((byte)'9', fixedGif[4]);
        Assert.Equal(new[] { 10, 10 }, GifMetadata.FrameDelays(fixedGif));
        Assert.Equal(0, GifMetadata.LoopCount(fixedGif));
        Assert.Null(GifMetadata.NormalizeDelays(gif, 3, 1000));
        Assert.Null(GifMetadata.NormalizeDelays(gif, 2, gif.Length + 7));
        var single = Gif(null, 5);
        Assert.Same(single, GifMetadata.NormalizeDelays(single, 1, 1000));
    }

    [Fact]
    public void SetDelaysRoundsClampsAndLeavesAFrameWithoutControlBlockAlone()
    {
        var gif = Gif(null, 10, 10, 10);
        GifMetadata.SetDelays(gif, new[] { 33, 12, 900000 });
        Assert.Equal(new[] { 3, 2, 65535 }, GifMetadata.FrameDelays(gif));
        var partial = Gif(null, 10, null);
        var before = (byte[])partial.Clone();
        GifMetadata.SetDelays(partial, new[] { 500, 500 });
        Assert.Equal(before, partial);
    }

    /// <summary>A version 0 wxgf of two 16x16 frames with per-frame records, or with a container interval.</summary>
    static byte[] Wxgf(int version, int interval, int first, int second)
    {
        var d = new byte[89];
        for (var i = 0; i < 4; i++) d[i] = (byte)"wxgf"[i];
        d[4] = (byte)(interval > 0 ? 21 : 13);
        d[6] = (byte)version;
        d[8] = 16;
        d[10] = 16;
        if (interval > 0)
        {
            // After a 1-bit lead-in at the payload, a set flag bit and a 16-bit interval.
            int payload = version < 2 ? 15 : 16;
            var bits = "01" + Convert.ToString(interval, 2).PadLeft(16, '0');
            for (var i = 0; i < bits.Length; i++) if (bits[i] == '1') d[payload + i / 8] |= (byte)(0x80 >> (i % 8));
            return d;
        }
        Action<int, long> u32 = (at, value) => { d[at] = (byte)(value >> 24); d[at + 1] = (byte)(value >> 16); d[at + 2] = (byte)(value >> 8); d[at + 3] = (byte)value; };
        // Record: duration (2), webp length (4), image info 256/width/height; the chunk after it holds the marker.
        d[18] = (byte)first;
        u32(19, 24); u32(23, 256); u32(27, 16); u32(31, 16);
        u32(47, 6); u32(51, 1); d[55] = 0x40; d[56] = 1;
        d[58] = (byte)second;
        u32(59, 22); u32(63, 256); u32(67, 16); u32(71, 16);
        return d;
    }

    [Fact]
    public void WxgfTimingReadsContainerIntervalFrameRecordsAndRefusesTheRest()
    {
        Assert.Equal(new[] { 5, 5 }, WxgfTiming.Read(Wxgf(0, 5, 0, 0), 2));
        Assert.Equal(new[] { 50, 50 }, WxgfTiming.Read(Wxgf(2, 5, 0, 0), 2));
        Assert.Equal(new[] { 5, 7 }, WxgfTiming.Read(Wxgf(0, 0, 5, 7), 2));
        Assert.Equal(new[] { 100, 7 }, WxgfTiming.Read(Wxgf(0, 0, 0, 7), 2));
        Assert.Null(WxgfTiming.Read(Wxgf(0, 0, 0, 0), 2));
        Assert.Null(WxgfTiming.Read(Wxgf(0, 0, 5, 7).Take(16).ToArray(), 2));
        Assert.Null(WxgfTiming.Read(Wxgf(1, 0, 5, 7), 2));
        var unmarked = Wxgf(0, 0, 5, 7);
        unmarked[55] = 0;
        Assert.Null(WxgfTiming.Read(unmarked, 2));
    }
}
