/*
 * Drives acquisition through ADM24 and the driver end to end, checking that CH1 and CH2 arrive
 * with the expected lengths and volt ranges. It also checks edge and instant triggers, a trigger
 * level changed while running, the CH1 input settings, and the errors that Open, Stop and Close
 * report. Each test builds a Scope, calls Start with OscilloscopeSettings, then blocks on Wave
 * until the WaveArrived handler has stopped the device and queued both channels.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using SyvaRex;
using Xunit;

// Acquisition through ADM24 and the device stand-in (stubs/), joined as MainWindow joins them.
// All in one class, so that xunit never runs two of them at once on the one simulated device.
public class ADM24Tests
{
    const int Width = 200;                 // 400 samples a cycle at 200 kHz
    const double TimePerPixel = 5e-6;

    // btnStart_Click and ADM2WaveArrived, less the window
    sealed class Scope : IDisposable
    {
        public readonly ADM24 Adm = new ADM24();
        readonly BlockingCollection<int[][]> _waves = new BlockingCollection<int[][]>();

        /// <summary>
        /// Every Scope opens device "0100" and sets both inputs before any Start, so a test's CH1
        /// settings are in place before acquisition begins.
        /// </summary>
        public Scope(byte ch1Sens = 0, byte ch1Couple = 0, byte ch1Gain = 0)
        {
            Adm.Open("0100");
            Adm.Ad_Input_set(0, ch1Sens, ch1Couple, ch1Gain);
            Adm.Ad_Input_set(1, 0, 0, 0);
            // The handler stops the device before reading the waves, so each Start yields at most
            // one queued pair of CH1 and CH2.
            Adm.WaveArrived += sender =>
            {
                ADM24 adm = (ADM24)sender;
                adm.Stop();
                _waves.Add(new[] { adm.GetWave(Channel.CH1), adm.GetWave(Channel.CH2) });
            };
        }

        public void Start(OscilloscopeSettings osc)
        {
            Adm.Settings = osc.CreateADM24Settings(Width, TimePerPixel);
            Adm.Start();
        }

        /// <summary>
        /// A null return means no wave arrived in time; the tests use it to show that a trigger
        /// never fired.
        /// </summary>
        public int[][] Wave(int milliseconds = 5000)
        {
            int[][] wave;
            return _waves.TryTake(out wave, milliseconds) ? wave : null;
        }

        public double[] Volts(int[] wave)
        {
            return wave.Select(code => Adm.CodeToVoltage(code, Channel.CH1)).ToArray();
        }

        public void Dispose()
        {
            Adm.Stop();
            Adm.Close();
        }
    }

    static int Code(double volts)
    {
        // Treats 1.2 V as the code 2^23, and the cast truncates toward zero: 0.4 V gives 2796202
        // and -0.1 V gives -699050.
        return (int)(volts / 1.2 * (1 << 23));
    }

    [Fact]
    public void Start_delivers_both_channels_again_and_again()
    {
        using (Scope scope = new Scope())
        {
            // Running two Start cycles on one Scope checks that the device can be started again
            // after the handler has stopped it.
            for (int cycle = 0; cycle < 2; cycle++)
            {
                scope.Start(new OscilloscopeSettings());
                int[][] wave = scope.Wave();
                Assert.NotNull(wave);
                Assert.Equal(scope.Adm.Settings.CycleLength, wave[0].Length);
                Assert.Equal(scope.Adm.Settings.CycleLength, wave[1].Length);
                Assert.Equal(0.7, scope.Volts(wave[0]).Max(), 2);
                Assert.Equal(-0.3, scope.Volts(wave[0]).Min(), 2);
                Assert.Equal(0.3, scope.Volts(wave[1]).Max(), 2);
                // The sample at the pretrigger index is time zero, so earlier samples come before
                // the trigger.
                Assert.Equal(0.0, scope.Adm.IndexToTime((int)scope.Adm.Settings.PretriggerLength));
            }
        }
    }

    [Fact]
    public void Edge_trigger_puts_the_crossing_at_the_pretrigger_index()
    {
        using (Scope scope = new Scope())
        {
            scope.Start(new OscilloscopeSettings() { Trigger = Code(0.4) });
            int[] ch1 = scope.Wave()[0];
            int pre = (int)scope.Adm.Settings.PretriggerLength;
            // The sample just before the pretrigger index is below the level and the sample at it
            // is at or above the level, so the rising crossing lands exactly there.
            Assert.True(ch1[pre - 1] < Code(0.4) && ch1[pre] >= Code(0.4));

            scope.Start(new OscilloscopeSettings() { Trigger = Code(-0.1), TriggerWithFallingEdge = true, TriggerCh1Sel = false });
            int[] ch2 = scope.Wave()[1];
            Assert.True(ch2[pre - 1] >= Code(-0.1) && ch2[pre] < Code(-0.1));
        }
    }

    [Fact]
    public void A_new_trigger_level_takes_effect_while_running()
    {
        using (Scope scope = new Scope())
        {
            scope.Start(new OscilloscopeSettings() { Trigger = Code(1.0) });
            // CH1 peaks at about 0.7 V, so a 1.0 V level never fires, and 200 ms with no wave
            // proves the trigger waits.
            Assert.Null(scope.Wave(200));

            // as sld_ValueChanged does for sldTrigger
            scope.Adm.Settings.ThresholdLevel = Code(0.4);
            // The new level is applied to the running acquisition without calling Start again.
            scope.Adm.RequestToReloadSettings();
            int[] ch1 = scope.Wave()[0];
            int pre = (int)scope.Adm.Settings.PretriggerLength;
            Assert.True(ch1[pre - 1] < Code(0.4) && ch1[pre] >= Code(0.4));
        }
    }

    [Fact]
    public void Instant_trigger_delivers_without_a_crossing()
    {
        using (Scope scope = new Scope())
        {
            // Instant trigger selects a soft trigger, so a wave arrives even though the 1.0 V
            // level is never crossed.
            scope.Start(new OscilloscopeSettings() { Trigger = Code(1.0), TriggerInstSel = true });
            Assert.NotNull(scope.Wave());
        }
    }

    [Fact]
    public void Channel_input_shapes_the_wave()
    {
        // x10 attenuator, AC, gain: CH1's highest and lowest volts at the converter
        var cases = new[] {
            new { Sens = (byte)0, Couple = (byte)0, Gain = (byte)1, Max = 1.2, Min = -0.9 },
            new { Sens = (byte)1, Couple = (byte)0, Gain = (byte)0, Max = 0.07, Min = -0.03 },
            new { Sens = (byte)0, Couple = (byte)1, Gain = (byte)0, Max = 0.5, Min = -0.5 },
        };
        foreach (var c in cases)
            using (Scope scope = new Scope(c.Sens, c.Couple, c.Gain))
            {
                scope.Start(new OscilloscopeSettings() { TriggerInstSel = true });
                double[] ch1 = scope.Volts(scope.Wave()[0]);
                Assert.Equal(c.Max, ch1.Max(), 2);
                Assert.Equal(c.Min, ch1.Min(), 2);
            }
    }

    [Fact]
    public void A_driver_error_while_sampling_reaches_Stop()
    {
        // This Scope is not in a using block, because Dispose calls Stop and this test expects
        // Stop to throw IOException.
        Scope scope = new Scope();
        scope.Start(new OscilloscopeSettings() { Trigger = Code(1.0) });   // never triggers
        // Closes the device under the open ADM24, so a trigger that never comes leaves the driver
        // error to be reported by Stop.
        ADM24Driver.Close("0100");   // the device is lost: Smpl_Status fails
        Assert.Null(scope.Wave(200));
        Assert.Throws<IOException>(() => scope.Adm.Stop());
    }

    [Fact]
    public void A_device_that_is_not_connected_fails_to_open_and_closes_with_an_error()
    {
        ADM24 adm = new ADM24();
        Assert.Throws<IOException>(() => adm.Open("0200"));
        // Stop returns normally here even though Open failed, while Close still throws.
        adm.Stop();   // swallows the driver's error, as TerminateADM2 needs
        Assert.Throws<IOException>(() => adm.Close());
    }
}
