using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ImageDiags.Tests
{
    /// <summary>
    /// Serves the files of a folder on 127.0.0.1, standing in for the update location.
    /// </summary>
    internal sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public UpdateServer(string folder)
        {
            Folder = folder;
            Directory.CreateDirectory(folder);
            Url = string.Format("http://127.0.0.1:{0}/", FreePort());
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = listener.GetContext();
                        string file = Path.Combine(Folder, Path.GetFileName(context.Request.Url.AbsolutePath));
                        if (File.Exists(file))
                        {
                            byte[] content = File.ReadAllBytes(file);
                            context.Response.ContentLength64 = content.Length;
                            context.Response.OutputStream.Write(content, 0, content.Length);
                        }
                        else
                            context.Response.StatusCode = 404;
                        context.Response.Close();
                    }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public string Folder { get; private set; }
        public string Url { get; private set; }

        /// <summary>
        /// A port nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
