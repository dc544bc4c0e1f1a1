using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UploadApp
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private ConnectionManager manager;
        public ObservableCollection<FileToAdd> FilesToAdd { get; set; }
        public SettingsManager ac;
        public StatusEnum status;
        public MainWindow()
        {
            ac = new SettingsManager();
            FilesToAdd = new ObservableCollection<FileToAdd>();
            InitializeComponent();
            lvFiles.ItemsSource = FilesToAdd;

            // The config file is looked up relative to the current working directory, not the
            // executable's folder.
            if (File.Exists("config.dat"))
            {
                ac.LoadSettings("config.dat");
                status = connect();
            }
            else
            {
                // Without a config file no connection is attempted and manager stays null.
                status = StatusEnum.AdminPasswordNotSet;
            }

            // Runs after settings are loaded from config.dat, so it resets only the application's
            // own Properties settings, not the values already read into ac.
            Properties.Settings.Default.Reset();
        }


        /*************************************************
         ******************* NON-MOUSE *******************
         ************************************************/
        #region NON-MOUSE
        /*************************************************
         ******************* DRAG-DROP *******************
         ************************************************/
        #region DRAG-DROP
        private void lvFiles_Drop(object sender, DragEventArgs e)
        {
            // Get files that got dropped
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] s = (string[])e.Data.GetData(DataFormats.FileDrop);
                AddFiles(s);
            }
        }
        #endregion
        /*************************************************
         ******************* SELECTION -*******************
         ************************************************/
        #region SELECTION
        private void lvFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lvFiles.SelectedItems.Count == 0)
            {
                // Disable remove button if nothing is selected
                btnRemoveFromList.IsEnabled = false;
            }
            else
            {
                btnRemoveFromList.IsEnabled = true;
            }

        }        
        #endregion
        /*************************************************
        ******************* BUTTON CLK *******************
        ************************************************/
        #region BUTTON CLK
        private void btnRemoveFromList_Click(object sender, RoutedEventArgs e)
        {
            var list = lvFiles.SelectedItems;
            // Cannot use foreach because we would end up in InvalidOperationException
            // Collection was modified - for loop works
            for (int i = 0, length = lvFiles.SelectedItems.Count; i < length; i++)
            {
                // Each removal shrinks SelectedItems, so index 0 is always the next selected item;
                // the count is read once before the loop because it changes as items are removed.
                var sel = (FileToAdd)list[0];
                FilesToAdd.Remove(sel);
            }
        }

        private void btnAddToList_Click(object sender, RoutedEventArgs e)
        {
            var ofp = new Microsoft.Win32.OpenFileDialog();
            ofp.Multiselect = true;
            var result = ofp.ShowDialog();
            if (result == true)
            {
                var filenames = ofp.FileNames;
                AddFiles(filenames);
            }
        }
        #endregion
        #endregion

        /*************************************************
        ********************* MOUSE **********************
        ************************************************/
        #region MOUSE
        private void tbPwdWarning_MouseDown(object sender, MouseButtonEventArgs e)
        {
            OpenSettings();
        }
        private void tbSetWarning_MouseDown(object sender, MouseButtonEventArgs e)
        {
            tbSetWarning.Visibility = Visibility.Collapsed;
            tbNoWarning.Visibility = Visibility.Visible;
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            OpenSettings();
        }
        #endregion

        #region METHODS

        // Opens the settings window
        private void OpenSettings()
        {
            var wnd = new SettingsWindow();
            wnd.Show();
        }

        // Adds files to the list
        private void AddFiles(string[] filenames)
        {
            foreach (var name in filenames)
            {
                var fi = new FileInfo(name);
                
                // Check if name isn't present already
                if (FilesToAdd.Any(add => add.Name == fi.Name))
                {
                    // File names must be unique in the list because each one becomes the remote
                    // file name in a single target folder.
                    MessageBox.Show($"Soubor \"{fi.Name}\" už je v seznamu.", "Konflikt jmen");
                    continue;
                }

                FileToAdd newFile;
                // Start by checking for the greater chance and put this as else, because
                // else always covers other cases (thia also covers if its a link)
                if ((fi.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    // If it's a directory
                    newFile = new FileToAdd(fi.Name, fi.FullName, 0);
                }
                else
                {
                    // If it's a file
                    newFile = new FileToAdd(fi.Name, fi.FullName, fi.Length);
                }

                FilesToAdd.Add(newFile);
            }
        }

        // Check if settings provide a connection with both connection strings
        private StatusEnum connect()
        {
            StatusEnum status = StatusEnum.ConnectionNotConfigured;
            if (ac.IsConnectionSettings())
            {
                // Ready is overwritten by Connected on success or by ConnectionError on failure,
                // so it is only returned if Connect() changes neither.
                status = StatusEnum.Ready;
                try
                {
                    // SSHKeys throws when the key file is missing or unreadable, so it is read here
                    var sshKeys = ac.SSHKeys;
                    var ip = ac.SSHServerAddress;
                    // SSHPort is cast to int because ConnectionManager takes the port as an int.
                    var port = (int)ac.SSHPort;
                    var username = ac.SSHUsername;

                    // Connect with all
                    manager = new ConnectionManager(ip, port, username, sshKeys);
                    manager.Connect();
                    status = StatusEnum.Connected;
                }
                catch (Exception e)
                {
                    // A failed connection is reported to the user and returned as a status; the
                    // exception is not rethrown, so the window still opens.
                    status = StatusEnum.ConnectionError;
                    MessageBox.Show(e.Message, "Chyba připojení", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            return status;
        }

        #endregion

        private void cbxStudies_GotFocus(object sender, RoutedEventArgs e)
        {
            // Taken on focus because the settings window replaces both lists on each save
            cbxStudies.ItemsSource = ac.Studies;
            cbxType.ItemsSource = ac.Types;
        }

        private void btnUpload_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // getPathFromForm throws when the form is incomplete, so that check happens before
                // any connection or server call, and the outer catch shows its message.
                string path = ac.RemoteRoot + getPathFromForm();
                // The status is kept, so a later click connects again only if this one failed
                if (status != StatusEnum.Connected)
                    status = connect();

                // Check if each folder of the path exists (folders can be added to server as well)
                // and create it if not, one level at a time
                for (int i = path.IndexOf('/', 1); i > 0; i = path.IndexOf('/', i + 1))
                {
                    if (!manager.Exists(path.Substring(0, i)))
                    {
                        manager.CreateDirectory(path.Substring(0, i));
                    }
                }

                // Get the list of files
                var remoteList = manager.ListDirectory(path);

                // Start file-by-file upload
                foreach (FileToAdd file in FilesToAdd.ToList())
                {
                    // Used for re-use purposes when implementing progressbar
                    var localPath = file.FullName;
                    // path always ends with a slash from getPathFromForm, so the file name is
                    // appended directly.
                    var remotePath = path + file.Name;

                    // Check if file is already present on the server
                    if (remoteList.Any(f => f.Name == file.Name))
                    {
                        // If file already exists, ask user if rewrite or not and proceed by that
                        string msg = $"Soubor {file.Name} již existuje na úložišti. Chcete jej přepsat?";
                        var msgResult = MessageBox.Show(msg, "Upozornění", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);

                        // Ask for password if the user wishes to overwrite existing file
                        if (msgResult == MessageBoxResult.Yes)
                        {
                            bool confirmed = false;
                            bool cancelled = false;
                            do
                            {
                                // Ask for password until the password is confirmed or cancelled
                                var pwd = Microsoft.VisualBasic.Interaction.InputBox("Zadejte heslo pro přepsání souboru", "Přepsat soubor", "heslo");
                                // The InputBox returns an empty string when it is cancelled, so an
                                // empty entry also counts as cancelling. The file is then skipped
                                // and stays in the list.
                                if (string.IsNullOrEmpty(pwd))
                                {
                                    cancelled = true;
                                    break;
                                }
                                // A wrong password does not leave the loop; the prompt is shown
                                // again until the password matches or is cancelled.
                                confirmed = ConfirmRewrite(pwd);
                            } while (!confirmed);
                            if (cancelled)
                                continue;
                        }
                        else
                            continue;
                    }
                    // A file whose upload fails comes back to the list with its error shown
                    manager.UploadFile(localPath, remotePath, pgbUpload, error =>
                    {
                        if (error != null)
                        {
                            FilesToAdd.Add(file);
                            MessageBox.Show(error.Message, "Upozornění", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        }
                    });
                    // Files being uploaded leave the list; skipped files stay so they can be retried.
                    FilesToAdd.Remove(file);
                }
            }
            catch (Exception ex)
            {
                // The first exception ends the whole batch. Files whose upload has started have
                // left the list, and the rest stay in it.
                MessageBox.Show(ex.Message, "Upozornění", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private string getPathFromForm()
        {
            // Check the form
            if (string.IsNullOrWhiteSpace(tbxPatientID.Text) || string.IsNullOrWhiteSpace(tbxFollowUp.Text)
                || cbxStudies.SelectedIndex == -1 || cbxType.SelectedIndex == -1)
            {
                throw new Exception("Vyplňte správně všechna pole.");
            }
            else
            {
                // Example: study S1, type T, patient 42 and follow-up 3 give "S1/T/42/3/".
                // RemoteRoot is put in front of this by the caller.
                string path = $"{cbxStudies.SelectedValue}/{cbxType.SelectedValue}/{tbxPatientID.Text}/{tbxFollowUp.Text}/";
                return path;
            }
        }

        // Create hash for password
        private static string CreatePasswordHash(string pwd, string salt)
        {
            // The salt is appended after the password before hashing, so the stored hash has to be
            // made in the same order.
            string saltedPwd = pwd + salt;
            SHA512CryptoServiceProvider sha = new SHA512CryptoServiceProvider();
            byte[] saltedPwdHash = sha.ComputeHash(Encoding.UTF8.GetBytes(saltedPwd));
            // The hash bytes are turned into a string with UTF-8 rather than hex. This matches a
            // stored value only if RWPwdHash was made the same way.
            string hashString = Encoding.UTF8.GetString(saltedPwdHash);
            return hashString;
        }

        // Confirm password
        private bool ConfirmRewrite(string pwd)
        {
            string salt = ac.RWPwdSalt;
            string hash = ac.RWPwdHash;
            string saltedPwdHash = CreatePasswordHash(pwd, salt);
            // Compared ordinally, as a culture comparison may ignore some of the hash's characters
            return (string.CompareOrdinal(hash, saltedPwdHash) == 0);
        }
    }

    // Enum of StatusBar statuses
    public enum StatusEnum
    {
        AdminPasswordNotSet, // config.dat doesn't exist
        ConnectionNotConfigured, // No connection strings present
        Ready, // All is set but no connection was made yet
        Connected, // Connection to SSH was made
        ConnectionError, // Unable to connect with valid settings


    }
}
