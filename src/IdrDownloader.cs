using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace ImageDiags
{
    /// <summary>
    /// Downloads the published version file and the newest ImageDiags executable from the update
    /// location, which is the UPDATEURL setting when the URL given is empty.
    /// </summary>
    public class IdrDownloader : WebDownloader
    {
        private const string DEFAULT_UPDATE_URL = "ftp://ftp.vendor.example/pub/caps-softpaq/ImageDiags/";

        /// <summary>
        /// The version file, e.g. "01.02.003.04", downloaded into the current directory.
        /// </summary>
        public const string README_NAME = "ImageDiagsVersion.txt";

        private const string EXE_NAME = "ImageDiags.exe";

        public event DownloadProgressChangedEventHandler ProgEvent;

        public IdrDownloader(string url, string filePath, string username, string password)
            : base(url, filePath, username, password)
        {
            if (string.IsNullOrEmpty(this.url))
                this.url = Util.GetStringConfigSetting("UPDATEURL");
            if (string.IsNullOrEmpty(this.url))
                this.url = DEFAULT_UPDATE_URL;
            if (!this.url.EndsWith("/"))
                this.url += "/";
        }

        /// <summary>
        /// Downloads the version file and returns its four numbers.
        /// </summary>
        public int[] getWebVersionDigits()
        {
            string versionFile = Path.Combine(Environment.CurrentDirectory, README_NAME);
            string updateUrl = url;

            url = updateUrl + README_NAME;
            filePath = versionFile;
            Run();
            url = updateUrl;

            return File.ReadAllText(versionFile).Trim().Split('.').Select(d => int.Parse(d)).ToArray();
        }

        /// <summary>
        /// Downloads the new executable into the current directory and returns its file name, or
        /// an empty string when the download failed. ProgEvent reports the progress.
        /// </summary>
        public string downloadIDR()
        {
            string fileName = "NEW" + EXE_NAME;
            string destination = Path.Combine(Environment.CurrentDirectory, fileName);

            using (WebClient client = new WebClient())
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                Exception error = null;
                client.Credentials = new NetworkCredential(username, password);
                client.DownloadProgressChanged += (sender, e) =>
                {
                    if (ProgEvent != null)
                        ProgEvent(this, e);
                };
                client.DownloadFileCompleted += (sender, e) =>
                {
                    error = e.Error;
                    done.Set();
                };
                client.DownloadFileAsync(new Uri(url + EXE_NAME), destination);
                done.WaitOne();

                if (error != null)
                {
                    Log.Write(error.Message);
                    if (File.Exists(destination))
                        File.Delete(destination);
                    return string.Empty;
                }
            }
            return fileName;
        }
    }
}
