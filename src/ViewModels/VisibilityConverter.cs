/*
 * Turns a bound bool into Visibility for XAML bindings; works one way only.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace SdaWindowsClient.ViewModels
{
  // convert a bool to Visibility

  public class VisibilityConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter,
                          System.Globalization.CultureInfo culture)
    {
      // A null value leaves the element visible.
      if (value == null)
        return Visibility.Visible;
      // False collapses the element, so it takes no layout space.
      return (bool)value ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter,
                              System.Globalization.CultureInfo culture)
    {
      return null;
    }
  }
}
