// Stand-in for the OpenCvSharp4.WpfExtensions package, which is not served here: only the
// ToBitmapSource extension that MainWindow.ShowImage calls, for an 8-bit 3-channel BGR Mat.
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OpenCvSharp.WpfExtensions
{
    public static class BitmapSourceConverter
    {
        public static BitmapSource ToBitmapSource(this Mat src)
        {
            int step = (int)src.Step();
            return BitmapSource.Create(src.Width, src.Height, 96, 96, PixelFormats.Bgr24, null, src.Data, step * src.Height, step);
        }
    }
}
