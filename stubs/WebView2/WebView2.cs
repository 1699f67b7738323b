// Stand-in for the WebView2 package, whose Edge runtime is missing here: the view runs
// stubs/webview2-host.js and trades lines of base64 words with it.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2HostResourceAccessKind { Allow }
    public enum CoreWebView2WebErrorStatus { Unknown }
    public class CoreWebView2EnvironmentOptions { }
    public class WebView2RuntimeNotFoundException : Exception {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }
    public class CoreWebView2Environment {
        internal string Browser, UserData;
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options) {
            // This stub only looks for a chromium file in the given folder, or in /usr/bin when it
            // is null, unlike WebView2, which looks for the Edge WebView2 runtime.
            string browser = Path.Combine(browserExecutableFolder ?? "/usr/bin", "chromium");
            if (!File.Exists(browser)) throw new WebView2RuntimeNotFoundException("No Chromium at " + browser);
            return Task.FromResult(new CoreWebView2Environment { Browser = browser, UserData = userDataFolder });
        }
    }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        internal string Text;
        public string TryGetWebMessageAsString() => Text ?? throw new ArgumentException("The message is not a string.");
    }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        public bool IsSuccess { get; internal set; }
        /// <summary>
        /// This is always Unknown in this stub, unlike WebView2, which reports why a navigation
        /// failed.
        /// </summary>
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }
    public class CoreWebView2 {
        internal StreamWriter Host;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        private void Send(params string[] words) => Host.WriteLine(string.Join(" ", Array.ConvertAll(words, w => Convert.ToBase64String(Encoding.UTF8.GetBytes(w)))));
        /// <summary>
        /// The access kind is ignored in this stub, unlike WebView2, where it controls which pages
        /// may load files from the folder.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) => Send("map", hostName, folderPath);
        public void Navigate(string uri) => Send("navigate", uri);
        public void PostWebMessageAsString(string webMessageAsString) => Send("post", webMessageAsString);
        internal void Receive(string[] w) {
            if (w[0] == "navigated") NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = w[1] == "ok" });
            else WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Text = w[0] == "string" ? w[1] : null });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : System.Windows.Forms.Control {
        public CoreWebView2 CoreWebView2 { get; private set; }
        // Completes once the host has started Chromium; events come on the caller's thread.
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            var ui = SynchronizationContext.Current;
            var started = new TaskCompletionSource<bool>();
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "stubs", "webview2-host.js");
            var host = Process.Start(new ProcessStartInfo("node", $"\"{script}\" \"{environment.UserData}\" \"{environment.Browser}\"") {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            var core = new CoreWebView2 { Host = host.StandardInput };
            core.Host.AutoFlush = true;
            host.OutputDataReceived += (o, e) => {
                if (e.Data == null) { started.TrySetException(new IOException("The browser host stopped.")); return; }
                var w = Array.ConvertAll(e.Data.Split(' '), s => Encoding.UTF8.GetString(Convert.FromBase64String(s)));
                if (w[0] == "ready") { CoreWebView2 = core; started.SetResult(true); }
                else ui.Post(_ => core.Receive(w), null);
            };
            host.BeginOutputReadLine();
            return started.Task;
        }
    }
}
