// Stand-in for the system's data layer: one SQLite file, whose tables are created when missing.
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace ObdeNix.ALPR.Repository.Base
{
    public abstract class RepositoryBase
    {
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        private const string Schema = @"
CREATE TABLE IF NOT EXISTS Cameras (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, GroupName TEXT NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS Records (Id INTEGER PRIMARY KEY, CameraId INTEGER NOT NULL, StartTime TEXT NOT NULL,
    EndTime TEXT NOT NULL, RecordPath TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS Events (Id INTEGER PRIMARY KEY, CameraId INTEGER NOT NULL, StartTime TEXT NOT NULL,
    EndTime TEXT NOT NULL, IsMotion INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS Bookmarks (Id INTEGER PRIMARY KEY, CameraId INTEGER NOT NULL, Time TEXT NOT NULL, Name TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS VisitCustomers (Id INTEGER PRIMARY KEY, Time TEXT NOT NULL, Plate TEXT NOT NULL,
    CameraId INTEGER NOT NULL, ImagePath TEXT NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS Users (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Username TEXT NOT NULL UNIQUE,
    PasswordHash TEXT NOT NULL, IsAdmin INTEGER NOT NULL DEFAULT 0, Permission INTEGER NOT NULL DEFAULT 0,
    UsesDefaultPassword INTEGER NOT NULL DEFAULT 0, Enabled INTEGER NOT NULL DEFAULT 1);";

        private static readonly object Gate = new object();
        private static string _createdFor;

        /// <summary>The SQLite file; the start points it at the one in the settings.</summary>
        public static string DatabaseFile { get; set; } = "alpr.db";

        protected static List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params object[] values)
        {
            var rows = new List<T>();
            using (var connection = Open())
            using (var command = Command(connection, sql, values))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    rows.Add(read(reader));
                }
            }
            return rows;
        }

        /// <summary>Runs the statement; the number of rows it changed.</summary>
        protected static int Execute(string sql, params object[] values)
        {
            using (var connection = Open())
            using (var command = Command(connection, sql, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        protected static object Scalar(string sql, params object[] values)
        {
            using (var connection = Open())
            using (var command = Command(connection, sql, values))
            {
                return command.ExecuteScalar();
            }
        }

        protected static string ToText(DateTime time)
        {
            return time.ToString(TimeFormat, CultureInfo.InvariantCulture);
        }

        protected static DateTime ReadTime(SqliteDataReader reader, int ordinal)
        {
            return DateTime.Parse(reader.GetString(ordinal), CultureInfo.InvariantCulture);
        }

        /// <summary>Values are bound in order as @p0, @p1, ...</summary>
        private static SqliteCommand Command(SqliteConnection connection, string sql, object[] values)
        {
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }
            return command;
        }

        private static SqliteConnection Open()
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabaseFile }.ToString());
            connection.Open();
            lock (Gate)
            {
                if (_createdFor != DatabaseFile)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = Schema;
                        command.ExecuteNonQuery();
                    }
                    _createdFor = DatabaseFile;
                }
            }
            return connection;
        }
    }

    public class SearchVisitCustHistoryParams
    {
        public DateTime FromTime { get; set; }
        public DateTime ToTime { get; set; }
    }
}
