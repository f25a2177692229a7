// Stand-in for the outside controls library's binding converter that subtracts the converter
// parameter from the bound number.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NationalInstruments.Controls
{
    /// <summary>Converts a number to the number minus the converter parameter (back: plus it).</summary>
    public class SubtractionConverter : IValueConverter
    {
        /// <inheritdoc />
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => Add(value, parameter, -1, targetType, culture);

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Add(value, parameter, 1, targetType, culture);

        private static object Add(object value, object parameter, int sign, Type targetType, CultureInfo culture)
        {
            if (value == null || value == DependencyProperty.UnsetValue)
            {
                return DependencyProperty.UnsetValue;
            }
            double result = System.Convert.ToDouble(value, culture) + sign * (parameter == null ? 0.0 : System.Convert.ToDouble(parameter, culture));
            if (double.IsNaN(result))
            {
                return DependencyProperty.UnsetValue;
            }
            return targetType == null || targetType == typeof(object) || targetType == typeof(double) ? result : System.Convert.ChangeType(result, targetType, culture);
        }
    }
}
