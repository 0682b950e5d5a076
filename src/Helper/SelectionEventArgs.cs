/*
 * Two event argument types pass a configuration item to handlers, one adding the kind of change,
 * and a string extension reads configuration manager times.
 */
using System;
using CfgManagerLib;

namespace Helper
{
  public class SelectedItemEventArgs : EventArgs
  {
    public readonly ConfigurationItem Item;
    public readonly EChange Cause;

    public SelectedItemEventArgs(ConfigurationItem item, EChange cause)
    {
      Item = item;
      Cause = cause;
    }
  }

  public class SelectedValueEventArgs : EventArgs
  {
    public readonly ConfigurationItem Item;

    public SelectedValueEventArgs(ConfigurationItem item)
    {
      Item = item;
    }
  }

  public static class CfgStringExtensions
  {
    /// <summary>
    /// Reads a time as the configuration manager writes it; DateTime.MinValue when unparsable.
    /// </summary>
    public static DateTime ToDateTimeFromCM(this string text)
    {
      // Invariant culture keeps parsing independent of the machine's locale; a caller must test
      // for MinValue, since no exception signals bad text.
      DateTime time;
      if (DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out time))
        return time;
      return DateTime.MinValue;
    }
  }
}
