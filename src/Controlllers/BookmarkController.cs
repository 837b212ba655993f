/*
 * Exposes bookmark listing, saving and deletion over HTTP by handing each request to the host
 * application instead of storing anything itself. Each public method accepts only POST and answers
 * 405 otherwise. The matching Proc method reads the request data, serializes it to a JSON string
 * and passes it to MyHttpServer.Instance.WrapperFunc with a message kind that tells the host which
 * operation to run. The APIResponse the host returns is sent back as JSON, so the host decides
 * what success and error look like.
 */
using System.Net;
using ObdeNix.Common.Base;
using ObdeNix.WebServer.Core.Base;
using ObdeNix.WebServer.Core.Controlllers;
using ObdeNix.ALPR.WebServer.Base;

namespace ObdeNix.ALPR.WebServer.Controlllers
{
    class BookmarkController : BaseController
    {
        /// <summary>
        /// Backing field for the single instance that Route uses for every bookmark request.
        /// </summary>
        private static BookmarkController _instance;

        public FQHttpResponse GetBookmarks(HttpListenerContext context)
        {
            if (context.Request.HttpMethod == "POST")
            {
                return GetBookmarksProc(context);
            }

            return FQHttpResponse.MethodNotAllowed();
        }

        public FQHttpResponse SaveBookmark(HttpListenerContext context)
        {
            if (context.Request.HttpMethod == "POST")
            {
                return SaveBookmarkProc(context);
            }

            return FQHttpResponse.MethodNotAllowed();
        }

        public FQHttpResponse DeleteBookmark(HttpListenerContext context)
        {
            if (context.Request.HttpMethod == "POST")
            {
                return DeleteBookmarkProc(context);
            }

            return FQHttpResponse.MethodNotAllowed();
        }

        private FQHttpResponse GetBookmarksProc(HttpListenerContext context)
        {
            var data = GetRequestData(context);

            APIResponse reval = null;

            if (MyHttpServer.Instance.WrapperFunc != null)
            {
                // The host receives a JSON string rather than the request dictionary itself.
                reval = MyHttpServer.Instance.WrapperFunc(WRAPPER_MESSAGE_ENUM.GET_BOOKMARKS, JsonConvert2.SerializeObject(data));
            }
            else
            {
                // With no callback registered, the client still gets a normal JSON reply holding a
                // failure APIResponse with this message, not an HTTP error status.
                reval = new APIResponse(false, "WrapperFunc is null");
            }

            return FQHttpResponse.Json(reval);
        }

        private FQHttpResponse SaveBookmarkProc(HttpListenerContext context)
        {
            var data = GetRequestData(context);

            APIResponse reval = null;

            if (MyHttpServer.Instance.WrapperFunc != null)
            {
                reval = MyHttpServer.Instance.WrapperFunc(WRAPPER_MESSAGE_ENUM.SAVE_BOOKMARK, JsonConvert2.SerializeObject(data));
            }
            else
            {
                reval = new APIResponse(false, "WrapperFunc is null");
            }

            return FQHttpResponse.Json(reval);
        }

        private FQHttpResponse DeleteBookmarkProc(HttpListenerContext context)
        {
            var data = GetRequestData(context);

            APIResponse reval = null;

            if (MyHttpServer.Instance.WrapperFunc != null)
            {
                reval = MyHttpServer.Instance.WrapperFunc(WRAPPER_MESSAGE_ENUM.DELETE_BOOKMARK, JsonConvert2.SerializeObject(data));
            }
            else
            {
                reval = new APIResponse(false, "WrapperFunc is null");
            }

            return FQHttpResponse.Json(reval);
        }

        /// <summary>
        /// Created on first access and reused afterwards. The fields shown here hold no request
        /// state.
        /// </summary>
        public static BookmarkController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new BookmarkController();
                }

                return _instance;
            }
        }
    }
}
