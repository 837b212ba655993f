/*
 * Serves MP4 files for playback under /video/ and as downloads under /download-video/. Both
 * handlers strip their prefix and apply the same path check used for images. They resolve the
 * absolute path through WebServerHelper and require the file to exist. An invalid path and a
 * missing file both return 400 with the same message.
 */
using ObdeNix.ALPR.WebServer.Helpers;
using ObdeNix.WebServer.Core.Base;
using ObdeNix.WebServer.Core.Controlllers;
using System;
using System.IO;
using System.Net;

namespace ObdeNix.ALPR.WebServer.Controlllers
{
    class VideoController : BaseController
    {
        private static VideoController _instance;

        public FQHttpResponse Render(HttpListenerContext context)
        {
            // For "/video/2024/clip.mp4" this gives "2024/clip.mp4".
            string relativePath = context.Request.Url.LocalPath.Substring("/video/".Length);
            if (!IsRelativeToBase(relativePath))
            {
                return FQHttpResponse.BadRequest("video file name not found");
            }
            string fileName = WebServerHelper.GetAbsoluteFilePath(relativePath);
            if (!File.Exists(fileName))
            {
                return FQHttpResponse.BadRequest("video file name not found");
            }

            // Hands VideoMP4 the file path with its UTC last-write time rather than loaded bytes.
            DateTime lastModifiedTime = File.GetLastWriteTimeUtc(fileName);
            return FQHttpResponse.VideoMP4(fileName, lastModifiedTime);
        }

        public FQHttpResponse Download(HttpListenerContext context)
        {
            // The prefix is longer here; "/download-video/clip.mp4" gives "clip.mp4".
            string relativePath = context.Request.Url.LocalPath.Substring("/download-video/".Length);
            if (!IsRelativeToBase(relativePath))
            {
                return FQHttpResponse.BadRequest("video file name not found");
            }
            string fileName = WebServerHelper.GetAbsoluteFilePath(relativePath);
            if (!File.Exists(fileName))
            {
                return FQHttpResponse.BadRequest("video file name not found");
            }
            return FQHttpResponse.Download(fileName);
        }

        /// <summary>
        /// Accepts only a decoded path that has no invalid path characters and no colon, is not
        /// rooted, and has no segment of two or more characters made only of dots or spaces. For
        /// example, "a/clip.mp4" passes, while "../clip.mp4" and "%2E%2E/clip.mp4" fail.
        /// </summary>
        private static bool IsRelativeToBase(string relativePath)
        {
            string decoded = Uri.UnescapeDataString(relativePath);
            if (decoded.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || decoded.IndexOf(':') >= 0 || Path.IsPathRooted(decoded))
            {
                return false;
            }
            foreach (string segment in decoded.Split('/', '\\'))
            {
                if (segment.Length > 1 && segment.TrimEnd(' ', '.').Length == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Created on first access; later calls return the same object.
        /// </summary>
        public static VideoController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new VideoController();
                }
                return _instance;
            }
        }
    }
}
