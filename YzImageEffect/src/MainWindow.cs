/*
 * Loads a colour image, shrinks it to a size chosen with two sliders, and runs it through a fixed
 * pipeline of optional filters picked in four combo boxes. The stages run in this order:
 * smoothing, sharpening, tone correction, then one stylising effect such as an edge drawing, a
 * screen-tone look, watercolour, chalkboard, pencil sketch or flat-colour cartoon. ShowImage
 * rebuilds the whole result from the untouched source on every control change, and the same render
 * is either previewed or written to a file. A shared gamma table and a small setup flag tie the
 * event handlers to the render path.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Yz_ImageEffect
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Source image at full resolution, read as 3-channel colour. The window owns it: it is
        /// disposed when replaced and when the window closes, and it is never modified by
        /// rendering.
        /// </summary>
        Mat _Input;
        /// <summary>
        /// Folder the open and save dialogs start in; it follows the folder of the last loaded
        /// image.
        /// </summary>
        string _CurrentDir;
        /// <summary>
        /// Full width and height of the loaded image; they bound the size sliders.
        /// </summary>
        int _MaxW;
        int _MaxH;
        /// <summary>
        /// Current render size that every intermediate Mat in ShowImage uses; SetSize keeps it
        /// inside the slider box while keeping the source aspect ratio.
        /// </summary>
        int _W;
        int _H;
        /// <summary>
        /// Width divided by height of the source, e.g. 600x400 gives 1.5; SetSize uses it to derive
        /// one side from the other.
        /// </summary>
        double _Aspect;
        /// <summary>
        /// Setup stage: 0 while a new image is being set up, 1 after the width slider is set, 2
        /// once both sliders are set. Handlers that render return early below 2, so changing slider
        /// limits and values during setup does not render with a half-updated size.
        /// </summary>
        int _SettingFlg;

        /// <summary>
        /// Gamma lookup table, rebuilt on every render from the sketch gamma slider. Cv2.LUT in the
        /// cartoon effects and in MakeSketch read it, so it must be built before any effect runs.
        /// </summary>
        byte[] _LUT = new byte[256];

        public MainWindow()
        {
            InitializeComponent();
            _Input = null;
            _SettingFlg = 0;
            // Only a starting folder for the first file dialog; a loaded image replaces it.
            _CurrentDir = @"C:\";
            _W = _MaxW = 0;
            _H = _MaxH = 0;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Each of these indices falls outside every numbered case in ShowImage, so the first
            // render has no effect, tone change, smoothing or sharpening. ComboBox1 index 10
            // reaches the default branches, ComboBox2 index 4 is past cases 0-3, ComboBox3 index
            // 10 is past 0-9, and ComboBox4 index 9 is past 0-8.
            ComboBox1.SelectedIndex = 10;
            ComboBox2.SelectedIndex = 4;
            ComboBox3.SelectedIndex = 10;
            ComboBox4.SelectedIndex = 9;

            // A first command-line argument is taken as an image path and loaded the same way as
            // in Button1_Click.
            if (App.CommandLineArgs.Length > 0)
            {
                if (System.IO.File.Exists(App.CommandLineArgs[0]) == false)
                {
                    MessageBox.Show("ファイルが存在しません");
                    TextBox1.Text = "";
                    return;
                }
                else
                {
                    TextBox1.Text = App.CommandLineArgs[0];
                    _Input = new Mat(TextBox1.Text, ImreadModes.Color);
                    _CurrentDir = System.IO.Path.GetDirectoryName(TextBox1.Text);
                    _SettingFlg = 0;
                    _W = _MaxW = _Input.Width;
                    _H = _MaxH = _Input.Height;
                    // Casting to double avoids integer division; 600/400 would otherwise give 1
                    // instead of 1.5.
                    _Aspect = (double)_W / (double)_H;

                    // Maximum is raised before Value because WPF clamps Value to the current
                    // Maximum. Setting Value first against the old range would lose the full
                    // width.
                    _SettingFlg = 1;
                    Slider_w.Maximum = _MaxW;
                    Slider_w.Value = _MaxW;
                    // The flag reaches 2 before the height is set, so from here on slider changes
                    // can render.
                    _SettingFlg = 2;
                    Slider_h.Maximum = _MaxH;
                    Slider_h.Value = _MaxH;

                    ShowLabel();
                    ShowImage(_Input);
                }
            }
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the preview 190 pixels narrower and 100 pixels shorter than the window,
            // leaving space for the controls.
            Image1.MaxWidth = this.ActualWidth - 190;
            Image1.MaxHeight = this.ActualHeight - 100;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // _Input is null until an image has been loaded.
            if (_Input != null) _Input.Dispose();
        }


        //OpenFileDialogの作成
        public System.Windows.Forms.OpenFileDialog CreateOpenFileDialog(String Text, String Filter, String InitialDirectory, bool Multiselect)
        {
            // Only builds the dialog; the caller shows it and reads FileName.
            var cofd = new System.Windows.Forms.OpenFileDialog()
            {
                Title = Text,
                Filter = Filter,
                InitialDirectory = InitialDirectory,
                Multiselect = Multiselect
            };

            return cofd;
        }


        //SaveFileDialogの作成
        public System.Windows.Forms.SaveFileDialog SaveFileDialog(String Text, String Filter, String InitialDirectory, String Filename)
        {
            // The suggested file name is set in advance; the caller shows the dialog and passes
            // the chosen path to ShowImage.
            var csfd = new System.Windows.Forms.SaveFileDialog()
            {
                Title = Text,
                Filter = Filter,
                InitialDirectory = InitialDirectory,
                FileName = Filename
            };


            return csfd;
        }

        /// <summary>
        /// Renders `image` with the current control settings. When isSave is true it writes the
        /// result to outPath, otherwise it shows it in Image1. The output is always _W x _H, so a
        /// saved file has the slider size, not the source size.
        /// </summary>
        private void ShowImage(Mat image, bool isSave = false, string outPath = "")
        {
            // Every Mat of this render goes to the tracker, which releases them all when ShowImage
            // returns, after the preview has copied the pixels or the file has been written.
            using var tracker = new ResourcesTracker();
            Mat dst1 = tracker.NewMat();
            Mat out1 = tracker.NewMat();
            Mat out2 = tracker.NewMat();
            Mat out3 = tracker.NewMat();
            // Bicubic resize to the render size; every later Mat, including the mask and noise, is
            // built at _W x _H to match.
            Cv2.Resize(image, dst1, new OpenCvSharp.Size(_W, _H), 0, 0, InterpolationFlags.Cubic);

            Mat mask = tracker.NewMat();
            // Mask for the final step: white for the line-drawing effects, which later subtract
            // their white lines from it, and a (0,40,0) tint that the chalkboard effect adds to
            // its result.
            switch (ComboBox1.SelectedIndex)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                case 5:
                case 6:
                case 7:
                case 8:
                case 9:
                    mask = tracker.T(new Mat(_H, _W, MatType.CV_8UC3, new Scalar(255, 255, 255)));
                    break;
                case 4:
                    mask = tracker.T(new Mat(_H, _W, MatType.CV_8UC3, new Scalar(0, 40, 0)));
                    break;
            }

            // Texture that only effects 2, 4 and 5 use; MakeNoise returns an empty Mat for every
            // other effect.
            Mat Noise = tracker.T(MakeNoise());

            // Exponent is 100 / slider, so slider 100 gives the identity table. Slider 30 gives
            // about 3.33, mapping 128 to 25 (128/255 = 0.502, 0.502^3.33 ≈ 0.10, times 255).
            // Slider 200 gives 0.5, mapping 128 to 180.
            double gamma = 100 / Slider_sg.Value;
            _LUT = new byte[256];
            for (int i = 0; i < 256; i++)
                _LUT[i] = (byte)(Math.Pow(1.0 * i / 255.0, gamma) * 255.0);

            // Smoothing stage. Median 3 or 5, Gaussian 5x5 with sigma 1 to 4, or the fast global
            // smoother, using dst1 as its own guide, with a lambda from 4 to 22. Every branch
            // works in place on dst1.
            switch (ComboBox3.SelectedIndex)
            {
                case 0:
                    Cv2.MedianBlur(dst1, dst1, 3);
                    break;
                case 1:
                    Cv2.MedianBlur(dst1, dst1, 5);
                    break;
                case 2:
                    Cv2.GaussianBlur(dst1, dst1, new OpenCvSharp.Size(5, 5), 1.0, 0, BorderTypes.Reflect101);
                    break;
                case 3:
                    Cv2.GaussianBlur(dst1, dst1, new OpenCvSharp.Size(5, 5), 2.0, 0, BorderTypes.Reflect101);
                    break;
                case 4:
                    Cv2.GaussianBlur(dst1, dst1, new OpenCvSharp.Size(5, 5), 3.0, 0, BorderTypes.Reflect101);
                    break;
                case 5:
                    Cv2.GaussianBlur(dst1, dst1, new OpenCvSharp.Size(5, 5), 4.0, 0, BorderTypes.Reflect101);
                    break;
                case 6:
                    OpenCvSharp.XImgProc.CvXImgProc.FastGlobalSmootherFilter(dst1, dst1, dst1, 4.0, 8, 0.25, 3);
                    break;
                case 7:
                    OpenCvSharp.XImgProc.CvXImgProc.FastGlobalSmootherFilter(dst1, dst1, dst1, 10.0, 8, 0.25, 3);
                    break;
                case 8:
                    OpenCvSharp.XImgProc.CvXImgProc.FastGlobalSmootherFilter(dst1, dst1, dst1, 16.0, 8, 0.25, 3);
                    break;
                case 9:
                    OpenCvSharp.XImgProc.CvXImgProc.FastGlobalSmootherFilter(dst1, dst1, dst1, 22.0, 8, 0.25, 3);
                    break;
            }

            // Sharpening stage. Sharpen and UnsharpMask return new Mats, which go to the tracker;
            // DetailEnhance works in place with growing sigma_s.
            switch (ComboBox4.SelectedIndex)
            {
                case 0:
                    dst1 = tracker.T(Sharpen(dst1, 0.5f));
                    break;
                case 1:
                    dst1 = tracker.T(Sharpen(dst1, 1f));
                    break;
                case 2:
                    dst1 = tracker.T(Sharpen(dst1, 1.5f));
                    break;
                case 3:
                    dst1 = tracker.T(UnsharpMask(dst1, 1f));
                    break;
                case 4:
                    dst1 = tracker.T(UnsharpMask(dst1, 4f));
                    break;
                case 5:
                    dst1 = tracker.T(UnsharpMask(dst1, 7f));
                    break;
                case 6:
                    Cv2.DetailEnhance(dst1, dst1, 6f, 0.15f);
                    break;
                case 7:
                    Cv2.DetailEnhance(dst1, dst1, 12f, 0.15f);
                    break;
                case 8:
                    Cv2.DetailEnhance(dst1, dst1, 18f, 0.15f);
                    break;
            }

            // Tone stage on the luma of a YUV conversion: min/max stretch, stretch with 2% tails
            // trimmed, equalisation blended 50/50 with the input, or CLAHE.
            switch (ComboBox2.SelectedIndex)
            {
                //ヒストグラム平坦化
                case 0:
                    dst1 = tracker.T(Autolevel(dst1));
                    break;
                //コントラスト補正
                case 1:
                    dst1 = tracker.T(Autolevel2(dst1, _W, _H));
                    break;
                //Auto Color Balance
                case 2:
                    dst1 = tracker.T(Autolevel3(dst1));
                    break;
                //局所コント
                case 3:
                    dst1 = tracker.T(Autolevel4(dst1));
                    break;
            }

            // Effect stage. Line effects (0, 1, 2, 4, 9) put their lines in dst2; effects that
            // produce the finished image write dst1 directly.
            Mat dst2 = tracker.NewMat();
            switch (ComboBox1.SelectedIndex)
            {
                case 0:
                    dst2 = tracker.T(MakeEdge(dst1, Slider_eth1.Value, Slider_eth2.Value));
                    break;
                case 1:
                    dst2 = tracker.T(MakeThreshold(dst1, Slider_th.Value, Slider_eth1.Value, Slider_eth2.Value));
                    break;
                case 2:
                    dst2 = tracker.T(MakeTernarizing(dst1, Noise, Slider_eth1.Value, Slider_eth2.Value, Slider_tth1.Value, Slider_tth2.Value));
                    break;
                case 3:
                    dst1 = tracker.T(MakeWatercolor(dst1, Slider_th.Value));
                    break;
                case 4:
                    dst2 = tracker.T(MakeBlackboard(dst1, Noise, Slider_th.Value));
                    break;
                case 5:
                    dst1 = tracker.T(MakeSketch(dst1, Noise));
                    break;
                case 6:
                    dst1 = tracker.T(MakeAnime(dst1, Slider_th.Value, Slider_eth1.Value, Slider_eth2.Value, 0));
                Cv2.LUT(dst1, _LUT, dst1);
                    break;
                case 7:
                    dst1 = tracker.T(MakeAnime2(dst1, Slider_th.Value, Slider_eth1.Value, Slider_eth2.Value, 0));
                Cv2.LUT(dst1, _LUT, dst1);

                    break;
                case 8:
                    double opt1 = Slider_th.Value;
                    double opt2 = Slider_eth1.Value;
                    double opt3 = Slider_eth2.Value;

                    // The three cartoon renders only read dst1, so they can run at the same time.
                    // With threshold 64 they quantise at 59, 69 and 64, and the sums are clamped
                    // to 0..255.
                    Parallel.Invoke(
                     () => {out1 = MakeAnime(dst1, Math.Max(0, opt1 - 5), opt2, opt3); },
                     () => {out2 = MakeAnime(dst1, Math.Min(255, opt1 + 5), opt2, opt3); },
                     () => {out3 = MakeAnime(dst1, opt1, opt2, opt3); }
                    );
                    // The results are created inside the lambdas, so they are registered only
                    // after all three finish. The Mats first assigned to out1..out3 stay in the
                    // tracker as well.
                    tracker.T(new[] { out1, out2, out3 });
                    // Averages the two shifted renders and adds 1, then mixes that 0.66 to 0.34
                    // with the centre render. That is roughly 0.33, 0.33 and 0.34 of the three.
                    Cv2.AddWeighted(out1, 0.5, out2, 0.5, 1, dst1);
                    Cv2.AddWeighted(dst1, 0.66, out3, 0.34, 1, dst1);
                    Cv2.LUT(dst1, _LUT, dst1);

                    break;
                case 9:

                    // White Canny edges on black, subtracted from the flattened colour at the end
                    // so the lines come out dark.
                    dst2 = tracker.T(MakeEdge(dst1, Slider_eth1.Value, Slider_eth2.Value));
                    // out1 is reused as HSV scratch space; case 9 never runs the parallel branch
                    // that would replace it.
                    Cv2.CvtColor(dst1, out1, ColorConversionCodes.RGB2HSV);
                    Mat[] split = tracker.T(Cv2.Split(out1));
                    Cv2.ConvertScaleAbs(split[1], split[1], 0.75, 0); //彩度を下げる
                    // Rounding division then multiplication by the slider value, plus half a step,
                    // quantises brightness. With 64, V=100 gives 1.5625, rounds to 2, then 2*64+32
                    // = 160; V=20 rounds to 0 and becomes 32.
                    Cv2.ConvertScaleAbs(split[2], split[2], 1.0 / Slider_th.Value, 0);
                    Cv2.ConvertScaleAbs(split[2], split[2], Slider_th.Value, Slider_th.Value / 2.0); //明るいお所を爆上げ
                    Cv2.Merge(split, out1);
                    Cv2.CvtColor(out1, dst1, ColorConversionCodes.HSV2RGB);
                    Cv2.MedianBlur(dst1, dst1, 5); //平滑化
                    Cv2.LUT(dst1, _LUT, dst1); //閾値調整
                    Cv2.Subtract(dst1, dst2, dst1); //エッジ足す

                    break;

                default:
                    dst2 = tracker.T(dst1.Clone());
                    break;
            }

            // Line effects 0-2 produce white lines on black, so subtracting them from the white
            // mask gives dark lines on white paper. The chalkboard lines are added to the green
            // tint instead. All other effects already left their result in dst1.
            switch (ComboBox1.SelectedIndex)
            {
                case 0:
                case 1:
                case 2:
                    Cv2.Subtract(mask, dst2, dst1);
                    break;
                case 4:
                    Cv2.Add(mask, dst2, dst1);
                    break;
                default:
                    break;
            }

            if (isSave)
            {
                // ImWrite chooses the encoder from the extension of outPath. It returns false when it
                // cannot write there, and throws when no encoder has that extension.
                bool saved = false;
                try
                {
                    saved = Cv2.ImWrite(outPath, dst1);
                }
                catch (OpenCVException) { }
                if (saved == false)
                {
                    MessageBox.Show("ファイルを保存できませんでした");
                }
            }
            else
            {
                Image1.Source = dst1.ToBitmapSource();
            }
        }

        private void Button1_Click(object sender, RoutedEventArgs e)
        {
            // Only .jpg, .bmp and .png are offered; the last folder used is the starting point.
            System.Windows.Forms.OpenFileDialog ofd =
            CreateOpenFileDialog("File selection", "Image file (*.jpg; *.bmp; *.png)|*.jpg;*.bmp;*.png", _CurrentDir, false);
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                TextBox1.Text = ofd.FileName;
                // The previous source is released before it is replaced, since the window owns
                // _Input.
                if (_Input != null) _Input.Dispose();
                _Input = new Mat(TextBox1.Text, ImreadModes.Color);
                _CurrentDir = System.IO.Path.GetDirectoryName(TextBox1.Text);
                // Same setup sequence as Window_Loaded: the flag climbs 0, 1, 2 around the slider
                // updates, so no render runs until both maximum sizes are set.
                _SettingFlg = 0;
                _W = _MaxW = _Input.Width;
                _H = _MaxH = _Input.Height;
                _Aspect = (double)_W / (double)_H;

                _SettingFlg = 1;
                Slider_w.Maximum = _MaxW;
                Slider_w.Value = _MaxW;
                _SettingFlg = 2;
                Slider_h.Maximum = _MaxH;
                Slider_h.Value = _MaxH;

                ShowLabel();
                ShowImage(_Input);
            }
        }

        /// <summary>
        /// Fits the largest box of the source aspect ratio inside mw x mh. With aspect 1.5 and a
        /// 300x400 box, h = 300/1.5 = 200, giving 300x200. With a 600x200 box, 600/1.5 = 400
        /// exceeds 200, so h = 200 and w = 300.
        /// </summary>
        public void SetSize(ref int w, ref int h, int mw, int mh)
        {
            w = mw;
            // Integer casts truncate, so the fitted size can be one pixel under the exact ratio.
            h = (int)(w / _Aspect);

            if (h > mh)
            {
                h = mh;
                w = (int)(h * _Aspect);
            }

            // Clamps to at least 1x1 so a tiny slider value never asks Resize for an empty size.
            w = Math.Max(1, w);
            h = Math.Max(1, h);
        }

        /// <summary>
        /// Builds a single-channel texture of short diagonal streaks: sparse random dots smeared
        /// along a line kernel of rw x rh cells. `size` divides the kernel weight.
        /// </summary>
        public Mat Make_random_motion_blur(int w,int h,int rw,int rh,int size)
        {
            Mat result = new Mat(h, w, MatType.CV_8UC1);
            // Normal noise with mean 128 and deviation 100, saturated into 0..255.
            Cv2.Randn(result, 128, 100);
            // Keeps only the brightest values as 255 and zeroes the rest, leaving scattered dots.
            Cv2.Threshold(result, result, 245, 255, ThresholdTypes.Binary);
            Cv2.ConvertScaleAbs(result, result, 0.1, 0);

            // Float kernel of rh rows by rw columns, all zeros except the line drawn next.
            Mat kernel = new Mat(rh, rw, MatType.CV_32FC1, new Scalar(0));

            // Diagonal from the top-right cell to the bottom-left cell with weight 1/size per
            // cell. Each dot becomes a faint streak of the same slope, and overlapping streaks add
            // up.
            Cv2.Line(kernel, rw-1, 0, 0, rh-1, new Scalar(1.0/size), 1);

            Mat dst = new Mat();
            // The result is converted to 8-bit, so sums above 255 saturate.
            Cv2.Filter2D(result, dst, MatType.CV_8UC1, kernel, null, 0, BorderTypes.Reflect101);
            result.Dispose();
            kernel.Dispose();
            return dst;
        }

        /// <summary>
        /// Builds the texture an effect needs at render size: a diagonal screen tone for index 2,
        /// blurred noise for index 4 and motion streaks for index 5. Any other index returns an
        /// empty Mat.
        /// </summary>
        private Mat MakeNoise()
        {
            Mat mat = new Mat(_H, _W, MatType.CV_8UC1);
            Mat dst = new Mat();
            int tpict_height;
            int tpict_width;

            // The caller owns the returned Mat; the scratch `mat` is always disposed at the end.
            switch (ComboBox1.SelectedIndex)
            {
                case 2:
                    //トーン定規的
                    mat.Dispose();
                    // One 120x120 white tile that the lines below turn into a tone pattern.
                    mat = new Mat(120, 120, MatType.CV_8UC1, new Scalar(255));
                    // Lines from (i,0) to (0,i) every 4 pixels up to i = 236 cover the tile with
                    // diagonals, including the corner opposite the origin.
                    for (int i = 0; i < 120 + 120; i = i + 4)
                    {
                        Cv2.Line(mat, i, 0, 0, i, Scalar.All(0));
                    }
                    dst = mat.Clone();
                    // Rounding up makes the tiled area at least as large as the render; for
                    // example W = 500 needs ceil(500/120) = 5 more tiles.
                    tpict_height = (int)Math.Ceiling(_H / 120.0);
                    tpict_width = (int)Math.Ceiling(_W / 120.0);
                    // Each pass appends one tile, giving 1 + tpict_width tiles across; with W =
                    // 500 that is 6 tiles or 720 pixels, which is wider than needed.
                    for (int i = 0; i < tpict_width; i++)
                    {
                        Cv2.HConcat(mat, dst, mat);
                    }
                    dst.Dispose();
                    dst = mat.Clone();
                    // dst now holds a whole row of tiles, so each pass appends a full row.
                    for (int i = 0; i < tpict_height; i++)
                    {
                        Cv2.VConcat(mat, dst, mat);
                    }
                    dst.Dispose();
                    // Crop from the top-left to exactly _W x _H so the tone can be combined pixel
                    // for pixel with the render.
                    dst = mat.Clone(new OpenCvSharp.Rect(0, 0, _W, _H));
                    break;
                case 4:
                    // Mean 128, deviation 100, clipped to 0..255; MakeBlackboard uses it as chalk
                    // grain.
                    Cv2.Randn(mat, 128, 100);
                    Cv2.GaussianBlur(mat, dst, new OpenCvSharp.Size(7, 7), 0.5, 0, BorderTypes.Reflect101);
                    break;
                case 5:
                    // Three streak layers with slightly different widths give three slopes. They
                    // are merged by per-pixel maximum and made 3-channel so MakeSketch can add
                    // them to a colour image.
                    Mat mats = Make_random_motion_blur(_W,_H,22,20,20);
                    Mat mats1 = Make_random_motion_blur(_W, _H,20,20,20);
                    Mat mats2 = Make_random_motion_blur(_W, _H,18,20,20);
                    Cv2.Max(mats, mats1, mat);
                    Cv2.Max(mat, mats2, mat);
                    Cv2.CvtColor(mat, dst, ColorConversionCodes.GRAY2BGR);
                    mats.Dispose();
                    mats1.Dispose();
                    mats2.Dispose();
                    break;
            }

            mat.Dispose();
            return dst;
        }

        /// <summary>
        /// Equalises the luma histogram and blends the result 50/50 with the input to soften the
        /// change; the 1.0 offset adds one level to every channel.
        /// </summary>
        public Mat Autolevel3(Mat dst)
        {
            Mat YUV = new Mat();
            Mat dst1 = new Mat();

            // 画像をYUVに変換
            Cv2.CvtColor(dst, YUV, ColorConversionCodes.RGB2YUV);

            // 輝度を平坦化
            Mat[] mv = Cv2.Split(YUV);
            // Only the Y channel is equalised, so the colour information in U and V is left as it
            // was.
            Cv2.EqualizeHist(mv[0], mv[0]);
            Cv2.Merge(mv, YUV);

            // RGBに戻す
            Cv2.CvtColor(YUV, dst1, ColorConversionCodes.YUV2RGB);

            // 元画像と半々で合成
            Cv2.AddWeighted(dst, 0.5, dst1, 0.5, 1.0, YUV);
            dst1.Dispose();
            foreach (Mat m in mv)
                m.Dispose();
            return(YUV);
        }

        /// <summary>
        /// Stretches luma linearly so its darkest used level maps to 0 and its brightest to 255.
        /// With levels 30..200 the factor is 255/170 = 1.5: 30 becomes 0, 115 becomes 128 and 200
        /// becomes 255.
        /// </summary>
        public Mat Autolevel(Mat dst)
        {
            Mat YUV = new Mat();
            Mat dst1 =new Mat();

            // 画像をYUVに変換
            Cv2.CvtColor(dst, YUV, ColorConversionCodes.RGB2YUV);

            // 輝度をコントラスト調整
            Mat[] mv = Cv2.Split(YUV);
            Mat hist = new Mat();
            // Histogram of channel 0 of YUV (new int[1] is {0}), that is, luma, with 256 bins over
            // 0..256.
            Cv2.CalcHist(new Mat[] { YUV }, new int[1], null,hist, 1, new int[] { 256 }, new[] { new Rangef(0, 256) }, true, false);

            int untrimmed_min_index = 256;
            int untrimmed_max_index = -1;
            double normalization_ratio = 1.0;

            // First non-empty bin from the bottom; the break ends the scan at the first hit.
            for (int i = 0; i < 256; i++)
            {
                if(untrimmed_min_index > 255 && hist.Get<float>(i, 0) != 0)
                {
                    untrimmed_min_index = i;
                    break;
                }
            }

            // First non-empty bin from the top.
            for (int i = 255; i >= 0; i--)
            {
                if (untrimmed_max_index < 0 && hist.Get<float>(i, 0) != 0)
                {
                    untrimmed_max_index = i;
                    break;
                }
            }

            normalization_ratio = 255.0 / (untrimmed_max_index - untrimmed_min_index);

            // Subtracts the low bound, then scales by the ratio; results above 255 saturate.
            Cv2.ConvertScaleAbs(mv[0], mv[0], 1, -untrimmed_min_index);
            Cv2.ConvertScaleAbs(mv[0], mv[0], normalization_ratio, 0);
            Cv2.Merge(mv, YUV);

            // RGBに戻す
            Cv2.CvtColor(YUV, dst1, ColorConversionCodes.YUV2RGB);
            YUV.Dispose();
            hist.Dispose();
            foreach (Mat m in mv)
                m.Dispose();

            return dst1;
        }

        /// <summary>
        /// Same stretch as Autolevel, but the ends are found after skipping 2% of the pixels at
        /// each end, so a few extreme pixels don't set the range.
        /// </summary>
        public Mat Autolevel2(Mat dst, int w, int h)
        {
            Mat YUV = new Mat();
            Mat dst1 = new Mat();

            // 2% of all pixels; for 100x100 that is 200.
            long thresh = (long)((double)w * (double)h * 0.02); //閾値
            long sum_pix = 0; //要素数

            // 画像をYUVに変換
            Cv2.CvtColor(dst, YUV, ColorConversionCodes.RGB2YUV);

            // 輝度をコントラスト調整
            Mat[] mv = Cv2.Split(YUV);
            Mat hist = new Mat();
            Cv2.CalcHist(new Mat[] { YUV }, new int[1], null, hist, 1, new int[] { 256 }, new[] { new Rangef(0, 256) }, true, false);

            int untrimmed_min_index = 256; //トリミング前ヒストグラムの下端
            int untrimmed_max_index = -1;  //トリミング前ヒストグラムの上端
            double normalization_ratio = 1.0;

            sum_pix = 0;
            // Cumulative count from the dark end; the first bin where it exceeds the threshold is
            // the low bound.
            for (int i = 0; i < 256; i++)
            {
                sum_pix += (long)hist.Get<float>(i, 0);
                if (sum_pix > thresh)
                {
                    untrimmed_min_index = i;
                    break;
                }
            }

            // Same walk from the bright end for the high bound.
            sum_pix = 0;
            for (int i = 255; i >= 0; i--)
            {
                sum_pix += (long)hist.Get<float>(i, 0);
                if (sum_pix > thresh)
                {
                    untrimmed_max_index = i; 
                    break;
                }
            }

            normalization_ratio = 255.0 / (untrimmed_max_index - untrimmed_min_index);

            // Luma above the high bound ends up past 255 after scaling and saturates to white.
            Cv2.ConvertScaleAbs(mv[0], mv[0], 1, -untrimmed_min_index);
            Cv2.ConvertScaleAbs(mv[0], mv[0], normalization_ratio, 0);
            Cv2.Merge(mv, YUV);

            // RGBに戻す
            Cv2.CvtColor(YUV, dst1, ColorConversionCodes.YUV2RGB);
            YUV.Dispose();
            hist.Dispose();
            foreach (Mat m in mv)
                m.Dispose();

            return dst1;

        }

        /// <summary>
        /// Contrast-limited adaptive equalisation of luma only, using CLAHE's default clip limit
        /// and tile grid.
        /// </summary>
        public Mat Autolevel4(Mat dst)
        {
            Mat YUV = new Mat();
            Mat dst1 = new Mat();

            // 画像をYUVに変換
            Cv2.CvtColor(dst, YUV, ColorConversionCodes.RGB2YUV);

            // 輝度をコントラスト調整
            Mat[] mv = Cv2.Split(YUV);
            CLAHE clahe = CLAHE.Create();
            clahe.Apply(mv[0], mv[0]);
            Cv2.Merge(mv, YUV);

            // RGBに戻す
            Cv2.CvtColor(YUV, dst1, ColorConversionCodes.YUV2RGB);
            YUV.Dispose();
            clahe.Dispose();
            foreach (Mat m in mv)
                m.Dispose();

            return dst1;
        }

        /// <summary>
        /// White Canny edges on black in three channels at the input size. The caller subtracts or
        /// combines them with other layers.
        /// </summary>
        public Mat MakeEdge(Mat src, double thresh1=300.0, double thresh2=1000.0)
        {
            Mat dst1 = new Mat();
            Mat dst = new Mat();

            Cv2.GaussianBlur(src, dst1, new OpenCvSharp.Size(5, 5), 1.2, 0, BorderTypes.Reflect101);
            // Aperture 5 gives the larger gradient values that the default thresholds of 300 and
            // 1000 are sized for.
            Cv2.Canny(dst1, dst, thresh1, thresh2, 5);
            // Converted to 3 channels so it can be combined with the 3-channel mask and images.
            Cv2.CvtColor(dst, dst1, ColorConversionCodes.GRAY2BGR);
            dst.Dispose();
            dst = null;
            
            return dst1;
        }

        /// <summary>
        /// White where the image is dark (gray at or below `thresh`) or on a Canny edge, black
        /// elsewhere; ShowImage subtracts it from white to print dark areas and lines.
        /// </summary>
        public Mat MakeThreshold(Mat src, double thresh =128.0, double thresh1 = 300.0, double thresh2 = 1000.0)
        {
            Mat src1 = new Mat();
            Mat dst = new Mat();
            Mat dst2 = new Mat();

            Cv2.CvtColor(src, src1, ColorConversionCodes.RGB2GRAY);
            // BinaryInv gives 255 for gray values up to thresh and 0 above it; with 128, gray 100
            // is white and 200 is black.
            Cv2.Threshold(src1, dst2, thresh, 255, ThresholdTypes.BinaryInv);

            Cv2.GaussianBlur(src, src1, new OpenCvSharp.Size(5, 5), 1.2, 0, BorderTypes.Reflect101);
            // Canny reuses src1 for the blurred colour image, since the gray copy is no longer
            // needed once dst2 holds the threshold.
            Cv2.Canny(src1, dst, thresh1, thresh2, 5);
            // Saturating add works as a union of the two white masks.
            Cv2.Add(dst2, dst, src1);

            Cv2.CvtColor(src1, dst, ColorConversionCodes.GRAY2BGR);


            src1.Dispose();
            src1 = null;
            dst2.Dispose();
            dst2 = null;

            return dst;
        }

        /// <summary>
        /// Three-level tone: gray at or below thresh3 is solid, gray between thresh3 and thresh4
        /// gets the screen-tone pattern, lighter gray stays empty, and Canny edges are added. With
        /// 85 and 170, gray 50 is solid, 120 patterned and 200 empty. ScreenTone must be
        /// single-channel and the same size as src.
        /// </summary>
        public Mat MakeTernarizing(Mat src, Mat ScreenTone, double thresh1, double thresh2, double thresh3, double thresh4)
        {
            Mat src1 = new Mat();
            Mat bin = new Mat();
            Mat dst2 = new Mat();

            Cv2.CvtColor(src, src1, ColorConversionCodes.RGB2GRAY);
            // bin holds the darkest band; dst2 holds everything up to thresh4.
            Cv2.Threshold(src1, bin, thresh3, 255, ThresholdTypes.BinaryInv);
            Cv2.Threshold(src1, dst2, thresh4, 255, ThresholdTypes.BinaryInv);
            // Removing the darkest band from the wider mask leaves only the middle band.
            Cv2.Subtract(dst2, bin, src1);
            // ANDing with the tone keeps the pattern only inside the middle band.
            Cv2.BitwiseAnd(src1, ScreenTone, dst2);
            // Solid dark band plus patterned middle band in one single-channel mask.
            Cv2.Add(bin, dst2, src1);
            Cv2.CvtColor(src1, bin, ColorConversionCodes.GRAY2BGR);

            dst2.Dispose();
            // The edge layer is added after the mask is made 3-channel, because MakeEdge returns 3
            // channels.
            dst2 = MakeEdge(src, thresh1, thresh2);
            Cv2.Add(bin, dst2, bin);

            src1.Dispose();
            src1 = null;
            dst2.Dispose();
            dst2 = null;
            return bin;
        }

        /// <summary>
        /// Watercolour look. Flat areas drift toward white while strong gradients keep the image
        /// tone; saturation is raised, then the result is blended with the smoothed input by
        /// weight/100. Note that src is median-blurred in place, so the caller's Mat changes.
        /// </summary>
        public Mat MakeWatercolor(Mat src, double weight)
        {
            // Sobel-style kernels in four directions. With 8-bit output, negative responses
            // saturate to 0, so each filter keeps gradients of one sign only and the four together
            // cover both signs on both axes.
            float[,] odd_k1 = new float[3, 3] { { -1, 0, 1 }, { -2, 0, 2 }, { -1, 0, 1 } };
            float[,] odd_k2 = new float[3, 3] { { 1, 0, -1 }, { 2, 0, -2 }, { 1, 0, -1 } };
            float[,] odd_k3 = new float[3, 3] { { -1, -2, -1 }, { 0, 0, 0 }, { 1, 2, 1 } };
            float[,] odd_k4 = new float[3, 3] { { 1, 2, 1 }, { 0, 0, 0 }, { -1, -2, -1 } };

            Mat dst1 = new Mat();
            Mat dst2 = new Mat();
            Mat dst3 = new Mat();
            Mat dst4 = new Mat();
            Mat dst5 = new Mat();

            // Slider 70 gives 0.7: the result is 30% smoothed input plus 70% effect, plus 1.
            double _weight = weight / 100.0;

            // Smoothing in place before the gradients keeps small texture from turning into
            // strokes.
            Cv2.MedianBlur(src, src, 5);

            Cv2.Filter2D(src, dst2, MatType.CV_8UC3, InputArray.Create(odd_k1), null, 0, BorderTypes.Reflect101);
            Cv2.Filter2D(src, dst3, MatType.CV_8UC3, InputArray.Create(odd_k2), null, 0, BorderTypes.Reflect101);
            Cv2.Filter2D(src, dst4, MatType.CV_8UC3, InputArray.Create(odd_k3), null, 0, BorderTypes.Reflect101);
            Cv2.Filter2D(src, dst5, MatType.CV_8UC3, InputArray.Create(odd_k4), null, 0, BorderTypes.Reflect101);

            // Per-channel maximum of the four responses is the strongest gradient at each pixel.
            Cv2.Max(dst2, dst3, dst1);
            Cv2.Max(dst1, dst4, dst1);
            Cv2.Max(dst1, dst5, dst1);
            // After inversion, flat areas are near 255 and strong edges are dark.
            Cv2.BitwiseNot(dst1, dst1);
            Cv2.CvtColor(src, dst2, ColorConversionCodes.RGB2YUV);
            Cv2.CvtColor(dst1, dst3, ColorConversionCodes.RGB2YUV);

            var split = Cv2.Split(dst2);
            var split1 = Cv2.Split(dst3);
            // Taking the larger luma of image and inverted edges lifts flat regions toward white,
            // while at edges the image luma survives.
            Cv2.Max(split[0], split1[0], split[0]);
            Cv2.Merge(split, dst2);

            Cv2.CvtColor(dst2, dst1, ColorConversionCodes.YUV2RGB);
            Cv2.CvtColor(dst1, dst2, ColorConversionCodes.RGB2HSV);
            foreach (Mat m in split)
                m.Dispose();
            split = Cv2.Split(dst2);
            Cv2.ConvertScaleAbs(split[1], split[1], 1.4, 0); //彩度を上げる
            Cv2.Merge(split, dst2);
            Cv2.CvtColor(dst2, dst1, ColorConversionCodes.HSV2RGB);
            Cv2.MedianBlur(dst1, dst1, 5); //平滑化
            // The final blend is written into dst2, which is returned; the other scratch Mats are
            // released below.
            Cv2.AddWeighted(src, 1.0 - _weight, dst1, _weight, 1.0, dst2);


            dst1.Dispose();
            dst1 = null;
            dst3.Dispose();
            dst3 = null;
            dst4.Dispose();
            dst4 = null;
            dst5.Dispose();
            dst5 = null;
            foreach (Mat m in split)
                m.Dispose();
            foreach (Mat m in split1)
                m.Dispose();
            return dst2;
        }

        /// <summary>
        /// Chalk lines: pixels with a strong Laplacian response take the noise value, everything
        /// else becomes black. ShowImage then adds a green-channel tint. `noise` must be
        /// single-channel at the size of src.
        /// </summary>
        public Mat MakeBlackboard(Mat src, Mat noise, double thresh=8.0)
        {
            Mat dst = src.Clone();
            Mat dst1 = new Mat();

            Cv2.CvtColor(dst, dst1, ColorConversionCodes.RGB2GRAY);
            Cv2.GaussianBlur(dst1, dst, new OpenCvSharp.Size(5, 5), 1.2, 0, BorderTypes.Reflect101);
              
            // Laplacian stored as 8-bit, so only positive responses remain.
            Cv2.Laplacian(dst, dst1, MatType.CV_8UC1, 3, 1.0, 0.0, BorderTypes.Reflect101);
            // BinaryInv makes low responses (flat areas) 255 and responses above thresh 0.
            Cv2.Threshold(dst1, dst, thresh, 255, ThresholdTypes.BinaryInv);
            // Noise minus 255 saturates to 0 in flat areas; on edges the mask is 0, so the noise
            // grain shows through as chalk.
            Cv2.Subtract(noise, dst, dst1);
            Cv2.CvtColor(dst1, dst, ColorConversionCodes.GRAY2BGR);

            dst1.Dispose();
            dst1 = null;

            return dst;
        }

        /// <summary>
        /// Pencil sketch: a colour-dodge of the grayscale against its eroded negative gives light
        /// paper with dark strokes. The gamma table then shapes the strokes, and the result is
        /// screen-blended over each colour channel. src is changed in place by adding the streak
        /// texture, and `noise` must match its size and channel count.
        /// </summary>
        public Mat MakeSketch(Mat src, Mat noise)
        {
            Mat imgGray = new Mat();
            Mat src1 = new Mat();

            byte[] bytes = new byte[src.Width * src.Height];
            byte[] bytes1 = new byte[src.Width * src.Height];
            byte[] bytes2 = new byte[src.Width * src.Height];
            byte[] bytes3 = new byte[src.Width * src.Height];

            // Adds the streak texture to the image before anything else so it appears as hatching
            // in the sketch.
            Cv2.Add(noise, src, src);
            Cv2.CvtColor(src, imgGray, ColorConversionCodes.RGB2GRAY);
            Cv2.BitwiseNot(imgGray, src1);
            Mat dst = new Mat();
            // Two erosions spread dark values of the negative, so the eroded negative is never
            // brighter than the negative at the same pixel.
            Cv2.Erode(src1, dst, null, null, 2);

            // The byte copies assume each single-channel Mat is stored contiguously as
            // width*height bytes.
            Marshal.Copy(imgGray.Data, bytes, 0, bytes.Length);
            Marshal.Copy(dst.Data, bytes1, 0, bytes1.Length);

            // Dodge: gray / (256 - erodedNegative) * 256. Since erodedNegative <= 255 - gray, the
            // divisor is at least gray + 1 and the result stays below 256. For example gray 100
            // and negative 155 give 100/101*256 ≈ 253.
            for (long i = 0; i < bytes.Length; ++i)
            {
                bytes[i] = (byte)(bytes[i] / (256.0 - bytes1[i]) * 256.0);
            }

            Marshal.Copy(bytes, 0, imgGray.Data, bytes.Length);
            // Applies the gamma table from ShowImage; exponents above 1 darken midtones and
            // strengthen the strokes.
            Cv2.LUT(imgGray, _LUT, imgGray);

            Mat[] mat = Cv2.Split(src);

            Marshal.Copy(imgGray.Data, bytes, 0, bytes.Length);
            Marshal.Copy(mat[0].Data, bytes1, 0, bytes1.Length);
            Marshal.Copy(mat[1].Data, bytes2, 0, bytes2.Length);
            Marshal.Copy(mat[2].Data, bytes3, 0, bytes3.Length);

            // Screen blend of the sketch over each colour channel: 255 - (255 - s)(255 - c)/255.
            // With s = 200 and c = 100 that is 255 - 55*155/255 ≈ 221. White sketch pixels stay
            // white and dark strokes keep the colour.
            for (long i = 0; i < bytes.Length; ++i)
            {
                bytes1[i] = (byte)(Math.Max(Math.Min(255.0, 255.0 - (255.0 - bytes[i]) * (255.0 - bytes1[i]) / 255.0), 0.0));
                bytes2[i] = (byte)(Math.Max(Math.Min(255.0, 255.0 - (255.0 - bytes[i]) * (255.0 - bytes2[i]) / 255.0), 0.0));
                bytes3[i] = (byte)(Math.Max(Math.Min(255.0, 255.0 - (255.0 - bytes[i]) * (255.0 - bytes3[i]) / 255.0), 0.0));
            }
            Marshal.Copy(bytes1, 0, mat[0].Data, bytes.Length);
            Marshal.Copy(bytes2, 0, mat[1].Data, bytes.Length);
            Marshal.Copy(bytes3, 0, mat[2].Data, bytes.Length);

            Cv2.Merge(mat, src1);
            imgGray.Dispose();
            dst.Dispose();
            foreach (Mat m in mat)
                m.Dispose();

            return src1;
        }

        /// <summary>
        /// Binary line image from a blurred Laplacian: bilateral filtering keeps thin lines, an
        /// optional dilation thickens them, and pixels above thresh1 become white. The output has 3
        /// channels.
        /// </summary>
        public Mat MakeEdge2(Mat src, int? thresh1 = 9, int? thresh2 = 10, int mode = 0)
        {
            Mat dst1 = new Mat();
            Mat dst = new Mat();
            Mat sta_kernel = new Mat();
            // Null arguments fall back to the same values as the defaults.
            if (thresh1 == null) thresh1 = 9; //白さが飽和する可能性あり＠白い床、白い壁
            if (thresh2 == null) thresh2 = 10;

            // The 3x3 all-ones kernel is needed only for the dilation in non-zero modes.
            if (mode != 0)
            {
                //線を一定に間引く用のカーネル
                sta_kernel = new Mat(new OpenCvSharp.Size(3, 3), MatType.CV_8U);
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        sta_kernel.Set<byte>(i, j, 1);

                    }
                }
            }


            Cv2.CvtColor(src, dst, ColorConversionCodes.RGB2GRAY);

            Cv2.GaussianBlur(dst, dst1, new OpenCvSharp.Size(5, 5), 1.2, 0, BorderTypes.Reflect101);
            // 8-bit output keeps only positive Laplacian responses.
            Cv2.Laplacian(dst1, dst, MatType.CV_8UC1, 3, 1.0, 0.0, BorderTypes.Reflect101);
            //注意点：はっきり細い線を残すパラメータ
            Cv2.BilateralFilter(dst, dst1, 10, (double)thresh2, (double)thresh2,BorderTypes.Reflect101);
            if (mode != 0)
            {
                // Two dilations with the 3x3 kernel widen each line by about two pixels on each
                // side.
                Cv2.Dilate(dst1, dst, sta_kernel, null, 2);
                dst1 = dst.Clone();
            }
           
            //白さが飽和する場合は256を用いる
            Cv2.Threshold(dst1, dst, (double)thresh1, 255, ThresholdTypes.Binary);
            // Made 3-channel so MakeAnime can subtract it from a colour image.
            Cv2.CvtColor(dst, dst1, ColorConversionCodes.GRAY2BGR);

            dst.Dispose();
            dst = null;

            return dst1;
        }

        /// <summary>
        /// Line image for the cartoon effects. Hue is quantised in steps of 9 and saturation and
        /// value in steps of `thresh`. Canny runs on each quantised channel and on the input, and
        /// all the edge maps are summed into one single-channel result. `thresh` is used as a
        /// divisor.
        /// </summary>
        public Mat PreAnime(Mat src, double thresh, double thresh1, double thresh2)
        {
            // 画像をHSVに変換
            Mat dst1 = new Mat();
            Mat dst2 = new Mat();
            Mat dst3 = new Mat();
            Mat dst4 = new Mat();
            Mat dst5 = new Mat();
            Mat dst6 = new Mat();

            // 8-bit hue spans 0..179, so steps of 9 give about 20 hue bands.
            Cv2.CvtColor(src, dst1, ColorConversionCodes.RGB2HSV);
            Mat[] mv = Cv2.Split(dst1);
            // Rounding division then multiplication snaps hue to a multiple of 9; for example 100
            // becomes round(11.1) = 11, then 99.
            Cv2.ConvertScaleAbs(mv[0], mv[0], 1.0 / 9, 0);
            Cv2.ConvertScaleAbs(mv[0], mv[0], 9, 0);
            Cv2.Merge(mv, dst1);
            Cv2.CvtColor(dst1, dst2, ColorConversionCodes.HSV2RGB);

            // Same snapping for saturation and value. With thresh 64, value 100 becomes
            // round(1.56) = 2, then 128, so Canny sees only band boundaries.
            Cv2.ConvertScaleAbs(mv[1], mv[1], 1.0 / thresh, 0);
            Cv2.ConvertScaleAbs(mv[1], mv[1], thresh, 0);
            Cv2.ConvertScaleAbs(mv[2], mv[2], 1.0 / thresh, 0);
            Cv2.ConvertScaleAbs(mv[2], mv[2], thresh, 0);

            // Edges where the quantised bands change, one map per channel.
            dst3 = mv[0].Canny(thresh1, thresh2, 5);
            dst4 = mv[1].Canny(thresh1, thresh2, 5);
            dst5 = mv[2].Canny(thresh1, thresh2, 5);
            Cv2.Add(dst3, dst4, dst3);
            Cv2.Add(dst3, dst5, dst3);

            dst4.Dispose();
            // Edges of the input colour image itself are added too, which keeps detail the
            // quantisation removes.
            dst4 = src.Canny(thresh1, thresh2, 5);

            // Saturating adds work as a union, giving white lines on black.
            Cv2.Add(dst4, dst3, dst6);
            dst1.Dispose();
            dst3.Dispose();
            dst4.Dispose();
            dst5.Dispose();
            dst2.Dispose();
            foreach (Mat m in mv)
                m.Dispose();
            return dst6; //線画
        }

        /// <summary>
        /// Same cartoon render as MakeAnime, but the line image is the union of three PreAnime runs
        /// at thresh-5, thresh and thresh+5, clamped to 0..255. This gives more, steadier lines;
        /// mode 1 uses MakeEdge2 with explicit 9, 10 and mode 0 instead of the brightness edges.
        /// </summary>
        public Mat MakeAnime2(Mat src_org, double thresh = 64, double thresh1 = 300.0, double thresh2 = 1000.0, int mode = 0)
        {
            Mat src = src_org.Clone();
            Mat imgColor = src_org.Clone();

            Mat dst = new Mat();

            Mat color = new Mat();
            Mat edge = new Mat();
            Mat edge1 = new Mat();
            Mat edge2 = new Mat();
            Mat dst1 = new Mat();
            Mat dst2 = new Mat();
            Mat dst3 = new Mat();
            int width = src.Width;
            int height = src.Height;

            Cv2.GaussianBlur(src, src, new OpenCvSharp.Size(3, 3), 1.5, 0, BorderTypes.Reflect101);
            Cv2.CvtColor(src, color, ColorConversionCodes.RGB2HSV);
            Cv2.ExtractChannel(color, dst2, 2);
            Cv2.Canny(dst2, dst3, thresh1, thresh2, 5);
            edge = PreAnime(src, thresh, thresh1, thresh2);
            // The first parallel pass below makes this line image again.
            edge.Dispose();




            // The three runs only read src, so they run in parallel; each returns its own Mat.
            Parallel.Invoke(
                () => { edge = PreAnime(src, thresh, thresh1, thresh2);},
                () => { edge1 = PreAnime(src, Math.Max(0,thresh-5), thresh1, thresh2); },
                () => { edge2 = PreAnime(src, Math.Min(255, thresh + 5), thresh1, thresh2); }
            );

            // Union of the three line maps.
            Cv2.Add(edge, edge1, edge);
            Cv2.Add(edge, edge2, edge);

            Cv2.BitwiseNot(edge, dst);
           
            Cv2.CvtColor(edge, edge, ColorConversionCodes.GRAY2BGR);
            Cv2.BitwiseAnd(imgColor, edge, edge);

            byte[] bytes = new byte[width * height * 3];
            Marshal.Copy(imgColor.Data, bytes, 0, bytes.Length);

            int[,] labelImage;
            int numLabel = dst.ConnectedComponents(out labelImage, PixelConnectivity.Connectivity4);
            label_inf[] label_array = new label_inf[numLabel];
            for (int j = 0; j < numLabel; j++)
            {
                label_array[j] = new label_inf();
            }

            Cv2.CvtColor(dst, dst, ColorConversionCodes.GRAY2BGR);

            for (int i = 0; i < height; ++i)
            {
                for (int j = 0; j < width; ++j)
                {
                    label_array[labelImage[i, j]].x = j;
                    label_array[labelImage[i, j]].y = i;
                    label_array[labelImage[i, j]].count += 1;
                    label_array[labelImage[i, j]].col1 += bytes[(i * width + j) * 3];
                    label_array[labelImage[i, j]].col2 += bytes[(i * width + j) * 3 + 1];
                    label_array[labelImage[i, j]].col3 += bytes[(i * width + j) * 3 + 2];
                }
            }

            for (int k = 1; k < numLabel; k++) //0番は外側なので無視する
            {
                dst.FloodFill(new OpenCvSharp.Point(label_array[k].x, label_array[k].y), new Scalar((byte)((double)label_array[k].col1 / label_array[k].count), (byte)((double)label_array[k].col2 / label_array[k].count), (byte)((double)label_array[k].col3 / label_array[k].count)));
            }
            Cv2.Add(dst, edge, dst);
            Cv2.MedianBlur(dst, dst, 5); //平滑化

            switch (mode)
            {
                case 0:
                    Cv2.CvtColor(dst3, dst1, ColorConversionCodes.GRAY2BGR);
                    break;
                case 1:
                    dst1 = MakeEdge2(imgColor,9,10,0);
                    break;
            }
            Cv2.Subtract(dst, dst1, dst);


            color.Dispose();
            color = null;
            edge.Dispose();
            edge = null;
            edge1.Dispose();
            edge1 = null;
            edge2.Dispose();
            edge2 = null;
            dst1.Dispose();
            dst1 = null;
            dst2.Dispose();
            dst2 = null;
            dst3.Dispose();
            dst3 = null;
            imgColor.Dispose();
            imgColor = null;
            src.Dispose();
            src = null;

            return dst;
        }
        /// <summary>
        /// Flat-colour cartoon. The PreAnime lines split the image into regions, each region is
        /// filled with its average source colour, the lines are tinted with the original colours,
        /// and brightness edges are subtracted as dark outlines. src_org is only read, so several
        /// calls may share it.
        /// </summary>
        public Mat MakeAnime(Mat src_org, double thresh = 64.0, double thresh1 = 300.0, double thresh2 = 1000.0, int mode = 0)
        {
            Mat src = src_org.Clone();
            Mat imgColor = src_org.Clone();

            Mat color = new Mat();
            Mat edge = new Mat();
            Mat dst = new Mat();
            Mat dst1 = new Mat();
            Mat dst2 = new Mat();
            Mat dst3 = new Mat();
            int width = src.Width;
            int height = src.Height;

            // Blurs a private clone so noise doesn't break regions into many tiny pieces.
            Cv2.GaussianBlur(src, src, new OpenCvSharp.Size(3, 3), 1.5, 0, BorderTypes.Reflect101);
            Cv2.CvtColor(src, color, ColorConversionCodes.RGB2HSV);
            Cv2.ExtractChannel(color, dst2, 2);
            // Canny on the HSV value channel gives the outlines that mode 0 subtracts at the end.
            Cv2.Canny(dst2, dst3, thresh1, thresh2, 5);
            // White lines on black that bound the colour regions.
            edge = PreAnime(src, thresh, thresh1, thresh2);

            // Inverted, regions are white and lines black, which is the layout ConnectedComponents
            // needs.
            Cv2.BitwiseNot(edge, dst);

            Cv2.CvtColor(edge, edge, ColorConversionCodes.GRAY2BGR);
            // ANDing with the 255-valued line mask keeps the original colour only on line pixels
            // and leaves 0 elsewhere.
            Cv2.BitwiseAnd(imgColor, edge, edge);

            byte[] bytes = new byte[width * height * 3];
            Marshal.Copy(imgColor.Data, bytes, 0, bytes.Length);

            int[,] labelImage;
            // 4-connected labelling of the white regions, so regions touching only diagonally stay
            // separate. Black line pixels share label 0.
            int numLabel = dst.ConnectedComponents(out labelImage, PixelConnectivity.Connectivity4);
            label_inf[] label_array = new label_inf[numLabel];
            for (int j = 0; j < numLabel; j++)
            {
                label_array[j] = new label_inf();
            }

            Cv2.CvtColor(dst, dst, ColorConversionCodes.GRAY2BGR);

            // Per label, adds up each channel and counts pixels. x and y end up as the last pixel
            // of that label in row-major order, which lies inside the region and seeds the fill
            // below. For a region with first-channel values 10, 20, 30, the sum is 60 and the
            // count 3, so the average is 20.
            for (int i = 0; i < height; ++i)
            {
                for (int j = 0; j < width; ++j)
                {
                    label_array[labelImage[i, j]].x = j;
                    label_array[labelImage[i, j]].y = i;
                    label_array[labelImage[i, j]].count += 1;
                    label_array[labelImage[i, j]].col1 += bytes[(i * width + j) * 3];
                    label_array[labelImage[i, j]].col2 += bytes[(i * width + j) * 3 + 1];
                    label_array[labelImage[i, j]].col3 += bytes[(i * width + j) * 3 + 2];
                }
            }

            // FloodFill from the seed paints the connected white pixels, which are exactly that
            // label's region, with the average colour. Integer division of the double average
            // truncates, so 20.7 becomes 20.
            for (int k = 1; k < numLabel; k++) //0番は外側なので無視する
            {
                dst.FloodFill(new OpenCvSharp.Point(label_array[k].x, label_array[k].y), new Scalar((byte)((double)label_array[k].col1 / label_array[k].count), (byte)((double)label_array[k].col2 / label_array[k].count), (byte)((double)label_array[k].col3 / label_array[k].count)));
            }
            // The black line pixels take the original colours kept in `edge`.
            Cv2.Add(dst, edge, dst);
            Cv2.MedianBlur(dst, dst, 5); //平滑化

            // Mode 0 subtracts the value-channel Canny edges; mode 1 subtracts MakeEdge2 lines
            // from the unblurred clone.
            switch (mode)
            {
                case 0:
                    Cv2.CvtColor(dst3, dst1, ColorConversionCodes.GRAY2BGR);
                    break;
                case 1:
                    dst1 = MakeEdge2(imgColor);
                    break;
            }
            // Subtracting white edges darkens those pixels, giving the outlines.
            Cv2.Subtract(dst, dst1, dst);

            color.Dispose();
            color = null;
            edge.Dispose();
            edge = null;
            dst1.Dispose();
            dst1 = null;
            dst2.Dispose();
            dst2 = null;
            dst3.Dispose();
            dst3 = null;
            imgColor.Dispose();
            imgColor = null;
            src.Dispose();
            src = null;

            return dst;
        }

        // シャープ化フィルタ
        // Sharpen Filter
        //無茶するとよくないのでswitchで実装//
        public static Mat Sharpen(Mat src, float k)
        {
            Mat dst = new Mat();
            // Kernel weights sum to 1 (4k+1 - 4k), so flat areas keep their level. With k = 1, a
            // flat area of 100 gives 5*100 - 4*100 = 100, while a 100 pixel with one neighbour at
            // 50 becomes 500 - 350 = 150.
            float[,] kernel_data = new float[3, 3] {
                    { 0, -k, 0 },
                    { -k, 4*k + 1, -k },
                    { 0, -k, 0 }
            };
            Cv2.Filter2D(src, dst, MatType.CV_8UC3,
                InputArray.Create(kernel_data),
                null, 0, BorderTypes.Reflect101);
            return dst;
        }

        // アンシャープマスキング
        // Unsharp Mask
        //無茶するとよくないのでswitchで実装//
        public static Mat UnsharpMask(Mat src, float k)
        {
            Mat dst = new Mat();
            // Box-blur unsharp mask in one kernel: the centre is 1 + 8k/9 and each neighbour -k/9,
            // so the weights sum to 1. With k = 4, the neighbours are about -0.444 and the centre
            // about 4.556.
            float[,] kernel_data = new float[3, 3] {
                    { -k / 9, -k / 9, -k / 9 },
                    { -k / 9, 1 + 8 * k / 9, -k /9},
                    { -k / 9, -k / 9, -k / 9 }
            };
            Cv2.Filter2D(src, dst, MatType.CV_8UC3,
                InputArray.Create(kernel_data),
                null, 0, BorderTypes.Reflect101);
            return dst;
        }

        private void ShowLabel()
        {
            // Labels are written only after setup completes, so they never show the slider ranges
            // of a half-loaded image.
            if(_SettingFlg<2) return;

            try
            {
                Label_w.Content = "video width : " + Slider_w.Value.ToString();
                Label_h.Content = "video height : " + Slider_h.Value.ToString();
                Label_th.Content = "threshold : " + Slider_th.Value.ToString();
                Label_eth1.Content = "edge threshold1 : " + Slider_eth1.Value.ToString();
                Label_eth2.Content = "edge threshold2 : " + Slider_eth2.Value.ToString();
                Label_tth1.Content = "ternarization th1 : " + Slider_tth1.Value.ToString();
                Label_tth2.Content = "ternarization th2 : " + Slider_tth2.Value.ToString();
                // The label shows slider/100, while ShowImage uses 100/slider as the exponent; a
                // label of 0.3 means an exponent of about 3.33.
                Label_sg.Content = "sketch gamma : " + (Slider_sg.Value / 100.0).ToString();
            }
            catch { }
        }

        private void ComboBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Enables only the sliders the chosen effect reads and resets their values to that
            // effect's defaults, which match the defaults of the corresponding Make* methods.
            switch(ComboBox1.SelectedIndex)
            {
                case 0: //エッジ切り出し
                    Label_th.IsEnabled = false;
                    Slider_th.IsEnabled = false;
                    Label_eth1.IsEnabled = true;
                    Slider_eth1.IsEnabled = true;
                    Slider_eth1.Value = 300.0;
                    Label_eth2.IsEnabled = true;
                    Slider_eth2.IsEnabled = true;
                    Slider_eth2.Value = 1000.0;
                    Label_tth1.IsEnabled = false;
                    Slider_tth1.IsEnabled = false;
                    Label_tth2.IsEnabled = false;
                    Slider_tth2.IsEnabled = false;
                    Label_sg.IsEnabled = false;
                    Slider_sg.IsEnabled = false;
                    break;

                case 1: //閾値切り出し
                    Label_th.IsEnabled = true;
                    Slider_th.IsEnabled = true;
                    // Maximum is set before Value because WPF clamps Value to the current Maximum;
                    // watercolour leaves Maximum at 100, which would otherwise cut 128 down to
                    // 100.
                    Slider_th.Maximum = 255.0;
                    Slider_th.Value = 128.0;
                    Label_eth1.IsEnabled = true;
                    Slider_eth1.IsEnabled = true;
                    Slider_eth1.Value = 300.0;
                    Label_eth2.IsEnabled = true;
                    Slider_eth2.IsEnabled = true;
                    Slider_eth2.Value = 1000.0;
                    Label_tth1.IsEnabled = false;
                    Slider_tth1.IsEnabled = false;
                    Label_tth2.IsEnabled = false;
                    Slider_tth2.IsEnabled = false;
                    Label_sg.IsEnabled = false;
                    Slider_sg.IsEnabled = false;
                    break;

                case 2: //三値化切り出し
                    Label_th.IsEnabled = false;
                    Slider_th.IsEnabled = false;
                    Label_eth1.IsEnabled = true;
                    Slider_eth1.IsEnabled = true;
                    Slider_eth1.Value = 300.0;
                    Label_eth2.IsEnabled = true;
                    Slider_eth2.IsEnabled = true;
                    Slider_eth2.Value = 1000.0;
                    Label_tth1.IsEnabled = true;
                    Slider_tth1.IsEnabled = true;
                    Slider_tth1.Value = 85.0;
                    Label_tth2.IsEnabled = true;
                    Slider_tth2.IsEnabled = true;
                    Slider_tth2.Value = 170.0;
                    Label_sg.IsEnabled = false;
                    Slider_sg.IsEnabled = false;
                    break;

                case 3: //水彩画風
                    Label_th.IsEnabled = true;
                    Slider_th.IsEnabled = true;
                    // Watercolour reads the threshold slider as a blend percentage, so its range
                    // is 0..100.
                    Slider_th.Maximum = 100.0;
                    Slider_th.Value = 70.0;
                    Label_eth1.IsEnabled = false;
                    Slider_eth1.IsEnabled = false;
                    Label_eth2.IsEnabled = false;
                    Slider_eth2.IsEnabled = false;
                    Label_tth1.IsEnabled = false;
                    Slider_tth1.IsEnabled = false;
                    Label_tth2.IsEnabled = false;
                    Slider_tth2.IsEnabled = false;
                    Label_sg.IsEnabled = false;
                    Slider_sg.IsEnabled = false;

                    break;

                case 4: //黒板っぽく
                    Label_th.IsEnabled = true;
                    Slider_th.IsEnabled = true;
                    Slider_th.Maximum = 255.0;
                    Slider_th.Value = 8.0;
                    Label_eth1.IsEnabled = false;
                    Slider_eth1.IsEnabled = false;
                    Label_eth2.IsEnabled = false;
                    Slider_eth2.IsEnabled = false;
                    Label_tth1.IsEnabled = false;
                    Slider_tth1.IsEnabled = false;
                    Label_tth2.IsEnabled = false;
                    Slider_tth2.IsEnabled = false;
                    Label_sg.IsEnabled = false;
                    Slider_sg.IsEnabled = false;

                    break;

                case 5: //スケッチ画像用
                    Label_th.IsEnabled = false;
                    Slider_th.IsEnabled = false;
                    Label_eth1.IsEnabled = false;
                    Slider_eth1.IsEnabled = false;
                    Label_eth2.IsEnabled = false;
                    Slider_eth2.IsEnabled = false;
                    Label_tth1.IsEnabled = false;
                    Slider_tth1.IsEnabled = false;
                    Label_tth2.IsEnabled = false;
                    Slider_tth2.IsEnabled = false;
                    Label_sg.IsEnabled = true;
                    Slider_sg.IsEnabled = true;
                    // Capping at 100 keeps the sketch exponent 100/value at 1 or more, so the
                    // table can only darken.
                    Slider_sg.Maximum = 100.0;
                    Slider_sg.Value = 30.0;
                    break;

                case 6:
                case 7:
                case 8:
                case 9:
                    Label_th.IsEnabled = true;
                    Slider_th.IsEnabled = true;
                    Slider_th.Maximum = 255.0;
                    Slider_th.Value = 64;
                    Label_eth1.IsEnabled = true;
                    Slider_eth1.IsEnabled = true;
                    Slider_eth1.Value = 300.0;
                    Label_eth2.IsEnabled = true;
                    Slider_eth2.IsEnabled = true;
                    Slider_eth2.Value = 1000.0;
                    Label_tth1.IsEnabled = false;
                    Slider_tth1.IsEnabled = false;
                    Label_tth2.IsEnabled = false;
                    Slider_tth2.IsEnabled = false;
                    Label_sg.IsEnabled = true;
                    Slider_sg.IsEnabled = true;
                    // For the cartoon effects the cap of 300 allows exponents down to 0.33, which
                    // brighten the image.
                    Slider_sg.Maximum = 300.0;
                    Slider_sg.Value = 100.0;
                    break;

                default:
                    Label_th.IsEnabled = false;
                    Slider_th.IsEnabled = false;
                    Label_eth1.IsEnabled = false;
                    Slider_eth1.IsEnabled = false;
                    Label_eth2.IsEnabled = false;
                    Slider_eth2.IsEnabled = false;
                    Label_tth1.IsEnabled = false;
                    Slider_tth1.IsEnabled = false;
                    Label_tth2.IsEnabled = false;
                    Slider_tth2.IsEnabled = false;
                    Label_sg.IsEnabled = false;
                    Slider_sg.IsEnabled = false;
                    break;

            }

            ShowLabel();
            // Labels are refreshed even during setup, but rendering waits until an image is fully
            // set up.
            if(_SettingFlg<2)return;
            ShowImage(_Input);
        }

        /// <summary>
        /// Any change of tone, smoothing or sharpening re-renders from the source; nothing from a
        /// previous render is reused.
        /// </summary>
        private void ComboBox2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_SettingFlg < 2) return;
            ShowImage(_Input);
        }
        private void ComboBox3_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_SettingFlg < 2) return;
            ShowImage(_Input);
        }

        private void ComboBox4_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_SettingFlg < 2) return;
            ShowImage(_Input);
        }

        private void Slider_wh_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_SettingFlg < 2) return;
            if (_Input == null) return;

            // Both sliders set an upper box rather than an exact size; SetSize fits the aspect
            // ratio inside it, so the rendered size can be smaller than one slider shows.
            SetSize(ref _W, ref _H, (int)Slider_w.Value, (int)Slider_h.Value);
            ShowLabel();
            ShowImage(_Input);
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_SettingFlg < 2) return;
            if (_Input == null) return;

            // Keeps the upper three-level threshold above the lower one, so the middle tone band
            // is never empty; for example 170 and 170 becomes 170 and 171.
            if (Slider_tth1.Value >= Slider_tth2.Value)
            {
                Slider_tth2.Value = Slider_tth1.Value + 1;
            }

            ShowLabel();
            ShowImage(_Input);
        }

        private void Button4_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Button3_Click(object sender, RoutedEventArgs e)
        {
            if (_Input == null) return;

            // Suggests the source file name with "_new.jpg" appended to its stem.
            string filename = System.IO.Path.GetFileNameWithoutExtension(TextBox1.Text) + "_new.jpg";
            var sfd = this.SaveFileDialog("Save As", "Image file (*.jpg; *.bmp; *.png)|*.jpg;*.bmp;*.png", _CurrentDir, filename);
            if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Saving re-runs the whole pipeline with the current settings, so the file matches
                // the preview at the current render size.
                ShowImage(_Input, true, sfd.FileName);
            }

        }

    }
}
