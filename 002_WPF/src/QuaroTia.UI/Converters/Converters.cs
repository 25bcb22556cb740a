/*
 * Binding value converters that turn a bool, a log level string, a deleted flag or a step number
 * into a brush for the UI, and one of them can return a caller-supplied string instead. They work
 * one way only: each ConvertBack returns DependencyProperty.UnsetValue or Binding.DoNothing rather
 * than a source value. BoolToColorConverter and LogLevelToColorConverter build a new brush on each
 * call, while the other two hand out static brushes shared by every binding.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace QuaroTia.UI.Converters
{
    public class BoolToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Anything that is not a boxed bool, null included, counts as false.
            bool isTrue = value is bool b && b;
            // A parameter such as "Yes|No" switches to string output: true gives "Yes" and false
            // gives "No". Segments after the second are ignored, and the Contains check guarantees
            // that parts[1] exists.
            if (parameter is string c && c.Contains("|"))
            {
                var parts = c.Split('|');
                return isTrue ? parts[0] : parts[1];
            }
            return isTrue
                ? new SolidColorBrush(Color.FromRgb(43, 87, 151))
                : new SolidColorBrush(Color.FromRgb(204, 204, 204));
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => System.Windows.DependencyProperty.UnsetValue;
    }

    public class LogLevelToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is string level)
            {
                // Matching ignores case through ToUpper, so "error" and "Error" both hit the first
                // case.
                switch (level.ToUpper())
                {
                    case "ERROR": return new SolidColorBrush(Color.FromRgb(231, 76, 60));
                    case "WARNING": return new SolidColorBrush(Color.FromRgb(243, 156, 18));
                    case "SUCCESS": return new SolidColorBrush(Color.FromRgb(39, 174, 96));
                    // Any other string, such as "INFO" or an empty one, gets this default brush.
                    default: return new SolidColorBrush(Color.FromRgb(52, 152, 219));
                }
            }
            // Non-string values, null included, fall back to white.
            return new SolidColorBrush(Colors.White);
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => System.Windows.Data.Binding.DoNothing;
    }

    public class DeletedFileColorConverter : IValueConverter
    {
        /// <summary>
        /// These brushes are created once and shared by every converted value.
        /// </summary>
        private static readonly SolidColorBrush Red       = new SolidColorBrush(Color.FromRgb(220, 38, 38));
        private static readonly SolidColorBrush Blue      = new SolidColorBrush(Color.FromRgb(37, 99, 235));
        private static readonly SolidColorBrush LtGray    = new SolidColorBrush(Color.FromRgb(226, 232, 240));
        private static readonly SolidColorBrush Dark      = new SolidColorBrush(Color.FromRgb(30, 41, 59));

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // value = file.IsDeleted (bool)
            if (value is bool isDeleted)
            {
                if (!isDeleted)
                    return LtGray;  // existing/good file

                // Deleted/carved/lost → BLUE solid color
                return Blue;
            }
            // Reached only when the value is not a bool, for example null.
            return Red;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => System.Windows.DependencyProperty.UnsetValue;
    }

    public class StepActiveConverter : IValueConverter
    {
        private static readonly SolidColorBrush Active   = new SolidColorBrush(Color.FromRgb(37, 99, 235));
        private static readonly SolidColorBrush Done     = new SolidColorBrush(Color.FromRgb(22, 163, 74));
        private static readonly SolidColorBrush Inactive = new SolidColorBrush(Color.FromRgb(203, 213, 225));

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The current step comes from the bound int and the target step from the parameter
            // text. For current step 3, parameter "2" yields Done, "3" yields Active and "4"
            // yields Inactive.
            if (value is int step && parameter != null && int.TryParse(parameter.ToString(), out int s))
            {
                if (step == s) return Active;
                if (step > s) return Done;
            }
            // A non-int value, a null parameter, or a parameter that does not parse as an int also
            // lands here.
            return Inactive;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => System.Windows.DependencyProperty.UnsetValue;
    }
}
