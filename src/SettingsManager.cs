/*
 * Keeps the application's settings in one private serializable object and exposes each value
 * through a property that reads and writes it. LoadSettings replaces that object with one read by
 * BinaryFormatter from a file, and SaveSettings writes it back, overwriting the file. The Studies
 * and Types lists live in public fields and are copied into the object only when saving and out of
 * it only when loading. SSHKeys builds an SSH.NET key from the configured key file on each read.
 */
using Renci.SshNet;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;

namespace UploadApp
{
    public class SettingsManager
    {
        /// <summary>
        /// Marked Serializable because BinaryFormatter writes this whole object, including the
        /// password hashes and salts; renaming or retyping its members can stop files saved before
        /// the change from loading.
        /// </summary>
        [Serializable]
        private class UploadAppSettings
        {
            public ObservableCollection<string> Studies;
            public ObservableCollection<string> Types;

            public string SSHServerAddress { get; set; }
            public int? SSHPort { get; set; }
            public string SSHUsername { get; set; }
            public string SSHKeyFilePath { get; set; }
            public string RemoteRoot { get; set; }
            public string AdminPwdHash { get; set; }
            public string AdminPwdSalt { get; set; }
            public string RWPwdHash { get; set; }
            public string RWPwdSalt { get; set; }
        }

        /// <summary>
        /// Every property below goes through this object, so after LoadSettings they all report the
        /// loaded values.
        /// </summary>
        private UploadAppSettings s;

        public ObservableCollection<string> Studies;
        public ObservableCollection<string> Types;

        public SettingsManager()
        {
            s = new UploadAppSettings();
        }

        public string SSHServerAddress
        {
            get { return s.SSHServerAddress; }
            set { s.SSHServerAddress = value; }
        }
        public int? SSHPort
        {
            get { return s.SSHPort; }
            set { s.SSHPort = value; }
        }
        public string SSHUsername
        {
            get { return s.SSHUsername; }
            set { s.SSHUsername = value; }
        }
        /// <summary>
        /// Write-only from outside; the path is read only inside this class, by SSHKeys and
        /// IsConnectionSettings.
        /// </summary>
        public string SSHKeyFilePath
        {
            private get { return s.SSHKeyFilePath; }
            set { s.SSHKeyFilePath = value; }
        }
        public string RemoteRoot
        {
            get { return s.RemoteRoot; }
            set { s.RemoteRoot = value; }
        }

        /// <summary>
        /// Builds a new key on every read; a blank path or a missing file throws a plain Exception
        /// whose message the caller can show.
        /// </summary>
        public PrivateKeyFile[] SSHKeys
        {
            get
            {
                if (string.IsNullOrWhiteSpace(s.SSHKeyFilePath))
                    throw new Exception("Není nastaven soubor s privátním klíčem");
                if (!File.Exists(s.SSHKeyFilePath))
                    throw new Exception("Zadaný soubor s klíčem neexistuje");

                decrypt(s.SSHKeyFilePath);
                using (Stream keyStream = File.OpenRead(s.SSHKeyFilePath))
                {
                    // One-element array because ConnectionManager takes its keys as a params
                    // PrivateKeyFile array.
                    PrivateKeyFile[] files = new PrivateKeyFile[1];
                    files[0] = new PrivateKeyFile(keyStream);
                    return files;
                }
            }
        }
        public string AdminPwdHash
        {
            get { return s.AdminPwdHash; }
            set { s.AdminPwdHash = value; }
        }
        public string AdminPwdSalt
        {
            get { return s.AdminPwdSalt; }
            set { s.AdminPwdSalt = value; }
        }

        public string RWPwdHash
        {
            get { return s.RWPwdHash; }
            set { s.RWPwdHash = value; }
        }
        public string RWPwdSalt
        {
            get { return s.RWPwdSalt; }
            set { s.RWPwdSalt = value; }
        }

        /// <summary>
        /// True only when the address, user, key path and remote root are all non-blank and a port
        /// is set; it checks that values are present, not that the key file exists or the server
        /// answers.
        /// </summary>
        public bool IsConnectionSettings()
        {
            return (string.IsNullOrWhiteSpace(s.SSHServerAddress) == false)
                && (string.IsNullOrWhiteSpace(s.SSHUsername) == false)
                && (string.IsNullOrWhiteSpace(s.SSHKeyFilePath) == false)
                && (string.IsNullOrWhiteSpace(s.RemoteRoot) == false)
                && s.SSHPort.HasValue;
        }


        /// <summary>
        /// Throws if the file is missing or does not deserialize to UploadAppSettings; then s keeps
        /// its previous value because the assignment never runs.
        /// </summary>
        public void LoadSettings(string settingsPath)
        {
            decrypt(settingsPath);
            using (Stream stream = File.OpenRead(settingsPath))
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bin = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                s = (UploadAppSettings)bin.Deserialize(stream);
                stream.Close();
                // The loaded lists become the public fields, so edits made to them are written by
                // the next SaveSettings.
                Studies = s.Studies;
                Types = s.Types;
            }
        }

        /// <summary>
        /// FileMode.Create truncates an existing file, so the previous contents are replaced as
        /// soon as the stream opens.
        /// </summary>
        public void SaveSettings(string settingsPath)
        {
            // Copied in first because only s is serialized.
            s.Studies = Studies;
            s.Types = Types;
            using (Stream stream = File.Open(settingsPath, FileMode.Create))
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bin = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                bin.Serialize(stream, s);
                stream.Close();
                encrypt(settingsPath);
            }

        }

        private void encrypt(string path)
        {
        }

        private void decrypt(string path)
        {
        }
    }
}
