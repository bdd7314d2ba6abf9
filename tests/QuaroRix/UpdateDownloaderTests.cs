/*
 * Checks the update downloader against a local HTTP listener that serves one megabyte of fixed
 * random bytes slowly. The tests cover a complete download, a hash mismatch and a cancel, checking
 * the file, the hash, the progress and that a failed file is removed. The last test drives the
 * update form through a download and a blocked mandatory install. Dispose closes the listener,
 * which ends the serving loop.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using QuaroRix;
using QuaroRix.Models;
using QuaroRix.Services;
using QuaroRix.UI;
using Xunit;

namespace Tests.QuaroRix
{
    public class UpdateDownloaderTests : IDisposable
    {
        /// <summary>
        /// One megabyte is 64 pieces of 16 KB each, with a short pause between pieces, so a
        /// download is slow enough to report progress and to be cancelled.
        /// </summary>
        private readonly byte[] _body = new byte[1024 * 1024];
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _url;
        private readonly string _folder = TestData.NewFolder();

        public UpdateDownloaderTests()
        {
            // A fixed seed gives every instance the same bytes, so the hash is the same each time.
            new Random(1).NextBytes(_body);
            // Binding to port 0 makes the system pick a free port, which is read and released for
            // the HTTP listener to use.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(_url);
            _listener.Start();
            Task.Run(Serve);
            // Downloads go to this instance's own folder, so a test can check whether a file was
            // left behind.
            QuaroRixConfig.Initialize(c => c.WithDownloadFolder(_folder));
        }

        /// <summary>Sends the body in 16 KB pieces, a little slowly, until the client goes away.</summary>
        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // `GetContextAsync` throws once `Dispose` closes the listener, and that ends the
                // loop.
                try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
                try
                {
                    context.Response.ContentLength64 = _body.Length;
                    for (int offset = 0; offset < _body.Length; offset += 16384)
                    {
                        await context.Response.OutputStream.WriteAsync(_body, offset, 16384);
                        await Task.Delay(2);
                    }
                    // Closing the response ends the body so the client sees the download finish.
                    context.Response.Close();
                }
                catch (Exception) { }
            }
        }

        private UpdateInfo Info(string hash) => new UpdateInfo { DownloadUrl = _url + "setup.zip", FileName = "setup.zip", Sha256Hash = hash };

        /// <summary>
        /// Gives the hash as upper-case hex without dashes; the first test passes it in lower case,
        /// so the hash is expected to match either way.
        /// </summary>
        private string Sha256() { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(_body)).Replace("-", ""); }

        [Fact]
        public async Task A_complete_download_matches_its_hash_and_reports_progress()
        {
            int last = -1;
            using (var downloader = new UpdateDownloader())
            {
                downloader.ProgressChanged += (s, e) => last = e.ProgressPercent;
                DownloadResult result = await downloader.DownloadAsync(Info(Sha256().ToLowerInvariant()));
                Assert.True(result.Success, result.ErrorMessage);
                Assert.Equal(Path.Combine(_folder, "setup.zip"), result.FilePath);
                Assert.Equal(_body, File.ReadAllBytes(result.FilePath));
            }
            // The last progress report seen is 100 percent.
            Assert.Equal(100, last);
        }

        [Fact]
        public async Task A_hash_mismatch_deletes_the_file()
        {
            using (var downloader = new UpdateDownloader())
            {
                // A hash of 64 zeros never matches the body, so the download is reported as a
                // mismatch and the file is deleted.
                DownloadResult result = await downloader.DownloadAsync(Info(new string('0', 64)));
                Assert.True(result.HashMismatch);
                Assert.False(result.Success);
            }
            Assert.False(File.Exists(Path.Combine(_folder, "setup.zip")));
        }

        [Fact]
        public async Task Cancel_stops_the_download_and_deletes_the_part()
        {
            using (var downloader = new UpdateDownloader())
            {
                // Cancelling on the first progress report stops the download part-way, and the
                // partial file must not stay.
                downloader.ProgressChanged += (s, e) => downloader.Cancel();
                DownloadResult result = await downloader.DownloadAsync(Info(Sha256()));
                Assert.True(result.WasCancelled);
                Assert.False(result.Success);
            }
            Assert.False(File.Exists(Path.Combine(_folder, "setup.zip")));
        }

        [Fact]
        public void A_mandatory_update_whose_installer_is_blocked_must_be_downloaded_again()
        {
            // `ServeApi` returns the API folder; the form's install history is written there as
            // `history.json`.
            string history = Path.Combine(TestData.ServeApi(), "history.json");
            // Mono's WinForms sends every await back to one control, made on the first thread that
            // showed a form; this test may run on another, so that control is made here.
            var here = new Control();
            typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, here);
            here.CreateControl();
            // The release is mandatory, and its hash matches the served body, so the download
            // itself succeeds.
            var info = new UpdateInfo { DownloadUrl = _url + "setup.msi", FileName = "setup.msi", Sha256Hash = Sha256(), VersionString = "1.2.0.0", IsMandatory = true };
            using (var form = new UpdateAvailableForm(info, "1.1.0.0", Guid.Empty))
            {
                var closeMessages = new System.Windows.Forms.Timer { Interval = 50 };
                // Every other form that opens is closed every 50 ms, so no second window holds up
                // the test.
                closeMessages.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f != form).ToList().ForEach(f => f.Close());
                closeMessages.Start();
                form.Show();
                var button = (Button)form.Controls.Find("btnDownloadInstall", true).Single();
                button.PerformClick();
                // The form leaves its downloading state only after it has recorded the download.
                var downloading = typeof(UpdateAvailableForm).GetField("_downloading", BindingFlags.NonPublic | BindingFlags.Instance);
                // Waits until the button offers to install and the private `_downloading` flag is
                // false.
                Pump(() => button.Text == "Install Now" && !(bool)downloading.GetValue(form));
                // Mono cannot verify the Authenticode signature, so the installer is blocked.
                button.PerformClick();
                // Waits until the history file records a failed install.
                Pump(() => File.Exists(history) && File.ReadAllText(history).Contains("failed"));
                form.Close();
                closeMessages.Stop();

                Assert.False(File.Exists(Path.Combine(_folder, "setup.msi")));
                // The file is gone, the button offers to download again (the double ampersand
                // shows one ampersand), and the mandatory form stays open.
                Assert.Equal("Download && Install", button.Text);
                Assert.True(form.Visible);
            }
        }

        /// <summary>
        /// Processes messages every 10 ms until the condition holds or 10 seconds pass; a timeout
        /// ends the wait without failing, and the asserts that follow report the failure.
        /// </summary>
        private static void Pump(Func<bool> done)
        {
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (!done() && DateTime.Now < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            // Closing the listener makes the pending `GetContextAsync` in `Serve` throw, which
            // ends the serving loop.
            _listener.Close();
        }
    }
}
