/*
 * Maps dial positions to stepped decade values and formats them as WPF binding labels for volts
 * and time per division. LogDial.Convert supplies the value, CnvSupports.RangeRate applies range
 * flags to the voltage label, and OscilloscopeScreen uses the same Convert to size its pixels.
 */
using System;
using System.Text;

namespace SyvaRex {
    public static class LogDial {
        static double[] _table = {1, 1.25, 1.5, 2, 2.5, 3, 4, 5, 6, 8, 10};

        /// <summary>
        /// Each full 10 of the truncated dial multiplies by 10 and the remainder picks a step
        /// within the decade; e.g. 23 gives 10·10·2 = 200, and 0 or any negative value gives 1.
        /// </summary>
        public static double Convert(double _dial) {
            int dial = (int)_dial;
            double v = 1;
            while (dial > 0) {
                if (dial >= 10) {
                    v *= _table[10];
                    dial -= 10;
                }
                else {
                    v *= _table[dial];
                    dial = 0;
                }
            }
            return v;
        }
    }

    public static class CnvSupports {
        /// <summary>
        /// Reads four nullable flags starting at value[idx]; the first multiplies by 10, the third
        /// divides by 3, and otherwise the fourth divides by 10; e.g. first and third set gives
        /// 10/3.
        /// </summary>
        public static double RangeRate(object[] value, int idx) {
            double scale = 1;
            bool? x1 = (bool?)value[idx++], x10 = (bool?)value[idx++], x30 = (bool?)value[idx++], x100 = (bool?)value[idx++];
            if (x1 == true)
                scale *= 10;
            if (x30 == true)
                scale /= 3;
            else {
                if (x100 == true)
                    scale /= 10;
            }
            return scale;
        }
    }

    public class LogDialConverter_mVDiv : System.Windows.Data.IMultiValueConverter {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            double d = LogDial.Convert((double)values[0]);
            // values[0] is the dial and values[1..4] are the range flags; e.g. dial 15 with the
            // first flag gives 3·10 = 30 mV, shown as "30.0 mV/DIV", while 1500 would show as "1.5
            // V/DIV".
            d *= CnvSupports.RangeRate(values, 1);

            if (Math.Abs(d) < 1000)
                return d.ToString("0.0") + " mV/DIV";
            else
                return (d / 1000).ToString("0.0") + " V/DIV";
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotSupportedException();
        }
    }


    [System.Windows.Data.ValueConversion(typeof(double), typeof(string))]
    public class LogDialConverter_usDiv : System.Windows.Data.IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // The dial value is read as microseconds; e.g. dial 30 gives 1000, shown as "1
            // ms/DIV".
            double d = LogDial.Convert((double)value);
            if (Math.Abs(d) < 1000)
                return d.ToString() + " μs/DIV";
            else if (Math.Abs(d) < 1000 * 1000)
                return (d / 1000).ToString() + " ms/DIV";
            else
                return (d / 1000 / 1000).ToString() + " s/DIV";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotSupportedException();
        }
    }
}
