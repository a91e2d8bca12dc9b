/*
 * Tests how the client answers login challenges from the test server's two realms. LoginHandler
 * answers a realm challenge with its user and password and records the identity or error it is
 * then given. ShopLogin treats any response whose JSON has authRequired true as a challenge, and
 * logs in either through a form or through an adapter call; an errorMessage in the challenge or in
 * the answer turns into a failure. Each test resets the server, connects, registers a handler on
 * the shared client and then invokes a procedure through the invoke helper, reading the one answer
 * from a Listener.
 */
using System.Collections.Generic;
using IBM.Fenmeto;
using Newtonsoft.Json.Linq;
using StubServer;
using Xunit;

namespace Security.Tests
{
    /// <summary>An app's handler for the realm that challenges with a 401.</summary>
    public class LoginHandler : WLChallengeHandler
    {
        private readonly string user, password;
        /// <summary>
        /// Counts handleChallenge calls, so a test can tell whether a login happened again:
        /// LogoutEndsTheRealmLogin expects 2, one before the logout and one after it.
        /// </summary>
        public int Challenges;
        /// <summary>
        /// Set by handleSuccess or handleFailure and null until then, which is why
        /// WrongPasswordsAreRefused polls Error instead of waiting on a listener.
        /// </summary>
        public JObject Identity, Error;

        public LoginHandler(string user, string password) : base(Server.LOGIN_REALM)
        {
            this.user = user;
            this.password = password;
        }

        public override void handleChallenge(JObject challenge)
        {
            Challenges++;
            // Answers with the credentials given at construction; when the server refuses them,
            // the outcome comes back through handleFailure.
            submitChallengeAnswer(new JObject { { "username", user }, { "password", password } });
        }

        public override void handleSuccess(JObject identity) { Identity = identity; }

        public override void handleFailure(JObject error) { Error = error; }
    }

    /// <summary>An app's handler for the realm that answers {"authRequired": true}: a form (POST or GET) or adapter login.</summary>
    public class ShopLogin : ChallengeHandler
    {
        private readonly string user, password, method;
        public string Error;

        public ShopLogin(string user, string password, string method) : base(Server.CUSTOM_REALM)
        {
            this.user = user;
            this.password = password;
            this.method = method;
        }

        public override bool isCustomResponse(WLResponse response)
        {
            // The null-conditional gives null when the response carries no JSON, so such a
            // response is never taken for a challenge.
            JToken required = response.getResponseJSON()?["authRequired"];
            // Only a present, true authRequired counts; a missing key gives false.
            return required != null && (bool)required;
        }

        public override void handleChallenge(JObject challenge)
        {
            // An errorMessage in the challenge means the last attempt was refused, so it is
            // recorded and the login is given up rather than sending the same credentials again.
            if (challenge["errorMessage"] != null)
            {
                Error = (string)challenge["errorMessage"];
                submitFailure(null);
            }
            else if (method == null)
            {
                // A null method selects the adapter login: user and password go as the two
                // parameters of AuthAdapter.submitAuthentication.
                var data = new WLProcedureInvocationData("AuthAdapter", "submitAuthentication");
                data.setParameters(new object[] { user, password });
                submitAdapterAuthentication(data, null);
            }
            else
            {
                // Any other method posts the credentials to j_security_check as j_username and
                // j_password, using that HTTP method, POST or GET.
                submitLoginForm("j_security_check", new Dictionary<string, string> { { "j_username", user }, { "j_password", password } }, null, 10000, method);
            }
        }

        public override void onSuccess(WLResponse response)
        {
            // A login call can succeed while its body still asks for authentication; that means
            // the credentials were refused, so its errorMessage is kept and the challenge fails.
            if (isCustomResponse(response))
            {
                Error = (string)response.getResponseJSON()["errorMessage"];
                submitFailure(response);
            }
            else
            {
                submitSuccess(response);
            }
        }

        public override void onFailure(WLFailResponse response)
        {
            // A failed login call, for example with the server stopped, still sets Error, which
            // ConnectTests polls for.
            Error = response.getErrorMsg();
            submitFailure(response);
        }
    }

    public class ChallengeTests
    {
        /// <summary>
        /// Returns the Listener without waiting, so a test can either Wait on it or later check
        /// Answered.
        /// </summary>
        private static Listener invoke(string adapter, string procedure)
        {
            var listener = new Listener();
            WLClient.getInstance().invokeProcedure(new WLProcedureInvocationData(adapter, procedure), listener, null);
            return listener;
        }

