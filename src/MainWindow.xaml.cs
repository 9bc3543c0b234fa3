/*
 * Runs the oscilloscope window: it sets up the shared settings and the screen bitmap once layout
 * is done, starts and stops the ADM24 device, and redraws when a capture arrives. Start and Single
 * open the device using the serial number typed in the text box, apply the input and capture
 * settings, subscribe to WaveArrived and start capturing. Each arriving wave stops the device,
 * reads both channels and hands the drawing to the UI thread. It then either tears the device down
 * in single mode or restarts it with settings rebuilt from the current controls. Whether _adm24 is
 * null tells every handler whether a capture is running, and TerminateADM2 is the one place that
 * clears it after a normal stop.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;

namespace SyvaRex
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        private const int GRID_MARGIN = 10;
        private const int GRID_NUM_ROW = 10;
        private const int GRID_NUM_COL = 10;

        private static readonly Color COLOUR_CH1 = Color.FromArgb(0xff, 0xff, 0xff, 0x00);
        private static readonly Color COLOUR_CH2 = Color.FromArgb(0xff, 0x00, 0xff, 0xff);
        private static readonly Color COLOUR_TIME = Color.FromArgb(0xff, 0x80, 0xff, 0x80);
        private static readonly Color COLOUR_BG = Color.FromArgb(0xff, 0x22, 0x22, 0x22);

        /// <summary>
        /// Owns the screen bitmap; every redraw in this class is wrapped in Lock then Unlock, and
        /// most start with Clear and DrawGrid.
        /// </summary>
        private OscilloscopeScreen _oscScreen;
        private OscilloscopeSettings _oscSettings;
        /// <summary>
        /// Null means idle. btnStart_Click uses it as a toggle, and the input and trigger handlers
        /// only push changes to the device while it is non-null.
        /// </summary>
        private ADM24 _adm24;
        /// <summary>
        /// Set only inside the deferred setup, so slider, size and edge events raised during
        /// InitializeComponent return before touching _oscScreen or _oscSettings, which are still
        /// null then.
        /// </summary>
        private bool _windowIsReady;
        /// <summary>
        /// Chosen by the button that started the capture and read after each wave to decide between
        /// stopping and restarting.
        /// </summary>
        private bool _singleMode;
        private System.Windows.Threading.DispatcherTimer _timer;

        /// <summary>
        /// Overwritten from txtSerialNumber each time the device is opened.
        /// </summary>
        private String DEV_SN = "0100";

        public MainWindow()
        {
            InitializeComponent();

            // Deferred to Loaded priority so layout has run, and gridImgScreen has its real
            // ActualWidth and ActualHeight, before the screen bitmap is sized from them.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                //各種コミット完了後に実施する処理
                _oscSettings = new OscilloscopeSettings();
                // The same settings object is the DataContext for the controls and is shared with
                // the screen, so both see the current control values.
                gridMain.DataContext = _oscSettings;
                _windowIsReady = true;

                _oscScreen = new OscilloscopeScreen();
                _oscScreen.OscilloscopeSettings = _oscSettings;
                CreateNewOscilloscopeScreen();

                _timer = new System.Windows.Threading.DispatcherTimer(); // System.Timers.Timerでもいい
                // The status label is refreshed four times a second so the seconds shown stay
                // current.
                _timer.Interval = new TimeSpan(0, 0, 0, 0, 250);
                _timer.Tick += new EventHandler((sender, e) =>
                {
                    System.DateTime d = System.DateTime.Now;
                    // The label shows day-month-year, then the culture's long time format.
                    string text = ("Sample Instruments BRAVETO-0224ADM  " +
                              d.Day.ToString("D2") + '-' +
                              d.Month.ToString("D2") + '-' +
                              d.Year.ToString("D4") + ' ' +
                              d.ToLongTimeString());
                    labDate.Content = text;

                });
                _timer.Start();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Stops the clock and releases the device on close. Any error from stopping or closing is
        /// swallowed, and the reference is just dropped.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            _timer.Stop();
            _timer = null;
            try
            {
                TerminateADM2();
            }
            //例外：サンプリング中のエラーや切断．閉じるときは表示しない
            catch
            {
                _adm24 = null;
            }
       }

        /// <summary>
        /// Wheel step scales with the slider's range: over 10000 steps by 100, over 1000 by 10,
        /// otherwise by 1. A 0 to 2000 slider therefore moves by 10. A step that would pass Minimum
        /// or Maximum is skipped rather than clamped, so a value 5 below Maximum does not move on a
        /// 10 step.
        /// </summary>
        private void sld_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            var slider = (Slider)sender;
            var sliderRange = slider.Maximum - slider.Minimum;
            var delta = sliderRange > 10000 ? 100 : (sliderRange > 1000 ? 10 : 1);

            if (e.Delta > 0)
            {
                if (slider.Value + delta <= slider.Maximum)
                    slider.Value += delta;
            }
            else if (e.Delta < 0)
            {
                if (slider.Value - delta >= slider.Minimum)
                    slider.Value -= delta;
            }
        }

        /// <summary>
        /// Rebuilds the bitmap at the new size; the bitmap itself does not resize.
        /// </summary>
        private void gridImgScreen_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!_windowIsReady)
                return;

            CreateNewOscilloscopeScreen();
        }

        /// <summary>
        /// Any slider change wipes the trace so no waveform drawn under the old scale stays
        /// visible.
        /// </summary>
        private void sld_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_windowIsReady)
                return;

            _oscScreen.Lock();
            _oscScreen.Clear();
            _oscScreen.DrawGrid();
            _oscScreen.Unlock();

            if (_adm24 == null)
                return;

            //トリガーレベル設定の場合はリロードが必要
            if (sender == sldTrigger)
            {
                _adm24.Settings.ThresholdLevel = (int)sldTrigger.Value;
                _adm24.RequestToReloadSettings();
            }

        }

        /// <summary>
        /// Toggles the trigger edge, updates the button text, and mirrors the edge icon vertically
        /// about its centre for falling edges.
        /// </summary>
        private void btnTriggreEdge_Click(object sender, RoutedEventArgs e)
        {
            if (!_windowIsReady)
                return;

            _oscScreen.Lock();
            _oscScreen.Clear();
            _oscScreen.DrawGrid();
            _oscScreen.Unlock();

            _oscSettings.TriggerWithFallingEdge = !_oscSettings.TriggerWithFallingEdge;
            if (_oscSettings.TriggerWithFallingEdge)
            {
                ((Button)sender).Content = "Falling Edge";
                imgEdge.RenderTransform = new ScaleTransform(1.0, -1.0, imgEdge.ActualWidth / 2.0, imgEdge.ActualHeight / 2.0);
            }
            else
            {
                ((Button)sender).Content = "Rising Edge";
                imgEdge.RenderTransform = new ScaleTransform(1.0, 1.0, imgEdge.ActualWidth / 2.0, imgEdge.ActualHeight / 2.0);
            }

            if (_adm24 != null)
            {
                // Same precedence as CreateADM24Settings: the instant trigger overrides the edge
                // choice.
                if (_oscSettings.TriggerInstSel)
                    _adm24.Settings.TriggerSelect = TriggerSelect.Soft;
                else if (_oscSettings.TriggerWithFallingEdge)
                    _adm24.Settings.TriggerSelect = TriggerSelect.AnDwnEdge;
                else
                    _adm24.Settings.TriggerSelect = TriggerSelect.AnUpEdge;
            		_adm24.RequestToReloadSettings();
            }
        }

        /// <summary>
        /// Saves gridScreen as a PNG in the current working directory, rendered at the screen's DPI
        /// and named by local time to the millisecond as yyyyMMdd_HHmmss_fff.png.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            double dpi_x, dpi_y;
            GetDPI(out dpi_x, out dpi_y);
            RenderTargetBitmap rtbm = new RenderTargetBitmap((int)gridScreen.ActualWidth, (int)gridScreen.ActualHeight, dpi_x, dpi_y,PixelFormats.Pbgra32);
            rtbm.Render(gridScreen);

            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rtbm));
            DateTime now = System.DateTime.Now;
            string filename = now.Year.ToString("D4") + now.Month.ToString("D2") + now.Day.ToString("D2") + "_" + now.Hour.ToString("D2") + now.Minute.ToString("D2") + now.Second.ToString("D2") + "_" + now.Millisecond.ToString("D3") + ".png";
            try
            {
                // FileMode.Create replaces an existing file, so this catch shows any failure to
                // open or write in a message box instead of letting it escape.
                using (var fileStream = File.Open(filename, FileMode.Create))
                {
            	    encoder.Save(fileStream);
                }
            }
            catch (Exception)
            {
            	MessageBox.Show("同盟のファイルが既に存在するかアクセス権がありません．", "ファイルを作成できません．", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shared by the Start and Single buttons. With no device it starts a capture; with one
        /// running it stops it.
        /// </summary>
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
            	if (_adm24 == null)
            	{
                    _oscScreen.Lock();
                    _oscScreen.Clear();
                    _oscScreen.DrawGrid();
                    _oscScreen.Unlock();

                    _singleMode = (sender == btnSingle); //btnSingleならtrue，btnStartならfalse

                    // Order matters: the device is created, then opened, then given the channel
                    // input settings, and only then given capture settings, a handler and Start.
                    _adm24 = new ADM24();
                
            		//BRAVETO-0224ADMのドライバと本体とのDetectとデバイスのOpenを実施する
            		SearchAndOpenADM2();
            	
            		//Ch1，Ch2 波形入力関係の設定
            		Ch1InputChange();
            		Ch2InputChange();
            	
                	// The first capture uses the grid's measured width; restarts use
                	// _oscScreen.ScreenWidth instead.
                	_adm24.Settings = _oscSettings.CreateADM24Settings((int)gridImgScreen.ActualWidth, _oscScreen.TimePerPixel);
            		_adm24.WaveArrived += new ADM24.WaveArrivedEventhandler(ADM2WaveArrived);
               		
                	_adm24.Start();
                }
            	else
            	{
            		TerminateADM2();
            	}
            }
            //例外：ドライバが入っていないとき
            catch (System.DllNotFoundException)
            {
            	// The device is dropped without Close when the driver DLL cannot be loaded.
            	_adm24 = null;
            	//例外には従わず，エラー表示してやり過ごす
            	MessageBox.Show("ドライバが正しくインストールされていない可能性があります．ドライバの正しいインストール方法については取扱説明書またはドライバインストール説明書を参照ください．", "動作に必要なDLLのリンクに失敗しました．", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            //例外：BRAVETO-0224ADM本体がPCに接続されていないとき
            catch
            {
                    try
                    {
                    	TerminateADM2();
                    }
                    catch
                    {
                    	_adm24 = null;
                    }
                    //例外には従わず，エラー表示してやり過ごす
                    MessageBox.Show("デバイスが接続されていないかドライバが正しくインストールされていない可能性があります．", "デバイスが見つかりません．", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Locks the serial-number box while the device is in use; TerminateADM2 unlocks it. Both
        /// catches rethrow, so btnStart_Click decides which message to show.
        /// </summary>
        private void SearchAndOpenADM2()
        {
        	try
        	{
        	    txtSerialNumber.IsEnabled = false;
                DEV_SN = txtSerialNumber.Text;
                _adm24.Open(DEV_SN);
        	}
        	//例外：ドライバが入っていないとき
        	catch (System.DllNotFoundException)
        	{
        		throw;
        	}
        	//その他の例外
        	catch
        	{
        		throw;
        	}
        }

        /// <summary>
        /// Re-enables the serial box even when nothing is open. If Stop or Close throws, _adm24
        /// stays set, so callers catch and clear it themselves.
        /// </summary>
        private void TerminateADM2()
        {
        	txtSerialNumber.IsEnabled = true;
            if (_adm24 != null)
            {
                _adm24.Stop();
                _adm24.Close();
                _adm24 = null;
            }
        }

        /// <summary>
        /// Stops the device before reading both channels. If either wave is null, it returns with
        /// the device stopped and no restart.
        /// </summary>
        private void ADM2WaveArrived(object sender)
        {
            _adm24.Stop();
            ADM24 adm24 = (ADM24)sender;
            int[] waveform1 = adm24.GetWave(Channel.CH1);
            int[] waveform2 = adm24.GetWave(Channel.CH2);
            if (waveform1 == null)
                return;

            if (waveform2 == null)
                return;

            // Drawing is handed to the UI thread through the Dispatcher. The capture may have been
            // stopped before this runs, in which case nothing is drawn.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                //各種コミット完了後に実施する処理
                if (_adm24 == null)
                    return;

                _oscScreen.Lock();
                _oscScreen.DrawWaveform(waveform1, adm24.CodeToVoltage, waveform2, adm24.CodeToVoltage, adm24.IndexToTime);
                _oscScreen.DrawGrid();
                _oscScreen.Unlock();

                // Single mode ends after one trace. Continuous mode rebuilds settings so slider
                // changes made since the last start apply to the next capture.
                if(_singleMode)//1回のみ実行するならStopしておく
                    TerminateADM2();
                else
                {
                    _adm24.Settings = _oscSettings.CreateADM24Settings(_oscScreen.ScreenWidth, _oscScreen.TimePerPixel);
                    _adm24.Start();
                }
            }));
        }

        /// <summary>
        /// Makes a bitmap matching gridImgScreen at the current DPI, shows it in imgScreen and
        /// draws the empty grid.
        /// </summary>
        private void CreateNewOscilloscopeScreen()
        {
            double dpi_x, dpi_y;
            GetDPI(out dpi_x, out dpi_y);
            imgScreen.Source = _oscScreen.CreateNewOscilloscopeBitmap((int)gridImgScreen.ActualWidth, (int)gridImgScreen.ActualHeight, dpi_x, dpi_y);
            _oscScreen.Lock();
            _oscScreen.Clear();
            _oscScreen.DrawGrid();
            _oscScreen.Unlock();
        }

        /// <summary>
        /// Starts from 96 and scales by the device transform, so 150% display scaling (M11 = 1.5)
        /// gives 144. With no presentation source yet, it stays at 96.
        /// </summary>
        private void GetDPI(out double dpi_x, out double dpi_y)
        {
            dpi_x = 96.0;
            dpi_y = 96.0;

            PresentationSource source = PresentationSource.FromVisual(this);

            if (source != null && source.CompositionTarget != null)
            {
                dpi_x *= source.CompositionTarget.TransformToDevice.M11;
                dpi_y *= source.CompositionTarget.TransformToDevice.M22;
            }
        }

        /// <summary>
        /// The gain select is 0 or 1 for the first two radio buttons, and 2 when neither of them is
        /// checked.
        /// </summary>
        private void Ch1InputChange()
        {
            byte pga_x10 = (byte)(chkCh1ATTN.IsChecked.Value ? 1 : 0);
            byte inmod_ac = (byte)(chkCh1ACIN.IsChecked.Value ? 1 : 0);
            byte gainSel = (byte)(selCh1GAIN0.IsChecked.Value ? 0 : (selCh1GAIN1.IsChecked.Value ? 1 : 2));
            _adm24.Ad_Input_set((byte)Channel.CH1, pga_x10, inmod_ac, gainSel);
        }

        private void Ch2InputChange()
        {
            byte pga_x10 = (byte)(chkCh2ATTN.IsChecked.Value ? 1 : 0);
            byte inmod_ac = (byte)(chkCh2ACIN.IsChecked.Value ? 1 : 0);
            byte gainSel = (byte)(selCh2GAIN0.IsChecked.Value ? 0 : (selCh2GAIN1.IsChecked.Value ? 1 : 2));
            _adm24.Ad_Input_set((byte)Channel.CH2, pga_x10, inmod_ac, gainSel);
        }

        /// <summary>
        /// Applies an input change at once only while capturing; otherwise btnStart_Click reads the
        /// controls at the next start.
        /// </summary>
        private void hCh1InputChange(object sender, RoutedEventArgs e)
        {
            if (_adm24 != null)
                Ch1InputChange();
        }

        private void hCh2InputChange(object sender, RoutedEventArgs e)
        {
            if (_adm24 != null)
                Ch2InputChange();
        }
        
        /// <summary>
        /// Recomputes both the trigger mode and the trigger channel. Ch2 is chosen whenever
        /// TriggerCh1Sel is false, including when the instant trigger is selected.
        /// </summary>
        private void TrgCh_Checked(object sender, RoutedEventArgs e)
        {
            if (_adm24 != null)
            {
                if(_oscSettings.TriggerInstSel)
                    _adm24.Settings.TriggerSelect = TriggerSelect.Soft;
                else if (_oscSettings.TriggerWithFallingEdge)
                    _adm24.Settings.TriggerSelect = TriggerSelect.AnDwnEdge;
                else
                    _adm24.Settings.TriggerSelect = TriggerSelect.AnUpEdge;

                _adm24.Settings.TriggerChSelect = _oscSettings.TriggerCh1Sel ? TriggerCh.ch1 : TriggerCh.ch2;
                _adm24.RequestToReloadSettings();
            }
        }
    }
}
