using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using QuaroRix;
using QuaroRix.Models;
using QuaroRix.Services;
using Xunit;

namespace Tests.QuaroRix
{
    public class UpdateDownloaderTests : IDisposable
    {
        private readonly byte[] _body = new byte[1024 * 1024];
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _url;
        private readonly string _folder = TestData.NewFolder();

        public UpdateDownloaderTests()
        {
            new Random(1).NextBytes(_body);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(_url);
            _listener.Start();
            Task.Run(Serve);
            QuaroRixConfig.Initialize(c => c.WithDownloadFolder(_folder));
        }

        /// <summary>Sends the body in 16 KB pieces, a little slowly, until the client goes away.</summary>
        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
                try
                {
                    context.Response.ContentLength64 = _body.Length;
                    for (int offset = 0; offset < _body.Length; offset += 16384)
                    {
                        await context.Response.OutputStream.WriteAsync(_body, offset, 16384);
                        await Task.Delay(2);
                    }
                    context.Response.Close();
                }
                catch (Exception) { }
            }
        }

        private UpdateInfo Info(string hash) => new UpdateInfo { DownloadUrl = _url + "setup.zip", FileName = "setup.zip", Sha256Hash = hash };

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
            Assert.Equal(100, last);
        }

        [Fact]
        public async Task A_hash_mismatch_deletes_the_file()
        {
            using (var downloader = new UpdateDownloader())
            {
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
                downloader.ProgressChanged += (s, e) => downloader.Cancel();
                DownloadResult result = await downloader.DownloadAsync(Info(Sha256()));
                Assert.True(result.WasCancelled);
                Assert.False(result.Success);
            }
            Assert.False(File.Exists(Path.Combine(_folder, "setup.zip")));
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
