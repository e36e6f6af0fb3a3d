using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Garberia.CodeLens2Gpt.CodeLensVS.UI.Converter
{
    /// <summary>
    /// Puts the converter parameter before the text.
    /// </summary>
    public class StringPrefixValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => $"{parameter}{value}";
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Shows only the file name of a path, so the panel does not show where the user's files are.
    /// </summary>
    public class PrivacyValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is string path ? Path.GetFileName(path) : value;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// The opposite of PrivacyValueConverter: shows the whole path.
    /// </summary>
    public class ReversePrivacyValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is string path ? Path.GetFullPath(path) : value;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Shows the progress text only when the progress option is on.
    /// </summary>
    public class DisplayProgressValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is true ? Visibility.Visible : Visibility.Collapsed;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value is Visibility v && v == Visibility.Visible;
    }

    /// <summary>
    /// Loads a prompt's icon from this assembly's resources.
    /// </summary>
    public class InstructionIconValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is string path ? new BitmapImage(new Uri("pack://application:,,,/Garberia.CodeLens2Gpt.CodeLensVS.UI;component/" + path)) : null;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Turns written "\n" escapes into line breaks.
    /// </summary>
    public class NewLikeValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => (value as string)?.Replace("\\n", Environment.NewLine) ?? value;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => (value as string)?.Replace(Environment.NewLine, "\\n") ?? value;
    }
}
