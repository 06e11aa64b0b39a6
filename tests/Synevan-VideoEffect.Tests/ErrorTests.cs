/*
 * Checks that a missing input file, a missing background file or no effect mode makes the filter
 * exit with code 1, name the cause on stderr and write no frames.
 */
using Xunit;

public class ErrorTests
{
    [Theory]
    [InlineData("-m 1 -i /nonexistent/in.avi -z true", "Input file does not exist")]
    [InlineData("-m 1 -i PIPE:64x48,30 -b /nonexistent/back.png -z true", "Background file does not exist")]
    [InlineData("-i PIPE:64x48,30 -z true", "Required option 'm, effect_mode' is missing")]
    public void BadStartPrintsWhyAndExitsOne(string args, string message)
    {
        // The filter may exit before reading this blank frame; Filter.Run ignores the IOException
        // the write then throws.
        var r = Filter.Run(args, new byte[64 * 48 * 3]);
        Assert.Equal(1, r.Code);
        Assert.Contains(message, r.Err);
        Assert.Empty(r.Out);
    }
}
