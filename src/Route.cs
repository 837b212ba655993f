/*
 * Maps request paths to controller methods and builds the public URLs for images and videos. Paths
 * are compared in order: most API and page routes need an exact match, while routes whose path
 * carries extra segments use prefix matching. The first match wins, and anything unmatched gets
 * 404. Two master routes call the host callback directly instead of going through a controller.
 */
using System;
using System.Net;
using ObdeNix.WebServer.Core.Base;
using ObdeNix.WebServer.Core.Controlllers;
using ObdeNix.ALPR.WebServer.Base;
using ObdeNix.ALPR.WebServer.Controlllers;

namespace ObdeNix.ALPR.WebServer
{
    public class Route
    {
        public static FQHttpResponse Process(HttpListenerContext context)
        {
            // AbsolutePath excludes the query string, so /stream-log/stop?id=abc still matches
            // exactly.
            string path = context.Request.Url.AbsolutePath;

            ///////////////API Cameras///////////////
            if (path == "/api/cameras")
            {
                return CameraController.Instance.GetCameras(context);
            }

            if (path == "/api/record-datas")
            {
                return CameraController.Instance.GetRecordDatas(context);
            }


            if (path == "/api/day-records")
            {
                return CameraController.Instance.GetDayRecords(context);
            }

            if (path == "/api/bookmarks")
            {
                return BookmarkController.Instance.GetBookmarks(context);
            }

            if (path == "/api/save-bookmark")
            {
                return BookmarkController.Instance.SaveBookmark(context);
            }

            if (path == "/api/delete-bookmark")
            {
                return BookmarkController.Instance.DeleteBookmark(context);
            }

            ///////////////API Visits///////////////
            if (path.StartsWith("/api/visit-history"))
            {
                return VisitCustomerController.Instance.GetVisitCustomers(context);
            }

            if (path.StartsWith("/api/recognition"))
            {
                return RecognitionController.Instance.Recognition(context);
            }

            if (path.StartsWith("/api/export-video-process"))
            {
                return ExportPBVideoController.Instance.GetExportVideoProcess(context);
            }

            if (path.StartsWith("/api/cancel-export-video"))
            {
                return ExportPBVideoController.Instance.CancelExportVideo(context);
            }

            if (path.StartsWith("/api/start-export-video"))
            {
                return ExportPBVideoController.Instance.StartExportVideo(context);
            }

            // Checked before /video/, but the two prefixes do not overlap, so their order does not
            // change which handler runs.
            if (path.StartsWith("/download-video/"))
            {
                return VideoController.Instance.Download(context);
            }

            if (path.StartsWith("/video/"))
            {
                return VideoController.Instance.Render(context);
            }

            if (path.StartsWith("/img/"))
            {
                return ImageController.Instance.Render(context);
            }

            if (path.StartsWith("/master/resurrected"))
            {
                // The reply is Ok whatever the callback returns.
                MyHttpServer.Instance.WrapperFunc(WRAPPER_MESSAGE_ENUM.MASTER_RESURRECTED, null);
                return FQHttpResponse.Ok("Ok");
            }

            if (path.StartsWith("/master/setting"))
            {
                // The host's APIResponse is returned unchanged as JSON.
                return FQHttpResponse.Json(MyHttpServer.Instance.WrapperFunc(WRAPPER_MESSAGE_ENUM.MASTER_SYNC_SETTING, null));
            }

            if (path == "/dashboard")
            {
                return WebLogController.Instance.Dashboard(context);
            }

            // Exact matches keep /stream-log, /stream-log/start and /stream-log/stop apart.
            if (path == "/stream-log")
            {
                return StreamLogController.Instance.View(context);
            }

            if (path == "/stream-log/start")
            {
                return StreamLogController.Instance.Start(context);
            }

            if (path == "/stream-log/stop")
            {
                return StreamLogController.Instance.Stop(context);
            }

            if (path == "/log")
            {
                return WebLogController.Instance.Log(context);
            }

            if (path == "/statistical")
            {
                return WebLogController.Instance.Statistical(context);
            }

            // The root shows the same dashboard as /dashboard.
            if (path == "/")
            {
                return WebLogController.Instance.Dashboard(context);
            }

            return FQHttpResponse.NotFound();
        }

        public static string GetImageRouteUrl(string img)
        {
            // Joins the server address, /img/ and the short path. For example,
            // "d__images/cam1/a.jpg" becomes {address}/img/d__images/cam1/a.jpg, which Process
            // sends to ImageController.
            return string.Format("{0}/img/{1}", MyHttpServer.Instance.GetWebServerAddress(), img);
        }

        public static string GetVideoRouteUrl(string video)
        {
            // Builds video URLs the same way under /video/, which Process sends to
            // VideoController.Render.
            return string.Format("{0}/video/{1}", MyHttpServer.Instance.GetWebServerAddress(), video);
        }
    }
}
