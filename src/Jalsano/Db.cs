/*
 * Thin ADO.NET wrapper over the site's SQLite file. Each public call opens its own connection,
 * binds the arguments as @p0, @p1 and so on, runs one statement and closes the connection, so
 * separate calls share no transaction. The row helpers turn a null column into 0 or the default
 * date, so mappers need no null checks.
 */
using System;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Web;
using Mono.Data.Sqlite;

namespace Jalsano.TDS.BusinessLayer
{
    /// <summary>
    /// The site's SQLite database (connection string "Tds" in Web.config, |DataDirectory| being App_Data).
    /// Values go in as parameters @p0, @p1, … in the order given.
    /// </summary>
    public static class Db
    {
        private static SqliteCommand Command(SqliteConnection connection, string sql, object[] args)
        {
            SqliteCommand command = new SqliteCommand(sql, connection);
            for (int i = 0; i < args.Length; i++)
            {
                // The i-th argument becomes @pi, so the SQL text must number its placeholders in
                // the order the caller passes the values.
                command.Parameters.AddWithValue("@p" + i, args[i]);
            }
            return command;
        }

        private static SqliteConnection Open()
        {
            string dataDirectory = Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data");
            // Replacing the token with the App_Data path plus a trailing separator lets the
            // connection string name its file relative to App_Data.
            SqliteConnection connection = new SqliteConnection(ConfigurationManager.ConnectionStrings["Tds"].ConnectionString.Replace("|DataDirectory|", dataDirectory + Path.DirectorySeparatorChar));
            connection.Open();
            return connection;
        }

        public static DataTable Query(string sql, params object[] args)
        {
            using (SqliteConnection connection = Open())
            {
                DataTable table = new DataTable();
                new SqliteDataAdapter(Command(connection, sql, args)).Fill(table);
                // The table is filled before the connection is disposed and stays usable
                // afterwards.
                return table;
            }
        }

        public static int Execute(string sql, params object[] args)
        {
            using (SqliteConnection connection = Open())
            {
                return Command(connection, sql, args).ExecuteNonQuery();
            }
        }

        public static int Count(string sql, params object[] args)
        {
            using (SqliteConnection connection = Open())
            {
                // The SQL must return a single numeric value such as COUNT(*); Convert turns
                // SQLite's integer into an int.
                return Convert.ToInt32(Command(connection, sql, args).ExecuteScalar());
            }
        }

        public static double Number(DataRow row, string column)
        {
            return row[column] == DBNull.Value ? 0 : Convert.ToDouble(row[column]);
        }

        public static int Int(DataRow row, string column)
        {
            return row[column] == DBNull.Value ? 0 : Convert.ToInt32(row[column]);
        }

        public static DateTime Date(DataRow row, string column)
        {
            // Stored dates are text parsed with the invariant culture; a null date becomes
            // Common.DefaultDate, 1900-01-01.
            return row[column] == DBNull.Value ? Framework.Common.DefaultDate : DateTime.Parse(Convert.ToString(row[column]), CultureInfo.InvariantCulture);
        }
    }
}
