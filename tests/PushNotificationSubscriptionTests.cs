/*
 * Tests PushNotificationSubscription against a fake factory that is also the HttpClient's message
 * handler, so each poll can be answered with a chosen status or an exception, or held until
 * cancelled. Poll starts are timed from client creation. The checks cover the request address,
 * which answers are raised, reported or retried, the retry delay, and cancelling during a wait or
 * a poll.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PushNotificationsClient.Tests
{
    public class PushNotificationSubscriptionTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        // A caller's own factory: records when each poll starts and hands it to Inner, or answers the polls
        // in turn with the given status codes or exceptions, then holds each later one until it is cancelled.
        private class Factory : HttpMessageHandler, IHttpClientFactory
        {
            /// <summary>
            /// One entry per Create call, which the tests take as the start of one poll.
            /// </summary>
            public readonly BlockingCollection<DateTime> Polls = new BlockingCollection<DateTime>();
            public Uri LastUri;
            public IHttpClientFactory Inner;
            private readonly ConcurrentQueue<object> _answers;

            public Factory(params object[] answers)
            {
                _answers = new ConcurrentQueue<object>(answers);
            }

            public HttpClient Create()
            {
                Polls.Add(DateTime.UtcNow);
                // Passing false stops a disposed client from disposing this handler, which every
                // client shares. With Inner set, requests use the real network, but poll times are
                // still recorded.
                return Inner != null ? Inner.Create() : new HttpClient(this, false);
            }

            public DateTime NextPoll()
            {
                DateTime time;
                Assert.True(Polls.TryTake(out time, Wait), "no poll came");
                return time;
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
                CancellationToken cancellationToken)
            {
                LastUri = request.RequestUri;
                object answer;
                if (!_answers.TryDequeue(out answer))
                    await Task.Delay(-1, cancellationToken);
                if (answer is Exception)
                    throw (Exception)answer;
                return new HttpResponseMessage((HttpStatusCode)answer) { Content = new StringContent("note 1") };
            }
        }

        private static PushNotificationSubscription Subscription(IHttpClientFactory factory, double retrySeconds)
        {
            return new PushNotificationSubscription("http://127.0.0.1:1", "news", "u1", factory)
            {
                RetryTimeout = TimeSpan.FromSeconds(retrySeconds)
            };
        }

        [Fact]
        public void OkRaisesTheBodyAndPollsAgain()
        {
            var factory = new Factory(HttpStatusCode.OK);
            var subscription = Subscription(factory, 60);
            subscription.NotificationsSeen = 3;
            var notifications = new BlockingCollection<string>();
            subscription.NotificationReceived += notifications.Add;
            subscription.Subscribe();
            // The first poll gets 200 and the second is held, so a second poll shows the loop went
            // on after the notification.
            factory.NextPoll();
            factory.NextPoll();
            subscription.CancelSubscription();
            string notification;
            Assert.True(notifications.TryTake(out notification, Wait));
            Assert.Equal("note 1", notification);
            // The handler never raises NotificationsSeen, so the held second poll still sends
            // seen=3.
            Assert.Equal("http://127.0.0.1:1/topics/news?uid=u1&seen=3", factory.LastUri.ToString());
        }

        [Fact]
        public void RequestTimeoutIsPolledAgainAtOnce()
        {
            var factory = new Factory(HttpStatusCode.RequestTimeout);
            var subscription = Subscription(factory, 60);
            subscription.Subscribe();
            factory.NextPoll();
            // RetryTimeout is 60 seconds, so a second poll within five seconds shows that a 408
            // skips the retry wait.
            factory.NextPoll();
            subscription.CancelSubscription();
        }

        [Fact]
        public void OtherFailureIsReportedOnceAndEndsTheLoop()
        {
            var failure = new InvalidOperationException("broken");
            var factory = new Factory(failure);
            var subscription = Subscription(factory, 0);
            var errors = new BlockingCollection<Exception>();
            subscription.ErrorOccured += errors.Add;
            subscription.Subscribe();
            Exception error;
            Assert.True(errors.TryTake(out error, Wait));
            Assert.Same(failure, error);
            // RetryTimeout is zero, so any retry would come at once; a quiet second shows the loop
            // ended.
            Thread.Sleep(1000);
            Assert.Empty(errors);
            Assert.Single(factory.Polls);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UnreachableHostOrClientTimeoutIsRetriedAfterOneRetryTimeout(bool unreachable)
        {
            var factory = new Factory { Inner = unreachable ? new HttpClientFactory() : null };
            var subscription = Subscription(factory, 2);
            subscription.LongPollingConnectionTimeout = TimeSpan.FromSeconds(unreachable ? 60 : 0.3);
            var errors = 0;
            subscription.ErrorOccured += exception => errors++;
            subscription.Subscribe();
            var first = factory.NextPoll();
            var wait = factory.NextPoll() - first;
            subscription.CancelSubscription();
            Assert.Equal(0, errors);
            // Expected gap: the 2-second RetryTimeout, plus the failed poll's own duration and
            // some slack.
            Assert.InRange(wait.TotalSeconds, 2, 3.5);
        }

        [Fact]
        public void CancelEndsTheLoopDuringAWaitOrAPollAndSubscribeStartsAFreshOne()
        {
            var factory = new Factory(HttpStatusCode.InternalServerError);
            var subscription = Subscription(factory, 1);
            var events = 0;
            subscription.NotificationReceived += notification => events++;
            subscription.ErrorOccured += exception => events++;
            subscription.CancelSubscription();
            subscription.Subscribe();
            // A second loop would leave an extra poll in Polls and fail the Empty check below.
            subscription.Subscribe();
            factory.NextPoll();
            // The 500 answer must raise no event, and this cancel comes during the one-second
            // retry wait that follows it.
            Thread.Sleep(300);
            subscription.CancelSubscription();
            // Longer than RetryTimeout, so any later poll would be recorded.
            Thread.Sleep(2000);
            Assert.Empty(factory.Polls);

            subscription.Subscribe();
            // No answers remain, so this poll is held and the cancel ends the loop mid-poll.
            factory.NextPoll();
            subscription.CancelSubscription();
            Thread.Sleep(2000);
            Assert.Empty(factory.Polls);
            Assert.Equal(0, events);
        }
    }
}
