/*
 * Checks how WebServerHelper maps absolute files to short route paths and back, how it picks a
 * storage data root, and how it loads an image from a short path. Short paths carry a prefix: x_
 * for the base directory, a drive letter followed by two underscores for the data folder on that
 * drive, and ftp_ for the FTP server.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ObdeNix.ALPR.WebServer.Helpers;
using Xunit;

namespace ObdeNix.ALPR.WebServer.Tests
{
    public class WebServerHelperTests
    {
        private static readonly string BaseDirectory = WebServerHelper.BaseDirectory;

        [Fact]
        public void ShortPathsTurnBackIntoTheFilesTheyName()
        {
            var image = Path.Combine(BaseDirectory, "images", "2026", "a.jpg");
            var video = Path.Combine(BaseDirectory, "records", "2026", "a.mp4");

            // Short paths for files under the base directory's images and records folders turn
            // back into the same absolute paths.
            Assert.Equal(image, WebServerHelper.GetAbsoluteFilePath(WebServerHelper.GetShortLocalImagePath(image)));
            Assert.Equal(video, WebServerHelper.GetAbsoluteFilePath(WebServerHelper.GetShortLocalVideoPath(video)));
            Assert.Equal("d__images/2026/a.jpg", WebServerHelper.GetShortLocalImagePath(@"D:\ObdeNix_ALPR_Data\images\2026\a.jpg"));
            // The way back puts the current separator after the drive but keeps the forward
            // slashes of the rest.
            Assert.Equal(Path.Combine("D:" + Path.DirectorySeparatorChar, "ObdeNix_ALPR_Data", "images/2026/a.jpg"), WebServerHelper.GetAbsoluteFilePath("d__images/2026/a.jpg"));
            Assert.Equal("ftp_cam1/a.jpg", WebServerHelper.GetShortFTPImagePath("cam1/a.jpg"));
            Assert.Equal("cam1/a.jpg", WebServerHelper.GetAbsoluteFilePath("ftp_cam1/a.jpg"));
            // A path under neither known root comes back unchanged.
            Assert.Equal("/other/a.jpg", WebServerHelper.GetShortLocalImagePath("/other/a.jpg"));
            // An x_ path with no folder after the prefix gives null.
            Assert.Null(WebServerHelper.GetAbsoluteFilePath("x_a.jpg"));
        }

        [Fact]
        public void StorageDataRootIsMadeUnderThePartitionOrFallsBackToTheBaseDirectory()
        {
            var partition = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var file = Path.Combine(partition, "file");
            File.WriteAllText(file, "");

            // For a folder, the data root is made inside it, so it exists after the call.
            Assert.True(Directory.Exists(WebServerHelper.GetStorageLocalDataRootDir(partition)));
            Assert.Equal(Path.Combine(partition, "ObdeNix_ALPR_Data"), WebServerHelper.GetStorageLocalDataRootDir(partition));
            // For a path that is a file rather than a folder, the base directory is returned.
            Assert.Equal(BaseDirectory, WebServerHelper.GetStorageLocalDataRootDir(file));
        }

        [Fact]
        public void LocalImageLoadsFromItsShortPath()
        {
            var path = Path.Combine(BaseDirectory, "images", "helper", "small.jpg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A real 3 by 2 JPEG is written, so the loaded image's size can be compared.
            using (var bitmap = new Bitmap(3, 2))
            {
                bitmap.Save(path, ImageFormat.Jpeg);
            }

            // The out value is the absolute file path that the short path resolved to.
            using (var image = WebServerHelper.LoadLocalImageFromRelativePath("x_images/helper/small.jpg", out var fileName))
            {
                Assert.Equal(path, fileName);
                Assert.Equal(new Size(3, 2), image.Size);
            }
        }
    }
}
