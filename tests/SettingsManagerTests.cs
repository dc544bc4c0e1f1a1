/*
 * Tests SettingsManager in three areas: saving settings to a file and loading them back, the check
 * that all five connection values are set, and reading a private key through SSHKeys. xUnit builds
 * a new instance of this class for each test, so every test gets its own random temp directory,
 * created in the constructor and removed in Dispose. Connectable supplies a settings object that
 * passes the connection check, and the other tests change it or read from it.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace UploadApp.Tests
{
    public class SettingsManagerTests : IDisposable
    {
        /// <summary>
        /// A random file name under the temp path keeps the directories of separate tests and runs
        /// apart.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public SettingsManagerTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The recursive delete also removes the saved config.dat and the generated key pair.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// All five values IsConnectionSettings checks are set here, so blanking any one of them
        /// should make the check fail.
        /// </summary>
        private static SettingsManager Connectable()
        {
            return new SettingsManager
            {
                SSHServerAddress = "127.0.0.1",
                SSHPort = 2222,
                SSHUsername = "upload",
                SSHKeyFilePath = "/keys/id_ed25519",
                RemoteRoot = "/srv/studies/"
            };
        }

        [Fact]
        public void SavedSettingsLoadBackWithEveryValue()
        {
            var saved = Connectable();
            saved.Studies = new ObservableCollection<string> { "S1", "S2" };
            saved.Types = new ObservableCollection<string> { "MR", "CT" };
            saved.AdminPwdHash = "ah";
            saved.AdminPwdSalt = "as";
            saved.RWPwdHash = "rh";
            saved.RWPwdSalt = "rs";
            string path = Path.Combine(dir, "config.dat");
            saved.SaveSettings(path);

            var loaded = new SettingsManager();
            // config.dat held open by another reader still loads
            using (File.OpenRead(path))
                loaded.LoadSettings(path);

            Assert.Equal("127.0.0.1", loaded.SSHServerAddress);
            Assert.Equal(2222, loaded.SSHPort);
            Assert.Equal("upload", loaded.SSHUsername);
            Assert.Equal("/srv/studies/", loaded.RemoteRoot);
            Assert.Equal(new[] { "S1", "S2" }, loaded.Studies);
            Assert.Equal(new[] { "MR", "CT" }, loaded.Types);
            // The four password fields are compared as one array, so a mismatch shows which
            // position differs.
            Assert.Equal(new[] { "ah", "as", "rh", "rs" },
                new[] { loaded.AdminPwdHash, loaded.AdminPwdSalt, loaded.RWPwdHash, loaded.RWPwdSalt });
            // This also confirms the key file path survived the round trip, because the connection
            // check needs it.
            Assert.True(loaded.IsConnectionSettings());
        }

        [Fact]
        public void ConnectionSettingsNeedAllFiveValues()
        {
            // Each action blanks a single value, including a whitespace-only address and an empty
            // user name, which also count as unset.
            Action<SettingsManager>[] clear =
            {
                m => m.SSHServerAddress = " ",
                m => m.SSHPort = null,
                m => m.SSHUsername = "",
                m => m.SSHKeyFilePath = null,
                m => m.RemoteRoot = null
            };
            foreach (var c in clear)
            {
                // A fresh object for each case means only one value is missing at a time.
                var m = Connectable();
                c(m);
                Assert.False(m.IsConnectionSettings());
            }
            Assert.True(Connectable().IsConnectionSettings());
        }

        [Fact]
        public void SSHKeysNeedsAnExistingKeyFile()
        {
            var m = new SettingsManager();
            // Assert.Throws matches the exact type, so the getter must throw a plain Exception
            // carrying this exact message.
            Assert.Equal("Není nastaven soubor s privátním klíčem", Assert.Throws<Exception>(() => m.SSHKeys).Message);
            m.SSHKeyFilePath = Path.Combine(dir, "missing");
            Assert.Equal("Zadaný soubor s klíčem neexistuje", Assert.Throws<Exception>(() => m.SSHKeys).Message);
        }

        [Fact]
        public void SSHKeysReadsAnEd25519PrivateKey()
        {
            string key = Path.Combine(dir, "id_ed25519");
            // Needs ssh-keygen on the PATH; -N "" gives an empty passphrase, and waiting for exit
            // ensures the key file exists before it is read.
            using (var p = Process.Start(new ProcessStartInfo("ssh-keygen", $"-q -t ed25519 -N \"\" -f \"{key}\"") { UseShellExecute = false }))
                p.WaitForExit();

            var m = new SettingsManager { SSHKeyFilePath = key };
            // For this key file the property should yield exactly one key.
            Assert.Single(m.SSHKeys);
            // A key held open by another reader is read as well
            using (File.OpenRead(key))
                Assert.Single(m.SSHKeys);
        }
    }
}
