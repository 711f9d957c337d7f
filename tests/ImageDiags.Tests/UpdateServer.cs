/*
 * Runs a small HTTP file server on the loopback address for tests. A background thread answers
 * each request with the bytes of the file named by the last segment of the URL path, or with 404
 * when there is no such file. Catalog fills the folder with the catalog's .cva files and a
 * ProductCatalog.zip built from its XML, with this server's own address written in. Dispose closes
 * the listener, which ends the serving loop.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ImageDiags.Tests
{
    /// <summary>
    /// Serves the files of a folder on 127.0.0.1, standing in for the update location or the
    /// softpaq server.
    /// </summary>
    internal sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public UpdateServer(string folder)
        {
            Folder = folder;
            Directory.CreateDirectory(folder);
            // FreePort lets the OS choose an unused loopback port, so servers in the same test run
            // get different addresses.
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
                        // Only the file name of the path is used, so both /a/x.cva and /x.cva
                        // serve Folder/x.cva.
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

        /// <summary>
        /// Serves the stand-in softpaq catalog of stubs/catalog: its .cva files, and
        /// ProductCatalog.zip made of its ProductCatalog folder with this server's address in
        /// place of {server}.
        /// </summary>
        public static UpdateServer Catalog(string folder)
        {
            UpdateServer server = new UpdateServer(folder);
            string catalog = Path.Combine(ProgramRun.RepoRoot, "stubs", "catalog");
            foreach (string cva in Directory.GetFiles(catalog, "*.cva"))
                File.Copy(cva, Path.Combine(folder, Path.GetFileName(cva)));
            // Each XML file of the ProductCatalog folder becomes a ProductCatalog/ entry with
            // {server} replaced by this server's URL, so the catalog's links point back to this
            // server.
            using (ZipArchive zip = ZipFile.Open(Path.Combine(folder, "ProductCatalog.zip"), ZipArchiveMode.Create))
                foreach (string xml in Directory.GetFiles(Path.Combine(catalog, "ProductCatalog")))
                    using (StreamWriter entry = new StreamWriter(zip.CreateEntry("ProductCatalog/" + Path.GetFileName(xml)).Open()))
                        entry.Write(File.ReadAllText(xml).Replace("{server}", server.Url));
            return server;
        }

        public string CatalogUrl
        {
            get { return Url + "ProductCatalog.zip"; }
        }

        public string Folder { get; private set; }
        public string Url { get; private set; }

        /// <summary>
        /// A port nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            // Binding to port 0 makes the OS pick a free port, which is read back before the probe
            // is stopped.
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
