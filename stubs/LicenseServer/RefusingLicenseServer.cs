// Stand-in for the licence server, which is not available here: it listens on this machine and
// refuses every request (HTTP 403 with an empty JSON object, which the licence client reads as an
// inactive licence). It counts the requests and keeps the last body, so a host can see that the
// check reached it and what it asked.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LicenseServerStandIn
{
    public sealed class RefusingLicenseServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private int requestCount;

        public string Url { get; }
        public int RequestCount => Volatile.Read(ref requestCount);
        public string LastPath { get; private set; }
        public string LastBody { get; private set; }

        public RefusingLicenseServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "licence stand-in" }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch { return; }
                LastPath = context.Request.Url.AbsolutePath;
                using (var reader = new System.IO.StreamReader(context.Request.InputStream)) LastBody = reader.ReadToEnd();
                Interlocked.Increment(ref requestCount);
                byte[] body = Encoding.UTF8.GetBytes("{}");
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); } catch { }
        }
    }
}
