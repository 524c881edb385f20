/*
 * Declares the COM-visible dual interface through which COM clients call a public IP lookup, mail
 * sending, DSA key creation and SFTP transfers, most taking an MSXML DOMDocument30 key and
 * returning a DOMDocument30. Being dual, member order fixes the vtable layout, so reordering,
 * inserting or removing members, or changing the Guid, breaks already compiled clients.
 */
using System;
using Chilkat;
using System.Net.Sockets;
using System.Net.Mail;
using System.Runtime.InteropServices;
using MSXML2;

namespace TelveVik
{
    /// <summary>
    /// Interface for exposed functions
    /// </summary>
    [Guid("00326853-EBF5-4D21-9804-DBCF7EE7E5A7")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ITelveVik
    {
        string GetPublicIP();
        /// <summary>
        /// COM clients may omit the last three arguments, which then arrive as true and two empty
        /// strings.
        /// </summary>
        DOMDocument30 SendMail(DOMDocument30 xmlKey, string recipient, string sender, string subject, string body, string host, int port, bool enableSSL, bool useDefaultCredentials = true, string userName = "", string password = "");
        DOMDocument30 CreateDSAKey(string password);
        DOMDocument30 UploadMultipleFilesToSFTP(DOMDocument30 xmlKey, string userName, string password, string directory);
        DOMDocument30 UploadFileToSFTP(DOMDocument30 xmlKey, string userName, string password, string file);
        DOMDocument30 GetFileListFromSFTP(DOMDocument30 xmlKey, string userName, string password);
        DOMDocument30 GetAllFilesFromSFTP(DOMDocument30 xmlKey, string userName, string password, string saveLocation);
        DOMDocument30 GetSpecificFileFromSFTP(DOMDocument30 xmlKey, string userName, string password, string fileName, string saveLocation);
        DOMDocument30 GetFilesFromSFTPWithFilter(DOMDocument30 xmlKey, string userName, string password, string saveLocation, string filter);
        /// <summary>
        /// A client that omits fileName and encoding passes an empty string and "utf-8".
        /// </summary>
        DOMDocument30 UploadFileToSFTPXML(DOMDocument30 xmlKey, string userName, string password, DOMDocument30 doc, string fileName = "", string encoding = "utf-8");
        DOMDocument30 GetSpecificFileFromSFTPXML(DOMDocument30 xmlKey, string userName, string password, string fileName);
        DOMDocument30 GetFilesWithFilterFromSFTPXML(DOMDocument30 xmlKey, string userName, string password, string filter);
    }
 }
