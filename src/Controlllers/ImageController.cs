/*
 * Serves JPEG images under /img/. Render strips the prefix and rejects any path that could leave
 * the image base. It then loads the bytes and last-modified time through WebServerHelper and
 * returns them, or returns 404. A lazily created single instance is exposed through Instance.
 */
using ObdeNix.ALPR.WebServer.Helpers;
using ObdeNix.WebServer.Core.Base;
using ObdeNix.WebServer.Core.Controlllers;
using System;
using System.IO;
using System.Net;

namespace ObdeNix.ALPR.WebServer.Controlllers
{
    class ImageController : BaseController
    {
        private static ImageController _instance;
        public FQHttpResponse Render(HttpListenerContext context) {
            bool isDefault = false;
            if (context.Request.QueryString["default"] != null)
            {
                string value = context.Request.QueryString["default"];
                // Only "1" or any casing of "true" turns the default flag on; "yes" or "0" leaves
                // it false.
                isDefault = value == "1" || value.ToLower() == "true";
            }
            // For "/img/cam1/a.jpg" this gives "cam1/a.jpg".
            string relativePath = context.Request.Url.LocalPath.Substring("/img/".Length);
            if (!IsRelativeToBase(relativePath))
            {
                return FQHttpResponse.NotFound();
            }
            var data = WebServerHelper.LoadLocalImageByteArrayFromRelativePath(relativePath, out DateTime lastModifiedTime, isDefault);
            if (data == null) {
                return FQHttpResponse.NotFound();
            }
            return FQHttpResponse.ImageJPG(data,lastModifiedTime);
        }

        private static bool IsRelativeToBase(string relativePath)
        {
            // Percent-escapes are decoded first, so "%2E%2E" is checked as "..".
            string decoded = Uri.UnescapeDataString(relativePath);
            if (decoded.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || decoded.IndexOf(':') >= 0 || Path.IsPathRooted(decoded))
            {
                return false;
            }
            // Both slash kinds split segments, so "a\..\b" is caught like "a/../b".
            foreach (string segment in decoded.Split('/', '\\'))
            {
                // Any segment of two or more characters made only of dots and spaces, such as ".."
                // or ". .", is rejected; a single "." passes.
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
        public static ImageController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ImageController();
                }
                return _instance;
            }
        }
    }
}
