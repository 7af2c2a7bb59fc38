// Stand-in for the Callback File System driver package, which no registry serves and whose kernel
// driver installs only on Windows. It installs no driver: it checks that the cabinet is a Microsoft
// cabinet and keeps the product's install record in a file under the user's local application data.
namespace CallbackFS
{
    using System;
    using System.IO;
    using System.Text;

    public static class CallbackFileSystem
    {
        public static void Install(string cabFile, string productId, bool option, uint modules, ref uint rebootNeeded)
        {
            File.WriteAllText(RecordFor(cabFile, productId), modules.ToString());
            rebootNeeded = 0;
        }

        public static void Uninstall(string cabFile, string productId, ref uint rebootNeeded)
        {
            File.Delete(RecordFor(cabFile, productId));
            rebootNeeded = 0;
        }

        /// <summary>
        /// Throws when the cabinet lacks the MSCF signature; else gives the product's record path.
        /// </summary>
        private static string RecordFor(string cabFile, string productId)
        {
            byte[] signature = new byte[4];
            using (FileStream cab = File.OpenRead(cabFile))
            {
                if (cab.Read(signature, 0, 4) != 4 || Encoding.ASCII.GetString(signature) != "MSCF")
                {
                    throw new InvalidDataException(cabFile + " is not a Microsoft cabinet.");
                }
            }

            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CallbackFS");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, productId);
        }
    }
}
