/*
 * Event data for an available update: the installed product's name and version, plus the update's
 * title, link and whether it came from the free feed.
 */
using System;

namespace Sollaza
{
	public class ProductUpdateEventArgs : EventArgs
	{
		public readonly string CurrentProductDisplayName;
		public readonly string CurrentVersion;
		public readonly string UpdateProductDisplayName;
		public readonly string UpdateUrl;
    /// <summary>
    /// True when the entry came from the second of the two feeds queried.
    /// </summary>
    public readonly bool IsFree;

    internal ProductUpdateEventArgs(string currentProductDisplayName, string currentVersion, string updateProductDisplayName, string updateUrl, bool isFree)
		{
      CurrentProductDisplayName = currentProductDisplayName;
      CurrentVersion = currentVersion;
      UpdateProductDisplayName = updateProductDisplayName;
      UpdateUrl = updateUrl;
      IsFree = isFree;
		}
	}
}
