/*
 * Drives the server over HTTP through the shared fixture: each test sets the fixture's Answer to
 * play the host, sends requests with the fixture's client, and checks both the reply and what the
 * server handed the host in Calls. Some tests also seed files under the base directory or rows in
 * the visit database, and one starts an external FTP server. The private helpers at the end post
 * JSON, replace visit rows, write files, send a raw request and wait for a port to open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using ObdeNix.ALPR.Repository.Base;
using ObdeNix.ALPR.Repository.Repositories;
using ObdeNix.ALPR.WebServer.Base;
using ObdeNix.ALPR.WebServer.Controlllers;
using ObdeNix.Common.Base;
using Xunit;

namespace ObdeNix.ALPR.WebServer.Tests
{
    [Collection("Server")]
    public class ServerTests
    {
        /// <summary>
        /// Files the tests seed are written under this folder; the x_ routes below resolve their
        /// paths against it.
        /// </summary>
        private static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        private readonly ServerFixture _server;

        /// <summary>
        /// xUnit builds a new instance for every test while the fixture is shared, and tests in one
        /// collection run one at a time, so resetting Answer to echo the data and clearing Calls
        /// here gives each test a fresh start.
        /// </summary>
        public ServerTests(ServerFixture server)
        {
            _server = server;
            _server.Answer = (message, data) => new APIResponse(data);
            _server.Calls.Clear();
        }

        [Fact]
        public async Task UnknownPathIsNotFound()
        {
            Assert.Equal(HttpStatusCode.NotFound, (await _server.Client.GetAsync("/no-such-page")).StatusCode);
        }

        [Fact]
        public async Task CameraApiHandsTheRequestDataToTheHostAndAnswersItsResponse()
        {
            _server.Answer = (message, data) => new APIResponse(new[] { "cam1", "cam2" });

            // The query value site and the body fields zone and limit reach the host merged into
            // one JSON string under GET_CAMERAS.
            var reply = await PostJson("/api/cameras?site=A", "{\"zone\":\"gate\",\"limit\":5}");

            Assert.True((bool)reply["success"]);
            Assert.Equal(new[] { "cam1", "cam2" }, reply["data"].ToObject<string[]>());
            var sent = JObject.Parse((string)_server.LastData(WRAPPER_MESSAGE_ENUM.GET_CAMERAS));
            Assert.Equal("A", (string)sent["site"]);
            Assert.Equal("gate", (string)sent["zone"]);
            Assert.Equal("5", (string)sent["limit"]);
            // A GET on the same route is refused with 405.
            Assert.Equal(HttpStatusCode.MethodNotAllowed, (await _server.Client.GetAsync("/api/cameras")).StatusCode);
        }

        [Fact]
        public async Task RecordApisNeedTheirQueryValues()
        {
            // A missing camId, a missing timeEnd, or a day-records call with no cameraIds each
            // gets 400, and none of them reaches the host, as the empty Calls shows.
            Assert.Equal(HttpStatusCode.BadRequest, (await Post("/api/record-datas?timeStart=1&timeEnd=2")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await Post("/api/record-datas?camId=3&timeStart=1")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await Post("/api/day-records")).StatusCode);
            Assert.Empty(_server.Calls);

            await PostJson("/api/record-datas?camId=3&timeStart=1&timeEnd=2");
            await PostJson("/api/day-records?cameraIds=3,4");

            // With all three values present, camId 3 is handed through as "3".
            Assert.Equal("3", (string)JObject.Parse((string)_server.LastData(WRAPPER_MESSAGE_ENUM.GET_RECORD_DATAS))["camId"]);
            Assert.Equal("3,4", (string)JObject.Parse((string)_server.LastData(WRAPPER_MESSAGE_ENUM.GET_DAY_RECORD_DATAS))["cameraIds"]);
        }

        [Fact]
        public async Task BookmarkRoutesReachTheirMessages()
        {
            await PostJson("/api/bookmarks");
            // save-bookmark is sent as a form body rather than JSON, and its name field still
            // reaches the host.
            var saved = await _server.Client.PostAsync("/api/save-bookmark", new FormUrlEncodedContent(new Dictionary<string, string> { { "name", "gate open" } }));
            await PostJson("/api/delete-bookmark", "{\"id\":7}");

            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
            // The three messages arrive in request order; this relies on Calls being cleared in
            // the constructor.
            Assert.Equal(new[] { WRAPPER_MESSAGE_ENUM.GET_BOOKMARKS, WRAPPER_MESSAGE_ENUM.SAVE_BOOKMARK, WRAPPER_MESSAGE_ENUM.DELETE_BOOKMARK }, _server.Calls.Select(x => x.Key).ToArray());
            Assert.Equal("gate open", (string)JObject.Parse((string)_server.LastData(WRAPPER_MESSAGE_ENUM.SAVE_BOOKMARK))["name"]);
        }

        [Fact]
        public async Task RecognitionAnswersSuccessTimeAndMessage()
        {
            _server.Answer = (message, data) =>
            {
                // For recognition the host gets a dictionary rather than a JSON string, with the
                // body's base64Data under the key imgData.
                var request = (IDictionary<string, object>)data;
                return new APIResponse(true, request["location"] + ":" + request["imgData"]);
            };

            var reply = await PostJson("/api/recognition", "{\"base64Data\":\"AAEC\",\"location\":\"US\"}");
            Assert.True((bool)reply["success"]);
            Assert.Equal("US:AAEC", (string)reply["message"]);
            Assert.NotNull(reply["time"]);
            // With no location in the body, the server fills in "VN".
            Assert.Equal("VN:AAEC", (string)(await PostJson("/api/recognition", "{\"base64Data\":\"AAEC\"}"))["message"]);
            // Without base64Data the request is refused with 400 before the host sees it.
            Assert.Equal(HttpStatusCode.BadRequest, (await Post("/api/recognition", "{\"location\":\"US\"}")).StatusCode);

            // A throwing host still yields a 200 reply (PostJson checks that), with success false
            // and the exception's message.
            _server.Answer = (message, data) => throw new InvalidOperationException("engine down");
            reply = await PostJson("/api/recognition", "{\"base64Data\":\"AAEC\"}");
            Assert.False((bool)reply["success"]);
            Assert.Equal("engine down", (string)reply["message"]);
        }

        [Fact]
        public async Task ExportVideoProgressComesBackOnceAndCancelDeletesTheFile()
        {
            // With an empty body and the echo answer from the constructor, this route replies 500.
            Assert.Equal(HttpStatusCode.InternalServerError, (await Post("/api/start-export-video")).StatusCode);

            var exportedFile = Path.Combine(BaseDirectory, "export-test.mp4");
            File.WriteAllText(exportedFile, "video");
            // Before replying, the host records a progress step at minute 30 for export t1 and
            // then ends that export with the file written above.
            _server.Answer = (message, data) =>
            {
                ExportPBVideoController.Instance.SetExportVideoProcess(null, "t1", 1, 30);
                ExportPBVideoController.Instance.EndExportVideoProcess(null, "t1", exportedFile);
                return new APIResponse(true, "started");
            };
            Assert.True((bool)(await PostJson("/api/start-export-video", "{\"exportId\":\"t1\"}"))["success"]);

            var process = (await PostJson("/api/export-video-process?exportId=t1"))["data"];
            // After the end call, IsExporting is false and the two logged steps come back as
            // minutes 30 and 0, neither marked as an error.
            Assert.False((bool)process["IsExporting"]);
            Assert.Equal(new[] { 30, 0 }, process["ExportVideoProcessLogs"].Select(x => (int)x["Minute"]));
            Assert.Equal(new[] { false, false }, process["ExportVideoProcessLogs"].Select(x => (bool)x["IsError"]));
            // A second read returns no log entries, so each step is handed out only once.
            Assert.Empty((await PostJson("/api/export-video-process?exportId=t1"))["data"]["ExportVideoProcessLogs"]);

            _server.Answer = (message, data) => new APIResponse(data);
            // Cancelling hands the host the export id as a plain string and deletes the file
            // registered when the export ended.
            await PostJson("/api/cancel-export-video?exportId=t1");
            Assert.Equal("t1", _server.LastData(WRAPPER_MESSAGE_ENUM.CANCEL_EXPORT_PB_VIDEO));
            Assert.False(File.Exists(exportedFile));
        }

        [Fact]
        public async Task MasterRoutesReachTheHost()
        {
            // resurrected answers the plain text "Ok" and sends exactly one message to the host.
            Assert.Equal("Ok", await _server.Client.GetStringAsync("/master/resurrected"));
            Assert.Equal(WRAPPER_MESSAGE_ENUM.MASTER_RESURRECTED, _server.Calls.Single().Key);

            _server.Answer = (message, data) => new APIResponse(new { interval = 5 });
            // setting answers the host's APIResponse as JSON, with the host's object under data.
            Assert.Equal(5, (int)JObject.Parse(await _server.Client.GetStringAsync("/master/setting"))["data"]["interval"]);
        }

        [Fact]
        public async Task VisitHistoryGivesTheVisitsInTheRangeNewestFirst()
        {
            // A1 comes in on the searched day with no out time, A2 comes in the evening before and
            // leaves on that day, A3 is two days earlier and A4 the day after.
            PutVisits("('A1', '2025-03-01 08:00:00', NULL)", "('A2', '2025-02-28 23:00:00', '2025-03-01 01:00:00')",
                "('A3', '2025-02-27 08:00:00', '2025-02-27 09:00:00')", "('A4', '2025-03-02 08:00:00', NULL)");

            var reply = JObject.Parse(await _server.Client.GetStringAsync("/api/visit-history?fromTime=2025-03-01%2000:00:00&toTime=2025-03-01%2023:59:59"));

            // Only A1 and A2 fall in the range; A2 is included through its out time, and it comes
            // second because its in time is earlier than A1's.
            Assert.Equal(new[] { "A1", "A2" }, reply["Items"].Select(x => (string)x["LicensePlate"]));
            Assert.Equal(new[] { false, true }, reply["Items"].Select(x => (bool)x["HasOut"]));
            // Asked directly with page 1 and size 1, the repository returns the second visit, A2,
            // so pages count from zero.
            var secondPage = new VisitCustomerRepository().Search(new SearchVisitCustHistoryParams { FromTime = new DateTime(2025, 3, 1), ToTime = new DateTime(2025, 3, 2) }, 1, 1);
            Assert.Equal("A2", secondPage.Items.Single().LicensePlate);
            // A request with no fromTime gets 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await _server.Client.GetAsync("/api/visit-history?toTime=2025-03-01")).StatusCode);
        }

        [Fact]
        public async Task DashboardCountsTodaysVisits()
        {
            // Rows are written in local time with the same date format the dashboard is expected
            // to count as today.
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            PutVisits("('D1', '" + today + " 00:00:01', '" + today + " 00:00:02')", "('D2', '" + today + " 00:00:03', NULL)",
                "('D3', '" + DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd") + " 10:00:00', NULL)");

            var page = await _server.Client.GetStringAsync("/");

            // D1 (with an out time) and D2 (without) are today's rows and D3 is yesterday's, so
            // the three counters read 2, 1 and 2 and D3 is left out of the table.
            Assert.Equal(new[] { "2", "1", "2" }, Regex.Matches(page, "<div class=\"value\">(\\d+)</div>").Cast<Match>().Select(x => x.Groups[1].Value));
            Assert.Contains("<td>D1</td>", page);
            Assert.Contains("<td>D2</td>", page);
            Assert.DoesNotContain("D3", page);
            // The root path and /dashboard render the same page.
            Assert.Equal(page, await _server.Client.GetStringAsync("/dashboard"));

            // PutVisits deletes the earlier rows first, so only these 101 rows remain, none with
            // an out time.
            PutVisits(Enumerable.Range(0, 101).Select(i => "('P" + i + "', '" + today + " 00:00:01', NULL)").ToArray());
            page = await _server.Client.GetStringAsync("/dashboard");
            Assert.Equal(new[] { "101", "0", "101" }, Regex.Matches(page, "<div class=\"value\">(\\d+)</div>").Cast<Match>().Select(x => x.Groups[1].Value));
            // The counters read 101, 0 and 101, but the table lists only 100 of the rows.
            Assert.Equal(100, Regex.Matches(page, "<td>P\\d+</td>").Count);
        }

        [Fact]
        public async Task ImagesComeFromTheBaseDirectoryOrTheFtpServer()
        {
            // The space in the file name checks that the escaped %20 in the route is decoded back
            // to the name on disk.
            var local = WriteFile("images/test/my car.jpg", new byte[] { 1, 2, 3 });
            WriteFile("secret.jpg", new byte[] { 9 });

            var response = await _server.Client.GetAsync("/img/x_images/test/my%20car.jpg");
            Assert.Equal("image/jpeg", response.Content.Headers.ContentType.MediaType);
            Assert.Equal(File.ReadAllBytes(local), await response.Content.ReadAsByteArrayAsync());
            Assert.Equal(HttpStatusCode.NotFound, (await _server.Client.GetAsync("/img/x_images/test/none.jpg")).StatusCode);
            // With default=1 a missing image is answered with no-img.jpg from the WebServer.Images
            // folder instead of 404.
            Assert.Equal(File.ReadAllBytes(Path.Combine(BaseDirectory, "WebServer.Images", "no-img.jpg")), await _server.Client.GetByteArrayAsync("/img/x_images/test/none.jpg?default=1"));
            // HttpClient would collapse the ".." before sending, so RawGet is used; a path
            // climbing out of the images folder to secret.jpg gets 404 although that file exists.
            Assert.StartsWith("HTTP/1.1 404", RawGet("/img/x_images/../secret.jpg"));

            var ftpRoot = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(ftpRoot, "images"));
            File.WriteAllBytes(Path.Combine(ftpRoot, "images", "ftp.jpg"), new byte[] { 4, 5 });
            // The ftp_ route is expected to read from this FTP server on port 2122, which serves a
            // temporary folder holding images/ftp.jpg.
            var ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -p 2122 -d " + ftpRoot) { UseShellExecute = false, RedirectStandardError = true });
            // Standard error is redirected, so it is read in the background to keep the child from
            // stalling on a full pipe.
            ftp.BeginErrorReadLine();
            try
            {
                WaitForPort(2122);
                Assert.Equal(new byte[] { 4, 5 }, await _server.Client.GetByteArrayAsync("/img/ftp_images/ftp.jpg"));
                Assert.Equal(HttpStatusCode.NotFound, (await _server.Client.GetAsync("/img/ftp_images/none.jpg")).StatusCode);
            }
            finally
            {
                // Killing in finally stops the FTP process even when an assertion fails.
                ftp.Kill();
            }
        }

        [Fact]
        public async Task VideosPlayOrDownloadFromTheBaseDirectory()
        {
            WriteFile("records/test/v 1.mp4", Encoding.ASCII.GetBytes("mp4"));

            var played = await _server.Client.GetAsync("/video/x_records/test/v%201.mp4");
            Assert.Equal("video/mp4", played.Content.Headers.ContentType.MediaType);
            Assert.Equal("mp4", await played.Content.ReadAsStringAsync());
            // The download route serves the same bytes as an attachment named after the decoded
            // file name.
            var downloaded = await _server.Client.GetAsync("/download-video/x_records/test/v%201.mp4");
            Assert.Equal("attachment", downloaded.Content.Headers.ContentDisposition.DispositionType);
            Assert.Equal("v 1.mp4", downloaded.Content.Headers.ContentDisposition.FileName.Trim('"'));
            Assert.Equal("mp4", await downloaded.Content.ReadAsStringAsync());
            // A missing video gets 400, unlike the 404 of a missing image.
            Assert.Equal(HttpStatusCode.BadRequest, (await _server.Client.GetAsync("/video/x_records/test/none.mp4")).StatusCode);
        }

        [Fact]
        public async Task StreamLogHandsTheHostAnEventStream()
        {
            StreamLogContext opened = null;
            _server.Answer = (message, data) =>
            {
                // The host opens the stream context and pushes a line before answering, so that
                // line is already waiting when the client starts reading.
                if (message == WRAPPER_MESSAGE_ENUM.STREAM_LOG_START)
                {
                    opened = (StreamLogContext)data;
                    opened.Open();
                    opened.Push("first line");
                }

                return new APIResponse(true, null);
            };

            using (var response = await _server.Client.GetAsync("/stream-log/start", HttpCompletionOption.ResponseHeadersRead))
            using (var reader = new StreamReader(await response.Content.ReadAsStreamAsync()))
            {
                Assert.Equal("text/event-stream", response.Content.Headers.ContentType.MediaType);
                // The stream starts with a connected event whose data is the context's Id and a
                // blank line ending it; each pushed text arrives at the end of a line with some
                // prefix before it.
                Assert.Equal("event: connected", reader.ReadLine());
                Assert.Equal("data: " + opened.Id, reader.ReadLine());
                Assert.Equal("", reader.ReadLine());
                Assert.EndsWith(" first line", reader.ReadLine());

                // Stop hands the host the context's Id, but the stream stays usable: Push still
                // returns true until Close is called.
                await _server.Client.GetAsync("/stream-log/stop?id=" + opened.Id);
                Assert.Equal(opened.Id, _server.LastData(WRAPPER_MESSAGE_ENUM.STREAM_LOG_STOP));
                Assert.True(opened.Push("later line"));
                // This empty line ends the first pushed entry, so each push is followed by a blank
                // line.
                Assert.Equal("", reader.ReadLine());
                Assert.EndsWith(" later line", reader.ReadLine());
                opened.Close();
            }

            // The /stream-log page holds the script that subscribes to the start route.
            Assert.Contains("new EventSource('/stream-log/start')", await _server.Client.GetStringAsync("/stream-log"));
        }

        [Fact]
        public async Task LogPageShowsThatDaysLog()
        {
            // The date query, given as year-month-day, selects a folder named day_month_year
            // holding live_view_log.txt.
            WriteFile("logs/02_01_2026/live_view_log.txt", Encoding.UTF8.GetBytes("camera <1> started"));

            // The log text is shown HTML-encoded.
            Assert.Contains("camera &lt;1&gt; started", await _server.Client.GetStringAsync("/log?date=2026-01-02"));
            // A date with no log folder shows the page's not-found message instead.
            Assert.Contains("Khong tim thay file log.", await _server.Client.GetStringAsync("/log?date=2026-01-03"));
        }

        [Fact]
        public async Task StatisticalPageHasOneRowForEachFinishedSessionSentToTheApi()
        {
            // Session 12 goes through result, send, success, speech and end, while session 13 ends
            // without a send, so only session 12 should give a row.
            var entries = new[]
            {
                "08:00:00.000|Start session id 12",
                "08:00:00.500|Push to analytics, id = 12",
                "08:00:01.000|Ket qua camId: 1, huong: in, best index: 0, id: 12\nRes 0: plate = 51A12345, score = 0.95",
                "08:00:02.000|SEND TO API: camId = 1, plate = 51A12345, huong = vao, id = 12",
                "08:00:03.000|SEND TO API SUCCESS: camId = 1, msg = {\"statusCode\":200,\"message\":\"Welcome\"}, id = 12",
                "08:00:04.000|SPEAK TEXT: session id = 12, text = Xin chao, start time = 2026/01/04 8:00:05, download time = 120 ms",
                "08:00:06.000|End session id 12",
                "09:00:00.000|Start session id 13",
                "09:00:01.000|Ket qua camId: 1, huong: out, best index: 0, id: 13\nRes 0: plate = 30B99999, score = 0.9",
                "09:00:06.000|End session id 13",
            };
            // Each entry becomes a header line of the form "TIME: t - FILE: Session.cs - LINE: i"
            // followed by its text, with a blank line between entries.
            WriteFile("logs/04_01_2026/live_view_log.txt", Encoding.UTF8.GetBytes(string.Join("\n\n", entries.Select((x, i) =>
                "TIME: " + x.Split('|')[0] + " - FILE: Session.cs - LINE: " + i + "\n" + x.Split('|')[1]))));

            var page = await _server.Client.GetStringAsync("/statistical?date=2026-01-04");

            var row = Regex.Matches(page, "<tr><td class=\"number-cell\">.*?</tr>").Cast<Match>().Single().Value;
            Assert.Contains("<td>51A12345</td><td class=\"direction-cell\">In</td>", row);
            // The send time 08:00:02.000 is shown with its offset from the session start at
            // 08:00:00.000, giving +2.000s.
            Assert.Contains("<td>08:00:02.000 (+2.000s)</td>", row);
            // The API's status code and message are joined by an em dash entity.
            Assert.Contains("200 &#8212; Welcome", row);
            Assert.Contains("<td class=\"speech-yes\">Yes</td>", row);
            Assert.Contains("Xin chao", row);
        }

        [Fact]
        public void RouteUrlsAreOnTheServersAddress()
        {
            // Route URLs use the machine's DNS host name rather than localhost, with the port the
            // fixture started on.
            var address = "http://" + Dns.GetHostName() + ":" + _server.Port;

            Assert.Equal(address + "/img/x_images/a.jpg", Route.GetImageRouteUrl("x_images/a.jpg"));
            Assert.Equal(address + "/video/x_records/a.mp4", Route.GetVideoRouteUrl("x_records/a.mp4"));
        }

        private async Task<HttpResponseMessage> Post(string path, string json = "{}")
        {
            return await _server.Client.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json"));
        }

        /// <summary>
        /// Requires a 200 reply and parses its body as a JSON object.
        /// </summary>
        private async Task<JObject> PostJson(string path, string json = "{}")
        {
            var response = await Post(path, json);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        private static void PutVisits(params string[] rows)
        {
            // The repository is constructed and dropped before the connection opens its database
            // file; nothing in this method creates the VisitCustomers table.
            new VisitCustomerRepository();

            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(BaseDirectory, VisitCustomerRepository.DatabaseFileName)))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                // The DELETE runs first, so each call replaces every row; rows are raw SQL value
                // tuples, so callers must quote their own values.
                command.CommandText = "DELETE FROM VisitCustomers; INSERT INTO VisitCustomers (LicensePlate, InTime, OutTime) VALUES " + string.Join(", ", rows);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates any missing folders, overwrites an existing file, and returns the absolute path.
        /// </summary>
        private static string WriteFile(string relativePath, byte[] content)
        {
            var path = Path.Combine(BaseDirectory, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// A request whose path is sent as written, dot segments included
        /// </summary>
        private string RawGet(string path)
        {
            using (var client = new TcpClient("localhost", _server.Port))
            using (var reader = new StreamReader(client.GetStream()))
            {
                // Connection: close makes the server end the exchange after one reply; only the
                // status line is read back.
                var request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: localhost\r\nConnection: close\r\n\r\n");
                client.GetStream().Write(request, 0, request.Length);
                return reader.ReadLine();
            }
        }

        /// <summary>
        /// Tries up to 100 times, 100 ms apart (about ten seconds), and returns without error if
        /// the port never opens, leaving the next request to fail.
        /// </summary>
        private static void WaitForPort(int port)
        {
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("localhost", port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
