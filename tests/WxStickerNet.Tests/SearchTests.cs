using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WxEmojiSearch;
using Xunit;

public class SearchTests
{
    [Fact]
    public void ClientReadsAPageAndRefusesWhatItCannotUse()
    {
        var page = StickerSearchClient.ReadPage("{\"items\":[{\"image_id\":\"a1\",\"image_url\":\"https://stickers-vendor.example/i/a1.gif\",\"extension\":\"gif\"}],\"has_more\":true}");
        var hit = Assert.Single(page.Items);
        Assert.Equal("a1", hit.ImageId);
        Assert.Equal("gif", hit.Extension);
        Assert.True(page.HasMore);
        Assert.Throws<StickerSearchException>(() => StickerSearchClient.ReadPage("<html>busy</html>"));
        Assert.Throws<StickerSearchException>(() => StickerSearchClient.ReadPage("{\"items\":[]}"));
        Assert.Throws<StickerSearchException>(() => StickerSearchClient.ReadPage("{\"items\":[{\"image_id\":\"a1\"}],\"has_more\":false}"));
    }

    static List<StickerHit> Hits(int count)
    {
        var hits = new List<StickerHit>();
        for (var i = 0; i < count; i++) hits.Add(new StickerHit { ImageId = "h" + i, ImageUrl = "https://127.0.0.1:1/h" + i + ".gif", Extension = "gif" });
        return hits;
    }

    static CancellationToken Cancelled() { var source = new CancellationTokenSource(); source.Cancel(); return source.Token; }

    [Fact]
    public void GridAsksForMoreOnlyWhileMoreExistsAndNoLoadOrErrorIsPending()
    {
        using (var grid = new StickerGrid { Width = 600, Height = 400 })
        {
            int asked = 0;
            grid.NeedMore += () => asked++;
            grid.BeginSearch("k", Cancelled());
            grid.AppendPage(Hits(4), true, Cancelled());
            grid.SetLoadingMore(true);
            Assert.Equal(0, asked);
            grid.SetLoadingMore(false);
            Assert.Equal(1, asked);
            grid.ShowLoadMoreError("x");
            grid.SetLoadingMore(false);
            Assert.Equal(1, asked);
            grid.SetLoadingMore(true);
            grid.AppendPage(Hits(4), false, Cancelled());
            grid.SetLoadingMore(false);
            Assert.Equal(1, asked);
        }
    }

    [Fact]
    public void ArrowKeysMoveTheSelectionWithinTheResults()
    {
        using (var grid = new StickerGrid { Width = 600, Height = 400 })
        {
            var raised = new List<StickerSelection>();
            grid.SelectionChanged = raised.Add;
            grid.AppendPage(Hits(7), false, Cancelled());
            var key = typeof(StickerGrid).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
            key.Invoke(grid, new object[] { new KeyEventArgs(Keys.Right) });
            Assert.Equal("h0", grid.Selected.Hit.ImageId);
            key.Invoke(grid, new object[] { new KeyEventArgs(Keys.Right) });
            Assert.Equal("h1", grid.Selected.Hit.ImageId);
            // Four columns fit in 600 px: Down moves a row, and past the end stops at the last.
            key.Invoke(grid, new object[] { new KeyEventArgs(Keys.Down) });
            Assert.Equal("h5", grid.Selected.Hit.ImageId);
            key.Invoke(grid, new object[] { new KeyEventArgs(Keys.Down) });
            Assert.Equal("h6", grid.Selected.Hit.ImageId);
            grid.SelectNone();
            Assert.Null(grid.Selected);
            Assert.Null(raised[raised.Count - 1]);
            Assert.Equal(5, raised.Count);
        }
    }

    [Fact]
    public void AHotChipStopsHoveringWhenTheMouseLeavesAfterARepaint()
    {
        using (var view = new LandingView { Width = 700, Height = 500 })
        using (var bitmap = new System.Drawing.Bitmap(700, 500))
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
        {
            // The first hot chip sits at 40,160 at 96 dpi; the real pointer is put on it, as painting reads it.
            var onChip = new System.Drawing.Point(50, 178);
            Cursor.Position = view.PointToScreen(onChip);
            var paint = new PaintEventArgs(graphics, new System.Drawing.Rectangle(0, 0, 700, 500));
            Invoke(view, "OnPaint", paint);
            Invoke(view, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, onChip.X, onChip.Y, 0));
            Assert.Equal(Cursors.Hand, view.Cursor);
            // Moving onto the chip repaints it.
            Invoke(view, "OnPaint", paint);
            Invoke(view, "OnMouseLeave", System.EventArgs.Empty);
            Assert.Equal(Cursors.Default, view.Cursor);
        }
    }

    static void Invoke(Control control, string name, object args) =>
        control.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new[] { args });
}
