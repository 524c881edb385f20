/*
 * Exposes SSH key generation, e-mailing of a public key, and SFTP upload, listing and download as
 * one COM-visible class. Nearly every operation comes in two twins that run the same steps: the
 * "_NET" one takes and returns System.Xml XmlDocument, the other takes and returns an MSXML
 * DOMDocument30. A caller first gets a key document from CreateDSAKey, then hands it back as
 * xmlKey to the mail and SFTP methods, which pull the privatekey or publickey text out of it by
 * tag name. Each SFTP call opens its own session against the host and port held in static fields.
 * It unlocks the component, connects, authenticates with the decrypted private key, initializes
 * SFTP, works in the "in" or "out" folder, and disconnects. Results are always small XML documents
 * with a root of success, error or files, and failures report a numeric code string or the
 * exception message.
 */
namespace TelveVik {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Mail;
    using System.Text;
    using System.Xml;
    using System.Configuration.Install;
    using System.Runtime.InteropServices;
    using System.IO;
    using Chilkat;
    using MSXML2;
    

    /// <summary>
    /// COM clients see no class interface of their own (ClassInterfaceType.None), so they reach
    /// these members only through ITelveVik. The fixed Guid keeps the registered class identity
    /// stable across rebuilds. All fields are static, so every instance shares one SFTP host, port
    /// and unlock code.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("5c643b56-6135-42e3-afae-a7506f2562fd")]
    [ComVisible(true)]
    public class TelveVik : ITelveVik {
        /// <summary>
        /// Read once, when the type is first used. If TELVEVIK_SFTP_PORT is unset the port is 22. A
        /// non-numeric value makes int.Parse throw during type initialization, and then no member
        /// of the class can be used.
        /// </summary>
        private static int port = int.Parse(Environment.GetEnvironmentVariable("TELVEVIK_SFTP_PORT") ?? "22");
        /// <summary>
        /// Also read once at type initialization. The value can only be changed through the
        /// TELVEVIK_SFTP_HOST environment variable before the process first touches this class.
        /// </summary>
        private static string sftpHost = Environment.GetEnvironmentVariable("TELVEVIK_SFTP_HOST") ?? "203.0.113.10";
        /// <summary>
        /// Passed to SFtp.UnlockComponent by every SFTP method. If this string is empty, each of
        /// those methods skips the whole session and returns error "14".
        /// </summary>
        private static string chilkatKey = "CHILKAT-UNLOCK-CODE-PLACEHOLDER";
        private static string keyLocation = String.Empty;
        /// <summary>
        /// Only publicKeyName is read in the code shown; SendMail uses it as the attachment file
        /// name. Both fields are public static, so a change made by any caller applies to every
        /// later call.
        /// </summary>
        public static string privateKeyName = "encrypted_openssh_DSA.pem";
        public static string publicKeyName = "public_openssh_DSA.pub";

        public TelveVik() {

        }

        /// <summary>
        /// Returns this host's address as seen from outside, by fetching a plain-text response. The
        /// Trim strips the trailing newline such services append. Network or HTTP failures are not
        /// caught and reach the caller as exceptions.
        /// </summary>
        public string GetPublicIP() {
            using (WebClient client = new WebClient()) {
                // The URL comes from TELVEVIK_PUBLIC_IP_URL when that variable is set, otherwise
                // from the built-in default. The using block disposes the WebClient even when
                // DownloadString throws.
                return client.DownloadString(Environment.GetEnvironmentVariable("TELVEVIK_PUBLIC_IP_URL") ?? "http://icanhazip.com").Trim();
            }
        }

        /// <summary>
        /// E-mails the public half of a key document as an attachment. Errors are reported as
        /// codes, not thrown: a null xmlKey returns "22", and a document with no or empty publickey
        /// element returns "23". Anything thrown while building or sending the mail comes back as
        /// an error document carrying the full exception message.
        /// </summary>
        public XmlDocument SendMail_NET(XmlDocument xmlKey, string recipient, string sender, string subject, string body, string host, int port, bool enableSSL, bool useDefaultCredentials = true, string userName = "", string password = "") {

            if (xmlKey == null) {
                return CreateErrorMessage_NET("22");
            }

            // GetElementsByTagName searches every descendant, so this accepts either the bare key
            // document or the success-wrapped one that CreateDSAKey_NET returns.
            string publicKey = GetPublicKeyFromXml(xmlKey);

            if (string.IsNullOrEmpty(publicKey)) {
                return CreateErrorMessage_NET("23");
            }
            
            try {
                using (var mySmtpClient = new SmtpClient(host)) {
                    mySmtpClient.Port = port;
                    mySmtpClient.EnableSsl = enableSSL; 

                    // Only one of the two credential modes is applied. With the default true, the
                    // SMTP client uses the process's default credentials and userName and password
                    // are ignored. With false, the given name and password are sent even when they
                    // are the empty defaults.
                    if (useDefaultCredentials) {
                        mySmtpClient.UseDefaultCredentials = useDefaultCredentials;
                    }
                    else {
                        mySmtpClient.Credentials = new NetworkCredential(userName, password);
                    }

                    // Argument order follows MailMessage(from, to, subject, body). Sender must be
                    // a valid address and recipient a comma-separated list, otherwise the
                    // constructor throws and the catch turns that into an error document.
                    MailMessage message = new MailMessage(sender, recipient, subject, body);
                    // The body is sent as HTML, so plain-text line breaks in the body are not kept
                    // when shown.
                    message.IsBodyHtml = true;

                    // The key text is UTF-8 encoded into memory and attached under the shared
                    // publicKeyName file name. No file is written to disk.
                    message.Attachments.Add(new Attachment(new MemoryStream(Encoding.UTF8.GetBytes(publicKey)), publicKeyName));

                    // Send blocks until the server accepts or rejects the message. An empty
                    // success element is returned only after Send returns without throwing.
                    mySmtpClient.Send(message);

                    return CreateSuccesMessage_NET("");
                }
            }
            catch (Exception ex) {
                // In this twin the message is passed on at full length. The DOMDocument30 twin
                // cuts it to 245 characters.
                return CreateErrorMessage_NET(ex.Message);
            }
        }

        /// <summary>
        /// Same flow and codes as SendMail_NET, but for COM callers using MSXML. Here the null and
        /// key checks sit inside the try as well, so any exception from reading the key also
        /// becomes an error document.
        /// </summary>
        public DOMDocument30 SendMail(DOMDocument30 xmlKey, string recipient, string sender, string subject, string body, string host, int port, bool enableSSL, bool useDefaultCredentials = true, string userName = "", string password = "") {
            try {
                if (xmlKey == null) {
                    return CreateErrorMessage("22");
                }

                string publicKey = GetPublicKeyFromXml(xmlKey);

                if (string.IsNullOrEmpty(publicKey)) {
                    return CreateErrorMessage("23");
                }

                using (var mySmtpClient = new SmtpClient(host)) {
                    mySmtpClient.Port = port;
                    mySmtpClient.EnableSsl = enableSSL;

                    if (useDefaultCredentials) {
                        mySmtpClient.UseDefaultCredentials = useDefaultCredentials;
                    }
                    else {
                        mySmtpClient.Credentials = new NetworkCredential(userName, password);
                    }

                    MailMessage message = new MailMessage(sender, recipient, subject, body);
                    message.IsBodyHtml = true;

                    message.Attachments.Add(new Attachment(new MemoryStream(Encoding.UTF8.GetBytes(publicKey)), publicKeyName));

                    mySmtpClient.Send(message);

                    return CreateSuccesMessage("");
                }
            }
            catch (Exception ex) {
                // Messages longer than 245 characters are cut to their first 245. For example, a
                // 300-character SMTP failure message returns characters 0 to 244.
                if (ex.Message.Length > 245)
                    return CreateErrorMessage(ex.Message.Substring(0,245));

                return CreateErrorMessage(ex.Message);
            }

        }

        /// <summary>
        /// Generates a new 2048-bit DSA pair and returns it as
        /// &lt;success&gt;&lt;key&gt;&lt;privatekey/&gt;&lt;publickey/&gt;&lt;/key&gt;&lt;/success&gt;.
        /// An empty or null password returns "20" before any key work. A generation failure returns
        /// "1", an empty encrypted export "2", and an empty public export "3". Exceptions become
        /// error documents with their message.
        /// </summary>
        public XmlDocument CreateDSAKey_NET(string password) {
            try {
                // The password is required because it encrypts the exported private key. The SFTP
                // methods must later receive the same password to decrypt it.
                if (string.IsNullOrEmpty(password)) {
                    return CreateErrorMessage_NET("20");
                }
                SshKey key = new SshKey();
                bool success;
                int dsaKeySize = 2048;
                string privateKey = string.Empty;

                // Generate a 2048-bit DSA key.
                success = key.GenerateDsaKey(dsaKeySize);
                if (success != true) {
                    return CreateErrorMessage_NET("1");
                }
                
                //  Get the OpenSSH encrypted PEM private key.
                key.Password = password;
                // The password must be set on the key before this export, since the true argument
                // asks for the encrypted OpenSSH PEM form.
                privateKey = key.ToOpenSshPrivateKey(true);
                if (string.IsNullOrEmpty(privateKey)) {
                    return CreateErrorMessage_NET("2");
                }

                XmlDocument xmlDoc = new XmlDocument();
                XmlElement root = xmlDoc.CreateElement("key");

                XmlElement privateKeyNode = xmlDoc.CreateElement("privatekey");
                privateKeyNode.InnerText = privateKey;
                root.AppendChild(privateKeyNode);

                // Get the RFC 4716 public key.
                privateKey = key.ToRfc4716PublicKey();
                // The public key is exported in RFC 4716 form and stored as the publickey element.
                // SendMail later attaches exactly this text.
                if (string.IsNullOrEmpty(privateKey)) {
                    return CreateErrorMessage_NET("3");
                }

                XmlElement publicKeyNode = xmlDoc.CreateElement("publickey");
                publicKeyNode.InnerText = privateKey;
                root.AppendChild(publicKeyNode);

                // The root element is attached to the document only after both children are in
                // place. An early error return therefore leaves this document unused rather than
                // half-filled.
                xmlDoc.AppendChild(root);

                // The intermediate <key> document is rewrapped under <success>, so callers always
                // check for the success or error root.
                return CreateSuccesKeyMessage_NET(xmlDoc);
            }
            catch (Exception ex) {
                return CreateErrorMessage_NET(ex.Message);
            }
        }