        [Fact]
        public void RealmChallengeIsAnsweredAndTheRequestCompletes()
        {
            TestServer.Reset();
            Listener.Connect();
            var handler = new LoginHandler("alice", "secret");
            WLClient.getInstance().registerChallengeHandler(handler);

            // The call only completes once handleChallenge has answered and alice/secret has been
            // accepted, as the identity and challenge count below confirm.
            var result = Assert.IsType<WLProcedureInvocationResult>(invoke("Bank", "getBalance").Wait());

            Assert.Equal(500, (int)result.getResult()["balance"]);
            Assert.Equal("alice", (string)handler.Identity["userId"]);
            // Exactly one challenge: the first answer was enough.
            Assert.Equal(1, handler.Challenges);
        }

        [Theory]
        [InlineData("POST")]
        [InlineData("GET")]
        public void CustomChallengeLogsInWithTheForm(string method)
        {
            TestServer.Reset();
            Listener.Connect();
            // The theory runs the form login once with POST and once with GET.
            WLClient.getInstance().registerChallengeHandler(new ShopLogin("alice", "secret", method));

            var result = Assert.IsType<WLProcedureInvocationResult>(invoke("Shop", "getOrders").Wait());

            Assert.Equal("alice", (string)result.getResult()["user"]);
        }

        [Fact]
        public void CustomChallengeLogsInWithTheAdapter()
        {
            TestServer.Reset();
            Listener.Connect();
            WLClient.getInstance().registerChallengeHandler(new ShopLogin("alice", "secret", null));

            var result = Assert.IsType<WLProcedureInvocationResult>(invoke("Shop", "getOrders").Wait());

            // The two orders show that the adapter login reached the Shop adapter as alice.
            Assert.Equal(2, ((JArray)result.getResult()["orders"]).Count);
        }

        [Fact]
        public void WrongPasswordsAreRefused()
        {
            TestServer.Reset();
            Listener.Connect();
            WLClient client = WLClient.getInstance();

            var login = new LoginHandler("alice", "wrong");
            client.registerChallengeHandler(login);
            Listener refused = invoke("Bank", "getBalance");
            // A refused realm login ends in handleFailure and not in the invocation's listener, so
            // the test polls the handler.
            Assert.True(Wait.Until(() => login.Error != null));
            Assert.Equal("Wrong user name or password", (string)login.Error["reason"]);
            // The getBalance request that started the refused login never gets an answer.
            Assert.False(refused.Answered);

            // Repeats the refusal check, first for the POST form login and then for the adapter
            // login, selected by null.
            foreach (string method in new[] { "POST", null })
            {
                var shop = new ShopLogin("alice", "wrong", method);
                client.registerChallengeHandler(shop);
                // Both requests are sent before either is answered; the single refusal must end
                // each of them with a fail response.
                Listener first = invoke("Shop", "getOrders"), second = invoke("Shop", "getOrders");
                Assert.True(Wait.Until(() => shop.Error != null));
                Assert.Equal("Wrong user name or password", shop.Error);
                Assert.IsAssignableFrom<WLFailResponse>(first.Wait());
                Assert.IsAssignableFrom<WLFailResponse>(second.Wait());
            }
        }

        [Fact]
        public void LogoutEndsTheRealmLogin()
        {
            TestServer.Reset();
            Listener.Connect();
            var handler = new LoginHandler("alice", "secret");
            WLClient.getInstance().registerChallengeHandler(handler);
            Assert.IsType<WLProcedureInvocationResult>(invoke("Bank", "getBalance").Wait());

            var logout = new Listener();
            // Logging out of the realm drops the login, so the next getBalance is challenged
            // again.
            WLClient.getInstance().logout(Server.LOGIN_REALM, logout);
            Assert.IsNotType<WLFailResponse>(logout.Wait());

            Assert.IsType<WLProcedureInvocationResult>(invoke("Bank", "getBalance").Wait());
            Assert.Equal(2, handler.Challenges);
        }

        [Fact]
        public void LogoutBeforeRegistrationFails()
        {
            // Clearing the registration first puts the client in the unregistered state that
            // logout refuses.
            WLAuthorizationManager.getInstance().clearRegistration();

            var logout = new Listener();
            WLClient.getInstance().logout(Server.LOGIN_REALM, logout);

            var failure = Assert.IsType<WLFailResponse>(logout.Wait());
            Assert.Equal("AUTHORIZATION_FAILURE", failure.getErrorCode().toString());
            Assert.Equal("Cannot logout before client is registered.", failure.getErrorMsg());
        }
    }
}
