/*
 * Looks up an installed Windows Installer product by its upgrade code through the Installer COM
 * automation object, and keeps its code, name, version, language and icon path.
 */
using System;

namespace Sollaza
{
	class ProductInformation
	{
    public readonly Guid UpgradeCode;
    public readonly Guid ProductCode;
    public readonly string ProductName;
    public readonly string ProductVersion;
    public readonly string ProductLanguage;
    public readonly string IconPath;

		/// <summary>
		/// Returns null when no installed product shares the upgrade code, so callers never see an
		/// instance whose ProductCode is Guid.Empty.
		/// </summary>
		public static ProductInformation FromUpgradeCode(Guid upgradeCode)
		{
			var product = new ProductInformation(upgradeCode);
			if (product.ProductCode == Guid.Empty)
				return null;
			return product;
		}

    private ProductInformation(Guid upgradeCode)
		{
			var msiType = Type.GetTypeFromProgID("WindowsInstaller.Installer");
      var msi = (WindowsInstaller.Installer)Activator.CreateInstance(msiType);
      try
      {
        // collect product information
        string productCode = null;
        // The "B" format gives the braced, hyphenated GUID string that Windows Installer expects;
        // only the first related product code is kept.
        var relatedProducts = msi.RelatedProducts[upgradeCode.ToString(@"B")];
        try
        {
          if (relatedProducts.Count > 0)
            productCode = relatedProducts[0];
        }
        finally { System.Runtime.InteropServices.Marshal.ReleaseComObject(relatedProducts); }

        UpgradeCode = upgradeCode;
        // With no related product every field but UpgradeCode keeps its default (Guid.Empty or
        // null).
        if (productCode != null)
        {
          ProductCode = new Guid(productCode);
          ProductName = msi.get_ProductInfo(productCode, @"InstalledProductName");
          ProductVersion = msi.get_ProductInfo(productCode, @"VersionString");
          ProductLanguage = msi.get_ProductInfo(productCode, @"Language");
          IconPath = msi.get_ProductInfo(productCode, @"ProductIcon");
        }
      }
      finally { System.Runtime.InteropServices.Marshal.ReleaseComObject(msi); }
    }
  }
}
