using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using System.Globalization;

namespace SdaWindowsClient.ViewModels
{
  /// <summary>
  /// Convert, ConvertBack and Validate share one port table and one parse path, so display, input
  /// and validation agree.
  /// </summary>
  [ValueConversion(typeof(ushort), typeof(string))]
  public class TcpPortConverter : ValidationRule, IValueConverter
  {
    public struct TcpPortWithDisplayName
    {
      public ushort IpPort;
      public string Name;

      public TcpPortWithDisplayName(ushort port, string name)
      {
        IpPort = port;
        Name = name;
      }

      public override string ToString()
      {
        return string.Format("{0} ({1})", Name, IpPort);
      }
    }

    static readonly TcpPortWithDisplayName[] _wellKnownPorts = 
    {
      // see http://de.wikipedia.org/wiki/Liste_der_standardisierten_Ports
      
           new TcpPortWithDisplayName(80, "HTTP"),
           new TcpPortWithDisplayName(443, "HTTPS"),
           new TcpPortWithDisplayName(22, "SSH"),
           new TcpPortWithDisplayName(23, "Telnet"),
           new TcpPortWithDisplayName(3389, "RDP")
    };

    public static string GetTcpPortWellKnownList()
    {
      return string.Join(", ", _wellKnownPorts);
    }

    #region IValueConverter Members

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      string res = "1";  // return something valid even if value is null since this would be internallly overwritten!

      if (value != null)
      {
        // Throws if the value's text is not a number from 0 to 65535. Example: 443 gives "HTTPS
        // (443)", and 8080 gives "8080".
        ushort port = ushort.Parse(value.ToString());

        TcpPortWithDisplayName wellknownPort = _wellKnownPorts.FirstOrDefault(p => p.IpPort == port);
        // A default struct has IpPort 0, which marks "not found"; no table entry uses port 0.
        if (wellknownPort.IpPort != 0)
          res = wellknownPort.ToString();
        else
          res = port.ToString();
      }

      return res;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      ushort port = 1; // actual value if port is null or new row is not yet populated

      if (value is string)
      {
        string userInput = (string) value;
        // A failed TryParse sets port to 0. Text is then accepted only as a table name or in "Name
        // (port)" form, case-insensitively: "https" and "HTTPS (443)" both give 443.
        if (!ushort.TryParse(userInput, out port))
        {
          // if value cannot be interpreted as ushort only allow well known name or WellKnown(number) format

          var wellknownPort = _wellKnownPorts.FirstOrDefault(p => string.Compare(p.Name, userInput, true) == 0 || string.Compare(p.ToString(), userInput, true) == 0);
          if (wellknownPort.IpPort != 0)
            port = wellknownPort.IpPort;
        }
        else
        {
          // Forbid value zero in form of TcpPortValidationRule and set valid value here
          if (port == 0)
            port = 1;
        }
      }

      return port;
    }

    #endregion

    #region ValidationRule

    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
      // Valid when ConvertBack yields a non-zero port. Unknown text gives 0 and fails. Numeric "0"
      // becomes 1, and non-string input gives 1, so both pass.
      return new ValidationResult((ushort)ConvertBack(value, typeof (ushort), null, cultureInfo) != 0, null);
    }
    #endregion
  }

}
