/*
 * Takes the server address, topic and user id from the command line, subscribes, and keeps the
 * process alive on Console.ReadLine while the subscription reports notifications and errors
 * through its events.
 */
using System;
using PushNotificationsClient;

// The library's example: prints each notification of a topic until Enter is pressed.
class Program
{
    static void Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.WriteLine("usage: Example.exe SERVER TOPIC USERID, e.g. http://127.0.0.1:8080 news alice");
            return;
        }
        var subscription = new PushNotificationSubscription(args[0], args[1], args[2], new HttpClientFactory());
        subscription.RetryTimeout = TimeSpan.FromSeconds(3);
        subscription.NotificationReceived += notification =>
        {
            Console.WriteLine("notification: " + notification);
            // Counting each notification changes the seen number sent with later polls, so the
            // same notification is not asked for again.
            subscription.NotificationsSeen++;
        };
        subscription.ErrorOccured += exception => Console.WriteLine("error: " + exception);
        subscription.Subscribe();
        Console.WriteLine("subscribed to " + args[1] + "; press Enter to stop");
        Console.ReadLine();
        subscription.CancelSubscription();
    }
}
