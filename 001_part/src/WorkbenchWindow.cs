/*
 * Hosts a local web workbench in a WinForms window with an embedded WebView2 browser. On first
 * show it creates a WebView2 environment under the user's local app data and starts a bundled Node
 * worker. It then waits for the worker's first stdout line, a handshake carrying a loopback URL
 * and a pairing code. Navigation, frames, popups, permissions and downloads are locked to that
 * single root page. A status label stands in for the browser during startup, on failure and during
 * shutdown. Closing is deferred: the worker's stdin is closed and the form waits for the worker to
 * exit, or kills it, before it really closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class WorkbenchWindow : Form {
    /// <summary>
    /// Besides installer download links, this is the only target that a popup request may hand to
    /// the shell.
    /// </summary>
    private const string AccountVerification = "https://agent-vendor.example/#agent";
    /// <summary>
    /// Each version part is 0 or up to nine digits with no leading zero, and the whole URL is
    /// anchored, so a longer or redirected path cannot match.
    /// </summary>
    private static readonly Regex InstallerDownload = new Regex(
        @"\Ahttps://agent-vendor\.example/downloads/DorriDor-Agent-Setup-(?:0|[1-9][0-9]{0,8})\.(?:0|[1-9][0-9]{0,8})\.(?:0|[1-9][0-9]{0,8})\.exe\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Shared by the form, the WebView2 default background and the window caption, so the page,
    /// frame and title bar all show the same color.
    /// </summary>
    private static readonly Color Canvas = Color.FromArgb(16, 18, 24);
    /// <summary>
    /// Group 1 is the loopback base URL, group 2 the port and group 3 a 24-character pairing code.
    /// </summary>
    private static readonly Regex ReadyMessage = new Regex(
        @"\ADORRIDOR_DESKTOP_READY (http://127\.0\.0\.1:([1-9][0-9]{0,4})/) ([A-Za-z0-9_-]{24})\z",
        RegexOptions.CultureInvariant);

    private readonly WebView2 view;
    private readonly Label status;
    /// <summary>
    /// Completed with the worker's first non-null stdout line. Later lines are ignored, so the
    /// handshake must be the first line the worker prints.
    /// </summary>
    private readonly TaskCompletionSource<string> ready = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completed with the worker's exit code. Both startup and shutdown await it.
    /// </summary>
    private readonly TaskCompletionSource<int> exited = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
    private Process worker;
    private Uri workbenchUri;
    /// <summary>
    /// Set once the first close request begins. Startup and error paths check it after each await,
    /// so they stop touching the UI while shutdown runs.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Lets the second Close call, made after the worker is gone, pass through CloseAsync without
    /// being cancelled.
    /// </summary>
    private bool allowClose;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    internal WorkbenchWindow() {
        Text = "DorriDor Agent";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.Manual;
        Location = Screen.FromPoint(Cursor.Position).WorkingArea.Location;
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Canvas;

        status = new Label {
            Text = "正在启动 DorriDor Agent…",
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Font = new Font("Microsoft YaHei UI", 12F),
            ForeColor = Color.FromArgb(190, 196, 211),
            AccessibleRole = AccessibleRole.StaticText
        };
        view = new WebView2 {
            Dock = DockStyle.Fill,
            Visible = false,
            DefaultBackgroundColor = Canvas,
            AllowExternalDrop = false
        };
        Controls.Add(status);
        Controls.Add(view);

        Shown += StartAsync;
        FormClosing += CloseAsync;
    }

    /// <summary>
    /// Fits the window inside the current screen's working area. For example, on a 1280x720 area at
    /// 96 DPI, the height margin is min(88, 72) = 72, so the height is capped at 648. The minimum
    /// size also shrinks to fit.
    /// </summary>
    protected override void OnLoad(EventArgs args) {
        base.OnLoad(args);
        var area = Screen.FromHandle(Handle).WorkingArea;
        var margin = new Size(DeviceUnits(56), DeviceUnits(88));
        var preferred = SizeFromClientSize(new Size(DeviceUnits(1240), DeviceUnits(830)));
        var minimum = SizeFromClientSize(new Size(DeviceUnits(620), DeviceUnits(470)));
        var availableWidth = Math.Min(preferred.Width, area.Width - Math.Min(margin.Width, area.Width / 10));
        var availableHeight = Math.Min(preferred.Height, area.Height - Math.Min(margin.Height, area.Height / 10));
        MinimumSize = new Size(Math.Min(minimum.Width, availableWidth), Math.Min(minimum.Height, availableHeight));
        Bounds = new Rectangle(
            area.Left + (area.Width - availableWidth) / 2,
            area.Top + (area.Height - availableHeight) / 2,
            availableWidth,
            availableHeight);
    }

    /// <summary>
    /// Scales a logical size by the form's DPI (AutoScaleMode.Dpi) over 96, rounded as
    /// LogicalToDeviceUnits does; Mono's WinForms lacks that member.
    /// </summary>
    private int DeviceUnits(int value) {
        // At 144 DPI the scale is 1.5, so a margin of 56 becomes 84.
        return (int)Math.Round(CurrentAutoScaleDimensions.Width / 96.0 * value);
    }

    protected override void OnHandleCreated(EventArgs args) {
        base.OnHandleCreated(args);
        int dark = 1;
        int caption = ColorTranslator.ToWin32(Canvas);
        // Asks DWM for a dark frame and a caption painted in the canvas color. The return codes
        // are not checked, so a system that refuses leaves the default frame.
        DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int));
        DwmSetWindowAttribute(Handle, 35, ref caption, sizeof(int));
    }

    private async void StartAsync(object sender, EventArgs args) {
        try {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var userData = System.IO.Path.Combine(appData, "DorriDor", "Agent", "WebView2");
            var options = new CoreWebView2EnvironmentOptions(null, null, null, false, null) {
                AllowSingleSignOnUsingOSPrimaryAccount = false
            };
            var environment = await CoreWebView2Environment.CreateAsync(null, userData, options);
            if (closing) {
                return;
            }
            // The closing checks after each await stop startup if the user closed the window while
            // the browser was starting.
            await view.EnsureCoreWebView2Async(environment);
            if (closing) {
                return;
            }

            StartWorker();
            // If the worker exits or 18 seconds pass before the handshake arrives, startup fails
            // and falls through to the generic error text.
            var first = await Task.WhenAny(ready.Task, exited.Task, Task.Delay(TimeSpan.FromSeconds(18)));
            if (first != ready.Task) {
                throw new InvalidOperationException("The workbench failed to start.");
            }
            if (closing) {
                return;
            }

            var message = await ready.Task;
            var match = ReadyMessage.Match(message);
            int port;
            // The regex allows up to five digits, so values such as 99999 are rejected here, and
            // ports below 1024 are refused too.
            if (!match.Success || !int.TryParse(match.Groups[2].Value, out port) || port < 1024 || port > 65535) {
                throw new InvalidOperationException("Invalid workbench handshake.");
            }
            workbenchUri = new Uri(match.Groups[1].Value);
            var code = match.Groups[3].Value;
            var core = view.CoreWebView2;
            Configure(core);
            // The injected script runs only in the top frame at the workbench origin, on the bare
            // root page, and fills and submits the pairing form once. The code's character class
            // has no quote or backslash, so concatenating it inside the single-quoted literal
            // keeps the script well-formed.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                "if (window === window.top && location.origin === '" + workbenchUri.GetLeftPart(UriPartial.Authority) + "' && location.pathname === '/' && !location.search) {" +
                "addEventListener('DOMContentLoaded', function () {" +
                "const field = document.getElementById('local-code'); const form = document.getElementById('pair');" +
                "if (field && form) { field.value = '" + code + "'; form.requestSubmit(); }" +
                "}, { once: true }); }");
            if (closing) {
                return;
            }
            // Configure and the script registration come before Navigate, so the first page load
            // already has the navigation filters and auto-pairing in place.
            core.Navigate(workbenchUri.AbsoluteUri);
            ObserveWorker();
        } catch (WebView2RuntimeNotFoundException) {
            ShowStartupError("此电脑缺少 Microsoft Edge WebView2 运行时。请运行 DorriDor 安装程序安装所需组件。");
        } catch (Exception) {
            ShowStartupError("工作台未能启动。请关闭后重试，或重新运行 DorriDor 安装程序修复客户端。");
        }
    }

    /// <summary>
    /// Starts the bundled node.exe on the worker script with all three streams redirected. Stdin
    /// stays open because closing it is the shutdown signal CloseAsync sends.
    /// </summary>
    private void StartWorker() {
        var runtimeRoot = AppDomain.CurrentDomain.BaseDirectory;
        var appRoot = System.IO.Path.Combine(runtimeRoot, "app");
        var startup = new ProcessStartInfo(System.IO.Path.Combine(runtimeRoot, "runtime", "node.exe"),
            "\"" + System.IO.Path.Combine(appRoot, "desktop", "windows", "dorridor-worker.mjs") + "\"") {
            WorkingDirectory = appRoot,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // A shell startup value must not change Node's module loader for the
        // workbench process.
        startup.EnvironmentVariables.Remove("NODE_OPTIONS");
        startup.EnvironmentVariables.Remove("NODE_PATH");
        // EnableRaisingEvents is needed for the Exited handler to fire.
        var child = new Process { StartInfo = startup, EnableRaisingEvents = true };
        child.OutputDataReceived += (sender, args) => {
            if (args.Data != null) {
                ready.TrySetResult(args.Data);
            }
        };
        // Stderr is read and discarded so the child's error output is consumed rather than left in
        // the pipe.
        child.ErrorDataReceived += (sender, args) => {};
        child.Exited += (sender, args) => exited.TrySetResult(child.ExitCode);
        try {
            child.Start();
        } catch {
            // On a failed start the process object is disposed and worker stays null, so
            // CloseAsync does not wait on it. The rethrow lands in StartAsync's generic error.
            child.Dispose();
            throw;
        }
        worker = child;
        child.BeginOutputReadLine();
        child.BeginErrorReadLine();
    }

    /// <summary>
    /// Turns off browser features the workbench does not use and registers the handlers that
    /// confine the view to the workbench root page.
    /// </summary>
    private void Configure(CoreWebView2 core) {
        var settings = core.Settings;
        settings.IsStatusBarEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.IsWebMessageEnabled = false;
        settings.IsBuiltInErrorPageEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        core.NavigationStarting += (sender, args) => { args.Cancel = !IsWorkbench(args.Uri); };
        // Every frame navigation is cancelled, so iframes never load.
        core.FrameNavigationStarting += (sender, args) => { args.Cancel = true; };
        core.PermissionRequested += (sender, args) => { args.State = CoreWebView2PermissionState.Deny; };
        core.DownloadStarting += (sender, args) => { args.Cancel = true; };
        // Handled is set first so WebView2 never opens its own window. A request is passed to the
        // default browser only when the user made it from the workbench page and it targets the
        // account page or a matching installer URL.
        core.NewWindowRequested += (sender, args) => {
            args.Handled = true;
            if (!args.IsUserInitiated || !IsWorkbench(core.Source)) {
                return;
            }
            var target = args.Uri;
            if (target != AccountVerification && (target == null || !InstallerDownload.IsMatch(target))) {
                return;
            }
            try {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            } catch (Exception) {
                MessageBox.Show(
                    this,
                    target == AccountVerification
                        ? "无法打开账号验证页。请在浏览器访问 agent-vendor.example 并打开设备管理。"
                        : "无法打开下载链接。请到 agent-vendor.example 下载新版 DorriDor Agent。",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        };
        // The first successful load swaps the status label for the browser. A failed load puts the
        // label back with an error.
        core.NavigationCompleted += (sender, args) => {
            if (closing) {
                return;
            }
            if (!args.IsSuccess) {
                ShowStartupError("工作台没有加载成功。请关闭窗口后重新启动。");
                return;
            }
            status.Visible = false;
            view.Visible = true;
        };
        core.ProcessFailed += (sender, args) => {
            if (args.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited ||
                args.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited) {
                ShowStartupError("工作台意外中断。请关闭窗口后重新启动。");
            }
        };
    }

    /// <summary>
    /// Accepts only http URLs with the handshake's exact host and port, no user info, path "/" and
    /// an empty query. A fragment is not checked, so a URL ending in "/#x" passes but "/settings"
    /// does not. Before the handshake, workbenchUri is null and every URL is refused.
    /// </summary>
    private bool IsWorkbench(string value) {
        Uri uri;
        return workbenchUri != null &&
            Uri.TryCreate(value, UriKind.Absolute, out uri) &&
            uri.Scheme == Uri.UriSchemeHttp &&
            uri.Host == workbenchUri.Host &&
            uri.Port == workbenchUri.Port &&
            uri.UserInfo.Length == 0 &&
            uri.AbsolutePath == "/" &&
            uri.Query.Length == 0;
    }

    /// <summary>
    /// Shows an error once the worker exits after startup. During shutdown ShowStartupError returns
    /// early, so that exit stays silent.
    /// </summary>
    private async void ObserveWorker() {
        await exited.Task;
        ShowStartupError("本机服务已停止。请关闭窗口后重新启动 DorriDor Agent。");
    }

    private void ShowStartupError(string message) {
        if (closing || IsDisposed) {
            return;
        }
        view.Visible = false;
        status.Text = message;
        status.Visible = true;
    }

    /// <summary>
    /// Shutdown requests from Windows and Task Manager skip the wait. Any other close is cancelled,
    /// and repeated requests while closing are ignored.
    /// </summary>
    private async void CloseAsync(object sender, FormClosingEventArgs args) {
        if (allowClose || args.CloseReason == CloseReason.WindowsShutDown || args.CloseReason == CloseReason.TaskManagerClosing) {
            return;
        }
        args.Cancel = true;
        if (closing) {
            return;
        }
        closing = true;
        view.Visible = false;
        status.Text = "正在安全关闭工作台…";
        status.Visible = true;
        var child = worker;
        if (child != null) {
            try {
                child.StandardInput.Close();
            } catch (System.IO.IOException) {
            }
            // The worker gets 40 seconds to exit after its stdin closes. After that it is killed
            // if still running.
            var winner = await Task.WhenAny(exited.Task, Task.Delay(TimeSpan.FromSeconds(40)));
            if (winner != exited.Task) {
                try {
                    if (!child.HasExited) {
                        child.Kill();
                    }
                } catch (InvalidOperationException) {
                }
            } else if (await exited.Task == 2) {
                MessageBox.Show(this,
                    "未收到站点的撤销确认。你可以在 DorriDor 官网的设备管理中查看授权状态。",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            child.Dispose();
        }
        // Reaching here means the worker has exited or been killed, so the second Close passes the
        // allowClose check.
        allowClose = true;
        Close();
    }
}