        /// <summary>
        /// MSXML twin of CreateDSAKey_NET with the same codes "20", "1", "2" and "3". It also
        /// truncates exception messages to 245 characters.
        /// </summary>
        public DOMDocument30 CreateDSAKey(string password) {
            try {
                if (string.IsNullOrEmpty(password)) {
                    return CreateErrorMessage("20");
                }
                SshKey key = new SshKey();
                bool success;
                int dsaKeySize = 2048;
                string privateKey = string.Empty;

                // Generate a 2048-bit DSA key.
                success = key.GenerateDsaKey(dsaKeySize);
                if (success != true) {
                    return CreateErrorMessage("1");
                }


                //  Get the OpenSSH encrypted PEM private key.
                key.Password = password;

                privateKey = key.ToOpenSshPrivateKey(true);
                if (string.IsNullOrEmpty(privateKey)) {
                    return CreateErrorMessage("2");
                }

                // The key elements are built in a DOMDocument30 so the MSXML wrapper
                // CreateSuccesKeyMessage can read them by tag name.
                DOMDocument30 xmlDoc = new DOMDocument30();
                IXMLDOMElement root = xmlDoc.createElement("key");

                IXMLDOMElement privateKeyNode = xmlDoc.createElement("privatekey");
                // In MSXML, setting the .text property writes the PEM text as an escaped text
                // node, the same way InnerText does in the .NET twin.
                privateKeyNode.text = privateKey;
                root.appendChild(privateKeyNode);

                // Get the RFC 4716 public key.
                privateKey = key.ToRfc4716PublicKey();
                if (string.IsNullOrEmpty(privateKey)) {
                    return CreateErrorMessage("3");
                }
                                
                IXMLDOMElement publicKeyNode = xmlDoc.createElement("publickey");
                publicKeyNode.text = privateKey;
                root.appendChild(publicKeyNode);

                xmlDoc.appendChild(root);

                return CreateSuccesKeyMessage(xmlDoc);
            }
            catch (Exception ex) {
                if (ex.Message.Length > 245)
                    return CreateErrorMessage(ex.Message.Substring(0, 245));

                return CreateErrorMessage(ex.Message);
            }
        }

        /// <summary>
        /// Uploads every file directly inside a local directory to the server's "in" folder, one
        /// file at a time over one session. Codes before connecting: "22" for a null key document
        /// and "24" for no privatekey text. It stops at the first failing file and returns that
        /// step's code, so files already sent stay on the server.
        /// </summary>
        public XmlDocument UploadMultipleFilesToSFTP_NET(XmlDocument xmlKey, string userName, string password, string directory) {
            if (xmlKey == null) {
                return CreateErrorMessage_NET("22");
            }

            // This reads the encrypted PEM text only. It is decrypted later with the password
            // argument, at the FromOpenSshPrivateKey step.
            string privateKey = GetPrivateKeyFromXml(xmlKey);

            if (string.IsNullOrEmpty(privateKey)) {
                return CreateErrorMessage_NET("24");
            }

            try {
                // An empty unlock code skips the whole session and falls through to error "14".
                if (!string.IsNullOrEmpty(chilkatKey)) {
                    SFtp sftp = new SFtp();
                    bool success;

                    // The component must be unlocked before any other SFtp call. A failed unlock
                    // returns "4" without touching the network.
                    success = sftp.UnlockComponent(chilkatKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("4");
                    }

                    //  Set some timeouts, in milliseconds.
                    sftp.ConnectTimeoutMs = 15000;
                    // The connect timeout limits only the TCP and SSH handshake at 15 seconds. The
                    // idle timeout at 30 seconds limits each later wait for server data, so a
                    // stalled transfer fails rather than hangs.
                    sftp.IdleTimeoutMs = 30000;

                    //  Connect to the SSH server.
                    success = sftp.Connect(sftpHost, port);
                    // Connect uses the static host and port read at type initialization. Failure
                    // returns "5".
                    if (success != true) {
                        return CreateErrorMessage_NET("5");
                    }

                    SshKey sshPrivateKey = new SshKey();
                    if (string.IsNullOrEmpty(privateKey)) {
                        return CreateErrorMessage_NET("6");
                    }

                    sshPrivateKey.Password = password;
                    // The key password must be set before FromOpenSshPrivateKey so the encrypted
                    // PEM can be decrypted. A wrong password or damaged PEM returns "7".
                    success = sshPrivateKey.FromOpenSshPrivateKey(privateKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("7");
                    }

                    // Public-key login only: the password argument served only to decrypt the key
                    // and is never sent as a login password. A rejected login returns "8".
                    success = sftp.AuthenticatePk(userName, sshPrivateKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("8");
                    }

                    //  After authenticating, the SFTP subsystem must be initialized:
                    success = sftp.InitializeSftp();
                    if (success != true) {
                        return CreateErrorMessage_NET("9");
                    }

                    //  Open a directory on the server...
                    string dirHandle = sftp.OpenDir("in");
                    // Opening "in" is used only as a check that the folder exists and can be
                    // opened, with "10" if not. The handle is then replaced by the first file
                    // handle.
                    if (dirHandle == null) {
                        return CreateErrorMessage_NET("10");
                    }

                    // GetFiles lists only files directly in this folder, not subfolders. A missing
                    // directory throws and ends up in the catch.
                    DirectoryInfo dir = new DirectoryInfo(directory);
                    // RealPath(".") resolves the login's current directory on the server, so
                    // uploads land in <home>/in. For example, "/home/u" with a local "a.csv"
                    // targets "/home/u/in/a.csv".
                    string homeDir = sftp.RealPath(".", "");

                    foreach (var file in dir.GetFiles()) {
                        // The createTruncate mode replaces any remote file of the same name. Each
                        // file gets its own handle, which is closed before the next iteration.
                        dirHandle = sftp.OpenFile(homeDir+"/in/"+file.Name, "writeOnly", "createTruncate");
                        if (dirHandle == null) {
                            return CreateErrorMessage_NET("11");
                        }

                        // UploadFile streams the local file by its full path into the already
                        // opened remote handle. Failure returns "12".
                        success = sftp.UploadFile(dirHandle, file.FullName);
                        if (success != true) {
                            return CreateErrorMessage_NET("12");
                        }

                        // Each handle must be closed before the next OpenFile; a close failure
                        // returns "13" and ends the loop.
                        success = sftp.CloseHandle(dirHandle);
                        if (success != true) {
                            return CreateErrorMessage_NET("13");
                        }
                    }

                    // The session is closed only on the success path. Every early return leaves
                    // the Disconnect to the SFtp object.
                    sftp.Disconnect();
                    return CreateSuccesMessage_NET("");
                }
                // Reached only when the unlock code is empty.
                return CreateErrorMessage_NET("14");
            }
            catch (Exception ex) {
                return CreateErrorMessage_NET(ex.Message);
            }
        }

        /// <summary>
        /// MSXML twin of UploadMultipleFilesToSFTP_NET with the same step codes. It truncates
        /// exception text to 245 characters.
        /// </summary>
        public DOMDocument30 UploadMultipleFilesToSFTP(DOMDocument30 xmlKey, string userName, string password, string directory) {
            try {
                if (xmlKey == null) {
                    return CreateErrorMessage("22");
                }

                // An empty result returns "24", so the later FromOpenSshPrivateKey step always
                // receives non-empty PEM text.
                string privateKey = GetPrivateKeyFromXml(xmlKey);

                if (string.IsNullOrEmpty(privateKey)) {
                    return CreateErrorMessage("24");
                }

                if (!string.IsNullOrEmpty(chilkatKey)) {
                    SFtp sftp = new SFtp();
                    bool success;

                    success = sftp.UnlockComponent(chilkatKey);
                    if (success != true) {
                        return CreateErrorMessage("4");
                    }

                    //  Set some timeouts, in milliseconds.
                    sftp.ConnectTimeoutMs = 15000;
                    sftp.IdleTimeoutMs = 30000;

                    //  Connect to the SSH server.
                    success = sftp.Connect(sftpHost, port);
                    if (success != true) {
                        return CreateErrorMessage("5");
                    }

                    SshKey sshPrivateKey = new SshKey();

                    sshPrivateKey.Password = password;
                    success = sshPrivateKey.FromOpenSshPrivateKey(privateKey);
                    if (success != true) {
                        return CreateErrorMessage("7");
                    }

                    success = sftp.AuthenticatePk(userName, sshPrivateKey);
                    if (success != true) {
                        return CreateErrorMessage("8");
                    }

                    //  After authenticating, the SFTP subsystem must be initialized:
                    success = sftp.InitializeSftp();
                    if (success != true) {
                        return CreateErrorMessage("9");
                    }

                    //  Open a directory on the server...
                    string dirHandle = sftp.OpenDir("in");
                    if (dirHandle == null) {
                        return CreateErrorMessage("10");
                    }

                    // Same local listing as the .NET twin: top-level files only, and each
                    // overwrites a same-named file in <home>/in.
                    DirectoryInfo dir = new DirectoryInfo(directory);
                    string homeDir = sftp.RealPath(".", "");

                    foreach (var file in dir.GetFiles()) {
                        dirHandle = sftp.OpenFile(homeDir + "/in/" + file.Name, "writeOnly", "createTruncate");
                        if (dirHandle == null) {
                            return CreateErrorMessage("11");
                        }

                        success = sftp.UploadFile(dirHandle, file.FullName);
                        if (success != true) {
                            return CreateErrorMessage("12");
                        }

                        success = sftp.CloseHandle(dirHandle);
                        if (success != true) {
                            return CreateErrorMessage("13");
                        }
                    }

                    sftp.Disconnect();
                    return CreateSuccesMessage("");
                }
                return CreateErrorMessage("14");
            }
            catch (Exception ex) {
                if (ex.Message.Length > 245)
                    return CreateErrorMessage(ex.Message.Substring(0, 245));

                return CreateErrorMessage(ex.Message);
            }
        }

        /// <summary>
        /// Writes one in-memory XML document as a text file into the server's "in" folder. An empty
        /// fileName becomes a new GUID plus ".xml", and an empty encoding becomes "utf-8". Codes:
        /// "22" for a null key, "24" for no privatekey, then the shared step codes "4" to "13".
        /// Session steps match UploadFileToSFTP_NET.
        /// </summary>
        public XmlDocument UploadFileToSFTPXML_NET(XmlDocument xmlKey, string userName, string password, XmlDocument doc, string fileName = "", string encoding = "utf-8") {
            if (xmlKey == null) {
                return CreateErrorMessage_NET("22");
            }            
            
            // Only null or empty is replaced. Any other value is passed on lower-cased and must be
            // a charset name WriteFileText accepts, otherwise the write returns "12".
            if (string.IsNullOrEmpty(encoding)) {
                encoding = "utf-8";
            }

            string privateKey = GetPrivateKeyFromXml(xmlKey);

            if (string.IsNullOrEmpty(privateKey)) {
                return CreateErrorMessage_NET("24");
            }

            try {
                if (!string.IsNullOrEmpty(chilkatKey)) {
                    SFtp sftp = new SFtp();
                    bool success;

                    success = sftp.UnlockComponent(chilkatKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("4");
                    }

					//  Set some timeouts, in milliseconds.
                    sftp.ConnectTimeoutMs = 15000;
                    sftp.IdleTimeoutMs = 30000;

                    //  Connect to the SSH server.
                    success = sftp.Connect(sftpHost, port);
                    if (success != true) {
                        return CreateErrorMessage_NET("5");
                    }

                    SshKey sshPrivateKey = new SshKey();

                    if (string.IsNullOrEmpty(privateKey)) {
                        return CreateErrorMessage_NET("6");
                    }

                    sshPrivateKey.Password = password;
                    success = sshPrivateKey.FromOpenSshPrivateKey(privateKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("7");
                    }

                    success = sftp.AuthenticatePk(userName, sshPrivateKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("8");
                    }

                    //  After authenticating, the SFTP subsystem must be initialized:
                    success = sftp.InitializeSftp();
                    if (success != true) {
                        return CreateErrorMessage_NET("9");
                    }

                    //  Open a directory on the server...
                    string dirHandle = sftp.OpenDir("in");
                    if (dirHandle == null) {
                        return CreateErrorMessage_NET("10");
                    }

                    // The default name is unique per call, for example "3f2b…-….xml", so repeated
                    // uploads without a name never overwrite each other.
                    if (string.IsNullOrEmpty(fileName)) {
                        fileName = Guid.NewGuid().ToString() + ".xml";
                    }

                    // fileName is joined unchanged after "/in/". A name containing "/" therefore
                    // points into a subfolder, which must already exist.
                    string homeDir = sftp.RealPath(".", "");
                    dirHandle = sftp.OpenFile(homeDir + "/in/" + fileName, "writeOnly", "createTruncate");
                    if (dirHandle == null) {
                        return CreateErrorMessage_NET("11");
                    }

                    // OuterXml serializes the whole document including any declaration, and the
                    // text is written in the requested encoding. A declaration naming a different
                    // encoding from this argument is not adjusted. A null doc throws here and ends
                    // in the catch.
                    success = sftp.WriteFileText(dirHandle, encoding.ToLower(), doc.OuterXml);
                    if (success != true) {
                        return CreateErrorMessage_NET("12");
                    }

                    //  Close the file.
                    success = sftp.CloseHandle(dirHandle);
                    if (success != true) {
                        return CreateErrorMessage_NET("13");
                    }

                    sftp.Disconnect();
                    return CreateSuccesMessage_NET("");
                }
                return CreateErrorMessage_NET("14");
            }
            catch (Exception ex) {
                return CreateErrorMessage_NET(ex.Message);
            }
        }

