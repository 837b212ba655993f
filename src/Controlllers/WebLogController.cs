/*
 * Serves the HTML pages of a small built-in log viewer over HttpListener. There are three pages: a
 * dashboard of today's entry and exit records from the visit repository, a raw view of one day's
 * log file, and a statistics table rebuilt from that same file. Each page handler accepts only
 * GET, builds its body with a StringBuilder and wraps it in Layout, which adds the shared styles
 * and side menu. The statistics path reads the daily file, splits it into timestamped entries in
 * ParseLogEntries and folds them into one row per recognition session in BuildSessionStats. The
 * page then carries a script that sorts the time columns and exports the table to Excel in the
 * browser.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using ObdeNix.ALPR.Repository.Base;
using ObdeNix.ALPR.Repository.Models;
using ObdeNix.ALPR.Repository.Repositories;
using ObdeNix.WebServer.Core.Base;
using ObdeNix.WebServer.Core.Controlllers;

namespace ObdeNix.ALPR.WebServer.Controlllers
{
    /// <summary>
    /// All helpers are static and the class holds no per-request fields. The three public page
    /// methods are its only instance members.
    /// </summary>
    internal class WebLogController : BaseController
    {
        /// <summary>
        /// Caps the rows rendered in the dashboard history table. The summary cards still count
        /// every returned record.
        /// </summary>
        private const int DashboardHistoryLimit = 100;
        private static WebLogController _instance;
        /// <summary>
        /// Created on the first read and reused after that. The object carries no state, so one
        /// shared instance serves all calls.
        /// </summary>
        public static WebLogController Instance => _instance ?? (_instance = new WebLogController());

        /// <summary>
        /// Builds the dashboard for the current local day. Any method other than GET gets the
        /// MethodNotAllowed response and no repository query is made.
        /// </summary>
        public FQHttpResponse Dashboard(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "GET")
            {
                return FQHttpResponse.MethodNotAllowed();
            }

            var today = DateTime.Now.Date;

            // ToTime is one second before the next midnight, so the searched range covers the
            // local day from midnight to 23:59:59.
            var history = new VisitCustomerRepository().Search(
                new SearchVisitCustHistoryParams
                {
                    FromTime = today,
                    ToTime = today.AddDays(1).AddSeconds(-1)
                },
                0,
                int.MaxValue);

            // A null search result is treated as no rows, so the page still renders with zero
            // counts and an empty table.
            var rows = history?.Items ?? new List<VisitCustomerModel>();
            // The counts re-check the date of the entry and exit timestamps themselves. A returned
            // record whose entry or exit falls on another day does not count toward that card, and
            // a record that enters and leaves today counts toward both.
            var entering = rows.Count(x => x.HasIn && x.InTime.Date == today);
            var exiting = rows.Count(x => x.HasOut && x.OutTime.Date == today);

            var html = new StringBuilder();
            html.Append("<h1>Dashboard</h1>");
            html.Append("<div class=\"cards\">");
            html.Append("<div class=\"card\"><div class=\"label\">Vehicles entered today</div><div class=\"value\">" + entering + "</div></div>");
            html.Append("<div class=\"card\"><div class=\"label\">Vehicles exited today</div><div class=\"value\">" + exiting + "</div></div>");
            // The total is the number of returned records, not entries plus exits.
            html.Append("<div class=\"card\"><div class=\"label\">Total transactions</div><div class=\"value\">" + rows.Count + "</div></div>");
            html.Append("</div>");
            html.Append("<h2>Entry/Exit history</h2>");
            html.Append("<table><thead><tr><th>License plate</th><th>Entry time</th><th>Entry camera</th><th>Exit time</th><th>Exit camera</th><th>Customer</th></tr></thead><tbody>");
            // Only the first DashboardHistoryLimit records are listed, in the order Search
            // returned them. With 250 records, for example, the total card shows 250 but the table
            // holds 100 rows.
            foreach (var x in rows.Take(DashboardHistoryLimit))
            {
                html.Append("<tr>");
                // Every cell is HTML-encoded, and missing parts show "---". A vehicle still inside
                // has its entry columns filled and its exit columns as "---".
                html.Append("<td>" + H(x.NotFoundPlate ? "---" : x.LicensePlate) + "</td>");
                html.Append("<td>" + H(x.HasIn ? x.InTime.ToString("yyyy-MM-dd HH:mm:ss") : "---") + "</td>");
                html.Append("<td>" + H(x.HasIn ? x.InCameraName : "---") + "</td>");
                html.Append("<td>" + H(x.HasOut ? x.OutTime.ToString("yyyy-MM-dd HH:mm:ss") : "---") + "</td>");
                html.Append("<td>" + H(x.HasOut ? x.OutCameraName : "---") + "</td>");
                html.Append("<td>" + H(string.IsNullOrWhiteSpace(x.CustomerName) ? "---" : x.CustomerName) + "</td>");
                html.Append("</tr>");
            }
            html.Append("</tbody></table>");

            return Html(Layout("Dashboard", html.ToString(), "/dashboard"));
        }

        /// <summary>
        /// Shows one day's log file verbatim. The day comes from the date query parameter and
        /// defaults to today.
        /// </summary>
        public FQHttpResponse Log(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "GET")
            {
                return FQHttpResponse.MethodNotAllowed();
            }

            var date = GetDate(context);
            var filePath = GetLogFilePath(date);
            // The whole file is read into memory and encoded into a single pre block. A missing
            // file gives empty content and only the not-found message is shown.
            var content = File.Exists(filePath) ? File.ReadAllText(filePath, Encoding.UTF8) : "";

            var html = new StringBuilder();
            html.Append("<h1>Log</h1>");
            html.Append(DateForm("/log", date));
            // The full server path is printed so the reader can see exactly which file was looked
            // up for the chosen day.
            html.Append("<div class=\"muted\">" + H(filePath) + "</div>");
            if (!File.Exists(filePath))
            {
                html.Append("<p>Khong tim thay file log.</p>");
            }
            else
            {
                html.Append("<pre class=\"log-box\">" + H(content) + "</pre>");
            }

            return Html(Layout("Log", html.ToString(), "/log"));
        }

        /// <summary>
        /// Rebuilds one timeline row per recognition session from the day's log file. The export
        /// button is rendered disabled when no session passes the filter in BuildSessionStats.
        /// </summary>
        public FQHttpResponse Statistical(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "GET")
            {
                return FQHttpResponse.MethodNotAllowed();
            }

            var date = GetDate(context);
            var filePath = GetLogFilePath(date);
            // A missing file yields no entries, so stats is empty rather than null.
            var entries = File.Exists(filePath) ? ParseLogEntries(filePath, date) : new List<LogEntry>();
            var stats = BuildSessionStats(entries);

            var html = new StringBuilder();
            html.Append("<h1>Statistical</h1>");
            html.Append(DateForm("/statistical", date));
            html.Append("<div class=\"muted\">" + H(filePath) + "</div>");
            if (!File.Exists(filePath))
            {
                html.Append("<p>Log file not found.</p>");
            }
            else
            {
                // The button id and the table id below are the hooks the embedded script looks up.
                // If either is absent, the script returns without wiring anything.
                html.Append("<div class=\"statistical-actions\"><button type=\"button\" id=\"export-statistical\"" + (stats.Count == 0 ? " disabled" : "") + ">Export Excel</button></div>");
                html.Append("<div class=\"statistical-wrap\"><table id=\"statistical-table\" class=\"statistical-table\"><thead><tr>");
                html.Append("<th>No.</th>");
                html.Append("<th>Recognition started</th>");
                html.Append("<th>License plate</th>");
                html.Append("<th>Direction</th>");
                // Each number is the zero-based cell position the script reads times from: No. is
                // 0, Recognition started is 1, and so on through Start speech time at 11. Adding
                // or moving a column means updating these numbers together with the widths and the
                // one-based column numbers in StatisticalExportScript.
                html.Append(SortableTimeHeader("Analytics sent", 4));
                html.Append(SortableTimeHeader("Direction determined", 5));
                html.Append(SortableTimeHeader("API sent", 6));
                html.Append(SortableTimeHeader("API response", 7));
                html.Append("<th>API result</th>");
                html.Append("<th>Has speech?</th>");
                html.Append(SortableTimeHeader("Enter speech time", 10));
                html.Append(SortableTimeHeader("Start speech time", 11));
                html.Append("<th>Speech text</th>");
                html.Append("</tr></thead><tbody>");
                foreach (var x in stats)
                {
                    html.Append("<tr>");
                    html.Append("<td class=\"number-cell\">" + x.Index + "</td>");
                    // The start column is measured against itself, so it always reads +0.000s and
                    // simply shows the clock time the session began.
                    html.Append("<td>" + H(FormatTimeline(x.StartTime, x.StartTime)) + "</td>");
                    html.Append("<td>" + H(ValueOrDash(x.LicensePlate)) + "</td>");
                    html.Append("<td class=\"direction-cell\">" + H(ValueOrDash(x.Direction)) + "</td>");
                    html.Append("<td>" + H(FormatTimeline(x.AnalyticsTime, x.StartTime)) + "</td>");
                    html.Append("<td>" + H(FormatTimeline(x.DirectionTime, x.StartTime)) + "</td>");
                    html.Append("<td>" + H(FormatTimeline(x.SendApiTime, x.StartTime)) + "</td>");
                    html.Append("<td>" + H(FormatTimeline(x.ApiReturnTime, x.StartTime)) + "</td>");
                    html.Append("<td class=\"api-result-cell\">" + H(ValueOrDash(x.ApiResult)) + "</td>");
                    // The literal Yes or No needs no encoding, and the speech-yes class highlights
                    // the cell only for sessions that spoke.
                    html.Append("<td class=\"" + (x.HasSpeak ? "speech-yes" : "") + "\">" + (x.HasSpeak ? "Yes" : "No") + "</td>");
                    html.Append("<td>" + H(FormatTimeline(x.AudioDownloadTime, x.StartTime)) + "</td>");
                    html.Append("<td>" + H(FormatTimeline(x.SpeakTime, x.StartTime)) + "</td>");
                    html.Append("<td class=\"speech-text-cell\">" + H(ValueOrDash(x.SpeakText)) + "</td>");
                    html.Append("</tr>");
                }
                html.Append("</tbody></table></div>");
                // The script is emitted only when the log file exists, which is also the only case
                // in which the table and button are present.
                html.Append(StatisticalExportScript(date));
            }

            return Html(Layout("Statistical", html.ToString(), "/statistical"));
        }

        /// <summary>
        /// Wraps a page body in the shared document. The title is encoded but content is inserted
        /// as given, so callers must encode any text inside it themselves, as the page methods do
        /// with H. activePath decides which of the four menu links gets the active class.
        /// </summary>
        public static string Layout(string title, string content, string activePath)
        {
            return @"<!doctype html>
<html>
<head>
    <meta charset=""utf-8"">
    <title>" + H(title) + @"</title>
    <style>
        body { margin: 0; color: #222; background: #f5f5f5; font-family: Arial, sans-serif; font-size: 14px; }
        .layout { display: flex; min-height: 100vh; }
        main { flex: 1; padding: 18px; overflow: auto; }
        aside { width: 190px; background: #202020; color: #fff; padding: 14px; }
        aside h3 { margin: 0 0 12px 0; font-size: 16px; }
        aside a { display: block; color: #ddd; text-decoration: none; padding: 9px 10px; margin-bottom: 6px; border-radius: 4px; }
        aside a.active, aside a:hover { background: #3a3a3a; color: #fff; }
        h1 { margin-top: 0; }
        h2 { margin-top: 20px; }
        table { width: 100%; border-collapse: collapse; background: #fff; }
        th, td { border: 1px solid #ddd; padding: 7px; text-align: left; vertical-align: top; }
        th { background: #eee; }
        form { margin: 12px 0; }
        input, button { padding: 6px 8px; }
        .cards { display: flex; gap: 12px; margin-bottom: 14px; }
        .card { background: #fff; border: 1px solid #ddd; padding: 12px; min-width: 150px; }
        .label { color: #666; }
        .value { font-size: 28px; margin-top: 4px; }
        .muted { color: #666; margin: 8px 0 12px 0; }
        .log-box { background: #111; color: #e7e7e7; padding: 12px; white-space: pre-wrap; overflow: auto; }
        .speak-text { margin: 8px 0; padding: 8px; background: #f7f7f7; border: 1px solid #ddd; white-space: pre-wrap; }
        .statistical-actions { margin: 10px 0; }
        .statistical-actions button { color: #fff; background: #075b6a; border: 1px solid #075b6a; border-radius: 3px; cursor: pointer; }
        .statistical-actions button:hover { background: #064b57; }
        .statistical-actions button:disabled { opacity: .55; cursor: default; }
        .statistical-wrap { width: 100%; overflow-x: auto; border: 1px solid #b7d4dc; background: #fff; }
        .statistical-table { min-width: 1600px; border: 0; table-layout: auto; }
        .statistical-table th { padding: 11px 9px; color: #fff; background: #075b6a; border-color: #377f8c; text-align: center; white-space: nowrap; }
        .statistical-table th.sortable-time { cursor: pointer; user-select: none; }
        .statistical-table th.sortable-time:hover { background: #064b57; }
        .statistical-table .sort-indicator { display: inline-block; width: 16px; margin-left: 5px; color: #b9e8ef; text-align: center; }
        .statistical-table th[aria-sort=""ascending""] .sort-indicator,
        .statistical-table th[aria-sort=""descending""] .sort-indicator { color: #fff; }
        .statistical-table td { padding: 8px 9px; border-color: #9fcbd7; white-space: nowrap; }
        .statistical-table tbody tr:nth-child(odd) td { background: #cfeef7; }
        .statistical-table tbody tr:nth-child(even) td { background: #fff; }
        .statistical-table .number-cell, .statistical-table .direction-cell { text-align: center; }
        .statistical-table .api-result-cell, .statistical-table .speech-text-cell { white-space: normal; min-width: 260px; }
        .statistical-table tbody tr td.speech-yes { color: #176b2c; background: #eaf6df; font-weight: bold; }
    </style>
</head>
<body>
    <div class=""layout"">
        <aside>
            <h3>Web Log</h3>
            " + Nav("/dashboard", "Dashboard", activePath) + @"
            " + Nav("/stream-log", "Stream log", activePath) + @"
            " + Nav("/log", "Log", activePath) + @"
            " + Nav("/statistical", "Statistical", activePath) + @"
        </aside>
        <main>" + content + @"</main>
    </div>
</body>
</html>";
        }

        /// <summary>
        /// Emits a GET form whose field name "date" and yyyy-MM-dd value match what GetDate parses.
        /// Submitting it reloads the same page for the chosen day.
        /// </summary>
        private static string DateForm(string action, DateTime date)
        {
            return "<form method=\"get\" action=\"" + H(action) + "\"><input type=\"date\" name=\"date\" value=\"" + H(date.ToString("yyyy-MM-dd")) +
                   "\"> <button type=\"submit\">Load</button></form>";
        }

        /// <summary>
        /// Renders a header that the script makes clickable and keyboard-focusable through
        /// tabindex. aria-sort starts at none, and the script updates it along with the arrow in
        /// the indicator span.
        /// </summary>
        private static string SortableTimeHeader(string title, int columnIndex)
        {
            return "<th class=\"sortable-time\" data-column-index=\"" + columnIndex + "\" aria-sort=\"none\" tabindex=\"0\" title=\"Sort by processing time\">" + H(title) +
                   "<span class=\"sort-indicator\" aria-hidden=\"true\">⇅</span></th>";
        }

        /// <summary>
        /// Returns a script tag that loads ExcelJS from a CDN, plus an inline script. The only
        /// server value inside it is the date for the download file name, formatted with the
        /// invariant culture so its digits are not localized.
        /// </summary>
        private static string StatisticalExportScript(DateTime date)
        {
            // Clicking, or pressing Enter or Space on, a time header cycles that column through
            // descending, ascending, then back to the No. order. Rows are compared by the signed
            // seconds inside the parentheses that FormatTimeline writes, rows without a value sink
            // to the bottom in both directions, and ties fall back to No. The export copies header
            // and cell text in the current on-screen order. It shades alternating data rows
            // starting with the first, as the page does, sets widths and alignment by column
            // position, and adds a filter over all rows. The button label is restored after the
            // download either succeeds or fails.
            return @"
<script src=""https://cdnjs.cloudflare.com/ajax/libs/exceljs/4.4.0/exceljs.min.js""></script>
<script>
(function () {
    var exportButton = document.getElementById('export-statistical');
    var table = document.getElementById('statistical-table');
    if (!exportButton || !table)
        return;

    var tableBody = table.querySelector('tbody');
    var sortableHeaders = table.querySelectorAll('th.sortable-time');
    var activeSortHeader = null;
    var activeSortDirection = 0;

    function getStt(row) {
        return parseInt(row.cells[0].textContent.trim(), 10) || 0;
    }

    function getProcessingTime(row, columnIndex) {
        var match = row.cells[columnIndex].textContent.match(/\(([+-]?\d+(?:\.\d+)?)s\)/);
        return match ? parseFloat(match[1]) : null;
    }

    function updateSortIndicators() {
        Array.prototype.forEach.call(sortableHeaders, function (header) {
            var indicator = header.querySelector('.sort-indicator');
            if (header !== activeSortHeader || activeSortDirection == 0) {
                header.setAttribute('aria-sort', 'none');
                indicator.textContent = '⇅';
            }
            else if (activeSortDirection == 1) {
                header.setAttribute('aria-sort', 'descending');
                indicator.textContent = '▼';
            }
            else {
                header.setAttribute('aria-sort', 'ascending');
                indicator.textContent = '▲';
            }
        });
    }

    function sortByHeader(header) {
        if (activeSortHeader !== header) {
            activeSortHeader = header;
            activeSortDirection = 1;
        }
        else {
            activeSortDirection = (activeSortDirection + 1) % 3;
        }

        var columnIndex = parseInt(header.getAttribute('data-column-index'), 10);
        var rows = Array.prototype.slice.call(tableBody.querySelectorAll('tr'));
        rows.sort(function (firstRow, secondRow) {
            if (activeSortDirection == 0)
                return getStt(firstRow) - getStt(secondRow);

            var firstTime = getProcessingTime(firstRow, columnIndex);
            var secondTime = getProcessingTime(secondRow, columnIndex);
            if (firstTime === null && secondTime === null)
                return getStt(firstRow) - getStt(secondRow);
            if (firstTime === null)
                return 1;
            if (secondTime === null)
                return -1;

            var difference = activeSortDirection == 1 ?
                secondTime - firstTime :
                firstTime - secondTime;
            return difference != 0 ? difference : getStt(firstRow) - getStt(secondRow);
        });

        rows.forEach(function (row) {
            tableBody.appendChild(row);
        });
        updateSortIndicators();
    }

    Array.prototype.forEach.call(sortableHeaders, function (header) {
        header.addEventListener('click', function () {
            sortByHeader(header);
        });
        header.addEventListener('keydown', function (event) {
            if (event.key === 'Enter' || event.key === ' ') {
                event.preventDefault();
                sortByHeader(header);
            }
        });
    });

    exportButton.addEventListener('click', function () {
        if (typeof ExcelJS === 'undefined') {
            alert('Unable to load the ExcelJS library.');
            return;
        }

        var originalText = exportButton.textContent;
        exportButton.disabled = true;
        exportButton.textContent = 'Exporting...';

        var workbook = new ExcelJS.Workbook();
        workbook.creator = 'ObdeNix.ALPR';
        workbook.created = new Date();

        var worksheet = workbook.addWorksheet('Statistical', {
            views: [{ state: 'frozen', ySplit: 1 }]
        });

        var headers = Array.prototype.map.call(
            table.querySelectorAll('thead th'),
            function (cell) { return cell.textContent.trim(); }
        );
        worksheet.addRow(headers);

        Array.prototype.forEach.call(table.querySelectorAll('tbody tr'), function (row) {
            var values = Array.prototype.map.call(
                row.querySelectorAll('td'),
                function (cell) { return cell.textContent.trim(); }
            );
            worksheet.addRow(values);
        });

        var widths = [8, 29, 24, 12, 29, 29, 29, 29, 50, 14, 29, 29, 45];
        worksheet.columns.forEach(function (column, index) {
            column.width = widths[index] || 20;
        });

        var headerRow = worksheet.getRow(1);
        headerRow.height = 24;
        headerRow.font = { bold: true, color: { argb: 'FFFFFFFF' } };
        headerRow.fill = { type: 'pattern', pattern: 'solid', fgColor: { argb: 'FF075B6A' } };
        headerRow.alignment = { horizontal: 'center', vertical: 'middle' };

        worksheet.eachRow(function (row, rowNumber) {
            if (rowNumber > 1 && rowNumber % 2 == 0)
                row.fill = { type: 'pattern', pattern: 'solid', fgColor: { argb: 'FFCFEFF7' } };

            row.eachCell(function (cell, columnNumber) {
                cell.border = {
                    top: { style: 'thin', color: { argb: 'FF9FCBD7' } },
                    left: { style: 'thin', color: { argb: 'FF9FCBD7' } },
                    bottom: { style: 'thin', color: { argb: 'FF9FCBD7' } },
                    right: { style: 'thin', color: { argb: 'FF9FCBD7' } }
                };

                if (rowNumber > 1) {
                    cell.alignment = {
                        horizontal: columnNumber == 1 || columnNumber == 4 || columnNumber == 10 ? 'center' : 'left',
                        vertical: 'middle',
                        wrapText: columnNumber == 9 || columnNumber == 13
                    };
                }
            });
        });

        worksheet.autoFilter = {
            from: { row: 1, column: 1 },
            to: { row: Math.max(1, worksheet.rowCount), column: headers.length }
        };

        workbook.xlsx.writeBuffer().then(function (buffer) {
            var blob = new Blob([buffer], {
                type: 'application/vnd.openxmlformats-officedocument.spreadsheetml.sheet'
            });
            var url = URL.createObjectURL(blob);
            var link = document.createElement('a');
            link.href = url;
            link.download = 'ALPR_statistical_" + date.ToString("yyyyMMdd", CultureInfo.InvariantCulture) +
                   @".xlsx';
            document.body.appendChild(link);
            link.click();
            document.body.removeChild(link);
            URL.revokeObjectURL(url);
        }).catch(function (error) {
            alert('Unable to export the Excel file: ' + error);
        }).then(function () {
            exportButton.disabled = false;
            exportButton.textContent = originalText;
        });
    });
})();
</script>";
        }

        /// <summary>
        /// The link is marked active only when href equals activePath exactly, so each page must
        /// pass the same literal path it is linked under.
        /// </summary>
        private static string Nav(string href, string text, string activePath)
        {
            return "<a class=\"" + (href == activePath ? "active" : "") + "\" href=\"" + H(href) + "\">" + H(text) + "</a>";
        }

        /// <summary>
        /// Every page goes out with status 200 as UTF-8 HTML, matching the charset declared in
        /// Layout.
        /// </summary>
        private static FQHttpResponse Html(string html)
        {
            return new FQHttpResponse(HttpStatusCode.OK, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html));
        }

        /// <summary>
        /// Reads the date parameter in the exact yyyy-MM-dd form using the invariant culture.
        /// Anything blank or in another form, such as a slash-separated value, quietly falls back
        /// to today's local date instead of producing an error.
        /// </summary>
        private static DateTime GetDate(HttpListenerContext context)
        {
            var text = context.Request.QueryString["date"];
            if (!string.IsNullOrWhiteSpace(text) && DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                return date.Date;
            }

            return DateTime.Now.Date;
        }

        /// <summary>
        /// Log files sit under the application's base directory in a logs folder with one subfolder
        /// per day, named day_month_four-digit-year. Log and Statistical both read the
        /// live_view_log.txt file in that folder.
        /// </summary>
        private static string GetLogFilePath(DateTime date)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", date.ToString("dd_MM_yyyy"), "live_view_log.txt");
        }

        /// <summary>
        /// Splits the log text into entries. Each entry starts with a header line of the form TIME:
        /// hh:mm:ss.fff - FILE: name - LINE: n, and its message runs over the following lines up to
        /// a blank line followed by the next TIME: header, or up to the end of the text.
        /// </summary>
        private static List<LogEntry> ParseLogEntries(string filePath, DateTime date)
        {
            var text = File.ReadAllText(filePath, Encoding.UTF8);
            var result = new List<LogEntry>();
            // Singleline lets the lazy message group cross line breaks. Text before the first
            // header is ignored, and a message that itself contains a blank line followed by
            // "TIME:" is cut at that point.
            var regex = new Regex(@"TIME:\s*(?<time>\d{2}:\d{2}:\d{2}\.\d{3})\s*-\s*FILE:\s*(?<file>.*?)\s*-\s*LINE:\s*(?<line>\d+)\s*\r?\n(?<msg>.*?)(?=\r?\n\r?\nTIME:|\z)", RegexOptions.Singleline);
            foreach (Match m in regex.Matches(text))
            {
                // The log records only a time of day, so the requested page date is attached to
                // it. A header whose time does not parse as a time of day is dropped, and a line
                // number that does not fit in an int becomes 0.
                if (TimeSpan.TryParseExact(m.Groups["time"].Value, @"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture, out var time))
                {
                    int.TryParse(m.Groups["line"].Value, out var line);
                    result.Add(new LogEntry
                    {
                        Time = date.Date.Add(time),
                        File = m.Groups["file"].Value.Trim(),
                        Line = line,
                        Message = m.Groups["msg"].Value.Trim()
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Folds the entries, in file order, into per-session rows. Each message is tested against
        /// the patterns in turn, and continue ensures that only the first matching pattern acts on
        /// it. Lines that carry an id attach to the latest session started with that id. Speech
        /// lines without an id rely on pendingSpeechSession instead.
        /// </summary>
        private static List<SessionStat> BuildSessionStats(List<LogEntry> entries)
        {
            var items = new List<SessionStat>();
            // Maps each id to the most recently started session with that id. When an id repeats,
            // later lines go to the newer session, while the older one stays in items with
            // whatever it had gathered.
            var latestSessionsById = new Dictionary<string, SessionStat>();
            // Set by each successful API reply and cleared once a speech line is assigned to it. A
            // second success before any speech line replaces it, and a success with an unknown id
            // sets it to null.
            SessionStat pendingSpeechSession = null;
            foreach (var e in entries)
            {
                // The start and end patterns are not anchored, so the phrase may appear anywhere
                // in the message.
                var start = Regex.Match(e.Message, @"Start session id\s*(?<id>\d+)", RegexOptions.IgnoreCase);
                if (start.Success)
                {
                    var item = new SessionStat { SessionId = start.Groups["id"].Value, StartTime = e.Time };
                    items.Add(item);
                    latestSessionsById[item.SessionId] = item;
                    continue;
                }

                var end = Regex.Match(e.Message, @"End session id\s*(?<id>\d+)", RegexOptions.IgnoreCase);
                if (end.Success)
                {
                    var endedSession = GetLatestSession(latestSessionsById, end.Groups["id"].Value);
                    // Only the first end line counts for a session, and an end for an unknown id
                    // is ignored.
                    if (endedSession != null && !endedSession.EndTime.HasValue)
                    {
                        endedSession.EndTime = e.Time;
                    }
                    continue;
                }

                var analytics = Regex.Match(e.Message, @"^Push to analytics,\s*id\s*=\s*(?<id>\d+)", RegexOptions.IgnoreCase);
                if (analytics.Success)
                {
                    var analyticsSession = GetLatestSession(latestSessionsById, analytics.Groups["id"].Value);
                    // Only the first analytics push for a session sets its time. Later pushes with
                    // the same id leave it unchanged.
                    if (analyticsSession != null && !analyticsSession.AnalyticsTime.HasValue)
                    {
                        analyticsSession.AnalyticsTime = e.Time;
                    }
                    continue;
                }

                // The time of the first direction line is kept. The direction text is filled only
                // while still blank, so whichever of the two direction patterns arrives first
                // wins, until an API send overwrites it.
                var directionResult = Regex.Match(e.Message, @"^Ket qua xac dinh huong,.*?\bid\s*:\s*(?<id>\d+)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (directionResult.Success)
                {
                    var directionSession = GetLatestSession(latestSessionsById, directionResult.Groups["id"].Value);
                    if (directionSession != null)
                    {
                        if (!directionSession.DirectionTime.HasValue)
                        {
                            directionSession.DirectionTime = e.Time;
                        }

                        var rawDirection = Regex.Match(e.Message, @"\bhuong\s*:\s*(?<value>in|out)", RegexOptions.IgnoreCase);
                        if (rawDirection.Success && string.IsNullOrWhiteSpace(directionSession.Direction))
                        {
                            directionSession.Direction = FormatDirection(rawDirection.Groups["value"].Value);
                        }
                    }

                    continue;
                }

                // Camera result lines carry the direction, the index of the best candidate and the
                // id, in that order. The plate is taken from the candidate line whose index equals
                // best index, and only if no plate is known yet.
                var directionDone = Regex.Match(
                    e.Message,
                    @"^Ket qua camId:.*?\bhuong\s*:\s*(?<direction>in|out).*?\bbest index\s*:\s*(?<bestIndex>\d+).*?\bid\s*:\s*(?<id>\d+)",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (directionDone.Success)
                {
                    var directionSession = GetLatestSession(latestSessionsById, directionDone.Groups["id"].Value);
                    if (directionSession != null)
                    {
                        if (!directionSession.DirectionTime.HasValue)
                        {
                            directionSession.DirectionTime = e.Time;
                        }

                        if (string.IsNullOrWhiteSpace(directionSession.Direction))
                        {
                            directionSession.Direction = FormatDirection(directionDone.Groups["direction"].Value);
                        }
                        if (string.IsNullOrWhiteSpace(directionSession.LicensePlate))
                        {
                            directionSession.LicensePlate = GetBestPlate(e.Message, directionDone.Groups["bestIndex"].Value);
                        }
                    }
                    continue;
                }

                // The first API send for a session fixes its send time and overwrites the plate
                // and direction with the values sent, so these win over values from earlier
                // direction lines. Later sends for the same id change nothing. The direction words
                // vao and ra are mapped by FormatDirection.
                var sendApi = Regex.Match(
                    e.Message,
                    @"^SEND TO API:\s*.*?,\s*plate\s*=\s*(?<plate>.*?),\s*huong\s*=\s*(?<direction>vao|ra).*?,\s*id\s*=\s*(?<id>\d+)(?:\s*,|\s*$)",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (sendApi.Success)
                {
                    var apiSession = GetLatestSession(latestSessionsById, sendApi.Groups["id"].Value);
                    if (apiSession != null)
                    {
                        if (!apiSession.SendApiTime.HasValue)
                        {
                            apiSession.SendApiTime = e.Time;
                            apiSession.LicensePlate = sendApi.Groups["plate"].Value.Trim();
                            apiSession.Direction = FormatDirection(sendApi.Groups["direction"].Value);
                        }
                    }
                    continue;
                }

                // The response group is greedy, so it runs to the last ", id = N" at the end of
                // the message and keeps a JSON body with commas whole. For example, msg =
                // {"statusCode":200,"message":"OK"}, id = 17 yields that body and id 17.
                var apiSuccess = Regex.Match(e.Message, @"^SEND TO API SUCCESS:\s*.*?,\s*msg\s*=\s*(?<response>.*),\s*id\s*=\s*(?<id>\d+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (apiSuccess.Success)
                {
                    pendingSpeechSession = GetLatestSession(latestSessionsById, apiSuccess.Groups["id"].Value);
                    SetApiResponse(pendingSpeechSession, e.Time, apiSuccess.Groups["response"].Value, true);
                    continue;
                }

                var apiFail = Regex.Match(e.Message, @"^SEND TO API FAIL:\s*.*?,\s*msg\s*=\s*(?<response>.*),\s*id\s*=\s*(?<id>\d+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (apiFail.Success)
                {
                    // A failed reply records its result, but it does not make the session pending,
                    // so later speech lines without an id are not tied to it.
                    SetApiResponse(GetLatestSession(latestSessionsById, apiFail.Groups["id"].Value), e.Time, apiFail.Groups["response"].Value, false);
                    continue;
                }

                // The id in a speech line is either a session number or the word none. The none
                // case falls back to the pending session.
                var speakStarted = Regex.Match(
                    e.Message,
                    @"^SPEAK TEXT:\s*session id\s*=\s*(?<id>none|\d+)\s*,\s*text\s*=\s*(?<text>.*?)\s*,\s*start time\s*=\s*(?<start>\d{4}/\d{2}/\d{2}\s+\d{1,2}:\d{2}:\d{2})\s*,\s*download time\s*=\s*(?<download>\d+)\s*ms\s*$",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (speakStarted.Success)
                {
                    var sessionId = speakStarted.Groups["id"].Value;
                    var speechSession = string.Equals(sessionId, "none", StringComparison.OrdinalIgnoreCase)
                        ? pendingSpeechSession
                        : GetLatestSession(latestSessionsById, sessionId);
                    var speakTime = e.Time;
                    // When the wall-clock start time in the line parses, it replaces the entry
                    // time; it has whole-second resolution only. The download milliseconds are
                    // then added to get the second timestamp, so download time = 350 ms gives a
                    // moment 0.350 s after the start.
                    if (DateTime.TryParseExact(speakStarted.Groups["start"].Value, "yyyy/MM/dd H:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var startTime))
                    {
                        speakTime = startTime;
                    }
                    var audioDownloadTime = speakTime;
                    if (int.TryParse(speakStarted.Groups["download"].Value, out var downloadMilliseconds))
                    {
                        audioDownloadTime = speakTime.AddMilliseconds(downloadMilliseconds);
                    }
                    SetSpeechResult(speechSession, audioDownloadTime, speakTime, speakStarted.Groups["text"].Value);
                    // Clears the pending session when it was the target. When both are null the
                    // comparison is true and the assignment has no effect.
                    if (speechSession == pendingSpeechSession)
                    {
                        pendingSpeechSession = null;
                    }
                    continue;
                }

                // A bare speech line with no id can only go to the pending session. It uses the
                // entry time and passes no second timestamp.
                var speakDone = Regex.Match(e.Message, @"^SPEAK TEXT\s*=\s*(?<text>.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (speakDone.Success)
                {
                    SetSpeechResult(pendingSpeechSession, e.Time, null, speakDone.Groups["text"].Value);
                    if (pendingSpeechSession != null)
                    {
                        pendingSpeechSession = null;
                    }
                }
            }

            // A session is listed only when it has a start, an end, an API send, a plate and a
            // direction. Sessions cut off by the end of the file, never sent, or without a plate
            // drop out. Index is then numbered from 1 in start order, which is the No. order the
            // script restores.
            var result = items.Where(x => x.StartTime.HasValue && x.EndTime.HasValue && x.SendApiTime.HasValue && !string.IsNullOrWhiteSpace(x.LicensePlate) && !string.IsNullOrWhiteSpace(x.Direction)).ToList();
            for (int i = 0; i < result.Count; i++)
            {
                result[i].Index = i + 1;
            }
            return result;
        }

        /// <summary>
        /// Returns null for an id with no started session, so every caller checks for null or
        /// passes it to a setter that ignores null.
        /// </summary>
        private static SessionStat GetLatestSession(Dictionary<string, SessionStat> latestSessionsById, string id)
        {
            return latestSessionsById.TryGetValue(id, out var session) ? session : null;
        }

        /// <summary>
        /// Without Singleline the dot stops at line ends, so the plate must sit on the same line as
        /// its "Res N:" label. Regex.Escape keeps the index literal. With bestIndex 1, the line Res
        /// 1: ... plate = ABC123, score = 0.9 yields ABC123. If no line matches, the result is "",
        /// which leaves the plate blank for an API send to fill.
        /// </summary>
        private static string GetBestPlate(string message, string bestIndex)
        {
            var match = Regex.Match(
                message,
                @"(?:^|\r?\n)\s*Res\s+" + Regex.Escape(bestIndex) + @":.*?\bplate\s*=\s*(?<plate>.*?),\s*score\s*=",
                RegexOptions.IgnoreCase);
            return match.Success ? match.Groups["plate"].Value.Trim() : "";
        }

        /// <summary>
        /// The first reply for a session wins, whether it succeeded or failed, and a null session
        /// is ignored.
        /// </summary>
        private static void SetApiResponse(SessionStat session, DateTime time, string response, bool success)
        {
            if (session == null || session.ApiReturnTime.HasValue)
                return;
            session.ApiReturnTime = time;
            session.ApiResult = FormatApiResult(response, success);
        }

        /// <summary>
        /// Marks the session as spoken and stores the texts and times. Only the first speech result
        /// per session is kept, and a null session is ignored.
        /// </summary>
        private static void SetSpeechResult(SessionStat session, DateTime speakTime, DateTime? audioDownloadTime, string text)
        {
            if (session == null || session.HasSpeak)
                return;
            session.HasSpeak = true;
            session.SpeakTime = speakTime;
            session.AudioDownloadTime = audioDownloadTime;
            session.SpeakText = (text ?? "").Trim();
        }

        /// <summary>
        /// Builds the API result cell. For example, {"statusCode":200,"message":"OK"} becomes "200
        /// — OK". Without a message field, the whole response text is the detail. Without a status
        /// code, failures are prefixed with "Error — " and successes show the detail alone.
        /// </summary>
        private static string FormatApiResult(string response, bool success)
        {
            var text = (response ?? "").Trim();
            var statusCode = Regex.Match(text, "\"statusCode\"\\s*:\\s*(?<value>\\d+)", RegexOptions.IgnoreCase);
            var message = Regex.Match(text, "\"message\"\\s*:\\s*\"(?<value>(?:\\\\.|[^\"])*)\"", RegexOptions.IgnoreCase);
            var detail = message.Success ? DecodeJsonValue(message.Groups["value"].Value) : text;
            if (statusCode.Success)
                return statusCode.Groups["value"].Value + " — " + detail;
            return success ? detail : "Error — " + detail;
        }

        /// <summary>
        /// Unescapes only \" and \\. Any other JSON escape sequence stays as written.
        /// </summary>
        private static string DecodeJsonValue(string value)
        {
            return (value ?? "")
                .Replace("\\\"", "\"")
                .Replace("\\\\", "\\");
        }

        /// <summary>
        /// Normalizes in or vao to In and out or ra to Out, ignoring case. Anything else gives "",
        /// which the final filter treats as a missing direction.
        /// </summary>
        private static string FormatDirection(string value)
        {
            if (string.Equals(value, "in", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "vao", StringComparison.OrdinalIgnoreCase))
                return "In";
            if (string.Equals(value, "out", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "ra", StringComparison.OrdinalIgnoreCase))
                return "Out";
            return "";
        }

        /// <summary>
        /// Shows the clock time with its offset from the session start, wrapped into a window of
        /// plus or minus 12 hours so crossing midnight reads correctly. For a start at 23:59:59.500
        /// and a time of 00:00:00.250 carrying the same date, the raw difference is -86399.25 s.
        /// The remainder keeps its sign, so it stays below -43200, and adding a day gives +0.750s.
        /// </summary>
        private static string FormatTimeline(DateTime? time, DateTime? startTime)
        {
            if (!time.HasValue || !startTime.HasValue)
                return "—";
            var duration = (time.Value - startTime.Value).TotalSeconds;
            var daySeconds = TimeSpan.FromDays(1).TotalSeconds;
            duration %= daySeconds;
            if (duration > TimeSpan.FromHours(12).TotalSeconds)
                duration -= daySeconds;
            else if (duration < -TimeSpan.FromHours(12).TotalSeconds)
                duration += daySeconds;
            // Negative values already carry their minus sign, so only non-negative ones get an
            // explicit plus. The script's sort pattern expects this "(±n.nnns)" form.
            var sign = duration >= 0 ? "+" : "";
            return time.Value.ToString("HH:mm:ss.fff") + " (" + sign + duration.ToString("0.000", CultureInfo.InvariantCulture) + "s)";
        }

        /// <summary>
        /// Uses an em dash for blank values, unlike the "---" used on the dashboard.
        /// </summary>
        private static string ValueOrDash(string value)
        {
            return !string.IsNullOrWhiteSpace(value) ? value : "—";
        }

        /// <summary>
        /// Encodes null as an empty string, so callers can pass missing record fields directly.
        /// </summary>
        private static string H(string value)
        {
            return WebUtility.HtmlEncode(value ?? "");
        }

        /// <summary>
        /// One parsed log entry. Time is the page date plus the logged time of day.
        /// </summary>
        private class LogEntry
        {
            public DateTime Time { get; set; }
            public string File { get; set; }
            public int Line { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// One session row. Times stay null until a matching line sets them, strings default to ""
        /// so the blank checks and ValueOrDash work, and Index is assigned only after filtering.
        /// </summary>
        private class SessionStat
        {
            public int Index { get; set; }
            public string SessionId { get; set; }
            public DateTime? StartTime { get; set; }
            public DateTime? EndTime { get; set; }
            public DateTime? AnalyticsTime { get; set; }
            public DateTime? DirectionTime { get; set; }
            public DateTime? SendApiTime { get; set; }
            public DateTime? ApiReturnTime { get; set; }
            public string LicensePlate { get; set; } = "";
            public string Direction { get; set; } = "";
            public string ApiResult { get; set; } = "";
            public bool HasSpeak { get; set; }
            public DateTime? SpeakTime { get; set; }
            public DateTime? AudioDownloadTime { get; set; }
            public string SpeakText { get; set; } = "";
        }
    }
}
