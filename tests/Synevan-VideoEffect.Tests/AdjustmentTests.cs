using System.Linq;
using OpenCvSharp;
using Xunit;

/// <summary>
/// What is done to a frame around the effect: the blur, sharpen and luminance pre-filters, and
/// the fades between the plain frame and the effect.
/// </summary>
public class AdjustmentTests
{
    static readonly byte[] Texture = MakeTexture();
    static readonly System.Lazy<byte[]> Plain = new(() => Watercolor(""));

    static byte[] MakeTexture()
    {
        var m = new Mat(48, 64, MatType.CV_8UC3);
        Cv2.Randu(m, Filter.Grey(60), Filter.Grey(180));
        return Filter.Raw(m);
    }

    static byte[] Watercolor(string options)
    {
        // Watercolor at strength 0 shows the pre-filtered frame through a median blur.
        var r = Filter.Run($"-m 3 -t 0 {options} -w 64 -h 48 -i PIPE:64x48,30 -z true", Texture);
        Assert.Equal(0, r.Code);
        return r.Out;
    }

    [Theory]
    [InlineData("-f 0")]
    [InlineData("-f 2")]
    [InlineData("-f 6")]
    [InlineData("-j 0")]
    [InlineData("-j 3")]
    [InlineData("-j 6")]
    [InlineData("-l 0")]
    [InlineData("-l 1")]
    [InlineData("-l 2")]
    [InlineData("-l 3")]
    public void PreFilterChangesTheResult(string option)
    {
        var plain = Plain.Value;
        var filtered = Watercolor(option);
        Assert.Equal(plain.Length, filtered.Length);
        Assert.True(plain.Zip(filtered, (a, b) => System.Math.Abs(a - b) > 2).Count(d => d) > plain.Length / 20);
    }

    /// <summary>
    /// Binarization of grey 100 is black, so the level of a frame's grey shows the fade: about
    /// 101 for the plain frame, 51 half way and 0 for the full effect.
    /// </summary>
    [Theory]
    [InlineData("-c 2 -e 50", new[] { 101, 101, 51, 0 })]
    [InlineData("-c 1", new[] { 101, 99 })]
    [InlineData("-d 2 -e 50", new[] { 0, 0, 51, 101 })]
    [InlineData("-c 3 -d 1 -e 50", new[] { 0, 51, 101, 51, 0 })]
    public void FadeMovesBetweenPlainFrameAndEffect(string fade, int[] levels)
    {
        var frame = Filter.Raw(new Mat(48, 64, MatType.CV_8UC3, Filter.Grey(100)));
        var input = Enumerable.Repeat(frame, levels.Length).SelectMany(f => f).ToArray();
        var r = Filter.Run($"-m 1 {fade} -w 64 -h 48 -i PIPE:64x48,30 -z true", input);
        Assert.Equal(0, r.Code);
        for (int n = 0; n < levels.Length; n++)
            Assert.InRange(Filter.Pixel(r.Out, 64, 48, n, 32, 24)[1], levels[n] - 2, levels[n] + 2);
    }
}
