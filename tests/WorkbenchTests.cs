/*
 * Drives WorkbenchWindow on the shared UI thread and reads its private fields by reflection: the
 * web view, the status label, the worker process and its exit signal. The tests check that a
 * window loads and stops its worker on close, and that bad ready lines or an exiting worker show
 * the start-failure message. They also check that a killed worker shows the stopped message, that
 * navigation stays on the workbench root, and that the installer-link pattern accepts only https
 * links with a plain three-part version.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class WorkbenchTests {
    private const string StartFailed = "工作台未能启动。请关闭后重试，或重新运行 DorriDor 安装程序修复客户端。";
    private static readonly string WorkerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app", "desktop", "windows", "dorridor-worker.mjs");

    /// <summary>
    /// BindingFlags.Static lets a null window read a static field, as InstallerDownload does below.
    /// </summary>
    private static T Field<T>(WorkbenchWindow window, string name) {
        return (T)typeof(WorkbenchWindow).GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).GetValue(window);
    }

    private static WorkbenchWindow Open() {
        return Ui.Run(() => {
            var window = new WorkbenchWindow();
            window.Show();
            return window;
        });
    }

    private static WorkbenchWindow OpenLoaded() {
        var window = Open();
        // Loaded means the view is visible and the status label is hidden.
        Ui.Until(() => Field<WebView2>(window, "view").Visible && !Field<Label>(window, "status").Visible);
        return window;
    }

    private static void Close(WorkbenchWindow window) {
        Ui.Run(() => { window.Close(); return 0; });
        Ui.Until(() => window.IsDisposed);
    }

    /// <summary>The status text when it shows; called on the UI thread.</summary>
    private static string Status(WorkbenchWindow window) {
        var status = Field<Label>(window, "status");
        return status.Visible ? status.Text : null;
    }

    [Fact]
    public void ShowsTheWorkersPageAndStopsTheWorkerOnClose() {
        var window = OpenLoaded();
        Close(window);
        Assert.True(Field<TaskCompletionSource<int>>(window, "exited").Task.IsCompleted);
    }

    [Fact]
    public void FailedStartsAndAStoppedWorkerShowTheirMessages() {
        var original = File.ReadAllText(WorkerPath);
        // A 24-character code; the third ready line swaps it for a short one.
        var code = new string('a', 24);
        try {
            // Each script must end in the start-failure message; they differ from a working worker
            // by port 80, port 65536, a short code, or an exit with code 1.
            foreach (var worker in new[] {
                "console.log('DORRIDOR_DESKTOP_READY http://127.0.0.1:80/ " + code + "'); process.stdin.resume();",
                "console.log('DORRIDOR_DESKTOP_READY http://127.0.0.1:65536/ " + code + "'); process.stdin.resume();",
                "console.log('DORRIDOR_DESKTOP_READY http://127.0.0.1:8080/ short'); process.stdin.resume();",
                "process.exit(1);" }) {
                File.WriteAllText(WorkerPath, worker);
                var window = Open();
                Ui.Until(() => Status(window) == StartFailed);
                Close(window);
            }
        } finally {
            // The finally restores the real worker so the loaded window below and later tests can
            // start.
            File.WriteAllText(WorkerPath, original);
        }

        var loaded = OpenLoaded();
        Ui.Run(() => { Field<Process>(loaded, "worker").Kill(); return 0; });
        // Killing the process must show the stopped-service message rather than the start-failure
        // one.
        Ui.Until(() => Status(loaded) == "本机服务已停止。请关闭窗口后重新启动 DorriDor Agent。");
        Close(loaded);
    }

    [Fact]
    public void NavigatesNowhereButTheWorkbenchRoot() {
        var window = OpenLoaded();
        var core = Ui.Run(() => Field<WebView2>(window, "view").CoreWebView2);
        var root = Ui.Run(() => core.Source);
        Ui.Run(() => {
            core.Navigate(root + "?page=2");
            core.Navigate(root + "settings");
            return 0;
        });
        // Navigate returns nothing to await, so the test waits a second for both navigations to
        // settle.
        Thread.Sleep(1000);
        // Source still at the root shows that neither navigation took effect.
        Assert.Equal(root, Ui.Run(() => core.Source));
        Close(window);
    }

    [Fact]
    public void InstallerLinksNeedAPlainVersion() {
        var download = Field<Regex>(null, "InstallerDownload");
        Assert.Matches(download, "https://agent-vendor.example/downloads/DorriDor-Agent-Setup-1.20.0.exe");
        // Refused: plain http, a leading zero, an overlong last number, only two parts, and a
        // trailing newline.
        foreach (var link in new[] {
            "http://agent-vendor.example/downloads/DorriDor-Agent-Setup-1.20.0.exe",
            "https://agent-vendor.example/downloads/DorriDor-Agent-Setup-1.02.0.exe",
            "https://agent-vendor.example/downloads/DorriDor-Agent-Setup-1.2.1234567890.exe",
            "https://agent-vendor.example/downloads/DorriDor-Agent-Setup-1.2.exe",
            "https://agent-vendor.example/downloads/DorriDor-Agent-Setup-1.2.3.exe\n" }) {
            Assert.DoesNotMatch(download, link);
        }
    }
}