        /// <summary>
        /// MSXML twin of UploadFileToSFTPXML_NET. It serializes the DOMDocument30 through its .xml
        /// property and truncates exception text to 245 characters.
        /// </summary>
        public DOMDocument30 UploadFileToSFTPXML(DOMDocument30 xmlKey, string userName, string password, DOMDocument30 doc, string fileName = "", string encoding = "utf-8") {
            try {
                
                // The encoding default is applied before the key checks here. Every path still
                // uses "utf-8" for an empty value.
                if (string.IsNullOrEmpty(encoding)) {
                    encoding = "utf-8";
                }

                if (xmlKey == null) {
                    return CreateErrorMessage("22");
                }

                string privateKey = GetPrivateKeyFromXml(xmlKey);

                if (string.IsNullOrEmpty(privateKey)) {
                    return CreateErrorMessage("24");
                }

                if (!string.IsNullOrEmpty(chilkatKey)) {
                    SFtp sftp = new SFtp();
                    bool success;

                    success = sftp.UnlockComponent(chilkatKey);
                    if (success != true) {
                        return CreateErrorMessage("4");
                    }

                    //  Set some timeouts, in milliseconds.
                    sftp.ConnectTimeoutMs = 15000;
                    sftp.IdleTimeoutMs = 30000;

                    //  Connect to the SSH server.
                    success = sftp.Connect(sftpHost, port);
                    if (success != true) {
                        return CreateErrorMessage("5");
                    }

                    SshKey sshPrivateKey = new SshKey();

                    sshPrivateKey.Password = password;
                    success = sshPrivateKey.FromOpenSshPrivateKey(privateKey);
                    if (success != true) {
                        return CreateErrorMessage("7");
                    }

                    success = sftp.AuthenticatePk(userName, sshPrivateKey);
                    if (success != true) {
                        return CreateErrorMessage("8");
                    }

                    //  After authenticating, the SFTP subsystem must be initialized:
                    success = sftp.InitializeSftp();
                    if (success != true) {
                        return CreateErrorMessage("9");
                    }

                    //  Open a directory on the server...
                    string dirHandle = sftp.OpenDir("in");
                    if (dirHandle == null) {
                        return CreateErrorMessage("10");
                    }

                    if (string.IsNullOrEmpty(fileName)) {
                        fileName = Guid.NewGuid().ToString() + ".xml";
                    }
                    string homeDir = sftp.RealPath(".", "");
                    dirHandle = sftp.OpenFile(homeDir + "/in/" + fileName, "writeOnly", "createTruncate");
                    if (dirHandle == null) {
                        return CreateErrorMessage("11");
                    }

                    // The DOMDocument30 .xml property gives the document's serialized text, which
                    // is written in the chosen encoding just like the .NET twin.
                    success = sftp.WriteFileText(dirHandle, encoding.ToLower(), doc.xml);
                    if (success != true) {
                        return CreateErrorMessage("12");
                    }

                    //  Close the file.
                    success = sftp.CloseHandle(dirHandle);
                    if (success != true) {
                        return CreateErrorMessage("13");
                    }

                    sftp.Disconnect();
                    return CreateSuccesMessage("");
                }
                return CreateErrorMessage("14");
            }
            catch (Exception ex) {
                if (ex.Message.Length > 245)
                    return CreateErrorMessage(ex.Message.Substring(0, 245));

                return CreateErrorMessage(ex.Message);
            }
        }

        /// <summary>
        /// Uploads one local file, named by its path, into the server's "in" folder under its own
        /// file name. Codes and session steps are the same as the other upload methods. A null file
        /// throws at the name extraction and comes back as an error document.
        /// </summary>
        public XmlDocument UploadFileToSFTP_NET(XmlDocument xmlKey, string userName, string password, string file) {
            if (xmlKey == null) {
                return CreateErrorMessage_NET("22");
            }

            string privateKey = GetPrivateKeyFromXml(xmlKey);

            if (string.IsNullOrEmpty(privateKey)) {
                return CreateErrorMessage_NET("24");
            }

            try {
                if (!string.IsNullOrEmpty(chilkatKey)) {
                    SFtp sftp = new SFtp();
                    bool success;

                    success = sftp.UnlockComponent(chilkatKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("4");
                    }

                    //  Set some timeouts, in milliseconds.
                    sftp.ConnectTimeoutMs = 15000;
                    sftp.IdleTimeoutMs = 30000;

                    //  Connect to the SSH server.
                    success = sftp.Connect(sftpHost, port);
                    if (success != true) {
                        return CreateErrorMessage_NET("5");
                    }

                    SshKey sshPrivateKey = new SshKey();

                    if (string.IsNullOrEmpty(privateKey)) {
                        return CreateErrorMessage_NET("6");
                    }

                    sshPrivateKey.Password = password;
                    success = sshPrivateKey.FromOpenSshPrivateKey(privateKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("7");
                    }

                    success = sftp.AuthenticatePk(userName, sshPrivateKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("8");
                    }

                    //  After authenticating, the SFTP subsystem must be initialized:
                    success = sftp.InitializeSftp();
                    if (success != true) {
                        return CreateErrorMessage_NET("9");
                    }

                    //  Open a directory on the server...
                    string dirHandle = sftp.OpenDir("in");
                    if (dirHandle == null) {
                        return CreateErrorMessage_NET("10");
                    }

                    // Keeps the text after the last backslash. For example, "C:\data\a.xml" gives
                    // "a.xml". With no backslash, LastIndexOf returns -1, so +1 gives 0 and the
                    // whole string is used. Forward slashes are not split.
                    string fileName = file.Substring(file.LastIndexOf("\\") + 1);
                    string homeDir = sftp.RealPath(".", "");
                    dirHandle = sftp.OpenFile(homeDir + "/in/" + fileName, "writeOnly", "createTruncate");
                    if (dirHandle == null) {
                        return CreateErrorMessage_NET("11");
                    }

                    // The full original path, not the extracted name, is used as the local source.
                    success = sftp.UploadFile(dirHandle, file);
                    if (success != true) {
                        return CreateErrorMessage_NET("12");
                    }

                    //  Close the file.
                    success = sftp.CloseHandle(dirHandle);
                    if (success != true) {
                        return CreateErrorMessage_NET("13");
                    }

                    sftp.Disconnect();
                    return CreateSuccesMessage_NET("");
                }
                return CreateErrorMessage_NET("14");
            }
            catch (Exception ex) {
                return CreateErrorMessage_NET(ex.Message);
            }
        }

        /// <summary>
        /// MSXML twin of UploadFileToSFTP_NET, with the same backslash name extraction, codes and
        /// 245-character truncation.
        /// </summary>
        public DOMDocument30 UploadFileToSFTP(DOMDocument30 xmlKey, string userName, string password, string file) {
            try {
                if (xmlKey == null) {
                    return CreateErrorMessage("22");
                }

                string privateKey = GetPrivateKeyFromXml(xmlKey);

                if (string.IsNullOrEmpty(privateKey)) {
                    return CreateErrorMessage("24");
                }

                if (!string.IsNullOrEmpty(chilkatKey)) {
                    SFtp sftp = new SFtp();
                    bool success;

                    success = sftp.UnlockComponent(chilkatKey);
                    if (success != true) {
                        return CreateErrorMessage("4");
                    }

                    //  Set some timeouts, in milliseconds.
                    sftp.ConnectTimeoutMs = 15000;
                    sftp.IdleTimeoutMs = 30000;

                    //  Connect to the SSH server.
                    success = sftp.Connect(sftpHost, port);
                    if (success != true) {
                        return CreateErrorMessage("5");
                    }

                    SshKey sshPrivateKey = new SshKey();

                    sshPrivateKey.Password = password;
                    success = sshPrivateKey.FromOpenSshPrivateKey(privateKey);
                    if (success != true) {
                        return CreateErrorMessage("7");
                    }

                    success = sftp.AuthenticatePk(userName, sshPrivateKey);
                    if (success != true) {
                        return CreateErrorMessage("8");
                    }

                    //  After authenticating, the SFTP subsystem must be initialized:
                    success = sftp.InitializeSftp();
                    if (success != true) {
                        return CreateErrorMessage("9");
                    }

                    //  Open a directory on the server...
                    string dirHandle = sftp.OpenDir("in");
                    if (dirHandle == null) {
                        return CreateErrorMessage("10");
                    }

                    // Same rule as the .NET twin: "dir\file.txt" becomes "file.txt", and a name
                    // with no backslash is used as given.
                    string fileName = file.Substring(file.LastIndexOf("\\") + 1);
                    string homeDir = sftp.RealPath(".", "");
                    dirHandle = sftp.OpenFile(homeDir + "/in/" + fileName, "writeOnly", "createTruncate");
                    if (dirHandle == null) {
                        return CreateErrorMessage("11");
                    }

                    success = sftp.UploadFile(dirHandle, file);
                    if (success != true) {
                        return CreateErrorMessage("12");
                    }

                    //  Close the file.
                    success = sftp.CloseHandle(dirHandle);
                    if (success != true) {
                        return CreateErrorMessage("13");
                    }

                    sftp.Disconnect();
                    return CreateSuccesMessage("");
                }
                return CreateErrorMessage("14");
            }
            catch (Exception ex) {
                if (ex.Message.Length > 245)
                    return CreateErrorMessage(ex.Message.Substring(0, 245));

                return CreateErrorMessage(ex.Message);
            }
        }

