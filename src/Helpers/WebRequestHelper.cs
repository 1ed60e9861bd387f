/*
 * Wraps WebClient's event-based string download in a Task, so callers can await the text or catch
 * the download's error.
 */
using System;
using System.Net;
using System.Threading.Tasks;

namespace CompanyHub.Helpers
{
    public static class WebRequestHelper
    {
        /// <summary>
        /// Downloads a string as a task; the task faults with the download's error.
        /// </summary>
        public static Task<string> DownloadStringTask(WebClient webClient, Uri uri)
        {
            TaskCompletionSource<string> source = new TaskCompletionSource<string>();
            // The handler is attached before the download starts, so a quick completion is not
            // missed; TrySet ignores any later completion raised on the same client.
            webClient.DownloadStringCompleted += (sender, e) =>
            {
                if (e.Error != null)
                {
                    source.TrySetException(e.Error);
                }
                else
                {
                    source.TrySetResult(e.Result);
                }
            };
            webClient.DownloadStringAsync(uri);
            return source.Task;
        }
    }
}
