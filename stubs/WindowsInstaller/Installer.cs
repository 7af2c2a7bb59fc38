// Stand-in for the interop types of the Windows Installer COM type library, which no registry
// serves; Sollaza builds against it off Windows. Only the members ProductInformation calls are here,
// and nothing implements them: without COM activation the lookup runs only on Windows.
namespace WindowsInstaller
{
  interface Installer
  {
    RelatedProductsByUpgradeCode RelatedProducts { get; }
    string get_ProductInfo(string product, string attribute);
  }

  interface RelatedProductsByUpgradeCode
  {
    StringList this[string upgradeCode] { get; }
  }

  interface StringList
  {
    int Count { get; }
    string this[int index] { get; }
  }
}
