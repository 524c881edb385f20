// Stand-in for the public-IP service (icanhazip.com), which no machine here reaches.
// An HTTP server on a loopback port that answers each GET with the address of the caller
// who asked, followed by a newline, as the real service does.
// Run: mono PublicIp.exe [port]   (default 8053), then point TELVEVIK_PUBLIC_IP_URL at http://127.0.0.1:port/
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace PublicIp
{
    public static class PublicIpService
    {
        public static HttpListener Start(int port) {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() => Serve(listener)) { IsBackground = true }.Start();
            return listener;
        }

        private static void Serve(HttpListener listener) {
            while (listener.IsListening) {
                HttpListenerContext context;
                try {
                    context = listener.GetContext();
                }
                catch (Exception) {
                    return;
                }
                HttpListenerResponse response = context.Response;
                if (context.Request.HttpMethod == "GET") {
                    byte[] body = Encoding.ASCII.GetBytes(context.Request.RemoteEndPoint.Address + "\n");
                    response.ContentType = "text/plain";
                    response.OutputStream.Write(body, 0, body.Length);
                }
                else {
                    response.StatusCode = 405;
                }
                response.Close();
            }
        }

        public static void Main(string[] args) {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8053;
            Start(port);
            Console.WriteLine("Public-IP stand-in listening on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
