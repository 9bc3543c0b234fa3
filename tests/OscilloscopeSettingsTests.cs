/*
 * Checks how CreateADM24Settings turns a screen width in pixels and a time per pixel into the
 * clock source, clock division ratio, cycle length and pretrigger length, and how it maps the
 * edge, channel, level and instant choices to the trigger. In every case shown, the pretrigger is
 * half the cycle.
 */
using SyvaRex;
using Xunit;

// The timebase job: the screen's time per pixel into the device's sampling settings
public class OscilloscopeSettingsTests
{
    [Fact]
    public void Below_1ms_per_pixel_the_clock_is_divided_up_to_127()
    {
        ADM24Settings s = new OscilloscopeSettings().CreateADM24Settings(200, 0.00006103515625);
        Assert.Equal(ClockSource.Int200k, s.ClockSource);
        Assert.Equal(400, s.CycleLength);
        Assert.Equal(200u, s.PretriggerLength);
        Assert.Equal(11u, s.ClockDivisionRatio);

        // 0.0009765625 s per pixel is 2^-10 s, just under 1 ms, and it gives the largest ratio,
        // 127.
        Assert.Equal(127u, new OscilloscopeSettings().CreateADM24Settings(200, 0.0009765625).ClockDivisionRatio);
    }

    [Fact]
    public void Above_1ms_per_pixel_the_cycle_grows_up_to_1048576()
    {
        ADM24Settings s = new OscilloscopeSettings().CreateADM24Settings(256, 0.00390625);
        // 256 pixels at 0.00390625 s is 1 s of screen, which gives a 400000-sample cycle with no
        // clock division.
        Assert.Equal(0u, s.ClockDivisionRatio);
        Assert.Equal(400000, s.CycleLength);
        Assert.Equal(200000u, s.PretriggerLength);

        // 2048 pixels at 0.015625 s is 32 s of screen, and the cycle stops at 1048576, which is
        // 2^20.
        s = new OscilloscopeSettings().CreateADM24Settings(2048, 0.015625);
        Assert.Equal(1048576, s.CycleLength);
        Assert.Equal(524288u, s.PretriggerLength);
    }

    [Fact]
    public void The_trigger_follows_edge_source_and_level()
    {
        OscilloscopeSettings osc = new OscilloscopeSettings() { Trigger = 1234 };
        ADM24Settings s = osc.CreateADM24Settings(200, 0.001);
        Assert.Equal(TriggerSelect.AnUpEdge, s.TriggerSelect);
        Assert.Equal(TriggerCh.ch1, s.TriggerChSelect);
        Assert.Equal(1234, s.ThresholdLevel);

        osc.TriggerWithFallingEdge = true;
        osc.TriggerCh1Sel = false;
        s = osc.CreateADM24Settings(200, 0.001);
        Assert.Equal(TriggerSelect.AnDwnEdge, s.TriggerSelect);
        Assert.Equal(TriggerCh.ch2, s.TriggerChSelect);

        // Instant trigger gives Soft even while falling edge and CH2 are still set.
        osc.TriggerInstSel = true;
        Assert.Equal(TriggerSelect.Soft, osc.CreateADM24Settings(200, 0.001).TriggerSelect);
    }
}
