/*
 * Downloads files over HTTP in the background, keyed by URL, so callers can poll progress and
 * cancel. StartDownload records a FileDownloadStatus, creates the target folder and runs
 * DownloadFileAsyncImpl on the thread pool. The worker streams the body to disk and ends the
 * shared status as Done, Cancelled or Failed. CancelDownload, given a URL or a saved path, stops
 * the worker, deletes the file's folder and forgets the status.
 */
using System.Collections.Concurrent;
using System.Net;
using SetupTool.Helpers;
using NLog;
using System.Net.Http;

namespace SetupTool
{
    public static class FileDownloader
    {
        private static readonly TimeSpan ConnectionTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Token source and task of each running download; the worker's finally removes the entry.
        /// </summary>
        private static ConcurrentDictionary<string, (CancellationTokenSource cts, Task task)> ongoingDownloads = new();
        /// <summary>
        /// Statuses outlive their downloads so a final state can still be read; only CancelDownload
        /// removes them.
        /// </summary>
        private static ConcurrentDictionary<string, FileDownloadStatus> downloadStatuses = new();
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private const string FakeUrlToGenerateWebException = "http://127.0.0.1:9999";

        public static void StartDownload(string url, string saveAsFileName)
        {
            if (downloadStatuses.TryGetValue(url, out var fileStatus))
            {
                // A failed or cancelled download, or a Done one whose file is gone, is restarted
                // by resetting the existing status in place.
                if (fileStatus.State == FileDownloadState.Downloading || (fileStatus.State == FileDownloadState.Done && File.Exists(saveAsFileName)))
                {
                    return; // already in progress
                }
                fileStatus.State = FileDownloadState.Downloading;
                fileStatus.ProgressPercentage = 0;
                fileStatus.Error = null;
            }
            else
            {
                downloadStatuses[url] = new FileDownloadStatus { State = FileDownloadState.Downloading, ProgressPercentage = 0 };
            }

            // Creates the target folder first. Path.GetDirectoryName returns an empty string for a
            // bare file name, which is saved in the current folder.
            var directoryPath = Path.GetDirectoryName(saveAsFileName);
            if (directoryPath != "" && !Directory.Exists(directoryPath))
                Directory.CreateDirectory(directoryPath);

            var cts = new CancellationTokenSource();
            var task = Task.Run(() => DownloadFileAsyncImpl(url, saveAsFileName, cts.Token));
            ongoingDownloads[url] = (cts, task);
        }

        private static async Task DownloadFileAsyncImpl(string url, string fileName, CancellationToken ct)
        {
            FileDownloadStatus fdStatus = downloadStatuses[url];
            fdStatus.State = FileDownloadState.Downloading;
            fdStatus.ProgressPercentage = 0;
            fdStatus.PathToFile = fileName;
            try
            {
                using (var httpClient = new HttpClient { Timeout = ConnectionTimeout })
                using (var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    response.EnsureSuccessStatusCode();
                    var totalBytes = response.Content.Headers.ContentLength;
                    using (var contentStream = await response.Content.ReadAsStreamAsync())
                    using (var fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[81920];
                        long totalBytesRead = 0;
                        int bytesRead;
                        while ((bytesRead = (await contentStream.ReadAsync(buffer, 0, buffer.Length, ct).WithTimeout(ConnectionTimeout))) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead, ct);
                            totalBytesRead += bytesRead;
                            // Progress needs a positive Content-Length, else it stays 0 until
                            // Done. With 200000 bytes and full 81920-byte reads it goes 40, 81,
                            // then 100.
                            if (totalBytes.HasValue && totalBytes.Value > 0)
                            {
                                var pct = (int)((totalBytesRead / (double)totalBytes.Value) * 100);
                                if (pct > fdStatus.ProgressPercentage)
                                    fdStatus.ProgressPercentage = pct;
                            }
                        }
                        await fileStream.FlushAsync(ct);
                    }
                }
                // A cancellation that no read or write threw on is still reported as Cancelled,
                // not Done.
                if (ct.IsCancellationRequested)
                    throw new OperationCanceledException();

                fdStatus.State = FileDownloadState.Done;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The filter catches only cancellation through ct; an HttpClient timeout throws
                // TaskCanceledException without it and ends in the general catch as Failed.
                fdStatus.State = FileDownloadState.Cancelled;
            }
            catch (TimeoutException)
            {
                // Error is taken from a request to FakeUrlToGenerateWebException: whichever of the
                // four caught exceptions it throws is wrapped in a WebException; if none is
                // thrown, Error keeps its previous value.
                fdStatus.State = FileDownloadState.Failed;
                try
                {
                    // simulate WebException with no connect failure              
                    using (var httpClient = new HttpClient())
                        await httpClient.GetStringAsync(FakeUrlToGenerateWebException);
                }
                catch (UriFormatException ex)
                {
                    fdStatus.Error = new WebException(ex.Message, ex);
                }
                catch (HttpRequestException ex)
                {
                    fdStatus.Error = new WebException(ex.Message, ex);
                }
                catch (InvalidOperationException ex)
                {
                    fdStatus.Error = new WebException(ex.Message, ex);
                }
                catch (TaskCanceledException ex)
                {
                    fdStatus.Error = new WebException(ex.Message, ex);
                }
            }
            catch (HttpRequestException ex)
            {
                fdStatus.State = FileDownloadState.Failed;
                // Also covers non-success status codes from EnsureSuccessStatusCode; only the
                // message is kept.
                fdStatus.Error = new WebException(ex.Message);
            }
            catch (Exception ex)
            {
                fdStatus.State = FileDownloadState.Failed;
                // One level of wrapping is removed.
                fdStatus.Error = ex.InnerException ?? ex;
            }
            finally
            {
                ongoingDownloads.TryRemove(url, out _);
            }
        }

        public static FileDownloadStatus GetDownloadStatus(string url)
        {
            downloadStatuses.TryGetValue(url, out var status);
            // Null for an unknown or cancelled URL; otherwise the live object the worker updates.
            return status;
        }

        public static void CancelDownload(string urlOrPath)
        {
            bool downloadTaskFinished = true;
            if (ongoingDownloads.TryGetValue(urlOrPath, out var data))
            {
                data.cts.Cancel();
                // Waits up to 30 seconds; if the worker has not stopped by then, the folder below
                // is not deleted.
                downloadTaskFinished = data.task.Wait(ConnectionTimeout);
            }

            if (downloadStatuses.TryGetValue(urlOrPath, out var status))
            {
                var directory = Path.GetDirectoryName(status.PathToFile);
                // Deletes the file's whole folder with all its contents, unless that folder is
                // missing or equals the temp environment variable as a string; a failed delete is
                // only logged.
                if (downloadTaskFinished && directory != Environment.GetEnvironmentVariable("temp") && Directory.Exists(directory))
                {
                    try
                    {
                        Directory.Delete(directory, true);
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(ex);
                    }
                }

                downloadStatuses.TryRemove(urlOrPath, out _);
            }
            else
            {
                // The argument is not a known URL, so it is matched as a saved path and the call
                // repeats with that URL; SingleOrDefault throws if two statuses share the path.
                var url = downloadStatuses.Where(s => s.Value.PathToFile == urlOrPath).Select(s => s.Key).SingleOrDefault();
                if (!string.IsNullOrEmpty(url))
                    CancelDownload(url);
            }
        }
    }

    public class FileDownloadStatus
    {
        public FileDownloadState State { get; set; }
        public int ProgressPercentage { get; set; }
        public string PathToFile { get; set; }
        /// <summary>
        /// Kept out of Newtonsoft.Json serialization.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Exception Error { get; set; }
    }
}
