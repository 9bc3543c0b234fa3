/*
 * Holds the display and trigger values that the window binds to its controls, and turns them into
 * an ADM24Settings for each capture start or restart. CreateADM24Settings always uses the 200k
 * internal clock and continuous mode with both channels fetched. It then picks the sample count
 * and divider from the screen width and the time per pixel.
 */
namespace SyvaRex
{
    class OscilloscopeSettings
    {
        public int Intensity { get; set; }
        public int ScaleIllum { get; set; }
        public bool TriggerWithFallingEdge { get; set; }
        public int Trigger { get; set; }
        public bool TriggerCh1Sel { get; set; }
        public bool TriggerCh2Sel { get; set; }
        public bool TriggerInstSel { get; set; }
        public int Ch1VoltsPerDiv { get; set; }
        public int Ch1Offset { get; set; }
        public int Ch2VoltsPerDiv { get; set; }
        public int Ch2Offset { get; set; }
        public int SecsPerDiv { get; set; }
        public int HorizontalOffset { get; set; }

        /// <summary>
        /// Converts a percentage to a fraction, so the default 50 gives 0.5.
        /// </summary>
        public double ScaleIllumNorm { get { return ScaleIllum / 100.0; } }

        /// <summary>
        /// TriggerCh2Sel and TriggerInstSel stay false, so the defaults are a rising-edge trigger
        /// on Ch1.
        /// </summary>
        public OscilloscopeSettings()
        {
            Intensity = 128;
            ScaleIllum = 50;
            TriggerWithFallingEdge = false;
            Trigger = 0;
            TriggerCh1Sel = true;
            Ch1VoltsPerDiv = 20;
            Ch1Offset = 0;
            Ch2VoltsPerDiv = 20;
            Ch2Offset = 0;
            SecsPerDiv = 20;
            HorizontalOffset = 0;
        }

        public ADM24Settings CreateADM24Settings(int imageWidth, double timePerPixel)
        {
            ADM24Settings setting = new ADM24Settings();
            setting.ClockSource = ClockSource.Int200k;
            // Above 0.001 s per pixel, the divider stays at 0 and the sample count grows instead.
            // Exactly 0.001 takes the else branch.
            if (timePerPixel > 0.001)
            {
                setting.ClockDivisionRatio = 0;
                // Samples spanning the screen, doubled. For example, 500 pixels at 0.002 s each
                // gives 500 × 0.002 × 200000 = 200000, doubled to 400000 and kept since it is
                // under the 1048576 cap, with 200000 as pretrigger.
                setting.CycleLength = ((int)((imageWidth * timePerPixel * 200000) / (setting.ClockDivisionRatio + 1))) * 2;
                if (setting.CycleLength > 1048576)
                    setting.CycleLength = 1048576;
                // Half the cycle is pretrigger, so the trigger point falls mid-buffer.
                setting.PretriggerLength = ((uint)setting.CycleLength) / 2;
            }
            else
            {
                // At fine time scales, the cycle is fixed at twice the width, and the divider
                // stretches the sample period instead.
                setting.CycleLength = imageWidth * 2;
                setting.PretriggerLength = ((uint)setting.CycleLength) / 2;
                // For example, 0.0001 s per pixel gives 0.0001 × 200000 − 1 = 19. At 0.001 it
                // gives 199, which is capped to 127.
                setting.ClockDivisionRatio = (uint)((timePerPixel * 200000) - 1);
                if (setting.ClockDivisionRatio > 127)
                    setting.ClockDivisionRatio = 127;
            }
            setting.TriggerSelect = TriggerInstSel ? TriggerSelect.Soft
                : (TriggerWithFallingEdge ? TriggerSelect.AnDwnEdge : TriggerSelect.AnUpEdge);
            setting.TriggerChSelect = TriggerCh1Sel ? TriggerCh.ch1 : TriggerCh.ch2;
            setting.OperationMode = OperationMode.Continuance;
            setting.FetchedChannel = FetchedChannel.Both;
            setting.Filter = 0;
            setting.ThresholdDeadZone = 200000;
            // The trigger level goes to the device in the same raw units that MainWindow writes
            // from sldTrigger.
            setting.ThresholdLevel = Trigger;

            return setting;
        }
    } // class OscilloscopeSettings
} // namespace SyvaRex
