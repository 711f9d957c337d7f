/*
 * Uploads a results file to a file-transfer service and checks login credentials for it. Uploads
 * go over SFTP, over FTPS with retries, or through a helper program that is extracted from
 * embedded resources, run with quoted arguments, and then deleted. ValidateCredentials first tries
 * an FTPS directory listing and falls back to an HTTPS login form post. QuoteArgument is also used
 * outside this class to build command lines for a relaunched process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Net;
using Renci.SshNet;

namespace ImageDiags
{
	class AutoUpload
	{
		private static int MAX_ATTEMPTS = 5;
		/// <summary>
		/// Folder under Util.ToolPath where the helper program and its driver files are extracted;
		/// RunAutoUploadTool creates it if absent.
		/// </summary>
		private static string dependencyPath = Path.Combine(Util.ToolPath, "AutoUpload");

		/// <summary>
		/// Returns true only if connecting and uploading both finish without an exception;
		/// UpdateProgress is handed to UploadFile to report bytes sent. Any exception is printed
		/// and turns into false.
		/// </summary>
		public static bool SFTPUpload(string filepath, string username, string password, Action<ulong> UpdateProgress)
		{
			using (SftpClient client = new SftpClient("files.example", 2222, username, password))
			{
				try
				{
					client.Connect();
					FileStream fileToUpload = new FileStream(filepath, FileMode.Open);
					client.UploadFile(fileToUpload, Path.GetFileName(filepath), UpdateProgress);
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.Message);
					return false;
				}
			}
			return true;
		}

		public static bool RunAutoUploadTool(string filename, string username, string password)
		{
			try
			{
				if (!Directory.Exists(dependencyPath))
					Directory.CreateDirectory(dependencyPath);

				//extract auto-upload tool
				Util.ExtractEmbeddedResource("ImageDiags.Util.AutoUpload.HPRCAutoUpload.exe", Path.Combine(dependencyPath, "HPRCAutoUpload.exe"));

				// The helper program is already extracted at this point, so a failure here returns
				// false without running it or deleting it.
				if (!UnpackSeleniumDependencies())
				{
					Console.WriteLine("Unable to unpack auto-upload dependencies.");
					return false;
				}

				Process p = new Process();
				p.StartInfo.FileName = Path.Combine(dependencyPath, "HPRCAutoUpload.exe");
				// Each value is quoted so that a filename or password containing spaces or quotes
				// reaches the helper as exactly one argument.
				p.StartInfo.Arguments = string.Format("{0} {1} {2}", QuoteArgument(filename), QuoteArgument(username), QuoteArgument(password));
				p.StartInfo.UseShellExecute = false;
				p.StartInfo.CreateNoWindow = true;
				p.Start();
				// Blocks until the helper exits; ExitCode is only readable after this returns.
				p.WaitForExit();

				// cleanup
				if (File.Exists(Path.Combine(dependencyPath, "HPRCAutoUpload.exe")))
					File.Delete(Path.Combine(dependencyPath, "HPRCAutoUpload.exe"));

				CleanupSeleniumDependencies();

				// autoupload tool exit codes: 0 -> success, -1 -> unable to connect, 1 -> invalid attachment file
				if (p.ExitCode == -1)
					return false;


				// archive the log file if it exists
				if (File.Exists("HPRCAutoUpload_debug.log"))
				{
					// The helper's debug log is added to the archive under the AutoUpload folder,
					// then removed from the working directory.
					Archive.AddFile("HPRCAutoUpload_debug.log", "AutoUpload");
					File.Delete("HPRCAutoUpload_debug.log");
				}

				// Reached for every exit code except -1, so exit code 1 (invalid attachment) still
				// returns true.
				return true;
			}
			catch(Exception ex)
			{
				return false;
			}
		}

		// Wraps a value in quotes so that it is passed to the process as a single argument
		internal static string QuoteArgument(string value)
		{
			// Null and empty both become "" so the argument keeps its position on the command
			// line.
			if (string.IsNullOrEmpty(value))
				return "\"\"";

			StringBuilder sb = new StringBuilder("\"");
			int backslashes = 0;

			// Backslashes are only counted here, because how many to write depends on whether a
			// quote or an ordinary character follows them.
			foreach (char c in value)
			{
				if (c == '\\')
				{
					backslashes++;
					continue;
				}

				if (c == '"')
				{
					// Before an embedded quote the backslashes are doubled and one more is added
					// to escape it. For example, a\"b becomes "a\\\"b".
					sb.Append('\\', backslashes * 2 + 1);
					sb.Append('"');
				}
				else
				{
					sb.Append('\\', backslashes);
					sb.Append(c);
				}

				backslashes = 0;
			}

			// Trailing backslashes are doubled so they do not escape the closing quote. For
			// example, C:\dir\ becomes "C:\dir\\".
			sb.Append('\\', backslashes * 2);
			sb.Append('"');
			return sb.ToString();
		}

		public static bool UnpackSeleniumDependencies()
		{
			try
			{
				Util.ExtractEmbeddedResource("ImageDiags.Util.AutoUpload.IEDriverServer.exe", Path.Combine(dependencyPath, "IEDriverServer.exe"));
				Util.ExtractEmbeddedResource("ImageDiags.Util.AutoUpload.WebDriver.dll", Path.Combine(dependencyPath, "WebDriver.dll"));
				Util.ExtractEmbeddedResource("ImageDiags.Util.AutoUpload.WebDriver.xml", Path.Combine(dependencyPath, "WebDriver.xml"));
				return true;
			}
			catch (Exception ex)
			{
				return false;
			}
		}

		public static void CleanupSeleniumDependencies()
		{
			try
			{
				if (File.Exists("IEDriverServer.exe"))
				{
					File.SetAttributes("IEDriverServer.exe", FileAttributes.Normal);
					File.Delete("IEDriverServer.exe");
				}

				if (File.Exists("WebDriver.dll"))
				{
					File.SetAttributes("WebDriver.dll", FileAttributes.Normal);
					File.Delete("WebDriver.dll");
				}

				if (File.Exists("WebDriver.xml"))
				{
					File.SetAttributes("WebDriver.xml", FileAttributes.Normal);
					File.Delete("WebDriver.xml");
				}	
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
		}

		//added in order to provide a more robust connection in case FTPS doesn't work (hotel/corporate network)
		public static bool ValidateDropboxCredentialsHTTPS(string username, string password)
		{
			try
			{
				// Sets TLS 1.2 for the whole process, so every later request made through
				// ServicePointManager is affected as well.
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

				CookieContainer cookies = new CookieContainer();
				cookies.Add(new Cookie("usePolicy201305", "yes") { Domain = "files.example" });

				//set up request
				ASCIIEncoding encoding = new ASCIIEncoding();
				// The values are escaped so that an & or = in a username or password cannot split
				// the form fields.
				string postData = "username=" + Uri.EscapeDataString(username ?? string.Empty) + "&password=" + Uri.EscapeDataString(password ?? string.Empty);
				byte[] data = encoding.GetBytes(postData);

				HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://files.example/transfer/login");
				req.CookieContainer = cookies;
				req.Method = "POST";
				req.ContentType = "application/x-www-form-urlencoded";
				req.AllowAutoRedirect = true;

				//post data to request stream
				using (Stream stream = req.GetRequestStream())
				{
					stream.Write(data, 0, data.Length);
					stream.Close();
				}

				//check response
				using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
				{
					using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
					{
						string htmlResp = sr.ReadToEnd();
						// Success depends only on this marker text appearing in the page reached
						// after redirects; any other page returns false.
						if (htmlResp.Contains("<!-- HPRC File Transfer Service Home Page -->"))
							return true;
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}

			return false;
		}

        // For FTP uploads
        public static bool FTPUpload(string fileName, string url, string username = "", string password = "")
        {
            // Up to MAX_ATTEMPTS (5) tries, and each one builds a new request. Attempts 1–4 print
            // a retry message and loop again with no delay; a failure on attempt 5 logs and
            // returns false.
            for (int attempt = 1; attempt <= MAX_ATTEMPTS; attempt++)
            {
				FtpWebRequest ftp = (FtpWebRequest)WebRequest.Create(String.Format("{0}/{1}", url, fileName));

				ftp.EnableSsl = true;
				ftp.Credentials = new NetworkCredential(username, password);
				ftp.Method = WebRequestMethods.Ftp.UploadFile;

				Stream fs = null;
				Stream requestStream = null;

				try
				{
					fs = File.OpenRead(fileName);

					// Get the request stream and send the file over.
					requestStream = ftp.GetRequestStream();
					fs.CopyTo(requestStream);

					// Done; clean up.
					if (requestStream != null)
						requestStream.Close();
					if (fs != null)
						fs.Close();
				}
				catch (Exception)
				{
					if (attempt < MAX_ATTEMPTS)
					{
						Console.WriteLine("FTPS upload failed. Trying again...");
						continue;
					}

					Log.Write("Unable to upload results to FTPS. It's possible that network connection was lost.");
					return false;
				}

				// Leaves the loop after the first attempt that copies the whole file.
				break;
            }
            return true;
        }

		public static bool ValidateCredentials(string username, string password)
		{
			// Lists the root directory as a simple request that needs authentication; any
			// exception, whether from a bad login or from the network, falls through to the HTTPS
			// login check.
			FtpWebRequest ftp = (FtpWebRequest)WebRequest.Create("ftp://files.example/");
			ftp.Credentials = new NetworkCredential(username, password);
			ftp.EnableSsl = true;
			ftp.Method = WebRequestMethods.Ftp.ListDirectory;

			try
			{
				WebResponse result = ftp.GetResponse();
			}
			catch (Exception ex)
			{
				//added in due to undiagnosed issues with FTPS connection on various networks
				if (ValidateDropboxCredentialsHTTPS(username, password))
					return true;
				return false;
			}

			return true;
		}
	}
}
