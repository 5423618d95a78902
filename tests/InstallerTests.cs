/*
 * Checks the installer's Setup and wizard. It tests the payload zip and the bootstrapper embedded
 * as resources, and that extraction refuses entries that leave the target folder or hold a colon,
 * writing nothing. It tests that the installer's and the uninstaller's CheckDirectory both turn
 * away non-drive paths with one message, how InstallWizard sets itself up for an upgrade or a
 * fresh install, and that the uninstaller will not run without a registration. The extern alias
 * reaches the uninstaller's own Setup, since both assemblies declare a type of that name.
 */
extern alias uninstaller;

using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class InstallerTests {
    /// <summary>
    /// Reads a manifest resource from the assembly that holds the installer's Setup; the caller
    /// disposes the stream.
    /// </summary>
    private static Stream Resource(string name) {
        return typeof(Setup).Assembly.GetManifestResourceStream(name);
    }

    [Fact]
    public void CarriesTheAgentTheUninstallerAndTheWebViewBootstrapper() {
        using (var payload = new ZipArchive(Resource("DorriDor.Agent.Payload"))) {
            // Separators are turned into slashes so the expected names match however the archive
            // stored them.
            var names = payload.Entries.Select(entry => entry.FullName.Replace('\\', '/')).ToList();
            foreach (var name in new[] { "DorriDor Agent.exe", "Uninstall.exe", "runtime/node.exe", "app/desktop/windows/dorridor-worker.mjs" }) {
                Assert.Contains(name, names);
            }
        }
        using (var bootstrapper = Resource("DorriDor.Agent.WebViewBootstrapper")) {
            Assert.True(bootstrapper.Length > 0);
        }
    }

    [Fact]
    public void PayloadEntriesOutsideTheFolderOrWithAColonAreRefused() {
        // One entry climbs out of the target with "..", the other holds a colon; each gets its own
        // temp root.
        foreach (var entry in new[] { "../x", "a:b" }) {
            var root = Path.Combine(Path.GetTempPath(), "dorridor-extract-" + Guid.NewGuid().ToString("N"));
            var target = Path.Combine(root, "target");
            Directory.CreateDirectory(target);
            try {
                var zip = new MemoryStream();
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (var writer = new StreamWriter(archive.CreateEntry(entry).Open())) {
                    writer.Write("x");
                }
                zip.Position = 0;
                Assert.Throws<InvalidDataException>(() => Setup.ExtractPayload(zip, target, (percent, message) => { }));
                // The only thing left under root is the empty target folder, so extraction wrote
                // nothing before refusing.
                Assert.Equal(new[] { target }, Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories));
            } finally {
                Directory.Delete(root, true);
            }
        }
    }

    [Fact]
    public void OnlyFullDrivePathsAreInstallFolders() {
        foreach (Func<string, string> check in new Func<string, string>[] { Setup.CheckDirectory, uninstaller::Setup.CheckDirectory }) {
            foreach (var folder in new[] { @"Programs\DorriDor Agent", @"\\server\share\DorriDor Agent", @"C:\DorriDor Agent:stream" }) {
                // A relative path, a UNC share and a path with a stream colon all fail with the
                // same message, which asks for a full folder path on a local drive.
                Assert.Equal("请选择本机驱动器上的完整文件夹路径。", Assert.Throws<IOException>(() => check(folder)).Message);
            }
        }
    }

    /// <summary>The wizard's controls one level down: the header's and the page's.</summary>
    private static System.Collections.Generic.List<Control> Children(Form wizard) {
        return wizard.Controls.Cast<Control>().SelectMany(control => control.Controls.Cast<Control>()).ToList();
    }

    [Fact]
    public void TheWizardUpgradesInPlaceOrInstallsWhereChosen() {
        var previous = new Setup.Registration(@"C:\Users\a\AppData\Local\Programs\DorriDor Agent", Guid.NewGuid().ToString("N"), "0.9.0", true, false);
        Ui.Run(() => {
            using (var upgrade = new InstallWizard(previous)) {
                var controls = Children(upgrade);
                Assert.True(controls.OfType<TextBox>().Single().ReadOnly);
                Assert.False(controls.OfType<Button>().Single(button => button.Text == "浏览…").Enabled);
                Assert.Contains(controls, control => control.Text == "已安装 0.9.0  ·  新版本 " + Setup.Version);
                Assert.Equal("升级", ((Button)upgrade.AcceptButton).Text);
            }
            using (var fresh = new InstallWizard(null)) {
                var controls = Children(fresh);
                Assert.True(controls.OfType<Button>().Single(button => button.Text == "浏览…").Enabled);
                Assert.Equal("安装", ((Button)fresh.AcceptButton).Text);
            }
            // The result is unused; Ui.Run takes a Func, so the lambda must return a value.
            return 0;
        });
    }

    [Fact]
    public void TheUninstallerRefusesWhenNothingIsRegistered() {
        var run = typeof(uninstaller::Setup).GetMethod("RunUninstaller", BindingFlags.Static | BindingFlags.NonPublic);
        // Reflection wraps what RunUninstaller throws in a TargetInvocationException. With an
        // empty argument array the inner IOException tells the user to uninstall from the Windows
        // list of installed apps.
        var error = Assert.Throws<TargetInvocationException>(() => run.Invoke(null, new object[] { new string[0] }));
        Assert.IsType<IOException>(error.InnerException);
        Assert.Equal("请从 Windows 的“已安装的应用”列表卸载 DorriDor Agent。", error.InnerException.Message);
    }
}
