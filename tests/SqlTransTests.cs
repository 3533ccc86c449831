/*
 * Integration tests that run library_Trans over a real SqlClient connection. A class fixture finds
 * a free local port, starts python3 running tds_server.py with that port and a temporary database
 * file, waits for its first line of output, and then creates an items table and five procedures.
 * Each test's constructor points the static library_db settings at that server with platform
 * "sql". Because those settings are static and also written by HelperTests, the assembly attribute
 * turns off parallel test runs. The tests check the row counts that Execute returns across commit,
 * rollback and a second transaction.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Library.Core.DB;
using Library.Core.Parameter;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Library.Core.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in (stubs/sqlserver) on a free port with a new sqlite file, and
    /// creates the table and procedures that the tests call.
    /// </summary>
    public class SqlServerStandIn : IDisposable
    {
        readonly Process _server;
        readonly string _dbFile = Path.GetTempFileName();
        public readonly string ConnectionString;

        public SqlServerStandIn()
        {
            // Binding to port 0 lets the OS choose a free port; the number is read and the
            // listener is stopped so that the server process can bind to it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = Process.Start(new ProcessStartInfo("python3",
                "\"" + Path.Combine(RepositoryRoot.Path, "stubs", "sqlserver", "tds_server.py") + "\" " + port + " \"" + _dbFile + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server writes its first line, which is taken as the sign that it is
            // listening, before any connection is attempted.
            _server.StandardOutput.ReadLine();
            ConnectionString = "Data Source=127.0.0.1," + port + ";Initial Catalog=shop;User ID=sa;Password=stub;Encrypt=false";
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                // The procedures cover zero, one and three parameters, the last set including an
                // NTEXT one. remove_full matches on all three columns, so it deletes a row only
                // when the note is stored and sent back exactly.
                foreach (string sql in new[] {
                    "CREATE TABLE items (name NVARCHAR(50), note NTEXT, qty INT)",
                    "CREATE PROCEDURE add_default AS INSERT INTO items (name, qty) VALUES ('plain', 0)",
                    "CREATE PROCEDURE add_named @name NVARCHAR(50) AS INSERT INTO items (name, qty) VALUES (@name, 1)",
                    "CREATE PROCEDURE add_full @name NVARCHAR(50), @note NTEXT, @qty INT AS INSERT INTO items (name, note, qty) VALUES (@name, @note, @qty)",
                    "CREATE PROCEDURE remove_full @name NVARCHAR(50), @note NTEXT, @qty INT AS DELETE FROM items WHERE name = @name AND note = @note AND qty = @qty",
                    "CREATE PROCEDURE remove_named @name NVARCHAR(50) AS DELETE FROM items WHERE name = @name" })
                    new SqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            // The file is deleted only after the server process has ended.
            _server.Kill();
            _server.WaitForExit();
            File.Delete(_dbFile);
        }
    }

    public static class RepositoryRoot
    {
        public static string Path
        {
            get
            {
                // Walks up from the test binaries' folder to the first one that contains "stubs".
                // If no ancestor has one, dir becomes null at the root and the loop throws.
                DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(System.IO.Path.Combine(dir.FullName, "stubs")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }
    }

    public class SqlTransTests : IClassFixture<SqlServerStandIn>
    {
        /// <summary>
        /// The note is 6000 'n' characters plus one non-ASCII character, which is longer than
        /// NVARCHAR allows for a sized column, so adding and then removing it by equality checks
        /// that the whole Unicode text survives as NText.
        /// </summary>
        readonly string _longNote = new string('n', 6000) + "ý";

        public SqlTransTests(SqlServerStandIn standIn)
        {
            // xUnit creates a new instance for each test, so this runs before every test and
            // restores the settings that HelperTests may have changed.
            library_db._connString = standIn.ConnectionString;
            library_db.db_platform = "sql";
        }

        static library_Parameter Param(string name, object value, bool ntext = false)
        {
            return new library_Parameter { ParameterName = name, Value = value, NText = ntext };
        }

        library_Parameter[] FullItem()
        {
            // Only @note carries the NText flag, matching the procedures' NTEXT parameter. A new
            // array with the same values is built each time, once for the insert and once for the
            // delete.
            return new[] { Param("@name", "alpha"), Param("@note", _longNote, true), Param("@qty", 3) };
        }

        [Fact]
        public void CommittedChangesStayAndANewTransactionWorksAfterClose()
        {
            library_Trans trans = new library_Trans();
            trans.BeginTransaction();
            // Execute returns the affected row count, which is 1 for each insert.
            Assert.Equal(1, trans.Execute("add_default"));
            Assert.Equal(1, trans.Execute("add_named", Param("@name", "alpha")));
            Assert.Equal(1, trans.Execute("add_full", FullItem()));
            trans.Commit();
            trans.CloseConnection();
            trans.Dispose();

            library_Trans next = new library_Trans();
            next.BeginTransaction();
            // A new object in a new transaction sees the committed rows. remove_full deletes the
            // full 'alpha' row, and remove_named then finds exactly one 'alpha' row left (the one
            // from add_named); the 'plain' row stays in the table.
            Assert.Equal(1, next.Execute("remove_full", FullItem()));
            Assert.Equal(1, next.Execute("remove_named", Param("@name", "alpha")));
            next.Commit();
            next.CloseConnection();
            next.Dispose();
        }

        [Fact]
        public void RollbackAfterAFailedExecuteUndoesEveryChange()
        {
            library_Trans trans = new library_Trans();
            trans.BeginTransaction();
            // Two identical 'beta' rows are inserted. The unknown procedure makes Execute throw
            // SqlException, and Rollback must then undo both inserts.
            Assert.Equal(1, trans.Execute("add_named", Param("@name", "beta")));
            Assert.Equal(1, trans.Execute("add_named", Param("@name", "beta")));
            Assert.Throws<SqlException>(() => trans.Execute("no_such_procedure"));
            trans.Rollback();

            // The same object starts a second transaction after Rollback, and finding 0 'beta'
            // rows to remove proves that neither insert was kept.
            trans.BeginTransaction();
            Assert.Equal(0, trans.Execute("remove_named", Param("@name", "beta")));
            trans.Commit();
            trans.CloseConnection();
            trans.Dispose();
        }
    }
}
