using System;
using System.Net;
using System.Threading;

namespace ImageDiags
{
    /// <summary>
    /// Downloads a file from a URL
    /// </summary>
    public class WebDownloader
    {
        private int timeout;

        /// <summary>
        /// URL for a file to download
        /// </summary>
        protected string url = string.Empty;

        /// <summary>
        /// Places the download file to this path
        /// </summary>
        protected string filePath = string.Empty;

        /// <summary>
        /// Username for secure download site
        /// </summary>
        protected string username = "";

        /// <summary>
        /// Password for secure download site
        /// </summary>
        protected string password = "";

        /// <summary>
        /// Creates a new downloader instance
        /// </summary>
        public WebDownloader()
        {
            timeout = 60000;
        }

        /// <summary>
        /// Creates a new downloader instance
        /// </summary>
        /// <param name="url"></param>
        /// <param name="filepath"></param>
        public WebDownloader(string url, string filepath, string username = "", string password = "")
        {
            this.url = url;
            this.filePath = filepath;
            this.username = username;
            this.password = password;

            timeout = 60000;
        }
        
        public string URL { get { return url; } set { url = value; } }
        public string FilePath { get { return filePath; } set { filePath = value; } }
        public string Username { get { return username; } set { username = value; } }
        public string Password { get { return password; } set { password = value; } }

        /// <summary>
        /// Download a file from the Internet
        /// </summary>
        public void Run()
        {
            WebClient client = new WebClient();

            // Credentials are always set, using empty strings when none were given.
            client.Credentials = new NetworkCredential(username, password);

            // A malformed or empty URL throws UriFormatException here, outside the retry loop, so
            // no download is attempted.
            Uri uri = new Uri(url);
            // This setting is process-wide and applies to every later ServicePointManager
            // connection in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;            

            int attempt = 1;

            // Makes at most four attempts, with a 3 s pause after each of the first three
            // failures. Only the last failure's message is printed, and no exception reaches the
            // caller.
            while (attempt < 5)
            {
                try
                {
                    client.DownloadFile(uri, filePath);
                    break;
                }
                catch (Exception ex)
                {
                    // -- retry            
                    if (attempt < 4)
                    {
                        Thread.Sleep(3000);
                    }
                    else
                    {
                        Console.WriteLine(ex.Message);
                    }
                }

                attempt++;
            }
        }        
    }
}
