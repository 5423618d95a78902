/*
 * Uninstalls a per-user program in two runs. The first run checks the registration under the
 * current user's uninstall key against a marker file in the install folder, asks the user to
 * confirm, copies itself to the temp folder and starts that copy through PowerShell with --finish,
 * its own process id and the install id. The copy waits for the first run to exit, takes a named
 * mutex and reads and checks the registration again. It then renames the install folder to a
 * sibling quarantine name, removes the owned shortcuts and the registry key, and deletes the
 * quarantined tree. If removing the registration fails, the folder is moved back and Register
 * rewrites the registration. CheckDirectory vets every registered path before it is trusted or
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Setup {
    internal const string Product = "DorriDor Agent";
    private const string LaunchFile = "DorriDor Agent.exe";
    private const string LegacyLaunchFile = "DorriDor Agent.cmd";
    private const string RemoveFile = "Uninstall.exe";
    private const string Marker = ".dorridor-agent-install";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DorriDorAgent";

    /// <summary>
    /// Fallback location, used only when no uninstall key exists. DoNotVerify lets the path be
    /// computed even if the folder is absent.
    /// </summary>
    internal static readonly string DefaultDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Programs", Product);
    /// <summary>
    /// These stay null when Windows gives no rooted folder. SetShortcut then skips that shortcut
    /// unless it was selected.
    /// </summary>
    private static readonly string StartShortcut = GetShortcutPath(Environment.SpecialFolder.Programs);
    private static readonly string DesktopShortcut = GetShortcutPath(Environment.SpecialFolder.DesktopDirectory);
    internal static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

    /// <summary>
    /// Snapshot of one checked install. A null or empty InstallId marks the legacy layout, whose
    /// launcher is the .cmd file.
    /// </summary>
    internal sealed class Registration {
        internal readonly string Directory;
        internal readonly string InstallId;
        internal readonly string Version;
        internal readonly bool StartMenu;
        internal readonly bool Desktop;
        internal Registration(string directory, string id, string version, bool startMenu, bool desktop) { Directory = directory; InstallId = id; Version = version; StartMenu = startMenu; Desktop = desktop; }
    }

    [STAThread]
    private static int Main(string[] args) {
        // These switches allow paths longer than MAX_PATH and the \\?\ form that DeleteOwnedTree
        // builds. They are set before any path call runs.
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try { return RunUninstaller(args); } catch (Exception error) { MessageBox.Show(error.Message, Product, MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
    }

    internal static Icon ProductIcon() { return Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); }

    /// <summary>
    /// A zero timeout makes a second concurrent operation fail at once instead of waiting. An
    /// abandoned mutex still grants ownership to this thread, so the ReleaseMutex in finally stays
    /// valid.
    /// </summary>
    private static void RunExclusive(Action action) {
        using (Mutex operation = new Mutex(false, @"Local\DorriDorAgentInstaller")) {
            bool acquired;
            try { acquired = operation.WaitOne(0); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) { throw new IOException("另一个 DorriDor Agent 安装操作正在执行。"); }
            try { action(); } finally { operation.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// Plain case-insensitive text comparison with no normalisation. Both sides must already be
    /// full paths written the same way.
    /// </summary>
    private static bool SamePath(string first, string second) { return String.Equals(first, second, StringComparison.OrdinalIgnoreCase); }
    private static string GetShortcutPath(Environment.SpecialFolder folder) {
        string folderPath = Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify);
        if (!Path.IsPathRooted(folderPath)) { return null; }
        return Path.Combine(folderPath, Product + ".lnk");
    }

    internal static string CheckDirectory(string directory) {
        directory = directory.Trim();
        // Accepts only drive-letter absolute paths: at least four characters, then a letter, a
        // colon, a slash or backslash, and no later colon. For example "D:/Apps" passes, while
        // "C:\" (too short), UNC paths and relative paths are rejected.
        if (directory.Length < 4 || !char.IsLetter(directory[0]) || directory[1] != ':' || (directory[2] != '\\' && directory[2] != '/') || directory.IndexOf(':', 2) != -1) {
            throw new IOException("请选择本机驱动器上的完整文件夹路径。");
        }
        DirectoryInfo requested = new DirectoryInfo(Path.GetFullPath(directory).TrimEnd('\\', '/'));
        // A null Parent means the path is a drive root, which is refused as an install folder.
        if (requested.Parent == null) { throw new IOException("请在驱动器中为程序指定一个文件夹。"); }

        // The stack is filled from the folder up to the root, so the loop checks ancestors root
        // first. Levels that do not exist yet are skipped. A reparse point or a plain file at any
        // level rejects the path.
        Stack<DirectoryInfo> levels = new Stack<DirectoryInfo>();
        for (DirectoryInfo current = requested; current != null; current = current.Parent) { levels.Push(current); }
        foreach (DirectoryInfo current in levels) {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(current.FullName); }
            catch (FileNotFoundException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            if ((attributes & FileAttributes.ReparsePoint) != 0) { throw new IOException("请选择直接位于本机驱动器上的文件夹。该位置包含链接或重定向。"); }
            if ((attributes & FileAttributes.Directory) == 0) { throw new IOException("安装位置与现有文件重名。"); }
        }
        DriveInfo drive = new DriveInfo(requested.Root.FullName);
        // The drive must be ready, and network and CD-ROM drives are refused.
        if (!drive.IsReady || drive.DriveType == DriveType.Network || drive.DriveType == DriveType.CDRom) { throw new IOException("请选择可用的本机驱动器。"); }
        return requested.FullName;
    }

    /// <summary>
    /// Returns null when nothing is installed. Without a key it falls back to the default folder,
    /// but only if the marker file is there. With a key, the registered path goes through
    /// CheckDirectory first, so a bad registered path throws rather than reading as not installed.
    /// </summary>
    private static Registration ReadRegistration() {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey)) {
            string location = key == null ? DefaultDirectory : key.GetValue("InstallLocation") as string;
            if (String.IsNullOrEmpty(location)) { return null; }
            string id = key == null ? null : key.GetValue("InstallId") as string;
            if (key != null) { location = CheckDirectory(location); }
            if (!Directory.Exists(location)) { return null; }
            if (key == null && !File.Exists(Path.Combine(location, Marker))) { return null; }

            // Checked again so the no-key path is canonical, and so reparse points are tested now
            // that the folder is known to exist.
            location = CheckDirectory(location);
            string marker = Path.Combine(location, Marker);
            if (!File.Exists(marker)) { if (key == null) { return null; } throw new IOException("无法识别已注册的 DorriDor Agent 安装位置：" + location); }
            if ((File.GetAttributes(marker) & FileAttributes.ReparsePoint) != 0) { throw new IOException("无法读取安装标记。"); }
            // Marker layout: the first line is the version and the second line is the install id.
            string[] marked = File.ReadAllLines(marker);
            string version = marked.Length == 0 ? "" : marked[0];
            System.Version parsed;
            Guid parsedId;
            // Legacy install: no id, the default folder, a one-line marker and the .cmd launcher.
            // Current install: a 32-hex-digit "N" GUID that matches the second marker line, plus
            // the .exe launcher. Either kind also needs a parseable version and the uninstaller
            // file.
            bool legacy = String.IsNullOrEmpty(id) && SamePath(location, DefaultDirectory) && marked.Length == 1 && File.Exists(Path.Combine(location, LegacyLaunchFile));
            bool current = Guid.TryParseExact(id, "N", out parsedId) && marked.Length == 2 && String.Equals(id, marked[1], StringComparison.Ordinal) && File.Exists(Path.Combine(location, LaunchFile));
            if (!System.Version.TryParse(version, out parsed) || !File.Exists(Path.Combine(location, RemoveFile)) || (!legacy && !current)) {
                throw new IOException("安装标记与 DorriDor Agent 注册信息不一致：" + location);
            }
            // The shortcut flags record which existing shortcuts point into this install. On
            // rollback, Register recreates exactly those.
            return new Registration(location, id, version, ShortcutIsOwned(StartShortcut, location), ShortcutIsOwned(DesktopShortcut, location));
        }
    }

    /// <summary>
    /// Matches processes by name, then by full executable path, so node processes running from
    /// other folders are ignored. Processes whose main module can't be read are skipped.
    /// </summary>
    private static void CheckAgentClosed(string directory) {
        string appPath = Path.Combine(directory, LaunchFile);
        string runtimePath = Path.Combine(directory, "runtime", "node.exe");
        foreach (string processName in new[] { Product, "node" }) {
            foreach (Process process in Process.GetProcessesByName(processName)) {
                using (process) {
                    string path;
                    try { path = process.MainModule.FileName; }
                    catch (Win32Exception) { continue; }
                    catch (InvalidOperationException) { continue; }
                    if (SamePath(path, appPath) || SamePath(path, runtimePath)) { throw new IOException("请先退出正在运行的 DorriDor Agent，然后重试。"); }
                }
            }
        }
    }
    private static void DeleteOwnedTree(string directory) {
        // The path is vetted again before deletion. The \\?\ prefix lets deep trees past MAX_PATH
        // be removed.
        string canonical = CheckDirectory(directory);
        DirectoryInfo owned = new DirectoryInfo(ExtendedPath(canonical));
        if (!owned.Exists) { return; }
        DeleteEntries(owned);
    }
    private static string ExtendedPath(string canonical) { return @"\\?\" + canonical; }
    private static void DeleteEntries(DirectoryInfo directory) {
        foreach (FileSystemInfo entry in directory.EnumerateFileSystemInfos()) {
            DirectoryInfo child = entry as DirectoryInfo;
            // Recursion enters only real folders. A linked folder is deleted as a single entry,
            // which removes the link but not the contents of its target.
            if (child != null && (entry.Attributes & FileAttributes.ReparsePoint) == 0) { DeleteEntries(child); }
            else { entry.Delete(); }
        }
        directory.Delete();
    }

    /// <summary>
    /// Late-bound COM call to WScript.Shell. CreateShortcut loads an existing .lnk or returns a new
    /// object, and nothing is written to disk until Save.
    /// </summary>
    private static dynamic Shortcut(string path) {
        Type type = Type.GetTypeFromProgID("WScript.Shell", true);
        dynamic shell = Activator.CreateInstance(type);
        return shell.CreateShortcut(path);
    }
    private static bool ShortcutIsOwned(string path, string directory) {
        if (!File.Exists(path)) { return false; }
        // A shortcut that is itself a reparse point is never treated as owned.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) { return false; }
        string target = Shortcut(path).TargetPath;
        return SamePath(target, Path.Combine(directory, LaunchFile)) || SamePath(target, Path.Combine(directory, LegacyLaunchFile));
    }
    /// <summary>
    /// When selected is false, only a shortcut owned by this install is deleted. When selected is
    /// true, a foreign shortcut with the same name stops the operation instead of being
    /// overwritten. Legacy installs target the .cmd launcher and get no icon.
    /// </summary>
    private static void SetShortcut(string path, Registration installation, bool selected) {
        if (path == null) {
            if (selected) { throw new IOException("Windows 未提供快捷方式文件夹。请取消对应的快捷方式选项。"); }
            return;
        }
        bool currentOwner = ShortcutIsOwned(path, installation.Directory);
        if (!selected) {
            if (currentOwner) { File.Delete(path); }
            return;
        }
        if (!currentOwner && File.Exists(path)) { throw new IOException("已有同名快捷方式，请先移动它：" + path); }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string launch = Path.Combine(installation.Directory, String.IsNullOrEmpty(installation.InstallId) ? LegacyLaunchFile : LaunchFile);
        dynamic shortcut = Shortcut(path);
        shortcut.TargetPath = launch;
        shortcut.WorkingDirectory = installation.Directory;
        shortcut.Description = Product;
        if (!String.IsNullOrEmpty(installation.InstallId)) { shortcut.IconLocation = launch + ",0"; }
        shortcut.Save();
    }
    /// <summary>
    /// Shortcuts are written before the key. For legacy installs, InstallId and DisplayIcon are
    /// removed so no stale values remain. Here it runs only during rollback.
    /// </summary>
    private static void Register(Registration installation) {
        SetShortcut(StartShortcut, installation, installation.StartMenu);
        SetShortcut(DesktopShortcut, installation, installation.Desktop);
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
            key.SetValue("DisplayName", Product);
            key.SetValue("DisplayVersion", installation.Version);
            key.SetValue("Publisher", "DorriDor");
            key.SetValue("InstallLocation", installation.Directory);
            key.SetValue("UninstallString", "\"" + Path.Combine(installation.Directory, RemoveFile) + "\"");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            if (String.IsNullOrEmpty(installation.InstallId)) { key.DeleteValue("InstallId", false); key.DeleteValue("DisplayIcon", false); }
            else { key.SetValue("InstallId", installation.InstallId); key.SetValue("DisplayIcon", "\"" + Path.Combine(installation.Directory, LaunchFile) + "\",0"); }
        }
    }

    private static void ClearRegistration(Registration installation) {
        SetShortcut(StartShortcut, installation, false);
        SetShortcut(DesktopShortcut, installation, false);
        // Passing false means a missing key raises no error.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
    }
    /// <summary>
    /// With "--finish &lt;pid&gt; &lt;installId&gt;" it does the removal. Otherwise it runs the
    /// interactive first stage.
    /// </summary>
    private static int RunUninstaller(string[] args) {
        int processId;
        if (args.Length == 3 && args[0] == "--finish" && Int32.TryParse(args[1], out processId)) {
            // Waits up to ten seconds for the first stage to exit, so its executable inside the
            // folder is released before the move. ArgumentException means that process has already
            // exited.
            try { using (Process original = Process.GetProcessById(processId)) { if (!original.WaitForExit(10000)) { throw new IOException("请关闭卸载窗口后重试。"); } } }
            catch (ArgumentException) { }
            RunExclusive(delegate {
                Registration registered = ReadRegistration();
                // The id must match the argument, so the worker only removes the install the user
                // confirmed.
                if (registered == null || registered.InstallId != args[2]) { throw new IOException("未识别到要卸载的 DorriDor Agent 安装。"); }
                CheckAgentClosed(registered.Directory);
                // A sibling folder keeps Directory.Move a rename on the same volume. If a file is
                // locked, the move throws and nothing has changed yet.
                string quarantine = Path.Combine(Path.GetDirectoryName(registered.Directory), ".ofa-remove-" + Guid.NewGuid().ToString("N"));
                Directory.Move(registered.Directory, quarantine);
                try { ClearRegistration(registered); }
                catch { Directory.Move(quarantine, registered.Directory); Register(registered); throw; }
                // Deletion comes last. An error here reaches Main after the registration is
                // already gone.
                DeleteOwnedTree(quarantine);
            });
            MessageBox.Show("DorriDor Agent 已卸载。你的本机项目及对话已保留。", Product, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }

        Registration registeredProduct = ReadRegistration();
        string current = Assembly.GetExecutingAssembly().Location;
        // Runs only with no arguments, for a registered current-format install, and when this
        // executable is that install's uninstaller file. Legacy installs are sent to the Windows
        // app list.
        if (args.Length != 0 || registeredProduct == null || String.IsNullOrEmpty(registeredProduct.InstallId) || !SamePath(current, Path.Combine(registeredProduct.Directory, RemoveFile))) {
            throw new IOException("请从 Windows 的“已安装的应用”列表卸载 DorriDor Agent。");
        }
        CheckAgentClosed(registeredProduct.Directory);
        if (MessageBox.Show("卸载 DorriDor Agent？你的本机项目和对话将保留。", Product, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) { return 0; }
        // A copy in temp is needed because the running executable sits inside the folder that will
        // be moved and deleted.
        string worker = Path.Combine(Path.GetTempPath(), "DorriDorAgentRemove-" + Guid.NewGuid().ToString("N") + ".exe");
        File.Copy(current, worker);
        // Builds a PowerShell single-quoted literal, doubling any embedded quote. For example,
        // O'Neil becomes 'O''Neil'.
        string quotedWorker = "'" + worker.Replace("'", "''") + "'";
        // The finally block removes the temp copy after the worker ends, whether or not it
        // succeeded.
        string script = "$worker = " + quotedWorker + "\r\ntry { & $worker --finish " + Process.GetCurrentProcess().Id + " " + registeredProduct.InstallId + " } finally { Remove-Item -LiteralPath $worker -Force -ErrorAction SilentlyContinue }";
        string powershell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
        // EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so no
        // argument quoting is needed. The process is not awaited, and this stage exits at once,
        // which lets the worker's wait finish.
        try { Process.Start(new ProcessStartInfo(powershell, "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script))) { UseShellExecute = false, CreateNoWindow = true }); }
        catch { File.Delete(worker); throw; }
        return 0;
    }
}
