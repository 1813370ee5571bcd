/*
 * Drives MainForm from tests and serves update files over HTTP. TestApp writes newupdate.xml into
 * a fresh temporary directory and runs the form on a background STA thread. Before the message
 * loop starts, it points the form's private strApplicationPath at that directory by reflection,
 * and it reads private controls and fields the same way. WaitFor polls for up to about thirty
 * seconds, closing any message box it finds and recording its text and the log shown at that
 * moment. FileServer answers each connection with one file from its root or a 404 and records
 * every request line. Parallel tests are switched off for the assembly, so WaitFor finds only the
 * current test's message boxes in Application.OpenForms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Update.Tests
{
    /// <summary>
    /// 在自己的 STA 线程上像 Program.Main 那样运行 MainForm，程序目录指向测试目录；
    /// 等待时记下并关闭弹出的消息框，记下消息框弹出时的日志。
    /// </summary>
    class TestApp : IDisposable
    {
        /// <summary>
        /// A new GUID per instance gives every test its own empty program directory.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "update-test-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Messages = new List<string>();
        public string Log = "";
        public MainForm Form;
        Thread thread;

        public TestApp()
        {
            Directory.CreateDirectory(Dir);
        }

        public void Write(string name, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Dir, name)));
            // Subdirectories in the relative name are created first. Text is written in gb2312,
            // the encoding that the version.xml declaration built in UpdateTests names.
            File.WriteAllText(Path.Combine(Dir, name), text, Encoding.GetEncoding("gb2312"));
        }

        public void Start(string strProID, string strUrl, string strSqlServerConn = null)
        {
            // Without a connection string the SqlServerConn element is left out altogether. The
            // values are inserted unescaped, so they must not contain XML special characters.
            Write("newupdate.xml", "<root><Url>" + strUrl + "</Url>" + (strSqlServerConn == null ? "" : "<SqlServerConn>" + strSqlServerConn + "</SqlServerConn>") + "</root>");
            Start(strProID);
        }

        public void Start(string strProID)
        {
            var ready = new ManualResetEvent(false);
            thread = new Thread(() =>
            {
                // The form is built on this thread so that its handle and message loop belong to
                // it. The path field is overwritten after the constructor but before
                // Application.Run. ready keeps Start from returning before Form is assigned.
                Form = new MainForm(strProID);
                Set("strApplicationPath", Dir);
                ready.Set();
                Application.Run(Form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread cannot keep the test process alive if a form never closes.
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
        }

        public object Get(string name)
        {
            // GetField gives null for an unknown name, so a misspelled field ends in a
            // NullReferenceException here.
            return typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public void Set(string name, object value)
        {
            typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, value);
        }

        /// <summary>
        /// The thread ends when Application.Run returns, that is, after the form has closed.
        /// </summary>
        public bool Closed => !thread.IsAlive;

        /// <summary>测试结束时在窗体自己的线程上关闭它，不留给下一个测试</summary>
        public void Dispose()
        {
            // Close must run on the form's own thread, hence Invoke. A form whose handle was never
            // created cannot be invoked and is skipped. Join waits at most 10 seconds.
            if (thread != null && thread.IsAlive && Form.IsHandleCreated) Form.Invoke((Action)Form.Close);
            thread?.Join(10000);
        }

        /// <summary>
        /// Reads the private richTextBox1 on the form's thread. Before the handle exists it returns
        /// an empty string, which WaitForList treats as no result yet.
        /// </summary>
        string Text => Form.IsHandleCreated ? (string)Form.Invoke((Func<string>)(() => ((RichTextBox)Get("richTextBox1")).Text)) : "";

        /// <summary>等到检查更新的结果显示出来</summary>
        public string WaitForList()
        {
            string text = "";
            Assert.True(WaitFor(() => (text = Text) != ""), "检查更新没有结果");
            return text;
        }

        public void ClickInstall()
        {
            // BeginInvoke does not wait for the click handler. If the handler shows a modal
            // message box, only WaitFor on the test thread can close it, and Invoke would block
            // the test thread until then.
            Form.BeginInvoke((Action)(() => ((Button)Get("button1")).PerformClick()));
        }

        public bool WaitFor(Func<bool> done)
        {
            // Up to 300 polls 100 ms apart, about 30 seconds in all.
            for (int i = 0; i < 300; i++)
            {
                // ToArray copies the list first, because closing a box changes
                // Application.OpenForms while it is being enumerated.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray())
                {
                    // The log is captured before the box is closed. If the form can no longer be
                    // invoked, the read fails and the previous Log is kept.
                    try { Log = Text; } catch (Exception) { }
                    // The text comes from a private field of the message box class, read by
                    // reflection.
                    Messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    box.Invoke((Action)box.Close);
                }
                if (done()) return true;
                Thread.Sleep(100);
            }
            return false;
        }
    }

    /// <summary>
    /// 在 127.0.0.1 上提供一个目录里的文件的 HTTP 服务器；也接受代理形式的请求（GET http://host/path）。
    /// 记下收到的请求行。
    /// </summary>
    class FileServer
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "update-server-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Requests = new List<string>();
        /// <summary>
        /// Port 0 gives a free port, read back through Port after Start.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public FileServer()
        {
            Directory.CreateDirectory(Root);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
        public string Url => "http://127.0.0.1:" + Port + "/";

        public void Write(string name, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, name)));
            File.WriteAllText(Path.Combine(Root, name), text, Encoding.GetEncoding("gb2312"));
        }

        void Serve()
        {
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string line = reader.ReadLine();
                    // Header lines are skipped until the blank line. Only the request line is
                    // used, and no request body is read.
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    lock (Requests) Requests.Add(line);
                    string target = line.Split(' ')[1];
                    // The path is unescaped and its leading slash removed, so Path.Combine keeps
                    // it under Root instead of treating it as rooted.
                    string file = Path.Combine(Root, Uri.UnescapeDataString(target.StartsWith("http") ? new Uri(target).AbsolutePath : target).TrimStart('/'));
                    byte[] body = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
                    // Content-Length plus Connection: close means each connection carries exactly
                    // one request and response.
                    byte[] head = Encoding.ASCII.GetBytes((File.Exists(file) ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found")
                        + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(body, 0, body.Length);
                }
            }
        }
    }
}
