/*
 * Tests MainForm's update check and install end to end through TestApp and FileServer, and also
 * calls its download, proxy and compression methods directly. Versions and Entry build version.xml
 * text: a root of File elements with Name, Path and Ver attributes and a description.
 * DataBaseTests imports them as well. Each end-to-end test writes the server-side and local files,
 * starts the form, and waits for the list or for the form to close. It then checks messages, log
 * text, files on disk and the local version.xml.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace Update.Tests
{
    public class UpdateTests
    {
        internal static string Versions(params string[] files)
        {
            // Entries are concatenated as given, with no XML escaping.
            return "<?xml version=\"1.0\" encoding=\"gb2312\"?><root>" + string.Concat(files) + "</root>";
        }

        internal static string Entry(string name, string path, string ver, string text = "说明")
        {
            return string.Format("<File Name=\"{0}\" Path=\"{1}\" Ver=\"{2}\">{3}</File>", name, path, ver, text);
        }

        [Fact]
        public void StartWithoutConfigFileShowsMessageAndCloses()
        {
            using var app = new TestApp();
            app.Start("");
            Assert.True(app.WaitFor(() => app.Closed));
            // The expected message joins the directory and file name with a backslash, whatever
            // the platform's separator.
            Assert.Equal(app.Dir + "\\newupdate.xml配置文件不存在！", app.Messages.Single());
        }

        [Fact]
        public void CheckListsNewerAndLocallyMissingFiles()
        {
            var server = new FileServer();
            // a.txt is newer on the server (1.1 against 1.0), and b.txt has the same version but
            // is missing from the local sub folder. c.txt matches in version and exists locally,
            // so the expected list holds only a and b.
            server.Write("version.xml", Versions(Entry("a.txt", "", "1.1", "新版本A"), Entry("b.txt", "sub", "1", "缺少B"), Entry("c.txt", "", "1")));
            using var app = new TestApp();
            app.Write("version.xml", Versions(Entry("a.txt", "", "1.0"), Entry("b.txt", "sub", "1"), Entry("c.txt", "", "1")));
            app.Write("c.txt", "C");
            app.Start("", server.Url);
            // Carriage returns are stripped before comparing, so only \n line breaks count.
            Assert.Equal("需要更新的文件列表：\n1、a.txt 需要更新\n    新版本A\n2、b.txt 需要更新\n    缺少B\n", app.WaitForList().Replace("\r", ""));
        }

        [Fact]
        public void CheckWithNothingNewerLeavesNothingToInstall()
        {
            var server = new FileServer();
            server.Write("version.xml", Versions(Entry("a.txt", "", "1")));
            using var app = new TestApp();
            app.Write("version.xml", Versions(Entry("a.txt", "", "1")));
            app.Write("a.txt", "A");
            app.Start("", server.Url);
            Assert.Equal("没有更新的版本下载", app.WaitForList());
            app.ClickInstall();
            // With nothing to install, the click must produce exactly one message box and no
            // download.
            Assert.True(app.WaitFor(() => app.Messages.Count > 0));
            Assert.Equal("没有文件更新！", app.Messages.Single());
        }

        [Fact]
        public void InstallCopiesAndUnzipsFilesKeepsFailedVersionAndRestartsMainProgram()
        {
            var server = new FileServer();
            server.Write("a.txt", "A2");
            server.Write("sub/b.txt", "B2");
            using (var gz = new GZipStream(File.Create(Path.Combine(server.Root, "c.txt.gz")), CompressionMode.Compress))
                gz.Write(new byte[] { (byte)'C', (byte)'2' }, 0, 2);
            server.Write("e.txt.gz", "not gzip");
            // The server offers a newer a, a missing b, a valid gzip c and a file e that is not
            // gzip. It also lists d at version 3 without serving it. The assertions expect d's
            // download to fail and its local version 2 to be kept, and e's entry to be dropped
            // after its decompression fails.
            server.Write("version.xml", Versions(Entry("a.txt", "", "1.1"), Entry("b.txt", "sub", "1"), Entry("c.txt.gz", "", "1"), Entry("d.txt", "", "3"), Entry("e.txt.gz", "", "1")));
            using var app = new TestApp();
            app.Write("version.xml", Versions(Entry("a.txt", "", "1.0"), Entry("d.txt", "", "2")));
            Directory.CreateDirectory(Path.Combine(app.Dir, "sub"));
            // RPI.exe is copied into the program directory, and the non-empty argument "1" below
            // is what the test expects to lead to RPI.exe being started again after the install.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RPI.exe"), Path.Combine(app.Dir, "RPI.exe"));
            app.Start("1", server.Url);
            app.WaitForList();
            app.ClickInstall();
            Assert.True(app.WaitFor(() => app.Closed));

            Assert.Equal(new[] { "更新完成！" }, app.Messages);
            Assert.Equal("A2", File.ReadAllText(Path.Combine(app.Dir, "a.txt")));
            Assert.Equal("B2", File.ReadAllText(Path.Combine(app.Dir, "sub", "b.txt")));
            Assert.Equal("C2", File.ReadAllText(Path.Combine(app.Dir, "c.txt")));
            // The downloaded .gz stays next to the extracted file.
            Assert.True(File.Exists(Path.Combine(app.Dir, "c.txt.gz")));
            Assert.False(File.Exists(Path.Combine(app.Dir, "d.txt")));
            Assert.Contains("文件：e.txt.gz 解压缩失败！", app.Log);
            Assert.False(File.Exists(Path.Combine(app.Dir, "e.txt")));
            var doc = new XmlDocument();
            doc.Load(Path.Combine(app.Dir, "version.xml"));
            Assert.Equal("1.1", doc.SelectSingleNode("/root/File[@Name='a.txt']/@Ver").Value);
            Assert.Equal("2", doc.SelectSingleNode("/root/File[@Name='d.txt']/@Ver").Value);
            Assert.Null(doc.SelectSingleNode("/root/File[@Name='e.txt.gz']"));

            // Looks for processes through /proc whose command line contains the test directory.
            // Exactly one, the restarted RPI.exe, must exist, and it is killed so it does not
            // outlive the test.
            var rpi = Directory.GetDirectories("/proc").Where(d => int.TryParse(Path.GetFileName(d), out _)).Select(d =>
            {
                try { return File.ReadAllText(d + "/cmdline").Contains(app.Dir) ? d : null; }
                catch (Exception) { return null; }
            }).Where(d => d != null).ToArray();
            Assert.Single(rpi);
            System.Diagnostics.Process.GetProcessById(int.Parse(Path.GetFileName(rpi[0]))).Kill();
        }

        [Fact]
        public void DownFileSavesServedFileAndGivesReasonForMissingOne()
        {
            var server = new FileServer();
            server.Write("a.txt", "A");
            var form = new MainForm("");
            string path = Path.Combine(server.Root, "saved.txt");
            string strErrMsg;
            Assert.True(form.DownFile(server.Url + "a.txt", path, out strErrMsg));
            Assert.Equal("A", File.ReadAllText(path));
            Assert.False(form.DownFile(server.Url + "none.txt", path, out strErrMsg));
            // A missing file makes DownFile return false with a reason that contains the HTTP
            // status 404.
            Assert.Contains("404", strErrMsg);
        }

        [Fact]
        public void CheckGoesThroughProxyInProxyServerXml()
        {
            var proxy = new FileServer();
            proxy.Write("version.xml", Versions(Entry("a.txt", "", "1")));
            using var app = new TestApp();
            // ProxyServer.xml points at the FileServer. The host updates.test is never resolved,
            // because the request goes to the proxy with the absolute URL, which FileServer
            // accepts.
            app.Write("ProxyServer.xml", "<root><ServerIP>127.0.0.1</ServerIP><Port>" + proxy.Port + "</Port><UserName></UserName><UserPwd></UserPwd></root>");
            app.Start("", "http://updates.test/");
            Assert.StartsWith("需要更新的文件列表", app.WaitForList());
            Assert.Contains("GET http://updates.test/version.xml HTTP/1.1", proxy.Requests);
        }

        [Fact]
        public void InternetProxyServerTakesHttpEntry()
        {
            using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            {
                rk.SetValue("ProxyEnable", 1);
                rk.SetValue("ProxyServer", "http=127.0.0.1:3128;https=127.0.0.1:3129");
                try
                {
                    Assert.Equal("127.0.0.1:3128", new MainForm("").ReadInternetProxyServer());
                }
                finally
                {
                    rk.DeleteValue("ProxyEnable");
                    rk.DeleteValue("ProxyServer");
                }
            }
        }

        [Fact]
        public void CompressedFileDecompressesByteForByte()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin");
            byte[] data = new byte[5000];
            // Seed 1 makes the 5000 random bytes the same on every run.
            new Random(1).NextBytes(data);
            File.WriteAllBytes(file, data);
            var form = new MainForm("");
            Assert.True(form.CompressFile(file));
            // The original is deleted first, so the bytes compared afterwards can only come from
            // decompressing file + ".gz".
            File.Delete(file);
            Assert.True(form.DeCompressFile(file + ".gz"));
            Assert.Equal(data, File.ReadAllBytes(file));
        }

        [Fact]
        public void CheckOrdersScriptsAscending()
        {
            var server = new FileServer();
            // Entries are listed out of order (3, 1, 2), and the form's private dt table must hold
            // them by FileName in ascending order.
            server.Write("version.xml", Versions(Entry("3.sql.txt", "", "1"), Entry("1.sql.txt", "", "1"), Entry("2.sql.txt", "", "1")));
            using var app = new TestApp();
            app.Start("", server.Url);
            app.WaitForList();
            Assert.Equal(new[] { "1.sql.txt", "2.sql.txt", "3.sql.txt" }, ((DataTable)app.Get("dt")).Rows.Cast<DataRow>().Select(r => (string)r["FileName"]));
        }
    }
}
