/*
 * Tracks playback-video export jobs by export id while the host application does the actual
 * export. A start request marks the job as exporting in a shared dictionary and then forwards the
 * request data to the host callback. Progress and completion arrive through the public
 * SetExportVideoProcess and EndExportVideoProcess, which add log entries and record the output
 * path. Clients poll GetExportVideoProcess, which returns a snapshot of the job and empties its
 * log, so each poll sees only entries added since the previous one. Cancel forwards the id to the
 * host and clears the stored path, which deletes the file at that path if it exists. Every
 * dictionary access takes one lock, so request handlers and the report methods never work on it at
 * the same time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using ObdeNix.Common.Base;
using ObdeNix.WebServer.Core;
using ObdeNix.WebServer.Core.Base;
using ObdeNix.WebServer.Core.Controlllers;
using ObdeNix.ALPR.WebServer.Base;
using ObdeNix.Common.Controllers;

namespace ObdeNix.ALPR.WebServer.Controlllers
{
    public class ExportPBVideoController : BaseController
    {
        private static ExportPBVideoController _instance;
        /// <summary>
        /// Jobs keyed by export id. An entry is created the first time start, progress or end
        /// mentions its id, and no code in this class removes entries.
        /// </summary>
        private Dictionary<string, ExportVideoProcess> _exportVideoProcesses = new Dictionary<string, ExportVideoProcess>();
        /// <summary>
        /// Guards _exportVideoProcesses and the ExportVideoProcess objects inside it.
        /// </summary>
        private object _lockCS = new object();

        public FQHttpResponse StartExportVideo(HttpListenerContext context)
        {
            if (context.Request.HttpMethod == "POST")
            {
                return StartExportVideoProc(context);
            }

            return FQHttpResponse.MethodNotAllowed();
        }

        /// <summary>
        /// Unlike start, polling and cancel accept any HTTP method.
        /// </summary>
        public FQHttpResponse GetExportVideoProcess(HttpListenerContext context)
        {
            return GetExportVideoProcessProc(context);
        }

        public FQHttpResponse CancelExportVideo(HttpListenerContext context)
        {
            return CancelExportVideoProc(context);
        }

        #region Start Export Video

        private FQHttpResponse StartExportVideoProc(HttpListenerContext context)
        {
            var postData = GetRequestData(context);

            // Registers the job before the host is called, so a poll that arrives while the host
            // is still starting already finds IsExporting true. If the data lacks ExportId, this
            // throws, the exception leaves this method, and the host is never called.
            StartExportVideoProcess(postData);

            APIResponse reval = null;

            if (MyHttpServer.Instance.WrapperFunc != null)
            {
                reval = MyHttpServer.Instance.WrapperFunc(WRAPPER_MESSAGE_ENUM.START_EXPORT_PB_VIDEO, JsonConvert2.SerializeObject(postData));
            }
            else
            {
                reval = new APIResponse(false, "WrapperFunc is null");
            }

            return FQHttpResponse.Json(reval);
        }

        #endregion

        #region Cancel Export Video

        private FQHttpResponse CancelExportVideoProc(HttpListenerContext context)
        {
            var postData = GetRequestData(context);

            if (!postData.ContainsKey("exportId"))
            {
                return FQHttpResponse.BadRequest("exportId is required");
            }

            var exportId = postData["exportId"];

            APIResponse reval = null;

            if (MyHttpServer.Instance.WrapperFunc != null)
            {
                // Only the id string is passed to the host, not the whole request data as in
                // start.
                reval = MyHttpServer.Instance.WrapperFunc(WRAPPER_MESSAGE_ENUM.CANCEL_EXPORT_PB_VIDEO, exportId);
            }
            else
            {
                reval = new APIResponse(false, "WrapperFunc is null");
            }

            // Setting the path to null runs the property setter, which deletes the file at the
            // previously stored path if it exists. An unknown id is ignored here.
            lock (_lockCS)
            {
                if (_exportVideoProcesses.ContainsKey(exportId))
                {
                    _exportVideoProcesses[exportId].ExportVideoPath = null;
                }
            }

            return FQHttpResponse.Json(reval);
        }

        #endregion

        #region Get Export Video Process

        private FQHttpResponse GetExportVideoProcessProc(HttpListenerContext context)
        {
            var postData = GetRequestData(context);

            if (!postData.ContainsKey("exportId"))
            {
                return FQHttpResponse.BadRequest("exportId is required");
            }

            var exportId = postData["exportId"];

            // Returned as is for an unknown id, so the client sees IsExporting true and an empty
            // log.
            ExportVideoProcess process = new ExportVideoProcess();

            lock (_lockCS)
            {
                if (_exportVideoProcesses.ContainsKey(exportId))
                {
                    // A copy is returned because the logs are cleared right after, under the same
                    // lock. For example, a report added between poll A and poll B appears only in
                    // poll B.
                    process = _exportVideoProcesses[exportId].Clone();
                    _exportVideoProcesses[exportId].ExportVideoProcessLogs.Clear();
                }
            }

            return FQHttpResponse.Json(new APIResponse(process));
        }

        /// <summary>
        /// Records one progress entry. A non-empty errMsg marks the entry as an error: errMsg
        /// "timeout" gives IsError true, while null or "" gives false. Hour and minute are stored
        /// as given.
        /// </summary>
        public void SetExportVideoProcess(string errMsg, string exportId, int hour, int minute)
        {
            lock (_lockCS)
            {
                if (!_exportVideoProcesses.ContainsKey(exportId))
                {
                    _exportVideoProcesses.Add(exportId, new ExportVideoProcess());
                }

                _exportVideoProcesses[exportId].ExportVideoProcessLogs.Add(new ExportVideoProcessLog()
                {
                    IsError = !string.IsNullOrEmpty(errMsg),
                    ErrMsg = errMsg,
                    Hour = hour,
                    Minute = minute,
                });
            }
        }

        /// <summary>
        /// Ends the job. IsExporting becomes false, and the output path is stored through the
        /// property setter, which first deletes any file at the old path. A final log entry is
        /// added with Hour and Minute left at zero.
        /// </summary>
        public void EndExportVideoProcess(string errMsg, string exportId, string exportVideoPath)
        {
            lock (_lockCS)
            {
                if (!_exportVideoProcesses.ContainsKey(exportId))
                {
                    _exportVideoProcesses.Add(exportId, new ExportVideoProcess());
                }

                _exportVideoProcesses[exportId].IsExporting = false;
                _exportVideoProcesses[exportId].ExportVideoPath = exportVideoPath;
                _exportVideoProcesses[exportId].ExportVideoProcessLogs.Add(new ExportVideoProcessLog()
                {
                    IsError = false,
                    ErrMsg = errMsg,
                });
            }
        }

        /// <summary>
        /// An existing job is reused, so starting again with the same id sets IsExporting back to
        /// true and keeps the logs and path already stored.
        /// </summary>
        private void StartExportVideoProcess(Dictionary<string, string> postData)
        {
            if (!postData.ContainsKey("ExportId"))
            {
                throw new Exception("ExportId is required");
            }

            var exportId = postData["ExportId"];

            lock (_lockCS)
            {
                if (!_exportVideoProcesses.ContainsKey(exportId))
                {
                    _exportVideoProcesses.Add(exportId, new ExportVideoProcess());
                }

                _exportVideoProcesses[exportId].IsExporting = true;
            }
        }
        #endregion

        public static ExportPBVideoController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ExportPBVideoController();
                }

                return _instance;
            }
        }

        public class ExportVideoProcess
        {
            private string _exportVideoPath;

            /// <summary>
            /// Defaults to true, so a job created by a progress report alone counts as exporting
            /// until EndExportVideoProcess runs.
            /// </summary>
            public bool IsExporting { get; set; } = true;

            public List<ExportVideoProcessLog> ExportVideoProcessLogs { get; set; } = new List<ExportVideoProcessLog>();

            public string ExportVideoPath
            {
                get
                {
                    return _exportVideoPath;
                }
                set
                {
                    HandleChangeExportVideoPath(value);
                }
            }

            /// <summary>
            /// Deletes the file at the current path before storing the new value. A missing file or
            /// a failed delete does not stop the new value from being stored, because any error is
            /// swallowed.
            /// </summary>
            private void HandleChangeExportVideoPath(string value)
            {
                try
                {
                    if (_exportVideoPath != null && System.IO.File.Exists(_exportVideoPath))
                    {
                        System.IO.File.Delete(_exportVideoPath);
                    }
                }
                catch
                {
                }

                _exportVideoPath = value;
            }

            /// <summary>
            /// Copies IsExporting and a copy of each log entry, so the poll response is not changed
            /// by later clears or additions.
            /// </summary>
            public ExportVideoProcess Clone()
            {
                ExportVideoProcess reval = new ExportVideoProcess();
                reval.IsExporting = this.IsExporting;

                foreach (var item in this.ExportVideoProcessLogs)
                {
                    reval.ExportVideoProcessLogs.Add(item.Clone());
                }

                return reval;
            }
        }

        public class ExportVideoProcessLog
        {
            public string ErrMsg { get; set; }

            public int Hour { get; set; }

            public int Minute { get; set; }

            /// <summary>
            /// Defaults to true; both report methods set it explicitly.
            /// </summary>
            public bool IsError { get; set; } = true;

            public ExportVideoProcessLog Clone()
            {
                return new ExportVideoProcessLog()
                {
                    ErrMsg = this.ErrMsg,
                    Hour = this.Hour,
                    Minute = this.Minute,
                    IsError = this.IsError,
                };
            }
        }
    }
}
