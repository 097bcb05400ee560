using System.Net.Http;

namespace SetupTool.Updates
{
    public class SetupToolHttpClient
    {
        /// <summary>
        /// One shared client for the whole process. A single instance avoids opening a new
        /// connection pool for each request; the 60-second timeout applies to every call made with
        /// it.
        /// </summary>
        public static HttpClient Client { get; } = new HttpClient(new HttpClientHandler()) { Timeout = TimeSpan.FromSeconds(60) };

        // Callers wait for these synchronously, on the UI thread too (a device plugged in from the
        // test-mode system menu is tracked there), so the continuations must not need the
        // caller's context.

        /// <summary>Downloads a string from the 'uri' address. Throws - System.InvalidOperationException, System.Net.Http.HttpRequestException and System.Threading.Tasks.TaskCanceledException</summary>
        public static async Task<string> DownloadStringAsync(Uri uri)
        {
            try
            {
                return await Client.GetStringAsync(uri).ConfigureAwait(false);
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (HttpRequestException)
            {
                throw;
            }
            catch (TaskCanceledException)
            {
                throw;
            }
        }

        public static async Task<string> DownloadStringAsync(HttpRequestMessage request)
        {
            try
            {
                using (var response = await Client.SendAsync(request).ConfigureAwait(false))
                {
                    // Non-success status codes are turned into HttpRequestException so callers
                    // handle them like network errors; the status code goes with it in Data,
                    // where UpdateChecker looks for it (this framework's exception has no
                    // StatusCode property). The catch blocks below only rethrow, which keeps the
                    // listed exception types.
                    if (!response.IsSuccessStatusCode)
                    {
                        var error = new HttpRequestException($"Response status code does not indicate success: {(int)response.StatusCode} ({response.ReasonPhrase}).");
                        error.Data["StatusCode"] = response.StatusCode;
                        throw error;
                    }
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (HttpRequestException)
            {
                throw;
            }
            catch (TaskCanceledException)
            {
                throw;
            }
        }   
    }
}
