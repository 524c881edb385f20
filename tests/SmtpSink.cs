using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MimeKit;

namespace TelveVik.Tests
{
    // An SMTP server on a loopback port for the SendMail tests: it takes each message and keeps
    // it parsed by MimeKit, with the AUTH line it was sent under. netDumbster fails under Mono
    // on messages with attachments, and SmtpServer 11 does not run on net48.
    public sealed class SmtpSink : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public SmtpSink() {
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port { get; private set; }

        public List<MimeMessage> Messages { get; } = new List<MimeMessage>();

        public List<string> Logins { get; } = new List<string>();

        private void Serve() {
            while (true) {
                TcpClient client;
                try {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception) {
                    return;
                }
                using (client)
                using (NetworkStream stream = client.GetStream()) {
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                    writer.WriteLine("220 localhost");
                    string line;
                    while ((line = reader.ReadLine()) != null) {
                        string command = line.Split(' ')[0].ToUpperInvariant();
                        if (command == "EHLO") {
                            writer.WriteLine("250-localhost\r\n250 AUTH PLAIN");
                        }
                        else if (command == "AUTH") {
                            lock (Logins) Logins.Add(Encoding.UTF8.GetString(Convert.FromBase64String(line.Split(' ')[2])));
                            writer.WriteLine("235 OK");
                        }
                        else if (command == "DATA") {
                            writer.WriteLine("354 Go ahead");
                            StringBuilder data = new StringBuilder();
                            while ((line = reader.ReadLine()) != null && line != ".") {
                                data.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
                            }
                            lock (Messages) Messages.Add(MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(data.ToString()))));
                            writer.WriteLine("250 OK");
                        }
                        else if (command == "QUIT") {
                            writer.WriteLine("221 Bye");
                            break;
                        }
                        else {
                            writer.WriteLine("250 OK");
                        }
                    }
                }
            }
        }

        public void Dispose() {
            listener.Stop();
        }
    }
}
