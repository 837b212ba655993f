/*
 * Hosts the HTTP server. Every request goes to Route.Process, and the server holds the host
 * callback that controllers call to reach the application.
 */
using System;
using System.Net;
using ObdeNix.Common.Base;
using ObdeNix.Common.Controllers;
using ObdeNix.WebServer.Core;
using ObdeNix.WebServer.Core.Base;
using ObdeNix.WebServer.Core.Controlllers;
using ObdeNix.ALPR.WebServer.Base;

namespace ObdeNix.ALPR.WebServer
{
    public class MyHttpServer : SimpleHttpServer
    {
        public Func<WRAPPER_MESSAGE_ENUM, object, APIResponse> WrapperFunc;
        private static MyHttpServer _instance;

        public void Start(int port, Func<WRAPPER_MESSAGE_ENUM, object, APIResponse> wrapperFunc)
        {
            // A null callback leaves any earlier one in place.
            if (wrapperFunc != null)
            {
                WrapperFunc = wrapperFunc;
            }

            base.Start(port);
        }

        /// <summary>
        /// All routing decisions are in Route; this override only delegates to it.
        /// </summary>
        protected override FQHttpResponse ProcessRequest(HttpListenerContext context)
        {
            return Route.Process(context);
        }

        public static MyHttpServer Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new MyHttpServer();

                return _instance;
            }
        }
    }
}
