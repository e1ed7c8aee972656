/*
 * Shows a fixed-size progress window and, once the window is shown, runs the update on a
 * thread-pool thread. RunUpdate first closes the running client processes. It then copies each
 * staged file into the install folder, except the updater's own file and anything under 用户数据.
 * Finally it deletes the staging folder and restarts the client. The worker thread reaches the
 * controls only through Ui, which posts to the UI thread with BeginInvoke. Progress, retries and
 * failures are appended to a log inside the install folder, and a failure leaves the window open
 * with an error message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal sealed class UpdateWindow : Form
{
    private readonly string _staging;
    private readonly string _destination;
    private readonly string _appPath;
    /// <summary>
    /// Appears only in the log line; the processes to close are found by name in
    /// CloseAllClientProcesses.
    /// </summary>
    private readonly int _processId;
    private readonly Label _status;
    private readonly Label _percent;
    private readonly ProgressBar _progress;
    private readonly ListBox _files;

    public UpdateWindow(string staging, string destination, string appPath, int processId)
    {
        _staging = staging;
        _destination = destination;
        _appPath = appPath;
        _processId = processId;
        Text = "Cyrovo 自动更新";
        ClientSize = new Size(720, 500);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = true;
        ShowIcon = true;
        TopMost = true;
        BackColor = Color.FromArgb(247, 248, 249);
        Font = new Font("Microsoft YaHei UI", 9F);
        AutoScaleMode = AutoScaleMode.Dpi;

        var top = new Panel { Dock = DockStyle.Top, Height = 116, BackColor = Color.FromArgb(31, 38, 45) };
        Controls.Add(top);
        var logo = new Label
        {
            Text = "ID",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Arial", 15F, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = Color.FromArgb(255, 100, 53),
            Location = new Point(30, 25),
            Size = new Size(54, 54)
        };
        top.Controls.Add(logo);
        var title = new Label
        {
            Text = "Cyrovo 正在更新",
            AutoSize = true,
            Font = new Font("Microsoft YaHei UI", 19F, FontStyle.Bold),
            ForeColor = Color.White,
            Location = new Point(102, 24)
        };
        top.Controls.Add(title);
        var subtitle = new Label
        {
            Text = "广告人的 AI 创意工作台 · 做图、文案、文档和电脑操作，一个窗口完成",
            AutoSize = true,
            Font = new Font("Microsoft YaHei UI", 9F),
            ForeColor = Color.FromArgb(173, 183, 192),
            Location = new Point(104, 67)
        };
        top.Controls.Add(subtitle);

        _status = new Label
        {
            Text = "正在连接新版文件…",
            AutoEllipsis = true,
            Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold),
            ForeColor = Color.FromArgb(47, 61, 72),
            Location = new Point(32, 136),
            Size = new Size(570, 28)
        };
        Controls.Add(_status);
        _percent = new Label
        {
            Text = "0%",
            TextAlign = ContentAlignment.MiddleRight,
            Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold),
            ForeColor = Color.FromArgb(214, 84, 43),
            Location = new Point(610, 136),
            Size = new Size(75, 28)
        };
        Controls.Add(_percent);
        _progress = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Style = ProgressBarStyle.Continuous,
            Location = new Point(34, 170),
            Size = new Size(651, 18)
        };
        Controls.Add(_progress);
        var filesTitle = new Label
        {
            Text = "正在替换的软件文件",
            AutoSize = true,
            ForeColor = Color.FromArgb(106, 118, 128),
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
            Location = new Point(34, 207)
        };
        Controls.Add(filesTitle);
        _files = new ListBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = Color.White,
            ForeColor = Color.FromArgb(72, 83, 92),
            Font = new Font("Consolas", 9F),
            Location = new Point(34, 233),
            Size = new Size(651, 166),
            IntegralHeight = false
        };
        Controls.Add(_files);

        var footer = new Panel { BackColor = Color.FromArgb(255, 242, 235), Location = new Point(34, 416), Size = new Size(651, 54) };
        Controls.Add(footer);
        var thanks = new Label
        {
            Text = "广告人，您辛苦了！",
            AutoSize = true,
            Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold),
            ForeColor = Color.FromArgb(191, 73, 34),
            Location = new Point(16, 8)
        };
        footer.Controls.Add(thanks);
        var note = new Label
        {
            Text = "您只管接单挣钱，其它的交给 Cyrovo。",
            AutoSize = true,
            Font = new Font("Microsoft YaHei UI", 9F),
            ForeColor = Color.FromArgb(126, 91, 76),
            Location = new Point(16, 30)
        };
        footer.Controls.Add(note);

        // Queuing the work from Shown lets the window appear before the blocking work starts, so
        // the sleeps and waits in RunUpdate never freeze the message loop.
        Shown += (_, __) => ThreadPool.QueueUserWorkItem(_ => RunUpdate());
    }

    /// <summary>
    /// Once the form is disposed, calls are dropped, and any exception from BeginInvoke is
    /// swallowed, so late progress calls from the worker never throw.
    /// </summary>
    private void Ui(Action action)
    {
        if (IsDisposed) return;
        try { BeginInvoke(action); } catch { }
    }
    private void SetProgress(int value, string status)
    {
        // Clamps the value because ProgressBar.Value throws outside Minimum..Maximum; for example,
        // 120 is shown as 100%.
        Ui(() => { int p = Math.Max(0, Math.Min(100, value)); _progress.Value = p; _percent.Text = p + "%"; _status.Text = status; });
    }
    private void AddFileLine(string text)
    {
        // Keeps the newest eight entries in view; with 20 items, TopIndex becomes 12.
        Ui(() => { _files.Items.Add(text); _files.TopIndex = Math.Max(0, _files.Items.Count - 8); });
    }
    private void RunUpdate()
    {
        try
        {
            Log("开始更新；staging=" + _staging + "；destination=" + _destination + "；appPath=" + _appPath + "；processId=" + _processId + "；updater=" + Application.ExecutablePath);
            SetProgress(3, "正在关闭所有旧版 Cyrovo…");
            CloseAllClientProcesses();
            Thread.Sleep(800);
            string updaterName = Path.GetFileName(Application.ExecutablePath);
            // The file list is read once and walked twice: first to count total, then to copy.
            // ShouldUpdate depends only on its arguments, so both passes select the same files.
            var files = Directory.GetFiles(_staging, "*", SearchOption.AllDirectories);
            int total = 0;
            for (int i = 0; i < files.Length; i++)
            {
                string relative = RelativePath(files[i]);
                if (ShouldUpdate(relative, updaterName)) total++;
            }
            Log("旧版已全部关闭；准备更新 " + total + " 个文件");
            SetProgress(8, "旧版已关闭，正在准备更新文件…");
            int done = 0;
            for (int i = 0; i < files.Length; i++)
            {
                string sourceFile = files[i];
                string relative = RelativePath(sourceFile);
                if (!ShouldUpdate(relative, updaterName)) continue;
                AddFileLine("→ " + relative);
                // Copy progress spans 10 to 95. With total 4 and done 1, the value is 10 + 85·1/4
                // = 31. Math.Max(1, total) avoids division by zero when nothing is staged.
                SetProgress(10 + (int)((85.0 * done) / Math.Max(1, total)), "正在更新：" + relative);
                string targetFile = Path.Combine(_destination, relative);
                // Creates any nested folders so that files from staging subfolders land at
                // matching paths under the install folder.
                Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
                CopyWithRetry(sourceFile, targetFile);
                done++;
                // Posts after AddFileLine above, and posted calls run in order, so the last list
                // item is this file's arrow line, which becomes a check mark. relative is a
                // per-iteration local, so the lambda captures this file's name.
                Ui(() => { if (_files.Items.Count > 0) _files.Items[_files.Items.Count - 1] = "✓ " + relative; _files.TopIndex = Math.Max(0, _files.Items.Count - 8); });
                SetProgress(10 + (int)((85.0 * done) / Math.Max(1, total)), "已完成 " + done + " / " + total + " 个文件");
            }
            SetProgress(98, "文件更新完成，正在重新打开 Cyrovo…");
            AddFileLine("✓ 更新完成");
            // A failure to delete the staging folder is ignored; the update still proceeds to the
            // restart.
            try { Directory.Delete(_staging, true); } catch { }
            string launcher = Path.Combine(_destination, "Cyrovo.exe");
            // Prefers Cyrovo.exe in the install folder, then the path the client passed in.
            string mainExe = File.Exists(launcher) ? launcher : (File.Exists(_appPath) ? _appPath : launcher);
            // When both the main exe and 点子天工.exe exist and are different files, the main exe is
            // copied over the second name so both launch the same build. A failed copy does not
            // stop the restart.
            string compatibilityExe = Path.Combine(_destination, "点子天工.exe");
            if (File.Exists(mainExe) && File.Exists(compatibilityExe) &&
                !string.Equals(Path.GetFullPath(mainExe), Path.GetFullPath(compatibilityExe), StringComparison.OrdinalIgnoreCase))
            {
                try { CopyWithRetry(mainExe, compatibilityExe); } catch { }
            }
            Exception startException = null;
            // Makes up to 12 start attempts 500 ms apart, about 6 seconds in total. A success
            // clears startException, and only a failure on every attempt becomes the IOException
            // that the outer catch handles.
            for (int attempt = 0; attempt < 12; attempt++)
            {
                try
                {
                    // Process.Start may return null, which is logged as pid 0. The Process object
                    // is disposed at once; the started client keeps running on its own.
                    using (var p = Process.Start(new ProcessStartInfo(mainExe) { WorkingDirectory = _destination, UseShellExecute = true }))
                        Log("更新完成，已启动新版；path=" + mainExe + "；pid=" + (p == null ? 0 : p.Id));
                    startException = null;
                    break;
                }
                catch (Exception exception)
                {
                    startException = exception;
                    Thread.Sleep(500);
                }
            }
            if (startException != null)
                throw new IOException("新版文件已更新，但无法自动打开：" + mainExe, startException);
            // Leaves the final status on screen briefly before Close is posted.
            Thread.Sleep(800);
            Ui(Close);
        }
        catch (Exception exception)
        {
            Log("更新失败：" + exception);
            // Writes a second log straight into the install folder, outside 用户数据; errors writing
            // it are ignored.
            try { File.AppendAllText(Path.Combine(_destination, "更新失败.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" + exception + "\r\n\r\n"); } catch { }
            // On failure the form is not closed. The modal message box runs on the UI thread, and
            // the progress reset and error line are posted again from there.
            Ui(() =>
            {
                SetProgress(0, "更新没有完成");
                AddFileLine("× " + exception.GetBaseException().Message);
                MessageBox.Show("自动更新没有完成，当前软件仍可使用。\r\n\r\n" + exception.GetBaseException().Message, "Cyrovo 自动更新", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            });
        }
    }

    /// <summary>
    /// Gathers process IDs by name: the two fixed names plus the app path's file name without
    /// extension. It asks each process to close its main window, waits up to 12 s, kills any
    /// survivors and waits up to 10 s more. If one still runs, it throws IOException. The HashSet
    /// keeps a process matched by two names only once, and the updater's own process is excluded.
    /// </summary>
    private void CloseAllClientProcesses()
    {
        var processIds = new HashSet<int>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Cyrovo", "点子天工" };
        string appName = Path.GetFileNameWithoutExtension(_appPath);
        if (!string.IsNullOrWhiteSpace(appName)) names.Add(appName);
        foreach (string name in names)
        {
            try
            {
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    // Both the enumerated Process and the current-process handle are disposed on
                    // each pass; only the ID is kept, and the process is reopened by ID below.
                    using (p)
                    using (Process current = Process.GetCurrentProcess())
                    {
                        if (p.Id != current.Id) processIds.Add(p.Id);
                    }
                }
            }
            catch (Exception exception)
            {
                Log("查找旧版进程 " + name + " 失败：" + exception.Message);
            }
        }
        var processes = new List<Process>();
        foreach (int id in processIds)
        {
            try
            {
                // GetProcessById throws for a process that has already exited; the outer catch
                // skips it, so it is never waited for or killed.
                var p = Process.GetProcessById(id);
                processes.Add(p);
                string title = "";
                try { title = p.MainWindowTitle; } catch { }
                Log("需要关闭旧版进程；pid=" + p.Id + "；name=" + p.ProcessName + "；window=" + title);
                // 优先让 Cyrovo 自己保存窗口状态并释放锁，避免强杀后留下半成品文件。
                try { p.CloseMainWindow(); } catch { }
            }
            catch { }
        }
        // 主窗口可能因为应用级对话框暂时无法关闭，因此 WM_CLOSE 失败时再强制结束。
        DateTime gracefulUntil = DateTime.Now.AddSeconds(12);
        // Polls every 250 ms; a HasExited call that throws is treated as not running, so an
        // inaccessible process cannot hold the loop open.
        while (DateTime.Now < gracefulUntil)
        {
            bool anyRunning = false;
            foreach (Process p in processes)
            {
                try { if (!p.HasExited) anyRunning = true; } catch { }
            }
            if (!anyRunning) break;
            Thread.Sleep(250);
        }
        foreach (Process p in processes)
        {
            try
            {
                if (!p.HasExited)
                {
                    Log("旧版进程未正常退出，强制关闭；pid=" + p.Id);
                    // A failed Kill is only logged; the process is then left to the second wait
                    // and the final check.
                    p.Kill();
                }
            }
            catch (Exception exception)
            {
                Log("强制关闭旧版进程失败；pid=" + p.Id + "；" + exception.Message);
            }
        }
        // Second wait, after the kills, with the same 250 ms polling as the first.
        DateTime hardUntil = DateTime.Now.AddSeconds(10);
        while (DateTime.Now < hardUntil)
        {
            bool anyRunning = false;
            foreach (Process p in processes)
            {
                try { if (!p.HasExited) anyRunning = true; } catch { }
            }
            if (!anyRunning) break;
            Thread.Sleep(250);
        }
        try
        {
            foreach (Process p in processes)
            {
                try
                {
                    // Any survivor aborts the update here, before any file is replaced.
                    // InvalidOperationException from HasExited is ignored.
                    if (!p.HasExited) throw new IOException("旧版 Cyrovo 仍在运行，无法安全更新；pid=" + p.Id);
                }
                catch (InvalidOperationException) { }
            }
        }
        // Every handle is disposed either way, also those after a survivor.
        finally { foreach (Process p in processes) p.Dispose(); }
        Log("旧版进程清理完成");
    }

    /// <summary>
    /// Requires sourceFile to start with _staging. It removes that prefix and any leading
    /// separators, whether or not _staging ends with one; for example, staging C:\s and file
    /// C:\s\bin\a.dll give bin\a.dll.
    /// </summary>
    private string RelativePath(string sourceFile)
    {
        return sourceFile.Substring(_staging.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
    /// <summary>
    /// Skips anything under a top-level 用户数据 folder. It also skips any file, in any folder, whose
    /// name equals the updater's file name, compared case-insensitively; for example,
    /// tools\Updater.exe is skipped when the updater is Updater.exe.
    /// </summary>
    private static bool ShouldUpdate(string relative, string updaterName)
    {
        if (relative.StartsWith("用户数据" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
        return !string.Equals(Path.GetFileName(relative), updaterName, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Copies to a sibling file with the suffix .更新中, then deletes the target and moves the copy
    /// into place, so the old file is removed only after the full new copy exists. It makes up to
    /// 40 attempts 250 ms apart, about 10 seconds. Attempts 1, 10, 20 and 40 are logged, and the
    /// last exception becomes the inner exception of the IOException.
    /// </summary>
    private void CopyWithRetry(string source, string target)
    {
        Exception last = null;
        for (int i = 0; i < 40; i++)
        {
            try
            {
                string temp = target + ".更新中";
                File.Copy(source, temp, true);
                if (File.Exists(target)) File.Delete(target);
                File.Move(temp, target);
                return;
            }
            catch (Exception exception)
            {
                last = exception;
                if (i == 0 || i == 9 || i == 19 || i == 39) Log("替换文件失败，准备重试；attempt=" + (i + 1) + "；target=" + target + "；" + exception.GetBaseException().Message);
                Thread.Sleep(250);
            }
        }
        throw new IOException("文件被占用，无法替换：" + target, last);
    }
    /// <summary>
    /// Appends to 用户数据\自动更新器.log under the install folder, creating the folder first, as UTF-8
    /// without a byte-order mark. All errors are ignored. ShouldUpdate skips 用户数据, so staged files
    /// never overwrite this log.
    /// </summary>
    private void Log(string message)
    {
        try
        {
            string logDir = Path.Combine(_destination, "用户数据");
            Directory.CreateDirectory(logDir);
            File.AppendAllText(Path.Combine(logDir, "自动更新器.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + "\r\n", new UTF8Encoding(false));
        }
        catch { }
    }
}
