/*
 * Handles plate-recognition requests. Only POST is accepted, and any other method gets 405. The
 * body fields go into a dynamic request with the base64 image and a location. That request is
 * passed to the host's WrapperFunc as RECOGNITION while the instance lock is held. The JSON reply
 * holds success, message and elapsed milliseconds.
 */
using ObdeNix.ALPR.Repository.Repositories;
using ObdeNix.ALPR.WebServer.Base;
using ObdeNix.ALPR.WebServer.Helpers;
using ObdeNix.Common.Base;
using ObdeNix.Common.Helpers;
using ObdeNix.WebServer.Core.Base;
using ObdeNix.WebServer.Core.Controlllers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Net;

namespace ObdeNix.ALPR.WebServer.Controlllers
{
    class RecognitionController : BaseController
    {
        private static RecognitionController _instance;

        public FQHttpResponse Recognition(HttpListenerContext context) {
            if (context.Request.HttpMethod == "POST")
            {
                return LicensePlateRecognitionProc(context);
            }
            return FQHttpResponse.MethodNotAllowed();
        }

        FQHttpResponse LicensePlateRecognitionProc(HttpListenerContext context) {
            // parse body
            Dictionary<string, string> dict = GetRequestData(context);
            // base64Data is required; without it the caller gets 400 and nothing reaches the
            // wrapper.
            if (!dict.ContainsKey("base64Data")) {
                return FQHttpResponse.BadRequest("Vui lòng truyền base64Data(base64)");
            }

            dynamic request = new ExpandoObject();
            request.imgData = dict["base64Data"];
            // Location falls back to "VN" when the body omits it.
            request.location = dict.ContainsKey("location") ? dict["location"] : "VN";

            // The stopwatch starts before the lock, so the reported time includes any wait for
            // other requests.
            Stopwatch stopWatch = Stopwatch.StartNew();
            APIResponse response = null;
            try
            {
                // Requests reach Recognition through the single Instance, so they all share this
                // lock and only one recognition call runs at a time.
                lock (_lockCS)
                {
                    if (MyHttpServer.Instance.WrapperFunc != null)
                    {
                        response = MyHttpServer.Instance.WrapperFunc(WRAPPER_MESSAGE_ENUM.RECOGNITION, request);
                    }
                    else
                    {
                        response = new APIResponse(false, "RecognitionFunc is null");
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A thrown exception becomes a failed response carrying its message, so the caller
                // still gets the JSON shape.
                response = new APIResponse(false, ex.Message);
            }
            stopWatch.Stop();

            return FQHttpResponse.Json(new { 
                success = response.success,
                time = stopWatch.ElapsedMilliseconds,
                message = response.message,
            });
        }

        public static RecognitionController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new RecognitionController();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Guards the WrapperFunc call; shared by every request because Instance hands out one
        /// object.
        /// </summary>
        private object _lockCS = new object();
    }
}
