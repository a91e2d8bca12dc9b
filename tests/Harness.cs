using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using IBM.Fenmeto;
using StubServer;
using Windows.Storage;
using Xunit;

namespace Security.Tests
{
    /// <summary>The server stand-in for the whole run, on the port that tests/wlclient.properties names.</summary>
    public static class TestServer
    {
        private static Server server;

        private static Server current
        {
            get
            {
                if (server == null)
                {
                    // Each run starts as a newly installed app.
                    ApplicationData.Current.LocalSettings.Values.Clear();
                    Restart();
                }
                return server;
            }
        }

        /// <summary>A new server in place of the old one: it knows no client, session or token.</summary>
        public static Server Restart()
        {
            server?.Stop();
            server = new Server(new ServerOptions { Port = 10181, AppId = "SecurityTests", PackageFamilyName = Windows.ApplicationModel.Package.Current.Id.FamilyName });
            server.Start();
            return Reset();
        }

        /// <summary>The server with every realm and login switched off, as a test begins.</summary>
        public static Server Reset()
        {
            ServerOptions options = current.Options;
            options.Authenticity = options.Provisioning = false;
            options.Notice = options.Denial = options.DownloadLink = null;
            options.Users.Clear();
            options.Users["alice"] = "secret";
            options.Scopes.Clear();
            return current;
        }
    }

    /// <summary>Collects the one answer a request gets.</summary>
    public class Listener : WLResponseListener, WLRequestListener
    {
        private readonly TaskCompletionSource<WLResponse> answer = new TaskCompletionSource<WLResponse>(TaskCreationOptions.RunContinuationsAsynchronously);

        public void onSuccess(WLResponse response) { answer.TrySetResult(response); }

        public void onFailure(WLFailResponse response) { answer.TrySetResult(response); }

        public WLResponse Wait()
        {
            if (!answer.Task.Wait(TimeSpan.FromSeconds(15))) throw new TimeoutException("no answer");
            return answer.Task.Result;
        }

        public bool Answered { get { return answer.Task.IsCompleted; } }

        /// <summary>Connects and waits for the answer, and for the connect to end (its listener hears first).</summary>
        public static WLResponse Connect(WLRequestOptions options = null)
        {
            var listener = new Listener();
            WLClient.getInstance().connect(listener, options);
            WLResponse response = listener.Wait();
            Assert.True(Security.Tests.Wait.Until(() => !WLClient.getInstance().connectInProgress));
            return response;
        }
    }

    /// <summary>What the program writes to standard output (the stand-in dialogs and launcher) while it lives.</summary>
    public sealed class ConsoleCapture : IDisposable
    {
        private readonly TextWriter previous = Console.Out;
        private readonly StringWriter text = new StringWriter();

        public ConsoleCapture()
        {
            Console.SetOut(TextWriter.Synchronized(text));
        }

        public string Text { get { return text.ToString(); } }

        public void Dispose()
        {
            Console.SetOut(previous);
        }
    }

    public static class Wait
    {
        /// <summary>True once the condition holds, false when it still fails after the time given.</summary>
        public static bool Until(Func<bool> condition, double seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
