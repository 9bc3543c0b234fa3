/*
 * Drives one ADM24 device through the static driver wrapper and turns its sample stream into
 * fixed-length waves for each channel. Open binds the serial number. Start programs clock, trigger
 * and sampling from Settings, then launches a background task that polls both channels every 10 ms
 * and appends the samples to two growing lists. Once a WaveArrived handler exists and both lists
 * hold more than CycleLength samples, the task raises the event once and ends. Callers then take
 * CycleLength-sample slices with GetWave, and Stop cancels the task and rethrows any error the
 * task caught.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SyvaRex {
    class ADM24 {
        #region フィールド変数
        /// <summary>
        /// Serial number passed to every driver call; it holds "0" until Open replaces it.
        /// </summary>
        string _sn;
        public ADM24Settings Settings { get; set; }
        /// <summary>
        /// Sample queues, one per channel, filled by the polling task and drained from the front by
        /// GetWave; both sides lock the list while changing it.
        /// </summary>
        List<int> _ch1Buff, _ch2Buff;
        /// <summary>
        /// Set true by Start before the task launches and cleared by the task on each of its exit
        /// paths; Stop waits on it.
        /// </summary>
        bool _running;
        CancellationTokenSource _cts;
        /// <summary>
        /// Scratch buffer shared by both channels: each read lands here first, then the count
        /// actually read is appended to the matching list.
        /// </summary>
        int[] _readBuff;
        /// <summary>
        /// Checked at the top of each polling iteration, which then reruns the full device setup
        /// with the current Settings.
        /// </summary>
        bool _requestToReloadSettings;
        /// <summary>
        /// Exception caught by the polling task, kept until Stop rethrows it.
        /// </summary>
        Exception _samplingError;
        /// <summary>
        /// 2^25 = 33,554,432 ints, the most samples a single read asks for.
        /// </summary>
        const int BUFF_SIZE = 1 << 25;
        #endregion

        #region デリゲートとイベント
        public delegate void WaveArrivedEventhandler(object sender);
        /// <summary>
        /// Raised on the polling task's thread, not the caller's.
        /// </summary>
        public event WaveArrivedEventhandler WaveArrived;
        #endregion


        #region コンストラクタ
        public ADM24() {
            _sn = "0";
            _ch1Buff = new List<int>();
            _ch2Buff = new List<int>();
            _readBuff = new int[BUFF_SIZE];
        }
        #endregion

        #region オープン モードを変えたりするときに使う．たぶん使われない．
        // シリアルナンバーを指定してオープン
        public void Open(string sn) {
            ADM24Driver.Open(_sn = sn);
            ADM24Driver.SyncMode(_sn, 0);
        }

        // 設定を更新
        public void RequestToReloadSettings() {
            _requestToReloadSettings = true;
        }
        #endregion

        #region 入力アンプ設定
        // 入力ゲインの設定
        public void Ad_Input_set(byte Ch, byte Sens, byte Couple, byte Gain) {
            // When idle, the current channel setup is read back and the write is skipped if all
            // three values already match; while sampling it is written unconditionally.
            if (!_running) {
                byte cSens, cCouple, cGain;
                ADM24Driver.Ad_InputChk(_sn, Ch, out cSens, out cCouple, out cGain);
                if (cSens == Sens && cCouple == Couple && cGain == Gain)
                    return;
            }
            ADM24Driver.Ad_Input(_sn, Ch, Sens, Couple, Gain);
        }
        #endregion

        #region 以下，サンプリングループ関連
        // サンプリング開始
        public void Start() {
            if (Settings == null)
                throw new ArgumentNullException("プロパティADM2::Settingsがnullです．ADM2::Start()は内部でADM2::Settingsを参照します．");

            // Any pending reload is dropped because the setup below already uses the current
            // Settings.
            _requestToReloadSettings = false;
            // The device is halted and old samples discarded so the clock, trigger and start calls
            // below begin from a clean state.
            ADM24Driver.Smpl_Stop(_sn);
            _ch1Buff.Clear();
            _ch2Buff.Clear();

            ADM24Driver.Ad_IntClock(_sn, (byte)Settings.ClockSource, Settings.ClockDivisionRatio, Settings.Filter);
            ADM24Driver.SyncAdj(_sn, 2);
            ADM24Driver.Smpl_TrgLevel(_sn, (byte)Settings.TriggerSelect, (byte)Settings.TriggerChSelect, Settings.ThresholdLevel, Settings.ThresholdDeadZone);
            ADM24Driver.Smpl_Start(_sn, Settings.PretriggerLength, (byte)Settings.FetchedChannel);
            if (Settings.TriggerSelect == TriggerSelect.Soft)
                ADM24Driver.Smpl_SoftTrigger(_sn);

            // Replaces the previous token source so the new task captures a fresh token.
            if (_cts != null)
                _cts.Dispose();
            _cts = new CancellationTokenSource();
            CancellationToken token = _cts.Token;
            _running = true;
            Task.Factory.StartNew(() => {
                uint readBuffLen = BUFF_SIZE;
                try {
                    do {
                        token.ThrowIfCancellationRequested();

                        #region リロードリクエストがあった場合
                        // Same sequence as Start, so changed Settings take effect without
                        // restarting the task; samples queued under the old settings are dropped.
                        if (_requestToReloadSettings) {
                            _requestToReloadSettings = false;
                            ADM24Driver.Smpl_Stop(_sn);
                            _ch1Buff.Clear();
                            _ch2Buff.Clear();

                            ADM24Driver.Ad_IntClock(_sn, (byte)Settings.ClockSource, Settings.ClockDivisionRatio, Settings.Filter);
                            ADM24Driver.SyncAdj(_sn, 2);
                            ADM24Driver.Smpl_TrgLevel(_sn, (byte)Settings.TriggerSelect, (byte)Settings.TriggerChSelect, Settings.ThresholdLevel, Settings.ThresholdDeadZone);
                            ADM24Driver.Smpl_Start(_sn, Settings.PretriggerLength, (byte)Settings.FetchedChannel);
                            if (Settings.TriggerSelect == TriggerSelect.Soft)
                                ADM24Driver.Smpl_SoftTrigger(_sn);
                        }
                        #endregion

                        // The 10 ms pause sets the polling rate; cancellation is only seen at the
                        // top of an iteration, so Stop may wait for one more sleep and read.
                        Thread.Sleep(10);
                        // Reset because Smpl_Data overwrote it with the count actually read; on
                        // input it is the capacity requested.
                        readBuffLen = BUFF_SIZE;
                        byte status; uint dataLength;
                        #region CH1
                        ADM24Driver.Smpl_Status(_sn, (byte)Channel.CH1, out status, out dataLength);
                        // Reads only when the reported status is 3 or more, asking for dataLength
                        // samples capped at BUFF_SIZE; e.g. dataLength 5000 requests 5000, and
                        // readBuffLen comes back as the count to append.
                        if (status >= 3) {
                            if (dataLength < BUFF_SIZE)
                                readBuffLen = dataLength;
                            ADM24Driver.Smpl_Data(_sn, (byte)Channel.CH1, _readBuff, ref readBuffLen);
                            if (readBuffLen > 0)
                                lock (_ch1Buff) {
                                    for (int i = 0; i < readBuffLen; i++)
                                        _ch1Buff.Add(_readBuff[i]);
                                }
                        }
                        #endregion

                        readBuffLen = BUFF_SIZE;
                        #region CH2
                        ADM24Driver.Smpl_Status(_sn, (byte)Channel.CH2, out status, out dataLength);
                        if (status >= 3) {
                            if (dataLength < BUFF_SIZE)
                                readBuffLen = dataLength;
                            ADM24Driver.Smpl_Data(_sn, (byte)Channel.CH2, _readBuff, ref readBuffLen);
                            if (readBuffLen > 0)
                                lock (_ch2Buff) {
                                    for (int i = 0; i < readBuffLen; i++)
                                        _ch2Buff.Add(_readBuff[i]);
                                }
                        }
                        #endregion
                    } while (WaveArrived == null || (!(_ch1Buff.Count > Settings.CycleLength && _ch2Buff.Count > Settings.CycleLength)));
                    // Reached only with a subscribed handler and more than CycleLength samples in
                    // each list, e.g. CycleLength 1000 needs 1001 in both; clearing _running first
                    // lets a Stop called from the handler return without waiting, and the task
                    // ends after the event.
                    _running = false;
                    WaveArrived.Invoke(this);
                }
                catch (OperationCanceledException) {
                    // Cancellation from Stop just ends the task.
                    _running = false;
                }
                catch (Exception e) {
                    // Any other failure ends the task and is kept for Stop to rethrow.
                    _samplingError = e;
                    _running = false;
                }
            });
        }

        // サンプリング中止
        // サンプリング中に起きた例外はここで投げる
        public void Stop() {
            // Cancel, then wait in 33 ms steps for the task to clear _running; if Start never ran,
            // _running is false and this returns at once.
            if (_cts != null)
                _cts.Cancel();
            while (_running) {
                Thread.Sleep(33);
            }
            // The error is taken and cleared before stopping the device so it is thrown only once;
            // IOException or ArgumentException from Smpl_Stop, which covers every nonzero driver
            // code, is ignored.
            Exception samplingError = _samplingError;
            _samplingError = null;
            try {
                ADM24Driver.Smpl_Stop(_sn);
            }
            catch (System.IO.IOException) { }
            catch (ArgumentException) { }
            if (samplingError != null)
                throw samplingError;
        }
        #endregion

        // クローズ
        public void Close() {
            ADM24Driver.Close(_sn);
        }

        // データの取り出し
        // まだ来てなかったらnull
        public int[] GetWave(Channel ch) {
            // Returns the first CycleLength samples and removes them, or null when fewer are
            // queued or ch is neither channel; e.g. 2500 queued with CycleLength 1000 returns
            // samples 0 to 999 and leaves 1500.
            int cycleLength = Settings.CycleLength;
            int[] ret = null;
            switch (ch) {
            case Channel.CH1: {
                    if (cycleLength > _ch1Buff.Count)
                        ret = null;
                    else
                        lock (_ch1Buff) {
                            ret = _ch1Buff.GetRange(0, cycleLength).ToArray();
                            _ch1Buff.RemoveRange(0, cycleLength);
                        }
                    break;
                }
            case Channel.CH2: {
                    if (cycleLength > _ch2Buff.Count)
                        ret = null;
                    else
                        lock (_ch2Buff) {
                            ret = _ch2Buff.GetRange(0, cycleLength).ToArray();
                            _ch2Buff.RemoveRange(0, cycleLength);
                        }
                    break;
                }
            }
            return ret;
        }

        #region Utilities
        public double CodeToVoltage(int code, Channel ch) {
            // Scales a code by 1.2 / 2^23 whatever ch is; e.g. 4194304 (2^22) gives 0.6.
            return code * 1.2 / (1 << 23);
        }

        public double IndexToTime(int index) {
            // Seconds from the trigger point, at (divider+1)/200000 per sample counted from
            // PretriggerLength; e.g. divider 0, pretrigger 100, index 300 gives 200/200000 =
            // 0.001, and index 100 gives 0.
            return (Settings.ClockDivisionRatio + 1) / 200000.0 * (index - Settings.PretriggerLength);
        }
        #endregion
    }
}