        public XmlDocument GetFileListFromSFTP_NET(XmlDocument xmlKey, string userName, string password) {
            if (xmlKey == null) {
                return CreateErrorMessage_NET("22");
            }

            string privateKey = GetPrivateKeyFromXml(xmlKey);

            if (string.IsNullOrEmpty(privateKey)) {
                return CreateErrorMessage_NET("24");
            }

            try {
                if (!string.IsNullOrEmpty(chilkatKey)) {
                    SFtp sftp = new SFtp();
                    bool success;

                    success = sftp.UnlockComponent(chilkatKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("4");
                    }

                    //  Set some timeouts, in milliseconds.
                    sftp.ConnectTimeoutMs = 15000;
                    sftp.IdleTimeoutMs = 30000;

                    //  Connect to the SSH server.
                    success = sftp.Connect(sftpHost, port);
                    if (success != true) {
                        return CreateErrorMessage_NET("5");
                    }

                    SshKey sshPrivateKey = new SshKey();
                    if (string.IsNullOrEmpty(privateKey)) {
                        return CreateErrorMessage_NET("6");
                    }

                    sshPrivateKey.Password = password;
                    success = sshPrivateKey.FromOpenSshPrivateKey(privateKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("7");
                    }

                    success = sftp.AuthenticatePk(userName, sshPrivateKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("8");
                    }

                    //  After authenticating, the SFTP subsystem must be initialized:
                    success = sftp.InitializeSftp();
                    if (success != true) {
                        return CreateErrorMessage_NET("9");
                    }

                    //  Open a directory on the server...
                    string dirHandle = sftp.OpenDir("out");
                    // A failed open of "out" returns "17" here, whereas the upload methods use
                    // "10" for failing to open "in".
                    if (dirHandle == null) {
                        return CreateErrorMessage_NET("17");
                    }
                    //  Download the directory listing:
                    SFtpDir dirListing = sftp.ReadDir(dirHandle);
                    // ReadDir fetches the complete listing for the open folder handle in one call,
                    // and the loop below reads from this local object only.
                    if (dirListing == null) {
                        return CreateErrorMessage_NET("15");
                    }

                    int i = 0;
                    // The count covers both files and subdirectories, so folder names appear in
                    // the result alongside file names.
                    int n = dirListing.NumFilesAndDirs;

                    List<string> fileNames = new List<string>();

                    // Index i runs from 0 to n-1. With n = 0 the loop body never runs and an empty
                    // <files/> element is returned.
                    while (i < n) {
                        SFtpFile fileObj = dirListing.GetFileObject(i);

                        // Only the name is kept; sizes, dates and types from the listing are
                        // dropped.
                        fileNames.Add(fileObj.Filename);
                        i = i + 1;
                    }

                    success = sftp.CloseHandle(dirHandle);
                    if (success != true) {
                        return CreateErrorMessage_NET("16");
                    }

                    sftp.Disconnect();
                    // The folder handle is closed and the session disconnected before the document
                    // is built, so building it uses no network.
                    return CreateFileListDocument_NET(fileNames);
                }
                return CreateErrorMessage_NET("14");
            }
            catch (Exception ex) {
                return CreateErrorMessage_NET(ex.Message);
            }
        }

        /// <summary>
        /// MSXML twin of GetFileListFromSFTP_NET with codes "17", "15" and "16", and 245-character
        /// truncation of exception text.
        /// </summary>
        public DOMDocument30 GetFileListFromSFTP(DOMDocument30 xmlKey, string userName, string password) {
            try {
                if (xmlKey == null) {
                    return CreateErrorMessage("22");
                }

                string privateKey = GetPrivateKeyFromXml(xmlKey);

                if (string.IsNullOrEmpty(privateKey)) {
                    return CreateErrorMessage("24");
                }

                if (!string.IsNullOrEmpty(chilkatKey)) {

                    SFtp sftp = new SFtp();
                    bool success;

                    success = sftp.UnlockComponent(chilkatKey);
                    if (success != true) {
                        return CreateErrorMessage("4");
                    }

                    //  Set some timeouts, in milliseconds.
                    sftp.ConnectTimeoutMs = 15000;
                    sftp.IdleTimeoutMs = 30000;

                    //  Connect to the SSH server.
                    success = sftp.Connect(sftpHost, port);
                    if (success != true) {
                        return CreateErrorMessage("5");
                    }

                    SshKey sshPrivateKey = new SshKey();

                    sshPrivateKey.Password = password;
                    success = sshPrivateKey.FromOpenSshPrivateKey(privateKey);
                    if (success != true) {
                        return CreateErrorMessage("7");
                    }

                    success = sftp.AuthenticatePk(userName, sshPrivateKey);
                    if (success != true) {
                        return CreateErrorMessage("8");
                    }

                    //  After authenticating, the SFTP subsystem must be initialized:
                    success = sftp.InitializeSftp();
                    if (success != true) {
                        return CreateErrorMessage("9");
                    }

                    //  Open a directory on the server...
                    string dirHandle = sftp.OpenDir("out");
                    if (dirHandle == null) {
                        return CreateErrorMessage("17");
                    }
                    //  Download the directory listing:
                    SFtpDir dirListing = sftp.ReadDir(dirHandle);
                    if (dirListing == null) {
                        return CreateErrorMessage("15");
                    }

                    int i = 0;
                    int n = dirListing.NumFilesAndDirs;

                    List<string> fileNames = new List<string>();

                    while (i < n) {
                        SFtpFile fileObj = dirListing.GetFileObject(i);

                        fileNames.Add(fileObj.Filename);
                        i = i + 1;
                    }

                    success = sftp.CloseHandle(dirHandle);
                    if (success != true) {
                        return CreateErrorMessage("16");
                    }

                    sftp.Disconnect();

                    return CreateFileListDocument(fileNames);

                }
                return CreateErrorMessage("14");
            }
            catch (Exception ex) {
                if (ex.Message.Length > 245)
                    return CreateErrorMessage(ex.Message.Substring(0, 245));

                return CreateErrorMessage(ex.Message);
            }
        }

        /// <summary>
        /// Downloads every acceptable entry of the server's "out" folder into a local folder.
        /// Entries that fail IsPlainFileName are skipped. Each kept file is opened read-only,
        /// downloaded to saveLocation + name, and closed. The first failing file stops the run:
        /// "11" for open, "18" for download, "13" for close. Files already saved stay on disk.
        /// </summary>
        public XmlDocument GetAllFilesFromSFTP_NET(XmlDocument xmlKey, string userName, string password, string saveLocation) {
            if (xmlKey == null) {
                return CreateErrorMessage_NET("22");
            }

            string privateKey = GetPrivateKeyFromXml(xmlKey);

            if (string.IsNullOrEmpty(privateKey)) {
                return CreateErrorMessage_NET("24");
            }

            try {
                if (!string.IsNullOrEmpty(chilkatKey)) {
                    SFtp sftp = new SFtp();
                    bool success;

                    success = sftp.UnlockComponent(chilkatKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("4");
                    }

                    //  Set some timeouts, in milliseconds.
                    sftp.ConnectTimeoutMs = 15000;
                    sftp.IdleTimeoutMs = 30000;

                    //  Connect to the SSH server.
                    success = sftp.Connect(sftpHost, port);
                    if (success != true) {
                        return CreateErrorMessage_NET("5");
                    }

                    SshKey sshPrivateKey = new SshKey();
                    if (string.IsNullOrEmpty(privateKey)) {
                        return CreateErrorMessage_NET("6");
                    }

                    sshPrivateKey.Password = password;
                    success = sshPrivateKey.FromOpenSshPrivateKey(privateKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("7");
                    }

                    success = sftp.AuthenticatePk(userName, sshPrivateKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("8");
                    }

                    //  After authenticating, the SFTP subsystem must be initialized:
                    success = sftp.InitializeSftp();
                    if (success != true) {
                        return CreateErrorMessage_NET("9");
                    }

                    //  Open a directory on the server...
                    string dirHandle = sftp.OpenDir("out");
                    if (dirHandle == null) {
                        return CreateErrorMessage_NET("17");
                    }
                    //  Download the directory listing:
                    SFtpDir dirListing = sftp.ReadDir(dirHandle);
                    if (dirListing == null) {
                        return CreateErrorMessage_NET("15");
                    }

                    int i = 0;
                    int n = dirListing.NumFilesAndDirs;

                    // The loop is index-driven rather than foreach, so every path through the
                    // body, including the skip, must increase i.
                    while (i < n) {
                        SFtpFile fileObj = dirListing.GetFileObject(i);

                        // Entries such as ".", "..", empty names, or names with characters invalid
                        // in a local file name are skipped. The joined local path is therefore
                        // always a single file name directly under saveLocation.
                        if (!IsPlainFileName(fileObj.Filename)) {
                            i = i + 1;
                            continue;
                        }

                        // OriginalPath is the path the listing was opened with ("out"), so the
                        // remote path is "out/<name>". The folder handle variable is reused here
                        // for the file handle.
                        dirHandle = sftp.OpenFile(dirListing.OriginalPath + "/" + fileObj.Filename, "readOnly", "openExisting");
                        if (dirHandle == null) {
                            return CreateErrorMessage_NET("11");
                        }

                        // Plain string concatenation with no separator added, so saveLocation must
                        // end with one. For example, "C:\in\" plus "a.xml" gives "C:\in\a.xml",
                        // but "C:\in" would give "C:\ina.xml".
                        string localPath = saveLocation + fileObj.Filename;

                        // DownloadFile writes the local file from the open handle and replaces a
                        // same-named local file. Failure returns "18".
                        success = sftp.DownloadFile(dirHandle, localPath);
                        if (success != true) {
                            return CreateErrorMessage_NET("18");
                        }

                        success = sftp.CloseHandle(dirHandle);
                        if (success != true) {
                            return CreateErrorMessage_NET("13");
                        }

                        // Moves to the next listing entry only after the current file's handle has
                        // been closed.
                        i = i + 1;
                    }

                    sftp.Disconnect();
                    return CreateSuccesMessage_NET("");

                }
                return CreateErrorMessage_NET("14");
            }
            catch (Exception ex) {
                return CreateErrorMessage_NET(ex.Message);
            }
        }

