/*
 * Runs a single-instance tray app that prepares a Windows machine for iPhone screen mirroring and
 * then shows the mirror in a local browser. Main takes a named mutex and builds the tray icon and
 * menu. It then hands StartFlow to a background task while the message loop runs. StartFlow walks
 * a fixed chain: Apple USB driver, a Python interpreter, the pymobiledevice3 package, the phone's
 * developer-mode state, the developer image mount, and finally a long-lived serve-web process
 * whose port is polled. Each failing step shows a message and calls Shutdown, which stops the
 * server process tree, removes the tray icon, releases the mutex and ends the loop.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Launcher
{
    /// <summary>
    /// Must agree with the host and port that PortOpen probes, since the browser is opened only
    /// after that probe succeeds.
    /// </summary>
    private static readonly string Url = "http://127.0.0.1:8080/";
    /// <summary>
    /// Appended to by Log and read back by ReadLogTail; nothing here truncates it, so it keeps
    /// growing across runs.
    /// </summary>
    private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "iphone-mirroring-launcher.log");
    /// <summary>
    /// Held for the whole process so a second launch gets created == false; released and disposed
    /// in Shutdown.
    /// </summary>
    private static Mutex mutex;
    private static NotifyIcon tray;
    /// <summary>
    /// The serve-web child process; it stays null until StartFlow starts it, so Shutdown only kills
    /// it once it exists.
    /// </summary>
    private static Process server;
    /// <summary>
    /// Set by FindPython to "py.exe" or "python.exe"; every later pymobiledevice3 call runs through
    /// it, so FindPython or InstallLatestPython must succeed first.
    /// </summary>
    private static string pythonCommand;

    /// <summary>
    /// WinForms tray icons, menus and message boxes need a single-threaded apartment on the UI
    /// thread.
    /// </summary>
    [STAThread]
    private static void Main() {
        bool created;
        // initiallyOwned is true and the Local\ prefix limits the single-instance check to the
        // current logon session; created reports whether this call made the mutex.
        mutex = new Mutex(true, @"Local\iPhoneScreenMirrorLauncher", out created);
        if (!created) {
            MessageBox.Show("已经在运行了，右下角托盘图标右键可以退出。", "iPhone 投屏",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        tray = new NotifyIcon();
        // Takes the tray image from the executable's own icon.
        tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        tray.Text = "iPhone 投屏";
        tray.Visible = true;
        tray.DoubleClick += delegate { OpenBrowser(); };
        var menu = new ContextMenuStrip();
        menu.Items.Add("打开浏览器", null, delegate { OpenBrowser(); });
        menu.Items.Add("开发者模式怎么开", null, delegate { ShowDeveloperModeHelp(); });
        menu.Items.Add("退出投屏", null, delegate { Shutdown(); });
        tray.ContextMenuStrip = menu;
        tray.BalloonTipTitle = "iPhone 投屏";
        tray.BalloonTipText = "正在准备投屏，完成后会自动打开浏览器。";
        tray.ShowBalloonTip(2500);
        // The setup blocks for minutes on downloads and child processes, so it runs off the UI
        // thread while Application.Run keeps the tray responsive.
        Task.Run(delegate { StartFlow(); });
        // There is no main form, so the loop runs until Shutdown calls Application.Exit.
        Application.Run();
    }

    /// <summary>
    /// Every step either continues or shows a message, calls Shutdown and returns. Steps that need
    /// the user to act (reboot, enable developer mode) also end the run, and the next launch starts
    /// again from the top. Checks that already pass skip their work.
    /// </summary>
    private static void StartFlow() {
        try {
            SetTip("正在检查 Apple 手机驱动...");
            string output;
            bool rebootRequired;
            if (!EnsureAppleDriver(out rebootRequired, out output)) {
                ShowError("Apple 手机驱动未安装成功。请检查网络，并在 Windows 权限提示中选择“是”以允许安装驱动。\n\n" + Tail(output));
                Shutdown();
                return;
            }
            if (rebootRequired) {
                ShowInfo("Apple 手机驱动已安装，但 Windows 需要重启后才能使用。请先重启电脑，再双击本程序继续。");
                Shutdown();
                return;
            }
            if (!FindPython()) {
                SetTip("正在从 python.org 下载并安装 Python...");
                if (!InstallLatestPython(out output)) {
                    ShowError("这台电脑没有检测到 Python，自动下载安装失败。请确认电脑已联网后重试。\n\n" + Tail(output));
                    Shutdown();
                    return;
                }
            }
            // Tries the import first and runs pip only when it fails. RunAndWait returns -1 on
            // timeout, which also counts as failure here.
            int code = RunAndWait(pythonCommand, "-c \"import pymobiledevice3\"", 30000, out output);
            if (code != 0) {
                SetTip("正在安装投屏组件...");
                code = RunAndWait(pythonCommand, "-m pip install -U pymobiledevice3", 900000, out output);
                if (code != 0) {
                    ShowError("投屏工具安装失败。请确认 Python 已安装并勾选 Add to PATH，同时检查电脑是否已联网。\n\n" + Tail(output));
                    Shutdown();
                    return;
                }
            }
            // Uses --help to find out whether the installed pymobiledevice3 knows
            // reveal-developer-mode; a nonzero exit leads to an upgrade.
            code = RunAndWait(pythonCommand, "-m pymobiledevice3 amfi reveal-developer-mode --help", 30000, out output);
            if (code != 0) {
                SetTip("正在更新投屏组件以支持显示开发者模式...");
                code = RunAndWait(pythonCommand, "-m pip install -U pymobiledevice3", 900000, out output);
                if (code != 0) {
                    ShowError("无法更新投屏组件，暂时不能自动显示 iPhone 的开发者模式开关。请检查网络后重试。\n\n" + Tail(output));
                    Shutdown();
                    return;
                }
            }
            SetTip("正在检查 iPhone 开发者模式...");
            code = RunAndWait(pythonCommand, "-m pymobiledevice3 amfi developer-mode-status", 60000, out output);
            if (code != 0) {
                ShowError("无法读取 iPhone 的开发者模式状态。请连接并解锁手机，在手机上点“信任”，然后重试。\n\n" + Tail(output));
                Shutdown();
                return;
            }
            // Multiline and case-insensitive: takes the first line that holds only true or false,
            // ignoring log lines around it. For example, output "INFO connecting\nFalse" matches
            // "False", and the check below compares it ignoring case.
            Match status = Regex.Match(output, @"(?im)^\s*(true|false)\s*$");
            if (!status.Success) {
                ShowError("没有读懂 iPhone 返回的开发者模式状态。请确认手机已连接、解锁并信任此电脑，再重试。\n\n" + Tail(output));
                Shutdown();
                return;
            }
            // When developer mode is off, the run asks the phone to reveal the switch and then
            // stops, because turning it on needs a phone restart and a relaunch.
            if (string.Equals(status.Groups[1].Value, "false", StringComparison.OrdinalIgnoreCase)) {
                SetTip("正在请求 iPhone 显示开发者模式开关...");
                code = RunAndWait(pythonCommand, "-m pymobiledevice3 amfi reveal-developer-mode", 60000, out output);
                if (code != 0) {
                    ShowError("iPhone 没有显示开发者模式开关。请确认手机已解锁、已信任此电脑且数据线连接正常。\n\n" + Tail(output));
                    Shutdown();
                    return;
                }
                ShowInfo("已向 iPhone 发送显示请求。\n\n现在请在手机打开“设置 - 隐私与安全性 - 开发者模式”，开启开关并按提示重启。重启后再次确认开启并输入锁屏密码。\n\n如果设置页面原本已打开，请先退出设置再重新打开。完成后重新双击本程序即可继续投屏。");
                Shutdown();
                return;
            }
            SetTip("正在连接手机并挂载开发者镜像...");
            code = RunAndWait(pythonCommand, "-m pymobiledevice3 mounter auto-mount", 180000, out output);
            if (code != 0) {
                ShowError("挂载开发者镜像失败。请检查数据线、手机上的“信任”、手机是否解锁亮屏，以及开发者模式是否已开启。若设置里看不到“开发者模式”，重新双击本程序会自动请求显示该开关；也可用爱思助手的“工具箱 - 虚拟定位”触发。\n\n" + Tail(output));
                Shutdown();
                return;
            }
            // Checked before starting the server so that an existing listener on 8080 is not taken
            // for this server in the poll loop below.
            if (PortOpen()) {
                ShowError("8080 端口已被占用，可能已有投屏服务在运行。请先关闭其他投屏，再重新双击本程序。\n\n如果这是本程序先前启动的服务，请右键托盘图标选择“退出投屏”。");
                Shutdown();
                return;
            }
            SetTip("正在启动投屏服务...");
            // Output is redirected and logged line by line through the events below, so
            // ReadLogTail can show the server's own messages if startup fails.
            var startInfo = new ProcessStartInfo(pythonCommand,
                "-m pymobiledevice3 developer core-device display serve-web");
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.StandardOutputEncoding = Encoding.UTF8;
            startInfo.StandardErrorEncoding = Encoding.UTF8;
            server = new Process();
            server.StartInfo = startInfo;
            server.EnableRaisingEvents = true;
            server.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) {
                if (e.Data != null) Log(e.Data);
            };
            server.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) {
                if (e.Data != null) Log(e.Data);
            };
            if (!server.Start()) {
                throw new Exception("无法启动投屏服务。");
            }
            // The asynchronous line reads must begin after Start; they also keep the redirected
            // pipes drained for the life of the server.
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            bool listening = false;
            // Up to 90 rounds, each with a probe of up to 250 ms and a 1 s sleep, so roughly 90 to
            // 113 seconds. The loop stops early if the server process exits.
            for (int i = 0; i < 90; i++) {
                if (server.HasExited) break;
                if (PortOpen()) { listening = true; break; }
                Thread.Sleep(1000);
            }
            if (!listening) {
                ShowError("投屏服务未能在 90 秒内启动。可能是 8080 端口被占用，或手机已断开。请关闭其他投屏，确认手机连接后再试。\n\n" + ReadLogTail());
                Shutdown();
                return;
            }
            SetTip("投屏已启动。双击托盘图标可重新打开浏览器。");
            OpenBrowser();
        } catch (Win32Exception) {
            ShowError("没有找到 Python 启动器。请从 python.org 安装 Python，并在安装时勾选 Add to PATH，然后重启本程序。\n验证方式：打开命令提示符，输入 py --version。");
            Shutdown();
        } catch (Exception e) {
            Log(e.ToString());
            ShowError("启动投屏时遇到问题。请确认 Python 已安装、手机已连接并解锁，然后重试。\n\n" + e.Message);
            Shutdown();
        }
    }

    /// <summary>
    /// Three checks in turn: the service's registry key, a driver INF under either Program Files
    /// folder, then a driver SYS in the system drivers folder. Any hit returns true. Registry
    /// errors are swallowed so the file checks still run.
    /// </summary>
    private static bool AppleDriverInstalled() {
        try {
            using (RegistryKey service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Apple Mobile Device Service")) {
                if (service != null) return true;
            }
        } catch {
        }
        string[] roots = new string[] {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Common Files\Apple\Mobile Device Support\Drivers"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Common Files\Apple\Mobile Device Support\Drivers")
        };
        foreach (string root in roots) {
            if (File.Exists(Path.Combine(root, "usbaapl64.inf")) || File.Exists(Path.Combine(root, "usbaapl.inf"))) return true;
        }
        return File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\usbaapl64.sys")) ||
               File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\usbaapl.sys"));
    }

    /// <summary>
    /// Returns true at once, with rebootRequired false, when the driver is already present.
    /// Otherwise it downloads Apple's installer, extracts it, finds the device-support MSI and
    /// installs it elevated. On any exception it returns false with the message in error.
    /// </summary>
    private static bool EnsureAppleDriver(out bool rebootRequired, out string error) {
        rebootRequired = false;
        error = "";
        if (AppleDriverInstalled()) {
            Log("Apple Mobile Device driver already present; skipping install.");
            return true;
        }
        // GetFullPath normalizes the path so the prefix check in finally compares like with like.
        string work = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "iPhone投屏-AppleDriver"));
        string installer = Path.Combine(work, "iTunes64Setup.exe");
        string extracted = Path.Combine(work, "extracted");
        try {
            if (!Environment.Is64BitOperatingSystem) throw new Exception("Apple 最新 iPhone USB 驱动需要 64 位 Windows。");
            Directory.CreateDirectory(extracted);

            SetTip("正在从 Apple 下载最新手机驱动...");
            // This is a process-wide setting; it also applies to the later Python downloads.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (var client = new WebClient()) {
                client.DownloadFile("https://www.apple.com/itunes/download/win64", installer);
            }

            SetTip("正在提取 Apple 手机驱动...");
            // The installer's /extract option unpacks its bundled packages into extracted. A 5
            // minute timeout and the exit code are both checked.
            var extractInfo = new ProcessStartInfo(installer, "/extract \"" + extracted + "\"");
            extractInfo.UseShellExecute = false;
            extractInfo.CreateNoWindow = true;
            extractInfo.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process extractor = Process.Start(extractInfo)) {
                if (!extractor.WaitForExit(300000)) {
                    try { extractor.Kill(); } catch {}
                    throw new Exception("Apple 安装包解压超时。");
                }
                if (extractor.ExitCode != 0) throw new Exception("Apple 安装包解压失败，退出代码：" + extractor.ExitCode);
            }

            string msi = null;
            // The 64-bit name is tried first, and the first match in any subfolder wins.
            foreach (string name in new string[] { "AppleMobileDeviceSupport64.msi", "AppleMobileDeviceSupport.msi" }) {
                string[] found = Directory.GetFiles(extracted, name, SearchOption.AllDirectories);
                if (found.Length > 0) { msi = found[0]; break; }
            }
            if (msi == null) throw new Exception("Apple 安装包中没有找到手机 USB 驱动组件。");

            SetTip("需要 Windows 授权安装 Apple 手机驱动...");
            // UseShellExecute with the runas verb brings up the Windows elevation prompt. If the
            // user declines, Process.Start throws and the catch below reports it. /qn installs
            // silently and /norestart leaves any restart to the user.
            var msiInfo = new ProcessStartInfo("msiexec.exe", "/i \"" + msi + "\" /qn /norestart");
            msiInfo.UseShellExecute = true;
            msiInfo.Verb = "runas";
            msiInfo.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process msiInstall = Process.Start(msiInfo)) {
                if (!msiInstall.WaitForExit(900000)) {
                    try { msiInstall.Kill(); } catch {}
                    throw new Exception("Apple 手机驱动安装超时。");
                }
                int msiExitCode = msiInstall.ExitCode;
                // 3010 and 1641 are the standard Windows Installer codes for success that needs a
                // restart; both are treated as success with rebootRequired set.
                rebootRequired = (msiExitCode == 3010 || msiExitCode == 1641);
                if (msiExitCode != 0 && !rebootRequired) throw new Exception("Apple 手机驱动安装失败，退出代码：" + msiExitCode);
            }

            // Checks again afterward, so an install that exits with 0 but leaves nothing
            // detectable still counts as a failure.
            if (!AppleDriverInstalled()) throw new Exception("安装程序结束后仍未检测到 Apple Mobile Device Service 或 USB 驱动文件。");
            return true;
        } catch (Exception e) {
            error = e.Message;
            return false;
        } finally {
            try {
                // The working folder is deleted only when it lies under the temp path. The
                // trailing separator stops a sibling folder whose name merely starts with the temp
                // folder's name from matching.
                string temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (work.StartsWith(temp, StringComparison.OrdinalIgnoreCase) && Directory.Exists(work)) Directory.Delete(work, true);
            } catch {}
        }
    }

    /// <summary>
    /// Tries py.exe, then python.exe. The first one whose "--version" exits with 0 is kept in
    /// pythonCommand. Launch exceptions are swallowed so the next candidate is still tried.
    /// </summary>
    private static bool FindPython() {
        foreach (string candidate in new string[] { "py.exe", "python.exe" }) {
            try {
                string output;
                if (RunAndWait(candidate, "--version", 20000, out output) == 0) {
                    pythonCommand = candidate;
                    return true;
                }
            } catch {}
        }
        return false;
    }

    /// <summary>
    /// Scrapes the python.org Windows downloads page, picks the highest x.y.z amd64 installer, runs
    /// it silently, refreshes PATH and checks with FindPython. On failure, error holds the
    /// exception message. The downloaded installer is removed in finally.
    /// </summary>
    private static bool InstallLatestPython(out string error) {
        error = "";
        string installer = null;
        try {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string html;
            using (var webClient = new WebClient()) {
                html = webClient.DownloadString("https://www.python.org/downloads/windows/");
            }
            // The \k<version> backreference makes the folder and file versions agree, as in
            // .../3.12.4/python-3.12.4-amd64.exe. Names with suffixes after the patch number do
            // not match.
            MatchCollection matches = Regex.Matches(html,
                "https://www\\.python\\.org/ftp/python/(?<version>\\d+\\.\\d+\\.\\d+)/python-\\k<version>-amd64\\.exe",
                RegexOptions.IgnoreCase);
            Version bestVersion = null;
            string bestUrl = null;
            foreach (Match match in matches) {
                Version version;
                if (!Version.TryParse(match.Groups["version"].Value, out version)) continue;
                // Compared as Version, not as text, so 3.10.0 beats 3.9.9 even though "3.10.0"
                // sorts lower as a string.
                if (bestVersion == null || version > bestVersion) {
                    bestVersion = version;
                    bestUrl = match.Value;
                }
            }
            if (bestUrl == null) throw new Exception("未能从 python.org 找到最新的 Windows 64 位稳定安装包。");

            string folder = Path.Combine(Path.GetTempPath(), "iPhone投屏");
            Directory.CreateDirectory(folder);
            installer = Path.Combine(folder, "python-installer.exe");
            using (var client = new WebClient()) {
                client.DownloadFile(bestUrl, installer);
            }

            SetTip("正在安装 Python " + bestVersion + "，请稍候...");
            // A per-user install that adds Python to PATH and includes the py launcher and pip.
            using (Process install = Process.Start(new ProcessStartInfo(installer,
                    "/quiet InstallAllUsers=0 PrependPath=1 Include_launcher=1 InstallLauncherAllUsers=0 Include_pip=1 Include_test=0") {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            })) {
                if (!install.WaitForExit(900000)) {
                    try { install.Kill(); } catch {}
                    throw new Exception("Python 安装超时。");
                }
                // 3010 is accepted as success that needs a restart, like the MSI codes above.
                if (install.ExitCode != 0 && install.ExitCode != 3010) {
                    throw new Exception("Python 安装程序退出代码：" + install.ExitCode);
                }
            }
            // The installer changes PATH in the registry, but this process still has its old
            // environment. RefreshPath reloads it so FindPython can find the new interpreter.
            RefreshPath();
            if (!FindPython()) throw new Exception("Python 已安装，但没有找到可用的 Python 启动命令。请重启电脑后再试。");
            return true;
        } catch (Exception e) {
            error = e.Message;
            return false;
        } finally {
            try {
                if (installer != null && File.Exists(installer)) File.Delete(installer);
            } catch {}
        }
    }

    /// <summary>
    /// Rebuilds the process Path as machine;user. The user value is read unexpanded from the
    /// registry and the combined string is then expanded, so entries like %USERPROFILE% resolve. On
    /// any error the current Path is left as it was.
    /// </summary>
    private static void RefreshPath() {
        try {
            string userPath = "";
            using (RegistryKey env = Registry.CurrentUser.OpenSubKey("Environment")) {
                if (env != null) userPath = Convert.ToString(env.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames));
            }
            string machinePath = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine) ?? "";
            string combined = machinePath + ";" + userPath;
            Environment.SetEnvironmentVariable("Path", Environment.ExpandEnvironmentVariables(combined), EnvironmentVariableTarget.Process);
        } catch {}
    }

    private static void ShowDeveloperModeHelp() {
        MessageBox.Show(
            "本程序启动时会先检查开发者模式；如果开关已关闭，会主动请求 iPhone 把它重新显示出来。\n\n" +
            "开关显示后，请在 iPhone 打开“设置 - 隐私与安全性 - 开发者模式”，开启并重启；重启后再次确认并输入锁屏密码。然后重新双击本程序继续投屏。\n\n" +
            "如果自动请求未成功，请确认手机已连接、解锁并信任此电脑；也可用最新版爱思助手“工具箱 - 虚拟定位”触发显示。",
            "开发者模式开启帮助", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// When the tray is null it returns without showing anything.
    /// </summary>
    private static void ShowInfo(string value) {
        if (tray == null) return;
        tray.BalloonTipTitle = "iPhone 投屏";
        tray.BalloonTipText = "开发者模式开关已请求显示，请在 iPhone 上开启。";
        tray.ShowBalloonTip(3000);
        MessageBox.Show(value, "iPhone 投屏", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Both streams are read asynchronously before waiting, so a child that fills one pipe cannot
    /// stall. On timeout it kills the process and returns -1 with a fixed message. Otherwise it
    /// returns the exit code, with stdout and stderr joined, trimmed and logged. If the file cannot
    /// be started, Process.Start throws to the caller.
    /// </summary>
    private static int RunAndWait(string file, string args, int timeout, out string output) {
        var startInfo = new ProcessStartInfo(file, args);
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.WindowStyle = ProcessWindowStyle.Hidden;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.StandardOutputEncoding = Encoding.UTF8;
        startInfo.StandardErrorEncoding = Encoding.UTF8;
        using (Process process = new Process()) {
            process.StartInfo = startInfo;
            process.Start();
            Task<string> stdout = process.StandardOutput.ReadToEndAsync();
            Task<string> stderr = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(timeout)) {
                try { process.Kill(); } catch {}
                output = "操作超时。";
                return -1;
            }
            Task.WaitAll(stdout, stderr);
            output = (stdout.Result + Environment.NewLine + stderr.Result).Trim();
            if (!string.IsNullOrEmpty(output)) Log(output);
            return process.ExitCode;
        }
    }

    private static bool PortOpen() {
        try {
            using (TcpClient client = new TcpClient()) {
                Task task = client.ConnectAsync("127.0.0.1", 8080);
                return task.Wait(250) && client.Connected;
            }
        } catch {
            return false;
        }
    }

    private static void OpenBrowser() {
        try {
            // With UseShellExecute the URL opens in the user's default browser.
            Process.Start(new ProcessStartInfo(Url) { UseShellExecute = true });
        } catch (Exception e) {
            ShowError("无法打开浏览器：" + e.Message);
        }
    }

    private static void SetTip(string value) {
        // NotifyIcon rejects tooltip text longer than 63 characters, so longer tips are cut.
        if (tray != null) tray.Text = value.Length > 63 ? value.Substring(0, 63) : value;
    }

    private static void ShowError(string value) {
        if (tray == null) return;
        tray.BalloonTipTitle = "iPhone 投屏";
        tray.BalloonTipText = "启动遇到问题，请查看提示。";
        tray.ShowBalloonTip(3000);
        MessageBox.Show(value, "iPhone 投屏", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private static void Log(string s) {
        // Each line starts with a sortable timestamp ("s" format). Write failures are ignored so
        // logging never interrupts the flow.
        try { File.AppendAllText(LogPath, DateTime.Now.ToString("s") + " " + s + Environment.NewLine, Encoding.UTF8); } catch {}
    }

    private static string ReadLogTail() {
        try { return Tail(File.ReadAllText(LogPath, Encoding.UTF8)); } catch { return ""; }
    }

    /// <summary>
    /// Trims and keeps the last 1100 characters; for example, a 1500-character string returns
    /// characters 400 through 1499. Null becomes "".
    /// </summary>
    private static string Tail(string s) {
        if (s == null) return "";
        s = s.Trim();
        return s.Length <= 1100 ? s : s.Substring(s.Length - 1100);
    }

    /// <summary>
    /// Kills the server, then runs taskkill /T /F on its saved pid to also end the child processes
    /// it started. After that it removes the tray icon and releases the mutex.
    /// </summary>
    private static void Shutdown() {
        try {
            if (server != null && !server.HasExited) {
                int pid = server.Id;
                try { server.Kill(); } catch {}
                try {
                    Process.Start(new ProcessStartInfo("taskkill.exe", "/PID " + pid + " /T /F") {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    });
                } catch {}
            }
        } catch {}
        // Hides the icon before disposing it so it does not stay in the notification area.
        if (tray != null) { tray.Visible = false; tray.Dispose(); }
        if (mutex != null) {
            // ReleaseMutex throws when the calling thread does not own the mutex, as when Shutdown
            // runs on the StartFlow task rather than the thread that created it. The throw is
            // swallowed and Dispose still closes the handle.
            try { mutex.ReleaseMutex(); } catch {}
            mutex.Dispose();
        }
        // Ends Application.Run in Main, which lets the process exit.
        Application.Exit();
    }
}
