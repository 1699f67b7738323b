/*
 * Runs one text-recognition request by loading a page from a web folder beside the executable's
 * parent directory into a hidden WebView2 and exchanging string messages with it. Main checks the
 * arguments, builds an off-screen form and runs its message loop, and the form's Load handler
 * starts the browser and navigates. The page posts "ready", receives a JSON request, then replies
 * "OK:" with the text or "ERR:" with a message. Whichever handler closes the form first sets the
 * shared code, which becomes the exit code: 0 success, 1 failure, 2 bad input, 3 timeout.
 */
using System;
using System.Text;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ZiXing {
    internal static class OcrProgram {
        private static void Err(string msg) {
            // Writes BOM-less UTF-8 bytes straight to the raw stderr stream, bypassing the
            // console's encoding; any write failure is swallowed.
            try { var b = new UTF8Encoding(false).GetBytes(msg + "\n"); using (var s = Console.OpenStandardError()) s.Write(b, 0, b.Length); } catch { }
        }
        [STAThread]
        private static int Main(string[] args) {
            if (args.Length < 2) { Err("用法：ZiXingOCR <图片> <zh|en> [vertical]"); return 2; }
            string image = Path.GetFullPath(args[0]);
            // Any language value other than "en" falls back to "zh".
            string language = args[1] == "en" ? "en" : "zh";
            bool vertical = args.Length > 2 && args[2] == "vertical";
            string web = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "web"));
            if (!File.Exists(image)) { Err("找不到识别图片。"); return 2; }
            if (!File.Exists(Path.Combine(web, "ocr-runner.html"))) { Err("识别组件不完整，请重新安装字醒。"); return 2; }
            // Starts at 1 so a form closed without any result still reports failure.
            int code = 1;
            var form = new Form { ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Location = new Point(-32000, -32000), Size = new Size(8, 8), Opacity = 0 };
            var view = new WebView2 { Dock = DockStyle.Fill };
            form.Controls.Add(view);
            // Counted from form Load, so it covers browser startup as well
            // as recognition.
            var timer = new Timer { Interval = 80000 };
            timer.Tick += (s, e) => { timer.Stop(); Err("识别超时。"); code = 3; form.Close(); };
            Action<string> fail = (msg) => { Err(msg); code = 1; form.Close(); };
            form.Load += async (s, e) => {
                timer.Start();
                try {
                    string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZiXing-PS", "WebView2");
                    Directory.CreateDirectory(userData);
                    var env = await CoreWebView2Environment.CreateAsync(null, userData, null);
                    await view.EnsureCoreWebView2Async(env);
                    var core = view.CoreWebView2;
                    core.SetVirtualHostNameToFolderMapping("zixing-ocr.local", web, CoreWebView2HostResourceAccessKind.Allow);
                    core.WebMessageReceived += (o, m) => {
                        string text;
                        // Messages that are not strings throw here and are ignored.
                        try { text = m.TryGetWebMessageAsString(); } catch { return; }
                        if (text == "ready") {
                            // The file is read only once the page signals ready, and is always
                            // labelled PNG.
                            string dataUrl; try { dataUrl = "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(image)); } catch (Exception ex) { fail("识别图片无法读取：" + ex.Message); return; }
                            core.PostWebMessageAsString("{\"image\":\"" + dataUrl + "\",\"language\":\"" + language + "\",\"vertical\":" + (vertical ? "true" : "false") + "}");
                        } else if (text.StartsWith("OK:")) {
                            // Drops the three-character prefix and writes only the text, with no
                            // BOM or newline added.
                            var b = new UTF8Encoding(false).GetBytes(text.Substring(3));
                            using (var stdout = Console.OpenStandardOutput()) { stdout.Write(b, 0, b.Length); stdout.Flush(); }
                            code = 0; form.Close();
                        } else if (text.StartsWith("ERR:")) fail(text.Substring(4));
                    };
                    core.NavigationCompleted += (o, n) => { if (!n.IsSuccess) fail("识别组件未能加载（" + n.WebErrorStatus + "）。"); };
                    core.Navigate("https://zixing-ocr.local/ocr-runner.html");
                } catch (WebView2RuntimeNotFoundException) {
                    fail("这台电脑没有 Microsoft Edge WebView2 运行库，请安装后重试：https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                } catch (Exception ex) { fail("识别组件未能启动：" + ex.Message); }
            };
            // Blocks until a handler or the timer closes the form.
            Application.Run(form);
            timer.Dispose();
            return code;
        }
    }
}
