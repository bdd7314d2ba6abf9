/*
 * Streams an update's file from its DownloadUrl to disk in 80 KB chunks, raising ProgressChanged
 * after each chunk with a percent and the average speed. It then compares the file's SHA-256 with
 * UpdateInfo.Sha256Hash. Every outcome comes back as a DownloadResult instead of an exception, and
 * a hash mismatch, an error or a cancellation deletes the file at the target path. A single
 * CancellationTokenSource lasts as long as the instance, so after Cancel each later DownloadAsync
 * on it also ends as cancelled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using QuaroRix.Models;

namespace QuaroRix.Services
{
    /// <summary>Outcome of one download. FilePath is set only on Success.</summary>
    public class DownloadResult
    {
        public bool Success { get; set; }
        public string FilePath { get; set; }
        public bool WasCancelled { get; set; }
        public bool HashMismatch { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class DownloadProgressEventArgs : EventArgs
    {
        /// <summary>0 to 100.</summary>
        public int ProgressPercent { get; private set; }

        /// <summary>The average speed so far, e.g. "1.25 MB/s".</summary>
        public string FormattedSpeed { get; private set; }

        public DownloadProgressEventArgs(int progressPercent, string formattedSpeed)
        {
            ProgressPercent = progressPercent;
            FormattedSpeed = formattedSpeed;
        }
    }

    /// <summary>
    /// Downloads an update's file over HTTP into QuaroRixConfig.DownloadFolder and checks it
    /// against its SHA-256 hash. A file that fails, or whose download fails or is cancelled, is
    /// deleted.
    /// </summary>
    public class UpdateDownloader : IDisposable
    {
        private readonly HttpClient _http = new HttpClient();
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();

        public event EventHandler<DownloadProgressEventArgs> ProgressChanged;

        public UpdateDownloader()
        {
            QuaroRixConfig.Lock();
        }

        public async Task<DownloadResult> DownloadAsync(UpdateInfo updateInfo)
        {
            // Path.GetFileName keeps only the last segment of FileName, so a name that contains
            // folders still lands directly in DownloadFolder.
            string filePath = Path.Combine(QuaroRixConfig.DownloadFolder, Path.GetFileName(updateInfo.FileName));
            try
            {
                Directory.CreateDirectory(QuaroRixConfig.DownloadFolder);
                // ResponseHeadersRead lets the call return once the headers arrive, so the body is
                // read below as a stream and not buffered whole.
                using (var response = await _http.GetAsync(updateInfo.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, _cancel.Token).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    // When the server sends no Content-Length, the size from UpdateInfo is used
                    // instead. If that size is 0 or less too, progress stays at 0 percent.
                    long total = response.Content.Headers.ContentLength ?? updateInfo.FileSizeBytes;
                    using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream target = File.Create(filePath))
                    {
                        var buffer = new byte[81920];
                        var clock = Stopwatch.StartNew();
                        long received = 0;
                        int read;
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, _cancel.Token).ConfigureAwait(false)) > 0)
                        {
                            _cancel.Token.ThrowIfCancellationRequested();
                            await target.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                            received += read;
                            // For example, 40,960 of 163,840 bytes gives 40960*100/163840 = 25.
                            // Math.Min caps the value at 100 when more bytes arrive than expected.
                            int percent = total > 0 ? (int)Math.Min(100, received * 100 / total) : 0;
                            ProgressChanged?.Invoke(this, new DownloadProgressEventArgs(percent,
                                FormatSpeed(received / Math.Max(clock.Elapsed.TotalSeconds, 0.001))));
                        }
                    }
                }

                // The hash is read only after both streams are disposed, so the whole file has
                // been written. A null expected hash becomes "", which never equals a computed
                // hash.
                if (!string.Equals(Sha256Of(filePath), (updateInfo.Sha256Hash ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(filePath);
                    return new DownloadResult { HashMismatch = true, ErrorMessage = "The downloaded file does not match its SHA-256 hash." };
                }
                return new DownloadResult { Success = true, FilePath = filePath };
            }
            catch (Exception ex)
            {
                if (File.Exists(filePath))
                    File.Delete(filePath);
                // Any exception thrown after Cancel is reported as a cancellation, whatever its
                // type.
                if (_cancel.IsCancellationRequested)
                    return new DownloadResult { WasCancelled = true };
                return new DownloadResult { ErrorMessage = ex.Message };
            }
        }

        public void Cancel()
        {
            _cancel.Cancel();
        }

        private static string Sha256Of(string filePath)
        {
            using (var sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(filePath))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        private static string FormatSpeed(double bytesPerSecond)
        {
            // Binary units are used: 1,048,576 B/s and up shows as MB/s, and 1,024 and up as KB/s.
            // For example, 1,536 B/s gives "1.50 KB/s".
            if (bytesPerSecond >= 1024 * 1024)
                return string.Format("{0:F2} MB/s", bytesPerSecond / (1024 * 1024));
            if (bytesPerSecond >= 1024)
                return string.Format("{0:F2} KB/s", bytesPerSecond / 1024);
            return string.Format("{0:F0} bytes/s", bytesPerSecond);
        }

        public void Dispose()
        {
            _http.Dispose();
            _cancel.Dispose();
        }
    }
}
