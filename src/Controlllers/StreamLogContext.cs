/*
 * Wraps one HttpListener connection as a Server-Sent Events stream: Open sends the event-stream
 * headers and a "connected" event carrying the connection's Id, then Push writes log events and
 * Ping writes heartbeats. Every write goes through WriteRaw under one lock, so concurrent callers
 * never interleave bytes on the stream. Close, or any failed write, marks the connection closed,
 * and every later write then returns false, so callers can drop dead clients.
 */
using System;
using System.Net;
using System.Text;

namespace ObdeNix.ALPR.WebServer.Controlllers
{
    /// <summary>
    /// SSE一条连接
    /// </summary>
    public class StreamLogContext
    {
        /// <summary>
        /// Set once by Close or by a failed write and never reset; IsClosed reads it without the
        /// lock.
        /// </summary>
        private bool _isClosed = false;
        private readonly object _lockObj = new object();

        public StreamLogContext(HttpListenerContext ctx)
        {
            Context = ctx;
            Id = Guid.NewGuid().ToString("N");
        }

        public string Id { get; private set; }
        public HttpListenerContext Context { get; private set; }
        public bool IsClosed => _isClosed;

        /// <summary>
        /// 打开这个连接（发SSE响应头）
        /// </summary>
        public bool Open()
        {
            try
            {
                Context.Response.StatusCode = (int)HttpStatusCode.OK;
                Context.Response.StatusDescription = HttpStatusCode.OK.ToString();
                Context.Response.ContentType = "text/event-stream";
                Context.Response.ContentEncoding = Encoding.UTF8;
                // Chunked transfer with keep-alive lets the response stay open with no
                // Content-Length while events keep arriving.
                Context.Response.SendChunked = true;
                Context.Response.KeepAlive = true;
                Context.Response.AddHeader("Cache-Control", "no-cache");
                Context.Response.AddHeader("X-Accel-Buffering", "no"); // 若经过 nginx，关闭代理缓冲
                return WriteRaw("event: connected\ndata: " + Id + "\n\n");
            }
            catch
            {
                // If a header can no longer be set, closing here makes later Push and Ping calls
                // return false.
                Close();
                return false;
            }
        }

        ///<summary>
        /// 推送一条日志
        ///</summary>
        public bool Push(string log)
        {
            if (log == null)
            {
                log = string.Empty;
            }

            var line = DateTime.Now.ToString("HH:mm:ss.fff") + " " + log;
            // A blank line ends an SSE event, so each line break is normalized and the next line
            // gets its own "data: " prefix; for example "a\r\nb" becomes "a\ndata: b", which the
            // client rejoins with a newline.
            var payload = line.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\ndata: ");
            return WriteRaw("data: " + payload + "\n\n");
        }

        /// <summary>
        /// 心跳，保持连接活性
        /// </summary>
        public bool Ping()
        {
            // A line starting with a colon is an SSE comment that clients ignore, but it still
            // sends traffic over the connection.
            return WriteRaw(": ping " + DateTime.Now.ToString("HH:mm:ss") + "\n\n");
        }

        ///<summary>
        /// 关闭连接
        ///</summary>
        public void Close()
        {
            lock (_lockObj)
            {
                if (_isClosed)
                {
                    return;
                }
                _isClosed = true;
                try { Context.Response.OutputStream.Close(); } catch { }
                try { Context.Response.Close(); } catch { }
            }
        }

        /// <summary>
        /// 实际写入数据
        /// </summary>
        private bool WriteRaw(string data)
        {
            lock (_lockObj)
            {
                if (_isClosed)
                {
                    return false;
                }
                try
                {
                    var buf = Encoding.UTF8.GetBytes(data);
                    Context.Response.OutputStream.Write(buf, 0, buf.Length);
                    Context.Response.OutputStream.Flush();
                    return true;
                }
                catch
                {
                    // A failed write is handled like Close, so IsClosed turns true and every later
                    // write returns false.
                    _isClosed = true;
                    try { Context.Response.OutputStream.Close(); } catch { }
                    try { Context.Response.Close(); } catch { }
                    return false;
                }
            }
        }
    }
}
