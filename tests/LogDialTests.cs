using SyvaRex;
using Xunit;

// The scales of the screen and of the Volts/Div, Secs/Div and trigger-level readouts
public class LogDialTests
{
    [Fact]
    public void Dial_steps_multiply_by_ten_every_ten()
    {
        // Twenty steps up from 3 multiply by 100: 2 becomes 200.
        Assert.Equal(2.0, LogDial.Convert(3));
        Assert.Equal(200.0, LogDial.Convert(23));
    }

    [Fact]
    public void Range_rate_follows_x10_and_gain()
    {
        // value[idx..]: x10 attenuator, Gain 0, Gain 1, Gain 2, as the readouts bind them
        Assert.Equal(1.0, CnvSupports.RangeRate(new object[] { 0.0, false, true, false, false }, 1));
        Assert.Equal(10.0, CnvSupports.RangeRate(new object[] { 0.0, true, true, false, false }, 1));
        Assert.Equal(1.0 / 3, CnvSupports.RangeRate(new object[] { 0.0, false, false, true, false }, 1));
        // Gain 1 divides by 3 and Gain 2 by 10.
        Assert.Equal(0.1, CnvSupports.RangeRate(new object[] { 0.0, false, false, false, true }, 1));
        // x10 and Gain 2 cancel.
        Assert.Equal(1.0, CnvSupports.RangeRate(new object[] { 0.0, true, false, false, true }, 1));
    }
}
