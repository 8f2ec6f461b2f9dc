/*
 * Binding converter that formats a long byte count as a size string in parentheses, in KB, or in
 * MB once the count reaches 1024 KB, always with two decimals; converting back is not supported.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace MELSARIX.ExamApp.Mobile.Converters
{
    public class BytesToSizeStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return string.Empty;
            }

            // Any other non-null value, even a boxed int, throws here instead of being converted.
            if (!(value is long))
            {
                throw new ArgumentException("Parameter value has to be of type long.");
            }

            long bytes = (long)value;

            double convertedKilobytes = ConvertBytesToSizeUnit(bytes, SizeUnits.KiloByte);

            // For example, 1572864 bytes is 1536 KB, so it shows "(1.50 MB)", while 512000 bytes
            // shows "(500.00 KB)".
            if (convertedKilobytes >= 1024)
            {
                double convertedMegabytes = ConvertBytesToSizeUnit(bytes, SizeUnits.MegaByte);
    
                return $"({convertedMegabytes:0.00} MB)";
            }
            else
            {
                return $"({convertedKilobytes:0.00} KB)";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private double ConvertBytesToSizeUnit(long value, SizeUnits unit)
        {
            // The enum's ordinal is the power of 1024, so Byte divides by 1, KiloByte by 1024 and
            // MegaByte by 1048576.
            return value / Math.Pow(1024, (long)unit);
        }

        private enum SizeUnits
        {
            Byte,
            KiloByte,
            MegaByte
        }
    }
}
