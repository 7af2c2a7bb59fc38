/*
 * Drives the built CBFSInstaller.exe in a child mono process and checks what it leaves under the
 * test's own HOME: the install record the CallbackFileSystem stub writes, and the TrustedPublisher
 * folder of Mono's file-based certificate store. Cabinet writes the input, Run sets the
 * environment and returns the signed exit code, and Dispose deletes the whole HOME after each
 * test.
 */
namespace CBFSInstaller.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Security.Cryptography.X509Certificates;
    using Xunit;

    /// <summary>
    /// Runs the built CBFSInstaller.exe under mono as a user would, each time with a fresh HOME so
    /// the certificate store and the install record stay out of the machine's own.
    /// </summary>
    public class CBFSInstallerTests : IDisposable
    {
        private const string Product = "9B22FCE0-6D29-4993-B425-488A4C7BE614";

        /// <summary>
        /// A new random folder per instance; xUnit builds one instance per test, so no two tests
        /// share a HOME.
        /// </summary>
        private readonly string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        private string Record
        {
            // LocalApplicationData resolves under HOME/.local/share because Run clears
            // XDG_DATA_HOME, so this is where the stub's record lands.
            get { return Path.Combine(this.home, ".local", "share", "CallbackFS", Product); }
        }

        private string Cabinet(byte[] content)
        {
            Directory.CreateDirectory(this.home);
            string cab = Path.Combine(this.home, "CBFS.cab");
            File.WriteAllBytes(cab, content);
            return cab;
        }

        private string ValidCabinet()
        {
            // Passes the stub's check, which reads only the four-byte MSCF signature; the trailing
            // zeros are never examined.
            return this.Cabinet(new byte[] { (byte)'M', (byte)'S', (byte)'C', (byte)'F', 0, 0, 0, 0 });
        }

        private string[] TrustedPublishers()
        {
            string folder = Path.Combine(this.home, ".config", ".mono", "certs", "TrustedPublisher");
            // An absent folder counts as an empty store, so tests expecting no certificate pass
            // whether or not Mono ever created it.
            return Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
        }

        private int Run(params string[] args)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CBFSInstaller.exe") + "\" " + string.Join(" ", args));
            start.UseShellExecute = false;
            start.EnvironmentVariables["HOME"] = this.home;
            // With both XDG variables gone the child falls back to HOME/.config and
            // HOME/.local/share, the paths Record and TrustedPublishers read.
            start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            start.EnvironmentVariables.Remove("XDG_DATA_HOME");
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                // Unix keeps only the low byte of the exit code: -1 arrives as 255.
                return (sbyte)process.ExitCode;
            }
        }

        public void Dispose()
        {
            if (Directory.Exists(this.home))
            {
                Directory.Delete(this.home, true);
            }
        }

        [Fact]
        public void InstallRecordsTheProductAndLeavesTheStoreAsItWas()
        {
            // 131073 is the modules value the installer passes to Install, which the stub stores
            // as text.
            Assert.Equal(0, this.Run("install", this.ValidCabinet()));
            Assert.Equal("131073", File.ReadAllText(this.Record));
            Assert.Empty(this.TrustedPublishers());
        }

        [Fact]
        public void UninstallRemovesTheRecord()
        {
            string cab = this.ValidCabinet();
            Assert.Equal(0, this.Run("install", cab));
            Assert.Equal(0, this.Run("uninstall", cab));
            Assert.False(File.Exists(this.Record));
        }

        [Fact]
        public void ErrorPathsExitWithTheirCodesAndLeaveTheStoreAsItWas()
        {
            Assert.Equal(-1, this.Run());
            Assert.Equal(-2, this.Run("install", Path.Combine(this.home, "missing.cab")));
            // A misspelled command must be rejected with -1, not treated as uninstall.
            Assert.Equal(-1, this.Run("unistall", this.ValidCabinet()));
            // Five bytes without the MSCF signature make the stub's RecordFor throw before any
            // record is written.
            Assert.Equal(-1, this.Run("install", this.Cabinet(new byte[] { 1, 2, 3, 4, 5 })));
            Assert.Empty(this.TrustedPublishers());
            Assert.False(File.Exists(this.Record));
        }

        [Fact]
        public void InstallKeepsACertificateThatWasAlreadyTrusted()
        {
            // Mono places this process's store under XDG_CONFIG_HOME when it is first opened, so it
            // is pointed at the child's store before that.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(this.home, ".config"));
            X509Store store = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(new X509Certificate2(CBFSInstallerResources.MivazoDriverCertificate));
            store.Close();
            string[] before = this.TrustedPublishers();
            // Exactly one certificate file exists before the run, so the later comparison shows
            // the installer neither removed nor duplicated it.
            Assert.Single(before);

            Assert.Equal(0, this.Run("install", this.ValidCabinet()));
            Assert.Equal(before, this.TrustedPublishers());
        }
    }
}
