// Stands in for the ALPR application that embeds this web server: it starts MyHttpServer and answers the
// WRAPPER_MESSAGE_ENUM messages from what it is handed. There are no cameras, recognition engine, recordings,
// bookmarks or master server here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using ObdeNix.ALPR.WebServer.Base;
using ObdeNix.ALPR.WebServer.Controlllers;
using ObdeNix.Common.Base;

namespace ObdeNix.ALPR.WebServer.Example
{
    class Program
    {
        /// <summary>
        /// Log streams opened by STREAM_LOG_START, keyed by their Id; every read or change takes a
        /// lock on this dictionary.
        /// </summary>
        private static readonly Dictionary<string, StreamLogContext> _streamLogs = new Dictionary<string, StreamLogContext>();

        static void Main(string[] args)
        {
            // The port is the first argument, or 8080 when none is given; a non-numeric argument
            // throws.
            var port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            MyHttpServer.Instance.Start(port, Host);
            Console.WriteLine("ALPR web server on " + MyHttpServer.Instance.GetWebServerAddress());
            // Blocks the main thread forever so the process stays up while the server answers
            // requests.
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Each message is first pushed to the open log streams, with the data appended only when
        /// it is text. The type of the data depends on the message: a dictionary for RECOGNITION,
        /// JSON text for START_EXPORT_PB_VIDEO, a StreamLogContext to start a stream and that
        /// stream's id to stop it.
        /// </summary>
        private static APIResponse Host(WRAPPER_MESSAGE_ENUM message, object data)
        {
            PushLog(message + (data is string ? ": " + data : ""));

            switch (message)
            {
                case WRAPPER_MESSAGE_ENUM.RECOGNITION:
                    var request = (IDictionary<string, object>)data;
                    // imgData holds the image as base64, and a malformed value throws
                    // FormatException.
                    var image = Convert.FromBase64String((string)request["imgData"]);
                    return new APIResponse(true, string.Format("No recognition engine in the example: got a {0} byte image for location {1}", image.Length, request["location"]));

                case WRAPPER_MESSAGE_ENUM.MASTER_RESURRECTED:
                    Console.WriteLine("The master server is back");
                    return new APIResponse(true, "Ok");

                case WRAPPER_MESSAGE_ENUM.START_EXPORT_PB_VIDEO:
                    // ExportId is read ignoring case, and the export runs on its own thread so
                    // this reply returns at once.
                    var exportId = (string)JObject.Parse((string)data).GetValue("ExportId", StringComparison.OrdinalIgnoreCase);
                    new Thread(() => ExportVideo(exportId)).Start();
                    return new APIResponse(true, "Export started");

                case WRAPPER_MESSAGE_ENUM.STREAM_LOG_START:
                    var streamLog = (StreamLogContext)data;
                    lock (_streamLogs)
                    {
                        _streamLogs[streamLog.Id] = streamLog;
                    }
                    // The reply's success flag is the result of Open.
                    return new APIResponse(streamLog.Open(), null);

                case WRAPPER_MESSAGE_ENUM.STREAM_LOG_STOP:
                    lock (_streamLogs)
                    {
                        // A null or unknown id changes nothing but is still answered as stopped.
                        if (data != null && _streamLogs.TryGetValue((string)data, out var stopped))
                        {
                            stopped.Close();
                            _streamLogs.Remove(stopped.Id);
                        }
                    }
                    return new APIResponse(true, "Stopped");

                default:
                    // Any other message is acknowledged by returning its data as a success.
                    return new APIResponse(data);
            }
        }

        /// <summary>
        /// Reports progress minute by minute as the recorder would, then ends with the exported file
        /// </summary>
        private static void ExportVideo(string exportId)
        {
            // Sends four updates, at minutes 0, 15, 30 and 45, half a second apart, before
            // reporting the end.
            for (var minute = 0; minute < 60; minute += 15)
            {
                Thread.Sleep(500);
                ExportPBVideoController.Instance.SetExportVideoProcess(null, exportId, 0, minute);
            }

            var exportVideoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "export_" + exportId + ".mp4");
            // The file is written before EndExportVideoProcess, so the path exists when it is
            // reported.
            File.WriteAllBytes(exportVideoPath, new byte[0]);
            ExportPBVideoController.Instance.EndExportVideoProcess(null, exportId, exportVideoPath);
        }

        private static void PushLog(string line)
        {
            lock (_streamLogs)
            {
                // ToList copies the values, so a stream whose Push fails can be removed without
                // breaking the loop.
                foreach (var streamLog in _streamLogs.Values.ToList())
                {
                    if (!streamLog.Push(line))
                    {
                        _streamLogs.Remove(streamLog.Id);
                    }
                }
            }
        }
    }
}