        /// <summary>
        /// MSXML twin of GetAllFilesFromSFTP_NET, with the same skipping, local path rule, codes
        /// and 245-character truncation.
        /// </summary>
        public DOMDocument30 GetAllFilesFromSFTP(DOMDocument30 xmlKey, string userName, string password, string saveLocation) {
            try {
                if (xmlKey == null) {
                    return CreateErrorMessage("22");
                }

                string privateKey = GetPrivateKeyFromXml(xmlKey);

                if (string.IsNullOrEmpty(privateKey)) {
                    return CreateErrorMessage("24");
                }

                if (!string.IsNullOrEmpty(chilkatKey)) {
                    SFtp sftp = new SFtp();
                    bool success;

                    success = sftp.UnlockComponent(chilkatKey);
                    if (success != true) {
                        return CreateErrorMessage("4");
                    }

                    //  Set some timeouts, in milliseconds.
                    sftp.ConnectTimeoutMs = 15000;
                    sftp.IdleTimeoutMs = 30000;

                    //  Connect to the SSH server.
                    success = sftp.Connect(sftpHost, port);
                    if (success != true) {
                        return CreateErrorMessage("5");
                    }

                    SshKey sshPrivateKey = new SshKey();

                    sshPrivateKey.Password = password;
                    success = sshPrivateKey.FromOpenSshPrivateKey(privateKey);
                    if (success != true) {
                        return CreateErrorMessage("7");
                    }

                    success = sftp.AuthenticatePk(userName, sshPrivateKey);
                    if (success != true) {
                        return CreateErrorMessage("8");
                    }

                    //  After authenticating, the SFTP subsystem must be initialized:
                    success = sftp.InitializeSftp();
                    if (success != true) {
                        return CreateErrorMessage("9");
                    }

                    //  Open a directory on the server...
                    string dirHandle = sftp.OpenDir("out");
                    if (dirHandle == null) {
                        return CreateErrorMessage("17");
                    }
                    //  Download the directory listing:
                    SFtpDir dirListing = sftp.ReadDir(dirHandle);
                    if (dirListing == null) {
                        return CreateErrorMessage("15");
                    }

                    int i = 0;
                    int n = dirListing.NumFilesAndDirs;
                    while (i < n) {
                        SFtpFile fileObj = dirListing.GetFileObject(i);

                        // Same name check as the .NET twin. Rejected entries advance i and produce
                        // no download and no error.
                        if (!IsPlainFileName(fileObj.Filename)) {
                            i = i + 1;
                            continue;
                        }

                        dirHandle = sftp.OpenFile(dirListing.OriginalPath + "/" + fileObj.Filename, "readOnly", "openExisting");
                        if (dirHandle == null) {
                            return CreateErrorMessage("11");
                        }

                        // saveLocation needs its own trailing separator here as well.
                        string localPath = saveLocation + fileObj.Filename;

                        success = sftp.DownloadFile(dirHandle, localPath);
                        if (success != true) {
                            return CreateErrorMessage("18");
                        }

                        success = sftp.CloseHandle(dirHandle);
                        if (success != true) {
                            return CreateErrorMessage("13");
                        }

                        i = i + 1;
                    }

                    sftp.Disconnect();
                    return CreateSuccesMessage("");

                }
                return CreateErrorMessage("14");
            }
            catch (Exception ex) {
                if (ex.Message.Length > 245)
                    return CreateErrorMessage(ex.Message.Substring(0, 245));

                return CreateErrorMessage(ex.Message);
            }
        }

        /// <summary>
        /// Like GetAllFilesFromSFTP_NET, but only names that contain filter as a case-sensitive
        /// substring are downloaded. An empty or null filter returns "19" before any connection is
        /// made, but only after the unlock code has been found non-empty.
        /// </summary>
        public XmlDocument GetFilesFromSFTPWithFilter_NET(XmlDocument xmlKey, string userName, string password, string saveLocation, string filter) {
            if (xmlKey == null) {
                return CreateErrorMessage_NET("22");
            }

            string privateKey = GetPrivateKeyFromXml(xmlKey);

            if (string.IsNullOrEmpty(privateKey)) {
                return CreateErrorMessage_NET("24");
            }

            try {
                if (!string.IsNullOrEmpty(chilkatKey)) {
                    // This check sits inside the unlock-code branch. With an empty unlock code,
                    // "14" is returned even when the filter is also empty.
                    if (string.IsNullOrEmpty(filter)) {
                        return CreateErrorMessage_NET("19");
                    }

                    SFtp sftp = new SFtp();
                    bool success;

                    success = sftp.UnlockComponent(chilkatKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("4");
                    }

                    //  Set some timeouts, in milliseconds.
                    sftp.ConnectTimeoutMs = 15000;
                    sftp.IdleTimeoutMs = 30000;

                    //  Connect to the SSH server.
                    success = sftp.Connect(sftpHost, port);
                    if (success != true) {
                        return CreateErrorMessage_NET("5");
                    }

                    SshKey sshPrivateKey = new SshKey();
                    if (string.IsNullOrEmpty(privateKey)) {
                        return CreateErrorMessage_NET("6");
                    }

                    sshPrivateKey.Password = password;
                    success = sshPrivateKey.FromOpenSshPrivateKey(privateKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("7");
                    }

                    success = sftp.AuthenticatePk(userName, sshPrivateKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("8");
                    }

                    //  After authenticating, the SFTP subsystem must be initialized:
                    success = sftp.InitializeSftp();
                    if (success != true) {
                        return CreateErrorMessage_NET("9");
                    }

                    //  Open a directory on the server...
                    string dirHandle = sftp.OpenDir("out");
                    if (dirHandle == null) {
                        return CreateErrorMessage_NET("17");
                    }
                    //  Download the directory listing:
                    SFtpDir dirListing = sftp.ReadDir(dirHandle);
                    if (dirListing == null) {
                        return CreateErrorMessage_NET("15");
                    }

                    int i = 0;
                    int n = dirListing.NumFilesAndDirs;

                    while (i < n) {
                        SFtpFile fileObj = dirListing.GetFileObject(i);

                        // Both conditions must hold. For example, with filter "INV", "INV_01.xml"
                        // is downloaded while "inv_01.xml" is not, because string.Contains
                        // compares ordinally.
                        if (fileObj.Filename.Contains(filter) && IsPlainFileName(fileObj.Filename)) {
                            dirHandle = sftp.OpenFile(dirListing.OriginalPath + "/" + fileObj.Filename, "readOnly", "openExisting");
                            if (dirHandle == null) {
                                return CreateErrorMessage_NET("11");
                            }

                            string localPath = saveLocation + fileObj.Filename;

                            success = sftp.DownloadFile(dirHandle, localPath);
                            if (success != true) {
                                return CreateErrorMessage_NET("18");
                            }

                            success = sftp.CloseHandle(dirHandle);
                            if (success != true) {
                                return CreateErrorMessage_NET("13");
                            }
                        }

                        i = i + 1;
                    }

                    sftp.Disconnect();
                    return CreateSuccesMessage_NET("");
                }
                return CreateErrorMessage_NET("14");
            }
            catch (Exception ex) {
                return CreateErrorMessage_NET(ex.Message);
            }
        }

        /// <summary>
        /// MSXML twin of GetFilesFromSFTPWithFilter_NET with codes "19", "11", "18" and "13", and
        /// 245-character truncation.
        /// </summary>
        public DOMDocument30 GetFilesFromSFTPWithFilter(DOMDocument30 xmlKey, string userName, string password, string saveLocation, string filter) {
            try {
                if (xmlKey == null) {
                    return CreateErrorMessage("22");
                }

                string privateKey = GetPrivateKeyFromXml(xmlKey);

                if (string.IsNullOrEmpty(privateKey)) {
                    return CreateErrorMessage("24");
                }

                if (!string.IsNullOrEmpty(chilkatKey)) {
                    // Same empty-filter rule and placement inside the unlock branch as the .NET
                    // twin.
                    if (string.IsNullOrEmpty(filter)) {
                        return CreateErrorMessage("19");
                    }

                    SFtp sftp = new SFtp();
                    bool success;

                    success = sftp.UnlockComponent(chilkatKey);
                    if (success != true) {
                        return CreateErrorMessage("4");
                    }

                    //  Set some timeouts, in milliseconds.
                    sftp.ConnectTimeoutMs = 15000;
                    sftp.IdleTimeoutMs = 30000;

                    //  Connect to the SSH server.
                    success = sftp.Connect(sftpHost, port);
                    if (success != true) {
                        return CreateErrorMessage("5");
                    }

                    SshKey sshPrivateKey = new SshKey();
                    
                    sshPrivateKey.Password = password;
                    success = sshPrivateKey.FromOpenSshPrivateKey(privateKey);
                    if (success != true) {
                        return CreateErrorMessage("7");
                    }

                    success = sftp.AuthenticatePk(userName, sshPrivateKey);
                    if (success != true) {
                        return CreateErrorMessage("8");
                    }

                    //  After authenticating, the SFTP subsystem must be initialized:
                    success = sftp.InitializeSftp();
                    if (success != true) {
                        return CreateErrorMessage("9");
                    }

                    //  Open a directory on the server...
                    string dirHandle = sftp.OpenDir("out");
                    if (dirHandle == null) {
                        return CreateErrorMessage("17");
                    }
                    //  Download the directory listing:
                    SFtpDir dirListing = sftp.ReadDir(dirHandle);
                    if (dirListing == null) {
                        return CreateErrorMessage("15");
                    }

                    int i = 0;
                    int n = dirListing.NumFilesAndDirs;

                    while (i < n) {
                        SFtpFile fileObj = dirListing.GetFileObject(i);

                        // Case-sensitive substring match combined with the plain-name check, the
                        // same as in the .NET twin.
                        if (fileObj.Filename.Contains(filter) && IsPlainFileName(fileObj.Filename)) {
                            dirHandle = sftp.OpenFile(dirListing.OriginalPath + "/" + fileObj.Filename, "readOnly", "openExisting");
                            if (dirHandle == null) {
                                return CreateErrorMessage("11");
                            }

                            string localPath = saveLocation + fileObj.Filename;

                            success = sftp.DownloadFile(dirHandle, localPath);
                            if (success != true) {
                                return CreateErrorMessage("18");
                            }

                            success = sftp.CloseHandle(dirHandle);
                            if (success != true) {
                                return CreateErrorMessage("13");
                            }
                        }

                        i = i + 1;
                    }

                    sftp.Disconnect();
                    return CreateSuccesMessage("");
                }
                return CreateErrorMessage("14");
            }
            catch (Exception ex) {
                if (ex.Message.Length > 245)
                    return CreateErrorMessage(ex.Message.Substring(0, 245));

                return CreateErrorMessage(ex.Message);
            }
        }

