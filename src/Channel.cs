/*
 * Identifies the two input channels; MainWindow passes them to GetWave and casts them for
 * Ad_Input_set.
 */
namespace SyvaRex
{
    public enum Channel : byte
    {
        CH1 = 0,
        CH2 = 1,
    }
}
