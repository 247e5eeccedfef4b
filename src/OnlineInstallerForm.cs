/*
 * Runs a small Windows Forms window that downloads an installer over HTTP and then launches it.
 * When the form is first shown, a background thread builds an ordered list of source URLs: one
 * read from a YAML feed, then fixed fallbacks. It downloads each source into a fresh temp file
 * until one passes the size and MZ-header checks, then starts that file through the shell.
 * Progress reaches the UI only through SetStatus, which hands the update to the UI thread. The
 * volatile isCancelled flag is set by Cancel or by closing the form, and the worker polls it
 * between sources and between read chunks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace BrimeNia
{
    public class OnlineInstallerForm : Form
    {
        /// <summary>
        /// Base URL for every relative source; the UPDATE_SERVER environment variable overrides the
        /// default, and the value is joined by plain concatenation, so it must end with a slash.
        /// </summary>
        private static readonly string UpdateServer = Environment.GetEnvironmentVariable("UPDATE_SERVER") ?? "https://updates.example/";
        /// <summary>
        /// Built from UpdateServer during type initialization, so the environment variable is read
        /// once per process.
        /// </summary>
        private static readonly string PrimaryFeedYml = UpdateServer + "latest.yml";
        private const string PrimaryFeedJson = "https://updates.example/latest.json";

        private Label lblTitle;
        private Label lblSubtitle;
        private Label lblStatus;
        private Label lblPercent;
        private Label lblDetails;
        private ProgressBar progressBar;
        private Button btnCancel;

        /// <summary>
        /// Volatile because the UI thread writes it and the download thread reads it without a
        /// lock.
        /// </summary>
        private volatile bool isCancelled = false;
        private Thread downloadThread;

        // Fallback download locations, tried in order
        private static readonly string[] FallbackCandidates = new string[] {
            UpdateServer + "Shujas-Downloader-Pro-Setup.exe",
            UpdateServer + "Prilanor's%20Downloader%20Pro%20Setup%201.1.3.exe",
            UpdateServer + "shujas-downloader-pro-setup-1.1.3.exe",
            "https://drive.google.com/uc?export=download&id=YOUR_FILE_ID"
        };

        /// <summary>
        /// Windows Forms requires a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            try {
                // Enables TLS 1.0 through 1.2 for HttpWebRequest; if setting this throws, the
                // error is ignored and the defaults stay in place.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                ServicePointManager.DefaultConnectionLimit = 16;
            } catch { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new OnlineInstallerForm());
        }

        public OnlineInstallerForm()
        {
            this.InitializeComponent();
            // The workflow starts on Shown rather than in the constructor, so the window handle
            // exists before the worker calls BeginInvoke on the form.
            this.Shown += (s, e) => StartDownloadWorkflow();
            // Closing by any route raises the flag, so the worker stops at its next check; being a
            // background thread, it does not keep the process alive.
            this.FormClosing += (s, e) => { isCancelled = true; };
        }

        private void InitializeComponent()
        {
            this.Text = "Prilanor's Downloader Pro - High-Speed Online Installer";
            this.Size = new Size(540, 280);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.BackColor = Color.FromArgb(15, 23, 42);

            // Set window icon
            try {
                string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
                if (File.Exists(iconPath)) {
                    this.Icon = new Icon(iconPath);
                }
            } catch { }

            lblTitle = new Label {
                Text = "Prilanor's Downloader Pro",
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(24, 18),
                AutoSize = true
            };

            lblSubtitle = new Label {
                Text = "Official High-Performance Desktop Setup",
                Font = new Font("Segoe UI", 9, FontStyle.Regular),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(26, 50),
                AutoSize = true
            };

            lblStatus = new Label {
                Text = "Initializing secure connection to download servers...",
                Font = new Font("Segoe UI", 9, FontStyle.Regular),
                ForeColor = Color.FromArgb(226, 232, 240),
                Location = new Point(26, 88),
                Size = new Size(390, 20)
            };

            lblPercent = new Label {
                Text = "0%",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = Color.FromArgb(16, 185, 129),
                Location = new Point(430, 86),
                Size = new Size(65, 22),
                TextAlign = ContentAlignment.TopRight
            };

            progressBar = new ProgressBar {
                Location = new Point(26, 114),
                Size = new Size(470, 20),
                Style = ProgressBarStyle.Continuous
            };

            lblDetails = new Label {
                Text = "Connecting...",
                Font = new Font("Segoe UI", 8, FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 116, 139),
                Location = new Point(26, 140),
                Size = new Size(470, 18)
            };

            btnCancel = new Button {
                Text = "Cancel",
                Font = new Font("Segoe UI", 9, FontStyle.Regular),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(30, 41, 59),
                FlatStyle = FlatStyle.Flat,
                Size = new Size(95, 30),
                Location = new Point(401, 185)
            };
            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(71, 85, 105);
            btnCancel.Click += (s, e) => { isCancelled = true; this.Close(); };

            this.Controls.Add(lblTitle);
            this.Controls.Add(lblSubtitle);
            this.Controls.Add(lblStatus);
            this.Controls.Add(lblPercent);
            this.Controls.Add(progressBar);
            this.Controls.Add(lblDetails);
            this.Controls.Add(btnCancel);
        }

        /// <summary>
        /// Updates any subset of the display: a null string leaves its label unchanged, and a
        /// progressValue outside 0 to 100 (the default -1) leaves the bar alone. Calls from the
        /// worker are re-posted with BeginInvoke, so they never block the download loop.
        /// </summary>
        private void SetStatus(string status, string percent = null, string details = null, int progressValue = -1)
        {
            if (this.InvokeRequired) {
                this.BeginInvoke((Action)(() => SetStatus(status, percent, details, progressValue)));
                return;
            }

            if (status != null) lblStatus.Text = status;
            if (percent != null) lblPercent.Text = percent;
            if (details != null) lblDetails.Text = details;
            if (progressValue >= 0 && progressValue <= 100) {
                progressBar.Value = progressValue;
            }
        }

        private void StartDownloadWorkflow()
        {
            downloadThread = new Thread(() =>
            {
                try
                {
                    // Build the list of download sources, led by the one named in latest.yml
                    List<string> candidateUrls = BuildCandidateUrls();

                    // Try downloading from candidates in sequence
                    string tempFilePath = null;
                    foreach (string url in candidateUrls)
                    {
                        if (isCancelled) return;
                        SetStatus("Probing download source: " + GetHostName(url) + "...", "0%", "Verifying server availability...", 0);

                        // Each attempt gets its own name from the first 8 hex characters of a new
                        // GUID, e.g. BrimeNia_Setup_3f9a1c2b.exe, so a partial file from a failed
                        // source never collides with the next attempt.
                        string tempFile = Path.Combine(Path.GetTempPath(), "BrimeNia_Setup_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                        // File must download and be a genuine EXE (MZ magic bytes)
                        if (TryDownloadPackage(url, tempFile) && ValidateExecutable(tempFile))
                        {
                            tempFilePath = tempFile;
                            break;
                        }

                        // A failed or rejected attempt removes its temp file; deletion errors are
                        // swallowed so the loop can move on to the next source.
                        try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
                    }

                    // Checked again because a cancelled download makes TryDownloadPackage return
                    // false, which lets the loop run out without a file.
                    if (isCancelled) return;

                    if (!string.IsNullOrEmpty(tempFilePath) && File.Exists(tempFilePath))
                    {
                        SetStatus("Package verified! Starting installer...", "100%", "Launching Prilanor's Downloader Pro Setup...", 100);
                        // Short pause so the finished 100% state stays visible before the
                        // installer takes over.
                        Thread.Sleep(600);

                        try {
                            ProcessStartInfo psi = new ProcessStartInfo {
                                FileName = tempFilePath,
                                UseShellExecute = true
                            };
                            Process.Start(psi);
                            Thread.Sleep(1200);
                            // Close must run on the UI thread, so it is posted rather than called
                            // from the worker.
                            this.BeginInvoke((Action)(() => this.Close()));
                        }
                        catch (Exception ex) {
                            MessageBox.Show("Could not launch installer: " + ex.Message, "Launch Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            this.BeginInvoke((Action)(() => this.Close()));
                        }
                    }
                    else
                    {
                        DialogResult result = MessageBox.Show(
                            "Unable to download installer automatically. All remote endpoints were unreachable.\n\nWould you like to open the official web download page directly in your browser?",
                            "Download Unavailable",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning);

                        if (result == DialogResult.Yes) {
                            try {
                                // Passing a URL to Process.Start relies on shell execution to open
                                // it in the default browser; failures are ignored and the form
                                // still closes.
                                Process.Start(UpdateServer + "sdm");
                            } catch { }
                        }
                        this.BeginInvoke((Action)(() => this.Close()));
                    }
                }
                catch (Exception ex)
                {
                    // Errors raised after cancellation are not reported; the close is still
                    // scheduled.
                    if (!isCancelled) {
                        MessageBox.Show("Installation error: " + ex.Message, "Setup Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    this.BeginInvoke((Action)(() => this.Close()));
                }
            });
            downloadThread.IsBackground = true;
            downloadThread.Start();
        }

        /// <summary>
        /// Returns candidates in try order: the feed's path first, if the feed answers within 4
        /// seconds, then each fallback not already present. Any feed error leaves only the
        /// fallbacks.
        /// </summary>
        private List<string> BuildCandidateUrls()
        {
            List<string> urls = new List<string>();

            // Attempt to read the dynamic download path from the latest.yml feed
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(PrimaryFeedYml);
                req.UserAgent = "SDM-Online-Installer/1.1";
                req.Timeout = 4000;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream()))
                {
                    string content = reader.ReadToEnd();
                    // Takes the first "path:" entry, capturing to end of line; Trim strips a
                    // trailing carriage return. For example "path: Setup 1.2.exe" yields "Setup
                    // 1.2.exe", which EscapeDataString turns into "Setup%201.2.exe".
                    var match = Regex.Match(content, @"path:\s*(.+)");
                    if (match.Success) {
                        string path = match.Groups[1].Value.Trim();
                        urls.Add(UpdateServer + Uri.EscapeDataString(path));
                    }
                }
            } catch { }

            foreach (string c in FallbackCandidates) {
                // Contains compares exact strings, so a feed URL equal to a fallback is not tried
                // twice.
                if (!urls.Contains(c)) urls.Add(c);
            }

            return urls;
        }

        /// <summary>
        /// Streams url into destinationPath and reports progress. It returns true only when the
        /// whole body was read, and false on cancellation, an HTML response, a declared length
        /// under 5 MB, or any exception. Checks on the file's content are left to
        /// ValidateExecutable.
        /// </summary>
        private bool TryDownloadPackage(string url, string destinationPath)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) SDM-Online-Installer/1.1";
                request.Timeout = 12000;
                request.AllowAutoRedirect = true;

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // Check if we got an HTML page instead of a file (common with Drive limits)
                    string contentType = response.ContentType != null ? response.ContentType.ToLower() : "";
                    // Drive URLs are exempt and continue even when HTML comes back; such a body
                    // then has to pass the later size and header checks.
                    if (contentType.Contains("text/html") && !url.Contains("drive.google.com")) {
                        return false;
                    }

                    // ContentLength is -1 when the server does not declare it; the size check is
                    // then skipped and progress shows only bytes and speed.
                    long totalBytes = response.ContentLength;
                    if (totalBytes > 0 && totalBytes < 5 * 1024 * 1024) {
                        return false; // Too small to be our EXE
                    }

                    using (Stream responseStream = response.GetResponseStream())
                    using (FileStream fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[65536]; // 64KB chunks
                        long downloadedBytes = 0;
                        int bytesRead;
                        DateTime lastUpdateTime = DateTime.Now;
                        long lastDownloadedBytes = 0;
                        double bytesPerSecond = 0;

                        while ((bytesRead = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            if (isCancelled) return false;

                            fileStream.Write(buffer, 0, bytesRead);
                            downloadedBytes += bytesRead;

                            DateTime now = DateTime.Now;
                            double secondsElapsed = (now - lastUpdateTime).TotalSeconds;

                            // UI updates are throttled to one per 0.4 seconds or more, and speed
                            // is measured over that window only. Example: 2,097,152 new bytes in
                            // 0.5 s gives 4,194,304 B/s, shown as 4.0 MB/s.
                            if (secondsElapsed >= 0.4)
                            {
                                bytesPerSecond = (downloadedBytes - lastDownloadedBytes) / secondsElapsed;
                                lastDownloadedBytes = downloadedBytes;
                                lastUpdateTime = now;

                                double downloadedMB = downloadedBytes / 1048576.0;
                                double speedMBps = bytesPerSecond / 1048576.0;

                                if (totalBytes > 0)
                                {
                                    // Multiplying before dividing keeps integer precision:
                                    // 31,457,280 of 62,914,560 bytes gives 50. The clamp covers a
                                    // body longer than the declared length.
                                    int progress = (int)((downloadedBytes * 100) / totalBytes);
                                    if (progress > 100) progress = 100;
                                    double totalMB = totalBytes / 1048576.0;
                                    // Time left appears only above 1000 B/s, avoiding huge
                                    // estimates from a nearly stalled window.
                                    double remainingSec = bytesPerSecond > 1000 ? (totalBytes - downloadedBytes) / bytesPerSecond : 0;
                                    string timeStr = remainingSec > 0 ? string.Format("{0:0}s remaining", remainingSec) : "";

                                    string detailStr = string.Format("{0:0.0} / {1:0.0} MB  ({2:0.0} MB/s)  {3}", downloadedMB, totalMB, speedMBps, timeStr);
                                    SetStatus("Downloading Prilanor's Downloader Pro...", progress + "%", detailStr, progress);
                                }
                                else
                                {
                                    string detailStr = string.Format("{0:0.0} MB downloaded  ({1:0.0} MB/s)", downloadedMB, speedMBps);
                                    // Empty percent text and -1 leave the bar where it was, since
                                    // the total is unknown.
                                    SetStatus("Downloading Prilanor's Downloader Pro...", "", detailStr, -1);
                                }
                            }
                        }
                    }
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts a file only if it is at least 15 MB and starts with the bytes 'M' 'Z'; any I/O
        /// error counts as a rejection.
        /// </summary>
        private bool ValidateExecutable(string filePath)
        {
            try {
                if (!File.Exists(filePath)) return false;
                // Must be at least 15MB to be our full offline EXE
                if (new FileInfo(filePath).Length < 15 * 1024 * 1024) return false;

                // Verify 'MZ' Windows PE magic bytes at the beginning
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read)) {
                    byte[] header = new byte[2];
                    // Read may return fewer bytes than asked; fewer than two means the header
                    // cannot match.
                    if (fs.Read(header, 0, 2) < 2) return false;
                    return header[0] == 0x4D && header[1] == 0x5A; // 'M', 'Z'
                }
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Used only for status text; a string that is not an absolute URI is shown unchanged.
        /// </summary>
        private string GetHostName(string url)
        {
            try {
                return new Uri(url).Host;
            } catch {
                return url;
            }
        }
    }
}
