/*
 * Runs MainForm as the whole application, passing the first command-line argument, or an empty
 * string when none is given.
 */
using System;
using System.Windows.Forms;

namespace Update
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点，参数为主程序的进程（没有时更新后不重新启动主程序）
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new MainForm(args.Length > 0 ? args[0] : ""));
        }
    }
}
