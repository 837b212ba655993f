/*
 * Fetches a file from an FTP server into memory and returns its bytes, or null when anything
 * fails. Instance lazily creates one shared object. That object keeps no state, so every download
 * reads the server address and credentials from the settings again.
 */
using System.Configuration;
using System.IO;
using System.Net;

namespace ObdeNix.Common.Controllers
{
    /// <summary>
    /// Downloads files from the FTP server that the host's config file names in appSettings: FTPServer (host:port), FTPUser, FTPPassword.
    /// </summary>
    public class FTPController
    {
        private static FTPController _instance;

        public byte[] DownloadFileFTP(string path)
        {
            try
            {
                var settings = ConfigurationManager.AppSettings;
                var request = (FtpWebRequest)WebRequest.Create(string.Format("ftp://{0}/{1}", settings["FTPServer"], path));
                request.Method = WebRequestMethods.Ftp.DownloadFile;
                request.Credentials = new NetworkCredential(settings["FTPUser"], settings["FTPPassword"]);

                using (var response = request.GetResponse())
                using (var reval = new MemoryStream())
                {
                    response.GetResponseStream().CopyTo(reval);
                    return reval.ToArray();
                }
            }
            catch
            {
                // Failures in configuration, connection, login or the transfer all end here, so
                // callers cannot tell the cause and must check for null.
                return null;
            }
        }

        public static FTPController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new FTPController();
                }

                return _instance;
            }
        }
    }
}
