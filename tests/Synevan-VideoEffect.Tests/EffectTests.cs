using System.Linq;
using OpenCvSharp;
using Xunit;

/// <summary>
/// Each effect mode run on one frame of three bands: dark grey 40, a ramp from 100 to 130, and
/// light grey 220, with band borders at x = 21 and x = 42. The output is kept at the input size.
/// </summary>
public class EffectTests
{
    const int W = 64, H = 48, Y = 24;

    static byte[] Frame()
    {
        var m = Filter.Bands(W, H, Filter.Grey(40), Filter.Grey(0), Filter.Grey(220));
        for (int x = 21; x < 42; x++) Cv2.Line(m, x, 0, x, H - 1, Filter.Grey(100 + (x - 21) * 30 / 20));
        return Filter.Raw(m);
    }

    static readonly byte[] Input = Frame();

    static byte[] Run(string options, byte[] input = null)
    {
        input ??= Input;
        var r = Filter.Run($"{options} -w {W} -h {H} -i PIPE:{W}x{H},30 -z true", input);
        Assert.Equal(0, r.Code);
        Assert.Equal(input.Length, r.Out.Length);
        return r.Out;
    }

    static int G(byte[] o, int x) => Filter.Pixel(o, W, H, 0, x, Y)[1];
    static int[] Row(byte[] o, int from, int to) => Enumerable.Range(from, to - from + 1).Select(x => G(o, x)).ToArray();

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    [InlineData(4)]
    [InlineData(5)]
    [InlineData(6)]
    [InlineData(7)]
    [InlineData(8)]
    [InlineData(9)]
    public void EachModeDrawsItsEffect(int mode)
    {
        var o = Run($"-m {mode}");
        var border = Row(o, 19, 23);
        switch (mode)
        {
            case 0: // black edges on white
                Assert.Equal(255, G(o, 10));
                Assert.Equal(255, G(o, 53));
                Assert.Equal(0, border.Min());
                break;
            case 1: // below 128 black, above white
                Assert.Equal(0, G(o, 10));
                Assert.Equal(255, G(o, 53));
                break;
            case 2: // dark black, middle screen tone, light white
                Assert.Equal(0, G(o, 10));
                Assert.Contains(0, Row(o, 24, 39));
                Assert.Contains(255, Row(o, 24, 39));
                Assert.Equal(255, G(o, 53));
                break;
            case 3: // 70 percent of a lightened layer over the source
                Assert.InRange(G(o, 10), 0.3 * 40 + 0.7 * 255 - 5, 0.3 * 40 + 0.7 * 255 + 5);
                Assert.InRange(G(o, 53), 0.3 * 220 + 0.7 * 255 - 5, 0.3 * 220 + 0.7 * 255 + 5);
                break;
            case 4: // chalk lines on dark green
                Assert.Equal(new byte[] { 1, 41, 1 }, Filter.Pixel(o, W, H, 0, 10, Y));
                Assert.True(border.Max() > 100);
                break;
            case 5: // pencil lines on a light sheet
                Assert.True(G(o, 53) >= 245);
                Assert.True(border.Min() < 100);
                break;
            default: // flat regions in their mean colour with black outlines; 9 also bands the value
                int offset = mode == 8 ? 3 : 1;
                Assert.Equal(mode == 9 ? 96 + 1 : 40 + offset, G(o, 10));
                Assert.Equal(mode == 9 ? 224 + 1 : 220 + offset, G(o, 53));
                Assert.Single(Row(o, 25, 38).Distinct());
                Assert.True(border.Min() <= 5);
                break;
        }
    }

    [Fact]
    public void ThresholdOptionsMoveTheirCuts()
    {
        // Edge thresholds above any gradient leave no edge line.
        Assert.All(Row(Run("-m 0 -u 20000 -v 30000"), 19, 23), v => Assert.Equal(255, v));
        // Binarization threshold 30 puts the dark band on the white side.
        Assert.Equal(255, G(Run("-m 1 -t 30"), 10));
        // Ternarization thresholds 20 and 90 put the dark band in the tone and the ramp above it.
        var ternary = Run("-m 2 -o 20 -p 90");
        Assert.Contains(0, Row(ternary, 2, 18));
        Assert.Contains(255, Row(ternary, 2, 18));
        Assert.Equal(255, G(ternary, 31));
    }

    [Fact]
    public void WatercolorStrengthZeroKeepsTheSource()
    {
        Assert.InRange(G(Run("-m 3 -t 0"), 10), 40, 43);
    }

    [Fact]
    public void SketchGammaOneIsLighterThanTheDefault()
    {
        Assert.True(Run("-m 5 -g 1").Average(b => b) > Run("-m 5").Average(b => b) + 5);
    }

    [Fact]
    public void SketchNoiseIsRenewedEachFrameOnlyWhenAsked()
    {
        var two = Input.Concat(Input).ToArray();
        int size = W * H * 3;
        var kept = Run("-m 5", two);
        Assert.Equal(kept.Take(size), kept.Skip(size));
        var renewed = Run("-m 5 -n true", two);
        Assert.NotEqual(renewed.Take(size), renewed.Skip(size));
    }
}
