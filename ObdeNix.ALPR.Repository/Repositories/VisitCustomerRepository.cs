/*
 * Reads visit history from a SQLite file and returns the newest visits one page at a time. The
 * constructor creates the table if it is absent, so a new instance can be searched at once. Each
 * call opens and disposes its own connection through Open, so no connection is held between calls.
 * Search formats the window in the stored text format, because BETWEEN compares the times as text.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using ObdeNix.ALPR.Repository.Base;
using ObdeNix.ALPR.Repository.Models;

namespace ObdeNix.ALPR.Repository.Repositories
{
    /// <summary>
    /// Visit history in the SQLite database beside the application; the ALPR application writes the rows.
    /// Times are stored as "yyyy-MM-dd HH:mm:ss" text, NULL where there was no entry or no exit.
    /// </summary>
    public class VisitCustomerRepository
    {
        public const string DatabaseFileName = "ObdeNix_ALPR.db";
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        private const string Schema = @"CREATE TABLE IF NOT EXISTS VisitCustomers (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    LicensePlate TEXT,
    NotFoundPlate INTEGER NOT NULL DEFAULT 0,
    InTime TEXT,
    InCameraName TEXT,
    OutTime TEXT,
    OutCameraName TEXT,
    CustomerName TEXT
)";

        /// <summary>
        /// The file is looked up in the application's base directory, not the working directory, so
        /// the path stays the same however the process is launched.
        /// </summary>
        private readonly string _connectionString = "Data Source=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DatabaseFileName);

        /// <summary>
        /// IF NOT EXISTS makes running the schema on every construction harmless, and opening the
        /// connection creates the database file when it is missing.
        /// </summary>
        public VisitCustomerRepository()
        {
            using (var connection = Open())
            using (var command = new SqliteCommand(Schema, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A row matches when either its entry or its exit falls in the window, so a visit that
        /// entered before FromTime but left inside it is still found. pageIndex is zero-based:
        /// pageIndex 2 with pageSize 20 skips 40 rows.
        /// </summary>
        public PagingResult<VisitCustomerModel> Search(SearchVisitCustHistoryParams searchParams, int pageIndex, int pageSize)
        {
            var reval = new PagingResult<VisitCustomerModel>();

            using (var connection = Open())
            using (var command = new SqliteCommand(@"SELECT LicensePlate, NotFoundPlate, InTime, InCameraName, OutTime, OutCameraName, CustomerName FROM VisitCustomers
WHERE InTime BETWEEN @from AND @to OR OutTime BETWEEN @from AND @to
ORDER BY COALESCE(OutTime, InTime) DESC LIMIT @size OFFSET @offset", connection))
            {
                // The fixed-width, year-first format makes text order match time order, and the
                // invariant culture keeps the digits and separators fixed.
                command.Parameters.AddWithValue("@from", searchParams.FromTime.ToString(TimeFormat, CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@to", searchParams.ToTime.ToString(TimeFormat, CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@size", pageSize);
                command.Parameters.AddWithValue("@offset", pageIndex * pageSize);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A database NULL comes back as DBNull, so "as string" yields null, and
                        // that null marks a missing entry or exit.
                        var inTime = reader["InTime"] as string;
                        var outTime = reader["OutTime"] as string;

                        // GetBoolean(1) reads NotFoundPlate by position, so it depends on the
                        // column order in the SELECT.
                        reval.Items.Add(new VisitCustomerModel
                        {
                            LicensePlate = reader["LicensePlate"] as string,
                            NotFoundPlate = reader.GetBoolean(1),
                            HasIn = inTime != null,
                            InTime = inTime != null ? ParseTime(inTime) : DateTime.MinValue,
                            InCameraName = reader["InCameraName"] as string,
                            HasOut = outTime != null,
                            OutTime = outTime != null ? ParseTime(outTime) : DateTime.MinValue,
                            OutCameraName = reader["OutCameraName"] as string,
                            CustomerName = reader["CustomerName"] as string,
                        });
                    }
                }
            }

            return reval;
        }

        private SqliteConnection Open()
        {
            var connection = new SqliteConnection(_connectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// A stored time in any other format throws FormatException, which ends the whole Search.
        /// </summary>
        private static DateTime ParseTime(string text)
        {
            return DateTime.ParseExact(text, TimeFormat, CultureInfo.InvariantCulture);
        }
    }
}
