/*
 * Turns WebClient's asynchronous downloads into blocking calls. Each public method subscribes a
 * handler that captures the completion arguments, then starts the async download. WaitFor then
 * keeps the message loop running until those arguments appear. Progress events reset a shared idle
 * timer, so the timeout counts time without progress rather than the total download time.
 */
using System;
using System.ComponentModel;
using System.Net;
using Helper.Timing;

namespace Helper
{
    /// <summary>
    /// A WebClient that downloads asynchronously, so that its progress events are raised,
    /// and waits for the result while the application keeps responding.
    /// </summary>
    public class WebClientEx : WebClient
    {
        private const int TimeoutMilliseconds = 30000;

        /// <summary>
        /// WebClient runs one operation at a time, so one timer serves every wait.
        /// </summary>
        private readonly Interval _sinceProgress = new Interval();

        public byte[] DownloadDataAsyncTimeout(Uri address)
        {
            DownloadDataCompletedEventArgs completed = null;
            DownloadDataCompletedEventHandler handler = (sender, e) => completed = e;

            DownloadDataCompleted += handler;
            try
            {
                DownloadDataAsync(address);
                WaitFor(() => completed);
                return completed.Result;
            }
            finally
            {
                // The handler is removed even after a timeout or error, so handlers from earlier
                // calls do not pile up on the event.
                DownloadDataCompleted -= handler;
            }
        }

        public void DownloadFileAsyncTimeout(Uri address, string fileName)
        {
            AsyncCompletedEventArgs completed = null;
            AsyncCompletedEventHandler handler = (sender, e) => completed = e;

            DownloadFileCompleted += handler;
            try
            {
                DownloadFileAsync(address, fileName);
                WaitFor(() => completed);
            }
            finally
            {
                DownloadFileCompleted -= handler;
            }
        }

        protected override void OnDownloadProgressChanged(DownloadProgressChangedEventArgs e)
        {
            _sinceProgress.Reset();
            base.OnDownloadProgressChanged(e);
        }

        private void WaitFor(Func<AsyncCompletedEventArgs> completed)
        {
            _sinceProgress.Reset();

            while (completed() == null)
            {
                // Example: with progress every second, a ten-minute download never reaches the
                // 30000 ms limit, while 30 seconds of silence cancels it and throws.
                if (_sinceProgress.ElapsedMilliseconds > TimeoutMilliseconds)
                {
                    CancelAsync();
                    throw new TimeoutException(string.Format("No answer within {0} ms.", TimeoutMilliseconds));
                }

                // Short spins keep the UI thread handling messages, which WebClient needs to raise
                // its events on that thread when started from it.
                TimeHelper.SpinApplication(10);
            }

            // Rethrowing the download's own error gives both download methods the same failure
            // path, instead of reading a result that is not there.
            if (completed().Error != null)
            {
                throw completed().Error;
            }
        }
    }
}
