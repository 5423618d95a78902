// Stand-in for Microsoft's WebView2 bootstrapper (MicrosoftEdgeWebview2Setup.exe), which no
// registry reached here serves. Run with "/silent /install", it records a runtime where the
// installer looks for one (value pv under the runtime's EdgeUpdate client key) and exits 0. It
// installs no browser.
using System;
using System.Reflection;
using Microsoft.Win32;

internal static class Program {
    private static int Main(string[] args) {
        if (args.Length != 2 || args[0] != "/silent" || args[1] != "/install") {
            return 1;
        }
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}")) {
            key.SetValue("pv", Assembly.GetExecutingAssembly().GetName().Version.ToString());
        }
        return 0;
    }
}
