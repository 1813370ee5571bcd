/*
 * Tests how the update program runs and records database scripts, against the stubs/SqlServer
 * process. The constructor picks a free loopback port and starts that process on a fresh temporary
 * SQLite file. It waits for the process's first output line and then creates the management table
 * from tbDataBaseManage.sql. Dispose kills the process. Install serves one script through
 * FileServer and lets TestApp check and install it. It returns once the form thread has ended, so
 * each test can query the database directly afterwards.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;
using static Update.Tests.UpdateTests;

namespace Update.Tests
{
    /// <summary>
    /// 每个测试在 127.0.0.1 上启动 stubs/SqlServer（SQL Server 的替身），数据库中建好 tbDataBaseManage。
    /// </summary>
    public class DataBaseTests : IDisposable
    {
        readonly Process sqlServer;
        readonly string strSqlServerConn;

        public DataBaseTests()
        {
            // Port 0 makes the OS pick a free port. The listener is stopped at once so that the
            // stub process can bind that same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // The stub's build output is found relative to the test output directory: four levels
            // up from it, with the base directory's parent folder name reused as the configuration
            // folder (for example Debug).
            string dll = Path.GetFullPath(Path.Combine(dir, "../../../../stubs/SqlServer/bin", new DirectoryInfo(dir).Parent.Name, "net10.0/SqlServer.dll"));
            // Path.GetTempFileName creates a new empty file, so each test starts on its own empty
            // SQLite database.
            sqlServer = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" {1} \"{2}\"", dll, port, Path.GetTempFileName()))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the stub prints its listening line, so no connection is attempted
            // before the port is open.
            sqlServer.StandardOutput.ReadLine();
            strSqlServerConn = string.Format("Data Source=127.0.0.1,{0};Initial Catalog=x;User ID=sa;Password=x;Encrypt=false", port);
            Query(File.ReadAllText(Path.Combine(dir, "tbDataBaseManage.sql")));
        }

        public void Dispose()
        {
            sqlServer.Kill();
        }

        /// <summary>
        /// Opens a new connection per call and returns the first column of the first row as a
        /// string. A query with no rows gives an empty string, because Convert.ToString(null)
        /// returns string.Empty.
        /// </summary>
        string Query(string sql)
        {
            using (var conn = new SqlConnection(strSqlServerConn))
            {
                conn.Open();
                return Convert.ToString(new SqlCommand(sql, conn).ExecuteScalar());
            }
        }

        TestApp Install(string script)
        {
            var server = new FileServer();
            server.Write("1.sql.txt", script);
            server.Write("version.xml", Versions(Entry("1.sql.txt", "", "1")));
            using var app = new TestApp();
            app.Start("", server.Url, strSqlServerConn);
            app.WaitForList();
            app.ClickInstall();
            // The test app is disposed when this method returns, but its Log and Messages fields
            // stay readable for the assertions.
            Assert.True(app.WaitFor(() => app.Closed));
            return app;
        }

        [Fact]
        public void InstallRunsScriptAndRecordsIt()
        {
            var app = Install("create table tbTest (Name nvarchar(50));\r\ninsert into tbTest(Name) values('v1');\r\n");
            Assert.Contains("执行数据库脚本文件：1.sql.txt 更新数据库成功！", app.Log);
            Assert.Equal("v1", Query("select Name from tbTest"));
            Assert.Equal("1.sql.txt", Query("select SqlFileName from tbDataBaseManage"));
        }

        [Fact]
        public void FailingScriptIsRolledBackAndNotRecorded()
        {
            // The second line names a table that does not exist. The assertions below require that
            // the table from the first line is gone as well and that nothing is recorded.
            var app = Install("create table tbTest (Name nvarchar(50));\r\ninsert into tbMissing(Name) values('v1');\r\n");
            Assert.Contains("执行数据库脚本文件：1.sql.txt 更新数据库失败！", app.Log);
            Assert.Contains("no such table: tbMissing", app.Log);
            // sqlite_master is queryable only because the stub hands statements straight to
            // SQLite.
            Assert.Equal("0", Query("select count(*) from sqlite_master where name='tbTest'"));
            Assert.Equal("0", Query("select count(*) from tbDataBaseManage"));
        }

        [Fact]
        public void CheckListsOnlyScriptsNotRecorded()
        {
            // Recording 1.sql.txt beforehand is what must keep it out of the list, even though
            // version.xml offers it.
            Query("insert into tbDataBaseManage(SqlFileName) values('1.sql.txt')");
            var server = new FileServer();
            server.Write("version.xml", Versions(Entry("1.sql.txt", "", "1"), Entry("2.sql.txt", "", "1")));
            using var app = new TestApp();
            app.Start("", server.Url, strSqlServerConn);
            string text = app.WaitForList();
            Assert.Contains("2.sql.txt", text);
            Assert.DoesNotContain("1.sql.txt", text);
        }
    }
}
