// Stand-in for the subscription server, which is outside this library: a small working replacement to
// try the example against. POST /topics/{topic} publishes its body as the topic's next notification;
// GET /topics/{topic}?uid=..&seen=N answers notification N (from 0), or holds the poll until it is
// published or the hold time passes, then answers 408.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

class SubscriptionServer
{
    static readonly Dictionary<string, List<string>> Topics = new Dictionary<string, List<string>>();

    static void Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("usage: SubscriptionServer.exe http://127.0.0.1:PORT/ [hold seconds, default 10]");
            return;
        }
        var hold = TimeSpan.FromSeconds(args.Length > 1 ? int.Parse(args[1]) : 10);
        var listener = new HttpListener();
        listener.Prefixes.Add(args[0]);
        listener.Start();
        Console.WriteLine("listening on " + args[0]);
        while (true)
        {
            var context = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Answer(context, hold));
        }
    }

    static void Answer(HttpListenerContext context, TimeSpan hold)
    {
        var request = context.Request;
        var topic = request.Url.AbsolutePath;
        List<string> notifications;
        lock (Topics)
            if (!Topics.TryGetValue(topic, out notifications))
                Topics[topic] = notifications = new List<string>();
        var published = new StreamReader(request.InputStream).ReadToEnd();
        string body = "";
        var status = 200;
        lock (notifications)
        {
            if (request.HttpMethod == "POST")
            {
                notifications.Add(published);
                Monitor.PulseAll(notifications);
            }
            else
            {
                int seen;
                int.TryParse(request.QueryString["seen"], out seen);
                var until = DateTime.UtcNow + hold;
                for (var left = hold; notifications.Count <= seen && left > TimeSpan.Zero; left = until - DateTime.UtcNow)
                    Monitor.Wait(notifications, left);
                if (notifications.Count > seen)
                    body = notifications[seen];
                else
                    status = 408;
            }
        }
        Console.WriteLine("{0} {1} -> {2}", request.HttpMethod, request.Url.PathAndQuery, status);
        context.Response.StatusCode = status;
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }
}
