using System;
using System.Windows.Data;
using System.Windows.Media;
using CSPhoneLib.Model;

namespace CSPhoneControls
{
    /// <summary>
    /// A phone status (PhoneStatusType or ExtendedPhoneStatusType, or its number) to the colour of
    /// its status bar.
    /// </summary>
    [ValueConversion(typeof(int), typeof(Brush))]
    public sealed class IntToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null status has no colour.
            if (value == null)
                return Brushes.Transparent;

            // Convert.ToInt32 also accepts an enum value or a numeric string; a value it cannot
            // convert throws.
            switch ((ExtendedPhoneStatusType)System.Convert.ToInt32(value))
            {
                case ExtendedPhoneStatusType.NotRegistered: return Brushes.Gray;
                case ExtendedPhoneStatusType.Busy: return Brushes.Red;
                case ExtendedPhoneStatusType.Available: return Brushes.Green;
                case ExtendedPhoneStatusType.Ringing: return Brushes.Orange;
                case ExtendedPhoneStatusType.DND: return Brushes.DarkRed;
                // Any other status, including an unknown number, is transparent.
                default: return Brushes.Transparent;
            }
        }

        /// <summary>
        /// One-way only; ConvertBack always gives null.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