        public XmlDocument GetFilesWithFilterFromSFTPXML_NET(XmlDocument xmlKey, string userName, string password, string filter) {
            if (xmlKey == null) {
                return CreateErrorMessage_NET("22");
            }

            string privateKey = GetPrivateKeyFromXml(xmlKey);

            if (string.IsNullOrEmpty(privateKey)) {
                return CreateErrorMessage_NET("24");
            }

            // Keyed by remote file name. Listing names are unique within one folder, so Add does
            // not meet a duplicate key.
            Dictionary<string, string> fileNameDictionary = new Dictionary<string, string>();

            try {
                if (!string.IsNullOrEmpty(chilkatKey)) {
                    SFtp sftp = new SFtp();
                    bool success;
                    // Split runs before the session starts, so a null filter throws here and comes
                    // back as an error document. "a|b" gives {"a", "b"}. An empty segment, as in
                    // "a||b" or "", matches every name because Contains("") is true.
                    string[] filters = filter.Split('|');

                    success = sftp.UnlockComponent(chilkatKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("4");
                    }

                    //  Set some timeouts, in milliseconds.
                    sftp.ConnectTimeoutMs = 15000;
                    sftp.IdleTimeoutMs = 30000;

                    //  Connect to the SSH server.
                    success = sftp.Connect(sftpHost, port);
                    if (success != true) {
                        return CreateErrorMessage_NET("5");
                    }

                    SshKey sshPrivateKey = new SshKey();
                    if (string.IsNullOrEmpty(privateKey)) {
                        return CreateErrorMessage_NET("6");
                    }

                    sshPrivateKey.Password = password;
                    success = sshPrivateKey.FromOpenSshPrivateKey(privateKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("7");
                    }

                    success = sftp.AuthenticatePk(userName, sshPrivateKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("8");
                    }

                    //  After authenticating, the SFTP subsystem must be initialized:
                    success = sftp.InitializeSftp();
                    if (success != true) {
                        return CreateErrorMessage_NET("9");
                    }

                    //  Open a directory on the server...
                    string dirHandle = sftp.OpenDir("out");
                    if (dirHandle == null) {
                        return CreateErrorMessage_NET("17");
                    }
                    //  Download the directory listing:
                    SFtpDir dirListing = sftp.ReadDir(dirHandle);
                    if (dirListing == null) {
                        return CreateErrorMessage_NET("15");
                    }

                    int i = 0;
                    int n = dirListing.NumFilesAndDirs;

                    while (i < n) {
                        SFtpFile fileObj = dirListing.GetFileObject(i);

                        // An entry is read if its name contains at least one filter segment. There
                        // is no plain-name check here because the data only goes into memory.
                        if (filters.Any(x => fileObj.Filename.Contains(x))) {
                            dirHandle = sftp.OpenFile(dirListing.OriginalPath + "/" + fileObj.Filename, "readOnly", "openExisting");
                            if (dirHandle == null) {
                                return CreateErrorMessage_NET("11");
                            }

                            // Each matching file is gathered whole in memory, so memory use grows
                            // with file size.
                            MemoryStream stream = new MemoryStream();
                            // The file's size, read from the open handle, sets the request length
                            // for each read below. The loop then runs until the server reports end
                            // of file.
                            int filesize = sftp.GetFileSize32(dirHandle, false, true);
                            //  Read until all the bytes are read.
                            while (sftp.Eof(dirHandle) == false) {
                                byte[] binData;
                                // A read can return fewer bytes than asked. Only non-empty chunks
                                // are appended, and the Eof check decides when to stop.
                                binData = sftp.ReadFileBytes(dirHandle, filesize);
                                if (binData.Length > 0) {
                                    stream.Write(binData, 0, binData.Length);
                                }
                            }
                            stream.Flush();
                            // The stream is rewound to position 0 so XmlDocument.Load parses from
                            // the first byte rather than from the end of the written data.
                            stream.Seek(0, SeekOrigin.Begin);

                            success = sftp.CloseHandle(dirHandle);
                            if (success != true) {
                                return CreateErrorMessage_NET("13");
                            }
                            // This inner try keeps one badly formed file from ending the whole
                            // batch. The parse error is stored as that file's content instead.
                            try {
                                XmlDocument doc = new XmlDocument();
                                doc.Load(stream);
                                stream.Close();
                                stream.Dispose();
                                // DocumentElement.OuterXml keeps the root element and drops any
                                // declaration, so CreateFullFileDocument_NET can insert it as
                                // child markup.
                                fileNameDictionary.Add(fileObj.Filename, doc.DocumentElement.OuterXml);
                            }
                            catch (Exception ex) {
                                // The error document's root is stored as markup, so that file's
                                // <content> holds an <error>message</error> element.
                                fileNameDictionary.Add(fileObj.Filename, CreateErrorMessage_NET(ex.Message).DocumentElement.OuterXml);
                            }
                        }
                        
                        i = i + 1;
                    }

                    sftp.Disconnect();
                    return CreateFullFileDocument_NET(fileNameDictionary);
                }
                return CreateErrorMessage_NET("14");
            }
            catch (Exception ex) {
                return CreateErrorMessage_NET(ex.Message);
            }
        }

        /// <summary>
        /// MSXML twin of GetFilesWithFilterFromSFTPXML_NET. Here each file's XML ends up as escaped
        /// text inside &lt;content&gt;, not as child elements. The catch passes exception text on
        /// at full length.
        /// </summary>
        public DOMDocument30 GetFilesWithFilterFromSFTPXML(DOMDocument30 xmlKey, string userName, string password, string filter) {

            // These checks are outside the try, so an exception thrown while reading the key
            // document reaches the COM caller directly.
            if (xmlKey == null) {
                return CreateErrorMessage("22");
            }

            string privateKey = GetPrivateKeyFromXml(xmlKey);

            if (string.IsNullOrEmpty(privateKey)) {
                return CreateErrorMessage("24");
            }

            Dictionary<string, string> fileNameDictionary = new Dictionary<string, string>();

            try {
                if (!string.IsNullOrEmpty(chilkatKey)) {
                    SFtp sftp = new SFtp();
                    bool success;
                    string[] filters = filter.Split('|');

                    success = sftp.UnlockComponent(chilkatKey);
                    if (success != true) {
                        return CreateErrorMessage("4");
                    }

                    //  Set some timeouts, in milliseconds.
                    sftp.ConnectTimeoutMs = 15000;
                    sftp.IdleTimeoutMs = 30000;

                    //  Connect to the SSH server.
                    success = sftp.Connect(sftpHost, port);
                    if (success != true) {
                        return CreateErrorMessage("5");
                    }

                    SshKey sshPrivateKey = new SshKey();
                    if (string.IsNullOrEmpty(privateKey)) {
                        return CreateErrorMessage("6");
                    }

                    sshPrivateKey.Password = password;
                    success = sshPrivateKey.FromOpenSshPrivateKey(privateKey);
                    if (success != true) {
                        return CreateErrorMessage("7");
                    }

                    success = sftp.AuthenticatePk(userName, sshPrivateKey);
                    if (success != true) {
                        return CreateErrorMessage("8");
                    }

                    //  After authenticating, the SFTP subsystem must be initialized:
                    success = sftp.InitializeSftp();
                    if (success != true) {
                        return CreateErrorMessage("9");
                    }

                    //  Open a directory on the server...
                    string dirHandle = sftp.OpenDir("out");
                    if (dirHandle == null) {
                        return CreateErrorMessage("17");
                    }
                    //  Download the directory listing:
                    SFtpDir dirListing = sftp.ReadDir(dirHandle);
                    if (dirListing == null) {
                        return CreateErrorMessage("15");
                    }

                    int i = 0;
                    int n = dirListing.NumFilesAndDirs;

                    while (i < n) {
                        SFtpFile fileObj = dirListing.GetFileObject(i);

                        // Same any-segment substring match as the .NET twin, with the same
                        // empty-segment behaviour.
                        if (filters.Any(x => fileObj.Filename.Contains(x))) {
                            dirHandle = sftp.OpenFile(dirListing.OriginalPath + "/" + fileObj.Filename, "readOnly", "openExisting");
                            if (dirHandle == null) {
                                return CreateErrorMessage("11");
                            }

                            MemoryStream stream = new MemoryStream();
                            int filesize = sftp.GetFileSize32(dirHandle, false, true);
                            //  Read until all the bytes are read.
                            while (sftp.Eof(dirHandle) == false) {
                                byte[] binData;
                                binData = sftp.ReadFileBytes(dirHandle, filesize);
                                if (binData.Length > 0) {
                                    stream.Write(binData, 0, binData.Length);
                                }
                            }
                            stream.Flush();
                            stream.Seek(0, SeekOrigin.Begin);

                            success = sftp.CloseHandle(dirHandle);
                            if (success != true) {
                                return CreateErrorMessage("13");
                            }
                            try {
                                XmlDocument doc = new XmlDocument();
                                doc.Load(stream);
                                stream.Close();
                                stream.Dispose();
                                // InnerXml of the whole document is stored, including any XML
                                // declaration. CreateFullFileDocument writes this string as text,
                                // so it arrives escaped.
                                fileNameDictionary.Add(fileObj.Filename, doc.InnerXml);
                            }
                            catch (Exception ex) {
                                // The .NET error builder is used here too, and its InnerXml
                                // includes its own declaration. The result is stored as escaped
                                // text like a parsed file.
                                fileNameDictionary.Add(fileObj.Filename, CreateErrorMessage_NET(ex.Message).InnerXml);
                            }
                        }

                        i = i + 1;
                    }

                    sftp.Disconnect();
                    // Each value goes into <content> through the .text property, so callers must
                    // re-parse the content text to get at a file's XML.
                    return CreateFullFileDocument(fileNameDictionary);
                }
                return CreateErrorMessage("14");
            }
            catch (Exception ex) {
                // In this method, exception messages are not cut to 245 characters.
                return CreateErrorMessage(ex.Message);
            }
        }

        /// <summary>
        /// Reads one named file from the "out" folder into memory and returns it parsed as the
        /// result document itself, not wrapped in &lt;success&gt;. Callers tell success from
        /// failure by the root name: an &lt;error&gt; root means failure. A file that is not
        /// well-formed XML makes Load throw, and its message comes back as an error document.
        /// </summary>
        public XmlDocument GetSpecificFileFromSFTPXML_NET(XmlDocument xmlKey, string userName, string password, string fileName) {
            if (xmlKey == null) {
                return CreateErrorMessage_NET("22");
            }

            string privateKey = GetPrivateKeyFromXml(xmlKey);

            if (string.IsNullOrEmpty(privateKey)) {
                return CreateErrorMessage_NET("24");
            }

            try {
                if (!string.IsNullOrEmpty(chilkatKey)) {
                    SFtp sftp = new SFtp();
                    bool success;

                    success = sftp.UnlockComponent(chilkatKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("4");
                    }

					//  Set some timeouts, in milliseconds.
                    sftp.ConnectTimeoutMs = 15000;
                    sftp.IdleTimeoutMs = 30000;

                    //  Connect to the SSH server.
                    success = sftp.Connect(sftpHost, port);
                    if (success != true) {
                        return CreateErrorMessage_NET("5");
                    }

                    SshKey sshPrivateKey = new SshKey();

                    if (string.IsNullOrEmpty(privateKey)) {
                        return CreateErrorMessage_NET("6");
                    }

                    sshPrivateKey.Password = password;
                    success = sshPrivateKey.FromOpenSshPrivateKey(privateKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("7");
                    }

                    success = sftp.AuthenticatePk(userName, sshPrivateKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("8");
                    }

                    //  After authenticating, the SFTP subsystem must be initialized:
                    success = sftp.InitializeSftp();
                    if (success != true) {
                        return CreateErrorMessage_NET("9");
                    }

                    //  Open a directory on the server...
                    string dirHandle = sftp.OpenDir("out");
                    if (dirHandle == null) {
                        return CreateErrorMessage_NET("17");
                    }
                    //  Download the directory listing:
                    SFtpDir dirListing = sftp.ReadDir(dirHandle);
                    if (dirListing == null) {
                        return CreateErrorMessage_NET("15");
                    }

                    // The listing is read only to get OriginalPath ("out"). fileName is then
                    // joined after "/" unchecked, so a name containing "/" reaches a subfolder.
                    dirHandle = sftp.OpenFile(dirListing.OriginalPath + "/" + fileName, "readOnly", "openExisting");
                    if (dirHandle == null) {
                        return CreateErrorMessage_NET("11");
                    }

                    MemoryStream stream = new MemoryStream();
                    // The same read pattern as the filter method: request chunks of the file's
                    // size until Eof, then rewind the stream before parsing.
                    int filesize = sftp.GetFileSize32(dirHandle, false, true);
                    //  Read until all the bytes are read.
                    while (sftp.Eof(dirHandle) == false) {
                        byte[] binData;
                        binData = sftp.ReadFileBytes(dirHandle, filesize);
                        if (binData.Length > 0) {
                            stream.Write(binData, 0, binData.Length);
                        }
                    }
                    stream.Flush();
                    stream.Seek(0, SeekOrigin.Begin);

                    success = sftp.CloseHandle(dirHandle);
                    if (success != true) {
                        return CreateErrorMessage_NET("13");
                    }

                    // The parse happens after the remote handle is closed, so a parse failure does
                    // not leave the file open.
                    XmlDocument doc = new XmlDocument();

                    doc.Load(stream);
                    stream.Close();
                    stream.Dispose();

                    sftp.Disconnect();
                    // The parsed file is returned as is. Its root is whatever the file contains,
                    // which could itself be named "error".
                    return doc;
                    
                }
                return CreateErrorMessage_NET("14");
            }
            catch (Exception ex) {
                return CreateErrorMessage_NET(ex.Message);
            }
        }

