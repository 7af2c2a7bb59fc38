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
      var qualifier = Guid.NewGuid().ToString("B") + @"\ProductUpdates";

      var nextCheckTime = DateTime.Now.AddDays(7.0);
      RegistrySettings.SetValue(qualifier, "NextCheckTime", nextCheckTime);
      Assert.Equal(nextCheckTime, RegistrySettings.GetValue(qualifier, "NextCheckTime", DateTime.MinValue));

      var missing = Guid.NewGuid().ToString("B") + @"\ProductUpdates";
      Assert.Equal(DateTime.MinValue, RegistrySettings.GetValue(missing, "NextCheckTime", DateTime.MinValue));
      Assert.Null(RegistrySettings.BaseKey.OpenSubKey(missing));

      RegistrySettings.SetValue(missing, "LastFoundVersion", "Product 2.0");
      Assert.Equal("Product 2.0", RegistrySettings.GetValue(missing, "LastFoundVersion", ""));
    }
  }
}
