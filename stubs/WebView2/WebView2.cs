// Stand-in for Microsoft's WebView2 control, whose Edge runtime exists only on Windows. It holds
// only the members DorriDor Agent uses: it fetches a page over HTTP and shows its text in a
// read-only text box. It runs no scripts and has no frames, permissions, downloads, new windows
// or renderer process, so those events are declared and never raised.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
    public class WebView2RuntimeNotFoundException : Exception {
    }

    public class CoreWebView2EnvironmentOptions {
        /// <summary>
        /// Keeps only the single sign-on flag and drops the other arguments, which the WebView2
        /// class keeps as properties.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments, string language, string targetCompatibleBrowserVersion,
            bool allowSingleSignOnUsingOSPrimaryAccount, object customSchemeRegistrations) {
            AllowSingleSignOnUsingOSPrimaryAccount = allowSingleSignOnUsingOSPrimaryAccount;
        }

        public bool AllowSingleSignOnUsingOSPrimaryAccount { get; set; }
    }

    public class CoreWebView2Environment {
        /// <summary>
        /// Ignores the browser folder and the options and never throws, unlike WebView2, whose
        /// CreateAsync throws WebView2RuntimeNotFoundException when no runtime is installed; here
        /// it only creates the user data folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options) {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    /// <summary>
    /// Plain flags here: none of them changes what the stub does, unlike WebView2, where each one
    /// switches a browser feature.
    /// </summary>
    public class CoreWebView2Settings {
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool IsBuiltInErrorPageEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        public bool IsSuccess { get; internal set; }
    }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Handled { get; set; }
    }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public class CoreWebView2 {
        private readonly WinForms.WebView2 control;
        private readonly System.Collections.Generic.List<string> scripts = new System.Collections.Generic.List<string>();

        internal CoreWebView2(WinForms.WebView2 control) {
            this.control = control;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
#pragma warning disable CS0067 // never raised: see the top of this file
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore CS0067

        /// <summary>The script is kept and its id returned; the stand-in runs no scripts.</summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) {
            scripts.Add(javaScript);
            return Task.FromResult(scripts.Count.ToString());
        }

        public async void Navigate(string uri) {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) {
                return;
            }
            string text;
            bool success;
            try {
                using (var client = new WebClient { Encoding = System.Text.Encoding.UTF8 }) {
                    text = await client.DownloadStringTaskAsync(uri);
                }
                success = true;
            } catch (WebException error) {
                text = error.Message;
                success = false;
            }
            // Navigate is called on the UI thread, so the await resumes there.
            if (control.IsDisposed) {
                return;
            }
            Source = uri;
            control.Page.Text = text;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control {
        internal readonly TextBox Page = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

        public WebView2() {
            Controls.Add(Page);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get; set; }
        public bool AllowExternalDrop { get; set; }

        /// <summary>
        /// Completes at once and ignores the environment, where WebView2 starts its browser process
        /// asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            CoreWebView2 = CoreWebView2 ?? new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}