        /// <summary>
        /// MSXML twin of GetSpecificFileFromSFTPXML_NET. The bytes are decoded to a string by
        /// StreamReader and parsed with loadXML. A parse failure returns the parser's reason text
        /// as an error document after disconnecting.
        /// </summary>
        public DOMDocument30 GetSpecificFileFromSFTPXML(DOMDocument30 xmlKey, string userName, string password, string fileName) {
            try {
                if (xmlKey == null) {
                    return CreateErrorMessage("22");
                }

                string privateKey = GetPrivateKeyFromXml(xmlKey);

                if (string.IsNullOrEmpty(privateKey)) {
                    return CreateErrorMessage("24");
                }

                if (!string.IsNullOrEmpty(chilkatKey)) {
                    SFtp sftp = new SFtp();
                    bool success;

                    success = sftp.UnlockComponent(chilkatKey);
                    if (success != true) {
                        return CreateErrorMessage("4");
                    }

                    //  Set some timeouts, in milliseconds.
                    sftp.ConnectTimeoutMs = 15000;
                    sftp.IdleTimeoutMs = 30000;

                    //  Connect to the SSH server.
                    success = sftp.Connect(sftpHost, port);
                    if (success != true) {
                        return CreateErrorMessage("5");
                    }

                    SshKey sshPrivateKey = new SshKey();

                    sshPrivateKey.Password = password;
                    success = sshPrivateKey.FromOpenSshPrivateKey(privateKey);
                    if (success != true) {
                        return CreateErrorMessage("7");
                    }

                    success = sftp.AuthenticatePk(userName, sshPrivateKey);
                    if (success != true) {
                        return CreateErrorMessage("8");
                    }

                    //  After authenticating, the SFTP subsystem must be initialized:
                    success = sftp.InitializeSftp();
                    if (success != true) {
                        return CreateErrorMessage("9");
                    }

                    //  Open a directory on the server...
                    string dirHandle = sftp.OpenDir("out");
                    if (dirHandle == null) {
                        return CreateErrorMessage("17");
                    }
                    //  Download the directory listing:
                    SFtpDir dirListing = sftp.ReadDir(dirHandle);
                    if (dirListing == null) {
                        return CreateErrorMessage("15");
                    }

                    dirHandle = sftp.OpenFile(dirListing.OriginalPath + "/" + fileName, "readOnly", "openExisting");
                    if (dirHandle == null) {
                        return CreateErrorMessage("11");
                    }

                    MemoryStream stream = new MemoryStream();
                    int filesize = sftp.GetFileSize32(dirHandle, false, true);
                    //  Read until all the bytes are read.
                    while (sftp.Eof(dirHandle) == false) {
                        byte[] binData;
                        binData = sftp.ReadFileBytes(dirHandle, filesize);
                        if (binData.Length > 0) {
                            stream.Write(binData, 0, binData.Length);
                        }
                    }
                    stream.Flush();
                    stream.Seek(0, SeekOrigin.Begin);

                    success = sftp.CloseHandle(dirHandle);
                    if (success != true) {
                        return CreateErrorMessage("13");
                    }

                    // StreamReader detects a byte-order mark and otherwise decodes as UTF-8. An
                    // encoding named only in the XML declaration is not used for this step.
                    StreamReader reader = new StreamReader(stream);
                    string xmlDat = reader.ReadToEnd();
                    DOMDocument30 doc = new DOMDocument30();
                    // loadXML returns false instead of throwing on bad XML, so the failure is
                    // checked here and parseError.reason is reported.
                    if (doc.loadXML(xmlDat) != true) {
                        sftp.Disconnect();
                        return CreateErrorMessage(doc.parseError.reason);
                    }
                    reader.Close();
                    reader.Dispose();
                    stream.Close();
                    stream.Dispose();

                    sftp.Disconnect();
                    // As in the .NET twin, the file's own document is returned rather than a
                    // success wrapper.
                    return doc;

                }
                return CreateErrorMessage("14");
            }
            catch (Exception ex) {
                if (ex.Message.Length > 245)
                    return CreateErrorMessage(ex.Message.Substring(0, 245));

                return CreateErrorMessage(ex.Message);
            }
        }

        /// <summary>
        /// Downloads one named file from "out" to saveLocation + fileName. Codes are "17", "15",
        /// "11", "18" and "13", and the result is an empty success element. Unlike the bulk
        /// download methods, fileName is not passed through IsPlainFileName before it is joined
        /// into the local path.
        /// </summary>
        public XmlDocument GetSpecificFileFromSFTP_NET(XmlDocument xmlKey, string userName, string password, string fileName, string saveLocation) {
            if (xmlKey == null) {
                return CreateErrorMessage_NET("22");
            }

            string privateKey = GetPrivateKeyFromXml(xmlKey);

            if (string.IsNullOrEmpty(privateKey)) {
                return CreateErrorMessage_NET("24");
            }

            try {
                if (!string.IsNullOrEmpty(chilkatKey)) {
                    SFtp sftp = new SFtp();
                    bool success;

                    success = sftp.UnlockComponent(chilkatKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("4");
                    }

                    //  Set some timeouts, in milliseconds.
                    sftp.ConnectTimeoutMs = 15000;
                    sftp.IdleTimeoutMs = 30000;

                    //  Connect to the SSH server.
                    success = sftp.Connect(sftpHost, port);
                    if (success != true) {
                        return CreateErrorMessage_NET("5");
                    }

                    SshKey sshPrivateKey = new SshKey();
                    if (string.IsNullOrEmpty(privateKey)) {
                        return CreateErrorMessage_NET("6");
                    }

                    sshPrivateKey.Password = password;
                    success = sshPrivateKey.FromOpenSshPrivateKey(privateKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("7");
                    }

                    success = sftp.AuthenticatePk(userName, sshPrivateKey);
                    if (success != true) {
                        return CreateErrorMessage_NET("8");
                    }

                    //  After authenticating, the SFTP subsystem must be initialized:
                    success = sftp.InitializeSftp();
                    if (success != true) {
                        return CreateErrorMessage_NET("9");
                    }

                    //  Open a directory on the server...
                    string dirHandle = sftp.OpenDir("out");
                    if (dirHandle == null) {
                        return CreateErrorMessage_NET("17");
                    }
                    //  Download the directory listing:
                    SFtpDir dirListing = sftp.ReadDir(dirHandle);
                    if (dirListing == null) {
                        return CreateErrorMessage_NET("15");
                    }

                    dirHandle = sftp.OpenFile(dirListing.OriginalPath + "/" + fileName, "readOnly", "openExisting");
                    if (dirHandle == null) {
                        return CreateErrorMessage_NET("11");
                    }

                    // No separator is added, so saveLocation must end with one. For example,
                    // "D:\recv\" plus "x.xml" gives "D:\recv\x.xml".
                    string localPath = saveLocation + fileName;

                    success = sftp.DownloadFile(dirHandle, localPath);
                    if (success != true) {
                        return CreateErrorMessage_NET("18");
                    }

                    success = sftp.CloseHandle(dirHandle);
                    if (success != true) {
                        return CreateErrorMessage_NET("13");
                    }

                    sftp.Disconnect();
                    return CreateSuccesMessage_NET("");

                }
                return CreateErrorMessage_NET("14");
            }
            catch (Exception ex) {
                return CreateErrorMessage_NET(ex.Message);
            }
        }

        /// <summary>
        /// MSXML twin of GetSpecificFileFromSFTP_NET, with the same path joining, codes and
        /// 245-character truncation.
        /// </summary>
        public DOMDocument30 GetSpecificFileFromSFTP(DOMDocument30 xmlKey, string userName, string password, string fileName, string saveLocation) {
            try {
                if (xmlKey == null) {
                    return CreateErrorMessage("22");
                }

                string privateKey = GetPrivateKeyFromXml(xmlKey);

                if (string.IsNullOrEmpty(privateKey)) {
                    return CreateErrorMessage("24");
                }

                if (!string.IsNullOrEmpty(chilkatKey)) {
                    SFtp sftp = new SFtp();
                    bool success;

                    success = sftp.UnlockComponent(chilkatKey);
                    if (success != true) {
                        return CreateErrorMessage("4");
                    }

                    //  Set some timeouts, in milliseconds.
                    sftp.ConnectTimeoutMs = 15000;
                    sftp.IdleTimeoutMs = 30000;

                    //  Connect to the SSH server.
                    success = sftp.Connect(sftpHost, port);
                    if (success != true) {
                        return CreateErrorMessage("5");
                    }

                    SshKey sshPrivateKey = new SshKey();

                    sshPrivateKey.Password = password;
                    success = sshPrivateKey.FromOpenSshPrivateKey(privateKey);
                    if (success != true) {
                        return CreateErrorMessage("7");
                    }

                    success = sftp.AuthenticatePk(userName, sshPrivateKey);
                    if (success != true) {
                        return CreateErrorMessage("8");
                    }

                    //  After authenticating, the SFTP subsystem must be initialized:
                    success = sftp.InitializeSftp();
                    if (success != true) {
                        return CreateErrorMessage("9");
                    }

                    //  Open a directory on the server...
                    string dirHandle = sftp.OpenDir("out");
                    if (dirHandle == null) {
                        return CreateErrorMessage("17");
                    }
                    //  Download the directory listing:
                    SFtpDir dirListing = sftp.ReadDir(dirHandle);
                    if (dirListing == null) {
                        return CreateErrorMessage("15");
                    }

                    dirHandle = sftp.OpenFile(dirListing.OriginalPath + "/" + fileName, "readOnly", "openExisting");
                    if (dirHandle == null) {
                        return CreateErrorMessage("11");
                    }

                    // The same concatenation rule applies: saveLocation must end with a path
                    // separator.
                    string localPath = saveLocation + fileName;

                    success = sftp.DownloadFile(dirHandle, localPath);
                    if (success != true) {
                        return CreateErrorMessage("18");
                    }

                    success = sftp.CloseHandle(dirHandle);
                    if (success != true) {
                        return CreateErrorMessage("13");
                    }

                    sftp.Disconnect();
                    return CreateSuccesMessage("");

                }
                return CreateErrorMessage("14");
            }
            catch (Exception ex) {
                if (ex.Message.Length > 245)
                    return CreateErrorMessage(ex.Message.Substring(0, 245));

                return CreateErrorMessage(ex.Message);
            }
        }


