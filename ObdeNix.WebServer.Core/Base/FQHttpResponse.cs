/*
 * Describes an HTTP reply that a controller builds and the server writes out later. Each factory
 * method fixes the status, the content type and either an in-memory body or a file path. WriteTo
 * sends the file when a path is set and the body otherwise. A handled reply carries neither, and
 * the server skips it because the controller has already taken over the connection.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using ObdeNix.Common.Base;

namespace ObdeNix.WebServer.Core.Base
{
    public class FQHttpResponse
    {
        private readonly HttpStatusCode _statusCode;
        private readonly string _contentType;
        private readonly byte[] _body;
        private readonly NameValueCollection _headers = new NameValueCollection();
        /// <summary>
        /// The file is opened only when WriteTo runs, so it must still exist at that point.
        /// </summary>
        private string _filePath;

        public FQHttpResponse(HttpStatusCode statusCode, string contentType, byte[] body)
        {
            _statusCode = statusCode;
            _contentType = contentType;
            _body = body;
        }

        internal bool IsHandled { get; private set; }

        public static FQHttpResponse Ok(string text)
        {
            return Text(HttpStatusCode.OK, text);
        }

        public static FQHttpResponse Json(object data)
        {
            return new FQHttpResponse(HttpStatusCode.OK, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(JsonConvert2.SerializeObject(data)));
        }

        public static FQHttpResponse NotFound()
        {
            return Text(HttpStatusCode.NotFound, "Not found");
        }

        public static FQHttpResponse BadRequest(string message)
        {
            return Text(HttpStatusCode.BadRequest, message);
        }

        public static FQHttpResponse MethodNotAllowed()
        {
            return Text(HttpStatusCode.MethodNotAllowed, "Method not allowed");
        }

        public static FQHttpResponse ServerError(string message)
        {
            return Text(HttpStatusCode.InternalServerError, message);
        }

        /// <summary>
        /// The controller owns the connection: the server neither writes nor closes it
        /// </summary>
        public static FQHttpResponse Handled()
        {
            // Its body is null, so this reply depends on the server checking IsHandled before it
            // calls WriteTo.
            return new FQHttpResponse(HttpStatusCode.OK, null, null) { IsHandled = true };
        }

        public static FQHttpResponse ImageJPG(byte[] data, DateTime lastModified)
        {
            var reval = new FQHttpResponse(HttpStatusCode.OK, "image/jpeg", data);
            // The "R" format gives the RFC 1123 form used by HTTP but does not convert the value,
            // so it needs UTC, hence ToUniversalTime.
            reval._headers["Last-Modified"] = lastModified.ToUniversalTime().ToString("R");
            return reval;
        }

        public static FQHttpResponse VideoMP4(string fileName, DateTime lastModified)
        {
            var reval = new FQHttpResponse(HttpStatusCode.OK, "video/mp4", null) { _filePath = fileName };
            reval._headers["Last-Modified"] = lastModified.ToUniversalTime().ToString("R");
            return reval;
        }

        public static FQHttpResponse Download(string fileName)
        {
            var reval = new FQHttpResponse(HttpStatusCode.OK, "application/octet-stream", null) { _filePath = fileName };
            // Only the file name, without its directory, goes to the client as the suggested save
            // name.
            reval._headers["Content-Disposition"] = "attachment; filename=\"" + Path.GetFileName(fileName) + "\"";
            return reval;
        }

        /// <summary>
        /// The status and headers are set before any output, because writing to OutputStream sends
        /// them and they cannot change afterwards.
        /// </summary>
        internal void WriteTo(HttpListenerResponse response)
        {
            response.StatusCode = (int)_statusCode;
            response.ContentType = _contentType;
            response.Headers.Add(_headers);

            if (_filePath != null)
            {
                using (var file = File.OpenRead(_filePath))
                {
                    // The length is set from the file before copying, and the file is streamed
                    // rather than loaded into memory, so large videos are not held in RAM.
                    response.ContentLength64 = file.Length;
                    file.CopyTo(response.OutputStream);
                }
            }
            else
            {
                response.ContentLength64 = _body.Length;
                response.OutputStream.Write(_body, 0, _body.Length);
            }
        }

        private static FQHttpResponse Text(HttpStatusCode statusCode, string text)
        {
            // A null text becomes an empty body instead of an exception.
            return new FQHttpResponse(statusCode, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text ?? ""));
        }
    }
}
