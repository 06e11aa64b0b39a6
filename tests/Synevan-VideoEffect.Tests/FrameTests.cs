using System;
using System.IO;
using System.Linq;
using OpenCvSharp;
using Xunit;

/// <summary>
/// Where frames come from, where they go, and their size and place on the background. Frames are
/// dark on the left half and light on the right, so binarization (-m 1) turns them black and white.
/// </summary>
public class FrameTests
{
    static Mat Halves(int w, int h) => Filter.Bands(w, h, Filter.Grey(40), Filter.Grey(220));

    [Fact]
    public void VideoFileIsReadToTheEnd()
    {
        string avi = Filter.TempFile(".avi");
        using (var writer = new VideoWriter(avi, FourCC.MJPG, 10, new Size(64, 48)))
            for (int i = 0; i < 4; i++) writer.Write(Halves(64, 48));
        var r = Filter.Run($"-m 1 -w 64 -h 48 -i {avi} -z true");
        File.Delete(avi);
        Assert.Equal(0, r.Code);
        Assert.Equal(4 * 64 * 48 * 3, r.Out.Length);
        Assert.Equal(0, Filter.Pixel(r.Out, 64, 48, 3, 10, 24)[1]);
        Assert.Equal(255, Filter.Pixel(r.Out, 64, 48, 3, 50, 24)[1]);
    }

    [Fact]
    public void PipeFramesLargerThanOneReadAreEachReadWhole()
    {
        // 192x144 frames are larger than a pipe's buffer, so each arrives in several reads. The
        // frames alternate sides, and a half frame at the end is not shown.
        const int w = 192, h = 144;
        var light = Filter.Bands(w, h, Filter.Grey(220), Filter.Grey(40));
        var input = Filter.Raw(Halves(w, h), light, Halves(w, h));
        input = input.Concat(new byte[w * h * 3 / 2]).ToArray();
        var r = Filter.Run($"-m 1 -w {w} -h {h} -i PIPE:{w}x{h},30 -z true", input);
        Assert.Equal(0, r.Code);
        Assert.Equal(3 * w * h * 3, r.Out.Length);
        for (int n = 0; n < 3; n++)
        {
            Assert.Equal(n == 1 ? 255 : 0, Filter.Pixel(r.Out, w, h, n, 20, 72)[1]);
            Assert.Equal(n == 1 ? 0 : 255, Filter.Pixel(r.Out, w, h, n, 170, 72)[1]);
        }
    }

    [Fact]
    public void WindowOutputShowsFramesAndWritesNothing()
    {
        Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")), "needs an X display, e.g. xvfb-run -a");
        var r = Filter.Run("-m 1 -i PIPE:64x48,30", Filter.Raw(Halves(64, 48), Halves(64, 48)));
        Assert.Equal(0, r.Code);
        Assert.Empty(r.Out);
        Assert.DoesNotContain("GTK", r.Err);
    }

    [Theory]
    [InlineData("-s 0", 720, 405)]
    [InlineData("-s 1", 1280, 720)]
    [InlineData("-s 2", 1920, 1080)]
    [InlineData("-w 100", 100, 56)]
    [InlineData("-h 30", 53, 30)]
    public void SizeFitsTheLimitKeepingTheAspect(string option, int w, int h)
    {
        var r = Filter.Run($"-m 1 {option} -i PIPE:64x36,30 -z true", Filter.Raw(Halves(64, 36)));
        Assert.Equal(0, r.Code);
        Assert.Equal(w * h * 3, r.Out.Length);
        Assert.Equal(0, Filter.Pixel(r.Out, w, h, 0, w / 4, h / 2)[1]);
        Assert.Equal(255, Filter.Pixel(r.Out, w, h, 0, w * 3 / 4, h / 2)[1]);
    }

    [Theory]
    [InlineData("", 120, 150)]
    [InlineData("-x 10 -y 20", 10, 20)]
    [InlineData("-x 1000 -y 1000", 240, 300)]
    public void VideoIsPlacedOnTheBackground(string place, int left, int top)
    {
        // A 200x200 red background grows to 480x480; the video is held to 240 wide, so 240x180.
        string png = Filter.TempFile(".png");
        Cv2.ImWrite(png, new Mat(200, 200, MatType.CV_8UC3, new Scalar(0, 0, 200)));
        var r = Filter.Run($"-m 1 -w 240 -b {png} {place} -i PIPE:64x48,30 -z true", Filter.Raw(Halves(64, 48)));
        File.Delete(png);
        Assert.Equal(0, r.Code);
        Assert.Equal(480 * 480 * 3, r.Out.Length);
        Assert.Equal(new byte[] { 0, 0, 0 }, Filter.Pixel(r.Out, 480, 480, 0, left + 5, top + 5));
        // The light half of a binarized frame lets the background show through.
        Assert.Equal(new byte[] { 1, 1, 201 }, Filter.Pixel(r.Out, 480, 480, 0, left + 200, top + 5));
        if (left > 0) Assert.Equal(new byte[] { 0, 0, 200 }, Filter.Pixel(r.Out, 480, 480, 0, left - 5, top + 5));
        if (top > 0) Assert.Equal(new byte[] { 0, 0, 200 }, Filter.Pixel(r.Out, 480, 480, 0, left + 5, top - 5));
    }
}
