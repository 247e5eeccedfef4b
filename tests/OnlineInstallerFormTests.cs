using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BrimeNia.Tests
{
    // Runs the installer window as Main does, against a loopback update server that UPDATE_SERVER points at.
    public class OnlineInstallerFormTests
    {
        /// <summary>
        /// Pool threads write raw URLs here in arrival order, so every access locks on the list
        /// itself. A URL is added before routing, so unmatched 404 requests are recorded too.
        /// </summary>
        private static readonly List<string> requests = new List<string>();
        /// <summary>
        /// RunInstaller replaces this before the form starts, so every request in that run sees the
        /// same table.
        /// </summary>
        private static Dictionary<string, Action<HttpListenerResponse>> routes;
        private static readonly string setupLog = Path.Combine(Path.GetTempPath(), "setup-stand-in.log");

        static OnlineInstallerFormTests()
        {
            // Port 0 makes the OS choose a free port. The probe is stopped at once so that
            // HttpListener can bind the same number.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            Environment.SetEnvironmentVariable("UPDATE_SERVER", prefix);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() => {
                while (true) {
                    HttpListenerContext context = listener.GetContext();
                    // Each request runs on a pool thread so that a slow Reply does not block
                    // GetContext. Exceptions from writing, such as a client closing mid-download,
                    // are caught and dropped.
                    ThreadPool.QueueUserWorkItem(_ => {
                        lock (requests) requests.Add(context.Request.RawUrl);
                        try {
                            Action<HttpListenerResponse> route;
                            // Matching uses RawUrl, which is still percent-encoded, so route keys
                            // spell spaces as %20.
                            if (routes.TryGetValue(context.Request.RawUrl, out route)) route(context.Response);
                            else context.Response.StatusCode = 404;
                            context.Response.Close();
                        } catch { }
                    });
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// ContentLength64 is set before any write so that the client sees the full size. The body
        /// then goes out in 64 KiB chunks with delayMs after each chunk, so 16 MiB at 50 ms takes
        /// 256 chunks, about 12.8 s.
        /// </summary>
        private static Action<HttpListenerResponse> Reply(string contentType, byte[] body, int delayMs = 0)
        {
            return response => {
                response.ContentType = contentType;
                response.ContentLength64 = body.Length;
                for (int i = 0; i < body.Length; i += 65536) {
                    response.OutputStream.Write(body, i, Math.Min(65536, body.Length - i));
                    Thread.Sleep(delayMs);
                }
            };
        }

        /// <summary>
        /// Builds a zero-filled body of the given length that begins with the ASCII head; Sized(4
        /// &lt;&lt; 20, "MZ") gives 4194304 bytes starting with M and Z.
        /// </summary>
        private static byte[] Sized(int length, string head)
        {
            byte[] body = new byte[length];
            Encoding.ASCII.GetBytes(head).CopyTo(body, 0);
            return body;
        }

        /// <summary>
        /// Tests take this list before and after a run and compare them to find downloads that were
        /// left behind.
        /// </summary>
        private static string[] SetupFiles()
        {
            return Directory.GetFiles(Path.GetTempPath(), "BrimeNia_Setup_*.exe");
        }

        // Shows the window until it closes, answering the one dialog expected with its button; fails on any other.
        private static void RunInstaller(Dictionary<string, Action<HttpListenerResponse>> served, string dialog, string button, Func<Form, bool> whileOpen = null)
        {
            routes = served;
            lock (requests) requests.Clear();
            File.Delete(setupLog);
            OnlineInstallerForm form = new OnlineInstallerForm();
            // WinForms needs an STA thread with its own message loop. Application.Run returns when
            // the form closes, which ends the Join loop below.
            Thread ui = new Thread(() => Application.Run(form));
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            List<string> shown = new List<string>();
            DateTime deadline = DateTime.Now.AddSeconds(60);
            // Polls every 100 ms. Each dialog title is handled once: the expected one gets its
            // button clicked on its own thread, and any other is cancelled but still recorded, so
            // the first assert fails.
            while (!ui.Join(100)) {
                foreach (Form open in Application.OpenForms.Cast<Form>().ToArray()) {
                    if (open == form || !open.Visible || shown.Contains(open.Text)) continue;
                    shown.Add(open.Text);
                    if (open.Text == dialog) open.Invoke((Action)(() => open.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick()));
                    else open.Invoke((Action)(() => open.DialogResult = DialogResult.Cancel));
                }
                // whileOpen runs on the UI thread on each poll until it returns true, and is then
                // cleared; a non-null value at the end means it never succeeded.
                if (whileOpen != null && form.IsHandleCreated && (bool)form.Invoke(whileOpen, form)) whileOpen = null;
                // After 60 s the form is closed so that the test can finish, and the second assert
                // then reports the timeout.
                if (DateTime.Now > deadline) form.Invoke((Action)form.Close);
            }
            Assert.Equal(dialog == null ? new string[0] : new[] { dialog }, shown);
            Assert.True(whileOpen == null && DateTime.Now < deadline, "the window did not do its job in time");
        }

        [Fact]
        public void InstallStartsTheSetupNamedInLatestYml()
        {
            byte[] standIn = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SetupStandIn.exe"));
            // Zero padding makes the download exactly 16 << 20 bytes; the test expects the padded
            // file to still start and write its log.
            Array.Resize(ref standIn, 16 << 20);
            RunInstaller(new Dictionary<string, Action<HttpListenerResponse>> {
                { "/latest.yml", Reply("text/yaml", Encoding.ASCII.GetBytes("version: 1.1.3\npath: Setup 1.1.3.exe\n")) },
                { "/Setup%201.1.3.exe", Reply("application/octet-stream", standIn) }
            }, null, null);

            // The launched process writes the log and may do so after the window closes, so this
            // waits up to 100 × 100 ms.
            for (int i = 0; i < 100 && !File.Exists(setupLog); i++) Thread.Sleep(100);
            // Requires that the program ran from the temp copy, whose name holds eight word
            // characters after BrimeNia_Setup_.
            Assert.Matches(@"started from .*BrimeNia_Setup_\w{8}\.exe", File.ReadAllText(setupLog));
            Assert.Equal(new[] { "/latest.yml", "/Setup%201.1.3.exe" }, requests);
        }

        [Fact]
        public void EverySourceRejectedOffersTheDownloadPage()
        {
            string[] before = SetupFiles();
            RunInstaller(new Dictionary<string, Action<HttpListenerResponse>> {
                { "/latest.yml", Reply("text/yaml", Encoding.ASCII.GetBytes("path: feed.exe\n")) },
                { "/feed.exe", Reply("text/html", Sized(16 << 20, "MZ")) },
                { "/Shujas-Downloader-Pro-Setup.exe", Reply("application/octet-stream", Sized(4 << 20, "MZ")) },
                { "/Prilanor's%20Downloader%20Pro%20Setup%201.1.3.exe", Reply("application/octet-stream", Sized(16 << 20, "PK")) },
                { "/shujas-downloader-pro-setup-1.1.3.exe", Reply("application/octet-stream", Sized(14 << 20, "MZ")) }
            }, "Download Unavailable", "No");

            // The path named in latest.yml is tried first, then three fixed names. Each body
            // differs from a good one in one way: HTML content type, 4 MiB size, PK leading bytes,
            // or 14 MiB size.
            Assert.Equal(new[] { "/latest.yml", "/feed.exe", "/Shujas-Downloader-Pro-Setup.exe",
                "/Prilanor's%20Downloader%20Pro%20Setup%201.1.3.exe", "/shujas-downloader-pro-setup-1.1.3.exe" }, requests);
            // Every rejected download must be removed from the temp folder.
            Assert.Empty(SetupFiles().Except(before));
            Assert.False(File.Exists(setupLog));
        }

        [Fact]
        public void CancelStopsTheDownloadAndRemovesThePartialFile()
        {
            string[] before = SetupFiles();
            RunInstaller(new Dictionary<string, Action<HttpListenerResponse>> {
                { "/Shujas-Downloader-Pro-Setup.exe", Reply("application/octet-stream", Sized(16 << 20, "MZ"), 50) }
            }, null, null, form => {
                // Joins the control texts with | and waits until a Downloading status, a
                // percentage and the MB and MB/s readouts all appear.
                string shown = string.Join("|", form.Controls.Cast<Control>().Select(c => c.Text));
                if (!Regex.IsMatch(shown, @"Downloading .*\|\d+%\|.*MB .*MB/s")) return false;
                // The form's only button is clicked once the download is visibly in progress.
                form.Controls.OfType<Button>().Single().PerformClick();
                return true;
            });

            // Waits up to 10 s for the partial file to be deleted after the cancel.
            for (int i = 0; i < 100 && SetupFiles().Except(before).Any(); i++) Thread.Sleep(100);
            Assert.Empty(SetupFiles().Except(before));
            Assert.False(File.Exists(setupLog));
        }

        [Fact]
        public void VerifiedFileThatIsNoProgramShowsLaunchError()
        {
            // A 16 MiB body that starts with MZ but is otherwise zero is expected to be downloaded
            // but fail to start, which shows the Launch Error dialog.
            RunInstaller(new Dictionary<string, Action<HttpListenerResponse>> {
                { "/latest.yml", Reply("text/yaml", Encoding.ASCII.GetBytes("path: bad.exe\n")) },
                { "/bad.exe", Reply("application/octet-stream", Sized(16 << 20, "MZ")) }
            }, "Launch Error", "OK");
        }
    }
}
