/*
 * Tests push notifications end to end: the app subscribes to an alias and a tag, a message is sent
 * through the test server's /send endpoint, and the test reads it from the queue it should reach.
 * PushListener keeps one queue for notifications and one for event-source messages, and sets Ready
 * when the client may subscribe. readyPush resets the server, sets the listeners, connects, waits
 * for Ready and registers the news alias, and each test starts from it. One PushListener is shared
 * by every test because an alias keeps the listener it was first registered with.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using IBM.Fenmeto;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>An app's push listeners: what reached each of them.</summary>
    public class PushListener : WLOnReadyToSubscribeListener, WLNotificationListener, WLEventSourceListener
    {
        /// <summary>
        /// Set from a callback and polled by Wait.Until; volatile makes each read see the latest
        /// write.
        /// </summary>
        public volatile bool Ready;
        /// <summary>
        /// Notifications from a tag arrive here, while alias messages go to Received, as
        /// ToastAndRawReachTheTagOrAliasListener checks.
        /// </summary>
        public readonly ConcurrentQueue<(string props, string payload)> Messages = new ConcurrentQueue<(string, string)>();
        public readonly ConcurrentQueue<(string props, string payload)> Received = new ConcurrentQueue<(string, string)>();

        public void onReadyToSubscribe() { Ready = true; }

        public void onMessage(string properties, string payload) { Messages.Enqueue((properties, payload)); }

        public void onReceive(string properties, string payload) { Received.Enqueue((properties, payload)); }
    }

    public class PushTests
    {
        private static readonly HttpClient http = new HttpClient();
        /// <summary>One app for all the tests: an alias keeps the listener it was first registered with.</summary>
        private static readonly PushListener app = new PushListener();

        private static void send(string target, string type, string alert, JObject payload)
        {
            var content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
            // 10181 is the port TestServer starts on; target is a query pair such as tag=sports or
            // alias=news.
            HttpResponseMessage response = http.PostAsync("http://127.0.0.1:10181/send?" + target + "&type=" + type + "&alert=" + alert, content).Result;
            // The server reports how many deliveries it made, and exactly one, to this app, is
            // expected.
            Assert.Equal(1, (int)JObject.Parse(response.Content.ReadAsStringAsync().Result)["delivered"]);
        }

        private static (JObject props, JObject payload) next(ConcurrentQueue<(string props, string payload)> queue)
        {
            (string props, string payload) item = default;
            // Waits for the first item, then empties the queue so that a duplicate cannot be taken
            // for the next message.
            Assert.True(Wait.Until(() => queue.TryDequeue(out item)));
            while (queue.TryDequeue(out _)) { }
            return (JObject.Parse(item.props), JObject.Parse(item.payload));
        }

        private static WLPush readyPush()
        {
            TestServer.Reset();
            // Cleared before connecting, so only this connect's ready call lets the wait pass.
            app.Ready = false;
            WLPush push = WLClient.getInstance().getPush();
            push.onReadyToSubscribeListener = app;
            push.notificationListener = app;
            Listener.Connect();
            Assert.True(Wait.Until(() => app.Ready));
            // Always passes the same app, which keeps the news alias tied to the listener it was
            // first given.
            push.registerEventSourceCallback("news", "NewsAdapter", "NewsSource", app);
            return push;
        }

        private static void succeeds(Action<Listener> call)
        {
            var listener = new Listener();
            call(listener);
            Assert.IsNotType<WLFailResponse>(listener.Wait());
        }

        [Fact]
        public void SubscribeReceiveAndUnsubscribe()
        {
            WLPush push = readyPush();

            succeeds(l => push.subscribe("news", null, l));
            succeeds(l => push.subscribeTag("sports", null, l));
            Assert.True(push.isSubscribed("news"));
            Assert.True(push.isTagSubscribed("sports"));

            send("tag=sports", "raw", "Goal", new JObject { { "score", "1-0" } });
            var message = next(app.Messages);
            Assert.Equal("raw", (string)message.props["type"]);
            Assert.Equal("1-0", (string)message.payload["score"]);

            succeeds(l => push.unsubscribe("news", l));
            succeeds(l => push.unsubscribeTag("sports", l));
            Assert.False(push.isSubscribed("news"));
            Assert.False(push.isTagSubscribed("sports"));
        }

        [Fact]
        public void NotificationReachesTheAppOnceAfterASecondConnect()
        {
            WLPush push = readyPush();
            Listener.Connect();
            succeeds(l => push.subscribeTag("sports", null, l));
            // Drops anything left from earlier tests so that only this send is counted.
            while (app.Messages.TryDequeue(out _)) { }

            send("tag=sports", "raw", "Goal", new JObject { { "score", "2-0" } });

            Assert.True(Wait.Until(() => !app.Messages.IsEmpty));
            // The half second gives a duplicate caused by the second connect time to arrive before
            // Single checks that there is only one.
            System.Threading.Thread.Sleep(500);
            Assert.Single(app.Messages);
            succeeds(l => push.unsubscribeTag("sports", l));
        }

        [Fact]
        public void ToastAndRawReachTheTagOrAliasListener()
        {
            WLPush push = readyPush();
            succeeds(l => push.subscribe("news", null, l));
            succeeds(l => push.subscribeTag("sports", null, l));

            send("tag=sports", "toast", "Kick-off", new JObject { { "match", "final" } });
            var toast = next(app.Messages);
            Assert.Equal("toast", (string)toast.props["type"]);
            Assert.Equal("Kick-off", (string)toast.props["alert"]);
            // A toast carries the ToastText01 template with the alert as its first text, and its
            // payload arrives unchanged.
            Assert.Equal("ToastText01", (string)toast.props["template"]);
            Assert.Equal("Kick-off", (string)toast.props["text"][0]["content"]);
            Assert.Equal(new JObject { { "match", "final" } }.ToString(), toast.payload.ToString());

            send("alias=news", "raw", "Extra", new JObject { { "story", 7 } });
            var raw = next(app.Received);
            Assert.Equal("raw", (string)raw.props["type"]);
            // An alias message reaches the event-source listener with the alias added to its
            // payload.
            Assert.Equal("news", (string)raw.payload["alias"]);
            Assert.Equal(7, (int)raw.payload["story"]);

            send("alias=news", "toast", "Breaking", new JObject());
            var aliasToast = next(app.Received);
            Assert.Equal("Breaking", (string)aliasToast.props["alert"]);
            Assert.Equal("news", (string)aliasToast.payload["alias"]);
            // Neither alias message reached the tag listener.
            Assert.True(app.Messages.IsEmpty);

            // An alias that this app never registered reaches no listener, and later ones still arrive.
            send("tag=sports", "raw", "Other", new JObject { { "alias", "weather" } });
            send("tag=sports", "raw", "Goal", new JObject { { "score", "3-0" } });
            // next returns the first queued item, so reading 3-0 here shows that the weather
            // message did not land in Messages ahead of it.
            Assert.Equal("3-0", (string)next(app.Messages).payload["score"]);
            Assert.True(app.Received.IsEmpty);
        }

        [Fact]
        public void EmptyAliasAdapterOrEventSourceThrows()
        {
            WLPush push = WLClient.getInstance().getPush();
            // A whitespace-only alias counts as empty.
            Assert.Equal("The alias of an event source must not be empty.", Assert.Throws<FenmetoException>(() => push.registerEventSourceCallback(" ", "A", "S", app)).Message);
            Assert.Equal("The adapter of an event source must not be empty.", Assert.Throws<FenmetoException>(() => push.registerEventSourceCallback("a", "", "S", app)).Message);
            Assert.Equal("The event source must not be empty.", Assert.Throws<FenmetoException>(() => push.registerEventSourceCallback("a", "A", null, app)).Message);
            // The empty-alias check throws even though the listener is null as well.
            Assert.Equal("Cannot subscribe or unsubscribe with an empty alias: ''.", Assert.Throws<FenmetoException>(() => push.subscribe("", null, null)).Message);
        }
    }
}
