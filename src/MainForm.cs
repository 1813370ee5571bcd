/*
 * Checks an update server for newer program files and database scripts, then downloads and
 * installs them into the folder this executable runs from. Loading the form reads newupdate.xml
 * and starts a worker thread. That thread fetches the server's version.xml, compares each file
 * entry against the local version.xml and each script against the tbDataBaseManage table, and
 * fills the shared table dt with what is needed. The install button starts a second worker that
 * downloads every row of dt, runs scripts, unpacks .gz files, copies the rest over the installed
 * files and writes back a corrected version.xml. Worker threads reach the controls only through
 * the Invoke-based helpers, and the IsFileUpdate flag tells the timer whether to keep animating
 * the progress bar.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Xml;
using System.Reflection;
using System.Net;
using System.Text;
using Microsoft.Win32;

using ICSharpCode.SharpZipLib.GZip;
using System.Threading;
using System.Diagnostics;

namespace Update
{
    public partial class MainForm : Form
    {
        private string strExeFileName = "";
        private string strXmlFileName = "";
        private string strUpdatePath = "";
        //主程序的进程
        private string strProcessID = "";
        /// <summary>
        /// The {0} placeholder is filled once in the constructor with the application folder, so
        /// the Access file is looked up next to this executable; only the Access code paths read
        /// this string.
        /// </summary>
        private string strAccessConn = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0}\\epdmdb.mdb;Jet OLEDB:Database Password=YOUR_DB_PASSWORD";
        /// <summary>
        /// Filled from the optional SqlServerConn element of newupdate.xml. While it stays empty
        /// the record query returns null, so every SQL script on the server is treated as not yet
        /// applied, and running a script cannot open a connection.
        /// </summary>
        private string strSqlServerConn = "";
        //数据库更新的类型（1：access,2:sqlserver）
        private string strDataBaseUpdateType = "2";
        //存储数据库更新的记录
        private DataSet databaseupdateds = null;
        /// <summary>
        /// Shared between the worker threads and the UI timer: true means work is in progress and
        /// the bar keeps cycling. It starts true because the designer enables timer1, so the bar
        /// animates during the initial check; both workers set it false when they finish or fail.
        /// </summary>
        private bool IsFileUpdate = true;
        //存储服务器上面的文件的版本信息的表
        private DataTable dt = null;

        

        //存储更新服务器上面的文件存储的路径
        private string strUrl = "http://updates.example/LiveUpdate/NewRPI/";
        //存储要更新的文件下载到本地的路径
        private string strLocalPath = "";
        //存储代理服务器
        private string strProxyServer = "";
        //存储代理服务器认证用户名
        private string strProxyUserName = "";
        //存储代理服务器认证密码
        private string strProxyUserPwd = "";
        //存储本地机器上面的文件的版本信息的表
        private XmlDocument localhostdoc = null;
        //存储程序的当前路径
        private string strApplicationPath = "";
        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="strProID">主程序的句柄</param>
        public MainForm(string strProID)
        {
            // InitializeComponent has to run first because it creates the controls and the already
            // enabled timer that the rest of the form relies on.
            InitializeComponent();
            // Only tested for emptiness after a successful install, where a non-empty value makes
            // the updater start RPI.exe again before closing.
            strProcessID = strProID;

            // Every local path in the class (download folder, config files, version.xml, process
            // checks) is built from this directory, so it is resolved before the form loads.
            strApplicationPath = Assembly.GetExecutingAssembly().Location;
            strApplicationPath = Path.GetDirectoryName(strApplicationPath);
            strAccessConn = string.Format(strAccessConn, strApplicationPath);
        }

        /// <summary>
        /// 获得当前客户端的程序路径
        /// </summary>
        public string ApplicationPath
        {
            // Repeats the constructor's lookup only when the field is still empty, and caches the
            // result in that same field.
            get
            {
                if (strApplicationPath == "")
                {
                    strApplicationPath = Assembly.GetExecutingAssembly().Location;
                    strApplicationPath = Path.GetDirectoryName(strApplicationPath);
                }
                return strApplicationPath;
            }
        }

        /// <summary>
        /// 关闭
        /// </summary>
        private void CloseMainProcess()
        {
            // Matches both the process name and the full path of its main module,
            // case-insensitively, so an RPI process started from another folder is left alone; the
            // first match is killed and disposed, and the method returns at once.
            Process[] arrprocess = Process.GetProcesses();
            foreach (Process p in arrprocess)
            {
                if (string.Compare(p.ProcessName, "RPI", true) != 0) continue;
                if (string.Compare(p.MainModule.FileName, strApplicationPath + "\\RPI.exe", true) != 0) continue;
                {
                    p.Kill();
                    p.Dispose();
                    return;
                }
            }
        }
        /// <summary>
        /// 查找主进程
        /// </summary>
        /// <returns></returns>
        private Process ReadMainProcess()
        {
            // Same two-step match as CloseMainProcess, but for SGZZ.exe in the application folder,
            // and the process is returned instead of killed so the caller can ask the user first;
            // null means none is running.
            Process[] arrprocess = Process.GetProcesses();
            foreach (Process p in arrprocess)
            {
                if (string.Compare(p.ProcessName, "SGZZ", true) != 0) continue;
                if (string.Compare(p.MainModule.FileName, strApplicationPath + "\\SGZZ.exe", true) != 0) continue;
                return p;
            }
            return null;
        }

        /// <summary>
        /// 打开更新进程配置文件
        /// </summary>
        /// <returns></returns>
        private bool OpenXmlFile()
        {
            // The file is newupdate.xml beside the executable; both failure paths show a message
            // and close the form, and the false result lets Form1_Load stop before any worker
            // thread starts.
            XmlDocument xmldoc = null;
            string path = strApplicationPath + "\\newupdate.xml";
            if (!File.Exists(path))
            {
                MessageBox.Show(this, path + "配置文件不存在！", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                this.Close();
                return false;
            }

            xmldoc = new XmlDocument();
            try
            {
                xmldoc.Load(path);
                // The server base URL is taken from whichever element comes first under the root,
                // so it must be the first child; file names are appended to it directly, so it has
                // to end with a slash.
                strUrl = xmldoc.DocumentElement.FirstChild.InnerText;
                if (xmldoc.DocumentElement["SqlServerConn"] != null) strSqlServerConn = xmldoc.DocumentElement["SqlServerConn"].InnerText;
            }
            catch (Exception)
            {
                MessageBox.Show(this, path + "配置文件格式不对！", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                this.Close();
                return false;
            }
            return true;
        }

        /// <summary>
        /// 打开主进程
        /// </summary>
        /// <returns></returns>
        private bool OpenMainProcess()
        {
            // A missing RPI.exe is reported and returns false; the installer then returns without
            // asking the form to close, so the window stays open.
            string strFileName = strApplicationPath + "\\RPI.exe";
            if (!File.Exists(strFileName))
            {
                MessageBox.Show(this, "主程序不存在！", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            Process.Start(strFileName);
            return true;
        }

        /// <summary>
        /// 窗体加载时，检查更新状态
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            // Stops here when the configuration could not be read, because OpenXmlFile has already
            // started closing the form.
            if (!OpenXmlFile()) return;

            // The check runs on its own thread so network and database access do not freeze the
            // window; its results reach the controls through SetText.
            Thread thread = new Thread(new ThreadStart(InitDataShow));
            thread.Start();
            this.BringToFront();
        }

        

        /// <summary>
        /// 初始化加载数据
        /// </summary>
        private void InitDataShow()
        {
            string strErrorMsg = "";



            //定义一个临时文件夹
            strLocalPath = strApplicationPath + "\\DownLoad\\";
            // Downloads go to a DownLoad subfolder of the application folder; if it cannot be
            // created the check ends, and clearing IsFileUpdate stops the bar.
            if (!Directory.Exists(strLocalPath))
            {
                try
                {
                    Directory.CreateDirectory(strLocalPath);
                }
                catch (Exception)
                {
                    MessageBox.Show(null, "不能创建更新所需要的临时目录：" + strLocalPath + "！不能创建临时目录的可能是：当前用户没有权限导致的。", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    IsFileUpdate = false;
                    return;
                }
            }
            // 删除文件

            string[] arrfile = Directory.GetFiles(strLocalPath);
            if (arrfile != null && arrfile.Length > 0)
            {

                try
                {
                    // Every leftover file is deleted because DownLoadFile appends to an existing
                    // file as a resumed download; a stale partial file from an earlier run would
                    // otherwise be extended instead of replaced. Any failed delete aborts the
                    // whole check.
                    for (int i = arrfile.Length - 1; i >= 0; i--)
                    {
                        File.Delete(arrfile[i]);
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show(null, "不能删除更新所需要的临时目录：" + strLocalPath + "下面的临时文件！可能是当前用户没有权限或者是这些临时文件正在被使用。", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    IsFileUpdate = false;
                    return;
                }
            }

            // Fills the shared proxy fields from ProxyServer.xml; both this WebClient and the
            // later per-file requests read those fields.
            ReadProxyInfo();
            WebClient wc = new WebClient();
            if (strProxyServer != "")
            {
                wc.Proxy = new WebProxy(strProxyServer, true);
                if (strProxyUserName != "") wc.Proxy.Credentials = new NetworkCredential(strProxyUserName, strProxyUserPwd);
            }
            try
            {
                try
                {
                    // The server's version.xml is kept in the download folder; after the install
                    // it is adjusted by ModifyVersionFileInfo and copied over the local
                    // version.xml.
                    wc.DownloadFile(strUrl + "version.xml", strLocalPath + "version.xml");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(null, "下载远程服务器上的版本文件：version.xml 失败！\r\n原因：" + ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    IsFileUpdate = false;
                    return;
                }
            }
            finally
            {
                wc.Dispose();
            }

            //打开下载的文件进行查询
            XmlDocument serverdoc = new XmlDocument();
            try
            {
                serverdoc.Load(strLocalPath + "version.xml");
            }
            catch (Exception)
            {
                MessageBox.Show(null, "远程服务器上的：version.xml 不是一个有效的xml文档！", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                IsFileUpdate = false;
                return;
            }
            //打开本地文件进行查询

            localhostdoc = new XmlDocument();
            // A missing or unreadable local version.xml is replaced by an empty root element, so
            // no file has a local version and every non-script entry is listed as needed.
            if (File.Exists(strApplicationPath + "\\version.xml"))
            {
                try
                {
                    localhostdoc.Load(strApplicationPath + "\\version.xml");
                }
                catch (Exception)
                {
                    localhostdoc.InnerXml = "<?xml version=\"1.0\" encoding=\"gb2312\"?><root ID=\"0\"></root>";
                }
            }
            else
            {
                localhostdoc.InnerXml = "<?xml version=\"1.0\" encoding=\"gb2312\"?><root ID=\"0\"></root>";
            }

            // A null result, from an empty connection string or a failed query, leaves
            // databaseupdateds null, and the script branch below then marks every .sql.txt entry
            // as needed.
            databaseupdateds = ReadDataBaseUpdateInfoForSqlServerDataSet(out strErrorMsg);
            // dt is the work list handed to DownLoadFileForServer: one row per file to fetch,
            // holding its server subfolder, its name and whether it is a database script.
            dt = new DataTable();
            dt.Columns.Add("Path", typeof(System.String));
            dt.Columns.Add("FileName", typeof(System.String));
            dt.Columns.Add("IsSqlFile", typeof(Boolean));
            bool IsNeedDown = false;
            DataRow dr = null;
            XmlNode xmlnode2 = null;
            string fileName = "";
            DataRow[] arrdataR = null;
            string mmsg = "";
            int ii = 0;
            int jj = 0;
            // Each child of the server root must carry Name and Path attributes, and non-script
            // entries also a Ver attribute; the element's inner text is shown to the user as the
            // change description.
            foreach (XmlNode xmlnode in serverdoc.DocumentElement.ChildNodes)
            {
                IsNeedDown = false;
                //是数据库文件
                if (xmlnode.Attributes.GetNamedItem("Name").InnerText.ToLower().EndsWith(".sql.txt"))
                {
                    // Names ending in .sql.txt are database scripts, judged only by whether
                    // tbDataBaseManage already holds a row with that exact file name; a match
                    // skips the entry entirely, with no version comparison.
                    if (databaseupdateds != null)
                        arrdataR = databaseupdateds.Tables[0].Select(string.Format("SqlFileName='{0}'", xmlnode.Attributes.GetNamedItem("Name").InnerText));
                    else arrdataR = null;
                    if (arrdataR != null && arrdataR.Length > 0)
                    {
                        IsNeedDown = false;
                        continue;
                    }
                    IsNeedDown = true;
                }
                else
                {
                    // Other files are looked up in the local version.xml by the same Name
                    // attribute.
                    xmlnode2 = localhostdoc.SelectSingleNode(string.Format("/root/File[@Name='{0}']", xmlnode.Attributes.GetNamedItem("Name").InnerText));
                    // The file counts as current only when the local entry exists with a Ver that
                    // parses to a number at least the server's, for example local 2.1 against
                    // server 2.0; even then a missing installed file forces a download. Ver values
                    // must parse as floats in the current culture, or float.Parse throws.
                    if (xmlnode2 != null && xmlnode2.Attributes.GetNamedItem("Ver") != null
                        && float.Parse(xmlnode2.Attributes.GetNamedItem("Ver").InnerText) >= float.Parse(xmlnode.Attributes.GetNamedItem("Ver").InnerText))
                    {
                        //判断在服务器上文件对应的版本在本地是否存在或则版本小于服务器上面的版本
                        if (xmlnode.Attributes.GetNamedItem("Path").InnerText.Trim() == "")
                            fileName = strApplicationPath + "\\" + xmlnode.Attributes.GetNamedItem("Name").InnerText.Trim();
                        else fileName = strApplicationPath + string.Format("\\{0}\\", xmlnode.Attributes.GetNamedItem("Path").InnerText.Trim()) + xmlnode.Attributes.GetNamedItem("Name").InnerText.Trim();
                        // The installed path checked here is the application folder, plus the Path
                        // subfolder when it is non-empty, plus the file name.
                        if (!File.Exists(fileName)) IsNeedDown = true;
                    }
                    else
                    {
                        IsNeedDown = true;
                    }
                }
                if (IsNeedDown)
                {
                    string strEntryName = xmlnode.Attributes.GetNamedItem("Name").InnerText.Trim();
                    string strEntryPath = xmlnode.Attributes.GetNamedItem("Path").InnerText.Trim();
                    string strEntryDir = strEntryPath != "" ? "\\" + strEntryPath + "\\" : "\\";
                    // Both the download target and the install target are resolved and must stay
                    // inside their base folders; an entry whose Name or Path climbs out with
                    // segments such as ".." is dropped without a message and never appears in the
                    // list.
                    if (!IsInsideFolder(strLocalPath, strLocalPath + strEntryName)
                        || !IsInsideFolder(strApplicationPath, strApplicationPath + strEntryDir + strEntryName))
                    {
                        continue;
                    }
                    // ii numbers only entries that passed the folder check, and each numbered
                    // entry also gets a dt row, so the shown list and dt stay the same length.
                    ii++;
                    mmsg += ii.ToString() + "、" + xmlnode.Attributes.GetNamedItem("Name").InnerText.Trim() + " 需要更新\r\n";
                    mmsg += "    " + xmlnode.InnerText + "\r\n";
                    dr = dt.NewRow();
                    dr["FileName"] = xmlnode.Attributes.GetNamedItem("Name").InnerText.Trim();
                    dr["Path"] = xmlnode.Attributes.GetNamedItem("Path").InnerText.Trim();
                    dr["IsSqlFile"] = ((string)dr["FileName"]).ToLower().EndsWith(".sql.txt");
                    // Script rows are inserted in ascending order of the integer before
                    // ".sql.txt", so they later execute in that order whatever order the server
                    // lists them in; other rows are appended. The prefix must parse as an integer.
                    if (((string)dr["FileName"]).ToLower().EndsWith(".sql.txt"))
                    {
                        jj = -2;
                        // jj ends as the index after which the new script goes, and -2 means no
                        // script row was seen; the scan skips non-script rows and stops at the
                        // first script whose number is at least the new one.
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            if (!((string)dt.Rows[i]["FileName"]).ToLower().EndsWith(".sql.txt"))
                            {
                                continue;
                            }
                            // The 8 characters removed are ".sql.txt", leaving just the numeric
                            // prefix on both sides.
                            if (int.Parse(((string)dr["FileName"]).Substring(0, ((string)dr["FileName"]).Length - 8)) <=
                                int.Parse(((string)dt.Rows[i]["FileName"]).Substring(0, ((string)dt.Rows[i]["FileName"]).Length - 8)))
                            {
                                // Example with rows [a.dll, 3.sql.txt, 7.sql.txt] and a new
                                // 5.sql.txt: row 1 gives 5 > 3 so jj = 1, row 2 gives 5 <= 7 so jj
                                // stays 1 and the loop stops, and the row goes in at index 2. A
                                // new 1.sql.txt stops at row 1 with jj = 0 and goes to index 1.
                                jj = i - 1;
                                break;
                            }
                            else
                            {
                                // A larger number moves the insertion point past this script; if
                                // every script is smaller, jj ends at the last script's index.
                                jj = i;
                            }
                        }
                        // -2 after the loop means dt has no script rows yet, so the row is simply
                        // appended.
                        if (jj == -2)
                        {
                            dt.Rows.Add(dr);
                        }
                        else
                        {
                            //如果jj+1大于原来表的行数，从下一行开始复制记录出现异常
                            if (jj + 1 >= dt.Rows.Count)
                            {
                                // jj + 1 at or past the row count means the new script is the
                                // largest so far and sits after the last row, so it goes to the
                                // end.
                                dt.Rows.Add(dr);
                            }
                            else dt.Rows.InsertAt(dr, jj + 1);
                        }
                    }
                    else
                    {
                        dt.Rows.Add(dr);
                    }
                }
            }
            //判断是否需要更新

            if (mmsg != "")
                mmsg = "需要更新的文件列表：\r\n" + mmsg;
            else mmsg = "没有更新的版本下载";
            //“更新文件列表”
            SetText(mmsg);
            // Clearing the flag lets the next timer tick reset the bar and stop the timer; the
            // work list stays in dt for the install button.
            IsFileUpdate = false;
        }

        /// <summary>
        /// 判断目标路径是否位于指定目录之内
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string target)
        {
            // GetFullPath collapses "." and ".." segments before the prefix test, and the base
            // gets a trailing separator so a sibling such as "AppOld" cannot pass as inside "App".
            // Example: base "C:\App\DownLoad\" and target "C:\App\DownLoad\..\x.dll" resolve to
            // "C:\App\x.dll", which does not start with the base, so false. A path GetFullPath
            // rejects also counts as outside.
            try
            {
                string basePath = Path.GetFullPath(baseFolder);
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    basePath += Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(target);
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 读取IE的代理服务器
        /// </summary>
        /// <returns></returns>
        public string ReadInternetProxyServer()
        {
            // Reads the per-user Internet Settings key. Lookup continues only when ProxyEnable
            // reads as 1, and a missing value defaults to 1.
            string proxyServerUrl = "";
            Object ojbProxyserver = null;
            string keyName = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
            RegistryKey rk = Registry.CurrentUser;
            RegistryKey rkOpen = rk.OpenSubKey(keyName, false);
            Object ojbIsUsedProxy = rkOpen.GetValue("ProxyEnable", 1);
            if (ojbIsUsedProxy.ToString() == "1")
            {
                ojbProxyserver = rkOpen.GetValue("ProxyServer");
                if (ojbProxyserver != null)
                {
                    // A single value such as "host:8080" is used as is; a per-protocol list such
                    // as "http=host:8080;https=host:8443" yields the text after the first entry
                    // containing "http=", and an empty string when no entry has one.
                    string[] arrProxyServer = ojbProxyserver.ToString().Split(';');
                    if (arrProxyServer == null || arrProxyServer.Length <= 1) proxyServerUrl = ojbProxyserver.ToString();
                    else
                    {
                        for (int i = 0; i < arrProxyServer.Length; i++)
                        {
                            if (arrProxyServer[i].ToLower().IndexOf("http=") >= 0)
                            {
                                proxyServerUrl = arrProxyServer[i].Substring(5);
                                break;
                            }
                        }
                    }
                }
            }

            rkOpen.Close();
            rk.Close();
            return proxyServerUrl;
        }
        private void panel1_SizeChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Runs every 500 ms while enabled. While IsFileUpdate is true the bar steps by 10, clamps
        /// at Maximum, and the tick after it is full wraps it to 0, so with the default Maximum of
        /// 100 one sweep takes about five seconds; it shows activity, not real progress. Once the
        /// flag is false the bar is reset and the timer stops.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            //更新进度条
            if (!IsFileUpdate)
            {
                //是否更新完毕
                this.progressBar1.Value = 0;
                timer1.Stop();
            }
            else
            {
                if (progressBar1.Value < progressBar1.Maximum)
                {
                    if (progressBar1.Value + 10 < progressBar1.Maximum) progressBar1.Value += 10;
                    else progressBar1.Value = progressBar1.Maximum;
                }
                else
                {
                    progressBar1.Value = 0;
                }
            }
        }

        private void button1_Click_1(object sender, EventArgs e)
        {
            // dt is null until InitDataShow reaches its table-building step and empty when nothing
            // needs updating; in both cases there is nothing to install.
            if (dt == null || dt.Rows.Count <= 0)
            {
                MessageBox.Show(null, "没有文件更新！", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            //关闭主程序
            CloseMainProcess();

            label1.Text = "下载更新：";
            this.Cursor = Cursors.WaitCursor;
            // Re-arming the flag and restarting the timer makes the bar cycle again during the
            // install, since the initial check stopped the timer.
            IsFileUpdate = true;
            this.progressBar1.Value = 10;
            button1.Enabled = false;


            timer1.Enabled = true;
            timer1.Start();

            // As a background thread it does not keep the process alive once the form closes; it
            // owns the rest of the install and re-enables button1 through SetDownLoadLog3 when it
            // ends.
            Thread thread = new Thread(new ThreadStart(DownLoadFileForServer));
            // 将线程设置为后台线程
            thread.IsBackground = true;
            // 启动线程
            thread.Start();

        }

        /// <summary>
        /// 下载文件
        /// </summary>
        private void DownLoadFileForServer()
        {
            // Works in three phases: download every dt row into the download folder, ask before
            // stopping SGZZ if it is running, then install each row and write the adjusted
            // version.xml. lstFile collects names that failed to download or unpack; those are
            // skipped on install and keep their old version entries.
            bool IsOK = false;
            string strErrMsg = "";
            string strFileName = "";
            string strPath = "";

            FileInfo finfo = null;
            List<string> lstFile = new List<string>();
            WebClient wc = new WebClient();
            if (strProxyServer != "")
            {
                wc.Proxy = new WebProxy(strProxyServer, true);
                if (strProxyUserName != "") wc.Proxy.Credentials = new NetworkCredential(strProxyUserName, strProxyUserPwd);
            }
            try
            {
                foreach (DataRow dr in dt.Rows)
                {
                    strFileName = dr["FileName"].ToString();
                    SetDownLoadLog("\r\n" + string.Format("正在下载文件：{0} ......", strFileName));
                    System.Threading.Thread.Sleep(5);
                    strPath = dr["Path"].ToString();
                    if (strPath != "") strPath = strPath + "/";

                    IsOK = false;
                    //重复协议,看是否下载成功
                    for (int i = 1; i <= 3; i++)
                    {
                        // Up to three attempts per file; because DownLoadFile resumes from
                        // whatever a failed attempt left on disk, later attempts continue the
                        // partial file instead of restarting it. strErrMsg keeps the last
                        // attempt's error.
                        IsOK = DownLoadFile(strUrl + strPath + strFileName, strLocalPath + strFileName, out strErrMsg);
                        if (IsOK) break;
                    }
                    if (IsOK) SetDownLoadLog("\r\n" + string.Format("文件：{0} 下载完成", strFileName));
                    else
                    {
                        lstFile.Add(strFileName);
                        SetDownLoadLog("\r\n" + string.Format("文件：{0} 下载失败：\r\n{1}", strFileName, strErrMsg));
                    }
                }


                // The root ID is set to 1 and the local version.xml saved before anything is
                // installed, which ensures the file ModifyVersionFileInfo loads exists even when
                // none was present before.
                localhostdoc.DocumentElement.SetAttribute("ID", "1");
                localhostdoc.Save(strApplicationPath + "\\version.xml");

                //停止主程序
                Process pro = ReadMainProcess();
                // If SGZZ.exe is running from the application folder, the user must confirm before
                // it is killed; answering No returns before anything is copied, leaving the
                // downloads in place, while the finally block still restores the cursor and
                // button. The 500 ms pause gives the killed process time to exit.
                if (pro != null)
                {
                    if (
                        MessageBox.Show(null, "现在要安装更新后的系统吗？如果要安装，系统将自动关闭？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) ==
                        DialogResult.Yes)
                    {
                        //停止主程序
                        try
                        {
                            pro.Kill();
                            pro.Dispose();
                            System.Threading.Thread.Sleep(500);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    else
                    {
                        return;
                    }
                }

                //删除下载失败的文件
                foreach (string strT in lstFile)
                {
                    // Partial files left by failed downloads are removed; their rows are skipped
                    // in the copy loop below.
                    if (File.Exists(strLocalPath + strT))
                        File.Delete(strLocalPath + strT);
                }
                //复制文件到当前目录下

                SetDownLoadLog2("安装更新：");
                SetDownLoadLog("\r\n开始复制文件，请稍候......");
                bool IsWithZip = false;
                string fileZiplName = "";
                //复制文件
                foreach (DataRow dr in dt.Rows)
                {
                    strFileName = dr["FileName"].ToString();

                    fileZiplName = strFileName;
                    IsWithZip = false;
                    // For "a.dll.gz", fileZiplName becomes "a.dll", the name DeCompressFile writes
                    // beside the archive.
                    if (Path.GetExtension(strFileName).ToUpper() == ".GZ")
                    {
                        fileZiplName = Path.GetFileNameWithoutExtension(strFileName);
                        IsWithZip = true;
                    }

                    // Rows that failed are skipped, and so are update.exe and update2.exe, which
                    // stay in the download folder instead of being copied over the installed
                    // files.
                    if (lstFile.Contains(strFileName)) continue;
                    if (string.Compare(strFileName, "update.exe", true) == 0) continue;
                    if (string.Compare(strFileName, "update2.exe", true) == 0) continue;
                    SetDownLoadLog("\r\n" + string.Format("正在复制文件：{0} ......", strFileName));
                    System.Threading.Thread.Sleep(5);

                    strPath = dr["Path"].ToString();

                    // Path becomes "\sub\" or just "\" so it fits between the application folder
                    // and the file name.
                    if (strPath != "") strPath = "\\" + strPath + "\\";
                    else strPath = "\\";

                    if (File.Exists(strApplicationPath + strPath + strFileName))
                    {
                        // File.Copy with overwrite fails on a read-only destination, so a
                        // read-only installed file first has its attributes replaced by Archive
                        // alone.
                        if ((File.GetAttributes(strApplicationPath + strPath + strFileName) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        {
                            finfo = new FileInfo(strApplicationPath + strPath + strFileName);
                            finfo.Attributes = FileAttributes.Archive;
                            finfo = null;
                        }

                    }

                    // Scripts are executed against SQL Server rather than copied. A failing script
                    // is logged and skipped without joining lstFile; its rolled-back transaction
                    // leaves no tbDataBaseManage record, so the next check lists it again.
                    if ((bool)dr["IsSqlFile"])
                    {
                        IsOK = true;
                        SetDownLoadLog("\r\n" + string.Format("开始执行数据库脚本文件：{0}...", strFileName));
                        IsOK = InsertDataBaseUpdateSqlForSqlServer(strFileName, out strErrMsg);
                        if (!IsOK)
                            SetDownLoadLog("\r\n" + string.Format("执行数据库脚本文件：{0} 更新数据库失败！\r\n失败原因：{1}", strFileName, strErrMsg));
                        else SetDownLoadLog("\r\n" + string.Format("执行数据库脚本文件：{0} 更新数据库成功！", strFileName));
                        if (!IsOK)
                            continue;
                    }
                    else
                    {
                        //先解压文件，再拷贝文件
                        if (IsWithZip)
                        {
                            SetDownLoadLog("\r\n" + string.Format("正在解压缩文件：{0}......", strFileName));
                            // An archive that fails to unpack is added to lstFile, so its version
                            // entry is reverted like a failed download.
                            if (!DeCompressFile(strLocalPath + strFileName))
                            {
                                lstFile.Add(strFileName);
                                SetDownLoadLog("\r\n" + string.Format("文件：{0} 解压缩失败！", strFileName));
                                continue;
                            }
                            SetDownLoadLog("\r\n" + string.Format("文件：{0} 解压缩完成", strFileName));

                            // Both the archive and the unpacked file are copied into the target
                            // folder; if the unpacked file is absent, nothing is copied for this
                            // row.
                            if (File.Exists(strLocalPath + fileZiplName))
                            {
                                SetDownLoadLog("\r\n" + string.Format("正在复制文件：{0} ......", fileZiplName));
                                System.Threading.Thread.Sleep(5);
                                File.Copy(strLocalPath + strFileName,
                                          strApplicationPath + strPath + strFileName,
                                          true);
                                File.Copy(strLocalPath + fileZiplName,
                                          strApplicationPath + strPath + fileZiplName,
                                          true);
                                SetDownLoadLog("\r\n" + string.Format("文件：{0} 复制完成", fileZiplName));
                            }
                        }
                        else
                        {
                            SetDownLoadLog("\r\n" + string.Format("正在复制文件：{0} ......", strFileName));
                            System.Threading.Thread.Sleep(5);
                            // The target subfolder must already exist, or File.Copy throws and the
                            // whole install ends in the catch below.
                            File.Copy(strLocalPath + strFileName,
                                      strApplicationPath + strPath + strFileName,
                                      true);
                            SetDownLoadLog("\r\n" + string.Format("文件：{0} 复制完成", strFileName));
                        }
                    }
                }
                //修改版本文件

                if (ModifyVersionFileInfo(lstFile, strLocalPath, strApplicationPath))
                {
                    // The adjusted server version.xml replaces the local one only when
                    // ModifyVersionFileInfo succeeds; otherwise the local file keeps what was
                    // saved before installing.
                    SetDownLoadLog("\r\n正在复制文件：version.xml ......");
                    System.Threading.Thread.Sleep(5);
                    File.Copy(strLocalPath + "version.xml",
                                              strApplicationPath + "\\version.xml", true);
                    SetDownLoadLog("\r\n文件：version.xml 复制完成");
                }

                System.Threading.Thread.Sleep(5);
                SetDownLoadLog("\r\n更新完成，将重新启动应用系统。");
                System.Threading.Thread.Sleep(5);
                IsFileUpdate = false;


                MessageBox.Show(null, "更新完成！", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

                //重新启动应用程序
                if (strProcessID != "")
                {
                    // A non-empty strProcessID starts RPI.exe again before the form is asked to
                    // close.
                    if (!OpenMainProcess()) return;
                }
                // "2" asks the UI thread to close the form, which ends the application through
                // MainForm_FormClosed.
                SetDownLoadLog3("2");
            }
            catch (Exception ex)
            {

                // Any exception in the download, prompt, copy or version steps ends the install
                // with this message; files already copied stay where they are.
                MessageBox.Show(null, "安装更新失败！\r\n原因：" + ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            finally
            {
                wc.Dispose();
                // Runs on every exit path, including the early returns: the flag stops the timer,
                // and "1" restores the cursor and re-enables button1.
                IsFileUpdate = false;
                SetDownLoadLog3("1");
            }
        }


        /// <summary>
        /// Corrects the server's version.xml in the download folder before it is copied over the
        /// local one, so files in list are not recorded at the new version. Example: a failed a.dll
        /// with server Ver 3 and local Ver 2 is set back to 2, and a failed file with no local
        /// entry is removed, so the next check lists both again. An empty list returns true with
        /// the file unchanged; any XML error returns false.
        /// </summary>
        private bool ModifyVersionFileInfo(List<string> list, string strLocalPath, string strApplicationPath)
        {
            if (list.Count <= 0) return true;
            XmlDocument xmldoc = new XmlDocument();
            XmlDocument xmldoc2 = new XmlDocument();
            XmlNode xRowNode = null;
            string strOldVer = "";

            try
            {
                xmldoc.Load(strLocalPath + "version.xml");
                // This is the local version.xml that DownLoadFileForServer saved just before
                // installing, so it still holds the pre-install versions.
                xmldoc2.Load(strApplicationPath + "\\version.xml");

                foreach (string strT in list)
                {
                    strOldVer = "";
                    xRowNode = xmldoc2.SelectSingleNode(string.Format("/root/File[@Name='{0}']", strT));
                    if (xRowNode != null) strOldVer = xRowNode.Attributes.GetNamedItem("Ver").InnerText;
                    xRowNode = xmldoc.SelectSingleNode(string.Format("/root/File[@Name='{0}']", strT));
                    if (xRowNode != null)
                    {
                        //移除本地没有的节点
                        if (strOldVer == "")
                            xmldoc.DocumentElement.RemoveChild(xRowNode);
                        else xRowNode.Attributes.GetNamedItem("Ver").InnerText = strOldVer;
                    }

                }
                // Saved over the downloaded copy, which the caller then copies to the application
                // folder.
                xmldoc.Save(strLocalPath + "version.xml");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Appends to the log box and scrolls to the end. From a worker thread, Invoke re-enters
        /// this method on the UI thread and blocks until it has run, so log lines appear in call
        /// order.
        /// </summary>
        private void SetDownLoadLog(string strText)
        {
            if (this.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(SetDownLoadLog);
                this.Invoke(d, new object[] { strText });
            }
            else
            {
                this.richTextBox1.AppendText(strText);
                this.richTextBox1.ScrollToCaret();
            }
        }
        /// <summary>
        /// Same marshalling as SetDownLoadLog, but replaces the caption of label1.
        /// </summary>
        private void SetDownLoadLog2(string strText)
        {
            if (this.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(SetDownLoadLog2);
                this.Invoke(d, new object[] { strText });
            }
            else
            {
                this.label1.Text = strText;
            }
        }

        /// <summary>
        /// A small command channel for worker threads: "1" restores the default cursor and enables
        /// button1, "2" closes the form, and any other text does nothing.
        /// </summary>
        private void SetDownLoadLog3(string strText)
        {
            if (this.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(SetDownLoadLog3);
                this.Invoke(d, new object[] { strText });
            }
            else
            {
                if (strText == "1")
                {
                    this.Cursor = Cursors.Default;
                    button1.Enabled = true;
                }
                else if (strText == "2")
                {
                    Close();
                }
            }
        }

        private void webclient_DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {

        }

        //对文本框进行赋值的委托
        private delegate void SetTextCallback(string text);
        //将文本框文本赋值
        private void SetText(string text)
        {
            // Unlike SetDownLoadLog, this replaces the whole log text; InitDataShow uses it once
            // to show the list of needed files.
            if (this.richTextBox1.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(SetText);
                this.Invoke(d, new object[] { text });
            }
            else
            {
                this.richTextBox1.Text = text;
            }
        }

        /// <summary>
        /// Closing the form runs MainForm_FormClosed, which ends the application.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            //取消下载文件
            this.Close();
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Stops the progress timer and releases the work list and script records, then calls
            // Application.Exit so the message loop ends with this form.
            timer1.Stop();
            timer1.Enabled = false;
            if (dt != null) dt.Dispose();
            if (databaseupdateds != null)
                databaseupdateds.Dispose();

            Application.Exit();
        }

        /// <summary>
        /// 下载文件
        /// url下载文件的完全限定路径;LocalPath指定存储到本地的完全路径
        /// </summary>
        /// <param name="url"></param>
        /// <param name="LocalPath"></param>
        /// <param name="strErrMsg"></param>
        /// <returns></returns>
        public bool DownFile(string url, string LocalPath, out string strErrMsg)
        {
            // Plain download without resume: FileMode.Create truncates any existing file, the body
            // is copied in 1 KB chunks until ContentLength bytes are counted or the stream ends,
            // and any error returns false with the message in strErrMsg. The request times out
            // after 60 seconds and uses the same proxy fields as DownLoadFile.
            strErrMsg = "";
            Uri u = null;
            HttpWebRequest Myrq = null;
            HttpWebResponse myrp = null;
            Stream st = null;
            FileStream so = null;
            byte[] by = null;
            long total_bytes_to_dl = 0;
            long totalDownloadedByte = 0;
            try
            {
                u = new Uri(url);
                Myrq = (HttpWebRequest)WebRequest.Create(u);

                if (strProxyServer != "")
                {
                    Myrq.Proxy = new WebProxy(strProxyServer, true);
                    if (strProxyUserName != "") Myrq.Proxy.Credentials = new NetworkCredential(strProxyUserName, strProxyUserPwd);
                }
                Myrq.Timeout = 60000;
                Myrq.Method = "GET";
                Myrq.ContentType = "application/x-www-form-urlencoded";
                myrp = (HttpWebResponse)Myrq.GetResponse();
                st = myrp.GetResponseStream();
                so = new System.IO.FileStream(LocalPath, System.IO.FileMode.Create, FileAccess.Write);
                totalDownloadedByte = 0;
                total_bytes_to_dl = myrp.ContentLength;
                while (totalDownloadedByte < total_bytes_to_dl)
                {
                    by = new System.Byte[1024];
                    int readSize = st.Read(by, 0, by.Length);
                    if (readSize <= 0) break;
                    totalDownloadedByte += readSize;
                    so.Write(by, 0, readSize);
                    this.Invalidate();
                    System.Threading.Thread.Sleep(5);
                }
                return true;
            }
            catch (Exception ex)
            {
                strErrMsg = ex.Message;
                return false;
            }
            finally
            {
                // The finally block closes the file, response stream and response on every path,
                // including after the return true above.
                if (so != null)
                {
                    so.Flush();
                    so.Dispose();
                }
                if (st != null)
                {
                    st.Close();
                    st.Dispose();

                }
                if (myrp != null) myrp.Close();
                Myrq = null;
                myrp = null;
                st = null;
                so = null;
                by = null;
                u = null;

            }
        }

        /// <summary>
        /// 从配置文件中读取代理服务器
        /// </summary>
        private void ReadProxyInfo()
        {
            // Reads ProxyServer.xml beside the executable when present. The proxy becomes
            // "ServerIP:Port" only when both are non-empty, so "proxyhost" and "8080" give
            // "proxyhost:8080". A missing element throws and is swallowed, leaving whatever fields
            // were already set.
            XmlDocument xmldoc = null;
            string path = strApplicationPath + "\\ProxyServer.xml";
            string strServerIP = "";
            string strPort = "";

            if (!File.Exists(path)) return;
            xmldoc = new XmlDocument();
            try
            {
                xmldoc.Load(path);
                strServerIP = xmldoc.DocumentElement["ServerIP"].InnerText;
                strPort = xmldoc.DocumentElement["Port"].InnerText;
                if (strServerIP != "" && strPort != "") strProxyServer = strServerIP + ":" + strPort;
                strProxyUserName = xmldoc.DocumentElement["UserName"].InnerText;
                strProxyUserPwd = xmldoc.DocumentElement["UserPwd"].InnerText;
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                xmldoc = null;
            }
        }

        /// <summary>
        /// 读取脚本文件的内容
        /// </summary>
        /// <param name="strFileName"></param>
        /// <param name="strErrMsg"></param>
        /// <returns></returns>
        private string ReadSqlFileContent(string strFileName, out string strErrMsg)
        {
            // Reads a downloaded script from the download folder as one string decoded with the
            // system default encoding; null means missing or unreadable, and strErrMsg says which.
            strErrMsg = "";
            FileStream fs = null;
            byte[] buffer = null;
            if (!File.Exists(strLocalPath + strFileName))
            {
                strErrMsg = string.Format("数据库更新脚本文件：{0} 不存在！", strFileName);
                return null;
            }

            try
            {
                fs = new FileStream(strLocalPath + strFileName, FileMode.Open, FileAccess.Read);
                buffer = new byte[fs.Length];
                fs.Read(buffer, 0, buffer.Length);

                return System.Text.Encoding.Default.GetString(buffer);
            }
            catch (Exception ex)
            {
                strErrMsg = string.Format("读取数据库更新脚本文件：{0} 内容失败！{1}", strFileName, ex.Message);
                return null;
            }
            finally
            {

                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
                fs = null;
                buffer = null;
            }
        }

        /// <summary>
        /// 从Access数据库中读取代理服务器
        /// </summary>
        private bool ReadProxyInfoForAccess(out string strErrMsg)
        {
            // Loads proxy settings from tbP2pProxyServer in the Access database. Each row
            // overwrites user name and password, and the server only when both IP and port are
            // set, so with several rows the last qualifying row wins; no rows still returns true
            // with the fields unchanged.
            strErrMsg = "";
            OleDbConnection conn = null;
            OleDbDataReader dr = null;
            OleDbCommand comand = null;
            string strServerIP;
            string strPort;

            try
            {
                conn = new OleDbConnection(strAccessConn);
                conn.Open();
                comand = new OleDbCommand("select * from tbP2pProxyServer", conn);
                dr = comand.ExecuteReader();
                while (dr.Read())
                {
                    strServerIP = dr["ServerIP"].ToString();
                    strPort = dr["Port"].ToString();
                    strProxyUserName = dr["UserName"].ToString();
                    strProxyUserPwd = dr["UserPwd"].ToString();
                    if (strServerIP != "" && strPort != "") strProxyServer = strServerIP + ":" + strPort;
                }
                dr.Close();
                dr.Dispose();
                dr = null;
                return true;
            }
            catch (Exception ex)
            {
                strErrMsg = ex.Message;
                return false;
            }
            finally
            {

                if (dr != null)
                {
                    dr.Close();
                    dr.Dispose();
                }
                if (comand != null) comand.Dispose();
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open) conn.Close();
                    conn.Dispose();
                }

                conn = null;
                comand = null;
                dr = null;
            }
        }

        /// <summary>
        /// 从sqlserver数据库中读取代理服务器
        /// </summary>
        private bool ReadProxyInfoForSql(out string strErrMsg)
        {
            // Same reading of tbP2pProxyServer as the Access version, over the SQL Server
            // connection string from newupdate.xml.
            strErrMsg = "";
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand comand = null;
            string strServerIP;
            string strPort;

            try
            {
                conn = new SqlConnection(strSqlServerConn);
                conn.Open();
                comand = new SqlCommand("select * from tbP2pProxyServer", conn);
                dr = comand.ExecuteReader();
                while (dr.Read())
                {
                    strServerIP = dr["ServerIP"].ToString();
                    strPort = dr["Port"].ToString();
                    strProxyUserName = dr["UserName"].ToString();
                    strProxyUserPwd = dr["UserPwd"].ToString();
                    if (strServerIP != "" && strPort != "") strProxyServer = strServerIP + ":" + strPort;
                }
                dr.Close();
                dr.Dispose();
                dr = null;
                return true;
            }
            catch (Exception ex)
            {
                strErrMsg = ex.Message;
                return false;
            }
            finally
            {

                if (dr != null)
                {
                    dr.Close();
                    dr.Dispose();
                }
                if (comand != null) comand.Dispose();
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open) conn.Close();
                    conn.Dispose();
                }

                conn = null;
                comand = null;
                dr = null;
            }
        }

        /// <summary>
        /// 插入数据库更新记录
        /// </summary>
        /// <param name="strFileName"></param>
        /// <param name="strErrMsg"></param>
        /// <returns></returns>
        private bool InsertDataBaseUpdateSqlForAccess(string strFileName, out string strErrMsg)
        {
            // Runs one downloaded script against Access inside a single transaction and records
            // its file name in tbDataBaseManage in that same transaction, so statements and record
            // are committed or rolled back together. An empty or unreadable script returns false
            // before any connection opens.
            strErrMsg = "";
            string strContext = ReadSqlFileContent(strFileName, out strErrMsg);
            if (strContext == null) return false;
            if (strContext.Trim() == "")
            {
                strErrMsg = string.Format("数据库更新脚本文件：{0} 内容为空！", strFileName);
                return false;
            }
            //将字符串转换为字符串数组
            string[] arrCntext = strContext.Split(';');

            OleDbConnection conn = null;
            OleDbTransaction trans = null;
            OleDbCommand comand = null;
            try
            {
                conn = new OleDbConnection(strAccessConn);
                conn.Open();
                trans = conn.BeginTransaction();
                comand = new OleDbCommand();
                comand.Connection = conn;
                comand.Transaction = trans;
                // The script was split on every ';', so each piece runs as its own command and
                // blank pieces, such as the one after a trailing semicolon, are skipped; a
                // semicolon inside a string literal splits too.
                foreach (string strT in arrCntext)
                {
                    if (strT.Trim() == "")
                    {
                        continue;
                    }
                    comand.CommandText = strT;
                    comand.ExecuteNonQuery();
                }
                // OleDb parameters are positional, so the single ? takes the value added next; the
                // insert that follows reuses that same parameter.
                comand.CommandText = "select count(ID) from tbDataBaseManage where SqlFileName=?";
                comand.Parameters.AddWithValue("@SqlFileName", strFileName);
                // The record is inserted only when absent, so rerunning a script adds no duplicate
                // row.
                if (Convert.ToInt32(comand.ExecuteScalar()) == 0)
                {
                    comand.CommandText = "insert into tbDataBaseManage(SqlFileName) values(?)";
                    comand.ExecuteNonQuery();
                }
                trans.Commit();
                return true;
            }
            catch (Exception ex)
            {
                if (trans != null)
                    trans.Rollback();
                strErrMsg = ex.Message;
                return false;
            }
            finally
            {
                if (trans != null) trans.Dispose();
                if (comand != null) comand.Dispose();
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open) conn.Close();
                    conn.Dispose();
                }

                conn = null;
                trans = null;
                comand = null;
            }
        }

        /// <summary>
        /// 读取sqlserver数据库更新记录
        /// </summary>
        /// <param name="strErrMsg"></param>
        /// <returns></returns>
        private DataSet ReadDataBaseUpdateInfoForSqlServerDataSet(out string strErrMsg)
        {
            // Returns the whole tbDataBaseManage table, or null with a message when the connection
            // string is empty or the query fails. strDataBaseUpdateType picks Access for "1" and
            // SQL Server for "2", and the field is initialised to "2"; the rows land in Tables[0],
            // which InitDataShow filters by SqlFileName.
            strErrMsg = "";
            if (strSqlServerConn == "")
            {
                strErrMsg = "数据库连接字符串为空！";
                return null;
            }

            DataSet ds = null;
            IDbConnection conn = null;
            IDbDataAdapter adapter = null;

            string strSql = "select ID,SqlFileName from tbDataBaseManage";

            try
            {
                // Any other type value leaves conn null, so conn.Open throws and the method
                // returns null through the catch.
                if (strDataBaseUpdateType == "1")
                {
                    conn = new OleDbConnection(strAccessConn);
                    adapter = new OleDbDataAdapter(strSql, (OleDbConnection)conn);
                }
                else if (strDataBaseUpdateType == "2")
                {
                    conn = new SqlConnection(strSqlServerConn);
                    adapter = new SqlDataAdapter(strSql, (SqlConnection)conn);
                }
                conn.Open();
                ds = new DataSet();
                adapter.Fill(ds);
                return ds;
            }
            catch (Exception ex)
            {
                strErrMsg = ex.Message;
                return null;
            }
            finally
            {

                if (ds != null) ds.Dispose();
                if (adapter != null)
                {
                    if (strDataBaseUpdateType == "1")
                        ((OleDbDataAdapter)adapter).Dispose();
                    else if (strDataBaseUpdateType == "2") ((SqlDataAdapter)adapter).Dispose();
                }
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open) conn.Close();
                    conn.Dispose();
                }

                conn = null;
                adapter = null;
                ds = null;
            }
        }
        /// <summary>
        /// SQL Server counterpart of the Access script runner: same read, same split on ';' and
        /// single transaction, with the existence check and insert done in one batch.
        /// </summary>
        private bool InsertDataBaseUpdateSqlForSqlServer(string strFileName, out string strErrMsg)
        {
            strErrMsg = "";
            string strContext = ReadSqlFileContent(strFileName, out strErrMsg);
            if (strContext == null) return false;
            if (strContext.Trim() == "")
            {
                strErrMsg = string.Format("数据库更新脚本文件：{0} 内容为空！", strFileName);
                return false;
            }
            //将字符串转换为字符串数组
            string[] arrCntext = strContext.Split(';');

            SqlConnection conn = null;
            SqlTransaction trans = null;
            SqlCommand comand = null;
            try
            {
                conn = new SqlConnection(strSqlServerConn);
                conn.Open();
                trans = conn.BeginTransaction();
                comand = new SqlCommand();
                comand.Connection = conn;
                comand.Transaction = trans;
                foreach (string strT in arrCntext)
                {
                    if (strT.Trim() == "")
                    {
                        continue;
                    }
                    comand.CommandText = strT;
                    comand.ExecuteNonQuery();
                }
                // The IF NOT EXISTS batch adds the file name record only once, inside the same
                // transaction as the script, so a failed script leaves no record and is offered
                // again on the next check.
                comand.CommandText =
                    "if not exists(select ID from tbDataBaseManage where SqlFileName=@SqlFileName) insert into tbDataBaseManage(SqlFileName) values(@SqlFileName)";
                comand.Parameters.AddWithValue("@SqlFileName", strFileName);
                comand.ExecuteNonQuery();
                trans.Commit();
                return true;
            }
            catch (Exception ex)
            {
                // Rolling back undoes every statement this script has already run.
                if (trans != null)
                    trans.Rollback();
                strErrMsg = ex.Message;
                return false;
            }
            finally
            {
                if (trans != null) trans.Dispose();
                if (comand != null) comand.Dispose();
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open) conn.Close();
                    conn.Dispose();
                }

                conn = null;
                trans = null;
                comand = null;
            }
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
        }

        /// <summary>
        /// 下载文件方法
        /// </summary>
        /// <param name="strUrl">文件的下载地址</param>
        /// <param name="strFileName">本地存储的文件（完全限定路径）</param>
        /// <param name="strErrMsg">错误提示</param>
        /// <returns></returns>
        private bool DownLoadFile(string strUrl, string strFileName, out string strErrMsg)
        {
            // Downloads with resume: an existing file at strFileName is extended from its current
            // length, and a Range header asks the server for only the rest. Example: an attempt
            // that wrote 40,000 bytes before failing makes the next attempt request bytes from
            // offset 40,000 and append them. Any failure after the file is opened returns false
            // with the error text.
            strErrMsg = "";
            long startPosition = 0; // 上次下载的文件起始位置
            FileStream writeStream = null;
            Stream netStream = null;

            if (File.Exists(strFileName))
            {
                writeStream = File.OpenWrite(strFileName);
                startPosition = writeStream.Length;
                // File.OpenWrite starts at position 0, so seeking by the length from the current
                // position lands at the end of the file.
                writeStream.Seek(startPosition, SeekOrigin.Current);
            }
            else
            {
                writeStream = new FileStream(strFileName, FileMode.Create);
                startPosition = 0;
            }

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(strUrl);
                if (strProxyServer != "")
                {
                    request.Proxy = new WebProxy(strProxyServer, true);
                    if (strProxyUserName != "") request.Proxy.Credentials = new NetworkCredential(strProxyUserName, strProxyUserPwd);
                }

                // Range is sent only when there is something to resume; a fresh file receives the
                // whole body.
                if (startPosition > 0)
                    request.AddRange((int)startPosition); // 设置Range值

                netStream = request.GetResponse().GetResponseStream();
                // 定义一个字节数据
                Byte[] btContent = new byte[512];
                int intSize = 0;
                // Copies the response in 512-byte blocks until Read returns 0.
                intSize = netStream.Read(btContent, 0, btContent.Length);
                while (intSize > 0)
                {
                    writeStream.Write(btContent, 0, intSize);
                    intSize = netStream.Read(btContent, 0, btContent.Length);
                }
                writeStream.Flush();
                writeStream.Close();

                // 关闭数据流
                netStream.Close();
                writeStream = null;

                return true;
            }
            catch (Exception ex)
            {
                // The partial file is flushed and closed but kept, so the caller's next attempt
                // resumes from it.
                if (netStream != null) netStream.Close();
                writeStream.Flush();
                writeStream.Close();
                strErrMsg = ex.Message;
                return false;
            }
        }


        /// <summary>
        /// 压缩文件
        /// </summary>
        /// <param name="sourceFile">要压缩的文件完全路径</param>
        /// <returns>True：成功; False：失败</returns>
        public bool CompressFile(string sourceFile)
        {
            // Writes sourceFile plus ".gz" next to the original by reading the whole file into
            // memory and passing it through the GZip output stream; "a.dll" gives "a.dll.gz", the
            // form DeCompressFile reverses. Any failure returns false.
            Stream outStream = null;
            FileStream fileToCom = null;
            try
            {
                outStream = new GZipOutputStream(File.Create(sourceFile + ".gz"));
                fileToCom = File.OpenRead(sourceFile);
                byte[] buffer = new byte[fileToCom.Length];
                fileToCom.Read(buffer, 0, (int)fileToCom.Length);
                outStream.Write(buffer, 0, buffer.Length);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (fileToCom != null)
                {
                    fileToCom.Close();
                    fileToCom.Dispose();
                    fileToCom = null;
                }

                if (outStream != null)
                {
                    // Closing the GZip stream finishes the compressed output; until then the .gz
                    // file is incomplete.
                    outStream.Close();
                    outStream = null;
                }
            }
        }

        /// <summary>
        /// 解压缩文件
        /// </summary>
        /// <param name="sourceFile">要解压缩的文件包含的完全路径</param>
        /// <returns>True：成功; False：失败</returns>
        public bool DeCompressFile(string sourceFile)
        {
            FileStream fs = null;
            Stream stIn = null;
            int size;
            byte[] data;

            try
            {
                // Unpacks a .gz file into the same folder under its name minus the last extension,
                // so "a.dll.gz" becomes "a.dll", overwriting any file of that name. Any read or
                // write error returns false.
                stIn = new GZipInputStream(File.OpenRead(sourceFile));
                fs = File.Create(Path.GetDirectoryName(sourceFile) + "\\" + Path.GetFileNameWithoutExtension(sourceFile));
                size = 2048;// 压缩文件中包含的文件大小未知
                data = new byte[size];
                while (true)//stIn.Read()只有在读不到数据时才返回0
                {
                    // Stops at the first read that returns no data; every count actually read is
                    // written out unchanged.
                    size = stIn.Read(data, 0, size);
                    if (size > 0)
                    {
                        fs.Write(data, 0, size);

                    }
                    else
                    {
                        break;
                    }
                }
                return true;
            }
            catch (Exception)
            {

                return false;
            }
            finally
            {

                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                    fs = null;
                }
                if (stIn != null)
                {
                    stIn.Close();
                    stIn = null;
                }
            }
        }
    }
}
