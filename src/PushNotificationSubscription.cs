/*
 * Long-polls a topic URL on a background task. It raises NotificationReceived with the body of
 * each OK response and ErrorOccured with a failure it cannot retry. Subscribe starts the loop
 * under a new CancellationTokenSource unless one is still live, and CancelSubscription signals it,
 * which ends the loop at its next check or wait. Each poll uses a new client from the injected
 * factory, limited by LongPollingConnectionTimeout, and sends NotificationsSeen as the seen value.
 * Network failures, client-side timeouts and most non-OK statuses wait RetryTimeout before the
 * next poll.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PushNotificationsClient
{
    public class PushNotificationSubscription : IPushNotificationSubscription
    {
        private readonly string _subscriptionServerHost;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly string _subscriptionTopic;
        private readonly string _userId;
        public TimeSpan LongPollingConnectionTimeout { get; set; } = TimeSpan.FromMinutes(35);
        public TimeSpan RetryTimeout { get; set; } = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Replaced by each Subscribe that starts a loop; that loop keeps the token it captured, so
        /// cancelling this source stops it.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        public PushNotificationSubscription(string subscriptionServerHost, string subscriptionTopic, string userId, IHttpClientFactory httpClientFactory)
        {
            _subscriptionTopic = subscriptionTopic;
            _userId = userId;
            _subscriptionServerHost = subscriptionServerHost;
            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// Sent as the seen query value on every poll; nothing in this class changes it.
        /// </summary>
        public int NotificationsSeen { get; set; }

        public event Action<string> NotificationReceived;

        public event Action<Exception> ErrorOccured;

        public void Subscribe()
        {
            // Returns while a loop is live; once CancelSubscription has run, a call starts a new
            // loop with a new source.
            if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
                return;

            _cancellationTokenSource = new CancellationTokenSource();

            var cancellationToken = _cancellationTokenSource.Token;

            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    using (var httpClient = _httpClientFactory.Create())
                    {
                        httpClient.Timeout = LongPollingConnectionTimeout;
                        HttpResponseMessage response = null;
                        try
                        {
                            // With host H, topic t, user u and NotificationsSeen 3, this requests
                            // H/topics/t?uid=u&seen=3 and blocks until an answer, a timeout or
                            // cancellation.
                            response =
                                httpClient.GetAsync(
                                    string.Format("{0}/topics/{1}?uid={2}&seen={3}", _subscriptionServerHost,
                                        _subscriptionTopic, _userId, NotificationsSeen), cancellationToken).Result;
                        }
                        catch (AggregateException ae)
                        {
                            foreach (var innerException in ae.InnerExceptions)
                            {
                                // A network-level failure waits RetryTimeout, then the break
                                // leaves response null, so the loop polls again.
                                if (innerException is HttpRequestException &&
                                    innerException.InnerException is WebException)
                                {
                                    DelayUntilNextTry(cancellationToken);
                                    break;
                                }
                                var taskCanceledException = innerException as TaskCanceledException;
                                if (taskCanceledException != null)
                                {
                                    // Any other token, such as one from the client's own timeout,
                                    // leads to a wait and a retry; with defaults, a poll
                                    // unanswered for 35 minutes is followed by one 30 minutes
                                    // later.
                                    if (taskCanceledException.CancellationToken != cancellationToken)
                                    {
                                        DelayUntilNextTry(cancellationToken);
                                        break;
                                    }
                                }
                                // Anything else, including a cancellation that carries the
                                // subscription's token, is reported and ends the loop; only the
                                // first inner exception is examined.
                                if (ErrorOccured != null)
                                    ErrorOccured(innerException);
                                return;
                            }
                        }
                        // Response is null after a retried failure, which has waited already, so
                        // the next poll starts at once.
                        using (response)
                        switch (response?.StatusCode)
                        {
                            // The body is read synchronously and handed to the handler, then the
                            // loop polls again without delay.
                            case HttpStatusCode.OK:
                                if (NotificationReceived != null)
                                    NotificationReceived(response.Content.ReadAsStringAsync().Result);
                                break;
                            case null:
                            // A 408 answer repolls at once.
                            case HttpStatusCode.RequestTimeout:
                                continue;
                            // Any other status, such as 500, waits RetryTimeout before the next
                            // poll.
                            default:
                                DelayUntilNextTry(cancellationToken);
                                break;
                        }
                    }
                }
            }, cancellationToken);
        }

        public void CancelSubscription()
        {
            _cancellationTokenSource?.Cancel();
        }

        private void DelayUntilNextTry(CancellationToken cancellationToken)
        {
            // WaitOne returns true only when cancellation is signalled before RetryTimeout passes,
            // and the throw then ends the polling task.
            if (cancellationToken.WaitHandle.WaitOne(RetryTimeout))
                cancellationToken.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Supplies the client for each poll; the loop disposes it after one request.
    /// </summary>
    public interface IHttpClientFactory
    {
        HttpClient Create();
    }

    public interface IPushNotificationSubscription
    {
        TimeSpan LongPollingConnectionTimeout { get; set; }
        TimeSpan RetryTimeout { get; set; }
        int NotificationsSeen { get; set; }

        event Action<string> NotificationReceived;

        event Action<Exception> ErrorOccured;

        void Subscribe();

        void CancelSubscription();
    }
}
