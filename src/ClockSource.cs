/*
 * Byte-backed clock choice: sixteen internal-rate entries numbered 0 to 15, then four
 * external-division entries numbered 16 to 19; OscilloscopeSettings always picks Int200k.
 */
namespace SyvaRex
{
    public enum ClockSource : byte
    {
        Int512k = 0,
        Int256k = 1,
        Int128k = 2,
        Int64k = 3,
        Int400k = 4,
        Int200k = 5,
        Int100k = 6,
        Int50k = 7,
        Int352_865k = 8,
        Int176_432k = 9,
        Int88_2162k = 10,
        Int44_1081k = 11,
        Int384k = 12,
        Int192k = 13,
        Int96k = 14,
        Int48k = 15,
        ExtDiv32 = 16,
        ExtDiv64 = 17,
        ExtDiv128 = 18,
        ExtDiv256 = 19,
    }
}
