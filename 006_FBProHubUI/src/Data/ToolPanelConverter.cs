using System;
using System.Windows.Data;

namespace FBProHubUI.Data
{
  /// <summary>
  /// Converter for binding a FBToolPanelItem enumeration to a bool
  /// </summary>
  public class ToolPanelConverter : IValueConverter
  {
    /// <summary>
    /// Convert from FBToolPanelItem to boolean.
    /// </summary>
    public object Convert( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
    {
      // The enum name is matched against the string parameter, ignoring case, so each button
      // checks itself when its panel is selected. A null value throws.
      return value.ToString().Equals( parameter as string, StringComparison.InvariantCultureIgnoreCase );
    }

    /// <summary>
    /// Convert from boolean to FBToolPanelItem.
    /// </summary>
    public object ConvertBack( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
    {
      // Unchecking any button falls back to Home.
      if( !( bool )value )
        return FBToolPanelItem.Home;

      // The parameter must exactly name an enum member, or Parse throws.
      return Enum.Parse( typeof( FBToolPanelItem ), parameter as string );
    }
  }
}
