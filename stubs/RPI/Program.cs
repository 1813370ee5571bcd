// 主程序 RPI.exe 的替身（stand-in）：不是真正的主程序，只打开一个标题为 RPI 的窗口，
// 供更新程序安装完成后重新启动（OpenMainProcess）。
using System;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.Run(new Form { Text = "RPI" });
    }
}
