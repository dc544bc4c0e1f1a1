/*
 * Wraps one SSH.NET SftpClient, built from the host, port, user and keys given to the constructor,
 * and connects it lazily: most public methods call Connect first, which opens the session only
 * when it is not already open. Callers can test, list and create remote folders, and upload
 * streams or files synchronously, through begin/end pairs, as a Task, or on a BackgroundWorker.
 * UploadFile hands a DataPath to the worker, whose Upload handler sends either one file, reporting
 * percentage progress to the ProgressBar kept in the bar field, or a whole folder tree through
 * UploadDirectory. Exists tests a path by changing into it, so it also moves the client's working
 * directory.
 */
using Renci.SshNet;
using Renci.SshNet.Sftp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace UploadApp
{

    class ConnectionManager
    {
        /// <summary>
        /// The single SFTP session every method goes through; it is assigned only in the
        /// constructor.
        /// </summary>
        public SftpClient Client { get; private set; }
        private string host { get; set; }
        private int port = 22;
        private string username { get; }
        private PrivateKeyFile[] keyFiles { get; }
        /// <summary>
        /// Progress bar from the latest UploadFile call; Progress writes to it from the worker
        /// thread through its Dispatcher.
        /// </summary>
        private ProgressBar bar;


        /// <summary>
        /// Builds the client but does not connect; the first method that needs the server does that
        /// through Connect.
        /// </summary>
        public ConnectionManager(string host, int port, string username, params PrivateKeyFile[] keyFiles)
        {
            this.host = host;
            this.port = port;
            this.username = username;
            this.keyFiles = keyFiles;
            Client = new SftpClient(host, port, username, keyFiles);
        }

        /// <summary>
        /// These three getters connect first and then read the value from the client; without a
        /// client they return null, 0 and a zero TimeSpan.
        /// </summary>
        public string WorkingDirectory()
        {
            if (Client == null)
                return null;
            Connect();
            return Client.WorkingDirectory;
        }

        public uint BufferSize()
        {
            if (Client == null)
                return 0;
            Connect();
            return Client.BufferSize;
        }

        public TimeSpan OperationTimeout()
        {
            if (Client == null)
                return new TimeSpan();
            Connect();
            return Client.OperationTimeout;
        }

        /// <summary>
        /// Only null is rejected here; an empty or blank path is passed on to the client.
        /// </summary>
        public void ChangeDirectory(string path)
        {
            if (path == null)
                throw new ArgumentNullException("Zadaná složka neexistuje.");
            Connect();
            Client.ChangeDirectory(path);
        }

        public void CreateDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Zadaná složka neexistuje.");
            Connect();
            Client.CreateDirectory(path);
        }

        /// <summary>
        /// Returns null instead of throwing when the folder cannot be entered: for a missing folder
        /// Exists catches the client's error and returns false. The Exists check leaves the working
        /// directory at path before listing.
        /// </summary>
        public IEnumerable<SftpFile> ListDirectory(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new System.ArgumentNullException("path");
            }

            Connect();

            if (Exists(path))
                return Client.ListDirectory(path);
            else
                return null;
        }
        /// <summary>
        /// The returned IAsyncResult must be passed to EndListDirectory to collect the listing.
        /// </summary>
        public IAsyncResult BeginListDirectory(string path, AsyncCallback asyncCallback, Object state)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new System.ArgumentNullException("path");
            }
            Connect();
            return Client.BeginListDirectory(path, asyncCallback, state);

        }

        /// <summary>
        /// Does not connect; it only completes a listing begun by BeginListDirectory.
        /// </summary>
        public IEnumerable<SftpFile> EndListDirectory(IAsyncResult asyncResult)
        {
            return Client.EndListDirectory(asyncResult);
        }

        /// <summary>
        /// Returns true by actually entering the folder, so a true result leaves the client's
        /// working directory at path; any exception from the client yields false.
        /// </summary>
        public bool Exists(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Zadaná složka neexistuje.");
            Connect();
            try
            {
                Client.ChangeDirectory(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Closes the session only if it is open; any later connecting method reopens it through
        /// Connect.
        /// </summary>
        public void Disconnect()
        {
            if (Client.IsConnected)
            {
                Client.Disconnect();
            }
        }

        public bool isConnected()
        {
            return Client.IsConnected;
        }

        /// <summary>
        /// Passes true so that an existing remote file at path is overwritten.
        /// </summary>
        public IAsyncResult BeginUploadFile(Stream input, string path, AsyncCallback asyncCallback, object state)
        {
            if (input == null)
                throw new ArgumentNullException("Zadaná složka neexistuje.");
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Zadaná složka neexistuje.");
            Connect();
            return Client.BeginUploadFile(input, path, true, asyncCallback, state);
        }

        /// <summary>
        /// Completes an upload started by BeginUploadFile; errors from the transfer are raised
        /// here.
        /// </summary>
        public void EndUploadFile(IAsyncResult asyncResult)
        {
            Client.EndUploadFile(asyncResult);
        }
        /// <summary>
        /// Opens the session only when IsConnected is false, so it can run before every operation
        /// without opening a second connection.
        /// </summary>
        public void Connect()
        {
            if (!Client.IsConnected)
            {
                Client.Connect();
            }
        }

        /// <summary>
        /// Turns the begin/end upload pair into a Task; uploadCallback receives the number of bytes
        /// sent so far. It does not call Connect, so the client must already be connected, as
        /// UploadFileAsyncComplete ensures.
        /// </summary>
        public async Task UploadFileAsync(Stream input, string path, Action<ulong> uploadCallback = null)
        {
            await Task.Factory.FromAsync(Client.BeginUploadFile(input, path, null, null, uploadCallback), Client.EndUploadFile);
        }

        /// <summary>
        /// Returns at once while a BackgroundWorker runs the transfer; uploaded then receives null
        /// on success or the exception thrown by Upload.
        /// </summary>
        public void UploadFile(string sourcePath, string destinationPath, ProgressBar pgb, Action<Exception> uploaded)
        {
            bar = pgb;
            System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
            worker.DoWork += Upload;
            // Raised on the caller's thread when the upload has ended, with its error if it failed
            worker.RunWorkerCompleted += (sender, e) => uploaded(e.Error);
            worker.RunWorkerAsync(new DataPath { SourcePath = sourcePath, DestinationPath = destinationPath });
        }

        /// <summary>
        /// Runs on the worker thread; any exception thrown here, including the argument checks, is
        /// caught by BackgroundWorker and delivered as e.Error.
        /// </summary>
        private void Upload(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            DataPath data = e.Argument as DataPath;
            if (string.IsNullOrWhiteSpace(data.SourcePath))
            {
                throw new ArgumentException("Soubor neexistuje.");
            }

            // FileInfo turns a relative source path into an absolute one, resolved against the
            // process's current directory.
            FileInfo file = new FileInfo(data.SourcePath);
            string uploadfile = file.FullName;
            Connect();
            // A folder from the list is uploaded with all it holds
            if (Directory.Exists(uploadfile))
            {
                // A folder upload sends no progress to the bar.
                UploadDirectory(uploadfile, data.DestinationPath);
                return;
            }
            using (FileStream fileStream = new FileStream(uploadfile, FileMode.Open, FileAccess.Read))
            {
                if (fileStream == null)
                {
                    throw new ArgumentNullException("Složka neexistuje.");
                }
                // Each upload scales the bar to its own file, as several uploads run at once
                long size = fileStream.Length;
                // The callback gets the cumulative bytes sent; for a 2,000-byte file, a report of
                // 500 sets the bar to 25.
                Client.UploadFile(fileStream, data.DestinationPath, true, sent => Progress(sent, size));
            }
        }

        /// <summary>
        /// Sets the percentage on the UI thread because upload callbacks arrive off it; Invoke
        /// waits until the bar is updated. For 1,500 of 4,000 bytes the ratio is 0.375, so the int
        /// cast gives 37.
        /// </summary>
        private void Progress(ulong data, long sizeToUpload)
        {
            Action act = () => bar.Value = (int)(100 * ((double)data / sizeToUpload));
            bar.Dispatcher.Invoke(act, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Single-file counterpart of Upload, with no progress reporting; the using block closes
        /// the stream only after the awaited upload has ended.
        /// </summary>
        public async Task UploadFileAsyncComplete(string path, string destinationPath)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Soubor neexistuje.");
            }

            FileInfo file = new FileInfo(path);
            string uploadfile = file.FullName;
            Connect();
            using (FileStream fileStream = new FileStream(uploadfile, FileMode.Open, FileAccess.Read))
            {
                if (fileStream == null)
                {
                    throw new ArgumentNullException("Složka neexistuje.");
                }
                await UploadFileAsync(fileStream, destinationPath, null);
            }
        }
        /// <summary>
        /// Depth-first: the files of the current folder are uploaded first, then each subfolder
        /// with its name appended to the remote path after a forward slash. These uploads report no
        /// progress.
        /// </summary>
        public void UploadDirectory(string path, string destinationPath)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Složka neexistuje.");
            }

            DirectoryInfo dir = new DirectoryInfo(path);
            Connect();
            // Each file and subfolder goes into the remote folder of the same name
            if (!Exists(destinationPath))
                CreateDirectory(destinationPath);
            foreach (FileInfo file in dir.GetFiles())
                using (FileStream fileStream = file.OpenRead())
                {
                    Client.UploadFile(fileStream, destinationPath + "/" + file.Name);
                }
            foreach (DirectoryInfo sub in dir.GetDirectories())
                UploadDirectory(sub.FullName, destinationPath + "/" + sub.Name);
        }
    }
}
