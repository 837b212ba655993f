/*
 * Serves a live log viewer made of an HTML page, an endpoint that opens a log stream and one that
 * ends it. The page's script opens an EventSource on /stream-log/start. Start wraps the listener
 * context in a StreamLogContext and passes it to the host callback; on success it returns Handled
 * instead of writing a body. The page stores the client id it receives in a 'connected' event and
 * sends it to /stream-log/stop when the user stops or leaves. Stop forwards that id to the host.
 */
using System.Net;
using ObdeNix.WebServer.Core.Base;
using ObdeNix.WebServer.Core.Controlllers;
using ObdeNix.ALPR.WebServer.Base;

namespace ObdeNix.ALPR.WebServer.Controlllers
{
    class StreamLogController : BaseController
    {
        private static StreamLogController _instance;

        public FQHttpResponse Start(HttpListenerContext context)
        {
            // Only GET is allowed because the page's EventSource opens the stream with GET.
            if (context.Request.HttpMethod != "GET")
            {
                return FQHttpResponse.MethodNotAllowed();
            }

            // Checked before the context is wrapped, so a missing callback gives 500 and no stream
            // context exists to close.
            if (MyHttpServer.Instance.WrapperFunc == null)
            {
                return FQHttpResponse.ServerError("WrapperFunc is null");
            }

            var streamLogContext = new StreamLogContext(context);

            var reval = MyHttpServer.Instance.WrapperFunc(WRAPPER_MESSAGE_ENUM.STREAM_LOG_START, streamLogContext);

            // On failure the context is closed here so the client's connection does not stay open.
            // The host's message is used when there is one, otherwise a fixed text.
            if (reval == null || !reval.success)
            {
                streamLogContext.Close();
                return FQHttpResponse.ServerError(reval != null && reval.message != null ? reval.message.ToString() : "Start stream log fail");
            }

            // The listener context now sits inside streamLogContext, which the host received, so
            // no body is produced here.
            return FQHttpResponse.Handled();
        }

        public FQHttpResponse Stop(HttpListenerContext context)
        {
            // Both verbs are allowed because the page sends stop with navigator.sendBeacon, which
            // posts, or with a synchronous GET request when sendBeacon is unavailable.
            if (context.Request.HttpMethod != "POST" && context.Request.HttpMethod != "GET")
            {
                return FQHttpResponse.MethodNotAllowed();
            }

            if (MyHttpServer.Instance.WrapperFunc == null)
            {
                return FQHttpResponse.ServerError("WrapperFunc is null");
            }

            // The id comes only from the query string. When it is absent, null is passed to the
            // host and the host's reply is still returned as JSON.
            var clientId = context.Request.QueryString["id"];
            var reval = MyHttpServer.Instance.WrapperFunc(WRAPPER_MESSAGE_ENUM.STREAM_LOG_STOP, clientId);

            return FQHttpResponse.Json(reval);
        }

        public FQHttpResponse View(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "GET")
            {
                return FQHttpResponse.MethodNotAllowed();
            }

            // Inline page script. The Start button does nothing while a stream is open, and the
            // beforeunload handler sends the stop notice so a closed tab also ends its stream.
            var content = @"<h1>Stream log</h1>
    <div style=""display:flex;align-items:center;gap:8px;margin-bottom:10px;"">
        <button onclick=""start()"">Start</button>
        <button onclick=""stop()"">Stop</button>
        <button onclick=""clearLog()"">Clear</button>
        <span id=""status"" style=""margin-left:auto;color:#0060a8;"">stopped</span>
    </div>
    <div id=""log"" style=""background:#111;color:#e7e7e7;white-space:pre-wrap;padding:12px;min-height:520px;font-family:Consolas,monospace;font-size:13px;line-height:1.45;overflow:auto;""></div>
    <script>
        var source = null;
        var clientId = null;
        var log = document.getElementById('log');
        var statusLabel = document.getElementById('status');

        function append(message) {
            log.textContent += message + '\n';
        }

        function start() {
            if (source) return;
            source = new EventSource('/stream-log/start');
            statusLabel.textContent = 'connecting';
            source.onopen = function () { statusLabel.textContent = 'connected'; };
            source.addEventListener('connected', function (e) { clientId = e.data; });
            source.onmessage = function (e) { append(e.data); };
            source.onerror = function () { statusLabel.textContent = 'disconnected'; };
        }

        function notifyStop() {
            if (!clientId) return;
            var url = '/stream-log/stop?id=' + encodeURIComponent(clientId);
            if (navigator.sendBeacon) {
                navigator.sendBeacon(url);
            } else {
                var xhr = new XMLHttpRequest();
                xhr.open('GET', url, false);
                try { xhr.send(null); } catch (e) { }
            }
            clientId = null;
        }

        function stop() {
            if (!source) return;
            notifyStop();
            source.close();
            source = null;
            statusLabel.textContent = 'stopped';
        }

        function clearLog() {
            log.textContent = '';
        }

        window.addEventListener('beforeunload', function () {
            notifyStop();
            if (source) {
                source.close();
                source = null;
            }
        });
    </script>";

            // The fragment is wrapped by WebLogController.Layout and sent as UTF-8 HTML with
            // status 200.
            return new FQHttpResponse(HttpStatusCode.OK, "text/html; charset=utf-8", System.Text.Encoding.UTF8.GetBytes(WebLogController.Layout("Stream log", content, "/stream-log")));
        }

        public static StreamLogController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new StreamLogController();
                }

                return _instance;
            }
        }
    }
}
