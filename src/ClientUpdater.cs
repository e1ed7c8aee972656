/*
 * Starts the updater from four command-line arguments, in this order: the staging folder, the
 * install folder, the app path and a process number. If the process number does not parse as an
 * integer, the program exits. Otherwise it runs UpdateWindow until the window closes. Each step
 * and any startup exception go to a bootstrap log in the temp folder.
 */
using System;
using System.IO;
using System.Windows.Forms;

internal static class ClientUpdater
{
    [STAThread]
    private static void Main(string[] args)
    {
        WriteBootstrapLog("启动；CommandLine=" + Environment.CommandLine);
        for (int i = 0; i < args.Length; i++) WriteBootstrapLog("参数 " + i + "=" + args[i]);
        // Arguments beyond the fourth are logged but otherwise ignored.
        if (args.Length < 4)
        {
            WriteBootstrapLog("参数不足，更新器退出");
            return;
        }
        int processId;
        if (!int.TryParse(args[3], out processId))
        {
            WriteBootstrapLog("进程号无效，更新器退出：" + args[3]);
            return;
        }
        try
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            WriteBootstrapLog("创建更新窗口");
            Application.Run(new UpdateWindow(args[0], args[1], args[2], processId));
            WriteBootstrapLog("更新窗口已关闭");
        }
        catch (Exception exception)
        {
            WriteBootstrapLog("更新器异常：" + exception);
            MessageBox.Show("自动更新器无法启动。\r\n\r\n" + exception.GetBaseException().Message, "Cyrovo 自动更新", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
    }

    /// <summary>
    /// Any error while writing is swallowed, so logging can never stop the updater.
    /// </summary>
    private static void WriteBootstrapLog(string message)
    {
        try
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "CyrovoUpdaterBootstrap.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + "\r\n", new System.Text.UTF8Encoding(false));
        }
        catch { }
    }
}
