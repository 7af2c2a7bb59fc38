/*
 * Reads and writes typed values under a shared base registry key, optionally inside a named
 * subkey. DateTime values are stored as round-trip "O" strings and parsed back; other types go
 * through the registry as stored and are converted to the requested type.
 */
using System;
using Microsoft.Win32;

namespace Sollaza
{
  internal static class RegistrySettings
  {
    /// <summary>
    /// Must be set before any call; ProductUpdateWatcher's static constructor sets it.
    /// </summary>
    public static RegistryKey BaseKey;

    public static T GetValue<T>(string valueName, T defaultValue)
    {
      return GetValue(null, valueName, defaultValue);
    }

    // support DateTime
    public static T GetValue<T>(string qualifier, string valueName, T defaultValue)
    {
      // The default date is formatted too, so a missing value parses back to the same default,
      // e.g. DateTime.MinValue.
      if (typeof(T) == typeof(DateTime))
      {
        var defaultDate = (DateTime)(object)defaultValue;
        var date = GetValue(qualifier, valueName, defaultDate.ToString("O"));
        return (T)(object)DateTime.Parse(date, null, System.Globalization.DateTimeStyles.RoundtripKind);
      }

      RegistryKey key = null;
      if (!string.IsNullOrEmpty(qualifier))
      {
        // Opened read-only; a missing subkey yields the default without creating the key.
        key = BaseKey.OpenSubKey(qualifier);
        if (key == null) return defaultValue;
      }

      try
      {
        var result = (key ?? BaseKey).GetValue(valueName, defaultValue);
        // The registry keeps types such as bool and long as strings, so the value is converted back to T.
        return (T)Convert.ChangeType(result, typeof(T));
      }
      finally
      {
        if (key != null) key.Close();
      }
    }

    public static void SetValue<T>(string valueName, T value)
    {
      SetValue(null, valueName, value);
    }

    // support DateTime
    public static void SetValue<T>(string qualifier, string valueName, T value)
    {
      if (typeof(T) == typeof(DateTime))
      {
        var date = (DateTime)(object)value;
        SetValue(qualifier, valueName, date.ToString("O"));
        return;
      }

      RegistryKey key = null;
      if (!string.IsNullOrEmpty(qualifier))
      {
        // Creates the subkey when missing, so the first write for a product sets up its key.
        key = BaseKey.CreateSubKey(qualifier, RegistryKeyPermissionCheck.ReadWriteSubTree);
      }
      try
      {
        (key ?? BaseKey).SetValue(valueName, value);
      }
      finally
      {
        if (key != null) key.Close();
      }
    }
  }
}
