// Does the ERP host's part, which calls the library through COM on Windows:
// Example.exe <key password> <SFTP user>
using System;
using MSXML2;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args) {
            TelveVik.TelveVik telveVik = new TelveVik.TelveVik();

            DOMDocument30 key = telveVik.CreateDSAKey(args[0]);
            Console.WriteLine(key.xml);

            Console.WriteLine(telveVik.GetFileListFromSFTP(key, args[1], args[0]).xml);
        }
    }
}
