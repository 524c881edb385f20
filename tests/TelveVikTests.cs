using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using MimeKit;
using MSXML2;
using Xunit;

namespace TelveVik.Tests
{
    // One key made by CreateDSAKey, as the host gets it, for the whole class.
    public class KeyFixture
    {
        public KeyFixture() {
            Key = new TelveVik().CreateDSAKey("secret");
            KeyNet = new XmlDocument();
            KeyNet.LoadXml(Key.xml);
        }

        public DOMDocument30 Key { get; private set; }

        public XmlDocument KeyNet { get; private set; }
    }

    public class TelveVikTests : IClassFixture<KeyFixture>
    {
        private const string User = "partner";
        private const string Password = "secret";
        private readonly TelveVik telveVik = new TelveVik();
        private readonly KeyFixture fixture;

        public TelveVikTests(KeyFixture fixture) {
            this.fixture = fixture;
        }

        // An SFTP job in its COM and its .NET form, as the host calls them.
        private class SftpJob
        {
            public Func<TelveVik, DOMDocument30, DOMDocument30> Com;
            public Func<TelveVik, XmlDocument, XmlDocument> Net;
        }

        private static readonly Dictionary<string, SftpJob> SftpJobs =
            new Dictionary<string, SftpJob> {
                { "UploadFileToSFTP", new SftpJob { Com = (t, k) => t.UploadFileToSFTP(k, User, Password, "order.xml"), Net = (t, k) => t.UploadFileToSFTP_NET(k, User, Password, "order.xml") } },
                { "UploadMultipleFilesToSFTP", new SftpJob { Com = (t, k) => t.UploadMultipleFilesToSFTP(k, User, Password, "."), Net = (t, k) => t.UploadMultipleFilesToSFTP_NET(k, User, Password, ".") } },
                { "UploadFileToSFTPXML", new SftpJob { Com = (t, k) => t.UploadFileToSFTPXML(k, User, Password, Document("<order/>")), Net = (t, k) => t.UploadFileToSFTPXML_NET(k, User, Password, Load("<order/>")) } },
                { "GetFileListFromSFTP", new SftpJob { Com = (t, k) => t.GetFileListFromSFTP(k, User, Password), Net = (t, k) => t.GetFileListFromSFTP_NET(k, User, Password) } },
                { "GetAllFilesFromSFTP", new SftpJob { Com = (t, k) => t.GetAllFilesFromSFTP(k, User, Password, "./"), Net = (t, k) => t.GetAllFilesFromSFTP_NET(k, User, Password, "./") } },
                { "GetFilesFromSFTPWithFilter", new SftpJob { Com = (t, k) => t.GetFilesFromSFTPWithFilter(k, User, Password, "./", "inv"), Net = (t, k) => t.GetFilesFromSFTPWithFilter_NET(k, User, Password, "./", "inv") } },
                { "GetSpecificFileFromSFTP", new SftpJob { Com = (t, k) => t.GetSpecificFileFromSFTP(k, User, Password, "inv.xml", "./"), Net = (t, k) => t.GetSpecificFileFromSFTP_NET(k, User, Password, "inv.xml", "./") } },
                { "GetSpecificFileFromSFTPXML", new SftpJob { Com = (t, k) => t.GetSpecificFileFromSFTPXML(k, User, Password, "inv.xml"), Net = (t, k) => t.GetSpecificFileFromSFTPXML_NET(k, User, Password, "inv.xml") } },
                { "GetFilesWithFilterFromSFTPXML", new SftpJob { Com = (t, k) => t.GetFilesWithFilterFromSFTPXML(k, User, Password, "inv|ord"), Net = (t, k) => t.GetFilesWithFilterFromSFTPXML_NET(k, User, Password, "inv|ord") } },
            };

        public static IEnumerable<object[]> SftpJobNames {
            get { return SftpJobs.Keys.Select(name => new object[] { name }); }
        }

