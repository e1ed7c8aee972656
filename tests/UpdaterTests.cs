/*
 * Integration tests that run the built updater under mono as a child process and check its work
 * only through the file system: the log files it writes, the files it copies from a staging folder
 * into an install folder, and a client process it restarts. Every launch goes through Start, which
 * points TMPDIR at a per-instance root and records the process id. Dispose later kills those
 * processes and deletes the root. WaitForLines polls a file until enough lines appear, which is
 * how the tests keep pace with processes that report only by writing files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

/// <summary>
/// Runs the built ClientUpdater.exe under mono, on the test run's display, with TMPDIR pointed at a
/// fresh folder. One class, so the tests never close each other's stand-in clients.
/// </summary>
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// Folder of the test assembly; both ClientUpdater.exe and Client.exe are read from here.
    /// </summary>
    private static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own root folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Holds every launched process id, plus the restarted client's id read from its log, so
    /// Dispose can kill them all.
    /// </summary>
    private readonly List<int> _started = new List<int>();

    public UpdaterTests()
    {
        Directory.CreateDirectory(_root);
    }

    public void Dispose()
    {
        foreach (int id in _started)
        {
            // Errors are ignored, since a process may have exited already or its id may be gone.
            try { Process.GetProcessById(id).Kill(); } catch { }
        }
        try { Directory.Delete(_root, true); } catch { }
    }

    private Process Start(string file, params string[] args)
    {
        // Each argument is wrapped in double quotes so paths with spaces stay whole.
        var info = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
        // Sends the child's temp path into _root, which is where the bad-arguments test reads the
        // bootstrap log.
        info.EnvironmentVariables["TMPDIR"] = _root;
        var process = Process.Start(info);
        _started.Add(process.Id);
        return process;
    }

    private Process StartUpdater(params string[] args)
    {
        return Start("mono", new[] { Path.Combine(Output, "ClientUpdater.exe") }.Concat(args).ToArray());
    }

    private string Write(string path, string text)
    {
        path = Path.Combine(_root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    private static string[] WaitForLines(string path, int count)
    {
        // 600 tries at 100 ms each gives about a 60-second limit before the TimeoutException
        // naming the path.
        for (int i = 0; i < 600; i++)
        {
            if (File.Exists(path))
            {
                var lines = File.ReadAllLines(path);
                // Uses at least rather than exactly, so lines written later cannot make the wait
                // miss.
                if (lines.Length >= count) return lines;
            }
            Thread.Sleep(100);
        }
        throw new TimeoutException(path);
    }

    [Fact]
    public void RefusesBadArgumentsWithoutWindow()
    {
        // With bad arguments, each run must exit within 30 seconds, and some line of this log must
        // end with the expected message.
        string log = Path.Combine(_root, "CyrovoUpdaterBootstrap.log");
        var cases = new[]
        {
            (new[] { "a", "b", "c" }, "参数不足，更新器退出"),
            (new[] { "a", "b", "c", "x1" }, "进程号无效，更新器退出：x1")
        };
        foreach (var (args, line) in cases)
        {
            Assert.True(StartUpdater(args).WaitForExit(30000));
            Assert.Contains(File.ReadAllLines(log), l => l.EndsWith(line));
        }
    }

    [Fact]
    public void ClosesClientCopiesStagedFilesAndRestartsClient()
    {
        string install = Path.Combine(_root, "install"), staging = Path.Combine(_root, "staging");
        string client = Path.Combine(install, "Client.exe"), clientLog = client + ".log";
        Directory.CreateDirectory(install);
        File.Copy(Path.Combine(Output, "Client.exe"), client);
        Write("install/old.txt", "old");
        Write("install/keep.txt", "keep");
        Write("install/用户数据/settings.ini", "settings");
        string compatibility = Write("install/点子天工.exe", "compatibility");
        Write("staging/old.txt", "new");
        Write("staging/a/b/deep.txt", "deep");
        // The staged settings must not replace the installed user-data settings.
        Write("staging/用户数据/settings.ini", "staged settings");
        // A staged updater must not be copied into install.
        Write("staging/ClientUpdater.exe", "staged updater");
        File.Copy(Path.Combine(Output, "Client.exe"), Path.Combine(staging, "Client.exe"));
        var first = Start(client);
        // Each client run writes its process id as a line, so seeing line one means the first
        // client is running before the updater targets it.
        WaitForLines(clientLog, 1);

        // The arguments are the staging folder, the install folder, the client path and the
        // running client's pid.
        var updater = StartUpdater(staging, install, client, first.Id.ToString());
        Assert.True(updater.WaitForExit(60000));
        var pids = WaitForLines(clientLog, 2);
        // Line two holds the restarted client's pid, recorded so that Dispose kills it.
        _started.Add(int.Parse(pids[1]));

        Assert.True(first.HasExited);
        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "old.txt")));
        Assert.Equal("deep", File.ReadAllText(Path.Combine(install, "a", "b", "deep.txt")));
        Assert.Equal("keep", File.ReadAllText(Path.Combine(install, "keep.txt")));
        Assert.Equal("settings", File.ReadAllText(Path.Combine(install, "用户数据", "settings.ini")));
        Assert.False(File.Exists(Path.Combine(install, "ClientUpdater.exe")));
        Assert.False(Directory.Exists(staging));
        // After the update, the extra executable in install must match the client byte for byte.
        Assert.Equal(File.ReadAllBytes(client), File.ReadAllBytes(compatibility));
        Assert.NotEqual(pids[0], pids[1]);
        Assert.False(Process.GetProcessById(int.Parse(pids[1])).HasExited);
        Assert.Contains("更新完成，已启动新版；path=" + client, File.ReadAllText(Path.Combine(install, "用户数据", "自动更新器.log")));
    }

    [Fact]
    public void WritesFailureLogsWhenNoClientStarts()
    {
        string install = Path.Combine(_root, "install");
        Write("staging/new.txt", "new");
        // With a missing client path and pid 1, the staged files are still copied, but no client
        // can start.
        var updater = StartUpdater(Path.Combine(_root, "staging"), install, Path.Combine(install, "Missing.exe"), "1");

        string failure = WaitForLines(Path.Combine(install, "更新失败.log"), 2)[1];
        // The failure line names a fixed executable in install, not the Missing.exe path that was
        // passed in.
        Assert.Contains("新版文件已更新，但无法自动打开：" + Path.Combine(install, "Cyrovo.exe"), failure);
        Assert.Contains("更新失败：", File.ReadAllText(Path.Combine(install, "用户数据", "自动更新器.log")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "new.txt")));
        // The updater keeps running after it writes the failure log, and Dispose kills it.
        Assert.False(updater.HasExited);
    }
}
