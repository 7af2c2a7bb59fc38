/*
 * Checks that RegistrySettings round-trips DateTime, bool, long and string values under a subkey
 * path, keeping DateTime kind, and that reading a missing key gives the default without creating
 * it, all in a Mono registry redirected to a random temp folder.
 */
using System;
using System.IO;
using Xunit;

namespace Sollaza.Tests
{
  public class SollazaTests
  {
    [Fact]
    public void RegistrySettingsKeepTheScheduleUnderTheWatchersBaseKey()
    {
      // Mono keeps HKLM under MONO_REGISTRY_PATH, read when the registry is first used.
      Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
      new ProductUpdateWatcher(Guid.NewGuid());
      // A random braced GUID, so no earlier run's values can be present.
      var qualifier = Guid.NewGuid().ToString("B") + @"\ProductUpdates";

      var nextCheckTime = DateTime.Now.AddDays(7.0);
      RegistrySettings.SetValue(qualifier, "NextCheckTime", nextCheckTime);
      Assert.Equal(nextCheckTime, RegistrySettings.GetValue(qualifier, "NextCheckTime", DateTime.MinValue));
      var utc = DateTime.UtcNow;
      RegistrySettings.SetValue(qualifier, "NextCheckTime", utc);
      // Assert.Equal on DateTime ignores Kind, so the UTC case is checked on its own.
      Assert.Equal(DateTimeKind.Utc, RegistrySettings.GetValue(qualifier, "NextCheckTime", DateTime.MinValue).Kind);
      RegistrySettings.SetValue(qualifier, "Enabled", true);
      Assert.True(RegistrySettings.GetValue(qualifier, "Enabled", false));
      // Five billion is above Int32.MaxValue, so this fails unless the full 64-bit value is kept.
      RegistrySettings.SetValue(qualifier, "Count", 5000000000L);
      Assert.Equal(5000000000L, RegistrySettings.GetValue(qualifier, "Count", 0L));

      var missing = Guid.NewGuid().ToString("B") + @"\ProductUpdates";
      Assert.Equal(DateTime.MinValue, RegistrySettings.GetValue(missing, "NextCheckTime", DateTime.MinValue));
      // Reading the missing value must not have created its key.
      Assert.Null(RegistrySettings.BaseKey.OpenSubKey(missing));

      RegistrySettings.SetValue(missing, "LastFoundVersion", "Product 2.0");
      Assert.Equal("Product 2.0", RegistrySettings.GetValue(missing, "LastFoundVersion", ""));
    }
  }
}
