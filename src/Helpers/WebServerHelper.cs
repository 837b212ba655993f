/*
 * Converts between full paths of stored images and recordings and the short relative paths used in
 * URLs, and loads images from those short paths. A short local path starts with a lowercase
 * partition letter. That letter is followed by one underscore for files under the application
 * directory or two for files elsewhere, then the path from the images or records folder with
 * forward slashes. GetAbsoluteFilePath reverses this mapping. Paths prefixed ftp_ are fetched
 * through FTPController instead of from disk. The loaders can fall back to a no-img placeholder or
 * a blank 200 by 200 bitmap when nothing can be read.
 */
using System;
using System.IO;
using System.Drawing;
using ObdeNix.Common.Base;
using ObdeNix.Common.Controllers;

namespace ObdeNix.ALPR.WebServer.Helpers
{
    public class WebServerHelper
    {
        public const string RootDataDirName = "ObdeNix_ALPR_Data";
        public const string ImageDataDirName = "images";
        public const string RecordDataDirName = "records";
        public const string BookmarkDataDirName = "bookmarks";
        /// <summary>
        /// Application base directory. Short paths with a single underscore resolve against it, and
        /// full paths starting with it get the single underscore.
        /// </summary>
        public static string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Placeholder image for missing files; every use checks that it exists first.
        /// </summary>
        private static string _noImgFileName = Path.Combine(BaseDirectory, "WebServer.Images", "no-img.jpg");

        public static Image LoadLocalImageFromRelativePath(string relativePath, out string fileName)
        {
            // Stays null for FTP images, so callers get a file name only for local paths. For a
            // local path it is the resolved path even when that file is missing.
            fileName = null;

            if (relativePath.StartsWith("ftp_"))
            {
                var imgBytes = FTPController.Instance.DownloadFileFTP(relativePath.Substring(4));

                if (imgBytes == null)
                {
                    // A failed download gives a blank bitmap, not the placeholder used for missing
                    // local files.
                    return new Bitmap(200, 200);
                }
                else
                {
                    // Decoded from memory with embedded colour management off and image-data
                    // validation on.
                    return Image.FromStream(new MemoryStream(imgBytes), false, true);
                }
            }
            else
            {
                fileName = GetAbsoluteFilePath(relativePath);

                if (fileName != null && File.Exists(fileName))
                {
                    // Image.FromFile keeps the file locked until the returned image is disposed.
                    return Image.FromFile(fileName);
                }
                else if (File.Exists(_noImgFileName))
                {
                    return Image.FromFile(_noImgFileName);
                }
            }

            return new Bitmap(200, 200);
        }

        public static byte[] LoadLocalImageByteArrayFromRelativePath(string relativePath, out DateTime lastModifiedTime, bool returnDefault = false)
        {
            if (relativePath.StartsWith("ftp_"))
            {
                // An FTP image has no file date to read here, so the current local time is
                // reported.
                lastModifiedTime = DateTime.Now;
                var imgBytes = FTPController.Instance.DownloadFileFTP(relativePath.Substring(4));

                if (imgBytes == null)
                {
                    if (returnDefault && File.Exists(_noImgFileName))
                    {
                        return File.ReadAllBytes(_noImgFileName);
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return imgBytes;
                }
            }
            else
            {
                // Stays at the current time when no file is found, including when the placeholder
                // is returned.
                lastModifiedTime = DateTime.Now;
                var absoluteFilePath = GetAbsoluteFilePath(relativePath);

                if (absoluteFilePath != null && File.Exists(absoluteFilePath))
                {
                    // UTC last-write time of the file that is actually read.
                    lastModifiedTime = File.GetLastWriteTimeUtc(absoluteFilePath);
                    return File.ReadAllBytes(absoluteFilePath);
                }
                else if (returnDefault && File.Exists(_noImgFileName))
                {
                    return File.ReadAllBytes(_noImgFileName);
                }
            }

            return null;
        }

        public static string GetAbsoluteFilePath(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return null;
            }

            relativePath = relativePath.Trim();

            // Anything shorter than ten characters after trimming is rejected; for example,
            // "c_a.jpg" (7 characters) returns null.
            if (relativePath.Length < 10)
            {
                return null;
            }

            if (relativePath.StartsWith("ftp_"))
            {
                // FTP paths keep everything after the prefix, so "ftp_/cam1/a.jpg" gives
                // "/cam1/a.jpg".
                return relativePath.Substring(4);
            }

            ////////////Get storage partition name character (at begin of relative path)
            var storagePartitionNameChar = relativePath.Substring(0, 1);
            // Drops the letter and the character after it; that second character is not checked.
            var remainPath = relativePath.Substring(2);

            ////////////A rooted path would take the place of the folder in Path.Combine
            if (Path.IsPathRooted(remainPath.TrimStart('_')))
            {
                return null;
            }

            // A second underscore selects the data root on that partition. On Windows,
            // "d__images/cam1/a.jpg" becomes D:\ObdeNix_ALPR_Data\images/cam1/a.jpg, while
            // "c_images/cam1/a.jpg" resolves under BaseDirectory.
            if (remainPath.StartsWith("_"))
            {
                ////////////Find storage partition from character
                return Path.Combine(storagePartitionNameChar.ToUpper() + ":" + Path.DirectorySeparatorChar, RootDataDirName, remainPath.Substring(1));
            }
            else
            {
                return Path.Combine(BaseDirectory, remainPath);
            }
        }

