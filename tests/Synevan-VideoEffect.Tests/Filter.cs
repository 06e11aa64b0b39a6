using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using OpenCvSharp;

/// <summary>
/// Starts the built filter under Mono as a user would and collects what it writes.
/// </summary>
public static class Filter
{
    static readonly string Exe = typeof(Filter).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(a => a.Key == "FilterExe").Value;

    public record Result(int Code, byte[] Out, string Err);

    public static Result Run(string args, byte[] stdin = null)
    {
        var psi = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Exe);
        foreach (var a in args.Split(' ', StringSplitOptions.RemoveEmptyEntries)) psi.ArgumentList.Add(a);
        psi.Environment["DESKTOP_SESSION"] = "KDE";
        using var p = Process.Start(psi);
        var output = new MemoryStream();
        var copy = p.StandardOutput.BaseStream.CopyToAsync(output);
        var err = p.StandardError.ReadToEndAsync();
        try
        {
            if (stdin != null) p.StandardInput.BaseStream.Write(stdin);
            p.StandardInput.Close();
        }
        catch (IOException) { }
        copy.Wait();
        p.WaitForExit();
        return new Result(p.ExitCode, output.ToArray(), err.Result);
    }

    /// <summary>Raw BGR bytes of the frames, one after another, as the PIPE input reads them.</summary>
    public static byte[] Raw(params Mat[] frames)
    {
        return frames.SelectMany(m =>
        {
            var b = new byte[m.Width * m.Height * 3];
            Marshal.Copy(m.Data, b, 0, b.Length);
            return b;
        }).ToArray();
    }

    /// <summary>A frame of vertical bands, each its own BGR colour, equally wide.</summary>
    public static Mat Bands(int w, int h, params Scalar[] colours)
    {
        var m = new Mat(h, w, MatType.CV_8UC3, new Scalar(0));
        int bw = w / colours.Length;
        for (int i = 0; i < colours.Length; i++)
            m[new Rect(i * bw, 0, i == colours.Length - 1 ? w - i * bw : bw, h)].SetTo(colours[i]);
        return m;
    }

    public static Scalar Grey(int v) => new Scalar(v, v, v);

    /// <summary>The B, G, R bytes at x, y of frame n in raw output of w x h frames.</summary>
    public static byte[] Pixel(byte[] raw, int w, int h, int n, int x, int y)
    {
        long at = ((long)n * w * h + (long)y * w + x) * 3;
        return new[] { raw[at], raw[at + 1], raw[at + 2] };
    }

    public static string TempFile(string ext) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);
}
