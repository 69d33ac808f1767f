using System;
using System.Windows.Data;
using SdaClientProtocolProxies;

namespace SdaWindowsClient.ViewModels
{
  // convert a typed connector id to a ServiceId

  public class ServiceIdConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter,
                          System.Globalization.CultureInfo culture)
    {
      return value == null ? string.Empty : value.ToString();
    }

    public object ConvertBack(object value, Type targetType, object parameter,
                              System.Globalization.CultureInfo culture)
    {
      // Text that is no valid id gives null, so quick connect asks for a valid id.
      var text = value as string;
      return ServiceId.IsValidId(text) ? new ServiceId(text) : null;
    }
  }
}
