using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Dapper;
using Xunit;

namespace Backend.Tests
{
    // DB tests run one at a time, after the others: they share the database, the site row and the raceday address.
    [CollectionDefinition("Database", DisableParallelization = true)]
    public class DatabaseCollection { }

    /// The SQL Server stand-in (stubs/SqlServer) in this process, once per run, on DefaultConnection's port with DataAccess/Schema.sql.
    /// The database is shared by every test: insert rows with IDs/names of your own and don't expect tables to be empty.
    public static class TestDatabase
    {
        static readonly object Gate = new object();
        static bool started;

        public static string ConnectionString => ConfigurationManager.ConnectionStrings["DefaultConnection"].ConnectionString;

        public static void EnsureStarted()
        {
            lock (Gate)
            {
                if (started) return;
                string port = Regex.Match(ConnectionString, @"Data Source=[^,;]*,(\d+)").Groups[1].Value;
                string schema = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql");
                // A concurrent test run's stand-in holds the port (and its database file) until that run ends.
                CommsTests.WaitFor(() => { try { var l = new TcpListener(IPAddress.Loopback, int.Parse(port)); l.Start(); l.Stop(); return true; } catch (SocketException) { return false; } }, 600000);
                new Thread(() => SqlServerStub.Program.Main(new[] { port, schema })) { IsBackground = true }.Start();
                CommsTests.WaitFor(() => { try { using (var c = new SqlConnection(ConnectionString)) c.Open(); return true; } catch (SqlException) { return false; } }, 30000);
                started = true;
            }
        }

        public static int Exec(string sql, object param = null)
        {
            EnsureStarted();
            using (var c = new SqlConnection(ConnectionString)) return c.Execute(sql, param);
        }

        public static List<T> Query<T>(string sql, object param = null)
        {
            EnsureStarted();
            using (var c = new SqlConnection(ConnectionString)) return c.Query<T>(sql, param).ToList();
        }
    }
}
