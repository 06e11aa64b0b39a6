/*
 * Turns a video into a stylized one, reading frames either from a file through OpenCV or as raw
 * 3-byte-per-pixel frames on standard input, and composing each result onto a background image or
 * a plain colour. Main parses the options, fixes the output and canvas sizes, and prepares a
 * pattern or noise image and the gamma table _LUT. It then loops per frame: read, resize, blur,
 * sharpen, level luminance, apply one style, blend with the unstyled frame for fades, paste into
 * the canvas, and either show the result in a window or write raw bytes to standard output. The
 * filters return new Mats, but MakeWatercolor median-filters its input in place and MakeSketch
 * adds noise into its input and can overwrite the noise Mat it is given. _LUT is filled in Main
 * before the loop and read by MakeSketch and modes 6 to 9, so it must be built before any frame is
 * processed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

using OpenCvSharp;
using CommandLine;

/// <summary>
/// Holds Main and the static filters it calls; per-frame state lives in Main's locals, and the only
/// state shared across methods is the three static fields.
/// </summary>
public class PencilSketchFilter {
	/// <summary>
	/// Fits w x h inside mw x mh keeping the aspect ratio: width is set to mw and height derived
	/// from it, and only if that height is too large is height clamped to mh and width derived
	/// instead. A smaller input is enlarged, since width always starts at mw. Example: 1920x1080
	/// into 720x480 gives 720x405; 480x640 into 720x480 first gives 720x960, then 360x480.
	/// </summary>
	static public void SetSize(ref int w, ref int h, int mw, int mh) {
		double k = (double)w / (double)h;
		w = mw;
		h = (int)(w / k);
		if(h > mh) {
			h = mh;
			w = (int)(h * k);
		}
	}

	/// <summary>
	/// Preset limits picked from maxSize in Main; the background image is fitted to these, while
	/// the video is also limited by the width and height options.
	/// </summary>
	static int _MaxWidth;
	static int _MaxHeight;

	/// <summary>
	/// Gamma table used by Cv2.LUT; Main replaces it with the table for the chosen gamma before the
	/// frame loop.
	/// </summary>
	static byte[] _LUT = new byte[256];

	/// <summary>
	/// Returns 1 when option parsing fails or the input or background file is missing, and 0 once
	/// frames stop coming.
	/// </summary>
	static public int Main(string[] args) {
		// back is the whole canvas of backWidth x backHeight; each output frame is a copy of it
		// with the stylized video pasted into videoArea.
		Mat back = new Mat();
		Mat background = null;
		Mat frame = null;
		Mat src = new Mat();
		Mat edge = new Mat();
		Mat dst = new Mat();
		Mat out1 = new Mat();
		Mat out2 = new Mat();
		Mat out3 = new Mat();

		ParserResult<Options> optret = Parser.Default.ParseArguments<Options>(args);
		Options opt = null;
#pragma warning disable 0168
		if(optret.Tag==ParserResultType.Parsed) {
			Parsed<Options> parsed = optret as Parsed<Options>;
			opt = parsed.Value;
		} else {
			Console.Error.WriteLine("\n\n------------------------------------------------------------");
			Console.Error.WriteLine("Optional parsing failed");
			Console.Error.WriteLine("------------------------------------------------------------\n");
			return 1;
		}


		Console.Error.WriteLine("start");

		// maxSize 1 gives 1280x720, 2 gives 1920x1080, and anything else 720x480.
		switch (opt.maxSize) {
		case 1:
			_MaxWidth = 1280;
			_MaxHeight = 720;
			break;
		case 2:
			_MaxWidth = 1920;
			_MaxHeight = 1080;
			break;
		default:
			_MaxWidth = 720;
			_MaxHeight = 480;
			break;
		}


		VideoCapture capture = null;
		int outWidth=0,outHeight=0,inWidth=0,inHeight=0;
		double fps = 0;
		byte[] frameBuffer = null;
		bool isPipe = false;
		Stream inStream = null;
		// The pattern is anchored only at the start, so text after the fps is allowed; for example
		// "PIPE:640x360,29.97" selects raw input of 640x360 at 29.97 fps.
		Regex pipePattern = new Regex(@"^PIPE\:[0-9]+x[0-9]+,[0-9.]+");

		if(pipePattern.IsMatch(opt.input)) {
			isPipe = true;
			inStream = Console.OpenStandardInput();
			// The PIPE:WxH,FPS form gives the raw BGR frame size read from stdin; inWidth/inHeight
			// keep the input size, outWidth/outHeight become the output size.
			outWidth = inWidth = int.Parse(opt.input.Split(':')[1].Split('x')[0]);
			outHeight = inHeight = int.Parse(opt.input.Split(':')[1].Split('x')[1].Split(',')[0]);
			// The fps is the text after the first comma of the whole input string, parsed as a
			// double.
			fps = double.Parse(opt.input.Split(',')[1]);
			// One raw frame holds inWidth*inHeight*3 bytes, e.g. 640*360*3 = 691200, and each loop
			// pass reads into this same buffer.
			frameBuffer = new byte[inWidth*inHeight*3];
			src = new Mat(inHeight, inWidth, MatType.CV_8UC3);
		} else {
			if(!System.IO.File.Exists(opt.input)) {
				Console.Error.WriteLine("\n\n------------------------------------------------------------");
				Console.Error.WriteLine("Input file does not exist\n"+"file: "+opt.input);
				Console.Error.WriteLine("------------------------------------------------------------\n");
				return 1;
			}

			// For file input the size and fps come from the opened capture.
			capture = new VideoCapture(opt.input, VideoCaptureAPIs.ANY);
			outWidth = inWidth = capture.FrameWidth;
			outHeight = inHeight = capture.FrameHeight;
			fps = capture.Fps;
		}

		// These defaults are replaced further down by centered offsets when x or y is not given.
		int left = (opt.x != null ? opt.x.Value : 0);
		int top = (opt.y != null ? opt.y.Value : 0);
		Stream outStream = Console.OpenStandardOutput();


		int maxWidth = _MaxWidth;
		int maxHeight = _MaxHeight;
		// The width and height options can only lower the preset limits, never raise them.
		if (opt.VideoWidth != null) { maxWidth = Math.Min(maxWidth, opt.VideoWidth.Value); }
		if (opt.VideoHeight != null) { maxHeight = Math.Min(maxHeight, opt.VideoHeight.Value); }
		int backHeight;
		int backWidth;
		if(opt.background != null) {
			if(!System.IO.File.Exists(opt.background)) {
				Console.Error.WriteLine("\n\n------------------------------------------------------------");
				Console.Error.WriteLine("Background file does not exist\n"+"file: "+opt.background);
				Console.Error.WriteLine("------------------------------------------------------------\n");
				return 1;
			}
			background = new Mat(opt.background, ImreadModes.Color);
			backWidth = background.Size().Width;
			backHeight = background.Size().Height;
			// The background is fitted to the preset limits alone, then the video limit is
			// narrowed to the fitted background so the video area fits inside it.
			SetSize(ref backWidth, ref backHeight, _MaxWidth, _MaxHeight);
			Cv2.Resize(background, back, new Size(backWidth, backHeight), 0, 0, InterpolationFlags.Cubic);
			maxWidth = Math.Min(maxWidth, backWidth);
			maxHeight = Math.Min(maxHeight, backHeight);
			SetSize(ref outWidth, ref outHeight, maxWidth, maxHeight);
		} else {
			Scalar col = new Scalar(0);
			// Without a background the canvas is a solid colour: white for modes 0 to 3 and 5 to
			// 9, Scalar(0, 40, 0) for mode 4, and black for any other mode.
			switch (opt.mode) {
			case 0:
			case 1:
			case 2:
			case 3:
			case 5:
			case 6:
			case 7:
			case 8:
			case 9:
				col = new Scalar(255, 255, 255);
				break;
			case 4:
				col = new Scalar(0, 40, 0);
				break;
			default:
				break;
			}
			SetSize(ref outWidth, ref outHeight, maxWidth, maxHeight);
			// Here the canvas has exactly the output size, so the video area covers all of it and
			// its colour only shows through the styles that blend with others.
			back = new Mat(outHeight, outWidth, MatType.CV_8UC3, col);
			backWidth = outWidth;
			backHeight = outHeight;
		}

		// Centers the video when no offset is given; e.g. a 1280x720 canvas and a 960x540 video
		// give left 160 and top 90.
		if(opt.x == null) { left = (backWidth-outWidth) / 2; }
		if(opt.y == null) { top = (backHeight-outHeight) / 2; }

#pragma warning disable 0618
		// Math.Min pulls a given offset back so the rectangle ends inside the canvas; e.g. left
		// 500 with widths 1280 and 960 becomes 320.
		Rect videoArea = new Rect(Math.Min(left, backWidth-outWidth), Math.Min(top, backHeight-outHeight), outWidth, outHeight);
#pragma warning restore 0618
		// others is a view on the canvas pixels under the video area; modes 0, 1, 2 and 4 blend
		// the frame toward it, so it acts as paper or board.
		Mat others = new Mat(back, videoArea);
		// Only modes 2, 4 and 5 fill dots and dots2; dots2 is what the styles receive, so in other
		// modes it stays an empty Mat.
		Mat dots = new Mat(outHeight, outWidth, MatType.CV_8UC1);
		Mat dots2 = new Mat();
		if(opt.mode == 2) {
			// A 120x120 tile of diagonal lines every 4 pixels, tiled past the frame size and then
			// cropped to outWidth x outHeight for screen tone.
			dots = new Mat(120, 120, MatType.CV_8UC1, new Scalar(255));
			// Lines from (i,0) to (0,i) are clipped to the tile, giving parallel diagonals 4
			// pixels apart drawn in 0 on a 255 ground.
			for(int i=0; i < 240; i+=4 ){
				Cv2.Line(dots, i, 0, 0, i, new Scalar(0));
			}
			dots2 = dots.Clone();
			int h = (int)Math.Ceiling(outHeight / 120.0);
			int w = (int)Math.Ceiling(outWidth / 120.0);
			// Each HConcat appends the original tile, so the strip ends one tile wider than
			// needed; e.g. outWidth 720 gives w = 6 and a width of 840.
			for(int x=0; x < w; ++x ) Cv2.HConcat(dots, dots2, dots);
			dots2 = dots.Clone();
			// The strip is stacked the same way, h extra times, before the crop to the output
			// size.
			for(int x=0; x < h; ++x ) Cv2.VConcat(dots, dots2, dots);
			dots2 = dots.Clone(new Rect(0,0,outWidth,outHeight));
		} else if(opt.mode == 4) {
			// Gaussian noise with mean 128 and deviation 100, saturated into bytes and softened by
			// a 7x7 blur, serves as chalk texture for the blackboard style.
			Cv2.Randn(dots, 128, 100);
			Cv2.GaussianBlur(dots, dots2, new Size(7,7), 0.5);
		} else if(opt.mode == 5) {
			// Three streaked noise layers with different kernel widths are merged by per-pixel
			// maximum and made three-channel so MakeSketch can add them to the colour frame.
			Mat tempdots = Make_random_motion_blur(outWidth, outHeight, 22, 20, 20);
			Mat tempdots2 = Make_random_motion_blur(outWidth, outHeight, 20, 20, 20);
			Mat tempdots3 = Make_random_motion_blur(outWidth, outHeight, 18, 20, 20);
			Cv2.Max(tempdots, tempdots2, dots);
			Cv2.Max(dots, tempdots3, dots);
			Cv2.CvtColor(dots, dots2, ColorConversionCodes.GRAY2RGB);
		}


		// The report goes to standard error so standard output carries only frame bytes.
		Console.Error.WriteLine("\n\n--------------------");
		Console.Error.WriteLine("[Input video]");
		Console.Error.WriteLine("fps:" + fps);
		Console.Error.WriteLine("FrameWidth:" + inWidth);
		Console.Error.WriteLine("FrameHeight:" + inHeight+"\n");
		Console.Error.WriteLine("[Output video]");
		Console.Error.WriteLine("fps:" + fps);
		Console.Error.WriteLine("FrameWidth:" + outWidth);
		Console.Error.WriteLine("FrameHeight:" + outHeight+"\n");
		Console.Error.WriteLine("[Back image]");
		Console.Error.WriteLine("Width:" + backWidth);
		Console.Error.WriteLine("Height:" + backHeight);
		Console.Error.WriteLine("--------------------\n");

		Window scene = null;
		if(opt.outputStdout != true) scene = new Window();

		int readlen = 0;
		int readtotal = 0;
		long cnt = 0;
		bool readOk = false;
		// Fade state: fadeIn and fadeOut are frame numbers (-1 never matches, as cnt starts at 1),
		// fadeV is the percentage of styled image in the output from 0 to 100, fadeT the change
		// per frame, and fadeFlag whether a ramp is running.
		long fadeIn = -1;
		long fadeOut = -1;
		long fadeT = 0;
		long fadeV = 100;
		bool fadeFlag = false;
		double gamma1 = 1;

		// The table applies exponent 1/gamma; with no gamma it is the identity, except in mode 5
		// where gamma 0.3 is assumed.
		if(opt.gamma == null) {
			if(opt.mode==5) gamma1 = 1/0.3;
		} else {
			gamma1 = 1/(double)opt.gamma;
		}

		_LUT = new byte[256];
		for(int i = 0; i < 256; i++) {
			// Example with gamma 0.3: i = 128 gives (128/255)^(1/0.3), about 0.10, so the entry is
			// 25 and midtones darken.
			_LUT[i] = (byte)(Math.Pow(1.0 * i / 255, gamma1) * 255);
		}
		// A fade-in starts with fadeV 0, showing the unstyled frame, and a rate of 2 by default,
		// so the effect reaches full strength in about 50 frames.
		if(opt.fade_in != null) {
			fadeIn = (long)opt.fade_in;
			fadeT = (opt.fade_rate != null ? (int)opt.fade_rate : 2);
			fadeV = 0;
		}
		if(opt.fade_out != null) {
			fadeOut = (long)opt.fade_out;
			fadeT = (opt.fade_rate != null ? -(int)opt.fade_rate : -2);
			fadeV = 100;
		}
		// When both fades are given, the start value follows whichever comes first; the sign of
		// fadeT is set again when each frame number is reached.
		if(opt.fade_in != null && opt.fade_out != null) {
			if(fadeIn < fadeOut) fadeV = 0; else fadeV = 100;
		}

		while(true) {

			if(!isPipe && !capture.IsOpened()) {
				break;
			}

			if(isPipe) {
				// Stream.Read can return fewer bytes than asked, so reads repeat until the frame
				// is full or a read returns 0 at end of input.
				do {
					readlen = inStream.Read(frameBuffer, readtotal, frameBuffer.Length - readtotal);
					readtotal += readlen;
				} while(readtotal < frameBuffer.Length && readlen > 0);
				// Only a final zero-length read marks the end; readtotal is reset so the next
				// frame starts at the buffer's beginning.
				if(readlen == 0) {
					readOk = false;
				} else {
					readOk = true;
				}
				readtotal = 0;
				// A new Mat is made for every frame and the bytes copied into its data, which
				// assumes the Mat is continuous and exactly the buffer size.
				src = new Mat(inHeight, inWidth, MatType.CV_8UC3);
				Marshal.Copy(frameBuffer, 0, src.Data, frameBuffer.Length);
			} else {
				readOk = capture.Read(src);
			}

			// cnt is the 1-based number of the frame just read, compared with the fade frame
			// numbers.
			cnt += 1;
			// Reaching the fade-in frame forces fadeT positive and restarts at 0; the fade-out
			// frame forces it negative and restarts at 100.
			if(cnt == fadeIn) {
				fadeFlag = true;
				fadeT = (fadeT < 0 ? -fadeT : fadeT);
				fadeV = 0;
			}
			if(cnt == fadeOut) {
				fadeFlag = true;
				fadeT = (fadeT < 0 ? fadeT : -fadeT);
				fadeV = 100;
			}

			if(readOk) {
				if(src.IsContinuous()) {
					// After resizing, src keeps an unprocessed copy at output size for the fade
					// blend, while dst goes through the filters.
					Cv2.Resize(src, dst, new Size(outWidth, outHeight), 0, 0, InterpolationFlags.Cubic);
					src = dst.Clone();
					// blur 0 and 1 are median filters of size 3 and 5, 2 to 5 a 5x5 Gaussian with
					// sigma 1 to 4, and 6 to 9 an edge-preserving global smoother guided by the
					// frame itself with lambda 4, 10, 16 and 22; other values skip blurring.
					switch(opt.blur) {
					case 0:
						Cv2.MedianBlur(dst, dst, 3);
						break;
					case 1:
						Cv2.MedianBlur(dst, dst, 5);
						break;
					case 2:
						Cv2.GaussianBlur(dst, dst, new Size(5, 5), 1);
						break;
					case 3:
						Cv2.GaussianBlur(dst, dst, new Size(5, 5), 2);
						break;
					case 4:
						Cv2.GaussianBlur(dst, dst, new Size(5, 5), 3);
						break;
					case 5:
						Cv2.GaussianBlur(dst, dst, new Size(5, 5), 4);
						break;
					case 6:
						OpenCvSharp.XImgProc.CvXImgProc.FastGlobalSmootherFilter(dst, dst, dst, 4, 8, 0.25, 3);
						break;
					case 7:
						OpenCvSharp.XImgProc.CvXImgProc.FastGlobalSmootherFilter(dst, dst, dst, 10, 8, 0.25, 3);
						break;
					case 8:
						OpenCvSharp.XImgProc.CvXImgProc.FastGlobalSmootherFilter(dst, dst, dst, 16, 8, 0.25, 3);
						break;
					case 9:
						OpenCvSharp.XImgProc.CvXImgProc.FastGlobalSmootherFilter(dst, dst, dst, 22, 8, 0.25, 3);
						break;
					default:
						break;
					}
					// sharpen 0 to 2 use Sharpen with k 0.5, 1 and 1.5, 3 to 5 use UnsharpMask
					// with k 1, 4 and 7, and 6 to 8 use Cv2.DetailEnhance with sigma_s 6, 12 and
					// 18.
					switch(opt.sharpen) {
					case 0:
						dst = PencilSketchFilter.Sharpen(dst, 0.5f);
						break;
					case 1:
						dst = PencilSketchFilter.Sharpen(dst, 1f);
						break;
					case 2:
						dst = PencilSketchFilter.Sharpen(dst, 1.5f);
						break;
					case 3:
						dst = PencilSketchFilter.UnsharpMask(dst, 1f);
						break;
					case 4:
						dst = PencilSketchFilter.UnsharpMask(dst, 4f);
						break;
					case 5:
						dst = PencilSketchFilter.UnsharpMask(dst, 7f);
						break;
					case 6:
						Cv2.DetailEnhance(dst, dst, 6f, 0.15f);
						break;
					case 7:
						Cv2.DetailEnhance(dst, dst, 12f, 0.15f);
						break;
					case 8:
						Cv2.DetailEnhance(dst, dst, 18f, 0.15f);
						break;
					default:
						break;
					}
					// luminance 0 stretches the full Y range, 1 stretches it ignoring 2% tails, 2
					// applies half-strength histogram equalization and 3 applies CLAHE.
					switch(opt.luminance) {
					case 0:
						dst = Autolevel(dst);
						break;
					case 1:
						dst = Autolevel2(dst, outWidth, outHeight);
						break;
					case 2:
						dst = Autolevel3(dst);
						break;
					case 3:
						dst = Autolevel4(dst);
						break;
					default:
						break;
					}
					// Modes 0, 1, 2 and 4 leave dst alone and build an overlay in edge; the others
					// replace dst with the styled image.
					switch(opt.mode) {
					case 0:
						edge = MakeEdge(dst, opt.EdgeThreshold1, opt.EdgeThreshold2);
						break;
					case 1:
						edge = MakeThreshold(dst, opt.Threshold, opt.EdgeThreshold1, opt.EdgeThreshold2);
						break;
					case 2:
						edge = MakeTernarizing(dst, dots2, opt);
						break;
					case 3:
						dst = MakeWatercolor(dst, opt.Threshold);
						break;
					case 4:
						edge = MakeBlackboard(dst, dots2, opt.Threshold);
						break;
					case 5:
						dst = MakeSketch(dst, dots2, opt.updateNoise);
						break;
					case 6:
						dst = MakeAnime(dst, opt.Threshold, opt.EdgeThreshold1, opt.EdgeThreshold2, 0);
						Cv2.LUT(dst, _LUT, dst);
						break;
					case 7:
						dst = MakeAnime2(dst, opt.Threshold, opt.EdgeThreshold1, opt.EdgeThreshold2, 0);
						Cv2.LUT(dst, _LUT, dst);
						break;
					case 8:
						// The default threshold is written back into opt, so it stays for later
						// frames.
						if(opt.Threshold == null) opt.Threshold = 64;
						// MakeAnime clones its input and only reads dst, so the three calls at
						// thresholds T-5, T+5 and T can run in parallel.
						Parallel.Invoke(
							()=>out1 = MakeAnime(dst, Math.Max(0, (int)opt.Threshold - 5), opt.EdgeThreshold1, opt.EdgeThreshold2, 0),
							()=>out2 = MakeAnime(dst, Math.Min(255, (int)opt.Threshold + 5), opt.EdgeThreshold1, opt.EdgeThreshold2, 0),
							()=>out3 = MakeAnime(dst, opt.Threshold, opt.EdgeThreshold1, opt.EdgeThreshold2, 0)
						);
						// The two blends give out1 and out2 each 0.33 and out3 0.34 of the result,
						// plus 1 added to each channel value.
						Cv2.AddWeighted(out1, 0.5, out2, 0.5, 1, dst);
						Cv2.AddWeighted(dst, 0.66, out3, 0.34, 1, dst);
						Cv2.LUT(dst, _LUT, dst);
						break;
					case 9:
						if(opt.Threshold == null) opt.Threshold = 64;
						edge = MakeEdge(dst, opt.EdgeThreshold1, opt.EdgeThreshold2);
						// Mode 9 lowers saturation to 75% and posterizes value in steps of the
						// threshold: with T = 64, V = 200 scales to 3.125, rounds to 3, and
						// becomes 3*64 + 32 = 224.
						Cv2.CvtColor(dst, out1, ColorConversionCodes.RGB2HSV);
						Mat[] hsvPlanes = Cv2.Split(out1);
						hsvPlanes[1] = hsvPlanes[1].ConvertScaleAbs(0.75, 0);
						hsvPlanes[2] = hsvPlanes[2].ConvertScaleAbs(1/(double)opt.Threshold, 0);
						hsvPlanes[2] = hsvPlanes[2].ConvertScaleAbs(opt.Threshold.Value, opt.Threshold.Value/2.0);
						Cv2.Merge(hsvPlanes, out1);
						Cv2.CvtColor(out1, dst, ColorConversionCodes.HSV2RGB);
						dst = dst.MedianBlur(5);
						Cv2.LUT(dst, _LUT, dst);
						// The white edge lines from MakeEdge are subtracted, so they turn dark in
						// the result.
						Cv2.Subtract(dst, edge, dst);
						break;
					default:
						break;
					}
					// fadeV sets the blend: for fadeV 30 the output is 70% unstyled frame and 30%
					// effect. Modes 0 to 2 blend toward others and subtract the scaled overlay,
					// giving dark marks; mode 4 adds it, giving light marks on the board; the
					// remaining modes blend with the styled dst.
					switch(opt.mode) {
					case 0:
					case 1:
					case 2:
						Cv2.AddWeighted(src, (100-fadeV)/100.0, others, fadeV/100.0, 1, dst);
						edge = edge.ConvertScaleAbs(fadeV/100.0);
						Cv2.Subtract(dst, edge, dst);
						break;
					case 3:
					case 5:
					case 6:
					case 7:
					case 8:
					case 9:
						Cv2.AddWeighted(src, (100-fadeV)/100.0, dst, fadeV/100.0, 1, dst);
						break;
					case 4:
						Cv2.AddWeighted(src, (100-fadeV)/100.0, others, fadeV/100.0, 1, dst);
						edge = edge.ConvertScaleAbs(fadeV/100.0);
						Cv2.Add(dst, edge, dst);
						break;
					default:
						break;
					}
					// fadeV moves after the blend and the ramp stops once it passes 0 or 100; with
					// rate 2 it goes 98, 100, then 102 is clamped to 100 and fadeFlag cleared.
					if(fadeFlag == true) fadeV += fadeT;
					if(fadeV > 100) {
						fadeFlag = false;
						fadeV = 100;
					}
					if(fadeV < 0) {
						fadeFlag = false;
						fadeV = 0;
					}

					// A fresh copy of the canvas each frame keeps earlier frames from remaining on
					// it; the styled image is then placed into videoArea.
					frame = back.Clone();
					frame[videoArea] = dst;
					if(opt.outputStdout != true) {
						scene.Image = frame;
						// DoEvents and WaitKey(1) let the window process messages and repaint
						// without blocking the loop.
						System.Windows.Forms.Application.DoEvents();
						Cv2.WaitKey(1);
					} else {
						// Writes the full composed background, not only the video area, as raw frames
						// of backWidth*backHeight*3 bytes.
						byte[] outFrame = new byte[backWidth*backHeight*3];
						Marshal.Copy(frame.Data, outFrame, 0, outFrame.Length);
						outStream.Write(outFrame, 0, outFrame.Length);
					}

				} else {
					// A non-continuous frame ends the loop, just as a failed read does.
					break;
				}
			} else
				break;
		}
#pragma warning restore 0168
		// The window exists only when output does not go to standard output, hence the same test.
		if(opt.outputStdout != true) scene.Close();
		dots2.Dispose();
		dots.Dispose();
		if(frame!=null)frame.Dispose();
		others.Dispose();
		if(background!=null)background.Dispose();
		back.Dispose();
		edge.Dispose();
		dst.Dispose();
		src.Dispose();
		if(capture!=null)capture.Dispose();
		outStream.Close();
		if(inStream != null) inStream.Close();
		return 0;
	}



	//明るさ調整(3) 
	static public Mat Autolevel3(Mat dst) {
		// Equalizes the histogram of the Y plane only, leaving the colour planes, then averages
		// with the input so the equalization is applied at half strength.
		Mat dst2 = new Mat();
		Mat dst3 = new Mat();

		//YUV変換
		Cv2.CvtColor(dst, dst2, ColorConversionCodes.RGB2YUV);

		//ヒストグラム平坦化
		Mat[] yuvPlanes = Cv2.Split(dst2);
		Cv2.EqualizeHist(yuvPlanes[0], yuvPlanes[0]);

		//YUVデータを結合
		Cv2.Merge(yuvPlanes, dst2);

		//RGBに変換
		Cv2.CvtColor(dst2, dst3, ColorConversionCodes.YUV2RGB);
		Cv2.AddWeighted(dst, 0.5, dst3, 0.5, 1, dst2);
		return dst2;
	}


	//明るさ調整(1) 
	static public Mat Autolevel(Mat dst) {
		//明るさ調整
		Mat dst2 = new Mat();
		// Stretches Y linearly so the darkest occupied level becomes 0 and the brightest 255,
		// keeping U and V.
		Mat dst3 = new Mat();
		Cv2.CvtColor(dst, dst2, ColorConversionCodes.RGB2YUV);
		int min;
		int max;

		Mat[] yuvPlanes = Cv2.Split(dst2);
		Mat histValue = new Mat();
		Mat[] planes = new Mat[] { dst2 };
		int[] channels = new int[] { 0 };
		int[] histSize = new int[] { 256 };
		Rangef[] ranges = new Rangef[] { new Rangef(0, 256) };
		// The histogram uses channel 0 of the YUV image, the Y plane, with one bin per level from
		// 0 to 255.
		Cv2.CalcHist(planes, channels, null, histValue, 1, histSize, ranges, true, false);
		min = 256;
		max = -1;
		double k = 1;
		// min is the first non-empty bin and max the last, scanning in from each end.
		for(int h=0; h<256; h++ ) {
			if(min > 255 && histValue.Get<float>(h, 0) != 0) {
				min = h;
				break;
			}
		}
		for(int h=255; h>=0; h-- ) {
			if(max < 0 && histValue.Get<float>(h, 0) != 0) {
				max = h;
				break;
			}
		}
		// Example: min 30 and max 200 give k = 255/170 = 1.5, so Y 30 maps to 0, 115 to about 128
		// and 200 to 255.
		k = 255.0/(max - min);
		yuvPlanes[0] = yuvPlanes[0].ConvertScaleAbs(1, -min);
		yuvPlanes[0] = yuvPlanes[0].ConvertScaleAbs(k, 0);
		Cv2.Merge(yuvPlanes, dst2);
		Cv2.CvtColor(dst2, dst3, ColorConversionCodes.YUV2RGB);
		return dst3;
	}

	//明るさ調整(2)
	static public Mat Autolevel2(Mat dst, int w, int h) {
		// Like Autolevel, but min and max are where the cumulative count from each end first
		// exceeds 2% of the pixels, so a few extreme pixels do not limit the stretch.
		Mat dst2 = new Mat();
		Mat dst3 = new Mat();
		// Example: a 720x405 frame has 291600 pixels, so each tail is 5832 pixels.
		long pixels = (long)((double)w*(double)h*0.02);
		long sum = 0;
		Cv2.CvtColor(dst, dst2, ColorConversionCodes.RGB2YUV);
		Mat[] yuvPlanes = Cv2.Split(dst2);
		Mat histValue = new Mat();
		Mat[] planes = new Mat[] { dst2 };
		int[] channels = new int[] { 0 };
		int[] histSize = new int[] { 256 };
		Rangef[] ranges = new Rangef[] { new Rangef(0, 256) };
		Cv2.CalcHist(planes, channels, null, histValue, 1, histSize, ranges, true, false);
		int min = 256;
		int max = -1;
		double k = 1;
		sum = 0;
		for(int i=0; i<256; i++){
			sum+=(long)histValue.Get<float>(i,0);
			if(sum > pixels) { min = i;break; }
		}
		sum = 0;
		for(int i=255; i>=0; i--){
			sum+=(long)histValue.Get<float>(i,0);
			if(sum > pixels) { max = i;break; }
		}
		// Levels above max saturate at 255 after the scale.
		k = 255.0/(max - min);
		yuvPlanes[0] = yuvPlanes[0].ConvertScaleAbs(1, -min);
		yuvPlanes[0] = yuvPlanes[0].ConvertScaleAbs(k, 0);
		Cv2.Merge(yuvPlanes, dst2);
		Cv2.CvtColor(dst2, dst3, ColorConversionCodes.YUV2RGB);
		return dst3;
	}

	//明るさ調整(5) 
	static public Mat Autolevel5(Mat dst, int w, int h) {
		// Stretches Y in two pieces around the median: levels from the low 2% point up to the
		// median map to roughly 1 to 128, and levels from the median up to the high 2% point map
		// to 128 to 255.
		Mat dst2 = new Mat();
		Mat dst3 = new Mat();
		Mat mask1 = new Mat();
		Mat mask2 = new Mat();
		Mat y_high = new Mat();
		Mat y_low = new Mat();
		long pixels = (long)((double)w*(double)h*0.02);
		long pixels2 = (long)((double)w*(double)h*0.5);
		long sum = 0;
		Cv2.CvtColor(dst, dst2, ColorConversionCodes.RGB2YUV);
		Mat[] yuvPlanes = Cv2.Split(dst2);
		Mat histValue = new Mat();
		Mat[] planes = new Mat[] { dst2 };
		int[] channels = new int[] { 0 };
		int[] histSize = new int[] { 256 };
		Rangef[] ranges = new Rangef[] { new Rangef(0, 256) };
		Cv2.CalcHist(planes, channels, null, histValue, 1, histSize, ranges, true, false);
		int min = 256;
		int max = -1;
		int max2 = 256;
		double k = 1;
		double k2 = 1;
		sum = 0;
		for(int i=0; i<256; i++){
			sum+=(long)histValue.Get<float>(i,0);
			// min is taken at the first bin past 2%, and the scan stops at max2, the first bin
			// where half of all pixels are counted.
			if(sum > pixels && min == 256) { min = i; }
			if(sum >= pixels2) { max2 = i; break;}
		}
		sum = 0;
		for(int i=255; i>=0; i--){
			sum+=(long)histValue.Get<float>(i,0);
			if(sum > pixels) { max = i;break; }
		}
		k2 = 128.0/(max - max2);
		k = 127.0/(max2 - min);
		// mask1 marks pixels at or above the median and mask2 those below it; each half is
		// remapped separately and the two are added back.
		mask1 = yuvPlanes[0].InRange(max2, 255);
		mask2 = yuvPlanes[0].InRange(0, max2-1);
		Cv2.BitwiseAnd(yuvPlanes[0], mask1, y_high);
		Cv2.BitwiseAnd(yuvPlanes[0], mask2, y_low);
		// The low half is inverted so that, after adding max2-256, it holds max2-1-Y, a
		// non-negative distance below the median that ConvertScaleAbs keeps intact.
		Cv2.BitwiseNot(y_low, y_low);
		y_high = y_high.ConvertScaleAbs(1, -max2);
		y_high = y_high.ConvertScaleAbs(k2, 0);
		y_high = y_high.ConvertScaleAbs(1, 128);
		Cv2.BitwiseAnd(y_high, mask1, y_high);
		y_low = y_low.ConvertScaleAbs(1, max2-256);
		y_low = y_low.ConvertScaleAbs(k, 0);
		y_low = y_low.ConvertScaleAbs(1, 127);
		// Inverting again after the +127 gives 128 - k*(max2-1-Y). Example: min 20, max2 100 and
		// max 220 give k = 1.5875, so Y 60 maps to about 66; k2 = 128/120, so Y 160 maps to 192.
		Cv2.BitwiseNot(y_low, y_low);
		Cv2.BitwiseAnd(y_low, mask2, y_low);
		Cv2.Add(y_low, y_high, yuvPlanes[0], null, -1);
		Cv2.Merge(yuvPlanes, dst2);
		Cv2.CvtColor(dst2, dst3, ColorConversionCodes.YUV2RGB);
		return dst3;
	}

	//明るさ調整(4) 
	static public Mat Autolevel4(Mat dst) {
		// CLAHE with clip limit 2 on the Y plane raises local contrast, with U and V kept.
		Mat dst2 = new Mat();
		Mat dst3 = new Mat();

		//YUV変換
		Cv2.CvtColor(dst, dst2, ColorConversionCodes.RGB2YUV);

		//ヒストグラム平坦化
		Mat[] yuvPlanes = Cv2.Split(dst2);
		var clahe = CLAHE.Create(2);
		clahe.Apply(yuvPlanes[0], yuvPlanes[0]);

		//YUVデータを結合
		Cv2.Merge(yuvPlanes, dst2);

		//RGBに変換
		Cv2.CvtColor(dst2, dst3, ColorConversionCodes.YUV2RGB);
		return dst3;
	}

	//エッジを作成
	static public Mat MakeEdge(Mat src, int? thresh1 = 300, int? thresh2 = 1000) {
		// Returns three-channel white Canny edges on black from a 5x5 blurred copy of src, using
		// aperture 5; null thresholds become 300 and 1000.
		Mat dst2 = new Mat();
		Mat dst3 = new Mat();

		if(thresh1 == null) thresh1 = 300;
		if(thresh2 == null) thresh2 = 1000;
		Cv2.GaussianBlur(src, dst2, new Size(5, 5), 1.2);
		Cv2.Canny(dst2, dst3, (double)thresh1, (double)thresh2, 5);
		Cv2.CvtColor(dst3, dst2, ColorConversionCodes.GRAY2BGR);
		dst3.Dispose();
		dst3 = null;
		return dst2;
	}

	//エッジを作成(2)

	static public Mat MakeEdge2(Mat src, int? thresh1 = 9, int? thresh2 = 10, int mode = 0) {
		// Builds a line map: the Laplacian of the blurred gray image stored as 8-bit, smoothed by
		// a bilateral filter with both sigmas thresh2, dilated twice with a 3x3 all-ones kernel
		// when mode is non-zero, then thresholded at thresh1 to three-channel white on black.
		Mat dst2 = new Mat();
		Mat dst3 = new Mat();
		Mat cross = new Mat();
		if(thresh1 == null) thresh1 = 9;
		if(thresh2 == null) thresh2 = 10;

		if(mode != 0) {
			cross = new Mat(new Size(3, 3), MatType.CV_8U);
			{
				for(int x = 0;x < 3;x++) {
					for(int y = 0;y < 3;y++) {
						cross.Set<byte>(x, y, 1);
					}
				}
			}
		}
		Cv2.CvtColor(src, dst3, ColorConversionCodes.RGB2GRAY);
		Cv2.GaussianBlur(dst3, dst2, new Size(5, 5), 1.2);
		Cv2.Laplacian(dst2, dst3, MatType.CV_8UC1, ksize: 3);
		Cv2.BilateralFilter(dst3, dst2, 10, (double)thresh2, (double)thresh2);
		if(mode != 0) {
			Cv2.Dilate(dst2, dst3, cross, iterations: 2);
			dst2 = dst3.Clone();
		}
		Cv2.Threshold(dst2, dst3, (double)thresh1, 255, ThresholdTypes.Binary);
		Cv2.CvtColor(dst3, dst2, ColorConversionCodes.GRAY2BGR);
		dst3.Dispose();
		dst3 = null;
		return dst2;
	}
	//エッジを作成(Anime用)


	static public Mat PreAnime(Mat src, int thresh, int thresh1, int thresh2) {
		// Returns a one-channel map of region boundaries after quantizing colour: Canny edges of
		// the hue, saturation and value planes and of an image with only hue quantized are summed
		// with saturation.
		Mat hueQuantized = new Mat();
		Mat res1 = new Mat();
		Mat res2 = new Mat();
		Mat res3 = new Mat();
		Mat dst3 = new Mat();
		Mat dst4 = new Mat();

		Cv2.CvtColor(src, dst3, ColorConversionCodes.RGB2HSV);
		Mat[] hsvPlanes = Cv2.Split(dst3);

		// Hue is quantized to multiples of 9 because ConvertScaleAbs rounds: hue 40 gives 4.44,
		// rounded to 4, then 36.
		hsvPlanes[0] = hsvPlanes[0].ConvertScaleAbs(1 / 9.0, 0);
		hsvPlanes[0] = hsvPlanes[0].ConvertScaleAbs(9, 0);
		// hueQuantized is made here, before saturation and value are quantized, so its S and V are
		// the originals.
		Cv2.Merge(hsvPlanes, dst3);
		Cv2.CvtColor(dst3, hueQuantized, ColorConversionCodes.HSV2RGB);
		// Saturation and value are quantized in steps of thresh; with thresh 64, value 200 becomes
		// 3*64 = 192.
		hsvPlanes[1] = hsvPlanes[1].ConvertScaleAbs(1.0 / thresh, 0);
		hsvPlanes[1] = hsvPlanes[1].ConvertScaleAbs(thresh, 0);
		hsvPlanes[2] = hsvPlanes[2].ConvertScaleAbs(1.0 / thresh, 0);
		hsvPlanes[2] = hsvPlanes[2].ConvertScaleAbs(thresh, 0);
		res1 = hsvPlanes[0].Canny(thresh1, thresh2, 5);
		res2 = hsvPlanes[1].Canny(thresh1, thresh2, 5);
		res3 = hsvPlanes[2].Canny(thresh1, thresh2, 5);
		Cv2.Add(res1, res2, res1);
		Cv2.Add(res1, res3, res1);
		res2 = hueQuantized.Canny(thresh1, thresh2, 5);
		Cv2.Add(res2, res1, dst4);
		res1.Dispose();
		res2.Dispose();
		res3.Dispose();
		dst3.Dispose();
		return dst4;
	}
	//エッジを作成(Anime用)

	static public Mat MakeAnime2(Mat src_org, int? thresh = 64, int? thresh1 = 300, int? thresh2 = 1000, int mode = 0) {
		// Same flat-colour method as MakeAnime, but boundaries come from three PreAnime runs at
		// thresh, thresh-5 and thresh+5, so a level near a step edge still splits regions.
		Mat src = src_org.Clone();
		Mat src2 = src_org.Clone();
		Mat outline = new Mat();
		Mat hsv = new Mat();
		Mat edge = new Mat();
		Mat edge1 = new Mat();
		Mat edge2 = new Mat();
		Mat wide = new Mat();
		Mat cross = new Mat();

		if(thresh == null) thresh = 64;
		if(thresh1 == null) thresh1 = 300;
		if(thresh2 == null) thresh2 = 1000;

		int width = src.Width;
		int height = src.Height;

		// The blurred src feeds edge detection, while src2 stays unblurred for the region colours
		// and the pixels on edges.
		src = src.GaussianBlur(new Size(3, 3), 1.5);

		Cv2.CvtColor(src, hsv, ColorConversionCodes.RGB2HSV);
		Mat[] hsvPlanes = Cv2.Split(hsv);
		wide = hsvPlanes[2].Canny((double)thresh1, (double)thresh2, 5);

		Parallel.Invoke(
				() => edge = PreAnime(src, (int)thresh, (int)thresh1, (int)thresh2),
				() => edge1 = PreAnime(src, Math.Max(0, (int)thresh - 5), (int)thresh1, (int)thresh2),
				() => edge2 = PreAnime(src, Math.Min(255, (int)thresh + 5), (int)thresh1, (int)thresh2)
			);

		Cv2.Add(edge, edge1, edge);
		Cv2.Add(edge, edge2, edge);
		// cross becomes the inverse of the boundary map: regions are 255 and boundary pixels 0.
		Cv2.BitwiseNot(edge, cross);
		Cv2.CvtColor(edge, edge, ColorConversionCodes.GRAY2BGR);
		// edge keeps the original colour only where a boundary was found, to be added back after
		// filling.
		Cv2.BitwiseAnd(src2, edge, edge);

		// The byte copy assumes src2 is continuous with 3 bytes per pixel, which a Clone of a
		// 3-channel 8-bit Mat gives.
		byte[] srcbuf = new byte[width * height * 3];
		Marshal.Copy(src2.Data, srcbuf, 0, srcbuf.Length);
		int[,] labelImg;
		// ConnectedComponents numbers each 4-connected region; label 0 holds the zero boundary
		// pixels, which the fill loop skips.
		int label_num = cross.ConnectedComponents(out labelImg, PixelConnectivity.Connectivity4);
		label_inf[] label = new label_inf[label_num];
		for(int i = 0; i < label_num; i++)
			label[i] = new label_inf();
		Cv2.CvtColor(cross, cross, ColorConversionCodes.GRAY2BGR);
		// For each label the loop sums the three channels and counts pixels, and the last pixel
		// visited in row-major order becomes the seed.
		for(int h = 0; h < height; h++) {
			for(int w = 0; w < width; w++) {
				label[labelImg[h, w]].x = w;
				label[labelImg[h, w]].y = h;
				label[labelImg[h, w]].count++;
				label[labelImg[h, w]].col1 += srcbuf[((h * width + w) * 3)];
				label[labelImg[h, w]].col2 += srcbuf[((h * width + w) * 3) + 1];
				label[labelImg[h, w]].col3 += srcbuf[((h * width + w) * 3) + 2];
			}
		}
		for(int i = 1; i < label_num; i++) {
			// Flood fill at the seed spreads over the connected white pixels, stops at the black
			// boundary, and paints them with the mean colour; e.g. 100 pixels summing to 12000 in
			// the first channel give 120.
			cross.FloodFill(
					   new Point(label[i].x, label[i].y),
					   new Scalar(
						(byte)((double)label[i].col1 / (double)label[i].count),
						(byte)((double)label[i].col2 / (double)label[i].count),
						(byte)((double)label[i].col3 / (double)label[i].count)
					   )
				   );
		}
		// Adding edge restores original colours on boundaries, and the 5x5 median softens the
		// seams.
		Cv2.Add(cross, edge, cross);
		cross = cross.MedianBlur(5);

		// mode 0 subtracts Canny edges of the value plane as dark outlines, mode 1 subtracts
		// MakeEdge2 lines, and 2 or any other value adds no outline.
		switch(mode) {
		case 0:
			Cv2.CvtColor(wide, outline, ColorConversionCodes.GRAY2BGR);
			Cv2.Subtract(cross, outline, cross);
			break;
		case 1:
			outline = MakeEdge2(src2, 9, 10, 0);
			Cv2.Subtract(cross, outline, cross);
			break;
		case 2:
		default:
			break;
		}
		wide.Dispose();
		edge.Dispose();
		edge1.Dispose();
		edge2.Dispose();
		outline.Dispose();
		hsv.Dispose();
		src.Dispose();
		src2.Dispose();
		return cross;
	}
	//エッジを作成(Anime用)

	static public Mat MakeAnime(Mat src_org, int? thresh = 64, int? thresh1 = 300, int? thresh2 = 1000, int mode = 0) {
		// Flattens the image into regions of uniform colour: PreAnime at the single threshold
		// gives boundaries, each enclosed region is filled with the mean colour of the unblurred
		// input under it, boundary pixels keep their original colour, and outlines are subtracted
		// according to mode.
		Mat src = src_org.Clone();
		Mat src2 = src_org.Clone();
		Mat edge = new Mat();
		Mat edge1 = new Mat();
		Mat edge2 = new Mat();
		Mat wide = new Mat();
		Mat dst3 = new Mat();


		if(thresh == null) thresh = 64;
		if(thresh1 == null) thresh1 = 300;
		if(thresh2 == null) thresh2 = 1000;

		int width = src.Width;
		int height = src.Height;

		src = src.GaussianBlur(new Size(3, 3), 1.5);

		Cv2.CvtColor(src, dst3, ColorConversionCodes.RGB2HSV);
		Mat[] hsvPlanes = Cv2.Split(dst3);
		wide = hsvPlanes[2].Canny((double)thresh1, (double)thresh2, 5);

		edge = PreAnime(src, (int)thresh, (int)thresh1, (int)thresh2);
		Cv2.BitwiseNot(edge, edge1);

		Cv2.CvtColor(edge, edge, ColorConversionCodes.GRAY2BGR);
		Cv2.BitwiseAnd(src2, edge, edge);
		byte[] srcbuf = new byte[width * height * 3];
		Marshal.Copy(src2.Data, srcbuf, 0, srcbuf.Length);
		int[,] labelImg;
		int label_num = edge1.ConnectedComponents(out labelImg, PixelConnectivity.Connectivity4);
		label_inf[] label = new label_inf[label_num];
		for(int i = 0; i < label_num; i++)
			label[i] = new label_inf();
		Cv2.CvtColor(edge1, edge1, ColorConversionCodes.GRAY2BGR);
		for(int h = 0; h < height; h++) {
			for(int w = 0; w < width; w++) {
				label[labelImg[h, w]].x = w;
				label[labelImg[h, w]].y = h;
				label[labelImg[h, w]].count++;
				label[labelImg[h, w]].col1 += srcbuf[((h * width + w) * 3)];
				label[labelImg[h, w]].col2 += srcbuf[((h * width + w) * 3) + 1];
				label[labelImg[h, w]].col3 += srcbuf[((h * width + w) * 3) + 2];

			}
		}
		for(int i = 1; i < label_num; i++) {
			edge1.FloodFill(
					   new Point(label[i].x, label[i].y),
					   new Scalar(
						(byte)((double)label[i].col1 / (double)label[i].count),
						(byte)((double)label[i].col2 / (double)label[i].count),
						(byte)((double)label[i].col3 / (double)label[i].count)
					   )
				   );
		}
		Cv2.Add(edge1, edge, edge1);
		edge1 = edge1.MedianBlur(5);

		switch(mode) {
		case 0:
			Cv2.CvtColor(wide, edge2, ColorConversionCodes.GRAY2BGR);
			Cv2.Subtract(edge1, edge2, edge1);
			break;
		case 1:
			edge2 = MakeEdge2(src2, 9, 10, 0);
			Cv2.Subtract(edge1, edge2, edge1);
			break;
		case 2:
		default:
			break;
		}
		wide.Dispose();
		edge.Dispose();
		edge2.Dispose();
		dst3.Dispose();
		src.Dispose();
		src2.Dispose();
		return edge1;
	}


	//二値化
	static public Mat MakeThreshold(Mat src, int? thresh = 128, int? thresh1 = 300, int? thresh2 = 1000) {
		// Marks dark areas and edges in white on black: gray levels at or below thresh (default
		// 128) become 255, e.g. 100 is marked and 150 is not, and Canny edges of a blurred copy
		// are added, so Main's subtraction paints both dark on the paper.
		Mat dst2 = new Mat();
		Mat dst3 = new Mat();
		Mat dst4 = new Mat();

		if(thresh == null) thresh = 128;
		if(thresh1 == null) thresh1 = 300;
		if(thresh2 == null) thresh2 = 1000;
		Cv2.CvtColor(src, dst2, ColorConversionCodes.RGB2GRAY);
		Cv2.Threshold(dst2, dst4, (double)thresh, 255, ThresholdTypes.BinaryInv);
		//binaryは黒の箇所だけ抜くから、1(Inv*反転)でいい
		Cv2.GaussianBlur(src, dst2, new Size(5, 5), 1.2);
		Cv2.Canny(dst2, dst3, (double)thresh1, (double)thresh2, 5);
		Cv2.Add(dst4, dst3, dst2);
		Cv2.CvtColor(dst2, dst3, ColorConversionCodes.GRAY2BGR);
		dst2.Dispose();
		dst2 = null;
		dst4.Dispose();
		dst4 = null;
		return dst3;
	}

	//二値化(3色)

	static public Mat MakeTernarizing(Mat src, Mat ScreenTone, Options opt) {
		// Splits gray levels into three bands with defaults 85 and 170: at or below the first is
		// solid, between the two is crossed with ScreenTone, above is left blank. ScreenTone must
		// be one channel at src's size, as Main's cropped tile is.
		Mat dst2 = new Mat();
		Mat dst3 = new Mat();
		Mat dst4 = new Mat();
		int? thresh = opt.TernarizationThreshold1;
		int? thresh2 = opt.TernarizationThreshold2;
		if(thresh == null) thresh = 85;
		if(thresh2 == null) thresh2 = 170;
		Cv2.CvtColor(src, dst2, ColorConversionCodes.RGB2GRAY);
		Cv2.Threshold(dst2, dst3, (double)thresh, 255, ThresholdTypes.BinaryInv);
		Cv2.Threshold(dst2, dst4, (double)thresh2, 255, ThresholdTypes.BinaryInv);
		// dst4 minus dst3 leaves only the middle band, e.g. gray 120; the AND keeps it only where
		// the tone is 255, so the tile's drawn lines stay unmarked.
		Cv2.Subtract(dst4, dst3, dst2);
		Cv2.BitwiseAnd(dst2, ScreenTone, dst4);
		Cv2.Add(dst3, dst4, dst2);
		Cv2.CvtColor(dst2, dst3, ColorConversionCodes.GRAY2BGR);
		// MakeEdge lines are added on top of the three-channel tone result.
		dst4 = MakeEdge(src, opt.EdgeThreshold1, opt.EdgeThreshold2);
		Cv2.Add(dst3, dst4, dst3);
		dst2.Dispose();
		dst2 = null;
		dst4.Dispose();
		dst4 = null;
		return dst3;
	}

	//水彩画
	static public Mat MakeWatercolor(Mat src, int? weight) {
		// Combines a whitened edge image with the input: weight (default 70) is the effect
		// percentage in the final blend, e.g. 70 gives 30% input and 70% effect.
		Mat dst = new Mat();
		Mat dst2 = new Mat();
		Mat dst3 = new Mat();
		Mat dst4 = new Mat();
		Mat dst5 = new Mat();

		float[,] sobel_right = { { -1, 0, 1 },
						   { -2, 0, 2 },
						   { -1, 0, 1 } };
		float[,] sobel_left = { { 1, 0, -1 },
						 { 2, 0, -2 },
						 { 1, 0, -1 } };
		float[,] sobel_bottom = { { -1, -2, -1 },
						   { 0, 0, 0 },
						   { 1, 2, 1 } };
		float[,] sobel_top = { { 1, 2, 1 },
						{ 0, 0, 0 },
						{ -1, -2, -1 } };

		if(weight == null) weight = 70;
		double k = (double)weight / 100.0;
		// This median filter writes into the caller's Mat.
		Cv2.MedianBlur(src, src, 5);
		// The four Sobel results are stored as 8-bit, so each keeps only gradients in its own
		// direction, negatives saturating to 0; their maximum approximates gradient strength per
		// channel.
		Parallel.Invoke(
			() => Cv2.Filter2D(src, dst2, MatType.CV_8UC3, InputArray.Create(sobel_right)),
			() => Cv2.Filter2D(src, dst3, MatType.CV_8UC3, InputArray.Create(sobel_left)),
			() => Cv2.Filter2D(src, dst4, MatType.CV_8UC3, InputArray.Create(sobel_bottom)),
			() => Cv2.Filter2D(src, dst5, MatType.CV_8UC3, InputArray.Create(sobel_top))
		);
		Parallel.Invoke(
			() => Cv2.Max(dst2, dst3, dst2),
			() => Cv2.Max(dst4, dst5, dst4)
		);
		Cv2.Max(dst2, dst4, dst);
		// After inversion flat areas are near 255 and edges darker.
		Cv2.BitwiseNot(dst, dst);
		Cv2.CvtColor(src, dst2, ColorConversionCodes.RGB2YUV);
		Cv2.CvtColor(dst, dst3, ColorConversionCodes.RGB2YUV);
		Mat[] hsvPlanes = Cv2.Split(dst2);
		Mat[] hsvPlanes2 = Cv2.Split(dst3);
		// The first split holds YUV planes; the maximum of the two Y planes raises flat areas to
		// near 255 and keeps the input's brightness only where edges are strong, with the input's
		// colour planes.
		Cv2.Max(hsvPlanes[0], hsvPlanes2[0], hsvPlanes[0]);
		Cv2.Merge(hsvPlanes, dst2);
		Cv2.CvtColor(dst2, dst, ColorConversionCodes.YUV2RGB);
		Cv2.CvtColor(dst, dst2, ColorConversionCodes.RGB2HSV);
		hsvPlanes = Cv2.Split(dst2);
		// Saturation is raised 40%, saturating at 255, before a final median smooth.
		hsvPlanes[1] = hsvPlanes[1].ConvertScaleAbs(1.4, 0);
		Cv2.Merge(hsvPlanes, dst2);
		Cv2.CvtColor(dst2, dst, ColorConversionCodes.HSV2RGB);
		Cv2.MedianBlur(dst, dst, 5);

		Cv2.AddWeighted(src, 1 - k, dst, k, 1, dst2);
		dst.Dispose();
		dst = null;
		dst3.Dispose();
		dst3 = null;
		dst4.Dispose();
		dst4 = null;
		dst5.Dispose();
		dst5 = null;
		return dst2;
	}

	//黒板
	static public Mat MakeBlackboard(Mat src, Mat noise, int? thresh = 8) {
		// Keeps noise only on edges: pixels whose 8-bit Laplacian is at or below thresh (default
		// 8) become 255 in the mask and subtract noise to 0, while edge pixels keep the noise
		// value, e.g. Laplacian 20 leaves noise unchanged. noise must be one channel at src's
		// size.
		Mat dst = src.Clone();
		Mat dst2 = new Mat();

		if(thresh == null) thresh = 8;

		Cv2.CvtColor(dst, dst2, ColorConversionCodes.RGB2GRAY);
		Cv2.GaussianBlur(dst2, dst, new Size(5, 5), 1.2);
		Cv2.Laplacian(dst, dst2, MatType.CV_8U, ksize: 3);
		Cv2.Threshold(dst2, dst, (double)thresh, 255, ThresholdTypes.BinaryInv);
		Cv2.Subtract(noise, dst, dst2);
		Cv2.CvtColor(dst2, dst, ColorConversionCodes.GRAY2BGR);
		dst2.Dispose();
		dst2 = null;
		return dst;
	}

	//動きブレ用ノイズ生成
	static public Mat Make_random_motion_blur(int w, int h, int rw, int rh, int size) {
		// Makes diagonal streak noise: Gaussian noise is cut to sparse 255 specks above 245,
		// scaled to a tenth, then filtered with an rh x rw kernel holding one line from top-right
		// to bottom-left at weight 1/size, so each output pixel sums the specks along that
		// diagonal divided by size. The calls in this file differ only in rw (22, 20, 18), which
		// changes the streak angle.
		Mat dst = new Mat(h, w, MatType.CV_8UC1);
		Mat dst2 = new Mat();
		Cv2.Randn(dst, 128, 100);
		Cv2.Threshold(dst, dst, 245, 255, ThresholdTypes.Binary);
		dst = dst.ConvertScaleAbs(1 / 10.0, 0);
		Mat effect = new Mat(rh, rw, MatType.CV_32F, new Scalar(0));
		Cv2.Line(effect, rw - 1, 0, 0, rh - 1, new Scalar(1 / (double)size));
		Cv2.Filter2D(dst, dst2, MatType.CV_8UC1, effect);
		return dst2;
	}

	//鉛筆画
	static public Mat MakeSketch(Mat src, Mat noise, bool? updateNoise) {
		// Produces a coloured pencil look: a dodge of the gray image against its eroded inverse
		// gives light strokes, the gamma table darkens them, and the result is screen-blended into
		// each channel of the noisy input.
		Mat dst = new Mat();
		Mat dst_gray = new Mat();
		Mat dst2 = new Mat();
		byte[] srcbuf = new byte[src.Width * src.Height];
		byte[] dstbuf = new byte[src.Width * src.Height];
		byte[] dstbuf_b = new byte[src.Width * src.Height];
		byte[] dstbuf_r = new byte[src.Width * src.Height];

		if(updateNoise == null) updateNoise = false;

		// With updateNoise the streak noise is rebuilt into the given noise Mat, which in Main is
		// dots2, so the new noise also stays for later frames.
		if(updateNoise == true) {
			Mat dst1 = Make_random_motion_blur(src.Width, src.Height, 22, 20, 20);
			Mat dst2_1 = Make_random_motion_blur(src.Width, src.Height, 20, 20, 20);
			Mat dst3 = Make_random_motion_blur(src.Width, src.Height, 18, 20, 20);
			Cv2.Max(dst1, dst2_1, noise);
			Cv2.Max(noise, dst3, noise);
			Cv2.CvtColor(noise, noise, ColorConversionCodes.GRAY2BGR);
		}
		// Adding noise alters the caller's src in place before the gray conversion.
		Cv2.Add(noise, src, src);
		Cv2.CvtColor(src, dst_gray, ColorConversionCodes.RGB2GRAY);
		Cv2.BitwiseNot(dst_gray, dst, null);
		// Two erosions with the default 3x3 element spread the darker values of the inverted
		// image, thickening the strokes.
		Cv2.Erode(dst, dst2, null, new Point(-1, -1), 2);
		Marshal.Copy(dst_gray.Data, srcbuf, 0, srcbuf.Length);
		Marshal.Copy(dst2.Data, dstbuf, 0, dstbuf.Length);
		for(long i = 0; i < srcbuf.Length; i++) {
			// Colour dodge: gray / (256 - eroded inverse) * 256; e.g. gray 100 and eroded inverse
			// 100 give 100/156*256, about 164.
			srcbuf[i] = (byte)(srcbuf[i] / (256.0 - dstbuf[i]) * 256.0);
		}
		Marshal.Copy(srcbuf, 0, dst_gray.Data, srcbuf.Length);
		// The gamma table from Main applies here; in mode 5 without a gamma option it uses
		// exponent 1/0.3, darkening the strokes.
		Cv2.LUT(dst_gray, _LUT, dst_gray);
		Mat[] srcPlanes = Cv2.Split(src);
		Marshal.Copy(dst_gray.Data, srcbuf, 0, srcbuf.Length);
		Marshal.Copy(srcPlanes[0].Data, dstbuf, 0, dstbuf.Length);
		Marshal.Copy(srcPlanes[1].Data, dstbuf_b, 0, dstbuf_b.Length);
		Marshal.Copy(srcPlanes[2].Data, dstbuf_r, 0, dstbuf_r.Length);
		for(long i = 0; i < srcbuf.Length; i++) {
			// Screen blend 255 - (255-a)(255-b)/255; e.g. a 164 and b 80 give 255 - 91*175/255,
			// about 192.
			dstbuf[i] = (byte)Math.Max(Math.Min(255.0, 255.0 - ((255.0 - srcbuf[i]) * (255.0 - dstbuf[i]) / 255.0)), 0.0);
			dstbuf_b[i] = (byte)Math.Max(Math.Min(255.0, 255.0 - ((255.0 - srcbuf[i]) * (255.0 - dstbuf_b[i]) / 255.0)), 0.0);
			dstbuf_r[i] = (byte)Math.Max(Math.Min(255.0, 255.0 - ((255.0 - srcbuf[i]) * (255.0 - dstbuf_r[i]) / 255.0)), 0.0);
		}
		Marshal.Copy(dstbuf, 0, srcPlanes[0].Data, srcbuf.Length);
		Marshal.Copy(dstbuf_b, 0, srcPlanes[1].Data, srcbuf.Length);
		Marshal.Copy(dstbuf_r, 0, srcPlanes[2].Data, srcbuf.Length);
		Cv2.Merge(srcPlanes, dst);

		return dst;
	}

	//Mat画像を表示
	public static void ShowImage(Mat img) {
		// Shows img and blocks until a key is pressed, closing the window on return.
		using(new Window("image", img)) {
			Cv2.WaitKey();
		}
	}

	//Mat画像鮮鋭化
	static public Mat Sharpen(Mat src, float k) {
		// A 3x3 kernel with centre 1+4k and -k on the four direct neighbours; the weights sum to 1
		// so flat areas stay unchanged, and k 1 gives a centre of 5. Filter2D saturates to 8-bit.
		Mat dst = new Mat();

		float[,] filter = new float[3, 3];
		filter[1, 0] = -k;
		filter[0, 1] = -k;
		filter[1, 1] = 1 + 4 * k;
		filter[1, 2] = -k;
		filter[2, 1] = -k;
		Cv2.Filter2D(src, dst, MatType.CV_8UC3, InputArray.Create(filter));
		return dst;
	}

	//Mat画像アンシャープマスク
	static public Mat UnsharpMask(Mat src, float k) {
		// Equals src + k*(src - 3x3 mean): centre 1+8k/9 and -k/9 on all eight neighbours, summing
		// to 1; k 4 gives a centre of about 4.56 and neighbours of about -0.44.
		Mat dst = new Mat();

		float[,] filter = new float[3, 3];
		filter[0, 0] = -k / 9;
		filter[0, 1] = -k / 9;
		filter[0, 2] = -k / 9;
		filter[1, 0] = -k / 9;
		filter[1, 1] = 1 + 8 * k / 9;
		filter[1, 2] = -k / 9;
		filter[2, 0] = -k / 9;
		filter[2, 1] = -k / 9;
		filter[2, 2] = -k / 9;
		Cv2.Filter2D(src, dst, MatType.CV_8UC3, InputArray.Create(filter));
		return dst;
	}

	/// <summary>
	/// Mat画像をK-means法で減色する
	/// </summary>
	/// <param name="input">Mat画像</param>
	/// <param name="k">減色数</param>
	/// <returns>減色後のMat画像</returns>
	public static Mat Kmeans(Mat input, int k) {
		// Reduces colours to k clusters: each pixel becomes a 3-float sample, Cv2.Kmeans runs with
		// up to 10 iterations or epsilon 1.0, 3 attempts and k-means++ seeding, and each pixel is
		// replaced by its cluster centre rounded and clamped to 0..255. The byte copies assume a
		// continuous 3-channel 8-bit input.
		Mat output = new Mat(input.Rows, input.Cols, MatType.CV_8UC3);
		using(Mat samples = new Mat())
		using(Mat labels = new Mat())
		using(Mat centers = new Mat()) {
			int width = input.Cols;
			int height = input.Rows;
			samples.Create((width * height), 1, MatType.CV_32FC3);
			centers.Create(k, 1, samples.Type());
			output.Create(height, width, input.Type());
			int i = 0;
			byte[] data = new byte[width * height * 3];
			float[] dataf = new float[width * height * 3];
			int[] datai = new int[width * height];
			byte[] out_data = new byte[width * height * 3];
			float[] centerf = new float[k * 3];
			Marshal.Copy(input.Data, data, 0, data.Length);
			for(i = 0; i < width * height * 3; ++i) dataf[i] = data[i];
			Marshal.Copy(dataf, 0, samples.Data, dataf.Length);
			TermCriteria criteria = new TermCriteria(CriteriaTypes.Count | CriteriaTypes.Eps, 10, 1.0d);
			//減色をかける
			Cv2.Kmeans(samples, k, labels, criteria, 3, KMeansFlags.PpCenters, centers);
			Marshal.Copy(labels.Data, datai, 0, datai.Length);
			Marshal.Copy(centers.Data, centerf, 0, centerf.Length);
			int value = 0;
			for(i = 0; i < width * height; ++i) {
				int cluster_idx = datai[i];
				value = Convert.ToInt32(Math.Round(centerf[cluster_idx * 3]));
				value = value > 255 ? 255 : (value < 0 ? 0 : value);
				out_data[i * 3] = Convert.ToByte(value);
				value = Convert.ToInt32(Math.Round(centerf[cluster_idx * 3 + 1]));
				value = value > 255 ? 255 : (value < 0 ? 0 : value);
				out_data[i * 3 + 1] = Convert.ToByte(value);
				value = Convert.ToInt32(Math.Round(centerf[cluster_idx * 3 + 2]));
				value = value > 255 ? 255 : (value < 0 ? 0 : value);
				out_data[i * 3 + 2] = Convert.ToByte(value);
			}
			Marshal.Copy(out_data, 0, output.Data, out_data.Length);
		}
		return output;
	}
}
