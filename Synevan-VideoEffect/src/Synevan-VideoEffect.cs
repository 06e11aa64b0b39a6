/*
 * Declares the command-line surface of a video effect tool and a small per-label record. Options
 * is filled by the CommandLine library, which maps each short letter or long flag onto the
 * property under its attribute. Of these, only the effect mode and the input path are marked as
 * required. label_inf holds a position plus four long counters that start empty.
 */
using OpenCvSharp;
using CommandLine;
using System.Windows.Forms;

/// <summary>
/// x and y start at -1, which is outside any non-negative index, so a record can be told apart from
/// one whose position was set. count and the three col fields start at zero.
/// </summary>
public class label_inf
{
    public int x = -1;
    public int y = -1;
    public long count = 0;
    public long col1 = 0;
    public long col2 = 0;
    public long col3 = 0;

};

public class Options
{
    /// <summary>
    /// The attribute does not check the range, so values outside the 0–9 list in the help text
    /// still parse.
    /// </summary>
    [Option('m', "effect_mode", Required = true, HelpText = "Effect mode (0:Edge, 1:binarization, 2:Ternarization, 3:Watercolor, 4:Blackboard, 5:Sketch, 6:Anime, 7:Anime2, 8:Anime3, 9:Anime4)")]
    public int mode { get; set; }

    [Option('i', "input", Required = true, HelpText = "Full path of video file")]
    public string input { get; set; }

    /// <summary>
    /// This property is a plain int, so omitting it yields 0, which the help text calls SD
    /// (720x480).
    /// </summary>
    [Option('s', "maxsize", Required = false, HelpText = "Maximum size (0(Default):SD (720x480), 1:HD (1280x720), 2:FHD (1920x1080))")]
    public int maxSize { get; set; }

    [Option('b', "background", Required = false, HelpText = "Full path of background image file")]
    public string background { get; set; }

    /// <summary>
    /// Nullable properties stay null when their flag is absent, which keeps "not given" distinct
    /// from an explicit 0.
    /// </summary>
    [Option('w', "video_width", Required = false, HelpText = "Video width")]
    public int? VideoWidth { get; set; }

    [Option('h', "video_height", Required = false, HelpText = "Video height")]
    public int? VideoHeight { get; set; }

    [Option('x', "left", Required = false, HelpText = "Left")]
    public int? x { get; set; }

    [Option('y', "top", Required = false, HelpText = "Top")]
    public int? y { get; set; }

    /// <summary>
    /// This one value is read differently per effect mode, for example as the binarization
    /// threshold (128) or the watercolor strength (70%).
    /// </summary>
    [Option('t', "threshold", Required = false, HelpText = "Binarization threshold (Default:128) / Watercolor strength (Default:70%) / Blackboard noise threshold (Default:8) / Anime color reduction parameter (0-255) (Default:64)")]
    public int? Threshold { get; set; }

    [Option('u', "edge_th1", Required = false, HelpText = "Edge threshold1 (Edge / binarization / Ternarization / Anime) (Default:300)")]
    public int? EdgeThreshold1 { get; set; }

    [Option('v', "edge_th2", Required = false, HelpText = "Edge threshold2 (Edge / binarization / Ternarization / Anime) (Default:1000)")]
    public int? EdgeThreshold2 { get; set; }

    [Option('o', "ternarization_th1", Required = false, HelpText = "Ternarization threshold1 (Default:85)")]
    public int? TernarizationThreshold1 { get; set; }

    [Option('p', "ternarization_th2", Required = false, HelpText = "Ternarization threshold2 (Default:170)")]
    public int? TernarizationThreshold2 { get; set; }

    [Option('f', "blur", Required = false, HelpText = "blur mode (0-1:median, 2-5:gaussian, 6-9:FastGlobal SF)")]
    public int? blur { get; set; }

    [Option('j', "sharpen", Required = false, HelpText = "Sharpen mode (0-2:sharpen, 3-5:unsharpmask, 6-8:detail enhance)")]
    public int? sharpen { get; set; }

    [Option('l', "luminance_mode", Required = false, HelpText = "Luminance mode (0-3)")]
    public int? luminance { get; set; }

    [Option('g', "sketch_gamma", Required = false, HelpText = "Sketch gamma value (Default:0.3)")]
    public double? gamma { get; set; }

    [Option('n', "sketch_noise", Required = false, HelpText = "Updates the noise image frame by frame when sketching (Default:false)")]
    public bool? updateNoise { get; set; }

    /// <summary>
    /// The fade_in and fade_out values count frames, starting at 1, while fade_rate is a per-frame
    /// percentage from 1 to 100.
    /// </summary>
    [Option('c', "fade_in", Required = false, HelpText = "effect fade in (1-last frame)")]
    public long? fade_in { get; set; }

    [Option('d', "fade_out", Required = false, HelpText = "effect fade out (1-last frame)")]
    public long? fade_out { get; set; }

    [Option('e', "fade_rate", Required = false, HelpText = "fade change rate per frame (1-100)% (Default:2)")]
    public long? fade_rate { get; set; }

    [Option('z', "stdout", Required = false, HelpText = "Output to standard output (Default:false)")]
    public bool? outputStdout { get; set; }

}
