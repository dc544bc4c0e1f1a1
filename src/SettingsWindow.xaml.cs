/*
 * Lets an administrator view and edit the settings after a password check, working on the status
 * and SettingsManager taken from the main window. When no admin password is set, a first-use layer
 * asks for a new password twice and stores a salted SHA-512 hash; otherwise a login layer compares
 * the hash of the entered password with the stored hash. Once neither layer is visible, closing
 * the window copies the text boxes back into the settings and saves them to config.dat; closing
 * while a layer is still shown saves nothing. Studies and Types are edited as one item per line.
 */
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace UploadApp
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        private StatusEnum status;
        private SettingsManager ac;

        public SettingsWindow()
        {
            // The casts require the application's main window to be a MainWindow.
            status = ((MainWindow)Application.Current.MainWindow).status;
            ac = ((MainWindow)Application.Current.MainWindow).ac;

            InitializeComponent();
            // Exactly one overlay is shown at start, and Window_Closing saves only after it has
            // been hidden.
            if (status == StatusEnum.AdminPasswordNotSet)
            {
                FirstLoginLayer.Visibility = Visibility.Visible;
            }
            else
            {
                LoginLayer.Visibility = Visibility.Visible;
            }
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            // The box is cleared before the check, so the typed password does not remain in it
            // after a failed attempt.
            string tmp = pbxPassword.Password;
            pbxPassword.Clear();
            if (AuthentificateAdmin(tmp))
            {
                LoginLayer.Visibility = Visibility.Hidden;
                FillValues();
            }
            else
            {
                MessageBox.Show("Špatné heslo", "Upozornění", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// A null port gives an empty port box; the key path is not filled in because
        /// SSHKeyFilePath has no public getter.
        /// </summary>
        private void FillValues()
        {
            tbxServerAddress.Text = ac.SSHServerAddress;
            tbxPort.Text = ac.SSHPort.ToString();
            tbxStudiesRoot.Text = ac.RemoteRoot;
            tbxUsername.Text = ac.SSHUsername;
            tbxTypes.Text = getStringFromList(ac.Types);
            tbxStudies.Text = getStringFromList(ac.Studies);
        }

        /// <summary>
        /// Two empty boxes also pass, since only equality is checked.
        /// </summary>
        private void btnSaveAdminPwd_Click(object sender, RoutedEventArgs e)
        {
            if (pbxFirst.Password == pbxSecond.Password)
            {
                SavePwd(pbxFirst.Password);
                pbxFirst.Clear();
                pbxSecond.Clear();

                // The new hash stays in memory until Window_Closing saves the settings.
                FirstLoginLayer.Visibility = Visibility.Hidden;
            }
            else
            {
                pbxFirst.Clear();
                pbxSecond.Clear();
                MessageBox.Show("Hesla se liší", "Upozornění", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void SavePwd(string pwd)
        {
            // 64 random bytes become an 88-character Base64 salt.
            string salt = CreateSalt(64);
            string password = CreatePasswordHash(pwd, salt);
            ac.AdminPwdSalt = salt;
            ac.AdminPwdHash = password;
        }



        private static string CreateSalt(int size)
        {
            //Generate a cryptographic random number using the cryptographic service provider
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            byte[] buff = new byte[size];
            rng.GetBytes(buff);
            return Convert.ToBase64String(buff);
        }

        /// <summary>
        /// Appends the salt to the password, hashes the UTF-8 bytes with SHA-512, and turns the
        /// 64-byte digest back into a string using UTF-8; the same password and salt always give
        /// the same string, which AuthentificateAdmin relies on.
        /// </summary>
        private static string CreatePasswordHash(string pwd, string salt)
        {
            string saltAndPwd = pwd + salt;
            SHA512CryptoServiceProvider shaM = new SHA512CryptoServiceProvider();
            byte[] hashBytes = shaM.ComputeHash(Encoding.UTF8.GetBytes(saltAndPwd));
            string hashedPassword = Encoding.UTF8.GetString(hashBytes);
            return hashedPassword;
        }

        /// <summary>
        /// Recomputes the hash with the stored salt and compares ordinally; with no saved hash,
        /// comparing null against the new string is non-zero, so login fails.
        /// </summary>
        private bool AuthentificateAdmin(string pwd)
        {
            string salt = ac.AdminPwdSalt;
            string savedHash = ac.AdminPwdHash;
            string loginHash = CreatePasswordHash(pwd, salt);
            return string.CompareOrdinal(savedHash, loginHash) == 0;
        }

        /// <summary>
        /// Uses the same salting and hashing as the admin password, stored in the RW fields; both
        /// boxes are cleared whether or not they matched.
        /// </summary>
        private void btnSetRWPwd_Click(object sender, RoutedEventArgs e)
        {
            if (pbxRW1.Password == pbxRW2.Password)
            {
                string salt = CreateSalt(64);
                string password = CreatePasswordHash(pbxRW1.Password, salt);
                ac.RWPwdSalt = salt;
                ac.RWPwdHash = password;
            }
            else
            {
                MessageBox.Show("Hesla se liší", "Upozornění", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            pbxRW1.Clear();
            pbxRW2.Clear();
        }

        /// <summary>
        /// Each item is followed by a newline, so items a and b give "a\nb\n"; a null list gives an
        /// empty box.
        /// </summary>
        private string getStringFromList(ObservableCollection<string> list)
        {
            string tmp = "";
            if (list != null)
                foreach (string item in list)
                {
                    tmp += item + "\n";
                }
            return tmp;
        }

        /// <summary>
        /// Splits on CRLF or LF and drops blank lines, so the trailing newline from
        /// getStringFromList adds no empty item; duplicates are kept.
        /// </summary>
        private ObservableCollection<string> getListFromString(string s)
        {
            ObservableCollection<string> list = new ObservableCollection<string>();
            string[] tmp = s.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            foreach (string item in tmp)
            {
                if (!string.IsNullOrWhiteSpace(item))
                {
                    list.Add(item);
                }
            }
            return list;
        }

        /// <summary>
        /// Once logged in, every close saves, including through btnBack; config.dat is resolved
        /// against the current directory.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (LoginLayer.Visibility != Visibility.Visible && FirstLoginLayer.Visibility != Visibility.Visible)
            {
                SaveValues();
                ac.SaveSettings("config.dat");
            }
        }

        private void SaveValues()
        {
            ac.SSHServerAddress = tbxServerAddress.Text;
            // Text that is not a whole number clears the port, so IsConnectionSettings then
            // reports the settings as incomplete.
            ac.SSHPort = int.TryParse(tbxPort.Text, out int port) ? port : (int?)null;
            ac.RemoteRoot = tbxStudiesRoot.Text;
            ac.SSHUsername = tbxUsername.Text;
            ac.Studies = getListFromString(tbxStudies.Text);
            ac.Types = getListFromString(tbxTypes.Text);
        }

        private void btnChooseKeyFile_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new OpenFileDialog();
            if (openFileDialog.ShowDialog() == true)
            {
                FileInfo info = new FileInfo(openFileDialog.FileName);
                // Stores the full path for SSHKeys but shows only the file name.
                ac.SSHKeyFilePath = info.FullName;
                tbxKeyPath.Text = info.Name;
            }
        }
    }
}