        /// <summary>
        /// Builds &lt;?xml version="1.0" encoding="utf-8"?&gt;&lt;success/&gt;. A non-empty message
        /// becomes the element's text. Every caller in this class passes "".
        /// </summary>
        private XmlDocument CreateSuccesMessage_NET(string message="") {
            XmlDocument doc = new XmlDocument();

            XmlDeclaration xmldecl;
            xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);

            // No element exists yet, so root is null. InsertBefore with a null reference node
            // appends the declaration, which makes it the first child as XML requires.
            XmlElement root = doc.DocumentElement;
            // The declaration must be added before the root element. XmlDocument rejects a
            // declaration that is not the first node.
            doc.InsertBefore(xmldecl, root);
            
            
            // Every successful operation without a payload returns this single root, so callers
            // test the root name against "success" or "error".
            XmlElement el = doc.CreateElement("success");
            if (!string.IsNullOrEmpty(message)) {
                XmlText text = doc.CreateTextNode(message);
                el.AppendChild(text);
            }
            doc.AppendChild(el);
            
            return doc;
        }

        /// <summary>
        /// Wraps a key document as
        /// &lt;success&gt;&lt;key&gt;&lt;privatekey/&gt;&lt;publickey/&gt;&lt;/key&gt;&lt;/success&gt;.
        /// It expects at least one element of each name in key; CreateDSAKey_NET, its only caller,
        /// always supplies both.
        /// </summary>
        private XmlDocument CreateSuccesKeyMessage_NET(XmlDocument key) {
            XmlDocument doc = new XmlDocument();

            XmlDeclaration xmldecl;
            xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);

            XmlElement root = doc.DocumentElement;
            doc.InsertBefore(xmldecl, root);


            XmlElement el = doc.CreateElement("success");
            // A null key still produces a valid empty <success/> document.
            if (key != null) {
                XmlElement keyElement = doc.CreateElement("key");

                // Only the first element of each name is used, and nested ones count too because
                // GetElementsByTagName searches all descendants.
                XmlNode keyNode = key.GetElementsByTagName("privatekey")[0];
                // ImportNode with deep=true makes a copy owned by the new document. A node
                // belonging to a different XmlDocument cannot be appended directly.
                XmlNode privateKey = doc.ImportNode(keyNode, true);
                
                XmlNode publicKeyNode = key.GetElementsByTagName("publickey")[0];
                XmlNode publicKey = doc.ImportNode(publicKeyNode, true);
                

                keyElement.AppendChild(privateKey);
                keyElement.AppendChild(publicKey);

                el.AppendChild(keyElement);
            }
            doc.AppendChild(el);

            return doc;
        }

        /// <summary>
        /// MSXML version of the success document. The "xml" processing instruction serves as the
        /// declaration and names no encoding, unlike the .NET variant.
        /// </summary>
        private DOMDocument30 CreateSuccesMessage(string message="") {
            DOMDocument30 doc = new DOMDocument30();
            // The instruction is appended before the root element so it serializes first.
            doc.appendChild(doc.createProcessingInstruction("xml", "version=\"1.0\""));
            IXMLDOMElement el = doc.createElement("success");
            if (!string.IsNullOrEmpty(message)) {
                el.appendChild(doc.createTextNode(message));
            }
            doc.appendChild(el);

            return doc;
        }

        /// <summary>
        /// Builds &lt;?xml …?&gt;&lt;error&gt;message&lt;/error&gt;. The message is inserted as a
        /// text node, so characters such as "&lt;" in an exception message are escaped rather than
        /// breaking the document.
        /// </summary>
        private XmlDocument CreateErrorMessage_NET(string message) {
            XmlDocument doc = new XmlDocument();

            XmlDeclaration xmldecl;
            xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);

            XmlElement root = doc.DocumentElement;
            doc.InsertBefore(xmldecl, root);

            XmlElement el = doc.CreateElement("error");
            // A null message gives an empty text node, so callers still receive a well-formed
            // <error/> document.
            XmlText text = doc.CreateTextNode(message);
            el.AppendChild(text);
            doc.AppendChild(el);

            return doc;
        }

        /// <summary>
        /// MSXML version of the error document. The text node escapes markup characters. The SFTP
        /// twins pass at most 245 characters of exception text to it.
        /// </summary>
        private DOMDocument30 CreateErrorMessage(string message) {
            DOMDocument30 doc = new DOMDocument30();
            doc.appendChild(doc.createProcessingInstruction("xml", "version=\"1.0\""));
            IXMLDOMElement el = doc.createElement("error");
            el.appendChild(doc.createTextNode(message));
            doc.appendChild(el);

            return doc;
        }

        private XmlDocument CreateFileListDocument_NET(List<string> fileNames) {
            XmlDocument doc = new XmlDocument();

            XmlDeclaration xmldecl;
            xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);

            XmlElement root = doc.DocumentElement;
            doc.InsertBefore(xmldecl, root);

            XmlElement files = doc.CreateElement("files");
            // Each name goes into a text node, so names containing "&" or "<" are escaped in the
            // output.
            foreach (string s in fileNames) {
                XmlElement fileNode = doc.CreateElement("file");
                XmlText text = doc.CreateTextNode(s);
                fileNode.AppendChild(text);
                files.AppendChild(fileNode);
            }
            doc.AppendChild(files);

            return doc;
        }

        /// <summary>
        /// MSXML version of the file list, with the same order and the same empty-list result.
        /// </summary>
        private DOMDocument30 CreateFileListDocument(List<string> fileNames) {
            DOMDocument30 doc = new DOMDocument30();
            doc.appendChild(doc.createProcessingInstruction("xml", "version=\"1.0\""));
            IXMLDOMElement files = doc.createElement("files");
            foreach (string s in fileNames) {
                IXMLDOMElement fileNode = doc.createElement("file");
                fileNode.appendChild(doc.createTextNode(s));
                files.appendChild(fileNode);
            }
            doc.appendChild(files);

            return doc;
        }

        private XmlDocument CreateFullFileDocument_NET(Dictionary<string,string> fileList) {
            XmlDocument doc = new XmlDocument();

            XmlDeclaration xmldecl;
            xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);

            XmlElement root = doc.DocumentElement;
            doc.InsertBefore(xmldecl, root);

            XmlElement files = doc.CreateElement("files");
            foreach (KeyValuePair<string,string> s in fileList) {
                XmlElement fileNode = doc.CreateElement("file");
                XmlText text = doc.CreateTextNode(s.Key);
                fileNode.AppendChild(text);
                XmlElement content = doc.CreateElement("content");
                // Assigning InnerXml parses the value as child markup. The value must therefore be
                // a well-formed fragment without an XML declaration; DocumentElement.OuterXml from
                // the caller meets that.
                content.InnerXml = s.Value;
                fileNode.AppendChild(content);
                files.AppendChild(fileNode);
            }
            doc.AppendChild(files);

            return doc;
        }

        /// <summary>
        /// MSXML version of the full-file document. Unlike the .NET variant, each value is stored
        /// as text content.
        /// </summary>
        private DOMDocument30 CreateFullFileDocument(Dictionary<string, string> fileList) {
            DOMDocument30 doc = new DOMDocument30();
            doc.appendChild(doc.createProcessingInstruction("xml", "version=\"1.0\""));
            IXMLDOMElement files = doc.createElement("files");
            foreach (KeyValuePair<string,string> s in fileList) {
                IXMLDOMElement fileNode = doc.createElement("file");
                IXMLDOMText text = doc.createTextNode(s.Key);
                fileNode.appendChild(text);
                IXMLDOMElement content = doc.createElement("content");
                // The .text assignment stores the value as escaped character data. For example,
                // "<a/>" is serialized as "&lt;a/&gt;" inside <content>.
                content.text = s.Value;
                fileNode.appendChild(content);
                files.appendChild(fileNode);
            }
            doc.appendChild(files);

            return doc;
        }


        /// <summary>
        /// Accepts a listing name for use as a local file name. It rejects null or empty names, "."
        /// and "..", and any name containing a character from Path.GetInvalidFileNameChars, which
        /// includes "/" on every platform. For example, "report.xml" passes and "../x" fails.
        /// </summary>
        private static bool IsPlainFileName(string name) {
            return !string.IsNullOrEmpty(name)
                && name != "."
                && name != ".."
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Returns the text of the first publickey element anywhere in the document, or an empty
        /// string when there is none. The callers treat empty as error "23".
        /// </summary>
        private string GetPublicKeyFromXml(XmlDocument key) {
            // The cast is to XmlElement because GetElementsByTagName returns only elements. The
            // indexer gives null for an empty list, which the next check handles.
            XmlElement node = (XmlElement)key.GetElementsByTagName("publickey")[0];

            if (node != null) {
                return node.InnerText;
            }

            return string.Empty;
        }

        /// <summary>
        /// Same lookup for the first privatekey element. An empty result makes every SFTP method
        /// return "24" before connecting.
        /// </summary>
        private string GetPrivateKeyFromXml(XmlDocument key) {
            XmlElement node = (XmlElement)key.GetElementsByTagName("privatekey")[0];

            if (node != null) {
                return node.InnerText;
            }

            return string.Empty;
        }

        /// <summary>
        /// MSXML lookup of the first publickey element. node.text gives the concatenated text, like
        /// InnerText, and an empty string when nothing is found.
        /// </summary>
        private string GetPublicKeyFromXml(DOMDocument30 key) {
            IXMLDOMElement node = (IXMLDOMElement)key.getElementsByTagName("publickey")[0];

            if (node != null) {
                return node.text;
            }

            return string.Empty;
        }

        /// <summary>
        /// MSXML lookup of the first privatekey element, returning its text or an empty string.
        /// </summary>
        private string GetPrivateKeyFromXml(DOMDocument30 key) {
            IXMLDOMElement node = (IXMLDOMElement)key.getElementsByTagName("privatekey")[0];

            if (node != null) {
                return node.text;
            }

            return string.Empty;
        }

        /// <summary>
        /// MSXML wrapper producing the same &lt;success&gt;&lt;key&gt;…&lt;/key&gt;&lt;/success&gt;
        /// layout as the .NET one, under a version-only processing instruction.
        /// </summary>
        private DOMDocument30 CreateSuccesKeyMessage(DOMDocument30 key) {
            DOMDocument30 doc = new DOMDocument30();
            doc.appendChild(doc.createProcessingInstruction("xml", "version=\"1.0\""));
            IXMLDOMElement el = doc.createElement("success");
            if (key != null) {
                IXMLDOMElement keyElement = doc.createElement("key");

                IXMLDOMElement privateKeyNode = (IXMLDOMElement) key.getElementsByTagName("privatekey")[0];
                // The first privatekey and publickey elements of the key document are appended, in
                // that order, under the new key element.
                keyElement.appendChild(privateKeyNode);
                IXMLDOMElement publicKeyNode = (IXMLDOMElement)key.getElementsByTagName("publickey")[0];
                keyElement.appendChild(publicKeyNode);

                el.appendChild(keyElement);
            }
            doc.appendChild(el);

            return doc;
        }
	}
}
