/*
 * Renders an oscilloscope display into a WriteableBitmap by writing BGRA pixels straight into its
 * back buffer. CreateNewOscilloscopeBitmap allocates the bitmap and draws the grid. Afterwards
 * callers bracket drawing with Lock and Unlock, because every drawing method adds dirty
 * rectangles, which WPF allows only on a locked bitmap. The scale properties turn
 * OscilloscopeSettings dial and offset values into seconds and volts per pixel and pixel shifts,
 * which DrawWaveform uses to place samples with zero time and zero volts at the screen centre.
 * DrawWaveform first blends the previous frame toward the background, leaving a fading trace.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SyvaRex {
    class OscilloscopeScreen {
        #region プロパティ
        /// <summary>
        /// Must be set before the bitmap is created, because DrawGrid and every scale property read
        /// it.
        /// </summary>
        public OscilloscopeSettings OscilloscopeSettings { get; set; }          // Screenクラスからの参照用．相思相愛．
        public Color BackGroundColour { get; set; }                             // Screen！
        public Color ScaleColour { get; set; }                                  // Screen！
        public Color Ch1Colour { get; set; }                                    // Screen！
        public Color Ch2Colour { get; set; }                                    // Screen！
        public Color TriggerPositionColour { get; set; }                        // Screen！
        public Color TriggerLevelColour { get; set; }                           // Screen！
        /// <summary>
        /// Pixels left on each side of the plot area; the grid, the scales and the clipping test
        /// all use width or height minus twice this value.
        /// </summary>
        public int Margin { get; set; }                                         // Screen！
        public int NumberOfRows { get; set; }                                   // Screen！
        public int NumberOfColumns { get; set; }                                // Screen！
        public int NumberOfMinorTicks { get; set; }                             // Screen！
        /// <summary>
        /// Seconds per pixel: the dial value read as microseconds per division, times the number of
        /// columns, over the plot width; e.g. dial 20 gives 100 µs, and with 10 columns, width 520
        /// and margin 10 this is 1e-3/500 = 2e-6 s.
        /// </summary>
        public double TimePerPixel {                                            // Screen！
            get {
                return LogDial.Convert(OscilloscopeSettings.SecsPerDiv) * 1e-06 * NumberOfColumns / (_screenBitmap.PixelWidth - 2 * Margin);
            }
        }
        /// <summary>
        /// Computed like the time scale, but the dial is read as millivolts per division across
        /// NumberOfRows.
        /// </summary>
        public double VoltagePerPixelCH1 {                                      // Screen！
            get {
                return LogDial.Convert(OscilloscopeSettings.Ch1VoltsPerDiv) * 1e-03 * NumberOfRows / (_screenBitmap.PixelHeight - 2 * Margin);
            }
        }
        public double VoltagePerPixelCH2 {                                      // Screen！
            get {
                return LogDial.Convert(OscilloscopeSettings.Ch2VoltsPerDiv) * 1e-03 * NumberOfRows / (_screenBitmap.PixelHeight - 2 * Margin);
            }
        }
        /// <summary>
        /// HorizontalOffset is a percentage of the full bitmap width, truncated to whole pixels;
        /// e.g. 10 on a width of 520 gives 52.
        /// </summary>
        public int HorizontalPixelOffset {                                      // Screen！
            get {
                return (int)(_screenBitmap.PixelWidth * OscilloscopeSettings.HorizontalOffset * 0.01);
            }
        }
        /// <summary>
        /// Negated because bitmap y grows downward; an offset of 10 moves the trace one row, e.g.
        /// offset 10, height 520, margin 10 and 10 rows give -10·500/10/10 = -50. Integer division
        /// truncates at each step.
        /// </summary>
        public int VerticalPixelOffsetCH1 {                                     // Screen！
            get {
                return -OscilloscopeSettings.Ch1Offset * (_screenBitmap.PixelHeight - 2 * Margin) / NumberOfRows / 10;                            
            }
        }
        public int VerticalPixelOffsetCH2 {                                     // Screen！
            get {
                return -OscilloscopeSettings.Ch2Offset * (_screenBitmap.PixelHeight - 2 * Margin) / NumberOfRows / 10;                            
            }
        }
        public int ScreenWidth { get { return _screenBitmap.PixelWidth; } }     // Screen！
        public int ScreenHeight { get { return _screenBitmap.PixelHeight; } }   // Screen！
        #endregion

        #region フィールド変数
        WriteableBitmap _screenBitmap;
        #endregion

        #region コンストラクタ
        public OscilloscopeScreen() {
            BackGroundColour = Color.FromArgb(0xFF, 0x22, 0x22, 0x22);
            ScaleColour = Color.FromArgb(0xFF, 0x00, 0x88, 0xFF);
            Ch1Colour = Color.FromArgb(0xFF, 0xFF, 0xFF, 0x00);
            Ch2Colour = Color.FromArgb(0xFF, 0x00, 0xFF, 0xFF);
            TriggerPositionColour = Color.FromArgb(0xFF, 0x80, 0xFF, 0x80);
            TriggerLevelColour = Color.FromArgb(0xFF, 0xFF, 0x00, 0xFF);
            Margin = 10;
            NumberOfRows = 10;
            NumberOfColumns = 10;
            NumberOfMinorTicks = 5;
        }
        #endregion

        #region BitmapのLock/Unlockクラス
        public void Lock() {
            _screenBitmap.Lock();
        }

        public void Unlock() {
            _screenBitmap.Unlock();
        }
        #endregion

        // コントロールに貼るビットマップを初期化
        public WriteableBitmap CreateNewOscilloscopeBitmap(int width, int height, double dpi_x, double dpi_y) {
            // Pbgra32 fixes the four-byte B, G, R, A pixel layout that the drawing methods write
            // by hand.
            _screenBitmap = new WriteableBitmap(width, height, dpi_x, dpi_y, PixelFormats.Pbgra32, null);
            Lock();
            Clear(BackGroundColour);
            DrawGrid();
            Unlock();
            return _screenBitmap;
        }

        // 座標軸描画
        public void DrawGrid() {
            // Spacing between minor ticks; each loop draws columns·minorTicks+1 marks so both
            // edges are included, e.g. 10·5+1 = 51, with every fifth a full-length line and the
            // rest 7-pixel ticks across the centre.
            double hStep = (ScreenWidth - 2.0 * Margin) / NumberOfColumns / NumberOfMinorTicks;
            double vStep = (ScreenHeight - 2.0 * Margin) / NumberOfRows / NumberOfMinorTicks;
            // Only green and blue are scaled by ScaleIllumNorm; red and alpha are kept.
            Color DarkScaleColour = Color.FromArgb(ScaleColour.A, ScaleColour.R, (byte)(ScaleColour.G * OscilloscopeSettings.ScaleIllumNorm), (byte)(ScaleColour.B * OscilloscopeSettings.ScaleIllumNorm));
            for (int i = 0; i < NumberOfColumns + 1 + NumberOfColumns * (NumberOfMinorTicks - 1); i++) {
                int x = (int)(Margin + i * hStep);
                if (i % NumberOfMinorTicks == 0)
                    DrawLine(x, Margin + 1, x, ScreenHeight - Margin - 1, DarkScaleColour);
                else
                    DrawLine(x, ScreenHeight / 2 - 3, x, ScreenHeight / 2 + 3, DarkScaleColour);
            }
            for (int i = 0; i < NumberOfRows + 1 + NumberOfRows * (NumberOfMinorTicks - 1); i++) {
                int y = (int)(Margin + i * vStep);
                if (i % NumberOfMinorTicks == 0)
                    DrawLine(Margin + 1, y, ScreenWidth - Margin - 1, y, DarkScaleColour);
                else
                    DrawLine(ScreenWidth / 2 - 3, y, ScreenWidth / 2 + 3, y, DarkScaleColour);
            }

            // Small arrow markers in the margins: the trigger position at the top, shifted by the
            // horizontal offset, and each channel's zero level on the left, shifted by that
            // channel's vertical offset.
            int cntr;
            cntr = HorizontalPixelOffset + ScreenWidth / 2;
            DrawLine(cntr, 0, cntr, Margin, TriggerPositionColour);
            DrawLine(cntr + 3, 0 + 4, cntr, Margin, TriggerPositionColour);
            DrawLine(cntr - 3, 0 + 4, cntr, Margin, TriggerPositionColour);
            cntr = VerticalPixelOffsetCH1 + ScreenHeight / 2;
            DrawLine(0, cntr, Margin, cntr, Ch1Colour);
            DrawLine(0 + 4, cntr + 3, Margin, cntr, Ch1Colour);
            DrawLine(0 + 4, cntr - 3, Margin, cntr, Ch1Colour);
            cntr = VerticalPixelOffsetCH2 + ScreenHeight / 2;
            DrawLine(0, cntr, Margin, cntr, Ch2Colour);
            DrawLine(0 + 4, cntr + 3, Margin, cntr, Ch2Colour);
            DrawLine(0 + 4, cntr - 3, Margin, cntr, Ch2Colour);
        }

        // 座標変換
        Point CoordinateTransformation(double t, double v, Channel ch) {
            // Zero time and zero volts land at the screen centre, and y is negated so positive
            // voltage goes up; with IndexToTime, the sample at PretriggerLength falls on the
            // centre column.
            double vpp = ch == Channel.CH1 ? VoltagePerPixelCH1 : VoltagePerPixelCH2;
            return new Point() { X = t / TimePerPixel + ScreenWidth / 2.0, Y = -v / vpp + ScreenHeight / 2.0 };
        }

        // 波形描画点計算
        public void DrawWaveform(int[] waveformCh1, Func<int, Channel, double> converterCh1
                                 , int[] waveformCh2, Func<int, Channel, double> converterCh2
                                 , Func<int, double> converterTime) {
            // Blends the existing image toward the background with alpha 255 − Intensity, so a
            // higher Intensity keeps more of the earlier traces; at 255 nothing changes.
            Fill(Color.FromArgb((byte)(255 - OscilloscopeSettings.Intensity), BackGroundColour.R, BackGroundColour.G, BackGroundColour.B));
            for (int i = 0; i < waveformCh1.Length; i++) {
                Point p = CoordinateTransformation(converterTime(i), converterCh1(waveformCh1[i], Channel.CH1), Channel.CH1);
                p.X += HorizontalPixelOffset;
                p.Y += VerticalPixelOffsetCH1;
                // Only points strictly inside the margin are drawn, which keeps DrawPoint, with no
                // bounds check of its own, inside the bitmap.
                if (p.X > Margin && p.X < _screenBitmap.PixelWidth - Margin && p.Y > Margin && p.Y < _screenBitmap.PixelHeight - Margin)
                    DrawPoint((int)Math.Round(p.X, MidpointRounding.AwayFromZero), (int)Math.Round(p.Y, MidpointRounding.AwayFromZero), Ch1Colour);
            }
            for (int i = 0; i < waveformCh2.Length; i++) {
                Point p = CoordinateTransformation(converterTime(i), converterCh2(waveformCh2[i], Channel.CH2), Channel.CH2);
                p.X += HorizontalPixelOffset;
                p.Y += VerticalPixelOffsetCH2;
                if (p.X > Margin && p.X < _screenBitmap.PixelWidth - Margin && p.Y > Margin && p.Y < _screenBitmap.PixelHeight - Margin)
                    DrawPoint((int)Math.Round(p.X, MidpointRounding.AwayFromZero), (int)Math.Round(p.Y, MidpointRounding.AwayFromZero), Ch2Colour);
            }
        }

        // 点を描画
        public unsafe void DrawPoint(int x, int y, Color colour) {
            // The byte offset is (y·PixelWidth + x)·4, taking PixelWidth·4 as the row length, so
            // the coordinates must already lie inside the bitmap; alpha is written as 255 so the
            // colour is stored fully opaque.
            byte* data = (byte*)_screenBitmap.BackBuffer + (_screenBitmap.PixelWidth * y + x) * 4;
            *data++ = colour.B;
            *data++ = colour.G;
            *data++ = colour.R;
            *data = 255;
            _screenBitmap.AddDirtyRect(new System.Windows.Int32Rect(x, y, 1, 1));
        }

        // 直線っぽいのを引く
        public unsafe void DrawLine(int x0, int y0, int x1, int y1, Color colour) {
            // DrawPixel相当
            Action<int, int> drawpix = (int x, int y) => {
                // Each pixel is clipped here, so lines may run off the bitmap.
                if (x >= 0 && y >= 0 && x < _screenBitmap.PixelWidth && y < _screenBitmap.PixelHeight) {
                    byte* data = (byte*)_screenBitmap.BackBuffer + (_screenBitmap.PixelWidth * y + x) * 4;
                    *data++ = colour.B;
                    *data++ = colour.G;
                    *data++ = colour.R;
                    *data = 255;
                    _screenBitmap.AddDirtyRect(new System.Windows.Int32Rect(x, y, 1, 1));
                }
            };
            
            int dx = x1 > x0 ? (x1 - x0) : (x0 - x1);
            int dy = y1 > y0 ? (y1 - y0) : (y0 - y1);
            int sx = x1 > x0 ? 1 : -1;
            int sy = y1 > y0 ? 1 : -1;
            // Integer stepping along the longer axis: err starts at −major, gains 2·minor for each
            // pixel and, once it reaches 0, steps the minor axis and loses 2·major. This draws
            // major+1 pixels with both ends included; e.g. (0,0) to (4,2) draws (0,0), (1,1),
            // (2,1), (3,2), (4,2).
            if (dx > dy) {
                int err = -dx;
                for (int i = 0; i <= dx; i++) {
                    drawpix(x0, y0);
                    x0 += sx;
                    err += 2 * dy;
                    if (err >= 0) {
                        y0 += sy;
                        err -= 2 * dx;
                    }
                }
            }
            else {
                int err = -dy;
                for (int i = 0; i <= dy; i++) {
                    drawpix(x0, y0);
                    y0 += sy;
                    err += 2 * dx;
                    if (err >= 0) {
                        x0 += sx;
                        err -= 2 * dy;
                    }
                }
            }
        }

        // 画面を塗りつぶす
        public unsafe void Clear(Color colour) {
            byte* ep = (byte*)_screenBitmap.BackBuffer;
            // Overwrites every pixel with the opaque colour and marks the whole bitmap dirty.
            for (int i = 0, le = _screenBitmap.PixelWidth * _screenBitmap.PixelHeight; i < le; i++) {
                *ep++ = colour.B;
                *ep++ = colour.G;
                *ep++ = colour.R;
                *ep++ = 255;
            }
            _screenBitmap.AddDirtyRect(new System.Windows.Int32Rect(0, 0, _screenBitmap.PixelWidth, _screenBitmap.PixelHeight));
        }
        public void Clear() {
            Clear(BackGroundColour);
        }

        /// <summary>
        /// For each channel, new = old + ((c − old)·A &gt;&gt; 8): alpha 0 leaves the pixel
        /// unchanged and 255 gives nearly c; e.g. old 255, c 34, A 255 gives (−221·255)&gt;&gt;8 =
        /// −221, so the result is 34.
        /// </summary>
        public unsafe void Fill(Color colour) {
            byte* ep = (byte*)_screenBitmap.BackBuffer;
            for (int i = 0, le = _screenBitmap.PixelWidth * _screenBitmap.PixelHeight; i < le; i++) {
                *ep = (byte)((((int)colour.B - *ep) * colour.A >> 8) + *ep);
                ep++;
                *ep = (byte)((((int)colour.G - *ep) * colour.A >> 8) + *ep);
                ep++;
                *ep = (byte)((((int)colour.R - *ep) * colour.A >> 8) + *ep);
                ep++;
                *ep++ = 255;
            }
            _screenBitmap.AddDirtyRect(new System.Windows.Int32Rect(0, 0, _screenBitmap.PixelWidth, _screenBitmap.PixelHeight));
        }
    }
}
