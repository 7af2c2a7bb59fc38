/*
 * Installs or uninstalls a callback file system driver from a cab file given on the command line.
 * It returns 0 on success, -1 for bad arguments or an exception, and -2 when the cab file is
 * missing. Before calling the driver library it adds an embedded certificate to the current user's
 * TrustedPublisher store. The finally block removes that certificate only if adding it raised the
 * store's count.
 */
namespace CBFSInstaller
{
    using System;
    using System.IO;
    using System.Security.Cryptography.X509Certificates;
    using CallbackFS;

    internal class Program
    {
        /// <summary>
        /// The same identifier goes to both Install and Uninstall.
        /// </summary>
        private const string mProduct = "9B22FCE0-6D29-4993-B425-488A4C7BE614";

        private static int Main(string[] args)
        {
            // Only the count is checked here; the verb is checked inside the try, so an unknown
            // verb still adds and removes the certificate.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Error: arguments invalid.  Usage: CBFSInstaller.exe <install|uninstall> CBFS.cab");
                return -1;
            }

            uint rc = 0;
            string cabFile = args[1];

            if (!File.Exists(cabFile))
            {
                Console.Error.WriteLine("Error: {0} doesn't exist.", cabFile);
                return -2;
            }

            X509Store store = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser);
            X509Certificate2 cert = null;
            int nCertBefore = 0;
            int nCertAfter = 0;
            try
            {
                store.Open(OpenFlags.ReadWrite);
                nCertBefore = store.Certificates.Count;

                cert = new X509Certificate2(CBFSInstallerResources.MivazoDriverCertificate);
                store.Add(cert);
                // A certificate already in the store is not added twice, so the count stays equal
                // (for example 3 and 3) and the finally block keeps it.
                nCertAfter = store.Certificates.Count;

                switch (args[0])
                {
                    case "install":
                        CallbackFileSystem.Install(cabFile, Program.mProduct, true, 131073u, ref rc);
                        break;
                    case "uninstall":
                        CallbackFileSystem.Uninstall(cabFile, Program.mProduct, ref rc);
                        break;
                    default:
                        Console.Error.WriteLine("Error: arguments invalid.  Usage: CBFSInstaller.exe <install|uninstall> CBFS.cab");
                        return -1;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error: exception encountered: {0}", ex.Message);
                return -1;
            }
            finally
            {
                // This runs on every path out of the try, including the early return for an
                // unknown verb.
                // Put the cert back the way it was; nCertAfter stays 0 until the Add is done.
                if (nCertAfter > nCertBefore)
                {
                    store.Remove(cert);
                }

                store.Close();
            }

            return 0;
        }
    }
}