        private static XmlDocument Load(string xml) {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        private static DOMDocument30 Document(string xml) {
            DOMDocument30 doc = new DOMDocument30();
            doc.loadXML(xml);
            return doc;
        }

        private static string Answer(DOMDocument30 doc) {
            return Load(doc.xml).DocumentElement.OuterXml;
        }

        private static string Answer(XmlDocument doc) {
            return doc.DocumentElement.OuterXml;
        }

        private static int FreePort() {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void GetPublicIP_AnswersTheCallersAddress() {
            int port = FreePort();
            HttpListener service = PublicIp.PublicIpService.Start(port);
            Environment.SetEnvironmentVariable("TELVEVIK_PUBLIC_IP_URL", "http://127.0.0.1:" + port + "/");
            try {
                Assert.Equal("127.0.0.1", telveVik.GetPublicIP());
            }
            finally {
                Environment.SetEnvironmentVariable("TELVEVIK_PUBLIC_IP_URL", null);
                service.Close();
            }
        }

        [Fact]
        public void CreateDSAKey_AnswersEncryptedPrivateKeyAndRfc4716PublicKey() {
            XmlDocument net = telveVik.CreateDSAKey_NET(Password);

            foreach (XmlDocument answer in new[] { Load(fixture.Key.xml), net }) {
                Assert.Equal("success", answer.DocumentElement.Name);
                XmlNode key = answer.SelectSingleNode("/success/key");
                string privateKey = key.SelectSingleNode("privatekey").InnerText;
                Assert.StartsWith("-----BEGIN DSA PRIVATE KEY-----\nProc-Type: 4,ENCRYPTED\nDEK-Info: DES-EDE3-CBC,", privateKey.Replace("\r", ""));
                Assert.Contains("-----END DSA PRIVATE KEY-----", privateKey);

                string[] publicKey = key.SelectSingleNode("publickey").InnerText.Trim().Replace("\r", "").Split('\n');
                Assert.Equal("---- BEGIN SSH2 PUBLIC KEY ----", publicKey.First());
                Assert.Equal("---- END SSH2 PUBLIC KEY ----", publicKey.Last());
                Assert.All(publicKey, line => Assert.True(line.Length <= 70));
                byte[] blob = Convert.FromBase64String(string.Concat(publicKey.Skip(1).Take(publicKey.Length - 2)));
                Assert.Equal("\0\0\0\assh-dss", Encoding.ASCII.GetString(blob, 0, 11));
                Assert.Equal(257, blob[11] << 24 | blob[12] << 16 | blob[13] << 8 | blob[14]); // the mpint of a 2048-bit p
            }
            Assert.NotEqual(fixture.KeyNet.SelectSingleNode("//publickey").InnerText, net.SelectSingleNode("//publickey").InnerText);
        }

        [Fact]
        public void SendMail_SendsThePublicKeyAsAttachment() {
            using (SmtpSink server = new SmtpSink()) {
                int port = server.Port;
                DOMDocument30 com = telveVik.SendMail(fixture.Key, "partner@example.com", "erp@example.com", "Key", "<b>Our key</b>", "127.0.0.1", port, false, false, "erp", "pass");
                XmlDocument net = telveVik.SendMail_NET(fixture.KeyNet, "partner@example.com", "erp@example.com", "Key", "<b>Our key</b>", "127.0.0.1", port, false, false, "erp", "pass");

                Assert.Equal("<success />", Answer(com));
                Assert.Equal("<success />", Answer(net));
                Assert.Equal(new[] { "\0erp\0pass", "\0erp\0pass" }, server.Logins);
                Assert.Equal(2, server.Messages.Count);
                foreach (MimeMessage message in server.Messages) {
                    Assert.Equal("erp@example.com", message.From.Mailboxes.Single().Address);
                    Assert.Equal("partner@example.com", message.To.Mailboxes.Single().Address);
                    Assert.Equal("Key", message.Subject);
                    Assert.Equal("<b>Our key</b>", message.HtmlBody.TrimEnd());
                    MimePart attachment = (MimePart)message.Attachments.Single();
                    Assert.Equal("public_openssh_DSA.pub", attachment.FileName);
                    MemoryStream content = new MemoryStream();
                    attachment.Content.DecodeTo(content);
                    Assert.Equal(fixture.KeyNet.SelectSingleNode("//publickey").InnerText, Encoding.UTF8.GetString(content.ToArray()));
                }
            }
        }

        [Theory]
        [MemberData(nameof(SftpJobNames))]
        public void SftpJob_StopsAtTheLicenceCheck(string job) {
            Assert.Equal("<error>4</error>", Answer(SftpJobs[job].Com(telveVik, fixture.Key)));
            Assert.Equal("<error>4</error>", Answer(SftpJobs[job].Net(telveVik, fixture.KeyNet)));
        }

        [Fact]
        public void CreateDSAKey_WithoutPassword_AnswersError20() {
            Assert.Equal("<error>20</error>", Answer(telveVik.CreateDSAKey("")));
            Assert.Equal("<error>20</error>", Answer(telveVik.CreateDSAKey_NET("")));
        }

        [Fact]
        public void MissingKeyParts_AnswerTheirErrors() {
            Assert.Equal("<error>22</error>", Answer(telveVik.SendMail(null, "a@b.c", "d@e.f", "s", "b", "127.0.0.1", 25, false)));
            Assert.Equal("<error>22</error>", Answer(telveVik.SendMail_NET(null, "a@b.c", "d@e.f", "s", "b", "127.0.0.1", 25, false)));
            string privateOnly = "<key><privatekey>" + fixture.KeyNet.SelectSingleNode("//privatekey").InnerText + "</privatekey></key>";
            Assert.Equal("<error>23</error>", Answer(telveVik.SendMail(Document(privateOnly), "a@b.c", "d@e.f", "s", "b", "127.0.0.1", 25, false)));
            Assert.Equal("<error>23</error>", Answer(telveVik.SendMail_NET(Load(privateOnly), "a@b.c", "d@e.f", "s", "b", "127.0.0.1", 25, false)));

            string publicOnly = "<key><publickey>" + fixture.KeyNet.SelectSingleNode("//publickey").InnerText + "</publickey></key>";
            foreach (var job in SftpJobs) {
                Assert.True("<error>22</error>" == Answer(job.Value.Com(telveVik, null)), job.Key);
                Assert.True("<error>22</error>" == Answer(job.Value.Net(telveVik, null)), job.Key + "_NET");
                Assert.True("<error>24</error>" == Answer(job.Value.Com(telveVik, Document(publicOnly))), job.Key);
                Assert.True("<error>24</error>" == Answer(job.Value.Net(telveVik, Load(publicOnly))), job.Key + "_NET");
            }
        }

        [Fact]
        public void GetFilesFromSFTPWithFilter_WithoutFilter_AnswersError19() {
            Assert.Equal("<error>19</error>", Answer(telveVik.GetFilesFromSFTPWithFilter(fixture.Key, User, Password, "./", "")));
            Assert.Equal("<error>19</error>", Answer(telveVik.GetFilesFromSFTPWithFilter_NET(fixture.KeyNet, User, Password, "./", "")));
        }

        [Fact]
        public void SendMail_WhereNothingListens_AnswersTheFailure() {
            int port = FreePort();
            XmlDocument com = Load(telveVik.SendMail(fixture.Key, "a@b.c", "d@e.f", "s", "b", "127.0.0.1", port, false, false, "u", "p").xml);
            XmlDocument net = telveVik.SendMail_NET(fixture.KeyNet, "a@b.c", "d@e.f", "s", "b", "127.0.0.1", port, false, false, "u", "p");

            foreach (XmlDocument answer in new[] { com, net }) {
                Assert.Equal("error", answer.DocumentElement.Name);
                Assert.NotEmpty(answer.DocumentElement.InnerText);
            }
        }
    }
}
