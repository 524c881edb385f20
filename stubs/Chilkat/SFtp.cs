// Stand-in for Chilkat's SFtp, SFtpDir and SFtpFile (Chilkat is not served by NuGet).
// UnlockComponent is Chilkat's licence check: this stand-in refuses every code, so callers
// stop there. Behind it, the rest does the real work through SSH.NET.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Renci.SshNet;

namespace Chilkat
{
    public class SFtp
    {
        private readonly Dictionary<string, object> handles = new Dictionary<string, object>();
        private readonly HashSet<string> endReached = new HashSet<string>();
        private int nextHandle;
        private string host;
        private int port;
        private SftpClient client;

        public int ConnectTimeoutMs { get; set; }

        public int IdleTimeoutMs { get; set; }

        // The licence check: no code unlocks this stand-in.
        public bool UnlockComponent(string unlockCode) {
            return false;
        }

        public bool Connect(string hostname, int port) {
            try {
                using (TcpClient tcp = new TcpClient()) {
                    if (!tcp.ConnectAsync(hostname, port).Wait(ConnectTimeoutMs > 0 ? ConnectTimeoutMs : -1)) {
                        return false;
                    }
                }
                host = hostname;
                this.port = port;
                return true;
            }
            catch (Exception) {
                return false;
            }
        }

        public bool AuthenticatePk(string username, SshKey privateKey) {
            try {
                PrivateKeyFile keyFile = new PrivateKeyFile(new MemoryStream(Encoding.ASCII.GetBytes(privateKey.ToOpenSshPrivateKey(false))));
                ConnectionInfo info = new ConnectionInfo(host, port, username, new PrivateKeyAuthenticationMethod(username, keyFile));
                if (ConnectTimeoutMs > 0) {
                    info.Timeout = TimeSpan.FromMilliseconds(ConnectTimeoutMs);
                }
                client = new SftpClient(info);
                if (IdleTimeoutMs > 0) {
                    client.OperationTimeout = TimeSpan.FromMilliseconds(IdleTimeoutMs);
                }
                client.Connect();
                return true;
            }
            catch (Exception) {
                client = null;
                return false;
            }
        }

        public bool InitializeSftp() {
            return client != null && client.IsConnected;
        }

        public string OpenDir(string path) {
            try {
                return client.Get(path).IsDirectory ? AddHandle(path) : null;
            }
            catch (Exception) {
                return null;
            }
        }

        public SFtpDir ReadDir(string handle) {
            try {
                string path = (string)handles[handle];
                return new SFtpDir(path, client.ListDirectory(path).Select(f => new SFtpFile { Filename = f.Name }).ToList());
            }
            catch (Exception) {
                return null;
            }
        }

        public string RealPath(string originalPath, string composePath) {
            return client.WorkingDirectory;
        }

        public string OpenFile(string remotePath, string access, string createDisposition) {
            try {
                FileMode mode = createDisposition == "createTruncate" ? FileMode.Create : FileMode.Open;
                FileAccess fileAccess = access == "writeOnly" ? FileAccess.Write : FileAccess.Read;
                return AddHandle(client.Open(remotePath, mode, fileAccess));
            }
            catch (Exception) {
                return null;
            }
        }

        public bool UploadFile(string handle, string fromLocalFilePath) {
            try {
                using (FileStream local = File.OpenRead(fromLocalFilePath)) {
                    local.CopyTo((Stream)handles[handle]);
                }
                return true;
            }
            catch (Exception) {
                return false;
            }
        }

        public bool WriteFileText(string handle, string charset, string textData) {
            try {
                byte[] data = Encoding.GetEncoding(charset).GetBytes(textData);
                ((Stream)handles[handle]).Write(data, 0, data.Length);
                return true;
            }
            catch (Exception) {
                return false;
            }
        }

        public bool DownloadFile(string handle, string toLocalPath) {
            try {
                using (FileStream local = File.Create(toLocalPath)) {
                    ((Stream)handles[handle]).CopyTo(local);
                }
                return true;
            }
            catch (Exception) {
                return false;
            }
        }

        public int GetFileSize32(string pathOrHandle, bool followLinks, bool isHandle) {
            try {
                return (int)((Stream)handles[pathOrHandle]).Length;
            }
            catch (Exception) {
                return -1;
            }
        }

        public byte[] ReadFileBytes(string handle, int numBytes) {
            try {
                Stream stream = (Stream)handles[handle];
                byte[] buffer = new byte[Math.Max(numBytes, 0)];
                int total = 0;
                int read = 1;
                while (total < buffer.Length && read > 0) {
                    read = stream.Read(buffer, total, buffer.Length - total);
                    total += read;
                }
                if (total < buffer.Length || stream.Position >= stream.Length) {
                    endReached.Add(handle);
                }
                Array.Resize(ref buffer, total);
                return buffer;
            }
            catch (Exception) {
                endReached.Add(handle);
                return null;
            }
        }

        public bool Eof(string handle) {
            return endReached.Contains(handle);
        }

        public bool CloseHandle(string handle) {
            object target;
            if (handle == null || !handles.TryGetValue(handle, out target)) {
                return false;
            }
            (target as IDisposable)?.Dispose();
            handles.Remove(handle);
            endReached.Remove(handle);
            return true;
        }

        public void Disconnect() {
            foreach (object target in handles.Values) {
                (target as IDisposable)?.Dispose();
            }
            handles.Clear();
            if (client != null) {
                client.Disconnect();
                client.Dispose();
                client = null;
            }
        }

        private string AddHandle(object target) {
            nextHandle++;
            string handle = nextHandle.ToString("X8");
            handles[handle] = target;
            return handle;
        }
    }

    public class SFtpDir
    {
        private readonly List<SFtpFile> files;

        internal SFtpDir(string originalPath, List<SFtpFile> files) {
            OriginalPath = originalPath;
            this.files = files;
        }

        public string OriginalPath { get; private set; }

        public int NumFilesAndDirs {
            get { return files.Count; }
        }

        public SFtpFile GetFileObject(int index) {
            return index >= 0 && index < files.Count ? files[index] : null;
        }
    }

    public class SFtpFile
    {
        public string Filename { get; set; }
    }
}
