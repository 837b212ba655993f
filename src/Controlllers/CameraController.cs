/*
 * Serves the camera list and recorded-data queries by forwarding request data to the host callback
 * on MyHttpServer. Each public method allows only POST and hands off to a Proc method. That method
 * serializes the request data to JSON and sends it with a message kind naming the query. The two
 * record queries first check that their required query-string parameters are present and answer
 * 400 naming the first one missing. Any exception they raise while reading or forwarding also
 * becomes a 400 carrying the exception message. The camera list has no such guard.
 */
using System;
using ObdeNix.Common.Base;
using System.Net;
using ObdeNix.WebServer.Core.Base;
using ObdeNix.WebServer.Core.Controlllers;
using ObdeNix.ALPR.WebServer.Base;
using ObdeNix.ALPR.WebServer.Helpers;
using ObdeNix.Common.Controllers;

namespace ObdeNix.ALPR.WebServer.Controlllers
{
    class CameraController : BaseController
    {
        /// <summary>
        /// Lazily created single instance shared by all camera routes.
        /// </summary>
        private static CameraController _instance;

        public FQHttpResponse GetCameras(HttpListenerContext context)
        {
            if (context.Request.HttpMethod == "POST")
            {
                return GetCamerasProc(context);
            }

            return FQHttpResponse.MethodNotAllowed();
        }

        public FQHttpResponse GetRecordDatas(HttpListenerContext context)
        {
            if (context.Request.HttpMethod == "POST")
            {
                return GetRecordDatasProc(context);
            }

            return FQHttpResponse.MethodNotAllowed();
        }

        public FQHttpResponse GetDayRecords(HttpListenerContext context)
        {
            if (context.Request.HttpMethod == "POST")
            {
                return GetDayRecordsProc(context);
            }

            return FQHttpResponse.MethodNotAllowed();
        }

        private FQHttpResponse GetCamerasProc(HttpListenerContext context)
        {
            var data = GetRequestData(context);

            APIResponse reval = null;

            if (MyHttpServer.Instance.WrapperFunc != null)
            {
                reval = MyHttpServer.Instance.WrapperFunc(WRAPPER_MESSAGE_ENUM.GET_CAMERAS, JsonConvert2.SerializeObject(data));
            }
            else
            {
                reval = new APIResponse(false, "WrapperFunc is null");
            }

            return FQHttpResponse.Json(reval);
        }

        private FQHttpResponse GetRecordDatasProc(HttpListenerContext context)
        {
            try
            {
                // The checks run in the order camId, timeStart, timeEnd and look only at whether
                // each parameter is present, not at its format.
                if (context.Request.QueryString["camId"] == null)
                {
                    return FQHttpResponse.BadRequest("camId is required");
                }

                if (context.Request.QueryString["timeStart"] == null)
                {
                    return FQHttpResponse.BadRequest("timeStart is required");
                }

                if (context.Request.QueryString["timeEnd"] == null)
                {
                    return FQHttpResponse.BadRequest("timeEnd is required");
                }

                // The checks above read the query string directly, while the payload for the host
                // is whatever GetRequestData returns for this request.
                var data = GetRequestData(context);

                APIResponse reval = null;

                if (MyHttpServer.Instance.WrapperFunc != null)
                {
                    reval = MyHttpServer.Instance.WrapperFunc(WRAPPER_MESSAGE_ENUM.GET_RECORD_DATAS, JsonConvert2.SerializeObject(data));
                }
                else
                {
                    reval = new APIResponse(false, "WrapperFunc is null");
                }

                return FQHttpResponse.Json(reval);
            }
            catch (Exception e)
            {
                return FQHttpResponse.BadRequest(e.Message);
            }
        }

        private FQHttpResponse GetDayRecordsProc(HttpListenerContext context)
        {
            try
            {
                // Only the presence of cameraIds is checked here; how the list is encoded is left
                // to the host.
                if (context.Request.QueryString["cameraIds"] == null)
                {
                    return FQHttpResponse.BadRequest("cameraIds is required");
                }

                var data = GetRequestData(context);

                APIResponse reval = null;

                if (MyHttpServer.Instance.WrapperFunc != null)
                {
                    reval = MyHttpServer.Instance.WrapperFunc(WRAPPER_MESSAGE_ENUM.GET_DAY_RECORD_DATAS, JsonConvert2.SerializeObject(data));
                }
                else
                {
                    reval = new APIResponse(false, "WrapperFunc is null");
                }

                return FQHttpResponse.Json(reval);
            }
            catch (Exception e)
            {
                return FQHttpResponse.BadRequest(e.Message);
            }
        }

        /// <summary>
        /// Created on first access and reused for every later request.
        /// </summary>
        public static CameraController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new CameraController();
                }

                return _instance;
            }
        }
    }
}
