/*
 * Builds the trigger-level label for a multi-binding: the raw level, the Ch1 and Ch2
 * trigger-source flags, then range inputs that CnvSupports.RangeRate reads from index 3 for Ch1
 * and index 7 for Ch2.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace SyvaRex
{
  public class TriggerLevelConverter : IMultiValueConverter
  {
    public object Convert(object[] value, Type targetType,
                          object parameter, CultureInfo culture)
    {
      // The raw level is scaled linearly so that 8388608 maps to 1.2; for example, 4194304 gives
      // 0.6 before the channel's range factor is applied.
      double trigLev = (double)value[0] / 8388608.0 * 1.2;
      bool? ch1Sel = (bool?)value[1];
      bool? ch2Sel = (bool?)value[2];

      // Ch1 is checked first, so Ch1 wins if both flags are true.
      if (ch1Sel == true)
      {
        trigLev *= CnvSupports.RangeRate(value, 3);
        // Magnitudes under 1 are shown in millivolts, so 0.6 reads "Ch1 600.0 mV" and -1.5 reads
        // "Ch1 -1.5 V".
        return Math.Abs(trigLev) < 1.0 ? "Ch1 " + (trigLev * 1000.0).ToString("0.0") + " mV" : "Ch1 " + trigLev.ToString("0.0") + " V";
      }
      if (ch2Sel == true)
      {
        trigLev *= CnvSupports.RangeRate(value, 7);
        return Math.Abs(trigLev) < 1.0 ? "Ch2 " + (trigLev * 1000.0).ToString("0.0") + " mV" : "Ch2 " + trigLev.ToString("0.0") + " V";
      }

      // Returned when neither flag is true, including when both are null.
      return "----";
    }

    public object[] ConvertBack(object value, Type[] targetType,
                                object parameter, CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }
}