        public static string GetShortLocalImagePath(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                return fullPath;
            }

            string reval;

            ////////////Get storage partition name character
            var storagePartitionNameChar = fullPath.Substring(0, 1).ToLower();

            // Uses the last occurrence and tries all four slash combinations around the folder
            // name, so mixed separators are still found. For example,
            // D:\Store\ObdeNix_ALPR_Data\images\cam1\a.jpg outside BaseDirectory gives
            // "d__images/cam1/a.jpg".
            int idx = fullPath.LastIndexOf("/" + ImageDataDirName + "/");

            if (idx == -1)
            {
                idx = fullPath.LastIndexOf("\\" + ImageDataDirName + "\\");
            }

            if (idx == -1)
            {
                idx = fullPath.LastIndexOf("/" + ImageDataDirName + "\\");
            }

            if (idx == -1)
            {
                idx = fullPath.LastIndexOf("\\" + ImageDataDirName + "/");
            }

            if (idx == -1)
            {
                // A path with no images folder is returned unchanged, without a partition prefix.
                return fullPath;
            }

            // keep relative path with forward slashes (url handling, js string literals)
            reval = fullPath.Substring(idx + 1).Replace("\\", "/");

            ////////////Add partition name character to search image file
            if (fullPath.StartsWith(BaseDirectory))
            {
                ////////////Normal path
                reval = storagePartitionNameChar + "_" + reval;
            }
            else
            {
                ////////////Find storage partition
                reval = storagePartitionNameChar + "__" + reval;
            }

            return reval;
        }

        public static string GetShortFTPImagePath(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                return fullPath;
            }

            // Marks the path for FTP loading; the loaders and GetAbsoluteFilePath strip the
            // four-character prefix again.
            return "ftp_" + fullPath;
        }

        public static string GetShortLocalVideoPath(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                return fullPath;
            }

            string reval;

            ////////////Get storage partition name character
            var storagePartitionNameChar = fullPath.Substring(0, 1).ToLower();

            // Same scheme as GetShortLocalImagePath, but anchored on the records folder.
            int idx = fullPath.LastIndexOf("/" + RecordDataDirName + "/");

            if (idx == -1)
            {
                idx = fullPath.LastIndexOf("\\" + RecordDataDirName + "\\");
            }

            if (idx == -1)
            {
                idx = fullPath.LastIndexOf("/" + RecordDataDirName + "\\");
            }

            if (idx == -1)
            {
                idx = fullPath.LastIndexOf("\\" + RecordDataDirName + "/");
            }

            if (idx == -1)
            {
                return fullPath;
            }

            // keep relative path with forward slashes (url handling, js string literals)
            reval = fullPath.Substring(idx + 1).Replace("\\", "/");

            if (fullPath.StartsWith(BaseDirectory))
            {
                ////////////Normal path
                reval = storagePartitionNameChar + "_" + reval;
            }
            else
            {
                ////////////Find storage partition
                reval = storagePartitionNameChar + "__" + reval;
            }

            return reval;
        }

        public static string GetStorageLocalDataRootDir(string partitionRootPath)
        {
            // The separator is appended so a bare drive such as "D:" becomes the drive root rather
            // than a drive-relative path; on Windows the result is D:\ObdeNix_ALPR_Data.
            var dirPath = Path.Combine(partitionRootPath + Path.DirectorySeparatorChar, RootDataDirName);

            if (!Directory.Exists(dirPath))
            {
                try
                {
                    Directory.CreateDirectory(dirPath);
                }
                catch
                {
                    // If the folder cannot be created, the application directory is returned
                    // instead.
                    return BaseDirectory;
                }
            }

            return dirPath;
        }
    }
}
