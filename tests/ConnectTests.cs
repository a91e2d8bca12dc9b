/*
 * Tests the connect step: built-in realms, a server that does not answer, notice and denial
 * dialogs, overlapping connects, session cookies and the heartbeat. Most tests reset the server
 * options, set the ones they need and connect through Listener.Connect, which waits both for the
 * answer and for connectInProgress to clear. ConsoleCapture collects the dialog and launch lines
 * written to standard output, and the tests match against that text.
 */
using System;
using System.Text.RegularExpressions;
using IBM.Fenmeto;
using Newtonsoft.Json.Linq;
using StubServer;
using Xunit;

namespace Security.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void ConnectPassesEveryBuiltInRealm()
        {
            Server server = TestServer.Reset();
            // Turning on the authenticity and provisioning realms and a notice makes connect pass
            // through each of them before it answers.
            server.Options.Authenticity = true;
            server.Options.Provisioning = true;
            // The Guid makes the notice text different on every run.
            server.Options.Notice = "Maintenance tonight " + Guid.NewGuid();

            WLResponse response = Listener.Connect();

            Assert.IsNotType<WLFailResponse>(response);
            Assert.True((bool)response.getResponseJSON()["isSuccessful"]);
            // A successful connect leaves the client with a client id.
            Assert.NotNull(WLAuthorizationManager.getInstance().getClientId());
        }

        [Fact]
        public void ServerThatDoesNotAnswerIsAnUnresponsiveHost()
        {
            Server server = TestServer.Reset();
            // Every call below should fail for lack of an answer; finally starts the server again
            // so that later tests have one.
            server.Stop();
            try
            {
                var connect = Assert.IsType<WLFailResponse>(Listener.Connect());
                Assert.Equal("UNRESPONSIVE_HOST", connect.getErrorCode().toString());

                WLClient.getInstance().logActivity("offline");
                var invoke = new Listener();
                WLClient.getInstance().invokeProcedure(new WLProcedureInvocationData("Calculator", "add"), invoke, null);
                Assert.Equal("UNRESPONSIVE_HOST", Assert.IsAssignableFrom<WLFailResponse>(invoke.Wait()).getErrorCode().toString());

                var form = new ShopLogin("alice", "secret", "POST");
                // Calls handleChallenge directly with an empty challenge; having no errorMessage,
                // it attempts the POST form login, whose failure sets Error through onFailure.
                form.handleChallenge(new JObject());
                Assert.True(Wait.Until(() => form.Error != null));

                var resource = new WLResourceRequest("/adapters/accounts/balance", WLResourceRequest.GET);
                var sent = new Listener();
                resource.send(sent);
                Assert.IsType<WLFailResponse>(sent.Wait());
            }
            finally
            {
                server.Start();
            }
        }

        [Fact]
        public void NoticeIsShownOncePerMessageId()
        {
            Server server = TestServer.Reset();
            string notice = "Read the news " + Guid.NewGuid();
            server.Options.Notice = notice;
            using var output = new ConsoleCapture();

            // Two connects with the same notice; the regex below must match exactly once, so the
            // second connect must not show it again.
            Assert.IsNotType<WLFailResponse>(Listener.Connect());
            Assert.IsNotType<WLFailResponse>(Listener.Connect());

            Assert.Single(Regex.Matches(output.Text, "Dialog: .*" + Regex.Escape(notice) + @".*\[Close\]"));
        }

        [Fact]
        public void DenialShowsAccessDeniedWithUpgrade()
        {
            Server server = TestServer.Reset();
            server.Options.Denial = "This version is retired";
            server.Options.DownloadLink = "http://127.0.0.1/store/app";
            using var output = new ConsoleCapture();

            var listener = new Listener();
            WLClient.getInstance().connect(listener);

            // Choosing Upgrade launches the download link, so the launch line shows the denial
            // dialog has been answered.
            Assert.True(Wait.Until(() => output.Text.Contains("Launch: http://127.0.0.1/store/app")));
            Assert.Contains("Dialog: This version is retired | Access denied | [Upgrade] [Close] -> Upgrade", output.Text);
            // A denied connect never calls its listener.
            Assert.False(listener.Answered);
        }

        [Fact]
        public void SecondConnectWhileOneIsInProgressThrows()
        {
            TestServer.Reset();
            var first = new Listener();
            WLClient.getInstance().connect(first);

            // The first connect is still running, so a second one throws at once.
            var error = Assert.Throws<FenmetoException>(() => WLClient.getInstance().connect(new Listener()));
            Assert.Equal("A connect to the server is already in progress.", error.Message);
            // Waits for the first connect to finish so that the next test does not begin while it
            // is still in progress.
            first.Wait();
            Assert.True(Wait.Until(() => !WLClient.getInstance().connectInProgress));
        }

        [Fact]
        public void EachConnectIsANewSessionWithItsCookie()
        {
            TestServer.Reset();
            var options = new WLRequestOptions();
            Listener.Connect(options);
            string first = WLClient.getInstance().getCookies();
            Assert.IsNotType<WLFailResponse>(Listener.Connect(options));
            string second = WLClient.getInstance().getCookies();

            // Both values start with the session cookie name and differ from each other, so the
            // second connect began a new session.
            Assert.StartsWith(Server.SESSION_COOKIE + "=", first);
            Assert.StartsWith(Server.SESSION_COOKIE + "=", second);
            Assert.NotEqual(first, second);
        }

        [Fact]
        public void HeartbeatFollowsItsInterval()
        {
            Server server = TestServer.Reset();
            Listener.Connect();
            // Takes the session value, the text after the first '=', which Heartbeats uses to
            // count that session's heartbeats.
            string session = WLClient.getInstance().getCookies().Split('=')[1];

            // With an interval of 1, two heartbeats should arrive well within Wait.Until's 10
            // seconds.
            WLClient.getInstance().setHeartBeatInterval(1);
            Assert.True(Wait.Until(() => server.Heartbeats(session) >= 2));

            // Interval 0 stops the heartbeat; one already under way may still land, so 2.5 seconds
            // later the count may rise by one at most.
            WLClient.getInstance().setHeartBeatInterval(0);
            int stopped = server.Heartbeats(session);
            System.Threading.Thread.Sleep(2500);
            Assert.InRange(server.Heartbeats(session), stopped, stopped + 1);
        }
    }
}
