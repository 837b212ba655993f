/*
 * Runs an HttpListener on a port and passes each request to the subclass's ProcessRequest on a
 * thread-pool thread. A background thread accepts connections in a loop. Each request is answered
 * from the reply that ProcessRequest returns, and an exception becomes a 500 reply carrying the
 * exception message.
 */
using System;
using System.Net;
using System.Threading;
using ObdeNix.WebServer.Core.Base;

namespace ObdeNix.WebServer.Core
{
    public abstract class SimpleHttpServer
    {
        private HttpListener _listener;
        private int _port;

        public void Start(int port)
        {
            _port = port;
            _listener = new HttpListener();
            // The + wildcard accepts any host name; on Windows such a prefix usually needs
            // administrator rights or a URL reservation.
            _listener.Prefixes.Add(string.Format("http://+:{0}/", port));
            _listener.Start();
            // The thread is marked as background so that the accept loop does not keep the process
            // alive by itself.
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public string GetWebServerAddress()
        {
            return string.Format("http://{0}:{1}", Dns.GetHostName(), _port);
        }

        protected abstract FQHttpResponse ProcessRequest(HttpListenerContext context);

        private void Listen()
        {
            while (_listener.IsListening)
            {
                var context = _listener.GetContext();
                // context is declared inside the loop, so each work item captures its own request.
                ThreadPool.QueueUserWorkItem(state => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            FQHttpResponse response;

            try
            {
                response = ProcessRequest(context);
            }
            catch (Exception e)
            {
                response = FQHttpResponse.ServerError(e.Message);
            }

            // A handled reply also skips Close, leaving the open response to the controller.
            if (response.IsHandled)
            {
                return;
            }

            try
            {
                response.WriteTo(context.Response);
            }
            catch
            {
                ////////////The client went away, or the listener has already answered the connection
            }
            finally
            {
                // Close sends the reply and releases the connection, even when writing failed
                // partway.
                context.Response.Close();
            }
        }
    }
}
