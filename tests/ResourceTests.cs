/*
 * xUnit tests that drive WLResourceRequest and WLAuthorizationManager against a local stub server.
 * Each test first resets the server through serverGranting, which sets the scopes it will grant.
 * Requests then go out through the sent and obtain helpers, which block on a Listener and fail the
 * test on a WLFailResponse. HttpListener turns a WLHttpResponseListener callback into a value a
 * test can wait on. All tests use the singleton manager and the app's LocalSettings, so a token
 * obtained in one step is what later steps send.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using IBM.Fenmeto;
using Newtonsoft.Json.Linq;
using StubServer;
using Windows.Storage;
using Xunit;

namespace Security.Tests
{
    /// <summary>Collects the answer of a WLHttpResponseListener send.</summary>
    public class HttpListener : WLHttpResponseListener
    {
        /// <summary>
        /// RunContinuationsAsynchronously stops continuations from running inline on the thread
        /// that calls TrySetResult, which is the library's callback thread.
        /// </summary>
        private readonly TaskCompletionSource<object> answer = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// TrySetResult ignores any later call, so only the first callback's value is kept.
        /// </summary>
        public void onSuccess(WLResponse response) { answer.TrySetResult(response); }

        /// <summary>
        /// A failure is stored as the exception itself, so Wait returns either a WLResponse or an
        /// Exception and the caller checks the type.
        /// </summary>
        public void onFailure(HttpWebResponse response, Exception e) { answer.TrySetResult(e); }

        public object Wait()
        {
            // Blocks for at most 15 seconds and throws TimeoutException if neither callback has
            // fired; after that, Result is already complete.
            if (!answer.Task.Wait(TimeSpan.FromSeconds(15))) throw new TimeoutException("no answer");
            return answer.Task.Result;
        }
    }

    public class ResourceTests
    {
        /// <summary>
        /// Base address of the stub server, used only where a test builds a full URI; other
        /// requests use relative paths.
        /// </summary>
        private const string ROOT = "http://127.0.0.1:10181";

        /// <summary>
        /// The send delegate lets a caller pick which send overload to use; the returned JSON is
        /// the answer whose method, path, headers and body fields the tests read.
        /// </summary>
        private static JObject sent(WLResourceRequest request, Action<Listener> send)
        {
            var listener = new Listener();
            send(listener);
            WLResponse response = listener.Wait();
            Assert.IsNotType<WLFailResponse>(response);
            return response.getResponseJSON();
        }

        /// <summary>Obtains a token for the scope and gives the token answer.</summary>
        private static WLResponse obtain(string scope)
        {
            var listener = new Listener();
            // One test passes a null scope here.
            WLAuthorizationManager.getInstance().obtainAuthorizationHeader(scope, listener);
            WLResponse response = listener.Wait();
            Assert.IsNotType<WLFailResponse>(response);
            return response;
        }

        private static Server serverGranting(params string[] scopes)
        {
            // Scopes are added after the reset, so only the listed scopes are granted for the rest
            // of the test.
            Server server = TestServer.Reset();
            foreach (string scope in scopes) server.Options.Scopes.Add(scope);
            return server;
        }

        [Fact]
        public void ProtectedResourceObtainsATokenAndSendsAgain()
        {
            serverGranting("accounts");
            // Clearing the registration makes this send register and obtain a token from scratch
            // before the resource call can succeed.
            WLAuthorizationManager.getInstance().clearRegistration();
            var request = new WLResourceRequest("/adapters/accounts/balance", WLResourceRequest.GET);

            JObject answer = sent(request, request.send);

            Assert.Equal("GET", (string)answer["method"]);
            Assert.Equal("/adapters/accounts/balance", (string)answer["path"]);
            Assert.StartsWith("Bearer ", WLAuthorizationManager.getInstance().getCachedAuthorizationHeader());
        }

        [Fact]
        public void SendAfterTheBearerChallengeKeepsTheRequestsHeaders()
        {
            serverGranting("accounts", "orders");
            // The cached token covers only accounts, so the POST to orders has to go through the
            // bearer challenge before it succeeds.
            obtain("accounts");
            var request = new WLResourceRequest("/adapters/orders/list", WLResourceRequest.POST);
            request.setHeader("X-Req", "r1");

            JObject headers = (JObject)sent(request, request.send)["headers"];

            Assert.Equal("r1", (string)headers["X-Req"]);
            // The expected value is read after the send, so it is the header obtained for orders
            // during the challenge.
            Assert.Equal(WLAuthorizationManager.getInstance().getCachedAuthorizationHeader(), (string)headers["Authorization"]);
        }

        [Fact]
        public void HeaderValuesAreReadBack()
        {
            var request = new WLResourceRequest("/adapters/orders/list", WLResourceRequest.GET);
            request.setHeader("X-Req", "r1");
            // A second value for the same name is kept; getHeaders joins the values with ", ",
            // giving "r1, r2".
            request.setHeader("X-Req", "r2");

            Assert.Equal("r1, r2", request.getHeaders("X-Req"));
        }

        [Fact]
        public void EveryKindOfBodyArrives()
        {
            serverGranting("accounts");
            // The first send obtains the token.
            var form = new WLResourceRequest("/adapters/accounts/form", WLResourceRequest.POST);
            JObject formAnswer = sent(form, l => form.send(new Dictionary<string, string> { { "a b", "x&y" } }, l));
            // Form encoding turns the space into '+' and '&' into %26, so {"a b": "x&y"} arrives
            // as "a+b=x%26y".
            Assert.Equal("a+b=x%26y", (string)formAnswer["body"]);
            Assert.Equal("application/x-www-form-urlencoded", (string)formAnswer["contentType"]);

            // The absolute URI carries a query that includes the valueless key draft;
            // setQueryParameter adds amount to it.
            var withQuery = new WLResourceRequest(new Uri(ROOT + "/adapters/accounts/transfer?from=a&to=b&draft"), WLResourceRequest.POST);
            withQuery.setQueryParameter("amount", "5");
            withQuery.setHeader("X-Purpose", "rent");
            JObject text = null;
            // Sending the same request twice checks that the first send leaves the query
            // unchanged: both answers must hold exactly four keys, with draft as an empty string.
            for (int send = 0; send < 2; send++)
            {
                var http = new HttpListener();
                withQuery.send("hello", http);
                // IsType fails the test if the listener stored an exception from onFailure.
                text = Assert.IsType<WLResponse>(http.Wait()).getResponseJSON();
                Assert.Equal(new JObject { { "from", "a" }, { "to", "b" }, { "draft", "" }, { "amount", "5" } }.ToString(), text["query"].ToString());
            }
            Assert.Equal("rent", (string)text["headers"]["X-Purpose"]);
            Assert.Equal("hello", (string)text["body"]);
            Assert.Equal("text/plain", (string)text["contentType"]);

            var json = new WLResourceRequest("/adapters/accounts/json", WLResourceRequest.PUT);
            JObject jsonAnswer = sent(json, l => json.send(new JObject { { "n", 1 } }, l));
            // The server returns the body as a string, so it is parsed again and both sides are
            // compared through ToString to ignore formatting.
            Assert.Equal(new JObject { { "n", 1 } }.ToString(), JObject.Parse((string)jsonAnswer["body"]).ToString());
            Assert.Equal("application/json", (string)jsonAnswer["contentType"]);

            byte[] data = { 0, 1, 2, 250, 255 };
            var bytes = new WLResourceRequest("/adapters/accounts/bytes", WLResourceRequest.POST);
            // The answer carries binary bodies as Base64, so the bytes are compared in that form,
            // including values above 127.
            Assert.Equal(Convert.ToBase64String(data), (string)sent(bytes, l => bytes.send(data, l))["bodyBase64"]);

            var empty = new WLResourceRequest("/adapters/accounts/entry", WLResourceRequest.DELETE);
            // A DELETE with no body uses the parameterless send overload.
            Assert.Equal("DELETE", (string)sent(empty, empty.send)["method"]);
        }

        [Fact]
        public void RefusedScopeFailsAndLaterScopesStillWork()
        {
            serverGranting("accounts");
            var refused = new WLResourceRequest("/adapters/secrets/all", WLResourceRequest.GET);
            var listener = new Listener();
            refused.send(listener);
            // The path lies under a scope the server was not told to grant, so the send ends in
            // WLFailResponse.
            Assert.IsType<WLFailResponse>(listener.Wait());

            // A later token request with a null scope must still succeed after the refusal.
            obtain(null);
        }

        [Fact]
        public void TokenCarriesTheIdentities()
        {
            serverGranting("accounts");
            Listener.Connect();
            // The handler answers the login challenge with these credentials; the procedure call
            // only triggers that login, and its result is ignored.
            WLClient.getInstance().registerChallengeHandler(new LoginHandler("alice", "secret"));
            var login = new Listener();
            WLClient.getInstance().invokeProcedure(new WLProcedureInvocationData("Bank", "getBalance"), login, null);
            login.Wait();

            obtain("accounts");
            WLAuthorizationManager manager = WLAuthorizationManager.getInstance();

            Assert.Equal("alice", (string)manager.getUserIdentity()["id"]);
            // The expected device id is the Id from EasClientDeviceInformation.
            Assert.Equal(new Windows.Security.ExchangeActiveSyncProvisioning.EasClientDeviceInformation().Id.ToString(), (string)manager.getDeviceIdentity()["id"]);
            Assert.Equal("SecurityTests", (string)manager.getAppIdentity()["id"]);
        }

        [Fact]
        public void PersistencePolicyKeepsOrWipesTheStoredTokens()
        {
            serverGranting("accounts");
            WLAuthorizationManager manager = WLAuthorizationManager.getInstance();
            string accessToken = (string)obtain("accounts").getResponseJSON()["access_token"];
            var stored = ApplicationData.Current.LocalSettings.Values;
            // After obtain, the access token is found in LocalSettings under this key.
            Assert.Equal(accessToken, stored["com.fenmeto.oauth.accesstoken"]);

            manager.setAuthPersistencePolicy(WLAuthorizationPersistencePolicy.NEVER);
            // NEVER removes the stored token and records the policy name.
            Assert.Null(stored["com.fenmeto.oauth.accesstoken"]);
            Assert.Equal("NEVER", stored["com.fenmeto.oauth.token.persistence.policy"]);

            manager.setAuthPersistencePolicy(WLAuthorizationPersistencePolicy.ALWAYS);
            // Switching to ALWAYS writes the same token back, so the manager still held it while
            // the policy was NEVER.
            Assert.Equal(accessToken, stored["com.fenmeto.oauth.accesstoken"]);
            Assert.Equal("ALWAYS", stored["com.fenmeto.oauth.token.persistence.policy"]);
        }

        [Fact]
        public void ServerRestartIsFollowedByOneReRegistration()
        {
            serverGranting("accounts");
            var before = new WLResourceRequest("/adapters/accounts/balance", WLResourceRequest.GET);
            sent(before, before.send);
            string clientId = WLAuthorizationManager.getInstance().getClientId();

            // The restarted server is given the accounts scope again before the next send.
            TestServer.Restart().Options.Scopes.Add("accounts");
            var after = new WLResourceRequest("/adapters/accounts/balance", WLResourceRequest.GET);
            Assert.Equal("GET", (string)sent(after, after.send)["method"]);
            // A different client id shows that the send after the restart registered again.
            Assert.NotEqual(clientId, WLAuthorizationManager.getInstance().getClientId());
        }

        [Fact]
        public void AppObtainedGrantCodeBuysAToken()
        {
            serverGranting("accounts");
            WLAuthorizationManager manager = WLAuthorizationManager.getInstance();
            obtain("accounts");

            var authorize = WebRequest.CreateHttp(ROOT + "/authorization/v1/authorization?response_type=code&client_id=" + manager.getClientId()
                + "&redirect_uri=http://mfpredirecturi&scope=accounts");
            // Without auto-redirect, the redirect's Location header can be read instead of being
            // followed.
            authorize.AllowAutoRedirect = false;
            manager.addClientIdHeaderToRequest(authorize);
            string location;
            using (var grant = (HttpWebResponse)authorize.GetResponse()) location = grant.Headers["Location"];
            string code = location.Substring(location.IndexOf("code=") + 5, location.IndexOf('&') - location.IndexOf("code=") - 5);

            var listener = new Listener();
            manager.invokeTokenRequestWithGrantCode(code, listener);
            JObject tokens = listener.Wait().getResponseJSON();
            Assert.Equal("Bearer", (string)tokens["token_type"]);
            // The cached header joins the access token and the id token with spaces after
            // "Bearer".
            Assert.Equal("Bearer " + tokens["access_token"] + " " + tokens["id_token"], manager.getCachedAuthorizationHeader());
        }

        [Fact]
        public void BearerChallengeIsRecognisedAndAnswered()
        {
            serverGranting("orders");
            WLAuthorizationManager manager = WLAuthorizationManager.getInstance();
            HttpWebResponse challenge = null;
            try
            {
                // The unauthenticated call answers with an error status, so GetResponse throws
                // WebException and the challenge response is taken from it.
                WebRequest.CreateHttp(ROOT + "/adapters/orders/list").GetResponse();
            }
            catch (WebException e)
            {
                challenge = (HttpWebResponse)e.Response;
            }
            Assert.True(manager.isAuthorizationRequired(challenge));
            // The second overload gets the same decision from only the status code and the
            // WWW-Authenticate header value.
            Assert.True(manager.isAuthorizationRequired(401, challenge.Headers["WWW-Authenticate"]));
            Assert.Equal("orders", manager.getAuthorizationScope(challenge));

            obtain(manager.getAuthorizationScope(challenge));
            var request = WebRequest.CreateHttp(ROOT + "/adapters/orders/list");
            manager.addCachedAuthorizationHeader(request);
            using var response = (HttpWebResponse)request.GetResponse();
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // With the cached header attached, the call returns 200 and the response no longer
            // asks for authorization.
            Assert.False(manager.isAuthorizationRequired(response));
        }
    }
}
