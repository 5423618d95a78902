/*
 * Installs or upgrades a per-user agent from a zip payload embedded in this executable, with Main
 * opening a wizard that receives the result of ReadRegistration. Install runs under a session-wide
 * mutex. It checks the existing registration against an on-disk marker, validates the destination
 * and ensures the WebView2 runtime is present. It then extracts into a sibling staging folder and
 * swaps that folder into place, keeping the previous folder as a backup for rollback. Shortcuts
 * and the per-user Uninstall entry are written only after the swap, and the marker's version and
 * install id tie the folder to its registration.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Static installer logic shared by Main and the wizard; all filesystem and registry work for one
/// install goes through Install, which serializes it with RunExclusive.
/// </summary>
internal static class Setup {
  internal const string Product = "DorriDor Agent";
  /// <summary>
  /// DoNotVerify yields the path even when the folder does not exist; ReadRegistration also probes
  /// it when no Uninstall key exists, to detect a marker-only installation.
  /// </summary>
  internal static readonly string DefaultDirectory = System.IO.Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
    "Programs", "DorriDor Agent");
  private const string LaunchFile = "DorriDor Agent.exe";
  private const string LegacyLaunchFile = "DorriDor Agent.cmd";
  private const string RemoveFile = "Uninstall.exe";
  private const string Marker = ".dorridor-agent-install";
  private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DorriDorAgent";
  /// <summary>
  /// Either shortcut path is null when Windows gives no rooted folder; SetShortcut accepts null
  /// only when that shortcut is not selected.
  /// </summary>
  private static readonly string StartShortcut = GetShortcutPath(Environment.SpecialFolder.Programs);
  private static readonly string DesktopShortcut = GetShortcutPath(Environment.SpecialFolder.DesktopDirectory);
  internal static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

  [STAThread]
  private static int Main(string[] args) {
    // These switches are set before any path work in the process so the long-path and
    // extended-prefix handling used below is allowed.
    AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
    AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    try {
      // Any command-line argument is refused; the wizard is the only way in, and the exception
      // lands in the catch below with exit code 1.
      if (args.Length != 0) throw new ArgumentException("请双击安装程序打开安装向导。");
      // An inconsistent existing installation makes ReadRegistration throw, so the wizard is never
      // shown in that case.
      using (var wizard = new InstallWizard(ReadRegistration())) Application.Run(wizard);
      return 0;
    } catch (Exception exception) {
      MessageBox.Show(exception.Message, Product, MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    }
  }

  internal static Icon ProductIcon() {
    return Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
  }

  /// <summary>
  /// WaitOne(0) does not block: a second installer in the same session fails at once. An abandoned
  /// mutex still passes ownership to this thread, so it counts as owned. ReleaseMutex is reached
  /// only after ownership was obtained.
  /// </summary>
  private static void RunExclusive(Action action) {
    using (var mutex = new Mutex(false, @"Local\DorriDorAgentInstaller")) {
      bool owned;
      try { owned = mutex.WaitOne(0); }
      catch (AbandonedMutexException) { owned = true; }
      if (!owned) throw new IOException("另一个 DorriDor Agent 安装操作正在执行。");
      try { action(); }
      finally { mutex.ReleaseMutex(); }
    }
  }

  /// <summary>
  /// No normalization happens here, so callers compare paths already normalized by CheckDirectory
  /// or built with Path.Combine.
  /// </summary>
  private static bool SamePath(string first, string second) {
    return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Immutable snapshot of one installation. An empty InstallId marks the older .cmd-launched
  /// layout. The two flags mean selected shortcuts when planned, or shortcuts pointing into
  /// Directory when read back.
  /// </summary>
  internal sealed class Registration {
    internal readonly string Directory;
    internal readonly string InstallId;
    internal readonly string Version;
    internal readonly bool StartMenu;
    internal readonly bool Desktop;

    internal Registration(string directory, string id, string version, bool startMenu, bool desktop) {
      Directory = directory;
      InstallId = id;
      Version = version;
      StartMenu = startMenu;
      Desktop = desktop;
    }
  }

  private static string GetShortcutPath(Environment.SpecialFolder folder) {
    string path = Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify);
    // An unavailable special folder comes back as an empty string, which is not rooted, so null is
    // returned.
    if (!System.IO.Path.IsPathRooted(path)) return null;
    return System.IO.Path.Combine(path, Product + ".lnk");
  }

  /// <summary>
  /// Accepts only an absolute drive-letter path such as "C:\Apps\Agent"; "C:", "C:Apps", UNC paths
  /// and any further colon are refused. The IndexOf search starts at index 2 to skip the drive
  /// colon.
  /// </summary>
  internal static string CheckDirectory(string directory) {
    directory = directory.Trim();
    if (directory.Length < 4 || !char.IsLetter(directory[0]) || directory[1] != ':' || (directory[2] != '\\' && directory[2] != '/') || directory.IndexOf(':', 2) != -1)
      throw new IOException("请选择本机驱动器上的完整文件夹路径。");
    // Trailing separators are trimmed so "D:\Agent\" and "D:\Agent" normalize to the same string
    // for SamePath.
    var normalized = new DirectoryInfo(System.IO.Path.GetFullPath(directory).TrimEnd('\\', '/'));
    if (normalized.Parent == null) throw new IOException("请在驱动器中为程序指定一个文件夹。");
    // The stack reverses the parent walk so components are checked from the root downward. Missing
    // components are skipped because they will be created later; an existing link, junction or
    // file in the chain fails the check.
    var chain = new Stack<DirectoryInfo>();
    for (var current = normalized; current != null; current = current.Parent) chain.Push(current);
    foreach (var item in chain) {
      FileAttributes attributes;
      try { attributes = File.GetAttributes(item.FullName); }
      catch (FileNotFoundException) { continue; }
      catch (DirectoryNotFoundException) { continue; }
      if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("请选择直接位于本机驱动器上的文件夹。该位置包含链接或重定向。");
      if ((attributes & FileAttributes.Directory) == 0) throw new IOException("安装位置与现有文件重名。");
    }
    // Network, optical and not-ready drives are refused, judged by the root of the normalized
    // path.
    var drive = new DriveInfo(normalized.Root.FullName);
    if (!drive.IsReady || drive.DriveType == DriveType.Network || drive.DriveType == DriveType.CDRom)
      throw new IOException("请选择可用的本机驱动器。");
    return normalized.FullName;
  }

  /// <summary>
  /// Returns null when nothing is installed and throws when a registration exists but the folder
  /// does not match it. Without a key, only a DefaultDirectory containing the marker counts as
  /// installed.
  /// </summary>
  private static Registration ReadRegistration() {
    using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey)) {
      string directory = key == null ? DefaultDirectory : key.GetValue("InstallLocation") as string;
      if (string.IsNullOrEmpty(directory)) return null;
      string id = key == null ? null : key.GetValue("InstallId") as string;
      // A registered location is validated before the existence test, so an unusable path throws
      // instead of reading as not installed.
      if (key != null) directory = CheckDirectory(directory);
      if (!Directory.Exists(directory)) return null;
      if (key == null && !File.Exists(System.IO.Path.Combine(directory, Marker))) return null;
      // Normalizes the unregistered default path too, and re-checks a registered one now that it
      // exists.
      directory = CheckDirectory(directory);
      string markerPath = System.IO.Path.Combine(directory, Marker);
      if (!File.Exists(markerPath)) {
        if (key == null) return null;
        throw new IOException("无法识别已注册的 DorriDor Agent 安装位置：" + directory);
      }
      FileAttributes markerAttributes = File.GetAttributes(markerPath);
      if ((markerAttributes & FileAttributes.ReparsePoint) != 0) throw new IOException("无法读取安装标记。");
      // Marker lines are version then install id; the older layout has only the version line.
      string[] marker = File.ReadAllLines(markerPath);
      string markerVersion = marker.Length == 0 ? "" : marker[0];
      Version version;
      Guid ignored;
      bool legacy = string.IsNullOrEmpty(id) && SamePath(directory, DefaultDirectory) && marker.Length == 1 && File.Exists(System.IO.Path.Combine(directory, LegacyLaunchFile));
      bool managed = Guid.TryParseExact(id, "N", out ignored) && marker.Length == 2 && string.Equals(id, marker[1], StringComparison.Ordinal) && File.Exists(System.IO.Path.Combine(directory, LaunchFile));
      // Both layouts need a parseable version and the uninstaller; failing either layout check
      // throws rather than returning null.
      if (!System.Version.TryParse(markerVersion, out version) || !File.Exists(System.IO.Path.Combine(directory, RemoveFile)) || (!legacy && !managed))
        throw new IOException("安装标记与 DorriDor Agent 注册信息不一致：" + directory);
      // Shortcut flags record whether existing shortcuts point into this folder, so an upgrade can
      // keep them.
      return new Registration(directory, id, markerVersion, ShortcutIsOwned(StartShortcut, directory), ShortcutIsOwned(DesktopShortcut, directory));
    }
  }

  internal static void OpenAgent(string directory) {
    // The launcher is started directly, without the shell, with the install folder as its working
    // directory.
    Process.Start(new ProcessStartInfo(System.IO.Path.Combine(directory, LaunchFile)) {
      WorkingDirectory = directory,
      UseShellExecute = false
    });
  }

  /// <summary>
  /// Looks up processes by both names and throws if any runs from this folder's launcher or
  /// runtime\node.exe. Processes whose main module cannot be read are skipped.
  /// </summary>
  private static void CheckAgentClosed(string directory) {
    string appPath = System.IO.Path.Combine(directory, LaunchFile);
    string nodePath = System.IO.Path.Combine(directory, "runtime", "node.exe");
    foreach (string name in new[] { Product, "node" }) {
      foreach (Process process in Process.GetProcessesByName(name)) using (process) {
        string executable;
        try { executable = process.MainModule.FileName; }
        catch (Win32Exception) { continue; }
        catch (InvalidOperationException) { continue; }
        if (SamePath(executable, appPath) || SamePath(executable, nodePath)) throw new IOException("请先退出正在运行的 DorriDor Agent，然后重试。");
      }
    }
  }

  /// <summary>
  /// Re-validates the path, then deletes through the \\?\ form so paths past the classic length
  /// limit work; a missing folder is a no-op.
  /// </summary>
  private static void DeleteOwnedTree(string directory) {
    string canonical = CheckDirectory(directory);
    var root = new DirectoryInfo(ExtendedPath(canonical));
    if (root.Exists) DeleteEntries(root);
  }

  private static string ExtendedPath(string canonical) {
    return @"\\?\" + canonical;
  }

  /// <summary>
  /// Recurses only into real directories; a linked directory is deleted as a link, so its target's
  /// contents are left alone. Each directory is removed after its entries.
  /// </summary>
  private static void DeleteEntries(DirectoryInfo directory) {
    foreach (var item in directory.EnumerateFileSystemInfos()) {
      var child = item as DirectoryInfo;
      if (child != null && (item.Attributes & FileAttributes.ReparsePoint) == 0) DeleteEntries(child);
      else item.Delete();
    }
    directory.Delete();
  }

  /// <summary>
  /// Late-bound WScript.Shell; CreateShortcut opens an existing .lnk or returns an unsaved new one.
  /// </summary>
  private static object Shortcut(string path) {
    var type = Type.GetTypeFromProgID("WScript.Shell", true);
    dynamic shell = Activator.CreateInstance(type);
    return shell.CreateShortcut(path);
  }

  /// <summary>
  /// A shortcut is owned only if it exists, is not itself a link, and targets either launcher in
  /// the given folder.
  /// </summary>
  private static bool ShortcutIsOwned(string path, string directory) {
    if (!File.Exists(path)) return false;
    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return false;
    dynamic shortcut = Shortcut(path);
    string target = shortcut.TargetPath;
    return SamePath(target, System.IO.Path.Combine(directory, LaunchFile)) ||
      SamePath(target, System.IO.Path.Combine(directory, LegacyLaunchFile));
  }

  /// <summary>
  /// Unselected removes only an owned shortcut. Selected refuses to replace a foreign one, then
  /// points at the .cmd launcher for an empty id and the .exe otherwise; only the .exe supplies the
  /// icon.
  /// </summary>
  private static void SetShortcut(string path, Registration installation, bool selected) {
    if (path == null) {
      if (selected) throw new IOException("Windows 未提供快捷方式文件夹。请取消对应的快捷方式选项。");
      return;
    }
    bool owned = ShortcutIsOwned(path, installation.Directory);
    if (!selected) {
      if (owned) File.Delete(path);
      return;
    }
    if (!owned && File.Exists(path)) throw new IOException("已有同名快捷方式，请先移动它：" + path);
    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
    string launcher = System.IO.Path.Combine(installation.Directory,
      String.IsNullOrEmpty(installation.InstallId) ? LegacyLaunchFile : LaunchFile);
    dynamic shortcut = Shortcut(path);
    shortcut.TargetPath = launcher;
    shortcut.WorkingDirectory = installation.Directory;
    shortcut.Description = Product;
    if (!String.IsNullOrEmpty(installation.InstallId)) shortcut.IconLocation = launcher + ",0";
    shortcut.Save();
  }

  /// <summary>
  /// Shortcuts are written before the key, so a shortcut conflict throws before the Uninstall entry
  /// changes. CreateSubKey reuses an existing key and each value is overwritten.
  /// </summary>
  private static void Register(Registration installation) {
    SetShortcut(StartShortcut, installation, installation.StartMenu);
    SetShortcut(DesktopShortcut, installation, installation.Desktop);
    using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
      key.SetValue("DisplayName", Product);
      key.SetValue("DisplayVersion", installation.Version);
      key.SetValue("Publisher", "DorriDor");
      key.SetValue("InstallLocation", installation.Directory);
      key.SetValue("UninstallString", "\"" + System.IO.Path.Combine(installation.Directory, RemoveFile) + "\"");
      key.SetValue("NoModify", 1, RegistryValueKind.DWord);
      key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
      // Removing InstallId keeps a rolled-back older registration readable as the legacy layout by
      // ReadRegistration.
      if (String.IsNullOrEmpty(installation.InstallId)) {
        key.DeleteValue("InstallId", false);
        key.DeleteValue("DisplayIcon", false);
      } else {
        key.SetValue("InstallId", installation.InstallId);
        key.SetValue("DisplayIcon", "\"" + System.IO.Path.Combine(installation.Directory, LaunchFile) + "\",0");
      }
    }
  }

  /// <summary>
  /// Only owned shortcuts are deleted; passing false makes a missing Uninstall key not an error.
  /// </summary>
  private static void ClearRegistration(Registration installation) {
    SetShortcut(StartShortcut, installation, false);
    SetShortcut(DesktopShortcut, installation, false);
    Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
  }

  internal static void Install(string destination, bool startMenu, bool desktop, Action<int, string> progress) {
    RunExclusive(() => {
      Registration installed = ReadRegistration();
      string directory = CheckDirectory(destination);
      // An upgrade must target the registered folder; moving an install means uninstalling first.
      if (installed != null && !SamePath(installed.Directory, directory)) throw new IOException("已有安装需要在原位置升级。如需更换位置，请先卸载旧版。");
      // Downgrades are refused while an equal version reinstalls; installed.Version already passed
      // TryParse in ReadRegistration.
      if (installed != null && new Version(installed.Version) > new Version(Version))
        throw new IOException("此电脑已安装较新的 DorriDor Agent。");
      bool existed = Directory.Exists(directory);
      if (installed != null) CheckAgentClosed(directory);
      else if (existed && Directory.EnumerateFileSystemEntries(directory).Any()) throw new IOException("请选择空文件夹，或为 DorriDor Agent 指定一个新文件夹。");
      // Repeats SetShortcut's conflict test up front so a foreign shortcut fails before anything
      // is extracted.
      if ((startMenu && File.Exists(StartShortcut) && !ShortcutIsOwned(StartShortcut, directory)) ||
        (desktop && File.Exists(DesktopShortcut) && !ShortcutIsOwned(DesktopShortcut, directory)))
        throw new IOException("已有同名快捷方式。请先移动它，或取消对应的快捷方式选项。");
      string parent = System.IO.Path.GetDirectoryName(directory);
      // An upgrade keeps its id; a new or legacy install gets a fresh one, which turns a legacy
      // install into a managed one.
      string installId = installed != null && !String.IsNullOrEmpty(installed.InstallId)
        ? installed.InstallId : Guid.NewGuid().ToString("N");
      var planned = new Registration(directory, installId, Version, startMenu, desktop);
      // Staging and backup share one suffix and sit beside the destination, so each Directory.Move
      // is a rename on the same volume.
      string suffix = Guid.NewGuid().ToString("N");
      string staging = System.IO.Path.Combine(parent, ".ofa-install-" + suffix);
      string backup = System.IO.Path.Combine(parent, ".ofa-backup-" + suffix);
      Directory.CreateDirectory(staging);
      try {
      // Progress runs 4 for the runtime, 10 to 92 for extraction, then 95 and 100.
      EnsureWebViewRuntime(progress);
      using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("DorriDor.Agent.Payload")) {
        ExtractPayload(payload, staging, progress);
      }
      // The marker is written last, in the two-line form ReadRegistration requires for a managed
      // install.
      File.WriteAllLines(System.IO.Path.Combine(staging, Marker), new[] { Version, installId }, Encoding.ASCII);
      progress(95, "正在设置快捷方式与卸载入口…");
      if (existed) Directory.Move(directory, backup);
      bool movedNew = false;
      try {
        Directory.Move(staging, directory);
        movedNew = true;
        Register(planned);
      } catch {
        if (movedNew) DeleteOwnedTree(directory);
        if (existed) Directory.Move(backup, directory);
        if (installed != null) Register(installed);
        else if (movedNew) ClearRegistration(planned);
        throw;
      }
      DeleteOwnedTree(backup);
      } finally {
        // After a successful swap the staging path no longer exists, so this only cleans up after
        // an earlier failure.
        DeleteOwnedTree(staging);
      }
      progress(100, "安装完成");
    }); 
  }

  internal static void ExtractPayload(Stream payload, string directory, Action<int, string> progress) {
    // The trailing separator keeps the prefix check from accepting a sibling such as "Agent2" for
    // root "Agent".
    string destinationRoot = System.IO.Path.GetFullPath(directory).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
    var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    using (var archive = new ZipArchive(payload, ZipArchiveMode.Read)) {
      long planned = archive.Entries.Sum(entry => entry.Length);
      // Uncompressed size plus 32 MiB headroom is required. The message rounds up, e.g. 100 MiB
      // planned gives 132 MiB / 1 MiB + 1 = 133 MB.
      if (new DriveInfo(System.IO.Path.GetPathRoot(destinationRoot)).AvailableFreeSpace < planned + 32L * 1024 * 1024)
        throw new IOException("该驱动器的可用空间不足。安装至少需要 " + ((planned + 32L * 1024 * 1024) / 1048576 + 1) + " MB 可用空间。");
      long total = 0;
      int lastPercent = 0;
      foreach (var entry in archive.Entries) {
        string destination = System.IO.Path.GetFullPath(System.IO.Path.Combine(destinationRoot, entry.FullName));
        // Refuses entries that resolve outside the root, such as "../x", and any name containing a
        // colon.
        if (!destination.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase) || entry.FullName.IndexOf(':') != -1)
          throw new InvalidDataException("安装内容路径无效。");
        string entryDirectory = System.IO.Path.GetDirectoryName(destination);
        // The set avoids calling CreateDirectory once per file in the same folder.
        if (directories.Add(entryDirectory)) Directory.CreateDirectory(ExtendedPath(entryDirectory));
        // This overload does not overwrite, so a duplicate entry name throws.
        entry.ExtractToFile(ExtendedPath(destination));
        total += entry.Length;
        // Maps bytes to 10..92: half the bytes gives 10 + 41 = 51, and an empty payload reports
        // 92. Only increases are reported.
        int percent = planned == 0 ? 92 : 10 + (int)(total * 82 / planned);
        if (percent > lastPercent) { lastPercent = percent; progress(lastPercent, "正在复制应用和内核文件…"); }
      }
    }
  }

  private static bool HasWebViewRuntime() {
    using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
    using (var installed = machine.OpenSubKey(@"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
    using (var user = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}")) {
      Version version;
      var zero = new Version(0, 0, 0, 0);
      return (installed != null && System.Version.TryParse(installed.GetValue("pv") as string, out version) && version > zero) ||
        (user != null && System.Version.TryParse(user.GetValue("pv") as string, out version) && version > zero);
    }
  }

  /// <summary>
  /// The embedded bootstrapper is copied with CreateNew into a unique temp folder and run silently
  /// for up to 300000 ms (five minutes). Success is judged by re-reading the registry, and the exit
  /// code appears only in the failure message.
  /// </summary>
  private static void EnsureWebViewRuntime(Action<int, string> progress) {
    if (HasWebViewRuntime()) return;
    progress(4, "正在从微软安装 WebView2 运行时…");
    string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DorriDorWebView-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(folder);
    string bootstrapper = System.IO.Path.Combine(folder, "MicrosoftEdgeWebview2Setup.exe");
    try {
      using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("DorriDor.Agent.WebViewBootstrapper"))
      using (FileStream destination = new FileStream(bootstrapper, FileMode.CreateNew, FileAccess.Write))
        source.CopyTo(destination);
      using (Process installer = Process.Start(new ProcessStartInfo(bootstrapper, "/silent /install") {
        WorkingDirectory = folder, UseShellExecute = false, CreateNoWindow = true
      })) {
        if (!installer.WaitForExit(300000)) throw new IOException("微软 WebView2 安装超时，请检查网络后重试。");
        if (!HasWebViewRuntime()) throw new IOException("微软 WebView2 运行时安装失败（" + installer.ExitCode + "）。请检查网络及系统安装设置后重试。");
      }
    } finally {
      // Cleanup is best effort; an IO or access failure here (such as a bootstrapper still running
      // after the timeout) must not hide the original result.
      try { File.Delete(bootstrapper); Directory.Delete(folder); } catch (IOException) {} catch (UnauthorizedAccessException) {}
    }
  }
}
